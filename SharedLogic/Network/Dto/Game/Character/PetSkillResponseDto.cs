/*
 * Outcome of a pet skill change: a success flag plus an optional reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetSkillResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
}
