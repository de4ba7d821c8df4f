/*
 * Asks for one runtime data file by relative path.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class OfficialRuntimeDataFileRequestDto
{
    public string RelPath { get; set; } = "";
}
