/*
 * Switch outcome: a success flag, optional storage state and a reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetSwitchActiveResponseDto
{
    public bool Success { get; set; }
    public PetStorageStateDto? State { get; set; }
    public string? Reason { get; set; }
}
