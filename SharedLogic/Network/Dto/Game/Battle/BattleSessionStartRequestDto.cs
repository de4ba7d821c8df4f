/*
 * Opens a battle from a map tile with a facing, a lead monster, a battle type and an optional
 * encounter id and tier. Practice mode carries its own dummy count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSessionStartRequestDto
{
    public int MapId { get; set; }
    public int OriginTileX { get; set; }
    public int OriginTileY { get; set; }
    public int OriginFacing { get; set; }
    public string? LeadMonsterName { get; set; }
    public int LeadMonsterLevel { get; set; }
    public int BattleType { get; set; }
    public string? EncounterId { get; set; }
    public int? ChosenTier { get; set; }
    public bool PracticeMode { get; set; }
    public int PracticeDummyCount { get; set; }
}
