/*
 * Keeps UI panels keyed by integer window id and tracks which panels exist, which ids are marked
 * open, which has focus, and whether battle mode is hiding them. Panels come from RegisterInstance
 * or are built lazily from a factory by EnsureInstance, which OpenWindow and GetOrCreatePanel
 * call. ToggleWindow and ShowWindow route into the async OpenWindow, CloseWindow or FocusWindow. A
 * per-id request counter lets an OpenWindow that resumes after awaiting ContentReady notice a
 * later open or close and stop. SetBattleMode hides panels on entry, and on exit closes windows
 * opened during battle and re-shows the rest of visibleWindows.
 */
using DORSAREN.UI.OfficialKit;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

/// <summary>
/// 窗口管理器。
///
/// 只维护窗口注册表、实例缓存与显隐状态。
/// </summary>
public partial class WindowManager : Node, IWindowManager
{
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still points at this node, so an older
    /// manager leaving the tree cannot null out a newer one.
    /// </summary>
    public static WindowManager Instance { get; private set; }

    /// <summary>
    /// CloseAllWindows closes this id through ToggleWindow instead of CloseWindow.
    /// </summary>
    private const int SPECIAL_CLOSE_ALL_TOGGLE_ID = 4;

    private readonly Dictionary<int, WindowEntry> registry = new();
    /// <summary>
    /// Holds at most one panel per id. Every show, close and focus path looks the panel up here, so
    /// an id with no entry is silently ignored by CloseWindow and only changes focusedWindowId in
    /// FocusWindow.
    /// </summary>
    private readonly Dictionary<int, BasePanel> instances = new();
    // 懒加载工厂:windowId → 构造器 lambda(例如 `() => GD.Load<PackedScene>(path).Instantiate<XxxPanel>()`)
    //
    // 调用路径:
    //   RegisterFactory(windowId, factory)  — 注册但不建节点(还没有 BasePanel 实例)
    //   RegisterInstance(windowId, panel)   — 既有 API,开放给手动实例化场景
    //   EnsureInstance(windowId)            — 内部统一入口: instances 命中复用,没命中且有 factory 时 lazy 建,否则返还 null
    private readonly Dictionary<int, Func<BasePanel>> factories = new();
    /// <summary>
    /// Ids in the order they were opened, not in focus order. An id can stay listed while its panel
    /// is hidden by battle mode, so membership means open, not Visible.
    /// </summary>
    private readonly List<int> visibleWindows = new();
    /// <summary>
    /// Counter per id, bumped by every open and every close. OpenWindow compares it after its await
    /// to detect that a newer request superseded it.
    /// </summary>
    private readonly Dictionary<int, int> openRequests = new();
    private int? focusedWindowId;
    private bool battleMode;

    // 战斗模式白名单:
    // - BATTLE_HUD_WHITELIST:战斗中不隐藏的常驻 HUD(3: battleUI 战斗主界面)。
    // - BATTLE_OPENABLE_WHITELIST:战斗中仍允许打开的窗口。
    private static readonly HashSet<int> BATTLE_HUD_WHITELIST = new() { 3 };
    /// <summary>
    /// Windows in this set keep rendering when opened in battle. Ids outside this set and outside
    /// the HUD set get skipRender in OpenWindow.
    /// </summary>
    private static readonly HashSet<int> BATTLE_OPENABLE_WHITELIST = new() { 5, 16, 18, 22, 13, 57, 67, 77 };
    /// <summary>不自动居中到游戏区的窗口。</summary>
    private static readonly HashSet<int> NON_CENTERED_WINDOW_IDS = new() { 3, 5, 12, 16, 36, 27, 37, 25, 54 };
    /// <summary>战斗中开的窗里:退战斗时保留(可见、输入草稿不丢)的窗口。
    /// 67 秘境界面属跨战斗界面,退战斗不应关掉。
    /// </summary>
    private static readonly HashSet<int> BATTLE_EXIT_KEEP_OPEN_IDS = new() { 67 };
    // 战斗中新开的面板(不含退战斗保留的窗口),退战斗时自动关闭。
    private readonly System.Collections.Generic.HashSet<int> openedDuringBattle = new();

