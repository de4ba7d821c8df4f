/*
 * Turns skill names or ids into display records from SkillEncyclopediaSource and loads skill icon
 * textures. Get builds the icon path from the encyclopedia title, or from the skill name when the
 * title is empty; GetById uses the name for both. LoadLocalIconInternal tries, in order, a dynamic
 * WAS icon's last frame, a supplementary static WAS, the PNG from Get and a supplementary PNG, and
 * stops at the first texture. LoadByPath serves each attempt from the 技能图标 resource pack first and
 * from loose files second.
 */
using System;
using System.IO;
using Godot;

namespace DORSAREN.Data
{
    /// <summary>
    /// 技能显示元数据(角标 UI 用)。
    /// </summary>
    public static class SkillDisplayRegistry
    {
        /// <summary>
        /// The path is keyed by title, not skill name; for example, title "A" gives
        /// client/assets/技能/A_图标.png.
        /// </summary>
        private static string IconPathOf(string title)
            => "client/assets/技能/" + title + "_图标.png";

        public sealed record SkillDisplayInfo(
            string Name, string Title, string Desc, string IconPath);

        public static SkillDisplayInfo? Get(string skillName)
        {
            if (string.IsNullOrEmpty(skillName)) return null;
            // Skills the encyclopedia does not report as implemented yield null, and the icon
            // fallback below relies on that result.
            if (!SkillEncyclopediaSource.TryGetImplementedDisplay(
                    skillName, out var rawTitle, out var desc, out _))
                return null;
            // For example, skill "X" with an empty title gets Title "X" and icon
            // client/assets/技能/X_图标.png.
            var title = string.IsNullOrEmpty(rawTitle) ? skillName : rawTitle;
            return new SkillDisplayInfo(skillName, title, desc, IconPathOf(title));
        }

        public static SkillDisplayInfo? GetById(int skillId)
        {
            // Ids of zero or below return null without a lookup.
            if (skillId <= 0) return null;
            if (!SkillEncyclopediaSource.TryGetImplementedDisplayById(
                    skillId, out var name, out var desc))
                return null;
            return new SkillDisplayInfo(name, name, desc, IconPathOf(name));
        }

        internal static Texture2D? LoadIcon(string skillName)
            => OfficialSkillIconLoader.Load(skillName);

        internal static Texture2D? LoadLocalIconInternal(string skillName)
        {
            if (string.IsNullOrEmpty(skillName)) return null;
            // Paths under the index folder are loaded as given and never fall back; a missing file
            // throws FileNotFoundException instead of returning null.
            if (skillName.StartsWith("client/assets/技能索引/", StringComparison.Ordinal))
            {
                var t = LoadByPath(skillName, skillName);
                if (t == null) throw new FileNotFoundException("官服索引原图标缺失: " + skillName);
                return t;
            }
            // 动态 WAS 优先,按技能名解析。
            var tex = TryLoadDynamicLastFrame(skillName);
            if (tex == null)
                tex = LoadByPath(
                    "client/assets/wdf/补充资源/技能/" + skillName + "_图标.was", skillName);
            if (tex == null)
            {
                // When Get returns null, the path is built from the skill name in the same
                // pattern.
                var info = Get(skillName);
                tex = LoadByPath(
                    info != null && !string.IsNullOrEmpty(info.IconPath)
                        ? info.IconPath
                        : "client/assets/技能/" + skillName + "_图标.png",
                    skillName);
            }
            if (tex == null)
                tex = LoadByPath(
                    "client/assets/wdf/补充资源/技能/" + skillName + "_图标.png", skillName);
            return tex;
        }

        private static Texture2D? TryLoadDynamicLastFrame(string skillName)
        {
            // The main skill folder is checked first, then the supplementary one.
            string was = AssetPaths.ClientAsset("技能/" + skillName + "_动态图标.was");
            if (!ModelFS.Exists(was))
                was = AssetPaths.ClientAsset(
                    "wdf/补充资源/技能/" + skillName + "_动态图标.was");
            if (!ModelFS.Exists(was)) return null;
            var entry = WasAnimCache.GetOrDecode(was, 0);
            if (!entry.IsValid || entry.Textures.Length == 0) return null;
            // The last decoded frame is used as the still icon.
            return entry.Textures[entry.Textures.Length - 1];
        }

        internal static string? GetArtLabel(string skillName)
            => OfficialSkillIconLoader.GetArtLabel(skillName);

        internal static byte[]? ReadSkillIconPackBytes(string assetKey)
        {
            if (string.IsNullOrEmpty(assetKey)) return null;
            var bytes = ResourcePackRegistry.Get("技能图标", assetKey);
            // Retries without the leading "pic/" (4 characters); for example, pic/经脉图标/a.png
            // becomes 经脉图标/a.png.
            if (bytes == null && assetKey.StartsWith("pic/经脉图标/", StringComparison.OrdinalIgnoreCase))
                bytes = ResourcePackRegistry.Get("技能图标", assetKey.Substring(4));
            return bytes;
        }

        private static Texture2D? LoadByPath(string relativePath, string nameForLog)
        {
            if (string.IsNullOrEmpty(relativePath)) return null;
            var low = relativePath.ToLowerInvariant();
            var fileName = Path.GetFileName(relativePath);
            try
            {
                // 先查资源包,缺失时回退散装文件。
                byte[]? bytes = ResourcePackRegistry.Get("技能图标", ResourcePackRegistry.KeyFromAssetPath(relativePath));
                if (low.EndsWith(".png") || low.EndsWith(".jpg") || low.EndsWith(".jpeg") || low.EndsWith(".webp"))
                {
                    if (bytes != null)
                    {
                        var img = new Image();
                        if (img.LoadPngFromBuffer(bytes) == Error.Ok && img.GetWidth() > 0)
                        {
                            GameLog.D($"[SkillDisplayRegistry·LoadByPath·png·wdf] {nameForLog} {fileName} ✅");
                            return ImageTexture.CreateFromImage(img);
                        }
                    }
                    var t = AssetPaths.LoadTexture("res://" + relativePath);
                    if (t != null)
                        GameLog.D($"[SkillDisplayRegistry·LoadByPath·png·散装] {nameForLog} {relativePath} ✅");
                    return t;
                }
                if (low.EndsWith(".was"))
                {
                    // WAS without pack bytes is read from disk under AssetPaths.Root, and only the
                    // frame from GetFrame(0, 0) is returned.
                    if (bytes == null)
                    {
                        var path = AssetPaths.Root + relativePath;
                        if (File.Exists(path)) bytes = File.ReadAllBytes(path);
                        else GameLog.D("[SkillDisplayRegistry·LoadByPath·was] 无 was 回退 png · " + Path.GetFileName(path));
                    }
                    if (bytes == null) return null;
                    var reader = new WasReader(bytes);
                    if (!reader.IsValid || reader.FrameNum == 0) return null;
                    var fr = reader.GetFrame(0, 0);
                    if (!fr.HasValue || fr.Value.Img == null) return null;
                    return ImageTexture.CreateFromImage(fr.Value.Img);
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and null is returned, so the caller moves on to its next
                // fallback.
                GameLog.E($"[SkillDisplayRegistry·LoadByPath·EX] {nameForLog} {relativePath} · {e.Message}");
            }
            // Extensions other than the image types and .was also end here with null.
            return null;
        }
    }
}
