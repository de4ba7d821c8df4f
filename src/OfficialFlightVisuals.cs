/*
 * Exposes flight visual settings from a JSON index inside a resource pack. The document is parsed
 * once, on first access, and each property reads its value from the root element.
 */
using System;
using System.IO;
using System.Text.Json;

public static class OfficialFlightVisuals
{
    /// <summary>
    /// Lazy defers reading the pack until first use; a missing entry throws FileNotFoundException,
    /// which Lazy caches and rethrows on later accesses.
    /// </summary>
    private static readonly Lazy<JsonDocument> Source = new(() => JsonDocument.Parse(ResourcePackRegistry.Get("模型_补充基础杂项", "_runtime_index/official_flight_visuals.json") ?? throw new FileNotFoundException("Missing _runtime_index/official_flight_visuals.json in pack")));

    public static JsonElement Data => Source.Value.RootElement;
    public static float Duration => Data.GetProperty("duration").GetSingle();
    public static float Height => Data.GetProperty("height").GetSingle();
    public static float ViewScale => Data.GetProperty("view_scale").GetSingle();
}
