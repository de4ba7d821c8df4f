/*
 * Chat message with sender ids and name; the bubble Eid and Hue ints are paired with
 * HasBubbleSnapshot, so a zero in them can be told apart from having no snapshot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>chat_push：频道消息（2 附近、3 系统公告）及发送者气泡框快照。</summary>
public class ChatPushDto
{
    public int Channel { get; set; }
    public long SenderId { get; set; }
    public long SenderCharacterId { get; set; }
    public string? SenderName { get; set; }
    public string Text { get; set; } = "";
    public bool HasBubbleSnapshot { get; set; }
    public int SenderBubbleEid { get; set; }
    public int SenderBubbleHue { get; set; }
}
