/*
 * Pet list query for one character, optionally including stored pets.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ListPetsRequestDto
{
    public long CharacterId { get; set; }
    public bool IncludeStorage { get; set; }
}
