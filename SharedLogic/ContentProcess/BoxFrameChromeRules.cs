/*
 * Holds a single frame-height constant for the dialogue box.
 */
namespace Lordemex.SharedLogic.ContentProcess;

/// <summary>对白框边框尺寸。</summary>
public static class BoxFrameChromeRules
{
    public const float ClartoneUiMiddleHeight = 174f;
}
