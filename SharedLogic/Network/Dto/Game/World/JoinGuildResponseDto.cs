/*
 * Result of joining a guild, with a failure reason and the resulting character if one was sent.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class JoinGuildResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public CharacterDto? Character { get; set; }
}
