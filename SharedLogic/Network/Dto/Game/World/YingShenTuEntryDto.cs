/*
 * One catalog entry: its id, volume and sort order, its unlock flag and stage, a triggered flag,
 * display texts, a portrait model name and model view, an unlock hint, and the yang official text
 * and yin annotation text, each with its own unlocked flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class YingShenTuEntryDto
{
    public string EntryId { get; set; } = "";
    public string? Volume { get; set; }
    public bool Unlocked { get; set; }
    public int UnlockStage { get; set; }
    public bool IsTriggered { get; set; }
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public string? ChapterHintZh { get; set; }
    public int SortOrder { get; set; }
    public string? PortraitModel { get; set; }
    public ModelEntityViewDto? ModelView { get; set; }
    public string? UnlockHint { get; set; }
    public string? YangOfficialText { get; set; }
    public bool YangUnlocked { get; set; }
    public string? YinAnnotationText { get; set; }
    public bool YinAnnotationUnlocked { get; set; }
}
