namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>A unit's persistent stance: tint, pose, scale, badge, attach, link, ride, avatar effect, skin, form.</summary>
public class BattleUnitStanceSnapshotDto
{
    public int UnitNumber { get; set; }
    public string? TintHex { get; set; }
    public float TintIntensity { get; set; }
    public string? BlendMode { get; set; }
    public string? Pose { get; set; }
    public float ScaleX { get; set; } = 1f;
    public float ScaleY { get; set; } = 1f;
    public string? RoleBadge { get; set; }
    public string? RoleBadgeKey { get; set; }
    public string? RoleBadgeSlot { get; set; }
    public int AttachedToUnit { get; set; }
    public string? AttachAnchor { get; set; }
    public int LinkedTargetUnit { get; set; }
    public string? LinkStyle { get; set; }
    public string? LinkAssetId { get; set; }
    public bool? RideActive { get; set; }
    public string? RideMountKey { get; set; }
    public string? RideAssetId { get; set; }
    public string? AvatarEffectId { get; set; }
    public string? AvatarEffectAssetId { get; set; }
    public string? SkillSkinSetId { get; set; }
    public string? HuanMoForm { get; set; }
    public string? HuanMoAssetId { get; set; }
    public int HuanMoStage { get; set; }
}
