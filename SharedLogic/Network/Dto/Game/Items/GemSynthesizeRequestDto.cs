/*
 * Synthesis request with two page/slot pairs and a string Slot1Id; only the first pair has an
 * optional expected uid and item id. RequestId defaults to empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GemSynthesizeRequestDto
{
    public string Slot1Id { get; set; } = "";
    public int Page1 { get; set; }
    public int Slot1 { get; set; }
    public int Page2 { get; set; }
    public int Slot2 { get; set; }
    public long? ExpectedUid1 { get; set; }
    public int? ExpectedItemId1 { get; set; }
    public string RequestId { get; set; } = "";
}
