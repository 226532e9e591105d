// Replacement for the BGC tools' delimited logger (BGC.IO.Logging.Logger). It writes one text file
// per logger under <data folder>/Logs: a JSON header line, then one delimited line per PushLine.
// The file is opened at the first PushLine. Uploading logs to the study server (pushLogs) is not
// rebuilt: the flag is kept and nothing is sent.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using LightJson;

namespace BGC.IO.Logging
{
    public abstract class Logger
    {
        private readonly string applicationName;
        private readonly string version;
        private readonly string userName;
        private readonly string organization;
        private readonly string study;
        private readonly int batteryNumber;
        private readonly int[] runNumbers;
        private readonly string delimiter;
        private StreamWriter writer;

        public abstract string Name { get; }

        /// <summary>The file this logger writes; null until the first line is pushed.</summary>
        public string FilePath { get; private set; }

        protected Logger(string applicationName, string version, string userName, string organization, string study,
            int batteryNumber, int[] runNumbers, bool pushLogs, string delimiter)
        {
            this.applicationName = applicationName;
            this.version = version;
            this.userName = userName;
            this.organization = organization;
            this.study = study;
            this.batteryNumber = batteryNumber;
            this.runNumbers = runNumbers ?? new int[0];
            this.delimiter = delimiter;
        }

        protected abstract JsonObject ConstructColumnMapping();

        protected abstract JsonObject ConstructValueMapping();

        protected virtual JsonObject ConstructAdditionalHeaders() => new JsonObject();

        protected void PushLine(params object[] values)
        {
            if (writer == null)
                Open();
            writer.WriteLine(string.Join(delimiter, values.Select(FormatValue)));
            writer.Flush();
        }

        protected static string JsonValueToString(JsonValue value) => value.ToString();

        private void Open()
        {
            string folder = Path.Combine(UnityEngine.Application.persistentDataPath, "Logs");
            Directory.CreateDirectory(folder);
            string stem = $"{Name}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
            FilePath = Path.Combine(folder, stem + ".txt");
            for (int i = 2; File.Exists(FilePath); i++)
                FilePath = Path.Combine(folder, $"{stem}_{i}.txt");

            var runs = new JsonArray();
            foreach (int run in runNumbers)
                runs.Add(run);
            var header = new JsonObject
            {
                { "ApplicationName", applicationName },
                { "Version", version },
                { "UserName", userName },
                { "Organization", organization },
                { "Study", study },
                { "BatteryNumber", batteryNumber },
                { "RunNumbers", runs },
                { "ColumnMapping", ConstructColumnMapping() },
                { "ValueMapping", ConstructValueMapping() },
            };
            foreach (var entry in ConstructAdditionalHeaders())
                header.Add(entry.Key, entry.Value);

            writer = new StreamWriter(FilePath);
            writer.WriteLine(header.ToString());
        }

        private static string FormatValue(object value)
        {
            switch (value)
            {
                case null: return "";
                case Enum e: return e.ToString();
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }
    }
}
