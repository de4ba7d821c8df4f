/*
 * Builds a lookup from a (set id, rule skill id) pair to that skill's image layers, sorted by Z.
 * LoadFromFile reads the text and passes it to LoadFromJson. LoadFromJson takes the sets array,
 * either as the root array or as a "sets" property matched in any case, deserializes it with
 * NetworkSerializer.Options and passes it to FromSets. FromSets skips sets, skills and layers that
 * lack an id, preview or hash, and stores trimmed keys. A failed load returns the shared Empty
 * index and puts a message in error. Lookups trim their arguments so they match the stored keys.
 */
using System.Text.Json;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Serialization;

namespace Lordemex.SharedLogic.Presentation;

/// <summary>One image layer of a skinned skill effect.</summary>
public sealed class SkillSkinLayer
{
    /// <summary>
    /// Trimmed and never blank when built by FromSets.
    /// </summary>
    public string Sha256 { get; init; } = "";
    /// <summary>
    /// Layers are ordered by ascending Z. OrderBy is stable, so layers with equal Z keep their
    /// source order.
    /// </summary>
    public int Z { get; init; }
    /// <summary>Highest image index the layer shows; the asset needs at least this many plus one frames.</summary>
    public int MaxRequiredFrameIndex { get; init; }
}

/// <summary>
/// Skill skin layers by (set id, rule skill id), built from the skill-skin catalog sets or from a
/// JSON document of the same shape ({"sets":[...]} or a bare array of sets).
/// </summary>
public sealed class SkillSkinIndex
{
    /// <summary>
    /// Keys are stored trimmed and compared ordinally, so matching is case-sensitive.
    /// </summary>
    private readonly Dictionary<(string SetId, string RuleSkillId), IReadOnlyList<SkillSkinLayer>> _entries;

    private SkillSkinIndex(Dictionary<(string, string), IReadOnlyList<SkillSkinLayer>> entries, int setCount)
    {
        _entries = entries;
        SetCount = setCount;
    }

    /// <summary>
    /// Shared instance returned by every failed load and by FromSets when it finds no named set.
    /// </summary>
    public static SkillSkinIndex Empty { get; } = new(new(), 0);

    /// <summary>
    /// Counts each set with a non-blank id, including sets that added no entries and repeated ids.
    /// </summary>
    public int SetCount { get; }
    public int EntryCount => _entries.Count;

    public bool TryGetLayers(string setId, string ruleSkillId, out IReadOnlyList<SkillSkinLayer> layers)
    {
        // The arguments are trimmed because FromSets stores trimmed keys.
        if (_entries.TryGetValue((setId.Trim(), ruleSkillId.Trim()), out var found))
        {
            layers = found;
            return true;
        }
        // On a miss the list is empty rather than null, so callers can still iterate it.
        layers = Array.Empty<SkillSkinLayer>();
        return false;
    }

    public static SkillSkinIndex FromSets(IEnumerable<SkillSkinSetDto>? sets)
    {
        var entries = new Dictionary<(string, string), IReadOnlyList<SkillSkinLayer>>();
        int setCount = 0;
        // A null sequence is treated as no sets.
        foreach (var set in sets ?? Array.Empty<SkillSkinSetDto>())
        {
            if (set == null || string.IsNullOrWhiteSpace(set.SetId)) continue;
            // Counted before its skills are checked, so a set whose skills all drop out still
            // counts.
            setCount++;
            foreach (var skill in set.Skills ?? new List<SkillSkinSkillDto>())
            {
                if (skill == null || string.IsNullOrWhiteSpace(skill.RuleSkillId) || skill.Preview == null) continue;
                // MaxRequiredFrameIndex takes the largest frame index, floored at 0. Frame indices
                // [3, 7, 1] give 7, [-2] gives 0, and none gives 0.
                var layers = skill.Preview.Layers
                    .Where(l => l != null && !string.IsNullOrWhiteSpace(l.Sha256))
                    .OrderBy(l => l.Z)
                    .Select(l => new SkillSkinLayer
                    {
                        Sha256 = l.Sha256!.Trim(),
                        Z = l.Z,
                        MaxRequiredFrameIndex = l.FrameIndices.Count > 0 ? Math.Max(0, l.FrameIndices.Max()) : 0,
                    })
                    .ToList();
                // A skill left with no usable layers adds nothing. A repeated key is overwritten
                // by whichever entry comes later.
                if (layers.Count > 0)
                    entries[(set.SetId.Trim(), skill.RuleSkillId.Trim())] = layers;
            }
        }
        // Returns a new index even with zero entries when at least one named set was seen, so
        // SetCount still reports it.
        return entries.Count == 0 && setCount == 0 ? Empty : new SkillSkinIndex(entries, setCount);
    }

    public static SkillSkinIndex LoadFromJson(string? json, out string error)
    {
        // The message stays empty on success.
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "empty json";
            return Empty;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Any other root kind, or an object with no sets property, yields a default element
            // whose kind is Undefined, which fails the array check below.
            var setsElement = root.ValueKind == JsonValueKind.Array ? root
                : root.ValueKind == JsonValueKind.Object && TryGetSets(root, out var found) ? found
                : default;
            if (setsElement.ValueKind != JsonValueKind.Array)
            {
                error = "no sets array";
                return Empty;
            }
            // Null elements come back as null DTOs, which FromSets skips. A shape mismatch throws
            // JsonException and is caught below.
            var sets = setsElement.Deserialize<List<SkillSkinSetDto>>(NetworkSerializer.Options);
            return FromSets(sets);
        }
        catch (JsonException ex)
        {
            error = ex.Message;
            return Empty;
        }
    }

    /// <summary>
    /// Read failures that occur after the existence check are reported through the two catches
    /// below.
    /// </summary>
    public static SkillSkinIndex LoadFromFile(string path, out string error)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            error = "file not found: " + path;
            return Empty;
        }
        try
        {
            return LoadFromJson(File.ReadAllText(path), out error);
        }
        catch (IOException ex)
        {
            error = ex.Message;
            return Empty;
        }
        catch (UnauthorizedAccessException ex)
        {
            error = ex.Message;
            return Empty;
        }
    }

    /// <summary>
    /// The first property named "sets" in any letter case wins, for example "Sets".
    /// </summary>
    private static bool TryGetSets(JsonElement root, out JsonElement sets)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, "sets", StringComparison.OrdinalIgnoreCase))
            {
                sets = property.Value;
                return true;
            }
        }
        sets = default;
        return false;
    }
}
