namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// Battle chat bubble look; NineSliceBubble and Wechat are other names of NineSlice and DarkTranslucent.
/// </summary>
public enum BattleChatBubbleStyle
{
    DarkTranslucent,
    NineSlice,
    NineSliceBubble = NineSlice,
    Wechat = DarkTranslucent,
}
