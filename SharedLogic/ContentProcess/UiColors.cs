/*
 * Text colours packed as 24-bit RGB integers without alpha.
 */
namespace Lordemex.SharedLogic.ContentProcess;

/// <summary>演出文字色（0xRRGGBB）。</summary>
public static class UiColors
{
    public const int OriginGold = 0xFFD966;
    public const int ActiveText = 0xF5EED8;
}
