/*
 * Holds navigation collision grids keyed by scene and layer. LoadFromJson is the only member that
 * fills the private map. It deserialises the whole document, filters out malformed layers and
 * stores the rest. Get then looks a grid up by its scene and layer pair; a new instance made with
 * new stays empty.
 */
using System.Text.Json;
using Lordemex.SharedLogic.Network.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 官服分层导航碰撞：每个场景的每一层是一张 Cols×Rows 的格子图，Cells 按行存放，非 0 为阻挡。
/// JSON：{ "layers": [ { "scene_id", "layer", "cols", "rows", "cells": base64 } ] }。
/// </summary>
public class OfficialLayerCollision
{
    public sealed class Grid
    {
        public int SceneId { get; set; }
        public int Layer { get; set; }
        public int Cols { get; set; }
        public int Rows { get; set; }
        public byte[] Cells { get; set; } = Array.Empty<byte>();
    }

    private sealed class Document
    {
        public List<Grid> Layers { get; set; } = new();
    }

    private readonly Dictionary<(int SceneId, int Layer), Grid> _grids = new();

    /// <summary>无该场景/层时返回 null。</summary>
    public Grid? Get(int sceneId, int layer) => _grids.TryGetValue((sceneId, layer), out var g) ? g : null;

    /// <summary>尺寸非正或格子数与 Cols×Rows 不符的层被丢弃；同一场景同一层以先出现者为准。</summary>
    public static OfficialLayerCollision LoadFromJson(string json)
    {
        var result = new OfficialLayerCollision();
        // Malformed JSON makes Deserialize throw JsonException, while a literal null document
        // gives an empty collision set.
        var doc = JsonSerializer.Deserialize<Document>(json, NetworkSerializer.Options);
        if (doc == null) return result;
        foreach (var g in doc.Layers)
        {
            // Example: Cols 4 and Rows 3 need exactly 12 cells, so 11 or 13 drops the layer.
            if (g == null || g.Cols <= 0 || g.Rows <= 0 || g.Cells == null || g.Cells.Length != g.Cols * g.Rows) continue;
            result._grids.TryAdd((g.SceneId, g.Layer), g);
        }
        return result;
    }
}
