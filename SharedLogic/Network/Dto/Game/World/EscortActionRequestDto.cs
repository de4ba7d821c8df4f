/*
 * Escort command made of an action name, a silver grade and a step delta.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EscortActionRequestDto
{
    public string? Action { get; set; }
    public string? SilverGradeKey { get; set; }
    public int StepDelta { get; set; }
}
