/*
 * Returns Success or Reason and a nullable read-only permission map with string keys.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetAccountPermissionsResponseDto
{
    public bool Success { get; set; }
    public IReadOnlyDictionary<string, bool>? Permissions { get; set; }
    public string? Reason { get; set; }
}
