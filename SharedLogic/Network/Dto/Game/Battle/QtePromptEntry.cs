/*
 * Holds the single active QTE prompt in SchoolQteSpeedupState. Advance counts RemainingSeconds
 * down from TotalDurationSeconds.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>当前生效的 QTE 时机提示。</summary>
public sealed class QtePromptEntry
{
    public string PromptId { get; set; } = "";
    /// <summary>
    /// Grows with every new prompt, so a prompt that reuses an id still gets a new Generation.
    /// </summary>
    public long Generation { get; set; }
    public int Unit { get; set; }
    public string? PromptText { get; set; }
    public string? KeyHint { get; set; }
    public double TotalDurationSeconds { get; set; }
    public double RemainingSeconds { get; set; }
}
