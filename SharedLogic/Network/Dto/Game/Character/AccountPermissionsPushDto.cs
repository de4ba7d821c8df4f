/*
 * Pushes a permission map with string keys; the map itself may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AccountPermissionsPushDto
{
    public IReadOnlyDictionary<string, bool>? Permissions { get; set; }
}
