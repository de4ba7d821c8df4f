/*
 * Uses the bag item at ItemPage and ItemSlot on a pet, with an optional expected uid and item id,
 * a designated replacement, target skills, a conflict confirmation flag and a request id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetUseItemRequestDto
{
    public long PetId { get; set; }
    public int ItemPage { get; set; }
    public int ItemSlot { get; set; }
    public long? ExpectedUid { get; set; }
    public int? ExpectedItemId { get; set; }
    public string DesignatedReplace { get; set; } = "";
    public List<string> TargetSkills { get; set; } = new();
    public bool ConfirmConflict { get; set; }
    public string RequestId { get; set; } = "";
}
