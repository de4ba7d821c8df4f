/*
 * Queries the extraction run, with switches to enter automatically and to grant prerequisites.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ExtractionQueryOrEnterRequestDto
{
    public bool AutoEnter { get; set; }
    public bool GrantPrerequisites { get; set; }
}
