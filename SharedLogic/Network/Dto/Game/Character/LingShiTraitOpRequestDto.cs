/*
 * Request for a LingShi trait operation named by Op. It addresses an equipment piece and a
 * material by page and slot. The nullable Expected* fields carry what the client believes sits at
 * those positions. ConfirmOverwrite is a nullable bool, so an unset value stays apart from false.
 * Page, Slot, EquippedPage and EquippedSlot are a second set of position fields beside EquipPage,
 * EquipSlot and EquippedSlotKey.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LingShiTraitOpRequestDto
{
    public string Op { get; set; } = "";
    public string EquipSource { get; set; } = "";
    public int EquipPage { get; set; }
    public int EquipSlot { get; set; }
    public int EquippedSlotKey { get; set; }
    public int MatPage { get; set; }
    public int MatSlot { get; set; }
    public bool? ConfirmOverwrite { get; set; }
    public long? ExpectedTargetUid { get; set; }
    public int? ExpectedTargetItemId { get; set; }
    public string? ExpectedExistingTraitType { get; set; }
    public int? ExpectedExistingTraitLevel { get; set; }
    public long? ExpectedMatUid { get; set; }
    public int Page { get; set; }
    public int Slot { get; set; }
    public int EquippedPage { get; set; }
    public int EquippedSlot { get; set; }
}
