/*
 * Opens windows built from precompiled Godot scenes, looked up by source id in a registry merged
 * from two static entry tables, and keeps one live OfficialDialog per id. Open picks the mount
 * parent from the owner, then either reuses the cached dialog (reparent, refit, reopen, bring to
 * front) or loads and instantiates the scene, sizes it, adds it to the tree and caches it.
 * ResolveStageSize and FitDialogToStage are shared by both paths: the first finds the available
 * area and the second stretches or centers the dialog in it. Timings and node counts of the latest
 * open are exposed as static properties and logged. Static fields initialize in textual order, so
 * each table must stay above any field built from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// C击穿P1·第一阶段样板窗口宿主：从 res://client/scenes/ui/official_compiled/*.tscn 直接实例化
/// genuine 官方编译场景并复用 OfficialDialog 外壳。
/// </summary>
public static class OfficialCompiledWindowHost
{
    /// <summary>
    /// Value type whose equality compares SourceId, Label and ScenePath together, though every
    /// lookup here keys on SourceId alone.
    /// </summary>
    public readonly record struct PilotWindowEntry(string SourceId, string Label, string ScenePath);

    /// <summary>
    /// Within this class these entries reach the registry only as a fallback, so an id that also
    /// appears in AllRegisteredEntries uses the registered entry's label and path.
    /// </summary>
    public static readonly PilotWindowEntry[] PilotEntries = new[]
    {
        new PilotWindowEntry(
            "whole-ui-3b0c4e4527e63870ed957e69369adb0c",
            "系统设置",
            "res://client/scenes/ui/official_compiled/whole-ui-3b0c4e4527e63870ed957e69369adb0c.tscn"),
        new PilotWindowEntry(
            "whole-ui-63cad9d99bf0b5843801f56eeee4537a",
            "珍宝阁高级搜索",
            "res://client/scenes/ui/official_compiled/whole-ui-63cad9d99bf0b5843801f56eeee4537a.tscn"),
    };

    /// <summary>
    /// Primary table for Open: an id must appear here or in PilotEntries with a non-empty
    /// ScenePath, or Open rejects it.
    /// </summary>
    private static readonly PilotWindowEntry[] AllRegisteredEntries = new[]
    {
        new PilotWindowEntry(
            "whole-ui-3b0c4e4527e63870ed957e69369adb0c",
            "系统设置",
            "res://client/scenes/ui/official_compiled/whole-ui-3b0c4e4527e63870ed957e69369adb0c.tscn"),
        new PilotWindowEntry(
            "whole-ui-be3b45a85f60acda298e44949ea1e2d8",
            "HUD·技能快捷栏",
            "res://client/scenes/ui/official_compiled/whole-ui-be3b45a85f60acda298e44949ea1e2d8.tscn"),
        new PilotWindowEntry(
            "whole-ui-298bd9f08ae710a74b012d80a7775c04",
            "HUD·聊天输入",
            "res://client/scenes/ui/official_compiled/whole-ui-298bd9f08ae710a74b012d80a7775c04.tscn"),
        new PilotWindowEntry(
            "whole-ui-19dbb81ae1fca73c5b0b69691989586e",
            "HUD·任务追踪",
            "res://client/scenes/ui/official_compiled/whole-ui-19dbb81ae1fca73c5b0b69691989586e.tscn"),

        new PilotWindowEntry(
            "whole-ui-c230b4fb896a694609bf5b74d8861141",
            "人物状态",
            "res://client/scenes/ui/official_compiled/whole-ui-c230b4fb896a694609bf5b74d8861141.tscn"),

        new PilotWindowEntry(
            "whole-ui-d0c6335e4e28ae2e757ef814df75b856",
            "炼药",
            "res://client/scenes/ui/official_compiled/whole-ui-d0c6335e4e28ae2e757ef814df75b856.tscn"),
        new PilotWindowEntry(
            "whole-ui-0bc4a5e66e9be5ce938e2c564e9b4cf2",
            "法宝与法宝方案",
            "res://client/scenes/ui/official_compiled/whole-ui-0bc4a5e66e9be5ce938e2c564e9b4cf2.tscn"),
        new PilotWindowEntry(
            "whole-ui-3cd9c9ccbad7f9f825e3e3ad6d3792af",
            "召唤兽属性",
            "res://client/scenes/ui/official_compiled/whole-ui-3cd9c9ccbad7f9f825e3e3ad6d3792af.tscn"),
        new PilotWindowEntry(
            "whole-ui-6b663b12d78e54859611c50280117ccf",
            "召唤兽资质·技能／内丹",
            "res://client/scenes/ui/official_compiled/whole-ui-6b663b12d78e54859611c50280117ccf.tscn"),
        new PilotWindowEntry(
            "whole-ui-59e00ba980e96e88b6fffd9d99f8d597",
            "宠物操作（洗炼等五页）",
            "res://client/scenes/ui/official_compiled/whole-ui-59e00ba980e96e88b6fffd9d99f8d597.tscn"),
        new PilotWindowEntry(
            "whole-ui-8297782d226e5da387d3d24a537ba648",
            "制造",
            "res://client/scenes/ui/official_compiled/whole-ui-8297782d226e5da387d3d24a537ba648.tscn"),
        new PilotWindowEntry(
            "whole-ui-c532a5eccc50e0bb388de3eb79ad044c",
            "队伍列表",
            "res://client/scenes/ui/official_compiled/whole-ui-c532a5eccc50e0bb388de3eb79ad044c.tscn"),
        new PilotWindowEntry(
            "whole-ui-102e97bf2be19a68a6c7bafbb3d46020",
            "队伍列表·阵形选择",
            "res://client/scenes/ui/official_compiled/whole-ui-102e97bf2be19a68a6c7bafbb3d46020.tscn"),
        new PilotWindowEntry(
            "whole-ui-75733ae4765259e75736b49fd6c70be8",
            "好友列表",
            "res://client/scenes/ui/official_compiled/whole-ui-75733ae4765259e75736b49fd6c70be8.tscn"),
        new PilotWindowEntry(
            "whole-ui-46c640679a2802eabcd41b62f289cac0",
            "好友聊天",
            "res://client/scenes/ui/official_compiled/whole-ui-46c640679a2802eabcd41b62f289cac0.tscn"),
        new PilotWindowEntry(
            "whole-ui-9955ff59b89cacab9fa6eb8b2ba4b961",
            "珍宝阁·我要购买",
            "res://client/scenes/ui/official_compiled/whole-ui-9955ff59b89cacab9fa6eb8b2ba4b961.tscn"),
        new PilotWindowEntry(
            "whole-ui-63cad9d99bf0b5843801f56eeee4537a",
            "珍宝阁·高级搜索（三类条件）",
            "res://client/scenes/ui/official_compiled/whole-ui-63cad9d99bf0b5843801f56eeee4537a.tscn"),
    };

    /// <summary>
    /// Built once during type initialization from the two tables above, which must already be set,
    /// so this field has to stay below them.
    /// </summary>
    private static readonly Dictionary<string, PilotWindowEntry> EntriesById = BuildRegistry();

    private static Dictionary<string, PilotWindowEntry> BuildRegistry()
    {
        // Presized to the registered count, with ordinal keys, so ids match case-sensitively.
        var ordered = new Dictionary<string, PilotWindowEntry>(
            AllRegisteredEntries.Length,
            StringComparer.Ordinal);

        // 已注册页面优先；预览项若重复则不覆盖官方页面入口。
        foreach (var entry in AllRegisteredEntries)
            ordered[entry.SourceId] = entry;

        // TryAdd leaves an existing key untouched: the second pilot entry shares its id with the
        // last registered entry but has a different label, and the registered label is the one
        // Open logs.
        foreach (var entry in PilotEntries)
            ordered.TryAdd(entry.SourceId, entry);

        return ordered;
    }

    /// <summary>
    /// A null id is looked up as the empty string, so the set lookup does not throw and the id is
    /// reported as not active.
    /// </summary>
    public static bool IsPreviewActive(string sourceId)
        => ActivePreviewIds.Contains(sourceId ?? string.Empty);

    /// <summary>
    /// Only the ids of preview entries are collected; duplicates collapse, and preview labels and
    /// paths are not read by this class.
    /// </summary>
    private static HashSet<string> BuildActivePreviewSet()
    {
        var ids = new HashSet<string>(AllPreviewEntries.Length, StringComparer.Ordinal);

        foreach (var preview in AllPreviewEntries)
            ids.Add(preview.SourceId);

        return ids;
    }

    /// <summary>
    /// 预览窗口集合；IsPreviewActive 依据这里的 SourceId 判断。
    /// </summary>
    public static readonly PilotWindowEntry[] AllPreviewEntries = new[]
    {
        new PilotWindowEntry(
            "whole-ui-d0c6335e4e28ae2e757ef814df75b856",
            "炼药",
            "res://client/scenes/ui/official_compiled/whole-ui-d0c6335e4e28ae2e757ef814df75b856.tscn"),
        new PilotWindowEntry(
            "whole-ui-0bc4a5e66e9be5ce938e2c564e9b4cf2",
            "法宝与法宝方案",
            "res://client/scenes/ui/official_compiled/whole-ui-0bc4a5e66e9be5ce938e2c564e9b4cf2.tscn"),
        new PilotWindowEntry(
            "whole-ui-63cad9d99bf0b5843801f56eeee4537a",
            "珍宝阁·高级搜索（三类条件）",
            "res://client/scenes/ui/official_compiled/whole-ui-63cad9d99bf0b5843801f56eeee4537a.tscn"),
    };

    /// <summary>
    /// Must stay below AllPreviewEntries; initialized earlier, it would read a null array and type
    /// initialization would fail.
    /// </summary>
    private static readonly HashSet<string> ActivePreviewIds = BuildActivePreviewSet();

    /// <summary>
    /// Entries are not removed when a dialog is freed elsewhere; readers check IsInstanceValid, and
    /// Open overwrites a stale entry on the next first open.
    /// </summary>
    private static readonly Dictionary<string, OfficialDialog> CachedWindows =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Each first open overwrites LastFirstOpenMs, LastLoadInstMs, LastReadyMs and LastNodeCount; a
    /// reopen updates only LastReopenMs.
    /// </summary>
    public static double LastFirstOpenMs { get; private set; }
    public static double LastLoadInstMs { get; private set; }
    public static double LastReadyMs { get; private set; }
    public static double LastReopenMs { get; private set; }
    public static int LastNodeCount { get; private set; }

    /// <summary>
    /// Returns the same dialog for repeated calls with one id while it stays valid. The dialog is
    /// mounted on the owner's parent, beside the owner; an owner without a parent becomes the host
    /// itself, and a null owner throws.
    /// </summary>
    public static OfficialDialog Open(Control owner, string sourceId)
    {
        var host = owner?.GetParent() ?? owner;
        if (host == null)
            throw new System.InvalidOperationException(
                "OfficialCompiledWindowHost.Open requires a valid mount parent.");

        // A null id is looked up as empty, fails, and raises ArgumentException here, before the
        // cache lookup below could see a null key.
        if (!EntriesById.TryGetValue(sourceId ?? string.Empty, out var entry) ||
            string.IsNullOrEmpty(entry.ScenePath))
        {
            throw new System.ArgumentException(
                "Unregistered compiled official window: " + sourceId,
                nameof(sourceId));
        }

        // Reuse path: nothing is loaded and the asset profile counters are not reset.
        if (CachedWindows.TryGetValue(sourceId, out var cached) &&
            GodotObject.IsInstanceValid(cached))
        {
            var reopenSw = Stopwatch.GetTimestamp();

            // Reparenting without keeping the global transform keeps the dialog's local position
            // relative to the new host.
            if (cached.GetParent() != host)
                cached.Reparent(host, false);

            cached.ZIndex = 0;
            var stageSize = ResolveStageSize(host, owner ?? cached);
            // With recenterFixed false, stretched dialogs are resized to the current stage while
            // fixed-size ones keep their position.
            FitDialogToStage(cached, stageSize, recenterFixed: false);
            cached.ReopenWindow();
            // Runs after ReopenWindow so the dialog ends up last among its siblings and draws
            // above them.
            cached.MoveToFront();

            // Ticks times 1000 over Frequency give milliseconds; 25,000 ticks at 10,000,000 ticks
            // per second is 2.5 ms.
            var reopenMs = (Stopwatch.GetTimestamp() - reopenSw) * 1000.0 / Stopwatch.Frequency;
            LastReopenMs = reopenMs;
            GameLog.I(
                $"[OfficialCompiledUI] mode=reopen id={sourceId} label={entry.Label} " +
                $"reopen_ms={reopenMs:F3} visible={cached.Visible} size={cached.Size}");
            return cached;
        }

        // Resets the asset profile counters so the subpage, texture and font figures logged below
        // cover only this load.
        OfficialKitAssets.ResetProfile();

        var totalSw = Stopwatch.GetTimestamp();
        var loadSw = Stopwatch.GetTimestamp();
        // CacheMode.Reuse returns an already loaded PackedScene if one is cached, while
        // Instantiate below still builds a new node tree.
        var packed = ResourceLoader.Load<PackedScene>(
            entry.ScenePath,
            null,
            ResourceLoader.CacheMode.Reuse);
        if (packed == null)
            throw new System.InvalidOperationException(
                "Compiled scene missing: " + entry.ScenePath);

        // The generic Instantiate casts the scene root, so the scene's root node must be an
        // OfficialDialog.
        var dialog = packed.Instantiate<OfficialDialog>();
        var loadInstMs = (Stopwatch.GetTimestamp() - loadSw) * 1000.0 / Stopwatch.Frequency;

        // Dashes become underscores, so an id a-b yields the node name Compiled_a_b.
        dialog.Name = new StringName("Compiled_" + sourceId.Replace('-', '_'));
        dialog.ZIndex = 0;
        var fitSize = ResolveStageSize(host, owner);
        // Fitted before entering the tree, so IsNodeReady is false and RefreshShell is not called
        // on this pass.
        FitDialogToStage(dialog, fitSize, recenterFixed: true);

        var readySw = Stopwatch.GetTimestamp();
        // readyMs times this call alone, since adding the node to a host that is in the tree is
        // where its ready callbacks run.
        host.AddChild(dialog, false, Node.InternalMode.Disabled);
        var readyMs = (Stopwatch.GetTimestamp() - readySw) * 1000.0 / Stopwatch.Frequency;

        // 首开阶段在尺寸无效时兜底重算。
        if (fitSize.X <= 0f || fitSize.Y <= 0f)
        {
            // The dialog is in the tree now, so its own viewport rectangle can serve as the
            // fallback size source.
            fitSize = ResolveStageSize(host, dialog);
            FitDialogToStage(dialog, fitSize, recenterFixed: true);
        }

        var firstOpenMs = (Stopwatch.GetTimestamp() - totalSw) * 1000.0 / Stopwatch.Frequency;
        var nodeCount = CountSubtreeNodes(dialog);
        LastFirstOpenMs = firstOpenMs;
        LastLoadInstMs = loadInstMs;
        LastReadyMs = readyMs;
        LastNodeCount = nodeCount;
        // Cached only after a successful add; if anything above throws, no entry is stored and the
        // next call repeats the full load.
        CachedWindows[sourceId] = dialog;
        GameLog.I(
            $"[OfficialCompiledUI] mode=first_open id={sourceId} label={entry.Label} " +
            $"first_open_ms={firstOpenMs:F2} load_inst_ms={loadInstMs:F2} ready_ms={readyMs:F2} " +
            $"subpage_ms={OfficialKitAssets.ProfileSubpageInstMs:F2} " +
            $"asset_lookup_ms={OfficialKitAssets.ProfileAssetLookupMs:F2} " +
            $"tex_decode_ms={OfficialKitAssets.ProfileTextureDecodeMs:F2} " +
            $"tex_decoded={OfficialKitAssets.ProfileTextureDecodeCount} " +
            $"tex_cache_hits={OfficialKitAssets.ProfileTextureCacheHits} " +
            $"font_ms={OfficialKitAssets.ProfileFontLoadMs:F2} " +
            $"nodes={nodeCount} size={dialog.Size} missing_assets={OfficialKitAssets.MissingAssets.Count}");

        return dialog;
    }

    /// <summary>
    /// Uses the mount parent's size when it is a Control larger than 1 in both axes. Otherwise
    /// takes the fallback control's viewport, clamped to the UIManager game size when that is set:
    /// a 1920x1080 viewport with a 1280x720 game size gives 1280x720, and a viewport of 1 or less
    /// in either axis gives the game size itself. Without UIManager it returns the viewport, which
    /// is zero when there is no fallback control.
    /// </summary>
    private static Vector2 ResolveStageSize(Node mountParent, Control fallbackControl)
    {
        if (mountParent is Control mount && mount.Size.X > 1f && mount.Size.Y > 1f)
            return mount.Size;

        var viewport = fallbackControl?.GetViewportRect().Size ?? Vector2.Zero;
        if (UIManager.Instance != null &&
            UIManager.GAME_W > 0 &&
            UIManager.GAME_H > 0)
        {
            if (viewport.X <= 1f || viewport.Y <= 1f)
                return new Vector2(UIManager.GAME_W, UIManager.GAME_H);

            return new Vector2(
                Mathf.Min(UIManager.GAME_W, viewport.X),
                Mathf.Min(UIManager.GAME_H, viewport.Y));
        }

        return viewport;
    }

    /// <summary>
    /// Does nothing on a zero or negative stage. A stretched axis takes the stage size plus
    /// StageSizeDelta, at least 1, starting at 0; a fixed axis keeps its size and is centered and
    /// floored. Stage 1024x768 with width stretched by delta -24 and a fixed height of 300 gives
    /// size 1000x300 at (0, 234). Only the vertical offset is clamped at 0, so a fixed 1000-wide
    /// dialog on an 800-wide stage sits at x = -100.
    /// </summary>
    private static void FitDialogToStage(OfficialDialog dialog, Vector2 stageSize, bool recenterFixed)
    {
        if (stageSize.X <= 0f || stageSize.Y <= 0f)
            return;

        var stretchWidth = dialog.StretchWidthToStage;
        var stretchHeight = dialog.StretchHeightToStage;

        if (stretchWidth || stretchHeight)
        {
            var width = stretchWidth ? Mathf.Max(1f, stageSize.X + dialog.StageSizeDelta.X) : dialog.Size.X;
            var height = stretchHeight ? Mathf.Max(1f, stageSize.Y + dialog.StageSizeDelta.Y) : dialog.Size.Y;
            dialog.Size = new Vector2(width, height);
            dialog.Position = new Vector2(
                stretchWidth ? 0f : Mathf.Floor((stageSize.X - width) * 0.5f),
                stretchHeight ? 0f : Mathf.Floor(Mathf.Max(0f, (stageSize.Y - height) * 0.5f)));

            // Skipped on the first-open fit because the dialog is not yet in the tree.
            if (dialog.IsNodeReady())
                dialog.RefreshShell();
        }
        else if (recenterFixed)
        {
            // Reached only when neither axis stretches; on the reopen path recenterFixed is false,
            // so the position is left alone.
            dialog.Position = new Vector2(
                Mathf.Floor((stageSize.X - dialog.Size.X) * 0.5f),
                Mathf.Floor(Mathf.Max(0f, (stageSize.Y - dialog.Size.Y) * 0.5f)));
        }
    }

    /// <summary>
    /// False both for unknown ids and for cached dialogs that have since been freed.
    /// </summary>
    public static bool TryGetCached(string sourceId, out OfficialDialog dialog)
        => CachedWindows.TryGetValue(sourceId, out dialog) && GodotObject.IsInstanceValid(dialog);

    /// <summary>
    /// QueueFree defers deletion to the end of the frame, so the dialogs still exist briefly after
    /// the cache is emptied; the next Open for any id takes the first-open path.
    /// </summary>
    public static void ClearCacheForBenchmark()
    {
        foreach (var kv in CachedWindows)
        {
            if (GodotObject.IsInstanceValid(kv.Value))
                kv.Value.QueueFree();
        }

        CachedWindows.Clear();
    }

    /// <summary>
    /// Counts the root plus all descendants by recursion: a root with two children, one of which
    /// has three children, gives 6. GetChildCount uses its default argument, so internal children
    /// are excluded.
    /// </summary>
    private static int CountSubtreeNodes(Node root)
    {
        var total = 1;
        var childCount = root.GetChildCount();

        for (var i = 0; i < childCount; i++)
            total += CountSubtreeNodes(root.GetChild(i));

        return total;
    }
}
