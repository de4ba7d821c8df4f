/*
 * Shows or hides a character's cute pet according to Visible.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetCutePetVisibleRequestDto
{
    public long CharacterId { get; set; }
    public bool Visible { get; set; }
}
