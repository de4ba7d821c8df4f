/*
 * One ledger option: a choice key, title, badge, description and optional reward preview lines.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class YinYangLedgerOptionDto
{
    public string? ChoiceKey { get; set; }
    public string? TitleZh { get; set; }
    public string? BadgeZh { get; set; }
    public string? DescriptionZh { get; set; }
    public string[]? RewardPreviewLines { get; set; }
}
