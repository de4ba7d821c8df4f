/*
 * Sound entry read from Chinese-keyed JSON. The five action fields stay raw JsonElement for
 * callers to interpret, while the "资源" key maps to the WdfFile string.
 */
using Godot;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot.Collections;
using FileAccess = Godot.FileAccess;

public struct SoundData
{
    [JsonPropertyName("攻击")] public JsonElement Attack { get; set; }
    [JsonPropertyName("挨打")] public JsonElement Hit { get; set; }
    [JsonPropertyName("施法")] public JsonElement Cast { get; set; }
    [JsonPropertyName("防御")] public JsonElement Defend { get; set; }
    [JsonPropertyName("死亡")] public JsonElement Death { get; set; }
    [JsonPropertyName("资源")] public string WdfFile { get; set; }
}
