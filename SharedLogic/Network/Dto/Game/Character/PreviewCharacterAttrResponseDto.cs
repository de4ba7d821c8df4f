/*
 * Preview reply: optional derived stats, a non-null Reason that starts empty, and RequestSeq and
 * CharacterId for pairing it with its request.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PreviewCharacterAttrResponseDto
{
    public bool Success { get; set; }
    public PreviewCharacterDerivedDto? Preview { get; set; }
    public string Reason { get; set; } = "";
    public long RequestSeq { get; set; }
    public long CharacterId { get; set; }
}
