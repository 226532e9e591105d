namespace Vision
{
    /// <summary>
    /// The distractor kinds and subtypes. MAX marks a distractor not yet initialized.
    /// </summary>
    public enum DistractorType
    {
        Noise,
        Noise_Tuning,
        Shape_All,
        Shape_A,
        Shape_B,
        MAX
    }
}
