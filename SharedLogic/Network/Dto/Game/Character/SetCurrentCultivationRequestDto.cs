/*
 * Sets the current cultivation Key for an account, with an IsPet flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetCurrentCultivationRequestDto
{
    public string Key { get; set; } = "";
    public bool IsPet { get; set; }
    public long TargetAccountId { get; set; }
}
