/*
 * One floor modifier with a title, effect text and an elite-only flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TowerFloorAffixDto
{
    public string? TitleZh { get; set; }
    public string? EffectDescZh { get; set; }
    public bool IsEliteOnly { get; set; }
}
