/*
 * Versioned bag snapshot: slots use InventorySlotDto from Save, notices use RewardItemNotice from
 * ContentProcess, and both lists may be null.
 */
using Lordemex.SharedLogic.ContentProcess;
using Lordemex.SharedLogic.Network.Dto.Save;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class InventoryDto
{
    /// <summary>
    /// InventorySnapshotVersionGate accepts a positive version only above the last one accepted; a
    /// version of 0 or less passes without moving the gate.
    /// </summary>
    public long SnapshotVersion { get; set; }
    public List<InventorySlotDto>? Slots { get; set; }
    public List<RewardItemNotice>? ItemNotices { get; set; }
}
