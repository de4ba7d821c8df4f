/*
 * Asks to learn one cultivation by Key, for a pet or a character, with an integer Mode.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LearnCultivationRequestDto
{
    public string Key { get; set; } = "";
    public bool IsPet { get; set; }
    public int Mode { get; set; }
    public long TargetAccountId { get; set; }
}
