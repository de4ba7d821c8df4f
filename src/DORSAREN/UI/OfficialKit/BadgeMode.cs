namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// What OfficialBadge.SetCount shows for a positive count: the number, or only the red dot.
/// </summary>
public enum BadgeMode
{
    Count,
    Dot,
}
