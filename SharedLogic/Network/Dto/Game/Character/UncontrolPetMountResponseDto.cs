/*
 * Outcome: success, an optional reason and an optional mount.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class UncontrolPetMountResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public MountInfoDto? Mount { get; set; }
}
