namespace Stimuli.Pod
{
    /// <summary>
    /// The filters of a Pod channel, by the Pod's codes.
    /// </summary>
    public enum PodFilterType
    {
        Bypass = 0,
        HighPass = 1,
        Narrowband = 2
    }
}
