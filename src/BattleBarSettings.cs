/*
 * Keeps process-wide flags for the MP, rage and SP bars, plus the action bar position. All four
 * are read from ClientConfig once, on the first getter or setter call. The bar setters update the
 * cached flag, persist it, then relayout the health bars of units in the "battle_unit_entity"
 * group. The position setter persists its value and raises ActionBarPositionChanged instead.
 */
using System;
using Godot;
using DORSAREN.Network;

/// <summary>
/// 战斗界面行进度条 / 行动条 显示开关（进程静态，跨 BattleMain 实例有效）。
/// 开关变化后即时刷新在场战斗单位的血条布局；
/// 行动条位置变化通过静态事件通知订阅方，无需退出/重进战斗。
/// 
/// 持久化：首次读取会从 ClientConfig 加载，显式设置会立即写回 ClientConfig。
/// </summary>
public static class BattleBarSettings
{
    /// <summary>
    /// Every setter calls EnsureLoaded before writing. Without that, a later lazy load would
    /// overwrite a value set before the first read.
    /// </summary>
    private static bool _loaded;
    private static bool _showMp;
    private static bool _showRage;
    private static bool _showSp;
    private static BattleActionBarPosition _actionBarPosition;

    /// <summary>行动条位置变化事件。</summary>
    public static event Action<BattleActionBarPosition> ActionBarPositionChanged;

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _showMp = ClientConfig.GetShowMpBar();
        _showRage = ClientConfig.GetShowRageBar();
        _showSp = ClientConfig.GetShowSpBar();
        // The value is trimmed and lowercased, so " Left " maps to Left. A null value or any
        // unrecognized string maps to Top.
        var posStr = ClientConfig.GetActionBarPosition()?.Trim().ToLowerInvariant() ?? "top";
        _actionBarPosition = posStr switch
        {
            "left" => BattleActionBarPosition.Left,
            "bottom" => BattleActionBarPosition.Bottom,
            _ => BattleActionBarPosition.Top,
        };
        // The flag is set only after all four fields are assigned from config.
        _loaded = true;
        GameLog.D($"[BattleBarSettings] 持久加载 · 魔法条={_showMp} 怒气条={_showRage} 行动进度条={_showSp} 行动条位置={_actionBarPosition}");
    }

    public static bool ShowMpBar   { get { EnsureLoaded(); return _showMp; } }
    public static bool ShowRageBar { get { EnsureLoaded(); return _showRage; } }
    public static bool ShowSpBar   { get { EnsureLoaded(); return _showSp; } }
    public static BattleActionBarPosition ActionBarPosition { get { EnsureLoaded(); return _actionBarPosition; } }

    /// <summary>设置魔法条显示并持久化，再刷新当前战斗场景内所有头顶 HP 条。</summary>
    public static void SetShowMpBar(bool v, SceneTree tree)
    {
        EnsureLoaded();
        _showMp = v;
        ClientConfig.SetShowMpBar(v);
        RefreshAll(tree);
    }

    public static void SetShowRageBar(bool v, SceneTree tree)
    {
        EnsureLoaded();
        _showRage = v;
        ClientConfig.SetShowRageBar(v);
        RefreshAll(tree);
    }

    public static void SetShowSpBar(bool v, SceneTree tree)
    {
        EnsureLoaded();
        _showSp = v;
        ClientConfig.SetShowSpBar(v);
        RefreshAll(tree);
    }

    public static void SetActionBarPosition(BattleActionBarPosition pos, SceneTree tree = null)
    {
        EnsureLoaded();
        _actionBarPosition = pos;
        var posStr = pos switch        {
            BattleActionBarPosition.Left => "left",
            BattleActionBarPosition.Bottom => "bottom",
            _ => "top",
        };
        ClientConfig.SetActionBarPosition(posStr);
        GameLog.D($"[BattleBarSettings] 行动条位置 → {pos}");
        // The event fires after the value is persisted, and fires even when the position has not
        // changed. Subscribers therefore receive repeat values.
        ActionBarPositionChanged?.Invoke(pos);
    }

    private static void RefreshAll(SceneTree tree)
    {
        // With a null tree the new value is still cached and persisted, but no bar is relaid out
        // until something else refreshes it.
        if (tree == null) return;
        // 只刷新 battle_unit_entity 组里已挂载的 BattleUnitEntity（重算血条布局）。
        int n = 0;
        foreach (var node in tree.GetNodesInGroup("battle_unit_entity"))
        {
            // Nodes in the group that are not BattleUnitEntity are skipped and left out of the
            // logged count.
            if (node is BattleUnitEntity en) { en.RefreshBloodBarLayout(); n++; }
        }
        GameLog.D($"[BattleBarSettings] 即时刷新 · 在场战斗单位={n}");
    }
}
