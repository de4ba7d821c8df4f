/*
 * Renames one pet by id; NewName is non-null and defaults to empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetRenameRequestDto
{
    public long PetId { get; set; }
    public string NewName { get; set; } = "";
}
