/*
 * Declares two immutable records, one holding item data and one holding tab labels and BBCode
 * text; the only logic is the tab's computed Disabled flag.
 */
using Godot;

/// <summary>
/// Page and Slot default to -1 when no position is given.
/// </summary>
public record ForgeItem(
    string Id,
    string IconPath,
    string Name,
    int Stack,
    int Level,
    long MockPrice = 0,
    int MockStamina = 0,
    string IconKey = null,
    string StackText = null,
    string LevelText = null,
    string TypeText = null,
    string QualityText = null,
    int Page = -1,
    int Slot = -1
);

public record TabConfig(
    int Index,
    string TabName,
    string Slot1Label,
    string Slot2Label,
    string HintBBCode,
    string HelpBBCode
)
{
    /// <summary>
    /// Only Index 4 reports disabled; every other value, including negatives, counts as enabled.
    /// </summary>
    public bool Disabled => Index == 4;
}
