/*
 * Gives chosen bag items and silver to a target named by type, id and name; Items starts empty,
 * not null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GiveItemRequestDto
{
    public string TargetType { get; set; } = "";
    public string TargetId { get; set; } = "";
    public string TargetName { get; set; } = "";
    public List<GiveItemSlotSelectionDto> Items { get; set; } = new();
    public long SilverAmount { get; set; }
}
