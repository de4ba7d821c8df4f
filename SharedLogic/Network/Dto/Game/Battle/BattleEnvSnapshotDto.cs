/*
 * Holds the whole battle environment for rehydrating a client, bound to snake_case JSON names
 * through System.Text.Json attributes. BattleEnvState.ApplySnapshot copies its weather, asset,
 * overlay and formation fields over the current state, treating null strings as empty, and applies
 * BgDim with no fade.
 */
using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>The battle environment as it stands, for snapshot hydration.</summary>
public class BattleEnvSnapshotDto
{
    [JsonPropertyName("field_skill_id")]
    public int FieldSkillId { get; set; }
    [JsonPropertyName("bopen")]
    public int Bopen { get; set; }
    [JsonPropertyName("fx_id")]
    public string? FxId { get; set; }
    [JsonPropertyName("blend")]
    public string? Blend { get; set; }
    [JsonPropertyName("img_tick")]
    public double ImgTick { get; set; }
    [JsonPropertyName("draw_style")]
    public int DrawStyle { get; set; }
    [JsonPropertyName("camp_offset_x")]
    public double CampOffsetX { get; set; }
    [JsonPropertyName("camp_offset_y")]
    public double CampOffsetY { get; set; }
    [JsonPropertyName("enemy_camp")]
    public bool EnemyCamp { get; set; }
    [JsonPropertyName("persistent_enemy_hp")]
    public bool PersistentEnemyHp { get; set; }
    [JsonPropertyName("turn_timeout_delta_sec")]
    public int TurnTimeoutDeltaSec { get; set; }
    /// <summary>
    /// Defaults to 1 so that a payload without camera_zoom deserializes to an unscaled camera
    /// rather than a zero scale.
    /// </summary>
    [JsonPropertyName("camera_zoom")]
    public float CameraZoom { get; set; } = 1f;
    [JsonPropertyName("camera_offset_x")]
    public float CameraOffsetX { get; set; }
    [JsonPropertyName("camera_offset_y")]
    public float CameraOffsetY { get; set; }
    /// <summary>
    /// ApplySnapshot trims and lowercases this, and a blank value falls back to "none" again.
    /// </summary>
    [JsonPropertyName("weather")]
    public string Weather { get; set; } = "none";
    /// <summary>
    /// Clamped to 0..1 by ApplySnapshot; NaN or infinity becomes 0.
    /// </summary>
    [JsonPropertyName("weather_intensity")]
    public float WeatherIntensity { get; set; }
    [JsonPropertyName("weather_asset_id")]
    public string? WeatherAssetId { get; set; }
    [JsonPropertyName("env_asset_id")]
    public string? EnvAssetId { get; set; }
    [JsonPropertyName("overlay_preset")]
    public string? OverlayPreset { get; set; }
    /// <summary>
    /// Becomes the dim target at once with no fade, clamped to 0..1 like WeatherIntensity, e.g. 1.3
    /// becomes 1.
    /// </summary>
    [JsonPropertyName("bg_dim")]
    public float BgDim { get; set; }
    [JsonPropertyName("formation_preset")]
    public string? FormationPreset { get; set; }
    [JsonPropertyName("formation_asset_id")]
    public string? FormationAssetId { get; set; }
    [JsonPropertyName("ally_formation_preset")]
    public string? AllyFormationPreset { get; set; }
    [JsonPropertyName("ally_formation_asset_id")]
    public string? AllyFormationAssetId { get; set; }
    [JsonPropertyName("enemy_formation_preset")]
    public string? EnemyFormationPreset { get; set; }
    [JsonPropertyName("enemy_formation_asset_id")]
    public string? EnemyFormationAssetId { get; set; }
}
