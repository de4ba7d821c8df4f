/*
 * Preview request for fusing a main and a sub pet, with a ResultIsMain flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetFusionPreviewRequestDto
{
    public long MainPetId { get; set; }
    public long SubPetId { get; set; }
    public bool ResultIsMain { get; set; }
}
