/*
 * Hosts an official panel driven only by source sync: it configures itself as a closeable,
 * draggable core-tier panel, creates the view with its close callback, centres itself, and logs
 * control activations once the sync is ready.
 */
using Godot;

/// <summary>
/// Source-only official UI host.
/// </summary>
public partial class OfficialSourcePanel : BasePanel
{
    public string PanelId { get; init; }
    protected override bool ShowTierBorder => false;
    private OfficialPanelView view;

    public override async void _Ready()
    {
        Tier = ContainerTier.T1_Core;
        IsCloseable = IsDraggable = true;
        base._Ready();
        GetNode<Control>("TierBackground").Hide();
        view = new OfficialPanelView(this, PanelId, OnCloseRequested);
        CenterOnGameArea();
        // The log handler is attached only after the sync is ready, so earlier activations are not
        // logged.
        await view.Ready;
        view.Controls.Activated += path => GameLog.D("[OfficialSourcePanel] source_only panel=" + PanelId + " action=" + path);
        GameLog.I("[OfficialSourcePanel] panel=" + PanelId + " source_only=true gameplay_commands=0");
    }

    public override void _ExitTree()
    {
        // The view is null if the node leaves the tree before _Ready has run.
        view?.Dispose();
        base._ExitTree();
    }
}
