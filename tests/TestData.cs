using System;
using System.IO;
using Xunit;

// The tests share the engine, the Pod and the data folder: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestData
{
    /// <summary>Points the game's data folder at a new empty folder.</summary>
    public static string UseNewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", folder);
        return folder;
    }
}
