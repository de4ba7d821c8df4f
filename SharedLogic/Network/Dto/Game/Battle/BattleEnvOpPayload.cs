/*
 * Carries one "battle_env" op into BattleEnvState.ApplyOp, which checks Reset first and, when it
 * is set, clears the environment using only TransitionTicks. Otherwise each non-null string or
 * nullable float replaces the matching state value after trimming or clamping, and a non-blank
 * Firework or FireworkAssetId spawns one firework cue.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// "battle_env" op: the field-skill overlay (bopen/fx), and the battle environment (weather,
/// dim overlay, formation auras, fireworks). Null environment fields leave the current value.
/// </summary>
public class BattleEnvOpPayload
{
    public bool Reset { get; set; }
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
    /// <summary>
    /// Sets the length of the dim fade, and of the fade on reset, at 60 ticks per second, so the
    /// default 18 is 0.3 seconds; zero or negative snaps at once.
    /// </summary>
    public int TransitionTicks { get; set; } = 18;
    public string? Weather { get; set; }
    public float? WeatherIntensity { get; set; }
    public string? WeatherAssetId { get; set; }
    public string? EnvAssetId { get; set; }
    public string? OverlayPreset { get; set; }
    public float? BgDim { get; set; }
    public string? FormationPreset { get; set; }
    public string? FormationAssetId { get; set; }
    public string? AllyFormationPreset { get; set; }
    public string? AllyFormationAssetId { get; set; }
    public string? EnemyFormationPreset { get; set; }
    public string? EnemyFormationAssetId { get; set; }
    public string? Firework { get; set; }
    public string? FireworkAssetId { get; set; }
    /// <summary>
    /// Values below 1 are raised to 1 when the cue is built.
    /// </summary>
    public int FireworkCount { get; set; } = 1;
    public int FireworkDurationTicks { get; set; }
}
