/*
 * Caches minimap descriptions pushed from the server, keyed by scene id, and turns them into
 * textures, markers and coordinate conversions. ApplyServerAsset must run for a scene before
 * LoadMap or ExitMarkers return anything for it. The per-scene table is concurrent, while the
 * shared insets and marker colours are swapped under one lock, so the most recent asset that
 * carries them wins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

public static class OfficialMinimapAssets
{
    public const string Pack = "官服小地图";
    private static readonly ConcurrentDictionary<int, OfficialMinimapAssetViewDto> AssetsByScene = new();
    private static readonly object MetaGate = new();
    private static float[] _pcOuterInsets = new float[4];
    private static Dictionary<int, uint[]> _markerColors = new();

    public static Vector4 PcInsets { get { lock (MetaGate) return _pcOuterInsets.Length >= 4 ? new Vector4(_pcOuterInsets[0], _pcOuterInsets[1], _pcOuterInsets[2], _pcOuterInsets[3]) : Vector4.Zero; } }

    public static void ApplyServerAsset(OfficialMinimapAssetViewDto? asset)
    {
        // Null assets and non-positive scene ids are ignored; a repeated scene id replaces the
        // earlier entry.
        if (asset == null || asset.SceneId <= 0) return;
        AssetsByScene[asset.SceneId] = asset;
        lock (MetaGate)
        {
            // Insets and colours are replaced only when the asset carries usable values, so an
            // asset without them keeps the previous ones; the colour map is copied into a new
            // dictionary.
            if (asset.PcOuterInsets is { Length: >= 4 }) _pcOuterInsets = asset.PcOuterInsets;
            if (asset.MarkerColors is { Count: > 0 }) _markerColors = new Dictionary<int, uint[]>(asset.MarkerColors);
        }
    }

    public static bool HasCachedMap(int sceneId) => AssetsByScene.ContainsKey(sceneId);
    public static int GetCachedWorldHeight(int sceneId) => AssetsByScene.TryGetValue(sceneId, out var asset) ? asset.WorldHeight : 0;

    public sealed record Map(int SceneId, int SourceMapId, int WorldWidth, int WorldHeight, Texture2D Texture, Rect2 ProjectionRect);

    public static Map? LoadMap(int sceneId)
    {
        if (!AssetsByScene.TryGetValue(sceneId, out var asset) || string.IsNullOrEmpty(asset.PackEntryKey)) return null;
        var image = LayeredWasStack.GetCachedFrameTexture(LayeredWasStack.LoadPackReader(Pack, asset.PackEntryKey), 0, 0);
        int width = image?.GetWidth() ?? 0, height = image?.GetHeight() ?? 0;
        // With fewer than four FullMapRect values the projection covers the whole texture, or a
        // zero-size rect if no image loaded.
        Rect2 rect = asset.FullMapRect is { Length: >= 4 } r ? new Rect2(r[0], r[1], r[2], r[3]) : new Rect2(0, 0, width, height);
        return new Map(sceneId, asset.SourceMapId, asset.WorldWidth, asset.WorldHeight, image, rect);
    }

    public static (Texture2D Texture, Vector2 Offset) LoadSprite(string name, int direction = 0, int frame = 0)
    {
        string key = $"{Pack}/ui/scene/{name}.tcp";
        var cached = LayeredWasStack.GetCachedFrameTextureWithOffset(LayeredWasStack.LoadPackReader(Pack, key), direction, frame);
        return (cached.Item1, new Vector2(cached.Item2, cached.Item3));
    }
    /// <summary>
    /// Only entries with at least three values become markers; null entries are skipped.
    /// </summary>
    public static IEnumerable<Vector3I> ExitMarkers(int sceneId) { if (!AssetsByScene.TryGetValue(sceneId, out var asset) || asset.ExitMarkers == null) yield break; foreach (var m in asset.ExitMarkers) if (m != null && m.Length >= 3) yield return new Vector3I(m[0], m[1], m[2]); }
    public static Color MarkerColor(int category, bool hovered = false) => OfficialKitAssets.Rgb(MarkerColorRgb(category, hovered), 255);
    public static int MarkerColorRgb(int category, bool hovered = false)
    {
        uint[]? c;
        lock (MetaGate) _markerColors.TryGetValue(category, out c);
        // Unknown or empty categories give white. Hovered uses the second entry when there is one,
        // and the top byte is masked off, so 0xFF336699 gives 0x336699.
        return c == null || c.Length == 0 ? 0xFFFFFF : (int)(hovered && c.Length > 1 ? c[1] : c[0]) & 0xFFFFFF;
    }
    /// <summary>
    /// Official coordinates are multiplied by 20, scaled by world size into the rect, and Y is
    /// flipped. For example, WorldWidth 2000, rect X 0 and width 400 with officialX 50 gives
    /// 50*20/2000*400 = 200.
    /// </summary>
    public static Vector2 Project(Map map, double officialX, double officialY) => map == null || map.WorldWidth <= 0 || map.WorldHeight <= 0 ? Vector2.Zero : new Vector2(map.ProjectionRect.Position.X + (float)(officialX * 20d / map.WorldWidth * map.ProjectionRect.Size.X), map.ProjectionRect.Position.Y + (float)(map.ProjectionRect.Size.Y - officialY * 20d / map.WorldHeight * map.ProjectionRect.Size.Y));
    /// <summary>
    /// Reverses Project and rounds to whole official units.
    /// </summary>
    public static Vector2I Unproject(Map map, Vector2 imagePosition) => map == null || map.ProjectionRect.Size.X <= 0 || map.ProjectionRect.Size.Y <= 0 ? Vector2I.Zero : new Vector2I((int)Math.Round((imagePosition.X - map.ProjectionRect.Position.X) / map.ProjectionRect.Size.X * map.WorldWidth / 20d), (int)Math.Round((map.ProjectionRect.Size.Y - (imagePosition.Y - map.ProjectionRect.Position.Y)) / map.ProjectionRect.Size.Y * map.WorldHeight / 20d));
}
