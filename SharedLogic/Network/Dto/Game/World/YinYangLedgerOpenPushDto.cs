/*
 * Ledger prompt for a hunt: seal, title and subtitle texts, elapsed seconds against a speed limit
 * in seconds, whether a speed bonus qualified and its item name, and the yang and yin options.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class YinYangLedgerOpenPushDto
{
    public string? HuntId { get; set; }
    public string? SealTitleZh { get; set; }
    public string? TitleZh { get; set; }
    public string? SubtitleZh { get; set; }
    public double ElapsedSeconds { get; set; }
    public double SpeedLimitSeconds { get; set; }
    public bool SpeedBonusQualified { get; set; }
    public string? SpeedBonusItemNameZh { get; set; }
    public YinYangLedgerOptionDto? YangOption { get; set; }
    public YinYangLedgerOptionDto? YinOption { get; set; }
}
