namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// Where WindowManager places a registered window.
/// </summary>
public enum WindowPositionMode
{
    ScreenCenter,
}
