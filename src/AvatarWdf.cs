/*
 * Resolves a character appearance name to an avatar texture and caches the result. The name is
 * first normalized to a key, so variants of the same name share one cache entry. Lookup tries an
 * attribute shape from two indexes, then falls back to an item icon. Misses are cached as null.
 */
using System;
using System.Collections.Generic;
using Godot;

public static class AvatarWdf
{
    /// <summary>
    /// 将角色造型名规范化为缓存键。
    /// 1. 去掉「·」之后的部分：「苏檀儿·尾·双尾」→「苏檀儿」
    /// 2. 去修行后缀：「诛仙-青云」→「诛仙」
    /// </summary>
    private static string NormalizeKey(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        // 去掉第一个 · 之后的内容
        int dot = name.IndexOf('·');
        // Uses `dot > 0`, so a name that starts with '·' is left whole rather than cut to an empty
        // key.
        if (dot > 0) name = name.Substring(0, dot);
        // 去掉 - 之后的修行后缀
        int dash = name.IndexOf('-');
        if (dash > 0) name = name.Substring(0, dash);
        // 去掉 _普通 后缀
        if (name.EndsWith("_普通")) name = name.Substring(0, name.Length - 3);
        return name;
    }

    /// <summary>
    /// The `size` parameter takes no part in the lookup, and the cache key ignores it.
    /// </summary>
    internal static ImageTexture BuildCircleAvatar(string zaoxing, int size)
    {
        if (string.IsNullOrEmpty(zaoxing)) return null;
        string key = NormalizeKey(zaoxing);
        // A cached null also counts as a hit, so a name that failed once is never looked up again.
        if (_texCache.TryGetValue(key, out var cached)) return cached;
        if (BaseModelHd.TryGetCachedShape(key, out var attrShape) ||
            OfficialPortraitIndex.TryGetShape(key, out attrShape))
        {
            // Uses variant 0 of the shape's avatar; if that load yields nothing, control falls
            // through to the item icon path.
            var attrTex = OfficialPortraitIndex.Load(OfficialPortraitIndex.Avatar(attrShape, 0));
            if (attrTex != null)
            {
                var attrResult = attrTex as ImageTexture ?? ImageTexture.CreateFromImage(attrTex.GetImage());
                _texCache[key] = attrResult;
                return attrResult;
            }
        }

        ImageTexture result = null;
        try
        {
            var itemIcon = ItemIconLoader.LoadItemIcon("信物-" + key, false)?.GetImage();
            result = itemIcon != null ? ImageTexture.CreateFromImage(itemIcon) : null;
        }
        catch
        {
            // Any failure while loading the icon is treated like a miss and still cached as null.
            result = null;
        }

        GameLog.D($"[AvatarWdf] 角色头像走信物图标 · 信物-{key}(原 {zaoxing}) · 命中={result != null}");
        _texCache[key] = result;
        return result;
    }

    private static readonly Dictionary<string, ImageTexture> _texCache
        = new Dictionary<string, ImageTexture>();
}
