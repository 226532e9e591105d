namespace Stimuli.PL
{
    /// <summary>
    /// The perceptual-learning task kinds.
    /// </summary>
    public enum PLTaskType
    {
        ABTask,
        LandoltCTask,
        PeripheryTask,
        TLTask,
        YesNoTask
    }
}
