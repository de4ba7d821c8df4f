namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// The window manager of the UI (WindowManager).
/// </summary>
public interface IWindowManager
{
}
