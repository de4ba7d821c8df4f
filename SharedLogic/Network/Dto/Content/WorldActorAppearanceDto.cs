/*
 * Holds an actor appearance: an Opacity value, optional toggles for transparency and animations,
 * and a ResetPattern flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class WorldActorAppearanceDto
{
    public double Opacity { get; set; }
    public bool? Transparent { get; set; }
    public bool? WalkAnime { get; set; }
    public bool? StepAnime { get; set; }
    public bool ResetPattern { get; set; }
}
