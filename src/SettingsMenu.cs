using BGC.Settings;

/// <summary>
/// The game's settings menu; the battery and run numbers are stored settings.
/// </summary>
public class SettingsMenu : BaseSettingsMenu
{
    public static int BatteryNumber => GetSettingInt("BatteryNumber", 1);

    public static int RunNumber => GetSettingInt("RunNumber", 1);
}
