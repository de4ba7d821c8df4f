/*
 * Progress reply: whether it advanced, the LingQi value and its threshold, or a reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetAdvanceProgressResponseDto
{
    public bool Success { get; set; }
    public bool Advanced { get; set; }
    public int LingQi { get; set; }
    public int Threshold { get; set; }
    public string? Reason { get; set; }
}
