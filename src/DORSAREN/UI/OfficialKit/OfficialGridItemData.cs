/*
 * Holds one grid cell's display data, set once through init properties or built from an icon spec
 * by FromIcon.
 */
namespace DORSAREN.UI.OfficialKit;

/// <summary>九宫格单元数据。</summary>
public sealed class OfficialGridItemData
{
    public string ItemId { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public string[] IconFramePaths { get; init; } = System.Array.Empty<string>();
    public int Count { get; init; }
    public string CornerBadgeMarkup { get; init; } = "";
    public bool IsLocked { get; init; }
    public object? Payload { get; init; }

    /// <summary>
    /// Null itemId or cornerBadgeMarkup becomes an empty string; OfficialSkinPresets.Frames expands
    /// the icon spec into frame paths; IsLocked and Payload keep their defaults.
    /// </summary>
    public static OfficialGridItemData FromIcon(string iconSpec, int count = 1, string itemId = "", string cornerBadgeMarkup = "") =>
        new()
        {
            ItemId = itemId ?? "",
            IconFramePaths = OfficialSkinPresets.Frames(iconSpec),
            Count = count,
            CornerBadgeMarkup = cornerBadgeMarkup ?? "",
        };
}
