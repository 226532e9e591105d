using BGC.Users;

namespace Study
{
    /// <summary>
    /// The study the game logs for, from the stored settings.
    /// </summary>
    public static class BGCScience
    {
        public static string Organization => PlayerData.GlobalData.GetString("Organization", "");

        public static string Study => PlayerData.GlobalData.GetString("Study", "");

        public static bool PushLogs => PlayerData.GlobalData.GetBool("PushLogs", false);
    }
}
