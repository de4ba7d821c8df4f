/*
 * Holds the values recorded when a battle starts: origin tile and facing, map, lead monster,
 * encounter and practice settings, all set once through init accessors.
 */
namespace DORSAREN.Client.Services;

/// <summary>
/// 进入战斗时的上下文（来源位置、地图、领头怪物、练习模式等）。
/// </summary>
public sealed class BattleStartContext
{
    public int OriginTileX { get; init; }
    public int OriginTileY { get; init; }
    public int OriginFacing { get; init; }
    public int MapId { get; init; }
    public string LeadMonsterName { get; init; }
    public int LeadMonsterLevel { get; init; }
    public int BattleType { get; init; }
    public string EncounterId { get; init; }
    /// <summary>
    /// Nullable, so "no tier chosen" stays distinct from a tier of 0.
    /// </summary>
    public int? ChosenTier { get; init; }
    public bool PracticeMode { get; init; }
    public int PracticeDummyCount { get; init; }
}
