// Replacement for the BGC tools' validation results (BGC.Audio.Audiometry): per set, frequency
// and attempted level, the level measured at each ear in dB HL (NaN for an ear not measured).
using System;
using System.Collections.Generic;
using System.Linq;

namespace BGC.Audio.Audiometry
{
    public class ValidationResults
    {
        public ValidationFrequencyCollection Oscillator { get; } = new ValidationFrequencyCollection();
        public ValidationFrequencyCollection PureTone { get; } = new ValidationFrequencyCollection();
        public ValidationFrequencyCollection Narrowband { get; } = new ValidationFrequencyCollection();
        public ValidationFrequencyCollection.ValidationLevelCollection Broadband { get; } = new ValidationFrequencyCollection.ValidationLevelCollection();
    }

    public class ValidationFrequencyCollection
    {
        public List<FrequencyValidationPoint> Points { get; } = new List<FrequencyValidationPoint>();

        public class FrequencyValidationPoint
        {
            public double Frequency { get; set; }
            public ValidationLevelCollection Levels { get; } = new ValidationLevelCollection();
        }

        public ValidationLevelCollection FindOrAdd(double frequency)
        {
            FrequencyValidationPoint point = Points.FirstOrDefault(p => Math.Abs(p.Frequency - frequency) < 0.5);
            if (point == null)
            {
                point = new FrequencyValidationPoint { Frequency = frequency };
                Points.Add(point);
            }
            return point.Levels;
        }

        public class ValidationLevelCollection
        {
            public List<ValidationPoint> Points { get; } = new List<ValidationPoint>();

            public class ValidationPoint
            {
                public double AttemptedLevelHL { get; set; }
                public double LeftLevelHL { get; set; } = double.NaN;
                public double RightLevelHL { get; set; } = double.NaN;
            }

            public void Set(double attemptedLevelHL, AudioChannel channel, double measuredLevelHL)
            {
                ValidationPoint point = Points.FirstOrDefault(p => p.AttemptedLevelHL == attemptedLevelHL);
                if (point == null)
                {
                    point = new ValidationPoint { AttemptedLevelHL = attemptedLevelHL };
                    Points.Add(point);
                }
                if (channel != AudioChannel.Right)
                    point.LeftLevelHL = measuredLevelHL;
                if (channel != AudioChannel.Left)
                    point.RightLevelHL = measuredLevelHL;
            }
        }
    }
}
