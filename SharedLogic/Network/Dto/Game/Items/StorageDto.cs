/*
 * Storage snapshot with a version and slots whose type comes from the Save namespace.
 */
using Lordemex.SharedLogic.Network.Dto.Save;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class StorageDto
{
    public long SnapshotVersion { get; set; }
    public List<StorageSlotDto>? Slots { get; set; }
}
