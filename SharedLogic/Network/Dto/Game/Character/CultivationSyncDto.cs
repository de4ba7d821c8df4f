/*
 * Groups character and pet cultivation entries in two lists, both of which start empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CultivationSyncDto
{
    /// <summary>人物修炼。</summary>
    public List<CultivationEntryDto> Items { get; set; } = new();
    /// <summary>召唤兽控制力。</summary>
    public List<CultivationEntryDto> PetItems { get; set; } = new();
}
