/*
 * Serializes one unit's lasting appearance under fixed snake_case JSON names. The JsonPropertyName
 * attributes keep those names whatever naming policy the serializer uses. Reference ids for
 * attach, link, ride, avatar effect, skin and form sit beside the tint, pose, scale and badge
 * values, so one record restores the unit's whole look. Properties absent from the JSON keep their
 * initial values when deserialized.
 */
using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>A unit's persistent stance: tint, pose, scale, badge, attach, link, ride, avatar effect, skin, form.</summary>
public class BattleUnitStanceSnapshotDto
{
    [JsonPropertyName("unit_number")]
    public int UnitNumber { get; set; }
    [JsonPropertyName("tint_hex")]
    public string? TintHex { get; set; }
    [JsonPropertyName("tint_intensity")]
    public float TintIntensity { get; set; }
    [JsonPropertyName("blend_mode")]
    public string? BlendMode { get; set; }
    [JsonPropertyName("pose")]
    public string? Pose { get; set; }
    /// <summary>
    /// Starts at 1, so a snapshot with no scale keys leaves the unit at normal size rather than
    /// shrinking it to 0.
    /// </summary>
    [JsonPropertyName("scale_x")]
    public float ScaleX { get; set; } = 1f;
    [JsonPropertyName("scale_y")]
    public float ScaleY { get; set; } = 1f;
    [JsonPropertyName("role_badge")]
    public string? RoleBadge { get; set; }
    [JsonPropertyName("role_badge_key")]
    public string? RoleBadgeKey { get; set; }
    [JsonPropertyName("role_badge_slot")]
    public string? RoleBadgeSlot { get; set; }
    [JsonPropertyName("attached_to_unit")]
    public int AttachedToUnit { get; set; }
    [JsonPropertyName("attach_anchor")]
    public string? AttachAnchor { get; set; }
    [JsonPropertyName("linked_target_unit")]
    public int LinkedTargetUnit { get; set; }
    [JsonPropertyName("link_style")]
    public string? LinkStyle { get; set; }
    [JsonPropertyName("link_asset_id")]
    public string? LinkAssetId { get; set; }
    /// <summary>
    /// Nullable, unlike the other values, so an absent ride_active can be told apart from an
    /// explicit false.
    /// </summary>
    [JsonPropertyName("ride_active")]
    public bool? RideActive { get; set; }
    [JsonPropertyName("ride_mount_key")]
    public string? RideMountKey { get; set; }
    [JsonPropertyName("ride_asset_id")]
    public string? RideAssetId { get; set; }
    [JsonPropertyName("avatar_effect_id")]
    public string? AvatarEffectId { get; set; }
    [JsonPropertyName("avatar_effect_asset_id")]
    public string? AvatarEffectAssetId { get; set; }
    [JsonPropertyName("skill_skin_set_id")]
    public string? SkillSkinSetId { get; set; }
    [JsonPropertyName("huan_mo_form")]
    public string? HuanMoForm { get; set; }
    [JsonPropertyName("huan_mo_asset_id")]
    public string? HuanMoAssetId { get; set; }
    [JsonPropertyName("huan_mo_stage")]
    public int HuanMoStage { get; set; }
}
