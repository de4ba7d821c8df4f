/*
 * Holds the settings for spawning a movie NPC, plus a process-wide table that maps custom emote
 * ids to loader functions. Ids are trimmed and compared case-insensitively, so " Wave" and "wave"
 * use the same slot. TryResolve tries the registered resolver first and falls back to the official
 * loader, trying the action names emote, stand and 站立.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Godot;
using GodotDict = Godot.Collections.Dictionary;

public sealed class MovieNpcSpawnSpec
{
    public string Name { get; set; }
    public string Title { get; set; }
    public int Shape { get; set; }
    public string? ModelKey { get; set; }
    public string? EntityKey { get; set; }
    public int SceneId { get; set; }
    public int TileX { get; set; }
    public int TileY { get; set; }
    public Vector2? WorldPosition { get; set; }
    public int OfficialDir { get; set; } = -1;
    public int Dir8 { get; set; } = -1;
    public bool IsPlayerOrChar { get; set; }
    public int RideShape { get; set; }
    public string? ColorStr { get; set; }
    public string? BubbleBox { get; set; }
    public float[]? DyeBands { get; set; }
    public float MapHeightPx { get; set; }
    public int Grey { get; set; }
    public int? ClientX { get; set; }
    public int? ClientY { get; set; }
    public string? Avatar { get; set; }
    public string? Desc { get; set; }
    public string? RideDesc { get; set; }
    public string? XuanKa { get; set; }
    public int DirectionVersion { get; set; } = 1;
    public int Version { get; set; }
    public int BlockType { get; set; }
    public string? NSColor { get; set; }
    public bool Optional { get; set; }
    public bool AllowPlaceholder { get; set; } = true;
}

public static class MovieCustomEmoteSlotRegistry
{
    private static readonly object Gate = new();
    /// <summary>
    /// Shared by all callers. Gate guards every read and write, but a resolver runs outside the
    /// lock, so a slow resolver does not hold up registration.
    /// </summary>
    private static readonly Dictionary<string, Func<string, LoadedModelAction>> CustomResolvers = new(StringComparer.OrdinalIgnoreCase);

    public static void RegisterResolver(string customEmoteId, Func<string, LoadedModelAction> resolver)
    {
        // Blank ids and null resolvers are ignored without error. Registering the same trimmed id
        // again replaces the earlier resolver.
        if (string.IsNullOrWhiteSpace(customEmoteId) || resolver == null) return;
        lock (Gate) CustomResolvers[customEmoteId.Trim()] = resolver;
    }

    public static void UnregisterResolver(string customEmoteId)
    {
        if (string.IsNullOrWhiteSpace(customEmoteId)) return;
        lock (Gate) CustomResolvers.Remove(customEmoteId.Trim());
    }

    public static bool TryResolve(string customEmoteId, out LoadedModelAction? loaded)
    {
        loaded = null;
        if (string.IsNullOrWhiteSpace(customEmoteId)) return false;
        customEmoteId = customEmoteId.Trim();

        Func<string, LoadedModelAction>? resolver;
        // Only the lookup is locked. Several threads may call the same resolver at the same time.
        lock (Gate) CustomResolvers.TryGetValue(customEmoteId, out resolver);
        if (resolver != null)
        {
            loaded = resolver(customEmoteId);
            // A null result, a null Body or an invalid Body counts as a miss. If the fallback then
            // also fails, loaded keeps this rejected result instead of being reset to null.
            if (loaded?.Body != null && loaded.Body.IsValid) return true;
        }

        // 自定义解析器未命中时，回退到官方资源加载；占位图不算命中。
        if (OfficialModelLoader.TryLoadAction(customEmoteId, new[] { "emote", "stand", "站立" }, out var official)
            && official.Body != null && official.Body.IsValid
            && !PlaceholderSpriteFactory.IsPlaceholder(official.Body))
        {
            loaded = official;
            return true;
        }
        return false;
    }
}
