/*
 * Acknowledges one world command by ScopeToken, CommandId and Frame, for a target given by kind,
 * activation, entity or binding id. It reports Applied and any Error, and its identifying fields
 * mirror those of WorldTrajectoryDto.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentWorldMotionAckRequestDto
{
    public string? ScopeToken { get; set; }
    public long CommandId { get; set; }
    public long Frame { get; set; }
    public string? TargetKind { get; set; }
    public string? ActivationId { get; set; }
    public string? EntityId { get; set; }
    public string? BindingId { get; set; }
    public bool Applied { get; set; }
    public string? Error { get; set; }
}
