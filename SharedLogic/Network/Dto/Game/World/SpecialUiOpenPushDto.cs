/*
 * Opens the special UI named by UiKey, with a title, a message and optional states for the
 * extraction, co-op raid or world boss panel.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SpecialUiOpenPushDto
{
    public string? UiKey { get; set; }
    public string? TitleZh { get; set; }
    public string? MessageZh { get; set; }
    public ExtractionHudStateDto? ExtractionState { get; set; }
    public CoopRaidPanelStateDto? CoopRaidState { get; set; }
    public WorldBossPanelStateDto? WorldBossState { get; set; }
}
