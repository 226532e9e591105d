using BGC.Audio;
using Stimuli.Sounds;
using Stimuli.Transforms;

namespace Stimuli.CustomCalibration
{
    /// <summary>
    /// The noise band played while calibrating headphones through the Pod; a NaN centre frequency
    /// makes it broadband. Its values may change between plays.
    /// </summary>
    public class PodCalibrationBand
    {
        public bool ApplyToTargetInterval { get; set; }
        public TransformCollection TransformCollection { get; set; } = new TransformCollection();
        public double CenterFrequency { get; set; } = double.NaN;
        public double LowerFrequency { get; set; } = 2000.0;
        public double UpperFrequency { get; set; } = 14000.0;
        public AudioChannel PresentationChannel { get; set; } = AudioChannel.Left;
        public double TargetRMS { get; set; } = 0.01;

        public SoundBase ConstructSound() => new PodCalibrationBandSound(this);
    }
}
