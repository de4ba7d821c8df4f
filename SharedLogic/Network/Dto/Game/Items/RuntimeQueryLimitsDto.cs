/*
 * Query limits read from JSON: per-request caps on keys and actions, a per-minute key budget for
 * resolves, and optional key caps keyed by kind string.
 */
using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

// Names are fixed so the default-options read of config_reloaded.runtime_query_limits matches too.
public class RuntimeQueryLimitsDto
{
    [JsonPropertyName("max_keys_per_request")]
    public int MaxKeysPerRequest { get; set; }
    [JsonPropertyName("max_actions_per_request")]
    public int MaxActionsPerRequest { get; set; }
    [JsonPropertyName("resolve_max_keys_per_minute")]
    public int ResolveMaxKeysPerMinute { get; set; }
    [JsonPropertyName("max_keys_by_kind")]
    public Dictionary<string, int>? MaxKeysByKind { get; set; }
}
