/// <summary>
/// A screen shown inside the main menu frame.
/// </summary>
public abstract class SubFrame : BGC.UI.Panels.ModePanel
{
}