    public override void _Ready()
    {
        Instance = this;
    }

    public override void _ExitTree()
    {
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }

    /// <summary>判断窗口是否需要自动居中到游戏区。</summary>
    public static bool ShouldAutoCenterWindow(int windowId, BasePanel panel)
    {
        // Example: a panel with AutoCenterOnGameArea true and id 5 gives false because 5 is in
        // NON_CENTERED_WINDOW_IDS. A null panel also gives false through the null-conditional.
        return panel?.AutoCenterOnGameArea == true && !NON_CENTERED_WINDOW_IDS.Contains(windowId);
    }

    /// <summary>
    /// 注册一个窗口条目（在 Autoload._Ready 中调用）。
    /// </summary>
    public void RegisterWindow(WindowEntry entry)
    {
        // A later entry with the same WindowId replaces the earlier one.
        registry[entry.WindowId] = entry;
    }

    /// <summary>
    /// 只在角色链收口时释放全局可见性。
    /// 不清 instances/visibleWindows 会让重登后残留旧面板与旧窗口。
    /// 这里只收全局 WindowManager 残留。
    /// </summary>
    public void ResetForTeardown()
    {
        // registry is not cleared, so entries from RegisterWindow survive teardown while panels,
        // factories and open state do not.
        instances.Clear();
        // factories 也清:重登时 Register* 会重新登记,旧 server 的 lambda 残留会指向旧 server 的资源
        factories.Clear();
        visibleWindows.Clear();
        openRequests.Clear();
        focusedWindowId = null;
        battleMode = false;
        GameLog.D("[WindowManager] ResetForTeardown · 清 instances/factories/visibleWindows(防重登死面板残留)");
    }

    /// <summary>
    /// 注册一个已存在于 SceneTree 中的面板实例（面板自己 _Ready 时调用）。
    /// </summary>
    public void RegisterInstance(int windowId, BasePanel panel)
    {
        // Overwrites any panel already stored for this id, and stamps the id onto the panel.
        instances[windowId] = panel;
        panel.WindowId = windowId;
    }

    /// <summary>
    /// 注册窗口工厂(不立即创建节点)。实际 `Instance` 由首次 OpenWindow / ShowWindow / GetOrCreatePanel 触发。
    ///
    /// 典型注册模式:
    /// <code>
    /// WindowManager.Instance.RegisterFactory(77, () => GD.Load<PackedScene>("res://client/ui/scenes/BillboardPanel.tscn").Instantiate<BillboardPanel>());
    /// </code>
    ///
    /// 同一 windowId 重复注册时后注册的工厂覆盖先前的。
    /// </summary>
    public void RegisterFactory(int windowId, Func<BasePanel> factory)
    {
        factories[windowId] = factory;
    }

    /// <summary>
    /// 内部统一入口:instances 命中即返还复用,未命中且有 factory 才 lazy 建+注册,否则返 null。
    ///
    /// 注意:OpenWindow 已被改为 async,可能在 await 期间被外部 CloseWindow(如关闭全部)清了 Visible —
    /// OpenWindow 内会重新校验 Visible 决定是否继续。
    /// </summary>
    private BasePanel EnsureInstance(int windowId)
    {
        if (instances.TryGetValue(windowId, out var existing))
        {
            return existing;
        }
        if (!factories.TryGetValue(windowId, out var factory))
        {
            return null;
        }
        // If the factory returns null, nothing is registered and null is returned. The factory
        // then runs again on the next request.
        var created = factory();
        if (created != null)
        {
            RegisterInstance(windowId, created);
            if (!HasOfficialDialogShell(created))
            {
                FontRegistry.Instance?.ApplyFontToTree(created);
            }

            // The size check skips panels that have no real size yet. OpenWindow centers again
            // after content is ready and once more deferred.
            if (ShouldAutoCenterWindow(windowId, created) && created.Size.X > 1f && created.Size.Y > 1f)
            {
                created.CenterOnGameArea();
            }

            GameLog.D($"[WindowManager·懒加载] 首次创建面板 id={windowId} type={created.GetType().Name}(登录未冷建·首开才建)");
        }
        return created;
    }

