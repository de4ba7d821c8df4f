/*
 * Data shapes for reading an action script with System.Text.Json. Each ActionNode names an actor
 * and a kind, and lists its targets, strikes made of hits, post entries and nested child nodes.
 * The JsonPropertyName attributes fix the snake_case wire names, so a C# property can be renamed
 * freely, but changing an attribute changes the wire format.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.BattleProcess.Script;

/// <summary>The resolved script of one battle action: a tree of action nodes (wire names are snake_case).</summary>
public class ActionScript
{
    [JsonPropertyName("battle_id")]
    public string BattleId { get; set; } = "";

    [JsonPropertyName("action_seq")]
    public long ActionSeq { get; set; }

    [JsonPropertyName("root")]
    public ActionNode Root { get; set; } = new();
}

public class ActionNode
{
    [JsonPropertyName("actor")]
    public int Actor { get; set; }

    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    [JsonPropertyName("rule_skill_id")]
    public string? RuleSkillId { get; set; }

    [JsonPropertyName("reaction_type")]
    public string? ReactionType { get; set; }

    [JsonPropertyName("targets")]
    public List<int>? Targets { get; set; }

    /// <summary>
    /// The element types are nullable, so a JSON null inside these lists arrives as a null entry
    /// that readers must skip.
    /// </summary>
    [JsonPropertyName("strikes")]
    public List<ActionStrike?>? Strikes { get; set; }

    [JsonPropertyName("post")]
    public List<ActionPost?>? Post { get; set; }

    [JsonPropertyName("children")]
    public List<ActionNode?>? Children { get; set; }
}

public class ActionStrike
{
    [JsonPropertyName("hits")]
    public List<ActionHit>? Hits { get; set; }
}

public class ActionHit
{
    [JsonPropertyName("target")]
    public int Target { get; set; }
}

public class ActionPost
{
    [JsonPropertyName("unit")]
    public int Unit { get; set; }

    [JsonPropertyName("summon")]
    public JsonElement? Summon { get; set; }
}
