namespace Cognitive.CorsiBlocks
{
    /// <summary>
    /// The order in which the Corsi sequence is repeated.
    /// </summary>
    public enum CorsiTask
    {
        Forward,
        Reverse
    }
}
