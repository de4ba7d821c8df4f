/*
 * Describes one ledger option: a ChoiceKey, display texts and an optional array of reward preview
 * lines.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentYinYangLedgerOptionDto
{
    public string? ChoiceKey { get; set; }
    public string? TitleZh { get; set; }
    public string? BadgeZh { get; set; }
    public string? DescriptionZh { get; set; }
    public string[]? RewardPreviewLines { get; set; }
}
