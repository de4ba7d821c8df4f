/*
 * Returns equipment configuration as separate optional JSON strings for forge, ling, yupo, stone
 * and weapon style data, plus success and reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquipConfigResponseDto
{
    public bool Success { get; set; }
    public string? ForgeJson { get; set; }
    public string? LingJson { get; set; }
    public string? YupoJson { get; set; }
    public string? StoneJson { get; set; }
    public string? WeaponStyleJson { get; set; }
    public string? Reason { get; set; }
}
