/*
 * Plain data classes for a wheel reveal: one holds identifiers, the winning slot, display flags
 * and a list of slot entries, and each entry carries its own index, label, amount and flags.
 */
using System.Collections.Generic;

namespace DORSAREN.Frontend.RevealSequence;

public sealed class GameplayWheel16ViewData
{
    public string TicketId { get; set; } = string.Empty;

    public string WheelId { get; set; } = string.Empty;

    public string GameplayId { get; set; } = string.Empty;

    public string TitleZh { get; set; } = "16格天命大转盘";

    /// <summary>
    /// Nothing here ties this index to an entry in Slots, so the caller must keep it matching a
    /// SlotIndex.
    /// </summary>
    public int WinningSlotIndex { get; set; }

    public string WinningLabel { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so null stays distinct from false.
    /// </summary>
    public bool? CanRemoteContinue { get; set; }

    public bool IsRareBroadcast { get; set; }

    public bool IsDemoPreview { get; set; }

    public List<GameplayWheel16SlotViewData> Slots { get; set; } = new();
}

public sealed class GameplayWheel16SlotViewData
{
    public int SlotIndex { get; set; }

    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Starts at 1 rather than 0.
    /// </summary>
    public long Amount { get; set; } = 1;

    public int? ItemTemplateId { get; set; }

    public bool IsRareBroadcast { get; set; }
}
