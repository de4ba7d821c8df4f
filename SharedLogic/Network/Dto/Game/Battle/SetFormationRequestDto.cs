/*
 * Request body that carries the name of the formation the client wants to set.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetFormationRequestDto
{
    public string Formation { get; set; } = "";
}
