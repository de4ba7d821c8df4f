/*
 * One mail in the mailbox list, with every timestamp given in Unix seconds.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>邮件摘要；Status：0 未读、1 已读、2 已领取、3 已过期、4 已删除。</summary>
public class MailSummaryDto
{
    /// <summary>
    /// Defaults to empty, so the uid is never null, even before it is assigned.
    /// </summary>
    public string MailUid { get; set; } = "";
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string? SenderName { get; set; }
    public string? SenderType { get; set; }
    public int Status { get; set; }
    public long CreatedAtUnixSec { get; set; }
    public long ExpireAtUnixSec { get; set; }
    /// <summary>
    /// Nullable, unlike the other two timestamps, so a mail with no claim time leaves this field
    /// null.
    /// </summary>
    public long? ClaimedAtUnixSec { get; set; }
    public bool HasAttachments { get; set; }
    public List<MailAttachmentPreviewDto>? Attachments { get; set; }
}
