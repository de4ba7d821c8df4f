/*
 * Dialogue box outer geometry; content width is full width minus both side insets, clamped at
 * zero.
 */
namespace Lordemex.SharedLogic.ContentProcess;

/// <summary>对白框外形：内容宽与离屏底距离。</summary>
public static class OfficialBoxRules
{
    public const float SideInset = 0f;
    public const float BottomMargin = 36f;

    public static float ContentWidth(float fullWidth) => Math.Max(0f, fullWidth - SideInset * 2f);
}
