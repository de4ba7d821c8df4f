/*
 * Holds the ledger titles, YangCount and YinCount, and two option objects that default to new
 * instances rather than null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentYinYangLedgerDataDto
{
    public string? TitleZh { get; set; }
    public string? SubtitleZh { get; set; }
    public int YangCount { get; set; }
    public int YinCount { get; set; }
    public ContentYinYangLedgerOptionDto YangOption { get; set; } = new();
    public ContentYinYangLedgerOptionDto YinOption { get; set; } = new();
}
