namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>A character's state written back after a battle action.</summary>
public class BattleCharResultDto
{
    public long CharacterId { get; set; }
    public int Hp { get; set; }
    public int Mp { get; set; }
    public int Rage { get; set; }
    public int HpCap { get; set; }
    public long Exp { get; set; }
}
