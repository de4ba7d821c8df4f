namespace OfficialUi.Presentation;

/// <summary>
/// Window title flags read by WindowTitleLayout; None draws the plain title.
/// </summary>
[Flags]
public enum OfficialTitleAttributes
{
    None = 0,
    Hidden = 1,
    Double = 2,
    Short = 4,
    Full = 8,
}
