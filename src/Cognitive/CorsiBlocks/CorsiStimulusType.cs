namespace Cognitive.CorsiBlocks
{
    /// <summary>
    /// What the Corsi blocks show.
    /// </summary>
    public enum CorsiStimulusType
    {
        Blocks,
        Images
    }
}
