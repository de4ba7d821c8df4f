/*
 * Pet preview reply: optional derived stats, a Reason that starts empty, and RequestSeq and PetId
 * for pairing it with its request.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PreviewPetAttrResponseDto
{
    public bool Success { get; set; }
    public PreviewPetDerivedDto? Preview { get; set; }
    public string Reason { get; set; } = "";
    public long RequestSeq { get; set; }
    public long PetId { get; set; }
}
