namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Visual slices for units and statuses that have no bootstrap entry of their own.</summary>
public class BattleLegacyVisualsDto
{
    public List<EffectVisualSliceItemDto> Effects { get; set; } = new();
    public List<StatusVisualSliceItemDto> Statuses { get; set; } = new();
    public List<UnitActionSoundSliceDto>? UnitSounds { get; set; }
    public Dictionary<string, uint>? StatusSounds { get; set; }
}
