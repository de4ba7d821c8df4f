using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Checks the optional blobs that come with the item catalog.</summary>
public static class ItemCatalogValidator
{
    public static bool TryValidateOptionalSortTableJson(string? json) => IsAbsentOrStructured(json);

    public static bool TryValidateOptionalCategoryJson(string? json) => IsAbsentOrStructured(json);

    /// <summary>Absent (null or blank) is valid; otherwise the text must parse to an object or array.</summary>
    private static bool IsAbsentOrStructured(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return true;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