    /// <summary>含官方 Dialog shell 的面板使用官方字体,不套用全局字体。</summary>
    private static bool HasOfficialDialogShell(BasePanel panel)
    {
        // Only direct children are checked, and internal children are excluded, so a dialog nested
        // deeper does not count.
        foreach (var child in panel.GetChildren(includeInternal: false))
        {
            if (child is OfficialDialog)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 获取一个已注册的窗口实例（泛型快捷方法）,未创建时返回 null,不触发懒加载。
    /// </summary>
    public T GetPanel<T>(int windowId) where T : BasePanel
    {
        if (!instances.TryGetValue(windowId, out var panel))
        {
            return null;
        }
        // A panel of another type yields null even though an instance exists.
        return panel as T;
    }

    /// <summary>按窗口 ID 获取面板,未创建时触发懒加载;没有 factory 时返回 null。</summary>
    public T GetOrCreatePanel<T>(int windowId) where T : BasePanel
        => EnsureInstance(windowId) as T;

    /// <summary>全部已实例化窗口,只遍历已创建实例不触发懒加载。返回 IEnumerable 防调用方修改。</summary>
    public System.Collections.Generic.IEnumerable<BasePanel> AllInstances => instances.Values;

    /// <summary>
    /// 切换窗口显示/隐藏状态。
    ///
    /// 典型用法（工具栏按钮回调）:
    /// <code>
    /// WindowManager.Instance.ToggleWindow(5);  // 背包
    /// </code>
    /// </summary>
    public void ToggleWindow(int windowId)
    {
        // A listed window that battle mode has hidden is reopened rather than closed, so the
        // toggle makes it show instead of removing it.
        if (IsWindowVisible(windowId) && !IsHiddenByBattle(windowId))
        {
            CloseWindow(windowId);
        }
        else
        {
            OpenWindow(windowId);
        }
    }

    /// <summary>
    /// 显示窗口;已可见时只提升焦点。
    /// </summary>
    public void ShowWindow(int windowId)
    {
        if (IsWindowVisible(windowId) && !IsHiddenByBattle(windowId))
        {
            FocusWindow(windowId);
            return;
        }
        OpenWindow(windowId);
    }

    /// <summary>战斗中可打开的窗口仍在 visibleWindows 中、但因进战斗被隐藏。</summary>
    private bool IsHiddenByBattle(int windowId)
    {
        // Only battle-openable windows count here. Other listed windows hidden by battle are
        // treated as visible, so ToggleWindow closes them.
        return battleMode
            && BATTLE_OPENABLE_WHITELIST.Contains(windowId)
            && instances.TryGetValue(windowId, out var panel)
            && panel != null
            && GodotObject.IsInstanceValid(panel)
            && !panel.Visible;
    }

    /// <summary>
    /// async void, so callers continue before ContentReady completes and cannot observe when
    /// OnOpened has run.
    /// </summary>
    private async void OpenWindow(int windowId)
    {
        // The return value is ignored. With no instance and no factory, the lookup below fails and
        // nothing happens, not even an event.
        EnsureInstance(windowId);
        if (instances.TryGetValue(windowId, out var panel))
        {
            // 战斗开窗白名单分桶（退战斗保留 / 退战斗自动关）:
            // - BATTLE_EXIT_KEEP_OPEN_IDS（67 秘境界面）:开了就留着,退战斗跨场保留。
            // - 其余 BATTLE_OPENABLE_WHITELIST 内（5/16/18/22/13/57/77 等非 keep），退战斗统一自动关。
            // - 白名单外窗口沿常规 battleMode 隐藏。
            var skipRender = battleMode
                && !BATTLE_HUD_WHITELIST.Contains(windowId)
                && !BATTLE_OPENABLE_WHITELIST.Contains(windowId);
            // Example in battle: id 5 renders, and if it was not already listed it lands in
            // openedDuringBattle. Id 67 never does. Id 12 gets skipRender, so its panel stays
            // hidden, but the id is still listed and is shown again when battle ends.
            if (battleMode && BATTLE_OPENABLE_WHITELIST.Contains(windowId))
            {
                // A window open before battle and only hidden by it stays in visibleWindows and is
                // restored on leaving battle, not closed.
                if (!BATTLE_EXIT_KEEP_OPEN_IDS.Contains(windowId) && !visibleWindows.Contains(windowId))
                {
                    openedDuringBattle.Add(windowId);
                    GameLog.D($"[WindowManager·战斗开窗] id={windowId} 战斗白名单允许渲染 · 退战斗自动关");
                }
                else
                {
                    GameLog.D($"[WindowManager·战斗开窗] id={windowId} 战斗白名单允许渲染 · 退战斗保留");
                }
            }
            // Example: open makes the count 1. A close during the await makes it 2. The resumed
            // open sees 2 ≠ 1 and returns.
            var request = openRequests.GetValueOrDefault(windowId) + 1;
            openRequests[windowId] = request;
            panel.Visible = !skipRender;
            if (!skipRender)
            {
                SfxManager.Instance?.Play(panel.OpenSfx);
            }
            if (!visibleWindows.Contains(windowId))
            {
                visibleWindows.Add(windowId);
            }
            // Focus and z-order change before the await, so the panel is raised even if content
            // readiness never completes.
            FocusWindow(windowId);
            try
            {
                // A cancelled wait ends the open silently, without OnOpened and without the
                // WindowOpened event.
                await panel.ContentReady;
            }
            catch (TaskCanceledException)
            {
                return;
            }
            // Also stops if the panel was freed, or if it should render but something hid it
            // meanwhile. skipRender panels are expected to be hidden, so for them that case does
            // not stop the open.
            if (openRequests.GetValueOrDefault(windowId) != request || !GodotObject.IsInstanceValid(panel) || (!panel.Visible && !skipRender))
            {
                return;
            }
            // Runs for skipRender panels too, so a window opened while battle hides it is already
            // initialised when shown later.
            panel.OnOpened();
            if (!skipRender)
            {
                // Refitting comes before centering so the size check and the centering use the
                // refitted size.
                panel.RefitClassicShellSizeOnly();
                if (ShouldAutoCenterWindow(windowId, panel))
                {
                    if (panel.Size.X > 1f && panel.Size.Y > 1f)
                    {
                        panel.CenterOnGameArea();
                    }

                    // Centering is repeated at idle time, when sizes may have settled. The closure
                    // rechecks validity, visibility and size because the panel may have been
                    // closed or freed by then.
                    Callable.From(() =>
                    {
                        if (GodotObject.IsInstanceValid(panel) &&
                            panel.Visible &&
                            ShouldAutoCenterWindow(windowId, panel) &&
                            panel.Size.X > 1f &&
                            panel.Size.Y > 1f)
                        {
                            panel.CenterOnGameArea();
                        }
                    }).CallDeferred();
                }
            }
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.WindowOpened, windowId);
        }
    }

    /// <summary>
    /// 关闭窗口（隐藏、调用 OnClosed、焦点转到上一个可见窗口）。
    /// </summary>
    public void CloseWindow(int windowId)
    {
        if (instances.TryGetValue(windowId, out var panel))
        {
            // Bumping the counter makes any OpenWindow still awaiting ContentReady for this id
            // abandon its OnOpened call.
            openRequests[windowId] = openRequests.GetValueOrDefault(windowId) + 1;
            panel.Visible = false;
            panel.DiscardTransientState();
            panel.ResetClassicShellSizeCache();
            panel.OnClosed();
            visibleWindows.Remove(windowId);

            if (focusedWindowId == windowId)
            {
                // Focus falls back to the last id in open order, which is not necessarily the
                // window focused before, because FocusWindow never reorders visibleWindows.
                focusedWindowId = visibleWindows.Count > 0
                    ? visibleWindows[^1]
                    : null;
            }

            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.WindowClosed, windowId);
        }
    }

