/*
 * Mailbox listing with the mail summaries plus counters for unread mail and unclaimed attachments.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MailListResponseDto
{
    public List<MailSummaryDto>? Mails { get; set; }
    public int UnreadCount { get; set; }
    public int UnclaimedAttachmentCount { get; set; }
}
