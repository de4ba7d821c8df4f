namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Battle-unit presentation catalogs, each a JSON document.</summary>
public class BattleUnitCatalogResponseDto
{
    public bool Success { get; set; }
    public string? AttackDistanceJson { get; set; }
    public string? AttackFrameJson { get; set; }
    public string? WeaponAliasJson { get; set; }
    public string? CaptureTauntsJson { get; set; }
    public string? FighttxzJson { get; set; }
    public string? EffectOffsetsJson { get; set; }
    public string? Reason { get; set; }
}
