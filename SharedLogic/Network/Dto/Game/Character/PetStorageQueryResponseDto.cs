/*
 * Answer to a storage query: optional storage state, a success flag and a reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetStorageQueryResponseDto
{
    public PetStorageStateDto? State { get; set; }
    public bool Success { get; set; }
    public string? Reason { get; set; }
}
