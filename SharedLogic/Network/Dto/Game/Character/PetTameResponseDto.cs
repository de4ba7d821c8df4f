/*
 * Tame outcome: a success flag and an optional reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetTameResponseDto
{
    public string? Reason { get; set; }
    public bool Success { get; set; }
}
