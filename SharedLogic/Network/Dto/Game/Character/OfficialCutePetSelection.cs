/*
 * Reads the cute pet choice in two stages. The wardrobe is read as a string map, then its cute_pet
 * value is taken as a bare shape number or a nested JSON object and normalised into a State.
 */
using System.Text.Json;
using Lordemex.SharedLogic.Network.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 观赏宠物选择：存于锦衣 JSON 的 "cute_pet" 键，值为
/// {"shape_id":..,"name":..,"visible":..,"level":..,"stamina":..} 的 JSON 字符串（或仅造型号）。
/// </summary>
public static class OfficialCutePetSelection
{
    private const string WardrobeKey = "cute_pet";

    public sealed record State(int ShapeId, string Name, bool Visible, int Level, int Stamina)
    {
        public bool IsEquipped => ShapeId > 0;
    }

    private sealed class Stored
    {
        public int ShapeId { get; set; }
        public string? Name { get; set; }
        public bool Visible { get; set; } = true;
        public int Level { get; set; } = 1;
        public int Stamina { get; set; } = 100;
    }

    /// <summary>无该键或无效时返回空状态（造型 0、隐藏、1 级、体力 100）；等级至少 1，体力限 0..100。</summary>
    public static State ParseFromWardrobeJson(string? wardrobeJson)
    {
        var empty = new State(0, string.Empty, false, 1, 100);
        if (string.IsNullOrWhiteSpace(wardrobeJson)) return empty;
        string? raw;
        try
        {
            // Any non-string value in the wardrobe makes this throw JsonException, which also
            // yields the empty state.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(wardrobeJson);
            if (dict == null || !dict.TryGetValue(WardrobeKey, out raw) || string.IsNullOrWhiteSpace(raw)) return empty;
        }
        catch (JsonException) { return empty; }

        Stored? s;
        // Example: " 1203 " trims to 1203 and keeps the Stored defaults, so the result is visible,
        // level 1, stamina 100.
        if (int.TryParse(raw.Trim(), out var shapeOnly)) s = new Stored { ShapeId = shapeOnly };
        else
        {
            try { s = JsonSerializer.Deserialize<Stored>(raw, NetworkSerializer.Options); }
            catch (JsonException) { return empty; }
        }
        if (s == null || s.ShapeId <= 0) return empty;
        // Example: level 0 and stamina 150 become level 1 and stamina 100, and a null name becomes
        // empty.
        return new State(s.ShapeId, s.Name ?? string.Empty, s.Visible, Math.Max(1, s.Level), Math.Clamp(s.Stamina, 0, 100));
    }
}
