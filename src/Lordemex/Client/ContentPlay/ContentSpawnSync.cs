/*
 * Defines the JSON shapes for content spawn sync messages and for interaction requests and
 * replies, with each property bound to a snake_case key through System.Text.Json attributes.
 * String properties start empty and optional objects start null, so a message that leaves keys out
 * still deserializes to usable defaults.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.ContentPlay;

public sealed class ContentSpawnSyncDto
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("spawn_id")]
    public string SpawnId { get; set; } = "";

    [JsonPropertyName("activation_id")]
    public string ActivationId { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("model")]
    public string Model { get; set; } = "";

    [JsonPropertyName("model_view")]
    public ModelEntityViewDto? ModelView { get; set; }

    [JsonPropertyName("model_bindings")]
    public List<ModelBindingDto>? ModelBindings { get; set; }

    [JsonPropertyName("instance_owner_id")]
    public long InstanceOwnerId { get; set; }

    [JsonPropertyName("map_id")]
    public int MapId { get; set; }

    [JsonPropertyName("flow_id")]
    public string FlowId { get; set; } = "";

    /// <summary>
    /// Dir and Heading are nullable, so an omitted key stays null and can be told apart from an
    /// explicit 0.
    /// </summary>
    [JsonPropertyName("dir")]
    public int? Dir { get; set; }

    [JsonPropertyName("heading")]
    public int? Heading { get; set; }

    [JsonPropertyName("world_pose")]
    public WorldPoseDto? WorldPose { get; set; }

    /// <summary>
    /// X and Y are plain ints, so a missing key reads as 0 alongside an optional WorldPose.
    /// </summary>
    [JsonPropertyName("x")]
    public int X { get; set; }

    [JsonPropertyName("y")]
    public int Y { get; set; }

    /// <summary>
    /// When the key is absent, System.Text.Json keeps the initializer, giving a distance of 400 and
    /// the "euclidean" metric.
    /// </summary>
    [JsonPropertyName("interaction_distance_world")]
    public double InteractionDistanceWorld { get; set; } = 400;

    [JsonPropertyName("distance_metric")]
    public string DistanceMetric { get; set; } = "euclidean";

    [JsonPropertyName("view")]
    public ContentNpcStateDto? View { get; set; }
}

public sealed class ContentInteractReqDto
{
    [JsonPropertyName("spawn_id")]
    public string SpawnId { get; set; } = "";

    /// <summary>
    /// RequestId stays null when the request omits it.
    /// </summary>
    [JsonPropertyName("request_id")]
    public string? RequestId { get; set; }
}

public sealed class ContentInteractRespDto
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
