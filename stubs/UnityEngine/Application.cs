// Stand-in for UnityEngine.Application: only the folder where the game keeps its files. The
// environment variable UNITY_PERSISTENT_DATA_PATH moves it; it is read at every use.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                        Environment.SpecialFolderOption.Create), "unity3d", "Assembly-CSharp");
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
