/*
 * Request body for the sandbox catalog, holding one flag that is false by default.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSandboxCatalogRequestDto
{
    public bool IncludePassive { get; set; }
}
