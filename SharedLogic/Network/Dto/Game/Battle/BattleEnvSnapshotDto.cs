namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>The battle environment as it stands, for snapshot hydration.</summary>
public class BattleEnvSnapshotDto
{
    public int FieldSkillId { get; set; }
    public int Bopen { get; set; }
    public string? FxId { get; set; }
    public string? Blend { get; set; }
    public double ImgTick { get; set; }
    public int DrawStyle { get; set; }
    public double CampOffsetX { get; set; }
    public double CampOffsetY { get; set; }
    public bool EnemyCamp { get; set; }
    public bool PersistentEnemyHp { get; set; }
    public int TurnTimeoutDeltaSec { get; set; }
    public float CameraZoom { get; set; } = 1f;
    public float CameraOffsetX { get; set; }
    public float CameraOffsetY { get; set; }
    public string Weather { get; set; } = "none";
    public float WeatherIntensity { get; set; }
    public string? WeatherAssetId { get; set; }
    public string? EnvAssetId { get; set; }
    public string? OverlayPreset { get; set; }
    public float BgDim { get; set; }
    public string? FormationPreset { get; set; }
    public string? FormationAssetId { get; set; }
    public string? AllyFormationPreset { get; set; }
    public string? AllyFormationAssetId { get; set; }
    public string? EnemyFormationPreset { get; set; }
    public string? EnemyFormationAssetId { get; set; }
}
