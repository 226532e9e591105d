namespace Stimuli.Pod
{
    /**
     * Contains constructs appropriate for delivering a stimulus from a single channel of the pod oscillator.
     * See OscillatorPresentation regarding how to construct these.
     */
    public class OscillatorStimulus
    {
        /// <summary>
        /// Attenuation in dB; the device receives it in 0.1 dB steps, clamped to 0..159.9.
        /// </summary>
        public readonly double Attenuation;
        public readonly bool Pulsing;

        public OscillatorStimulus(double attenuation, bool pulsing)
        {
            this.Attenuation = attenuation;
            this.Pulsing = pulsing;
        }
    }
}
