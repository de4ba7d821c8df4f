/*
 * One rescue contract on offer, with display texts, a minimum level, a permanence flag and a
 * purchase flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RescueContractOfferDto
{
    /// <summary>
    /// Defaults to empty and is the id that a RescueActionRequestDto can name.
    /// </summary>
    public string ContractDefId { get; set; } = "";
    public string? HeroNameZh { get; set; }
    public string? CostTextZh { get; set; }
    public string? StatScalingTextZh { get; set; }
    public string? RoleSummaryZh { get; set; }
    public string? UnavailableReasonZh { get; set; }
    public int MinLevel { get; set; }
    public bool IsPermanentCollection { get; set; }
    public bool CanPurchase { get; set; }
}
