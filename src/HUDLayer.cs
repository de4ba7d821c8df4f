using Godot;

/// <summary>
/// HUD 层（主游戏常驻 UI 的根节点）
///
/// 作用：
/// - CanvasLayer 作 HUD 根节点，Layer=10，高于 3D 世界
/// - 提供 SetBattleMode() 记录战斗状态，并向 UIEventBus 发 BattleEntered / BattleExited 信号
/// - 提供 SetGlobalVisible()：切换 HUD 子节点的 Visible，并向 UIEventBus 发 GlobalUIHideToggled 信号
/// </summary>
public partial class HUDLayer : CanvasLayer
{
    private bool battleMode;

    /// <summary>进入/退出战斗模式：记录状态并向 UIEventBus 发 BattleEntered / BattleExited。</summary>
    public void SetBattleMode(bool entering)
    {
        // The flag is only stored here; the signal carries the state to listeners.
        battleMode = entering;
        UIEventBus.Instance?.EmitSignal(entering ? UIEventBus.SignalName.BattleEntered : UIEventBus.SignalName.BattleExited);
    }

    /// <summary>切换 HUD 子节点可见性，并向 UIEventBus 发 GlobalUIHideToggled（参数为是否隐藏）。</summary>
    public void SetGlobalVisible(bool visible)
    {
        // Only direct Control children are toggled; deeper nodes follow through their parent.
        foreach (var child in GetChildren())
        {
            if (child is Godot.Control c)
            {
                c.Visible = visible;
            }
        }
        // The signal argument is inverted: true means the HUD is now hidden.
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.GlobalUIHideToggled, !visible);
    }

    public static HUDLayer Instance { get; private set; }

    public override void _Ready()
    {
        Instance = this;
        Layer = 10; // HUD 层，比 3D 世界高一点
    }

    public override void _ExitTree()
    {
        // Clears only if this node is still the registered instance, so a newer HUD that already
        // replaced it is not wiped.
        if (Instance == this)
            Instance = null;
    }
}
