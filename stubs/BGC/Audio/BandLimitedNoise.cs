// Replacement for the BGC tools' filter bank (BGC.Audio.FilterBank): white noise limited to a band
// by fourth-order Butterworth high- and low-pass filters, one second of it repeated.
using System;
using System.Collections.Generic;
using BGC.Audio.Audiometry;

namespace BGC.Audio.FilterBank
{
    public class BandLimitedNoise : IBGCStream
    {
        private readonly float[] samples;
        private readonly double centerFrequency;
        private readonly double rms;
        private int position;

        /// <param name="centerFrequency">The band's centre; NaN marks broadband noise.</param>
        public BandLimitedNoise(double lowerFrequency, double upperFrequency, double centerFrequency)
        {
            this.centerFrequency = centerFrequency;
            var random = new System.Random(0);
            samples = new float[(int)SamplingRate];
            double[] signal = new double[samples.Length];
            for (int i = 0; i < signal.Length; i++)
                signal[i] = 2.0 * random.NextDouble() - 1.0;

            // Butterworth sections of Q 0.5412 and 1.3066 make a fourth-order response.
            foreach (double q in new[] { 0.5412, 1.3066 })
            {
                Filter(signal, lowerFrequency, q, highPass: true);
                Filter(signal, Math.Min(upperFrequency, 0.45 * SamplingRate), q, highPass: false);
            }

            double sum = 0;
            for (int i = 0; i < signal.Length; i++)
            {
                samples[i] = (float)signal[i];
                sum += signal[i] * signal[i];
            }
            rms = Math.Sqrt(sum / signal.Length);
        }

        private void Filter(double[] signal, double frequency, double q, bool highPass)
        {
            double w0 = 2.0 * Math.PI * frequency / SamplingRate;
            double alpha = Math.Sin(w0) / (2.0 * q);
            double cos = Math.Cos(w0);
            double b0 = highPass ? (1 + cos) / 2 : (1 - cos) / 2;
            double b1 = highPass ? -(1 + cos) : 1 - cos;
            double a0 = 1 + alpha, a1 = -2 * cos, a2 = 1 - alpha;
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            for (int i = 0; i < signal.Length; i++)
            {
                double x = signal[i];
                double y = (b0 * x + b1 * x1 + b0 * x2 - a1 * y1 - a2 * y2) / a0;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                signal[i] = y;
            }
        }

        public float SamplingRate => 44100f;
        public int ChannelSamples => int.MaxValue;

        public int Read(float[] data, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                data[offset + i] = samples[position];
                position = (position + 1) % samples.Length;
            }
            return count;
        }

        public void Reset() => position = 0;

        public IEnumerable<double> GetChannelRMS() => new[] { rms };

        public IEnumerable<PresentationConstraints> GetPresentationConstraints() => new[]
        {
            double.IsNaN(centerFrequency)
                ? new PresentationConstraints(AudiometricCalibration.CalibrationSet.Broadband, double.NaN)
                : new PresentationConstraints(AudiometricCalibration.CalibrationSet.Narrowband, centerFrequency)
        };
    }
}
