/*
 * Connects a panel to ClientStore signals so that store changes redraw it. The subclass lists
 * StoreFields, and each one is mapped to a signal and connected to a callback that runs
 * OnDataChanged and then Refresh. That callback only acts once the panel's content has loaded.
 * Connections are recorded in _binds, so leaving the tree can disconnect exactly those and clear
 * the list. The empty list then lets a later re-entry bind again.
 */
using DORSAREN.Autoload;
using Godot;

/// <summary>
/// 数据驱动面板基类(Eg 派收口):ClientStore 切片变化 → 自动 Refresh。
///
/// 校正全面 + 自动化原则(P0):本基类把「数据变化驱动刷屏」做成框架能力,而非子类自写订阅。
/// 子类只声明依赖(<see cref="DependsOn"/>),基类在 <see cref="_Ready"/> 按声明自动订阅信号,
/// 信号到达时先调 <see cref="OnDataChanged"/> 再调 Refresh() —— 子类不再写 GetSignal(...).Connect。
/// 退出树时基类在 <c>_ExitTree</c> 自动解订全部信号。
/// </summary>
public abstract partial class DataBoundPanel : BasePanel
{
    /// <summary>本面板刷新所依赖的 ClientStore 字段(子类声明)。为空则不订阅任何信号(报 E)。</summary>
    protected abstract StoreField[] DependsOn { get; }

    /// <summary>数据变化后重绘 UI(子类实现)。</summary>
    protected abstract void Refresh();

    public override void _Ready()
    {
        base._Ready();
        // Binding runs after base._Ready so the base panel finishes its setup first. After this,
        // only _EnterTree rebinds, following an exit.
        AutoBindDependencies();
    }

    /// <summary>按 DependsOn 把每个字段订阅到对应信号 → 任一匹配即 Refresh()。</summary>
    private void AutoBindDependencies()
    {
        var deps = DependsOn;
        if (deps == null || deps.Length == 0)
        {
            GameLog.E($"[DataBoundPanel] {GetType().Name} DependsOn 为空 · 不订阅任何切片 · 数据变不会自动刷(必须声明依赖字段)");
            return;
        }

        // Each field gets its own callable, so two fields that share a signal both connect and
        // refresh twice per emission.
        foreach (var f in deps)
            Bind(f, StoreFieldMap.Signal(f));

        // Bind records nothing when ClientStore.Instance is null, which is how the count stays
        // zero here.
        if (_binds.Count == 0)
        {
            GameLog.E($"[DataBoundPanel] {GetType().Name} DependsOn 非空但订阅数=0 · 自动订阅失败(查 ClientStore.Instance 是否就绪)");
            return;
        }
        GameLog.D($"[DataBoundPanel] {GetType().Name} 声明字段[{string.Join(",", deps)}] → 自动订阅 {_binds.Count} 信号");
    }

    // ================================================================
    // Store 订阅管理 · ClientStore 切片信号自动连/解订阅
    // ================================================================
    private readonly System.Collections.Generic.List<(StringName sig, Callable handler)> _binds = new();

    /// <summary>订阅 ClientStore 信号(内部 · 自动跟踪 sig+handler)。</summary>
    private void Bind(StoreField field, StringName signal)
    {
        var store = ClientStore.Instance;
        if (store == null)
        {
            GameLog.E($"[DataBoundPanel] Bind 失败 · ClientStore.Instance 未初始化 · signal={signal}");
            return;
        }
        // The lambda captures the field so the handler knows which slice fired, and the stored
        // callable lets _ExitTree disconnect it.
        var cb = Callable.From(() => OnSliceChanged(field));
        store.Connect(signal, cb);
        _binds.Add((signal, cb));
        GameLog.D($"[DataBoundPanel] {GetType().Name} Bind · signal={signal}");
    }

    /// <summary>切片变化钩子 · 默认空 · 在 Refresh() 之前调用。子类需特殊处理时覆盖。</summary>
    protected virtual void OnDataChanged(StoreField field) { }

    /// <summary>切片信号到达:实例有效且内容已就绪时 → OnDataChanged + Refresh。</summary>
    private void OnSliceChanged(StoreField field)
    {
        // Signals that arrive before ContentReady completes successfully are dropped, not queued.
        // OnOpened's unconditional Refresh draws the initial state.
        if (!GodotObject.IsInstanceValid(this) || !ContentReady.IsCompletedSuccessfully)
            return;

        GameLog.D($"[DataBoundPanel] {GetType().Name} 切片变更({field}) → Refresh");
        OnDataChanged(field);
        Refresh();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        Refresh();
    }

    /// <summary>重新入树(已 Ready 过)时按 DependsOn 重新订阅。</summary>
    public override void _EnterTree()
    {
        base._EnterTree();
        // On the first entry the node is not ready and _Ready binds. After an exit has cleared
        // _binds, _Ready does not run again, so this rebinds. The empty check prevents double
        // connections.
        if (IsNodeReady() && _binds.Count == 0)
            AutoBindDependencies();
    }

    /// <summary>退出树时解订全部已绑定的 Store 信号。</summary>
    public override void _ExitTree()
    {
        base._ExitTree();
        var store = ClientStore.Instance;
        if (store != null)
        {
            foreach (var (sig, cb) in _binds)
            {
                if (store.IsConnected(sig, cb))
                    store.Disconnect(sig, cb);
            }
        }
        // Cleared even when the store is gone, so re-entry starts from zero bindings.
        _binds.Clear();
    }
}
