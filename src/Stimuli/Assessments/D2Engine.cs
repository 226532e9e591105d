namespace Stimuli.Assessments
{
    /// <summary>
    /// The d2 cancellation task's stimulus sets.
    /// </summary>
    public static class D2Engine
    {
        public enum StimSet
        {
            Letters,
            Symbols
        }
    }
}
