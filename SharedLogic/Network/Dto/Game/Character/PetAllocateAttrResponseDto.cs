/*
 * Allocation reply carrying a Potential value or a failure reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetAllocateAttrResponseDto
{
    public bool Success { get; set; }
    public int Potential { get; set; }
    public string? Reason { get; set; }
}
