/*
 * Gem inlay request: the equipment and the gem are each addressed by page and slot with optional
 * expected uid and item id, plus a RequestId that defaults to empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GemInlayRequestDto
{
    public int EquipPage { get; set; }
    public int EquipSlot { get; set; }
    public int GemPage { get; set; }
    public int GemSlot { get; set; }
    public long? ExpectedEquipUid { get; set; }
    public int? ExpectedEquipItemId { get; set; }
    public long? ExpectedGemUid { get; set; }
    public int? ExpectedGemItemId { get; set; }
    public string RequestId { get; set; } = "";
}
