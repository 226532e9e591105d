using BGC.Audio;
using BGC.Audio.FilterBank;
using Stimuli.CustomCalibration;

namespace Stimuli.Sounds
{
    /// <summary>
    /// The calibration band: noise from the lower to the upper frequency (broadband when the centre
    /// is NaN), its RMS the target RMS, on the presentation channel only, playing until stopped.
    /// </summary>
    public class PodCalibrationBandSound : SoundBase
    {
        private readonly PodCalibrationBand stimulus;

        public PodCalibrationBandSound(PodCalibrationBand stimulus) : base(stimulus.TransformCollection)
        {
            this.stimulus = stimulus;
        }

        protected override IBGCStream BuildBaseStream()
        {
            return new BandLimitedNoise(stimulus.LowerFrequency, stimulus.UpperFrequency, stimulus.CenterFrequency)
                .Normalize(stimulus.TargetRMS)
                .ToChannel(stimulus.PresentationChannel);
        }
    }
}
