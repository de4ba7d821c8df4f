namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"qte_prompt" op; a cancel with an empty prompt id cancels whatever prompt is active.</summary>
public class QtePromptOpPayload
{
    public int Unit { get; set; }
    public string? PromptId { get; set; }
    public string? PromptText { get; set; }
    public string? KeyHint { get; set; }
    public int WindowTicks { get; set; }
    public bool Cancel { get; set; }
}
