/*
 * Pet grant result: success, an optional reason, and the pet id as a long.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantPetResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public long PetId { get; set; }
}
