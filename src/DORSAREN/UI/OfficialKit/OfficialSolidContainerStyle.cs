namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// Backdrop of a solid container built by OfficialModalHelper.
/// </summary>
public enum OfficialSolidContainerStyle
{
    DarkDialog,
    WindowShell,
    LightParchment,
}
