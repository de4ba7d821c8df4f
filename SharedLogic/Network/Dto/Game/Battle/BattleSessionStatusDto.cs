using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>A status on a unit as a resumed battle restores it.</summary>
public class BattleSessionStatusDto
{
    public string Name { get; set; } = "";
    public int Layer { get; set; }
    public bool Permanent { get; set; }
    public int RemainingDuration { get; set; }
    public int ShieldValue { get; set; }
    public int SourceSkillId { get; set; }
    public bool? Cp { get; set; }
    public Dictionary<string, JsonElement> Fields { get; set; } = new();
}
