// Replacement for the BGC tools' calibration profile (BGC.Audio.Audiometry): per set, frequency
// and level, the left and right values that produce that level. For the oscillator the values are
// Pod attenuations in dB; for the other sets they are stream RMS values. NaN marks an ear not
// calibrated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BGC.Audio.Audiometry
{
    public class CalibrationProfile
    {
        public DateTime CalibrationDate { get; set; }
        public string Transducer { get; set; }
        public FrequencyCollection Oscillator { get; set; } = new FrequencyCollection();
        public FrequencyCollection PureTone { get; set; } = new FrequencyCollection();
        public FrequencyCollection Narrowband { get; set; } = new FrequencyCollection();
        public LevelCollection Broadband { get; set; } = new LevelCollection();
    }

    public class FrequencyCollection
    {
        public List<FrequencyPoint> Points { get; set; } = new List<FrequencyPoint>();

        public class FrequencyPoint
        {
            public double Frequency { get; set; }
            public LevelCollection Levels { get; set; } = new LevelCollection();
        }

        public LevelCollection Find(double frequency) => Points.FirstOrDefault(p => Math.Abs(p.Frequency - frequency) < 0.5)?.Levels;

        public LevelCollection FindOrAdd(double frequency)
        {
            LevelCollection levels = Find(frequency);
            if (levels == null)
            {
                var point = new FrequencyPoint { Frequency = frequency };
                Points.Add(point);
                Points.Sort((a, b) => a.Frequency.CompareTo(b.Frequency));
                levels = point.Levels;
            }
            return levels;
        }
    }

    public class LevelCollection
    {
        public List<LevelPoint> Points { get; set; } = new List<LevelPoint>();

        public class LevelPoint
        {
            public double LevelHL { get; set; }
            public double LeftRMS { get; set; } = double.NaN;
            public double RightRMS { get; set; } = double.NaN;

            public double Get(AudioChannel channel) => channel == AudioChannel.Right ? RightRMS : LeftRMS;
        }

        /// <summary>Records the value of one ear; the two ears of one level share a point.</summary>
        public void Set(double levelHL, AudioChannel channel, double value)
        {
            LevelPoint point = Points.FirstOrDefault(p => p.LevelHL == levelHL);
            if (point == null)
            {
                point = new LevelPoint { LevelHL = levelHL };
                Points.Add(point);
                Points.Sort((a, b) => a.LevelHL.CompareTo(b.LevelHL));
            }
            if (channel != AudioChannel.Right)
                point.LeftRMS = value;
            if (channel != AudioChannel.Left)
                point.RightRMS = value;
        }

        /// <summary>The calibrated point of that ear nearest the level; null when the ear has none.</summary>
        public LevelPoint Nearest(double levelHL, AudioChannel channel) => Points
            .Where(p => !double.IsNaN(p.Get(channel)))
            .OrderBy(p => Math.Abs(p.LevelHL - levelHL))
            .FirstOrDefault();
    }
}
