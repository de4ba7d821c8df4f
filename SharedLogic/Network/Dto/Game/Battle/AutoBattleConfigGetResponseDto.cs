/*
 * Returns an optional auto-battle config and optional per-member skill lists.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AutoBattleConfigGetResponseDto
{
    public AutoBattleConfigDto? Config { get; set; }
    public List<AutoBattleMemberSkillsDto>? MemberSkills { get; set; }
}
