/*
 * Lays out a stealth escape arena. Covers and Guards default to empty lists and Exit is an
 * optional point. The arena size, player start, time limit and alert settings are plain numbers,
 * and positions use doubles like the cover, guard and point types.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentStealthEscapeDataDto
{
    public List<ContentStealthCoverDto> Covers { get; set; } = new();
    public List<ContentStealthGuardDto> Guards { get; set; } = new();
    public ContentStealthPointDto? Exit { get; set; }
    public string? SceneTitle { get; set; }
    public string? Briefing { get; set; }
    public double ArenaWidth { get; set; }
    public double ArenaHeight { get; set; }
    public double PlayerStartX { get; set; }
    public double PlayerStartY { get; set; }
    public int TimeLimitSec { get; set; }
    public int MaxAlert { get; set; }
    public int AlertRatePerSec { get; set; }
}
