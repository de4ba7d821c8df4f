/*
 * Loads NPC dialogue portrait textures through a static cache. LoadPortrait tries the same source
 * chain for each name: the official large portrait or portrait-index shape, a resource-pack PNG, a
 * PNG on disk, frame 0 of a model-library head .was, and finally a race portrait PNG. If the model
 * key misses, the chain is retried with the "官服NPC_" prefix removed or added, and then with a
 * "_普通" suffix stripped. LoadContentPortrait builds on LoadPortrait for variant and index lookups,
 * but it throws instead of returning null. Only successful loads are cached, so a miss runs the
 * whole chain again on the next call.
 */
using Godot;
using System;
using System.Collections.Generic;
using FileAccess = Godot.FileAccess;

/// <summary>NPC 对话立绘加载：优先官服 pack，缺则回退旧 res 路径。</summary>
public static class NpcPortraitLoader
{
    /// <summary>
    /// Holds both plain model keys and "content:model:variant:index" keys. Nothing in this class
    /// removes entries.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _cache =
        new Dictionary<string, Texture2D>(StringComparer.Ordinal);

    internal static Texture2D LoadContentPortrait(string model, string variant, int index, int hue)
    {
        // Nonzero hue is rejected before any lookup, so no hue-specific texture is ever built or
        // cached.
        if (hue != 0) throw new NotSupportedException(
            "内容头像非零色相尚未支持: " + hue);
        // Battler and event variants ignore index and reuse the plain model portrait, so they
        // share LoadPortrait's cache entry rather than a "content:" key.
        if (variant == "battler" || variant == "event")
            return LoadPortrait(model) ?? throw new InvalidOperationException(
                "项目已登记模型缺少头像资源: " + model);
        // Index is part of the key, so each emote frame is cached separately. For example, model
        // "A", variant "emote", index 2 gives "content:A:emote:2".
        string key = "content:" + model + ":" + variant + ":" + index;
        if (_cache.TryGetValue(key, out var cached) && cached != null) return cached;
        Texture2D texture = null;
        // The official lookup is passed index + 1, so index 0 requests entry 1. Other variants
        // skip this step.
        if (variant == "emote" || variant == "expression")
            texture = OfficialActorPortraits.GetPortrait(model,
                OfficialPortraitTier.Large, false, index + 1);
        // Falls back to the plain model portrait when no indexed official portrait exists; this
        // also covers any variant not matched above.
        texture ??= LoadPortrait(model);
        if (texture == null) throw new InvalidOperationException(
            "内容头像源资源未登记: " + model + "/" + variant);
        _cache[key] = texture;
        GameLog.I("[内容头像] model=" + model + " variant=" + variant +
                  " index=" + index + " hue=" + hue + " size=" + texture.GetSize());
        return texture;
    }

    /// <summary>
    /// Tries the large official actor portrait first, then a shape number from the portrait index;
    /// returns null when neither applies.
    /// </summary>
    private static Texture2D TryOfficialPortrait(string key)
    {
        var texture = OfficialActorPortraits.GetPortrait(key,
            OfficialPortraitTier.Large, false);
        if (texture != null) return texture;
        if (OfficialPortraitIndex.TryGetShape(key, out int shape))
            return OfficialPortraitIndex.Load(
                OfficialPortraitIndex.Portrait(shape));
        return null;
    }

