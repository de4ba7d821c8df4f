/*
 * One super-bless operation on a pet, named by the Action string, aimed at SlotIndex, with an
 * optional client operation id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetSuperBlessOpRequestDto
{
    public long PetId { get; set; }
    public string Action { get; set; } = "";
    public int SlotIndex { get; set; }
    public string? ClientOpId { get; set; }
}
