/*
 * Deserialization struct linking a source scene and layer to a destination scene and layer. The
 * source position is float and the target Tx/Ty are int.
 */
using Godot;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileAccess = Godot.FileAccess;

public struct TeleportPoint
{
    [JsonPropertyName("from_layer")] public int FromLayer { get; set; }
    [JsonPropertyName("to_layer")] public int ToLayer { get; set; }
    /// <summary>
    /// Each cell is a separate int array whose length is not checked here, and the list stays null
    /// when the key is absent.
    /// </summary>
    [JsonPropertyName("trigger_cells")] public List<int[]> TriggerCells { get; set; }
    [JsonPropertyName("from_scene")] public int FromScene { get; set; }
    [JsonPropertyName("x")] public float X { get; set; }
    [JsonPropertyName("y")] public float Y { get; set; }
    [JsonPropertyName("to_scene")] public int ToScene { get; set; }
    [JsonPropertyName("tx")] public int Tx { get; set; }
    [JsonPropertyName("ty")] public int Ty { get; set; }
}
