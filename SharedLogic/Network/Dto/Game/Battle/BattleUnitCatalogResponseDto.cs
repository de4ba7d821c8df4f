using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

// Names are fixed so the HTTP /api/catalog/battle_unit read (case-insensitive, no naming policy) matches too.
/// <summary>Battle-unit presentation catalogs, each a JSON document.</summary>
public class BattleUnitCatalogResponseDto
{
    public bool Success { get; set; }
    [JsonPropertyName("attack_distance_json")]
    public string? AttackDistanceJson { get; set; }
    [JsonPropertyName("attack_frame_json")]
    public string? AttackFrameJson { get; set; }
    [JsonPropertyName("weapon_alias_json")]
    public string? WeaponAliasJson { get; set; }
    [JsonPropertyName("capture_taunts_json")]
    public string? CaptureTauntsJson { get; set; }
    [JsonPropertyName("fighttxz_json")]
    public string? FighttxzJson { get; set; }
    [JsonPropertyName("effect_offsets_json")]
    public string? EffectOffsetsJson { get; set; }
    public string? Reason { get; set; }
}
