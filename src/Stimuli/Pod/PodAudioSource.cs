namespace Stimuli.Pod
{
    /// <summary>
    /// The sources of a Pod channel, by the Pod's codes.
    /// </summary>
    public enum PodAudioSource
    {
        Oscillator = 0,
        AudioInput = 1
    }
}
