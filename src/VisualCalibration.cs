using BGC.Users;

/// <summary>
/// The viewing geometry in force: viewing distance and screen DPI, from the stored settings.
/// </summary>
public static class VisualCalibration
{
    public static (double distance, double dpi) GetActiveValues()
    {
        return (PlayerData.GlobalData.GetDouble("ViewingDistance", 60.0), PlayerData.GlobalData.GetDouble("DPI", 96.0));
    }
}
