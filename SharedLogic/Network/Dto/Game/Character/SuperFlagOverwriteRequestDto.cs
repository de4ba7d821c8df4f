/*
 * Replaces the record at Index on the item at Slot with a new Scene, X, Y and Note.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SuperFlagOverwriteRequestDto
{
    public ItemSlotRefDto? Slot { get; set; }
    public int Index { get; set; }
    public int Scene { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public string Note { get; set; } = "";
}
