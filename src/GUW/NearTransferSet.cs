namespace GUW
{
    /// <summary>
    /// The stimulus sets of the n-back near-transfer task.
    /// </summary>
    public enum NearTransferSet
    {
        Letters,
        Shapes
    }
}