    /// <summary>
    /// 提升窗口到最上层。
    /// </summary>
    public void FocusWindow(int windowId)
    {
        // Recorded even when no instance exists for the id.
        focusedWindowId = windowId;

        if (instances.TryGetValue(windowId, out var panel))
        {
            var parent = panel.GetParent();
            if (parent != null && GodotObject.IsInstanceValid(parent))
            {
                // Moving the panel to the last child index makes Godot draw it after its siblings,
                // so it appears on top. Confirm modals sharing the parent are then raised again.
                parent.MoveChild(panel, parent.GetChildCount() - 1);
                KeepActiveModalsAbove(parent);
            }
            panel.OnFocused();
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.WindowFocused, windowId);
        }
    }

    /// <summary>
    /// 窗口面板与确认弹框同属一个父节点;后打开的窗口会被排到弹框上面。
    /// 这里把可见的确认弹框重新移到最上层,保证弹框始终压在窗口之上。
    /// </summary>
    private static void KeepActiveModalsAbove(Node parent)
    {
        // The static flags allow a quick exit without scanning the parent's children.
        if (!DORSAREN.UI.OfficialKit.OfficialConfirmModal.AnyActiveModal &&
            !DORSAREN.UI.OfficialKit.OfficialBuyingConfirmModal.AnyActiveModal)
        {
            return;
        }

        // Modals are collected first and moved afterwards, because MoveChild during the index loop
        // would shift the indices being walked. Their relative order is kept.
        List<Node> modalNodes = null;
        var count = parent.GetChildCount();
        for (var i = 0; i < count; i++)
        {
            var child = parent.GetChild(i);
            if (child is not Control childControl) continue;
            if (!childControl.Visible) continue;
            if (child is OfficialConfirmModal or OfficialBuyingConfirmModal)
            {
                modalNodes ??= new List<Node>(2);
                modalNodes.Add(child);
            }
        }

        if (modalNodes is null)
        {
            return;
        }

        foreach (var modalNode in modalNodes)
        {
            if (GodotObject.IsInstanceValid(modalNode))
            {
                parent.MoveChild(modalNode, parent.GetChildCount() - 1);
            }
        }
    }

    /// <summary>
    /// 关闭所有已打开窗口（大菜单用）。
    /// </summary>
    public void CloseAllWindows()
    {
        // 4 是大菜单开关本身,走 ToggleWindow 关闭;其余窗口直接 CloseWindow
        var toClose = new System.Collections.Generic.List<int>(visibleWindows);
        // The loop walks a copy because CloseWindow removes ids from visibleWindows while
        // iterating.
        foreach (var id in toClose)
        {
            if (id == SPECIAL_CLOSE_ALL_TOGGLE_ID)
            {
                ToggleWindow(id);
            }
            else
            {
                CloseWindow(id);
            }
        }
        // Clearing afterwards leaves the list empty and focus unset whatever the toggle path did.
        visibleWindows.Clear();
        focusedWindowId = null;
    }

    /// <summary>
    /// 设置战斗模式。
    /// entering=true(进战斗)：清空 openedDuringBattle,非 HUD 白名单的已实例化窗口全部隐藏。
    /// entering=false(退战斗)：
    ///   1) 先关掉"战斗中开的"非 keep 窗口(CloseWindow 走正常关闭路径,从 visibleWindows 移除);
    ///   2) 再把仍在 visibleWindows 中的非 HUD 窗口重新设为可见。
    /// </summary>
    public void SetBattleMode(bool entering)
    {
        // Repeated calls with the same value do nothing, so exit logic cannot run twice.
        if (battleMode == entering)
        {
            return;
        }
        battleMode = entering;

        if (entering)
        {
            openedDuringBattle.Clear();
            // 进战斗:非 HUD 白名单窗口全部隐藏,它们仍留在 visibleWindows 中,
            // 退战斗时据此重新显示。
            foreach (var (id, panel) in instances)
            {
                // Hides every instantiated panel except the HUD, including ones that were not
                // open. visibleWindows is left untouched so the exit path knows what to restore.
                if (!BATTLE_HUD_WHITELIST.Contains(id) && panel != null && GodotObject.IsInstanceValid(panel))
                {
                    panel.Visible = false;
                }
            }
        }
        else
        {
            // 退战斗:先关战斗中开的非 keep 窗口;keep 名单内的(如秘境 67)跳过保留。
            foreach (var id in new System.Collections.Generic.List<int>(openedDuringBattle))
            {
                // The loop runs over a copy because this branch removes ids from
                // openedDuringBattle.
                if (BATTLE_EXIT_KEEP_OPEN_IDS.Contains(id))
                {
                    openedDuringBattle.Remove(id);
                    GameLog.D($"[WindowManager·退战斗] 保留跨战斗面板 id={id}(保持可见与输入草稿)");
                    continue;
                }
                GameLog.D($"[WindowManager·退战斗] 关战斗中开的面板 id={id}");
                // CloseWindow removes the id from visibleWindows, so the restore pass below will
                // not show it again.
                CloseWindow(id);
            }
            openedDuringBattle.Clear();

            // 退战斗:恢复 visibleWindows 中被隐藏的窗口,直接把 Visible 置回 true。
            foreach (var id in visibleWindows)
            {
                // HUD windows were never hidden on entry, so they need no restoring.
                if (BATTLE_HUD_WHITELIST.Contains(id))
                {
                    continue;
                }
                if (!instances.TryGetValue(id, out var panel) || panel == null || !GodotObject.IsInstanceValid(panel))
                {
                    continue;
                }
                // Visibility is restored directly, without OnOpened, focus change or events.
                panel.Visible = true;
            }
        }
    }

    /// <summary>
    /// 获取当前可见的窗口 ID 列表。可见但未创建 BasePanel 的窗口不会进入此列表。
    /// </summary>
    public IReadOnlyList<int> GetVisibleWindows() => visibleWindows.AsReadOnly();

    /// <summary>
    /// 判断是否有非指定白名单窗口可见。
    /// 默认忽略 3（主界面），用于排除不占画面空间的 HUD/常驻窗口。
    /// </summary>
    public bool HasVisibleBusinessWindow(int ignoredWindowId = 3)
    {
        // True for any listed, live, visible panel other than the ignored id.
        foreach (var windowId in visibleWindows)
        {
            if (windowId != ignoredWindowId
                && instances.TryGetValue(windowId, out var panel)
                && panel != null
                && GodotObject.IsInstanceValid(panel)
                && panel.Visible)
            {
                return true;
            }
        }

        // The second pass also catches visible panels whose ids are not in visibleWindows.
        foreach (var (windowId, panel) in instances)
        {
            if (windowId != ignoredWindowId
                && panel != null
                && GodotObject.IsInstanceValid(panel)
                && panel.Visible)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>判断指定窗口是否可见。</summary>
    public bool IsWindowVisible(int windowId) => visibleWindows.Contains(windowId);
}

/// <summary>
/// 窗口注册表中的单个条目。
/// </summary>
public class WindowEntry
{
    /// <summary>
    /// Used as the registry key by RegisterWindow.
    /// </summary>
    public int WindowId { get; init; }
    public string ScenePath { get; init; }
    public ContainerTier Tier { get; init; }
    public WindowPositionMode PositionMode { get; init; }
    public Vector2 DefaultOffset { get; init; }
}
