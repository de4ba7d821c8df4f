/*
 * Outcome of setting the active pet: success and a reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetActivePetResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
}
