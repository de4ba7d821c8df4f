/*
 * Deserialization struct for a skill record. Cost and the two icon hash fields stay raw
 * JsonElement, so callers must check ValueKind, which is Undefined when the key is absent.
 */
using Godot;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

public struct SkillData
{
    [JsonPropertyName("desc")] public string Desc { get; set; }
    [JsonPropertyName("type")] public int Type { get; set; }
    [JsonPropertyName("cost")] public JsonElement Cost { get; set; }
    [JsonPropertyName("learn_req")] public string LearnReq { get; set; }
    [JsonPropertyName("icon_wdf")] public string IconWdf { get; set; }
    [JsonPropertyName("icon_hash1")] public JsonElement IconHash1 { get; set; }
    [JsonPropertyName("icon_hash2")] public JsonElement IconHash2 { get; set; }
}
