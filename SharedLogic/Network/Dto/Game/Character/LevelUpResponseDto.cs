/*
 * Returns whether leveling happened, how many levels were gained, the new Level and character, or
 * a Reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LevelUpResponseDto
{
    public bool LeveledUp { get; set; }
    public CharacterDto? Character { get; set; }
    public int Level { get; set; }
    public string? Reason { get; set; }
    public int LeveledCount { get; set; }
}
