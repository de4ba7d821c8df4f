/*
 * Saves a character's wardrobe selection given as a JSON string, with a field-merge flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Save;

public class SaveOfficialWardrobeRequestDto
{
    public long CharacterId { get; set; }
    public string SelectionJson { get; set; } = "";
    public bool MergeFields { get; set; }
}
