/*
 * Catalog row for one item type, whose flexible parts stay as raw JsonElement values and are read
 * through tolerant accessors. The use-target helpers read string fields from the UseTarget object,
 * and the use-effect helpers look only at the first element of the UseEffects array. Each helper
 * returns an empty string instead of throwing when the JSON is missing or shaped differently. The
 * methods are readonly, so calling them on a readonly field or an in-parameter does not force a
 * defensive copy.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Character.Data;

/// <summary>One row of the item catalog (template data, not an instance).</summary>
public record struct ItemData
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? ShownName { get; set; }
    public string? DisplayName { get; set; }
    public string? Desc { get; set; }
    public string? Desc2 { get; set; }
    public uint Category { get; set; }
    public uint SubCategory { get; set; }
    public uint SubSubCategory { get; set; }
    public string[]? Tags { get; set; }
    public bool Stackable { get; set; }
    public int StackLimit { get; set; }
    public bool IsQuestItem { get; set; }
    public bool InEncyclopedia { get; set; }
    public int IconRefId { get; set; }
    public string? IconWdf { get; set; }
    public string? EquipSlot { get; set; }
    public string? InlaySlotPet { get; set; }
    public string? Effect { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// These are raw JSON values, left unparsed; an unset JsonElement has ValueKind Undefined.
    /// </summary>
    public JsonElement LevelLimit { get; set; }
    public JsonElement Grade { get; set; }
    public JsonElement Price { get; set; }
    public JsonElement Attrs { get; set; }
    public JsonElement HpRecover { get; set; }
    public JsonElement MpRecover { get; set; }
    public JsonElement HurtRecover { get; set; }
    public string? HpFormula { get; set; }
    public string? MpFormula { get; set; }
    public string? HurtFormula { get; set; }
    public string? RageFormula { get; set; }
    public string? PetLifeFormula { get; set; }
    public int PetLifePoison { get; set; }
    /// <summary>Who may use the item: { "Type": "召唤兽", "Gender": "男", "Models": ["剑侠客", ...] }.</summary>
    public JsonElement UseTarget { get; set; }
    /// <summary>Effects applied on use, in order: [{ "Type": "开蛋", "Args": { "档": "神兽" } }, ...].</summary>
    public JsonElement UseEffects { get; set; }

    public readonly string UseTargetType() => TargetField("Type");

    public readonly string UseTargetGender() => TargetField("Gender");

    /// <summary>Allowed models joined with "、"; empty when any model may use it.</summary>
    public readonly string UseTargetModels()
    {
        // Models may be a single string or an array; {"Models":["A",1,"B"]} gives "A、B" because
        // non-string entries are skipped.
        if (UseTarget.ValueKind != JsonValueKind.Object || !UseTarget.TryGetProperty("Models", out var m)) return "";
        if (m.ValueKind == JsonValueKind.String) return m.GetString() ?? "";
        if (m.ValueKind != JsonValueKind.Array) return "";
        return string.Join("、", m.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()));
    }

    /// <summary>
    /// Returns empty when there is no object as the first effect, or when its Type is not a string.
    /// </summary>
    public readonly string FirstUseEffectType()
        => TryFirstEffect(out var e) && e.TryGetProperty("Type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";

    /// <summary>Argument <paramref name="key"/> of the first use effect, as text; empty when absent.</summary>
    public readonly string FirstUseEffectArg(string key)
    {
        if (!TryFirstEffect(out var e) || !e.TryGetProperty("Args", out var args) || args.ValueKind != JsonValueKind.Object
            || !args.TryGetProperty(key, out var v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
            _ => "",
        };
    }

    private readonly string TargetField(string name)
        => UseTarget.ValueKind == JsonValueKind.Object && UseTarget.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    private readonly bool TryFirstEffect(out JsonElement effect)
    {
        effect = default;
        // GetArrayLength and the [0] indexer are valid only on arrays, which is why the kind and
        // length are checked first.
        if (UseEffects.ValueKind != JsonValueKind.Array || UseEffects.GetArrayLength() == 0) return false;
        effect = UseEffects[0];
        // An array whose first element is not an object counts as having no effect, even if later
        // elements are objects.
        return effect.ValueKind == JsonValueKind.Object;
    }
}
