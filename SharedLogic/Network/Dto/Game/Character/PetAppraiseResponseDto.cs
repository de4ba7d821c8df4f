/*
 * Appraisal reply: only a success flag and an optional reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetAppraiseResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
}
