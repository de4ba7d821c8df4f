/*
 * Immutable view models for a codex display: a state object carries sync status, counts, a status
 * note and a read-only list of entries, and each entry pairs a yang and a yin text section, each
 * with its own title and unlock flag, plus sort order and unlock-stage data.
 */
using System;
using System.Collections.Generic;

namespace DORSAREN;

public sealed class YingShenTuCodexViewState
{
    public bool IsSynced { get; init; }

    public int TotalCount { get; init; }

    public int UnlockedCount { get; init; }

    public string StatusNoteZh { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<YingShenTuEntryViewItem> Entries { get; init; } = Array.Empty<YingShenTuEntryViewItem>();
}

public sealed class YingShenTuEntryViewItem
{
    public string EntryId { get; init; } = string.Empty;

    /// <summary>
    /// Falls back to "mortal" when no volume is set.
    /// </summary>
    public string VolumeKey { get; init; } = "mortal";

    public string TitleZh { get; init; } = string.Empty;

    public string SubtitleZh { get; init; } = string.Empty;

    public string ChapterHintZh { get; init; } = string.Empty;

    public string YangTitleZh { get; init; } = "阳册 · 官文实录";

    public string YangBodyZh { get; init; } = string.Empty;

    public string YinTitleZh { get; init; } = "阴册 · 兰台朱批";

    public string YinBodyZh { get; init; } = string.Empty;

    public int UnlockStage { get; init; }

    public bool IsTriggered { get; init; }

    public bool IsUnlocked { get; init; }

    public bool IsNew { get; init; }

    public int SortOrder { get; init; }

    public string UnlockHintZh { get; init; } = string.Empty;

    public bool YangUnlocked { get; init; }

    public bool YinUnlocked { get; init; }
}
