/*
 * Picks a cute pet shape for a character, with an optional name and visibility.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SelectCutePetRequestDto
{
    public long CharacterId { get; set; }
    public int ShapeId { get; set; }
    public string? Name { get; set; }
    public bool? Visible { get; set; }
}
