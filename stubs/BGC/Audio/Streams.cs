// Replacement for the BGC tools' audio streams (BGC.Audio): streams that produce interleaved float
// samples, report each channel's RMS from what they hold and the presentation constraints of each
// channel; a sine, scaling, normalising to an RMS and routing a mono stream to one ear.
using System;
using System.Collections.Generic;
using System.Linq;
using BGC.Audio.Audiometry;

namespace BGC.Audio
{
    public enum AudioChannel
    {
        Left = 0,
        Right = 1,
        Both
    }

    /// <summary>What the Pod must be set to for one channel of a stream.</summary>
    public class PresentationConstraints
    {
        public readonly AudiometricCalibration.CalibrationSet calibrationSet;
        public readonly double frequency;
        public readonly bool compromise;

        public PresentationConstraints(AudiometricCalibration.CalibrationSet calibrationSet, double frequency, bool compromise = false)
        {
            this.calibrationSet = calibrationSet;
            this.frequency = frequency;
            this.compromise = compromise;
        }
    }

    public interface IBGCStream
    {
        float SamplingRate { get; }

        /// <summary>Samples per channel; int.MaxValue for a stream that plays until stopped.</summary>
        int ChannelSamples { get; }

        /// <summary>Reads interleaved samples; returns how many were read.</summary>
        int Read(float[] data, int offset, int count);

        void Reset();

        IEnumerable<double> GetChannelRMS();

        IEnumerable<PresentationConstraints> GetPresentationConstraints();
    }

    public static class StreamExtensions
    {
        public static IBGCStream Scale(this IBGCStream stream, double factor) => new ScaledStream(stream, factor);

        /// <summary>Scales the stream so that its loudest channel has the given RMS.</summary>
        public static IBGCStream Normalize(this IBGCStream stream, double rms) => stream.Scale(rms / stream.GetChannelRMS().Max());

        /// <summary>Routes a mono stream to one ear (or both), leaving the other silent.</summary>
        public static IBGCStream ToChannel(this IBGCStream stream, AudioChannel channel) => new ChannelRouter(stream, channel);

        /// <summary>The duration in seconds; infinity for a stream that plays until stopped.</summary>
        public static double Duration(this IBGCStream stream) =>
            stream.ChannelSamples == int.MaxValue ? double.PositiveInfinity : stream.ChannelSamples / (double)stream.SamplingRate;
    }

    public class SineWave : IBGCStream
    {
        private readonly double amplitude;
        private readonly double frequency;
        private long position;

        public SineWave(double amplitude, double frequency)
        {
            this.amplitude = amplitude;
            this.frequency = frequency;
        }

        public float SamplingRate => 44100f;
        public int ChannelSamples => int.MaxValue;

        public int Read(float[] data, int offset, int count)
        {
            for (int i = 0; i < count; i++, position++)
                data[offset + i] = (float)(amplitude * Math.Sin(2.0 * Math.PI * frequency * position / SamplingRate));
            return count;
        }

        public void Reset() => position = 0;

        public IEnumerable<double> GetChannelRMS() => new[] { Math.Abs(amplitude) / Math.Sqrt(2.0) };

        public IEnumerable<PresentationConstraints> GetPresentationConstraints() =>
            new[] { new PresentationConstraints(AudiometricCalibration.CalibrationSet.Tone, frequency) };
    }

    public class ScaledStream : IBGCStream
    {
        private readonly IBGCStream stream;
        private readonly double factor;

        public ScaledStream(IBGCStream stream, double factor)
        {
            this.stream = stream;
            this.factor = factor;
        }

        public float SamplingRate => stream.SamplingRate;
        public int ChannelSamples => stream.ChannelSamples;

        public int Read(float[] data, int offset, int count)
        {
            int read = stream.Read(data, offset, count);
            for (int i = 0; i < read; i++)
                data[offset + i] = (float)(data[offset + i] * factor);
            return read;
        }

        public void Reset() => stream.Reset();

        public IEnumerable<double> GetChannelRMS() => stream.GetChannelRMS().Select(rms => rms * Math.Abs(factor));

        public IEnumerable<PresentationConstraints> GetPresentationConstraints() => stream.GetPresentationConstraints();
    }

    public class ChannelRouter : IBGCStream
    {
        private readonly IBGCStream stream;
        private readonly AudioChannel channel;
        private float[] buffer = new float[0];

        public ChannelRouter(IBGCStream stream, AudioChannel channel)
        {
            this.stream = stream;
            this.channel = channel;
        }

        public float SamplingRate => stream.SamplingRate;
        public int ChannelSamples => stream.ChannelSamples;

        private bool Plays(AudioChannel ear) => channel == ear || channel == AudioChannel.Both;

        public int Read(float[] data, int offset, int count)
        {
            int frames = count / 2;
            if (buffer.Length < frames)
                buffer = new float[frames];
            int read = stream.Read(buffer, 0, frames);
            for (int i = 0; i < read; i++)
            {
                data[offset + 2 * i] = Plays(AudioChannel.Left) ? buffer[i] : 0f;
                data[offset + 2 * i + 1] = Plays(AudioChannel.Right) ? buffer[i] : 0f;
            }
            return 2 * read;
        }

        public void Reset() => stream.Reset();

        public IEnumerable<double> GetChannelRMS()
        {
            double rms = stream.GetChannelRMS().First();
            return new[] { Plays(AudioChannel.Left) ? rms : 0.0, Plays(AudioChannel.Right) ? rms : 0.0 };
        }

        public IEnumerable<PresentationConstraints> GetPresentationConstraints()
        {
            PresentationConstraints constraints = stream.GetPresentationConstraints().First();
            return new[] { Plays(AudioChannel.Left) ? constraints : null, Plays(AudioChannel.Right) ? constraints : null };
        }
    }
}
