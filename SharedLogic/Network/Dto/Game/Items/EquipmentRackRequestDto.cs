/*
 * One request shape for equipment rack operations, selected by the Operation string. It addresses
 * a set, a target set, a worn part and a bag page and slot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquipmentRackRequestDto
{
    public string? RequestId { get; set; }
    /// <summary>
    /// When unset, this defaults to "query"; each nullable expected field (emptiness, uid and item
    /// id for rack, target rack and worn slot) stays null.
    /// </summary>
    public string Operation { get; set; } = "query";
    public long CharacterId { get; set; }
    public int SetIndex { get; set; }
    public int TargetSetIndex { get; set; }
    /// <summary>
    /// EquipmentRackRules.Parts lists the part numbers a set holds: 1-6, 10-13 and 14-15.
    /// </summary>
    public int Part { get; set; }
    public int Page { get; set; }
    public int Slot { get; set; }
    public bool? ExpectedRackEmpty { get; set; }
    public long? ExpectedRackUid { get; set; }
    public int? ExpectedRackItemId { get; set; }
    public bool? ExpectedTargetRackEmpty { get; set; }
    public long? ExpectedTargetRackUid { get; set; }
    public int? ExpectedTargetRackItemId { get; set; }
    public bool? ExpectedWornEmpty { get; set; }
    public long? ExpectedUid { get; set; }
    public int? ExpectedItemId { get; set; }
}
