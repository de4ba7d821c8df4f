/*
 * Rescue panel action, which can name a contract definition id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RescueActionRequestDto
{
    public string? Action { get; set; }
    public string? ContractDefId { get; set; }
}
