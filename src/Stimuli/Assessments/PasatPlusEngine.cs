namespace Stimuli.Assessments
{
    /// <summary>
    /// The PASAT+ ("Just Keep Summing") task's cue and response kinds.
    /// </summary>
    public static class PasatPlusEngine
    {
        public enum CueType
        {
            Auditory,
            Visual
        }

        public enum ResponseType
        {
            Touch,
            Spoken
        }
    }
}
