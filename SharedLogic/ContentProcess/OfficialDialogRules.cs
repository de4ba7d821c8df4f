/*
 * Fixed pixel sizes and font sizes for dialogue box text layout; the class holds constants only.
 */
namespace Lordemex.SharedLogic.ContentProcess;

/// <summary>对白框文字版式。</summary>
public static class OfficialDialogRules
{
    public const float NormalFullWidth = 688f;
    public const float BodyTop = 40f;
    public const float BodyHeight = 96f;
    public const int SpeakerFontSize = 16;
    public const int EmphasisWhisperFontSize = 18;
}
