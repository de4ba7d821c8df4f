/*
 * Fusion preview: probability text, a max-attribute flag, and string lists for locked, must-have,
 * guaranteed and remaining entries. Conflict pairs start empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetFusionPreviewResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string ProbText { get; set; } = "";
    public bool MaxAttr { get; set; }
    public List<string>? Locked { get; set; }
    public List<string>? MustHave { get; set; }
    public List<string>? Guaranteed { get; set; }
    public bool GuaranteedOverflow { get; set; }
    public List<ConflictPairDto> Conflicts { get; set; } = new();
    public List<string>? Rest { get; set; }
}
