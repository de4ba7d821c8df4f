/*
 * Serialization model for one NPC record, mapped to snake_case JSON keys through System.Text.Json
 * attributes. Properties with initializers keep those values when their key is absent, but an
 * explicit JSON null still sets a string property to null. Name, Title, Model and Event have no
 * initializer and stay null when absent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// NPC 数据定义
/// </summary>
public class NpcData
{
    /// <summary>
    /// Defaults to false when the key is missing.
    /// </summary>
    [JsonPropertyName("official_dialogue_turn")]
    public bool OfficialDialogueTurn { get; set; } = false;

    /// <summary>
    /// This is nullable, so a missing key stays null and can be told apart from an explicit 0; the
    /// same holds for ActorMaskLayer.
    /// </summary>
    [JsonPropertyName("source_order_layer")]
    public int? SourceOrderLayer { get; set; }

    [JsonPropertyName("actor_mask_layer")]
    public int? ActorMaskLayer { get; set; }

    /// <summary>
    /// When the key is absent, this holds the literal "wip" rather than null.
    /// </summary>
    [JsonPropertyName("npc_type")]
    public string NpcType { get; set; } = "wip";

    [JsonPropertyName("scene_id")]
    public int SceneId { get; set; }

    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>
    /// A missing key leaves this placeholder text in place, whereas an explicit null replaces it.
    /// </summary>
    [JsonPropertyName("dialogue")]
    public string Dialogue { get; set; } = "尚未配置对话";

    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonPropertyName("show_accessory")]
    public string ShowAccessory { get; set; } = "";

    /// <summary>
    /// Position is stored as float, while the teleport target coordinates below are ints.
    /// </summary>
    [JsonPropertyName("x")]
    public float X { get; set; }

    [JsonPropertyName("y")]
    public float Y { get; set; }

    [JsonPropertyName("dir")]
    public int Dir { get; set; } = 0;

    [JsonPropertyName("weapon")]
    public string Weapon { get; set; } = "";

    [JsonPropertyName("model")]
    public string Model { get; set; }

    [JsonPropertyName("event")]
    public string Event { get; set; }

    [JsonPropertyName("fashion")]
    public string Fashion { get; set; } = "";

    [JsonPropertyName("dye_scheme")]
    public string DyeScheme { get; set; } = "";

    [JsonPropertyName("weapon_dye_scheme")]
    public string WeaponDyeScheme { get; set; } = "";

    [JsonPropertyName("accessory")]
    public string Accessory { get; set; } = "";

    [JsonPropertyName("color")]
    public int Color { get; set; } = 0;

    /// <summary>
    /// All three teleport fields default to 0 when absent.
    /// </summary>
    [JsonPropertyName("teleport_scene")]
    public int TeleportScene { get; set; } = 0;

    [JsonPropertyName("teleport_x")]
    public int TeleportX { get; set; } = 0;

    [JsonPropertyName("teleport_y")]
    public int TeleportY { get; set; } = 0;

    [JsonPropertyName("event_id")]
    public int EventId { get; set; } = 0;

    /// <summary>
    /// The four category fields are independent ints, each defaulting to 0.
    /// </summary>
    [JsonPropertyName("biz_category1")]
    public int BizCategory1 { get; set; } = 0;

    [JsonPropertyName("biz_category2")]
    public int BizCategory2 { get; set; } = 0;

    [JsonPropertyName("biz_category3")]
    public int BizCategory3 { get; set; } = 0;

    [JsonPropertyName("biz_category4")]
    public int BizCategory4 { get; set; } = 0;

    [JsonPropertyName("mutation")]
    public string Mutation { get; set; } = "";

    [JsonPropertyName("dye_group")]
    public int DyeGroup { get; set; } = 0;

    [JsonPropertyName("weapon_dye_group")]
    public int WeaponDyeGroup { get; set; } = 0;

    [JsonPropertyName("click_window")]
    public int ClickWindow { get; set; } = 0;

    /// <summary>
    /// Defaults to false when absent.
    /// </summary>
    [JsonPropertyName("idle_random")]
    public bool IdleRandom { get; set; } = false;
}
