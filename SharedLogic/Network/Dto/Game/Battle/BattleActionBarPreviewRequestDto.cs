/*
 * Requests an action bar preview for a planned action by session, actor, action window, action
 * type, and skill, target or item, with optional multi-cast entries. QuerySeq matches the response
 * field of the same name.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleActionBarPreviewRequestDto
{
    public string? SessionId { get; set; }
    public long QuerySeq { get; set; }
    public string? ActorInstanceId { get; set; }
    public long ActionWindowSeq { get; set; }
    public string? ActionType { get; set; }
    public string? SkillId { get; set; }
    public string? TargetInstanceId { get; set; }
    public string? ItemId { get; set; }
    public List<MultiCastEntryDto>? MultiCast { get; set; }
}
