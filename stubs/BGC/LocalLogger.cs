// Replacement for the BGC tools' plain local log (BGC.IO.Logging.LocalLogger): lines appended to
// <data folder>/<directory>/<name>.txt, the name made safe for a file name.
using System.IO;
using System.Linq;

namespace BGC.IO.Logging
{
    public class LocalLogger
    {
        private readonly object sync = new object();

        private readonly string filePath;

        public LocalLogger(string directory, string name)
        {
            string folder = Path.Combine(UnityEngine.Application.persistentDataPath, directory);
            Directory.CreateDirectory(folder);
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':' }).ToArray();
            string safeName = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim('_');
            filePath = Path.Combine(folder, safeName + ".txt");
        }

        public void PushLine(string line) => PushLines(new[] { line });

        public void PushLines(string[] lines)
        {
            lock (sync)
                File.AppendAllLines(filePath, lines);
        }
    }
}