    /// <summary>按模型名加载立绘。</summary>
    internal static Texture2D LoadPortrait(string modelKey)
    {
        // Null or empty keys return null without touching the cache.
        if (string.IsNullOrEmpty(modelKey)) return null;
        if (_cache.TryGetValue(modelKey, out var cached)) return cached;

        // Order matters: the first non-null source wins, so an official portrait hides any pack or
        // model-library image with the same name.
        Texture2D tex = TryOfficialPortrait(modelKey)
                        ?? TryPack(modelKey)
                        ?? TryModelHead(modelKey)
                        ?? TryRace(modelKey);

        // Retries without the prefix, e.g. "官服NPC_X" becomes "X". The next block's condition is
        // the opposite, so at most one of these two retries runs.
        if (tex == null && modelKey.StartsWith("官服NPC_", StringComparison.Ordinal))
        {
            string tail = modelKey.Substring("官服NPC_".Length);
            tex = TryOfficialPortrait(tail)
                  ?? TryPack(tail) ?? TryModelHead(tail) ?? TryRace(tail);
        }
        if (tex == null && !modelKey.StartsWith("官服NPC_", StringComparison.Ordinal))
        {
            string extended = "官服NPC_" + modelKey;
            tex = TryOfficialPortrait(extended)
                  ?? TryPack(extended) ?? TryModelHead(extended) ?? TryRace(extended);
        }
        // The 3 removed characters are the underscore plus the two suffix characters, e.g. "X_普通"
        // becomes "X". Only the bare base name is retried, without prefix variants.
        if (tex == null && modelKey.EndsWith("_普通", StringComparison.Ordinal))
        {
            string baseModel = modelKey.Substring(0, modelKey.Length - 3);
            tex = TryOfficialPortrait(baseModel)
                  ?? TryPack(baseModel) ?? TryModelHead(baseModel) ?? TryRace(baseModel);
        }

        // Misses are not stored, so a missing portrait repeats every lookup each time it is
        // requested.
        if (tex != null) _cache[modelKey] = tex;
        return tex;
    }

    /// <summary>pack: 对话立绘/{name}.png → 本地 FileAccess。</summary>
    private static Texture2D TryPack(string name)
    {
        // The same relative key serves as the pack entry name and, below, as the on-disk path
        // under client/assets.
        var key = "pic/对话立绘/" + name + ".png";
        var data = ResourcePackRegistry.Get("对话立绘", key);
        if (data != null)
        {
            var img = new Image();
            // A pack entry that fails to decode as PNG falls through to the file on disk instead
            // of ending the search.
            if (img.LoadPngFromBuffer(data) == Error.Ok)
                return ImageTexture.CreateFromImage(img);
        }
        var abs = AssetPaths.FromRes("res://client/assets/" + key);
        if (FileAccess.FileExists(abs))
        {
            var img = Image.LoadFromFile(abs);
            if (img != null) return ImageTexture.CreateFromImage(img);
        }
        return null;
    }

    /// <summary>回退1：载入模型库 头像.was frame[0]，半角/全角括号的模型名都尝试。</summary>
    private static Texture2D TryModelHead(string name)
    {
        string halfW = BaseModelHd.ToHalfWidthParen(name);
        string fullW = BaseModelHd.ToFullWidthParen(name);
        // When both bracket conversions give the same string, only the original name is tried;
        // otherwise the original, half-width and full-width forms are tried in that order.
        var variants = halfW == fullW ? new[] { name } : new[] { name, halfW, fullW };
        // Loop order sets priority: directory first, then name form, then "头像.was" before
        // "<name>头像.was". The first file whose frame 0 has an image wins.
        foreach (var dir in new[] { "模型/宝宝和NPC模型", "模型/角色-建模", "wdf/补充资源/模型/宝宝和NPC模型" })
        {
            foreach (var folderName in variants)
            {
                foreach (var sub in new[] { "头像.was", folderName + "头像.was" })
                {
                    var p = AssetPaths.ClientAsset(dir + "/" + folderName + "/头像/" + sub);
                    if (!ModelFS.Exists(p)) continue;
                    var rd = LayeredWasStack.LoadCachedReader(p);
                    if (rd == null) continue;
                    var fr = rd.GetFrame(0, 0);
                    if (fr.HasValue && fr.Value.Img != null)
                        return ImageTexture.CreateFromImage(fr.Value.Img);
                }
            }
        }
        return null;
    }

    /// <summary>回退2：角色立绘/{name}.png — 玩家种族立绘源。</summary>
    private static Texture2D TryRace(string name)
        => AssetPaths.LoadTexture("res://client/assets/pic/角色立绘/" + name + ".png");
}
