/*
 * Immutable records hold a window's resolved look: style, font, title metrics and close-button
 * spec. CloseButtonLayout.Compute turns that spec and optional overrides into a close-button
 * placement measured from the window's right edge, and logs it to standard output.
 */
using System;

namespace OfficialUi.Presentation;

public sealed record AppearanceSelection(string UiStyle, FontFaceSelection Font);
public sealed record FontFaceSelection(string? FilePath)
{
    /// <summary>
    /// The cast selects the string constructor. A bare null would be ambiguous with the record's
    /// copy constructor.
    /// </summary>
    public static FontFaceSelection CurrentSystem { get; } = new((string?)null);
}
public sealed record WindowAppearance(
    AppearanceSelection Selection,
    string WindowStyle,
    TitleAdjustment Title,
    CloseButtonSpec Close,
    string TitleFontRole,
    string TitleColorCode,
    int MinimumTitlePlateWidth,
    int MinimumWindowTitlebarWidth);
public sealed record TitleAdjustment(
    int WidthOffset,
    int MinimumWidth,
    int FullHeaderInset,
    int ShortHeaderInset,
    int TextY,
    int OuterMargin);
public sealed record CloseButtonSpec(string AssetName, int RightOffset, int Y);
public sealed record CloseButtonPlacement(string AssetName, int X, int Y);
public static class CloseButtonLayout
{
    public static CloseButtonPlacement Compute(
        WindowAppearance resolved,
        int width,
        string currentWindowStyle,
        string? explicitFilename = null,
        PixelPoint? explicitOffset = null)
    {
        var filename = string.IsNullOrEmpty(explicitFilename) ? resolved.Close.AssetName : explicitFilename;
        var offset = explicitOffset ?? new PixelPoint(resolved.Close.RightOffset, resolved.Close.Y);
        // Only under "sjf2024" is an explicit offset added to the resolved one. Other styles use
        // it in place of the resolved offset.
        if (explicitOffset is not null && currentWindowStyle == "sjf2024")
        {
            offset = new PixelPoint(offset.X + resolved.Close.RightOffset, offset.Y + resolved.Close.Y);
        }
        // Example: width 400, RightOffset -30 and Y 6 give (370, 6). An explicit (-10, 2) gives
        // (360, 8) under "sjf2024" and (390, 2) otherwise.
        var placement = new CloseButtonPlacement(filename, width + offset.X, offset.Y);
        Console.WriteLine("[OfficialCloseLayout] current_style=" + currentWindowStyle + " lookup_style=" + resolved.WindowStyle + " filename=" + placement.AssetName + " position=(" + placement.X + "," + placement.Y + ") explicit_offset=" + (explicitOffset is not null));
        return placement;
    }
}
