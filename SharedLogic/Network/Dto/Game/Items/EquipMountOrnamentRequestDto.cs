/*
 * Targets a character's mount; the ornament is given by an optional item uid and item id, with a
 * stat type string.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquipMountOrnamentRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
    public long? ItemUid { get; set; }
    public int? OrnamentItemId { get; set; }
    public string StatType { get; set; } = "";
}
