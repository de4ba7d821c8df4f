/*
 * Result of a pet rename: a success flag, the resulting name (starts empty) and an optional
 * reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetRenameResponseDto
{
    public bool Success { get; set; }
    public string Name { get; set; } = "";
    public string? Reason { get; set; }
}
