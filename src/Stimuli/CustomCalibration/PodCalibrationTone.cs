using BGC.Audio;
using Stimuli.Sounds;
using Stimuli.Transforms;

namespace Stimuli.CustomCalibration
{
    /// <summary>
    /// The pure tone played while calibrating headphones through the Pod. Its values may change
    /// between plays; the sound reads them each time it builds a stream.
    /// </summary>
    public class PodCalibrationTone
    {
        public bool ApplyToTargetInterval { get; set; }
        public TransformCollection TransformCollection { get; set; } = new TransformCollection();
        public double Frequency { get; set; } = 1000.0;
        public AudioChannel PresentationChannel { get; set; } = AudioChannel.Left;
        public double TargetRMS { get; set; } = 0.01;

        public SoundBase ConstructSound() => new PodCalibrationToneSound(this);
    }
}
