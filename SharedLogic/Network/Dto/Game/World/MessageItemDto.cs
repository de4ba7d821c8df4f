/*
 * One message board entry as shown to a player, with like state, pinned and hidden flags, and an
 * optional admin reply.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>留言板条目；Category 为 bug / idea 等。</summary>
public class MessageItemDto
{
    public long Id { get; set; }
    public string Category { get; set; } = "";
    public string? AuthorName { get; set; }
    public string? Content { get; set; }
    /// <summary>
    /// Times here are strings, unlike the Unix-second fields that mail uses.
    /// </summary>
    public string? CreatedAt { get; set; }
    public string? Status { get; set; }
    public bool IsPinned { get; set; }
    public bool IsHidden { get; set; }
    public int LikeCount { get; set; }
    public bool LikedByMe { get; set; }
    /// <summary>
    /// Severity, Repro and Env are optional and match the same fields in PostMessageRequestDto.
    /// </summary>
    public int? Severity { get; set; }
    public string? Repro { get; set; }
    public List<string>? Env { get; set; }
    public string? AdminReply { get; set; }
    public string? AdminReplyAt { get; set; }
}
