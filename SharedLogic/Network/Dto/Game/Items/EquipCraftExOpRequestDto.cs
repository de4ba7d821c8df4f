/*
 * Names a craft operation by string and addresses a target item and a material item by page and
 * slot. It has the same property names and types as EquipCraftExRequestDto, so both serialize to
 * the same shape, and every nullable expected value stays null when left unset.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquipCraftExOpRequestDto
{
    public string Op { get; set; } = "";
    public int TargetPage { get; set; }
    public int TargetSlot { get; set; }
    public int MatPage { get; set; }
    public int MatSlot { get; set; }
    public bool UseSilverFallback { get; set; }
    public long? ExpectedTargetUid { get; set; }
    public int? ExpectedTargetItemId { get; set; }
    public long? ExpectedMatUid { get; set; }
    public int? ExpectedMatItemId { get; set; }
    public int? ExpectedReforgeCount { get; set; }
    public string? RequestId { get; set; }
}
