/*
 * Drives the battle command menu: it picks the hero or pet command layout from the current actor,
 * wires each button, and turns clicks into a BattleCmdSelected signal on UIEventBus. Commands that
 * need a target move the panel from WaitingCmd to WaitingTarget and hide it. A later target click,
 * or a right-click cancel, either submits the command or returns to the menu. Skill, item and
 * summon commands open shared sub-panels, which call back into SubmitSummonChoice or
 * EnterWaitTarget. A threshold-based left-drag moves the panel and keeps it inside the game area,
 * and every position or visibility change re-syncs JiuLiActionCountDisplay.
 */
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Godot;
using System.Collections.Generic;
using System.Linq;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class BattleCommandPanel : BasePanel
{
    /// <summary>
    /// Set in _Ready; _ExitTree clears it only when it still points at this panel, so a newer
    /// instance is not wiped out.
    /// </summary>
    public new static BattleCommandPanel Instance { get; internal set; }
    protected override bool ShowTierBackground => false;
    protected override bool ShowTierBorder => false;

    /// <summary>
    /// Idle until BeginCommandPhase sets WaitingCmd. EnterWaitTarget moves to WaitingTarget,
    /// CancelTarget or ReturnToWaitingCmd go back to WaitingCmd, and EndCommandPhase resets to
    /// Idle.
    /// </summary>
    public enum CmdState { Idle, WaitingCmd, WaitingTarget }
    public CmdState State { get; private set; } = CmdState.Idle;

    /// <summary>
    /// Set by EnterWaitTarget and read by OnTargetClicked and CancelTarget; EndCommandPhase nulls
    /// it.
    /// </summary>
    public string PendingCmd { get; private set; }
    public string PendingParam { get; private set; }
    /// <summary>
    /// Assigned just before BattleCmdSelected is emitted, then nulled by EndCommandPhase right
    /// afterwards, so it only holds a value while that signal is being handled.
    /// </summary>
    public BattleUnitEntity PendingTargetEntity { get; private set; }
    // 窗口用左键按住拖动，超过阈值才算拖动。
    private const float DRAG_THRESHOLD_SQ = 25f;
    /// <summary>
    /// Alpha used to dim the flee button when the battle forbids escape; the button stays
    /// clickable.
    /// </summary>
    private const int FORBIDDEN_ALPHA_BYTE = 128;

    /// <summary>
    /// Both cached buttons are reset to null on every rebuild and filled again only if the layout
    /// provides them; the rect getters fall back when they are null.
    /// </summary>
    private Control _magicCmdButton;
    private Control _captureCmdButton;
    /// <summary>
    /// These four fields record the arguments of the last build, so BuildFor can skip rebuilding
    /// when nothing changed.
    /// </summary>
    private bool _builtOnce;
    private bool _builtPet;
    private bool _builtRecallDisabled;
    private bool _builtFleeForbidden;
    /// <summary>
    /// Remembered after each submission for RepeatLastCmd; -1 means no target.
    /// </summary>
    private int _lastTargetIdx = -1;
    private string _lastCmd;
    private string _lastParam;
    /// <summary>
    /// Nodes this panel owns for the current layout; they are freed on the next rebuild.
    /// </summary>
    private readonly List<Control> _cmdNodes = new();
    /// <summary>
    /// Once the user drags the panel, Relayout keeps this position (clamped) instead of the default
    /// right-side spot.
    /// </summary>
    private bool _hasCustomPos;
    private Vector2 _customPos;
    /// <summary>
    /// Press tracking for the threshold drag in _Input: a candidate is armed by a left press inside
    /// the panel and becomes a drag only after the threshold is crossed.
    /// </summary>
    private bool _pressCandidate;
    private bool _isThresholdDragging;
    private Vector2 _pressStartGlobal;
    private Vector2 _dragOriginPos;
    /// <summary>
    /// Process frame in which a drag ended; button handlers ignore activations in that same frame.
    /// </summary>
    private ulong _suppressClickFrame;
    private OfficialPanelShell _shell;
    // 金蝉脱壳选宠：记住从哪个技能发起，选中宠物后以该技能提交。
    private string _jinChanSkill;
    /// <summary>金蝉脱壳选宠时选中的目标宠 AuthCode。</summary>
    public string PendingSummonTargetAuthCode;

    /// <summary>
    /// needTarget decides whether OnCmdClicked submits immediately or enters target selection. Each
    /// cmd also names the button "Button"+cmd in the layout. Every entry in both tables has
    /// forceDisabled false, so only the recall and flee runtime flags change button state.
    /// </summary>
    private static readonly (string cmd, bool needTarget, bool forceDisabled)[] CMDS = {
        ("auto", false, false),      // AUTO（Ctrl+A 快捷）
        ("skill", true, false),      // 技能
        ("fabao", true, false),      // 法宝
        ("special", true, false),    // 特殊技能（招式）
        ("item", true, false),       // 道具
        ("defend", false, false),    // 防御
        ("protect", true, false),    // 保护
        ("summon", false, false),    // 召唤
        ("recall", false, false),    // 召回
        ("capture", true, false),    // 捕捉
        ("flee", false, false),      // 逃跑
        ("lingbao", true, false),    // 灵宝法宝
    };

    /// <summary>宠物可发起的 6 项指令，无召唤/召回/捕捉/法宝/灵宝；单位技能走 skill 通道。</summary>
    private static readonly (string cmd, bool needTarget, bool forceDisabled)[] PET_CMDS = {
        ("auto", false, false),   // 自动
        ("skill", true, false),   // 技能
        ("item", true, false),    // 道具
        ("defend", false, false),
        ("protect", true, false),
        ("flee", false, false),
    };

    /// <summary>
    /// Registers the singleton, sets up the panel flags, then hides the panel and builds the hero
    /// layout once so its size is known before the first battle.
    /// </summary>
    public override void _Ready()
    {
        Instance = this;
        Tier = ContainerTier.T2_Functional;
        IsDraggable = true;
        IsCloseable = false;

        base._Ready();

        // 战斗命令面板不画层级底图，背景由预编译界面提供。
        GetNodeOrNull<Control>("TierBackground")?.Hide();

        // Hidden until BeginCommandPhase shows it.
        Visible = false;

        // 立即按默认（非宠）命令表构建，保证面板尺寸与按钮在首次进入战斗前已就绪。
        BuildFor(false);

        // _Input handles drag detection; _UnhandledInput handles the right-click cancel during
        // target selection.
        SetProcessInput(true);
        SetProcessUnhandledInput(true);
    }

    /// <summary>
    /// Right edge inset by 24 and centred vertically. The width comes from the panel Size, then the
    /// shell Size, then 63 as a last resort. For example, with width 63 the x is GAME_W - 87.
    /// </summary>
    private Vector2 DefaultRightPosition() =>
        ClampToGameArea(new Vector2(
            UIManager.GAME_W - (Size.X > 0 ? Size.X : _shell?.Size.X > 0 ? _shell.Size.X : 63f) - 24f,
            (UIManager.GAME_H - (Size.Y > 0 ? Size.Y : (_shell?.Size.Y > 0 ? _shell.Size.Y : 297f))) * 0.5f));

    /// <summary>
    /// Keeps the whole panel inside the game area. When the panel is larger than the area, max
    /// stays 0 and the panel is pinned to the top-left. Size is floored to 1 so a zero-size panel
    /// still clamps sensibly.
    /// </summary>
    private Vector2 ClampToGameArea(Vector2 pos)
    {
        float maxX = Mathf.Max(0f, UIManager.GAME_W - Mathf.Max(1f, Size.X));
        float maxY = Mathf.Max(0f, UIManager.GAME_H - Mathf.Max(1f, Size.Y));
        return new Vector2(Mathf.Clamp(pos.X, 0f, maxX), Mathf.Clamp(pos.Y, 0f, maxY));
    }

    public override void Relayout()
    {
        // Writing the clamped value back keeps a custom position valid after the panel size
        // changes.
        Position = _hasCustomPos ? ClampToGameArea(_customPos) : DefaultRightPosition();
        if (_hasCustomPos)
            _customPos = Position;
        JiuLiActionCountDisplay.SyncWithCommandPanel();
    }

    // 选指令阶段面板可见；EndCommandPhase 时 Visible=false。
    /// <summary>当前是否处于“可选择命令”的战斗阶段。</summary>
    public bool IsCommandMenuVisible => Visible && State == CmdState.WaitingCmd;


    /// <summary>捕捉命令按钮的屏幕矩形；供捕捉光标精确对准真实按钮。</summary>
    public bool TryGetCaptureButtonRect(out Rect2 rect)
    {
        // Prefers the cached button, then searches the shell by nested path and then by top-level
        // name. A rect counts only if it is larger than 1 pixel on both axes, which rejects nodes
        // that have not been laid out yet.
        if (GodotObject.IsInstanceValid(_captureCmdButton) && _captureCmdButton.IsInsideTree())
        {
            rect = _captureCmdButton.GetGlobalRect();
            if (rect.Size.X > 1f && rect.Size.Y > 1f) return true;
        }
        var fallbackCapture = _shell?.TryField("PanelCommands.Buttoncapture") ?? _shell?.TryField("Buttoncapture");
        if (GodotObject.IsInstanceValid(fallbackCapture) && fallbackCapture.IsInsideTree())
        {
            rect = fallbackCapture.GetGlobalRect();
            if (rect.Size.X > 1f && rect.Size.Y > 1f) return true;
        }
        rect = default;
        return false;
    }

    /// <summary>技能命令按钮的屏幕矩形；找不到真实按钮时给出面板顶部的估算矩形并返回 false。</summary>
    public bool TryGetMagicButtonRect(out Rect2 rect)
    {
        if (GodotObject.IsInstanceValid(_magicCmdButton) && _magicCmdButton.IsInsideTree())
        {
            rect = _magicCmdButton.GetGlobalRect();
            if (rect.Size.X > 1f && rect.Size.Y > 1f) return true;
        }
        var fallbackSkill = _shell?.TryField("PanelCommands.Buttonskill") ?? _shell?.TryField("Buttonskill");
        if (GodotObject.IsInstanceValid(fallbackSkill) && fallbackSkill.IsInsideTree())
        {
            rect = fallbackSkill.GetGlobalRect();
            if (rect.Size.X > 1f && rect.Size.Y > 1f) return true;
        }
        // Estimated strip along the top of the panel, inset 3/4 pixels and 26 high, used when no
        // real skill button can be measured.
        rect = new Rect2(Position.X + 3f, Position.Y + 4f, (Size.X > 6f ? Size.X : 63f) - 6f, 26f);
        return false;
    }

    /// <summary>查看技能时钉在魔法按钮旁的小物件锚点；由命令菜单几何统一计算，避免依赖逐帧全局 Rect 抖动。</summary>
    public Vector2 GetMagicButtonAnchorPosition(Vector2 badgeSize)
    {
        // The return value is ignored on purpose, because the estimated rect is still a usable
        // anchor.
        TryGetMagicButtonRect(out var magicRect);
        float x = magicRect.End.X + 4f;
        // Puts the badge 4 pixels right of the button, and flips it to the left side when it would
        // cross the right margin. For example, a button ending at x=157 puts the badge at x=161.
        if (x + badgeSize.X > UIManager.GAME_W - 2f)
            x = magicRect.Position.X - badgeSize.X - 4f;
        float y = magicRect.Position.Y + (magicRect.Size.Y - badgeSize.Y) * 0.5f;
        // Max keeps the clamp range valid when the badge is wider than the game area.
        x = Mathf.Clamp(x, 2f, Mathf.Max(2f, UIManager.GAME_W - badgeSize.X - 2f));
        y = Mathf.Clamp(y, 2f, Mathf.Max(2f, UIManager.GAME_H - badgeSize.Y - 2f));
        return new Vector2(x, y);
    }

    /// <summary>
    /// Drag path driven by the base panel; it does the same custom-position bookkeeping as the
    /// threshold drag in _Input.
    /// </summary>
    protected override void OnDragMove(Vector2 delta)
    {
        Position = ClampToGameArea(Position + delta);
        _hasCustomPos = true;
        _customPos = Position;
        JiuLiActionCountDisplay.SyncWithCommandPanel();
    }

    /// <summary>
    /// A release consumes the event only if a drag actually happened, so a plain click still
    /// reaches the command buttons.
    /// </summary>
    public override void _Input(InputEvent ev)
    {
        base._Input(ev);
        // Hiding the panel in the middle of a press drops any pending drag, so it cannot resume
        // when the panel is shown again.
        if (!IsVisibleInTree())
        {
            _pressCandidate = false;
            _isThresholdDragging = false;
            return;
        }

        if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed)
            {
                // Presses outside the panel leave the candidate state untouched.
                if (GetGlobalRect().HasPoint(mb.GlobalPosition))
                {
                    _pressCandidate = true;
                    _isThresholdDragging = false;
                    _pressStartGlobal = mb.GlobalPosition;
                    _dragOriginPos = Position;
                }
            }
            else if (_pressCandidate)
            {
                bool wasDragging = _isThresholdDragging;
                _pressCandidate = false;
                _isThresholdDragging = false;
                if (wasDragging)
                {
                    // 拖动结束：标记本帧，避免松开的左键再被解释成按钮点击。
                    _suppressClickFrame = Engine.GetProcessFrames();
                    GetViewport().SetInputAsHandled();
                }
            }
            // Every left-button event stops here, whether or not it was used.
            return;
        }

        if (ev is InputEventMouseMotion mm && _pressCandidate)
        {
            var delta = mm.GlobalPosition - _pressStartGlobal;
            if (!_isThresholdDragging && delta.LengthSquared() >= DRAG_THRESHOLD_SQ)
                _isThresholdDragging = true;

            if (_isThresholdDragging)
            {
                // Moves by the total offset from the press origin rather than adding up per-event
                // deltas, so rounding does not drift and clamping does not build up.
                Position = ClampToGameArea(_dragOriginPos + delta);
                _hasCustomPos = true;
                _customPos = Position;
                JiuLiActionCountDisplay.SyncWithCommandPanel();
                // Consuming the motion stops child buttons from reacting while the panel moves.
                GetViewport().SetInputAsHandled();
            }
        }
    }

    /// <summary>按单位类型（主角 battle_hud_hero / 宠物 battle_hud_pet）+交互态构建面板；点击逐命令接通。</summary>
    private void BuildFor(bool isPet, bool recallDisabled = false, bool fleeForbidden = false)
    {
        // Same hero/pet type and flags as the current layout: only reposition, keeping existing
        // buttons and their handlers.
        if (_builtOnce && _builtPet == isPet && _builtRecallDisabled == recallDisabled && _builtFleeForbidden == fleeForbidden)
        { Relayout(); return; }
        _builtOnce = true;
        _builtPet = isPet;
        _builtRecallDisabled = recallDisabled;
        _builtFleeForbidden = fleeForbidden;

        if (_shell != null)
        {
            Control oldCanvas = _shell.Canvas;
            _shell.Dispose();
            _shell = null;
            if (GodotObject.IsInstanceValid(oldCanvas))
            {
                // RemoveChild detaches at once while QueueFree deletes only at the end of the
                // frame, so the old canvas does not stay in the tree next to the new one for a
                // frame.
                if (oldCanvas.GetParent() == this) RemoveChild(oldCanvas);
                oldCanvas.QueueFree();
            }
        }

        foreach (var old in _cmdNodes)
        {
            if (GodotObject.IsInstanceValid(old))
            {
                if (old.GetParent() == this) RemoveChild(old);
                old.QueueFree();
            }
        }
        _cmdNodes.Clear();
        _magicCmdButton = null;
        _captureCmdButton = null;

        string panelName = isPet ? "battle_hud_pet" : "battle_hud_hero";
        _shell = OfficialPanelShell.Mount(this, panelName);
        // Binds the layout as this panel's surface with MouseFilter Pass, so mouse events also
        // reach the panel's own input handling.
        _shell.Dialog?.BindHudSurface(this, Control.MouseFilterEnum.Pass);
        _cmdNodes.Add(_shell.Canvas);
        // The size is set before Relayout so the default position uses the real layout size.
        CustomMinimumSize = Size = _shell.Size;
        Relayout();

        var defs = isPet ? PET_CMDS : CMDS;
        foreach (var d in defs)
        {
            // Looks for the nested path first, then the top-level name. A missing button is logged
            // and skipped, so that command has no handler in this layout.
            var button = _shell.TryField($"PanelCommands.Button{d.cmd}") as OfficialButton
                      ?? _shell.TryField($"Button{d.cmd}") as OfficialButton;
            if (button == null)
            {
                GameLog.E($"[OfficialBattleHud] 预编译界面 {panelName} 缺少按钮 Button{d.cmd}");
                continue;
            }
            if (d.cmd == "skill") _magicCmdButton = button;
            else if (d.cmd == "capture") _captureCmdButton = button;
            // Only recall can be disabled; forbidden flee stays enabled and is shown dimmed
            // instead.
            bool disabled = d.forceDisabled || (d.cmd == "recall" && recallDisabled);
            bool forbidden = d.cmd == "flee" && fleeForbidden;
            button.SetDisabledState(disabled);
            if (forbidden)
            {
                button.AlphaByte = FORBIDDEN_ALPHA_BYTE;
                button.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, FORBIDDEN_ALPHA_BYTE);
            }
            // d and forbidden are per-iteration locals, so each handler keeps its own command and
            // flags.
            button.Activated += () =>
            {
                // 刚拖动过面板时，松开的左键不算命令按钮点击。
                if (_isThresholdDragging || _suppressClickFrame == Engine.GetProcessFrames()) return;
                // 「不能逃跑」态按钮半透明但仍可点，点击时给出友好提示而不提交逃跑。
                if (forbidden)
                {
                    Feedback.Emit(FeedbackEvent.Warning, "逃跑", "逃不掉哦~ 这种战斗不许逃跑，硬着头皮拼到底吧！");
                    return;
                }
                // Ctrl+点击自动按钮 = 打开自动战斗设置，而非切换自动战斗。
                if (d.cmd == "auto" && Input.IsKeyPressed(Key.Ctrl)) { OnAutoCtrlClicked(); return; }
                OnCmdClicked(d.cmd, d.needTarget);
            };
            // 悬停“保护/防御”时请求动作预览，移出时清除。
            var actName = d.cmd == "protect" ? "Protect" : (d.cmd == "defend" ? "Defend" : null);
            if (actName != null)
            {
                var previewAct = actName;
                button.MouseEntered += () => BattleScene.Instance?.RequestActionPreviewHover(previewAct);
                button.MouseExited += () => BattleScene.Instance?.ClearActionPreviewHover();
            }
        }
        GameLog.I($"[OfficialBattleHud] pet={isPet} commands={defs.Length} recall_disabled={recallDisabled} forbid_escape={fleeForbidden}");
        JiuLiActionCountDisplay.SyncWithCommandPanel();
    }
    public override void _ExitTree()
    {
        _shell?.Dispose();
        _shell = null;
        if (Instance == this)
            Instance = null;
        JiuLiActionCountDisplay.SyncWithCommandPanel();
    }

    /// <summary>
    /// Rebuilds for the current actor before showing. Actor type, the recall rule and the escape
    /// flag are read fresh each time, so the layout follows the current turn.
    /// </summary>
    public void BeginCommandPhase()
    {
        State = CmdState.WaitingCmd;
        // 按当前行动单位是否为宠物切换命令表。
        var current = BattleScene.Instance?.CurrentActor;
        bool isPet = current?.IsPet ?? false;
        // 主角没有存活的召唤兽时，『召回』置灰。
        bool recallDisabled = !isPet && current != null && !ActorHasLivingPet(current.UnitNumber);
        bool fleeForbidden = IsEscapeForbidden();
        BuildFor(isPet, recallDisabled, fleeForbidden);
        Visible = true;
        BattleCursorManager.Instance?.Apply(BattleCursorManager.CursorType.Normal);
        JiuLiActionCountDisplay.SyncWithCommandPanel();
    }

    /// <summary>该主角是否拥有存活的宠物单位（类型 2 或 3）。无战斗快照时返回 false。</summary>
    private static bool ActorHasLivingPet(int actorUnitNumber)
    {
        // Unit numbers of 0 or less are treated as "no actor". Pets are matched by owner number,
        // type 2 or 3, and being alive.
        if (actorUnitNumber <= 0) return false;
        var snap = DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IBattleService>()?.GetSnapshot();
        if (snap?.Units == null) return false;
        int yourPetType = 2;
        int pagasusType = 3;

        foreach (var u in snap.Units)
        {
            if (u.OwnerUnitNumber == actorUnitNumber && (u.Type == yourPetType || u.Type == pagasusType) && u.IsAlive)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Returns false when the service or the snapshot is missing, so escape is allowed by default.
    /// </summary>
    private static bool IsEscapeForbidden() =>
        ServiceLocator.Get<IBattleService>()?.GetSnapshot()?.ForbidEscape == true;
    /// <summary>
    /// Clears all per-turn state and closes the sub-panels. PendingSummonTargetAuthCode is not
    /// reset here and keeps its last value.
    /// </summary>
    public void EndCommandPhase()
    {
        State = CmdState.Idle;
        Visible = false;
        PendingCmd = null;
        PendingParam = null;
        PendingTargetEntity = null;
        _jinChanSkill = null;
        CloseAllSubPanels();
        BattleCursorManager.Instance?.Reset();
        JiuLiActionCountDisplay.SyncWithCommandPanel();
    }

    /// <summary>
    /// The four skill-type commands share BattleSkillBar. Clicking the open type again closes it
    /// through Open's toggle, while a different type closes everything first and then reopens with
    /// the new content. Types other than these and "item" are ignored.
    /// </summary>
    public void OpenSubPanel(string type)
    {
        if (type == "skill" || type == "special" || type == "fabao" || type == "lingbao")
        {
            // Toggle：已开着且同类型 → 关闭，否则切换内容（共用 BattleSkillBar）
            if (BattleSkillBar.Instance != null && BattleSkillBar.Instance.Visible && BattleSkillBar.Instance.CurrentCmdType == type)
            {
                BattleSkillBar.Instance.Open(type);  // Open() 内部 toggle：同类型已开 → 关闭
            }
            else
            {
                CloseAllSubPanels();
                BattleSkillBar.Instance?.Open(type);
            }
        }
        else if (type == "item")
        {
            if (BattleItemBar.Instance != null && BattleItemBar.Instance.Visible)
            {
                BattleItemBar.Instance.Open();  // Toggle：Open() 内部会关闭
            }
            else
            {
                CloseAllSubPanels();
                BattleItemBar.Instance?.Open();
            }
        }
    }


    /// <summary>
    /// Hides the bars directly instead of calling Open, so no bar toggles the wrong way.
    /// </summary>
    private static void CloseAllSubPanels()
    {
        if (BattleSkillBar.Instance != null) BattleSkillBar.Instance.Visible = false;
        if (BattleItemBar.Instance != null) BattleItemBar.Instance.Visible = false;
        if (BattleSummonBar.Instance != null) BattleSummonBar.Instance.Visible = false;
    }

    // ==================== 召唤宠物 ====================
    // 点『召唤』→ 用服务端给出的可召唤宠物列表刷新召唤面板并打开（已开则关闭）；
    // 点一只 → SubmitSummonChoice。
    private void OpenSummonPanel()
    {
        if (BattleSummonBar.Instance == null)
        {
            GameLog.E("[BattleCommandPanel] BattleSummonBar.Instance null · 召唤面板未实例化");
            return;
        }
        // The pet list is refreshed before the open-or-close check; a null list keeps the previous
        // contents.
        var pets = DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IBattleService>()?.GetSummonablePets();
        if (pets != null)
            BattleSummonBar.Instance.SetPets(pets);

        if (BattleSummonBar.Instance.Visible)
        {
            BattleSummonBar.Instance.Open();  // Toggle 关闭
            return;
        }
        CloseAllSubPanels();
        BattleSummonBar.Instance.Open();
    }

    /// <summary>召唤面板上玩家点了一只宠物卡 → 发起召唤。</summary>
    public void SubmitSummonChoice(string authCode)
    {
        // 金蝉脱壳选宠（复用召唤面板）：记下选中宠物的 AuthCode，并以发起的技能提交 skill 动作。
        if (_jinChanSkill != null)
        {
            // Cleared before submitting so a second pet click cannot reuse the skill. The chosen
            // AuthCode is left in the public field for whoever builds the skill action.
            var skill = _jinChanSkill;
            _jinChanSkill = null;
            PendingSummonTargetAuthCode = authCode;
            GameLog.D($"[B8·金蝉脱壳] 选中替代宠 AuthCode='{authCode}' → 提交 skill 动作 '{skill}'(target=后备宠)");
            SubmitCmd("skill", skill);  // 走通用 skill 通路（param = 技能名）
            return;
        }
        SubmitCmd("summon", authCode);
    }

    /// <summary>金蝉脱壳：开始选宠。
    /// 标记 _jinChanSkill 后打开召唤面板；玩家点宠物 → SubmitSummonChoice 视 _jinChanSkill 非空走 skill 路子。</summary>
    public void BeginJinChanSummon(string skillName)
    {
        // Sets the mode flag before opening the panel, so the next pet choice is routed to the
        // skill path instead of a plain summon.
        _jinChanSkill = skillName;
        GameLog.D($"[B8·金蝉脱壳] 开选宠 skillId='{skillName}'(金蝉模式·按服务端 JinChanAffordable 标志灰显付不起的宠)");
        OpenSummonPanel();
    }
    /// <summary>
    /// Unlike CancelTarget, this neither reopens a sub-panel nor clears the action preview or
    /// PendingTargetEntity.
    /// </summary>
    public void ReturnToWaitingCmd()
    {
        State = CmdState.WaitingCmd;
        PendingCmd = null;
        PendingParam = null;
        Visible = true;
        BattleCursorManager.Instance?.Apply(BattleCursorManager.CursorType.Normal);
        JiuLiActionCountDisplay.SyncWithCommandPanel();
    }

    public override void _UnhandledInput(InputEvent ev)
    {
        // Active only during target selection, and only for unhandled events, so a right-click
        // already used by other UI does not cancel.
        if (State != CmdState.WaitingTarget) return;
        if (ev is InputEventMouseButton mb
            && mb.ButtonIndex == MouseButton.Right && mb.Pressed)
        {
            // 选目标时右键即取消，回到命令菜单。
            CancelTarget();
            GetViewport().SetInputAsHandled();
        }
    }

    // ============================================================
    // 指令分发
    // ============================================================

    /// <summary>Ctrl+点击自动按钮：打开自动战斗设置窗口。</summary>
    public static void OnAutoCtrlClicked()
    {
        // Window id passed exactly as given to UIManager.
        UIManager.Instance?.ToggleWindow(57);
    }
    private void OnCmdClicked(string cmd, bool needTarget)
    {
        // Sub-panel commands are checked first, so their needTarget flag is never used here;
        // target selection for them starts later through EnterWaitTarget.
        if (cmd == "skill" || cmd == "special" || cmd == "fabao" || cmd == "lingbao" || cmd == "item") { OpenSubPanel(cmd); return; }

        // 召唤 → 打开召唤宠物面板
        if (cmd == "summon") { _jinChanSkill = null; OpenSummonPanel(); return; }

        // Auto toggles the status panel instead of submitting a command. When there are no cached
        // names, ten empty slots are passed.
        if (cmd == "auto")
        {
            var aap = AutoBattleStatusPanel.Instance;
            if (aap == null) return;
            if (aap.IsActive) aap.Deactivate();
            else
            {
                var names  = aap.CachedAllyNames ?? new string[10];
                var ids    = aap.CachedAllyInstanceIds;
                aap.Activate(names, ids);
                BattleScene.Instance?.OnAutoBattleActivated();
            }
            return;
        }
        if (!needTarget)
            SubmitCmd(cmd, "");
        else
            EnterWaitTarget(cmd, "");
    }


    /// <summary>
    /// Hides the menu and picks a cursor: the skill family and item share the Item cursor, and any
    /// other command (such as attack) falls back to Attack.
    /// </summary>
    public void EnterWaitTarget(string cmd, string param)
    {
        State = CmdState.WaitingTarget;
        PendingCmd = cmd;
        PendingParam = param;
        Visible = false;
        JiuLiActionCountDisplay.SyncWithCommandPanel();

        var cursor = cmd switch
        {
            "protect" => BattleCursorManager.CursorType.Protect,
            "item" => BattleCursorManager.CursorType.Item,
            "skill" => BattleCursorManager.CursorType.Item,
            "special" => BattleCursorManager.CursorType.Item,
            "fabao" => BattleCursorManager.CursorType.Item,
            "lingbao" => BattleCursorManager.CursorType.Item,
            "capture" => BattleCursorManager.CursorType.Capture,
            _ => BattleCursorManager.CursorType.Attack,
        };
        BattleCursorManager.Instance?.Apply(cursor);
        GameLog.D("[B8] 等待选择目标: " + cmd + " / " + param);
    }

    public void OnTargetClicked(BattleUnitEntity unit)
    {
        // Clicks outside target selection are ignored. A null unit skips the capture checks and
        // submits with no target.
        if (State != CmdState.WaitingTarget) return;
        GameLog.D($"[B8] 指令: {PendingCmd}({PendingParam}) → {unit?.UnitName ?? "(无)"}");

        // 捕捉：行动者已无可捕捉名额（CaptureRemaining==0）→ 在客户端拦下：
        // toast 提示 + 返回命令菜单。
        if (PendingCmd == "capture" && unit != null)
        {
            var caster = BattleScene.Instance?.CurrentActor;
            // Only exactly 0 blocks the capture; the player is sent back to the menu through
            // CancelTarget.
            if (caster != null && caster.CaptureRemaining == 0)
            {
                ToastManager.Instance?.ShowToast("捕捉", "你携带的召唤兽已达上限，无法捕捉。");
                GameLog.D($"[捕捉拦截·选目标] caster=#{caster.UnitNumber}({caster.UnitName}) CaptureRemaining=0 · toast 提示 + 取消回命令面板");
                CancelTarget();
                return;
            }
        }

        PendingTargetEntity = unit;

        // 捕捉台词：玩家选好捕捉目标 → 行动者头顶弹出一句随机台词气泡（纯表现层）。
        if (PendingCmd == "capture" && unit != null)
        {
            var caster = BattleScene.Instance?.CurrentActor;
            if (caster != null)
            {
                string taunt = CaptureTaunt.Pick(unit.UnitName);
                // An empty taunt means nothing is configured, so no bubble is shown.
                if (!string.IsNullOrEmpty(taunt))
                {
                    BubbleManager.Instance?.Show(caster, taunt, -90f, screenSpace: true);
                    GameLog.D($"[捕捉台词] caster=#{caster.UnitNumber}({caster.UnitName}) 对 {unit.UnitName}(称呼={CaptureTaunt.Nickname(unit.UnitName)}) 头顶气泡: {taunt}");
                }
                else GameLog.D("[捕捉台词] 服务端台词配置未载(taunts=0)· 跳过气泡 · 对 " + unit.UnitName);
            }
        }

        // Emitted while PendingCmd and PendingParam are still set, before EndCommandPhase clears
        // them.
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.BattleCmdSelected, PendingCmd, PendingParam);
        _lastCmd = PendingCmd;
        _lastParam = PendingParam;
        // This is the node's child index; RepeatLastCmd looks it up as an index into the array it
        // is given.
        _lastTargetIdx = unit?.GetIndex() ?? -1;
        EndCommandPhase();
    }

    /// <summary>命令菜单阶段直接点目标 → 普通攻击该目标。</summary>
    public void OnDirectAttack(BattleUnitEntity unit)
    {
        // A direct click on a unit only counts while the menu is waiting for a command, never
        // during target selection.
        if (State != CmdState.WaitingCmd) return;
        GameLog.D($"[B8] 普通攻击 → {unit?.UnitName ?? "(无)"}");
        PendingTargetEntity = unit;
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.BattleCmdSelected, "attack", "");
        _lastCmd = "attack";
        _lastParam = "";
        _lastTargetIdx = unit?.GetIndex() ?? -1;
        EndCommandPhase();  // 普通攻击：直接结束本回合的指令选择
    }

    /// <summary>复用上次指令；上次目标的序号仍在 entities 范围内时沿用该目标。</summary>
    public void RepeatLastCmd(BattleUnitEntity[] entities)
    {
        // With no previous command, nothing happens, even outside WaitingCmd.
        if (_lastCmd == null) { GameLog.D("[B8] 无上次指令记录"); return; }
        if (State != CmdState.WaitingCmd) return;

        BattleUnitEntity target = null;
        // An index out of range still repeats the command, just with a null target.
        if (entities != null && _lastTargetIdx >= 0 && _lastTargetIdx < entities.Length)
            target = entities[_lastTargetIdx];

        PendingTargetEntity = target;
        GameLog.D($"[B8] 复用指令: {_lastCmd}({_lastParam}) → 上次目标={(target != null ? target.UnitName : "无")}");
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.BattleCmdSelected, _lastCmd, _lastParam);
        EndCommandPhase();
    }

    public void CancelTarget()
    {
        // PendingCmd is read before it is cleared, to reopen the sub-panel the command came from,
        // so the player can pick a different skill or item.
        if (PendingCmd == "skill" || PendingCmd == "special" || PendingCmd == "fabao" || PendingCmd == "lingbao")
            BattleSkillBar.Instance?.Open(PendingCmd);
        else if (PendingCmd == "item") BattleItemBar.Instance?.Open();
        State = CmdState.WaitingCmd;
        PendingCmd = null;
        PendingParam = null;
        Visible = true;
        BattleCursorManager.Instance?.Apply(BattleCursorManager.CursorType.Normal);
        JiuLiActionCountDisplay.SyncWithCommandPanel();
        // 清除动作预览。
        BattleScene.Instance?.ClearActionPreviewHover();
        GameLog.D("[B8] 取消选择目标，返回命令面板");
    }

    /// <summary>
    /// Submits defend without a target and without touching _lastTargetIdx.
    /// </summary>
    public void SubmitDefend()
    {
        GameLog.D("[B8] 防御");
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.BattleCmdSelected, "defend", "");
        _lastCmd = "defend";
        _lastParam = "";
        EndCommandPhase();
    }

    /// <summary>
    /// Shared submit step: emits the signal, records the command for RepeatLastCmd, then ends the
    /// phase.
    /// </summary>
    private void SubmitCmd(string cmd, string param)
    {
        GameLog.D($"[B8] 指令: {cmd}");
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.BattleCmdSelected, cmd, param);
        _lastCmd = cmd;
        _lastParam = param;
        EndCommandPhase();
    }
}
