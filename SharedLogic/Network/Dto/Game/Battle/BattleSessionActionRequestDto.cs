/*
 * Submits one battle action for a session. It names the actor, the action type with a skill,
 * target or item, and flags for auto, step and resume; MultiCast is an optional list.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSessionActionRequestDto
{
    public string SessionId { get; set; } = "";
    public string? ActorInstanceId { get; set; }
    /// <summary>
    /// Same name and type as the ActionWindowSeq returned by the start and action responses.
    /// </summary>
    public long ActionWindowSeq { get; set; }
    public PresentationViewContext? PresentationView { get; set; }
    public string? ActionType { get; set; }
    public string? SkillId { get; set; }
    public string? TargetInstanceId { get; set; }
    public string? ItemId { get; set; }
    public int TargetSlot { get; set; }
    public bool IsAuto { get; set; }
    public bool AutoResolve { get; set; }
    public bool IsStep { get; set; }
    public bool ResumeReady { get; set; }
    public List<MultiCastEntryDto>? MultiCast { get; set; }
}
