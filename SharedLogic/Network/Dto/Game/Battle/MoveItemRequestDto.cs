namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Moves a bag item; the Expected* fields let the server refuse a move made on a stale view.</summary>
public class MoveItemRequestDto
{
    public int FromPage { get; set; }
    public int FromSlot { get; set; }
    public int ToPage { get; set; }
    public int ToSlot { get; set; }
    public long? ExpectedFromUid { get; set; }
    public int? ExpectedFromItemId { get; set; }
    public long? ExpectedToUid { get; set; }
    public int? ExpectedToItemId { get; set; }
    public bool? ExpectedToEmpty { get; set; }
    public string RequestId { get; set; } = "";
}
