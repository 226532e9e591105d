// Replacement for the BGC tools' player data (BGC.Users.PlayerData): the global key/value store,
// saved as JSON to <data folder>/GlobalData.json and read back at first use.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace BGC.Users
{
    public static class PlayerData
    {
        private static PlayerDataStore globalData;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(UnityEngine.Application.persistentDataPath, "GlobalData.json");

        public static PlayerDataStore GlobalData
        {
            get
            {
                if (globalData == null || loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    globalData = new PlayerDataStore(File.Exists(loadedFrom)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(loadedFrom))
                        : new Dictionary<string, string>());
                }
                return globalData;
            }
        }

        /// <summary>The user name written into every log header.</summary>
        public static string LoggingName => GlobalData.GetString("UserName", "Default");

        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(GlobalData.Values));
    }

    public class PlayerDataStore
    {
        internal readonly Dictionary<string, string> Values;

        internal PlayerDataStore(Dictionary<string, string> values)
        {
            Values = values;
        }

        public bool HasKey(string key) => Values.ContainsKey(key);

        public string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string value) ? value : defaultValue;

        public void SetString(string key, string value) => Values[key] = value;

        public int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out string value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : defaultValue;

        public double GetDouble(string key, double defaultValue = 0) =>
            Values.TryGetValue(key, out string value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : defaultValue;

        public bool GetBool(string key, bool defaultValue = false) =>
            Values.TryGetValue(key, out string value) && bool.TryParse(value, out bool result) ? result : defaultValue;
    }
}
