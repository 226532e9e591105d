using BGC.Audio;
using Stimuli.CustomCalibration;

namespace Stimuli.Sounds
{
    /// <summary>
    /// The calibration tone: a sine at the stimulus's frequency, its RMS the target RMS, on the
    /// presentation channel only, playing until stopped.
    /// </summary>
    public class PodCalibrationToneSound : SoundBase
    {
        private readonly PodCalibrationTone stimulus;

        public PodCalibrationToneSound(PodCalibrationTone stimulus) : base(stimulus.TransformCollection)
        {
            this.stimulus = stimulus;
        }

        protected override IBGCStream BuildBaseStream()
        {
            return new SineWave(1.0, stimulus.Frequency)
                .Normalize(stimulus.TargetRMS)
                .ToChannel(stimulus.PresentationChannel);
        }
    }
}
