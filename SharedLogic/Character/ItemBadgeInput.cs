using System.Text.Json;

namespace Lordemex.SharedLogic.Character;

/// <summary>What one item slot knows when its corner badges are worked out.</summary>
public sealed record ItemBadgeInput(
    string? Name,
    int ItemId,
    int Category,
    IReadOnlyList<string>? Tags,
    JsonElement? Instance,
    int WornPart,
    bool IsEquipment,
    bool IsStackable,
    string? RawStack,
    string? RawType,
    string? RawLevel,
    string? RawQuality,
    bool IsQuestItem,
    bool IsStockBadge);
