// Replacement for the BGC tools' RETSPL tables (BGC.Audio.Audiometry.RETSPLManager): the reference
// equivalent threshold sound pressure levels of a transducer, interpolated linearly in log
// frequency and held at the end values outside the table.
using System;
using System.Collections.Generic;

namespace BGC.Audio.Audiometry
{
    public class RETSPL
    {
        public readonly string Name;
        private readonly double[] frequencies;
        private readonly double[] levels;

        public RETSPL(string name, double[] frequencies, double[] levels)
        {
            Name = name;
            this.frequencies = frequencies;
            this.levels = levels;
        }

        /// <summary>dB SPL at 0 dB HL.</summary>
        public double GetRETSPL(double frequency)
        {
            if (frequency <= frequencies[0])
                return levels[0];
            for (int i = 1; i < frequencies.Length; i++)
            {
                if (frequency <= frequencies[i])
                {
                    double t = Math.Log(frequency / frequencies[i - 1]) / Math.Log(frequencies[i] / frequencies[i - 1]);
                    return levels[i - 1] + t * (levels[i] - levels[i - 1]);
                }
            }
            return levels[levels.Length - 1];
        }
    }

    public static class RETSPLManager
    {
        private static readonly Dictionary<string, RETSPL> tables = new Dictionary<string, RETSPL>
        {
            // The DD450 takes the HDA 200 values (ISO 389-8 to 8 kHz, ISO 389-5 above).
            ["DD450"] = new RETSPL("DD450",
                new double[] { 125, 250, 500, 750, 1000, 1500, 2000, 3000, 4000, 6000, 8000, 9000, 10000, 11200, 12500, 14000, 16000 },
                new double[] { 30.5, 18.0, 11.0, 6.0, 5.5, 5.5, 4.5, 2.5, 9.5, 17.0, 17.5, 18.5, 22.0, 23.0, 27.5, 35.0, 56.0 }),
        };

        /// <summary>The table of the named transducer; null for an unknown name.</summary>
        public static RETSPL GetRETSPL(string name) => name != null && tables.TryGetValue(name, out RETSPL table) ? table : null;
    }
}
