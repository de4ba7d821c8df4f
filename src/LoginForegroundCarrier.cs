/*
 * Keeps a single CanvasLayer under the scene tree root so that adopted UI nodes survive scene
 * changes. GetOrCreate builds the carrier or reuses it, _Ready adds a root Control that follows
 * the viewport size, Adopt reparents nodes into that root, and FadeOutAndFree fades the root and
 * then frees the layer. Instance is cleared on dispose or tree exit, so the next GetOrCreate
 * builds a new carrier.
 */
using Godot;

/// <summary>
/// 登录前景载体：挂在根节点下的 CanvasLayer，随场景换挂续播。
/// 只做容器，不认识登录 UI。
/// </summary>
public partial class LoginForegroundCarrier : CanvasLayer
{
    public static LoginForegroundCarrier Instance { get; private set; }
    /// <summary>
    /// A carrier that has been freed or detached fails this check, so GetOrCreate replaces it
    /// instead of reusing it.
    /// </summary>
    public static bool HasInstance => Instance != null && GodotObject.IsInstanceValid(Instance) && Instance.IsInsideTree();

    private Control _root;
    private bool _fading;

    public static LoginForegroundCarrier GetOrCreate(SceneTree tree)
    {
        if (HasInstance) return Instance;
        // ProcessMode Always keeps the fade tween running while the tree is paused.
        var c = new LoginForegroundCarrier { Name = "LoginForegroundCarrier", Layer = 1000, ProcessMode = ProcessModeEnum.Always };
        tree.Root.AddChild(c);
        Instance = c;
        return c;
    }

    public override void _Ready()
    {
        _root = ClassicPanelTemplate.Node();
        _root.Name = "Root";
        // Ignore lets clicks pass through the empty root to whatever lies below it.
        _root.MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(_root);
        SyncRootSize();
        GetViewport().SizeChanged += SyncRootSize;
        GameLog.D($"[LoginForegroundCarrier] _Ready · 登录前景已可跨场景续播 · root={_root.Size}");
    }

    private void SyncRootSize()
    {
        if (_root == null || !GodotObject.IsInstanceValid(_root)) return;
        _root.Position = Vector2.Zero;
        _root.Size = GetViewport().GetVisibleRect().Size;
    }

    /// <summary>把已有 UI 节点挂进载体（保持原脚本、状态、定时器）。</summary>
    public void Adopt(Node node, bool fullRect)
    {
        if (node == null || !GodotObject.IsInstanceValid(node)) return;
        if (_root == null || !GodotObject.IsInstanceValid(_root)) return;
        // The node is detached first because AddChild fails on a node that already has a parent.
        node.GetParent()?.RemoveChild(node);
        _root.AddChild(node);
        if (fullRect && node is Control c)
        {
            c.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            c.Size = _root.Size;
        }
        GameLog.D($"[LoginForegroundCarrier] 接管 {node.Name} · fullRect={fullRect} · 子节点={node.GetChildCount()}");
    }

    public void FadeOutAndFree(float sec)
    {
        // Repeated calls do nothing, so only one tween and one free are ever scheduled.
        if (_fading) return;
        _fading = true;
        GameLog.D($"[LoginForegroundCarrier] 淡出 {sec}s → 释放");
        var tw = CreateTween();
        tw.TweenProperty(_root, "modulate:a", 0f, sec);
        tw.TweenCallback(Callable.From(Dispose));
    }

    private void Dispose()
    {
        Instance = null;
        QueueFree();
    }

    public override void _ExitTree()
    {
        // The check stops a carrier that is leaving the tree from unregistering a newer one.
        if (Instance == this) Instance = null;
        var vp = GetViewport();
        if (vp != null) vp.SizeChanged -= SyncRootSize;
    }
}
