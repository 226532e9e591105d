// Stand-in for the network sound level meter (a device is not rebuilt). It opens no connection:
// the address, user name and password are kept and never used. A reading is the level now at the
// meter: a noise floor plus, for each unmuted ear of the stand-in Pod, its oscillator (when the
// sine frequency lies in the measured band) or the stream the game is playing, at a fixed
// full-scale level less the Pod's attenuation plus its gain; levels add as energies.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BGC.Audio;
using StandIns;

namespace Integrations.SLM
{
    public class SoundLevelMeter
    {
        public const double NoiseFloorSPL = 20.0;
        /// <summary>The oscillator's level with no attenuation and no gain.</summary>
        public const double OscillatorFullScaleSPL = 110.0;
        /// <summary>The level of an audio input of RMS 1 with no attenuation and no gain.</summary>
        public const double AudioInputFullScaleSPL = 110.0;

        private readonly string ipAddress;
        private string channel;

        public SoundLevelMeter(string ipAddress, string userName, string password, bool logging)
        {
            this.ipAddress = ipAddress;
        }

        /// <summary>Succeeds for the meter's inputs, "Channel1" and "Channel2", unless cancelled.</summary>
        public async Task<bool> Connect(string channel, CancellationToken token)
        {
            await Task.Delay(10);
            if (token.IsCancellationRequested || (channel != "Channel1" && channel != "Channel2"))
                return false;
            this.channel = channel;
            UnityEngine.Debug.Log($"SLM stand-in: {channel} of the meter at {ipAddress} (no connection is made)");
            return true;
        }

        public Task<double> GetToneLevelSPL(double frequency, double seconds, CancellationToken token) =>
            Measure(frequency / Math.Pow(2.0, 1.0 / 6.0), frequency * Math.Pow(2.0, 1.0 / 6.0), token);

        public Task<double> GetNarrowBandLevelSPL(double lowerFrequency, double upperFrequency, double seconds, CancellationToken token) =>
            Measure(lowerFrequency, upperFrequency, token);

        public Task<double> GetBroadBandLevelSPL(double seconds, CancellationToken token) =>
            Measure(0.0, double.PositiveInfinity, token);

        private async Task<double> Measure(double lowerFrequency, double upperFrequency, CancellationToken token)
        {
            await Task.Delay(10);
            if (channel == null || token.IsCancellationRequested)
                return double.NaN;
            return 10.0 * Math.Log10(Math.Pow(10.0, NoiseFloorSPL / 10.0)
                + EarEnergy("L", 0, lowerFrequency, upperFrequency)
                + EarEnergy("R", 1, lowerFrequency, upperFrequency));
        }

        private static double EarEnergy(string ear, int channelIndex, double lowerFrequency, double upperFrequency)
        {
            StandInPod pod = StandInPod.Current;
            if (pod == null || pod[ear + "M"] != 0)
                return 0.0;

            double level;
            if (pod[ear + "S"] == StandInPod.SourceOscillator)
            {
                double sine = pod["SF"];
                if (sine < lowerFrequency || sine > upperFrequency)
                    return 0.0;
                level = OscillatorFullScaleSPL;
            }
            else
            {
                double energy = BGCClipPlayer.PlayingStreams().Sum(stream =>
                {
                    double earRMS = stream.GetChannelRMS().ElementAt(channelIndex);
                    return earRMS * earRMS;
                });
                level = AudioInputFullScaleSPL + 10.0 * Math.Log10(energy);
            }
            level += -pod[ear + "A"] / 10.0 + pod[ear + "G"] / 2.0;
            return Math.Pow(10.0, level / 10.0);
        }
    }
}
