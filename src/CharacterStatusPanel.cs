/**
 * ============================================================
 *  CharacterStatusPanel.cs · 弹窗 #5 角色状态 (Tier.T1_Core · MVVM v0.3)
 * ============================================================
 *  职能:
 *    · 顶部身份: 等级 + 姓名 (可改名) + 称谓 + 声望 + 门派 + 门贡
 *    · 气血 / 魔法 / 怒气 + 活力 / 体力
 *    · 派生属性: 命中/伤害/防御/速度/法伤/法防 (待加点时显示服务端试算差值)
 *    · 5 基础属性: 体质/魔力/力量/耐力/敏捷 + 潜力点 + 升级经验 / 已有经验
 *    · 操作: 分配潜力点 (服务端试算预览) · 确认加点 · 升级 · 改名
 *
 *  显示源:
 *    · _displayCharacter (从 ClientStore.Characters[_viewIdx] 取)
 *    · _pend (local · 未提交分配)
 *    · 战斗中只读查看 (OpenForBattleView)
 *
 *  关联: 弹窗 #12 更多属性 (打开/关闭联动)
 * ============================================================
 */
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// 官服 character/mainInfo.lua + base.lua + attrUp.lua 合一状态面板。
/// </summary>
public partial class CharacterStatusPanel : DataBoundPanel, IPanelView<CharacterStatusViewModel>
{
    /// <summary>
    /// Window id assigned to WindowId in _Ready, and the id OpenForBattleView passes to
    /// WindowManager when it checks visibility and toggles the panel.
    /// </summary>
    public const int WINDOW_ID = 5;
    private CharacterStatusViewModel _vm;
    /// <inheritdoc />
    public CharacterStatusViewModel ViewModel => _vm;
    /// <inheritdoc />
    public void BindViewModel(CharacterStatusViewModel vm)
    {
        // A null argument is ignored, so the current view model stays bound. _Ready assigns its
        // own view model, so a later call here disposes that one before taking the new one.
        if (vm == null) return;
        _vm?.Dispose();
        _vm = vm;
    }

    public const int PANEL_W = 310;

    // 状态数据
    private string _name = "新玩家";
    private string _school = "无门派";
    private string _race = "human";
    /// <summary>
    /// Level, popularity and contribution. Contribution comes from the wallet, not the character,
    /// and is written to two labels.
    /// </summary>
    private int _lv, _pop, _cont;
    /// <summary>
    /// Preformatted "current/max" strings. Labels only show them once a character is loaded, so
    /// these defaults are not displayed.
    /// </summary>
    private string _hp = "0/0", _mp = "0/0", _rg = "0/150";
    private long _exUp, _exGet;

    // 5 属性 (体/魔/力/耐/敏)
    private int _con, _man, _str, _end, _agi;
    /// <summary>
    /// Magic defense and magic damage. Both are reset to 0 on every load before the optional
    /// Derived block fills them.
    /// </summary>
    private int _fdef, _fshang;

    // 8 派生属性
    private int _dam, _def, _spd, _battleSpd;
    /// <summary>
    /// Kept as float. It is rounded to int wherever it is compared with the integer Dodge from the
    /// server preview.
    /// </summary>
    private float _dge;
    private int _spi, _hit;
    /// <summary>
    /// Current HP as loaded. Unlike the max values, it is never adjusted by a preview.
    /// </summary>
    private int _hpCur;
    /// <summary>
    /// Saved max HP. It is the baseline that server preview values are subtracted from to get the
    /// displayed delta.
    /// </summary>
    private int _hpMaxBase;
    private int _mpCur;
    private int _mpMaxBase;
    /// <summary>
    /// HP cap. It falls back to MaxHp when the server sends a non-positive HpCap.
    /// </summary>
    private int _hpCap;
    /// <summary>
    /// Unspent potential points. Each adjust handler moves the same amount between this and one
    /// _pend slot; LoadFromSession reloads it from FreePoints.
    /// </summary>
    private int _free;

    /// <summary>
    /// The character being shown. It is null until the store holds characters, and null makes every
    /// label blank and disables editing.
    /// </summary>
    private Lordemex.SharedLogic.Network.Dto.Game.CharacterDto _displayCharacter;
    /// <summary>
    /// Locally assigned, uncommitted points, one slot each for constitution, mana, strength,
    /// endurance and agility. The increment/decrement buttons and the attribute rows use the same
    /// order.
    /// </summary>
    private int[] _pend = new int[5];
    /// <summary>
    /// Index into ClientStore.Characters. It is clamped when loading and reset to 0 on close.
    /// </summary>
    private int _viewIdx = 0;
    /// <summary>
    /// Set by OpenForBattleView and cleared on close. It blocks every edit path and hides the
    /// rename, confirm and upgrade buttons.
    /// </summary>
    private bool _battleReadOnly;

    public int ViewedCharacterIndex => _viewIdx;

    // 角色加点服务端试算 · 防抖 + 防乱序 (对齐官服 attrUp 的「向下数据」同步提交思路)
    private long _previewSeq;
    /// <summary>
    /// Cancels the 200 ms debounce delay of the previous request whenever a new preview is
    /// scheduled or the preview is cleared.
    /// </summary>
    private CancellationTokenSource _previewCts;
    /// <summary>
    /// The last successful server preview. _previewCharId and _previewPendSnapshot record the
    /// character and pending points it was requested for, and IsServerPreviewAligned compares
    /// against them.
    /// </summary>
    private PreviewCharacterDerivedDto _previewDerived;
    private long _previewCharId;
    private (int, int, int, int, int) _previewPendSnapshot;
    private bool _previewLoading;
    private string _previewError;

    /// <summary>正式离线 xlsx-title fallback 加载的官服 "基本信息" whole node。</summary>
    private const string CharacterWholeScenePath =
        "res://client/scenes/ui/official_compiled/whole-ui-c230b4fb896a694609bf5b74d8861141.tscn";

    /// <summary>
    /// Created by BuildOfficial. While it is null, FitSize, Refresh and RefreshOfficial return
    /// early.
    /// </summary>
    private OfficialWholeUiHost _officialHost;
    /// <summary>
    /// Index i binds to the scene buttons named with suffix i and adjusts _pend[i].
    /// </summary>
    private readonly OfficialButton[] _incBtns = new OfficialButton[5];
    private readonly OfficialButton[] _decBtns = new OfficialButton[5];
    private OfficialButton _renameBtn, _salutationBtn, _infoExBtn, _ackAttrBtn, _upgradeBtn, _skillBtn;
    private string _title = "";
    /// <summary>
    /// Red, used for changed values, positive deltas and the failure hint.
    /// </summary>
    private const int DangerTextRgb = 0xD92B2B;
    private const int SuccessTextRgb = 0x0E7A2B;

    /// <summary>是否有未提交的属性点。</summary>
    private bool HasPendingPoints => _pend[0] + _pend[1] + _pend[2] + _pend[3] + _pend[4] > 0;

    /// <summary>预览快照与当前加点一致时才覆盖本地派生 · 避免操作未落地预览。</summary>
    private bool IsServerPreviewAligned()
    {
        // All three conditions are needed: without pending points the display should show saved
        // values, and without a preview or character there is nothing to compare.
        if (!HasPendingPoints || _previewDerived == null || _displayCharacter == null) return false;
        // A preview fetched for another character must not leak into this one after the viewed
        // index changes.
        if (_previewCharId != _displayCharacter.Id) return false;
        var snap = _previewPendSnapshot;
        return snap.Item1 == _pend[0] && snap.Item2 == _pend[1] && snap.Item3 == _pend[2]
            && snap.Item4 == _pend[3] && snap.Item5 == _pend[4];
    }

    /// <summary>未落地预览时返回 0 · 已对齐时返回预览 - 存档基线。</summary>
    private (int dHp, int dMp, int hit, int dam, int def,
        int spd, int fsh, int fdef, int dge) CurrentPreviewDeltas()
    {
        // The default tuple is all zeros, so every label falls back to its saved value.
        if (!IsServerPreviewAligned() || _previewDerived == null)
            return default;
        PreviewCharacterDerivedDto d = _previewDerived;
        // Each delta is preview minus saved baseline. For example, a preview MaxHp of 1200 against
        // a saved 1000 gives dHp 200, which is shown as "+200".
        return (
            d.MaxHp - _hpMaxBase,
            d.MaxMp - _mpMaxBase,
            d.Hit - _hit,
            d.Damage - _dam,
            d.Defense - _def,
            d.Speed - _spd,
            d.FaShang - _fshang,
            d.FaFang - _fdef,
            d.Dodge - Mathf.RoundToInt(_dge));
    }

    /// <summary>待加点但预览未对齐时显示 "..."/"失败"。</summary>
    private string CurrentPendingHint()
    {
        // Returns null when nothing is pending or the preview already matches. Otherwise it
        // returns "..." while loading or before any result arrives, and "失败" once an error is
        // recorded.
        if (!HasPendingPoints || IsServerPreviewAligned()) return null;
        if (_previewLoading) return "...";
        return _previewError != null ? "失败" : "...";
    }

    private void ClearAttrPreview()
    {
        // If the request is still in its delay, cancelling makes it throw
        // OperationCanceledException. If it is already awaiting the server, the token check after
        // the await discards its result.
        _previewCts?.Cancel();
        _previewCts?.Dispose();
        _previewCts = null;
        _previewDerived = null;
        _previewLoading = false;
        _previewError = null;
        _previewCharId = 0;
        _previewPendSnapshot = default;
    }

    /// <summary>防抖 200ms 后由 VM 请求服务端试算加点结果。</summary>
    private async Task RequestCharAttrPreviewDebouncedAsync(
        long charId, int c, int m, int s, int e, int a, long seq, CancellationToken ct)
    {
        try
        {
            // Debounce: each click reschedules and cancels this delay, so a burst of rapid clicks
            // sends only the last state to the server.
            await Task.Delay(200, ct);
            // The token is not passed to the server call, so cancellation during it is detected
            // only by the check on the next line.
            PreviewCharacterAttrResponseDto r = await _vm.TryPreviewAttrAsync(charId, c, m, s, e, a, seq);
            // The node may have been freed while awaiting, and touching it then would fail.
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this)) return;
            // Drops stale responses: either a newer request was scheduled, or a different
            // character is now displayed.
            if (seq != _previewSeq || _displayCharacter?.Id != charId) return;
            // Also requires the pending points to still equal the requested ones, so the preview
            // never describes a different allocation.
            if (_pend[0] != c || _pend[1] != m || _pend[2] != s || _pend[3] != e || _pend[4] != a) return;
            _previewLoading = false;
            if (r != null && r.Success && r.Preview != null)
            {
                _previewDerived = r.Preview;
                _previewError = null;
            }
            else
            {
                _previewDerived = null;
                // Without a reason from the server, a fixed failure text is stored so the hint
                // still switches to the failure state.
                _previewError = r?.Reason ?? "预览失败";
            }
            RefreshOfficial();
            CallDeferred(nameof(FitSize));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Unexpected errors are reported only if this is still the latest request. Otherwise a
            // newer request owns the loading state.
            if (!GodotObject.IsInstanceValid(this) || seq != _previewSeq) return;
            _previewLoading = false;
            _previewDerived = null;
            _previewError = ex.Message;
            RefreshOfficial();
        }
    }

    private void ScheduleCharAttrPreview()
    {
        _previewCts?.Cancel();
        _previewCts?.Dispose();
        _previewCts = null;
        // With no pending points, no character or a read-only view, the preview state is reset and
        // no request is made.
        if (!HasPendingPoints || _displayCharacter == null || !CanEditCharacter())
        {
            _previewDerived = null;
            _previewLoading = false;
            _previewError = null;
            _previewCharId = 0;
            _previewPendSnapshot = default;
            return;
        }
        long charId = _displayCharacter.Id;
        // The values are copied before the async call, so later clicks that change _pend do not
        // alter what is sent or what the snapshot records.
        int c = _pend[0], m = _pend[1], s = _pend[2], e = _pend[3], a = _pend[4];
        _previewCharId = charId;
        _previewPendSnapshot = (c, m, s, e, a);
        _previewDerived = null;
        // Setting loading before the redraw that follows in ReFillBody makes the HP delta label
        // show "..." immediately.
        _previewLoading = true;
        _previewError = null;
        long seq = ++_previewSeq;
        CancellationTokenSource cts = new();
        _previewCts = cts;
        // Fire-and-forget: the task catches its own exceptions.
        _ = RequestCharAttrPreviewDebouncedAsync(charId, c, m, s, e, a, seq, cts.Token);
    }

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    /// <summary>
    /// Store fields this panel declares as the data it depends on for binding.
    /// </summary>
    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Characters, StoreField.PartyOrder, StoreField.PartyMembership, StoreField.Wallet,
    };

    public override void _Ready()
    {
        // Window settings are assigned before base._Ready so the base setup sees them.
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        _vm = new CharacterStatusViewModel(null, null);
        GameLog.D($"[UI] CharacterStatusPanel Ready · MVVM v0.3 · Tier={Tier}");
        // Data is loaded before Build, because BuildOfficial ends with RefreshOfficial, which
        // reads these fields.
        LoadFromSession();
        Build();
        // Deferred so the mounted host has its bounds before the panel is sized.
        CallDeferred(nameof(FitSize));
    }

    public override void _ExitTree()
    {
        // The preview is cancelled before the view model is disposed, so a debounced request does
        // not reach a disposed view model.
        ClearAttrPreview();
        _vm?.Dispose();
        base._ExitTree();
    }

    private void LoadFromSession()
    {
        // Cleared first, so an empty or missing store leaves the panel in the unloaded state
        // rather than showing the previous character.
        _displayCharacter = null;
        if (ClientStore.Instance == null) return;
        var chars = ClientStore.Instance.Characters;
        if (chars == null || chars.Count == 0) return; // 服务端尚未下发角色时保持空陈述
        // Example: _viewIdx 3 with two characters clamps to index 1.
        int idx = Mathf.Clamp(_viewIdx, 0, chars.Count - 1);
        var c = chars[idx];
        _displayCharacter = c;
        _name = c.Name ?? "";
        _school = c.Faction ?? "无门派";
        _lv = c.Level;
        _race = c.Race ?? "human";
        _pop = c.Popularity;
        _cont = ClientStore.Instance.Wallet?.Contribution ?? 0;
        _fshang = 0;
        _spd = 0;
        _battleSpd = 0;
        if (c.Derived != null)
        {
            _hp = $"{c.Derived.CurrentHp}/{c.Derived.MaxHp}";
            _mp = $"{c.Derived.CurrentMp}/{c.Derived.MaxMp}";
            _hpCur = c.Derived.CurrentHp;
            _hpMaxBase = c.Derived.MaxHp;
            // HpCap falls back to MaxHp when it is not positive.
            _hpCap = c.Derived.HpCap > 0 ? c.Derived.HpCap : c.Derived.MaxHp;
            _mpCur = c.Derived.CurrentMp;
            _mpMaxBase = c.Derived.MaxMp;
            _rg = $"{c.Derived.CurrentRage}/{c.Derived.MaxRage}";
            _dam = c.Derived.Damage; _def = c.Derived.Defense;
            _spd = c.Derived.Speed;
            _battleSpd = c.Derived.BattleSpeed;
            _dge = c.Derived.Dodge;
            _spi = c.Derived.Spirit;
            _hit = c.Derived.Hit;
            _fdef = c.Derived.FaFang;
            _fshang = c.Derived.FaShang;
        }
        if (c.Stats != null)
        {
            _con = c.Stats.Constitution; _man = c.Stats.Mana;
            _str = c.Stats.Strength; _end = c.Stats.Endurance; _agi = c.Stats.Agility;
            // Reloading FreePoints restores any points spent locally, which is why Refresh also
            // zeroes _pend.
            _free = c.Stats.FreePoints;
        }
        _exGet = c.Exp; _exUp = c.LevelUpExp;
        GameLog.D($"[CharacterStatusPanel] v0.0.73 · LoadFromSession · name={_name} · lv={_lv} · school={_school} · " +
            $"五维={_con}/{_man}/{_str}/{_end}/{_agi} · HP={_hp} · MP={_mp} · 伤害={_dam}");
    }

    private void FitSize()
    {
        if (_officialHost == null) return;
        // The panel takes the host's bounds as both its size and its minimum size.
        CustomMinimumSize = Size = OfficialBounds;
        // Pins the panel to the right edge: a 400-wide host gives OffsetLeft = GAME_W - 400 and
        // OffsetRight = GAME_W.
        OffsetLeft = UIManager.GAME_W - Size.X;
        OffsetRight = UIManager.GAME_W;
        GameLog.D($"[CharacterStatusPanel] FitSize · Size={Size} · OffsetLeft={OffsetLeft} OffsetRight={OffsetRight}(贴 GAME_W={UIManager.GAME_W})");
        SyncBackgroundNow();
    }
    public override void OnOpened()
    {
        base.OnOpened();
        // Battle view skips the linked window 12 entirely.
        if (_battleReadOnly)
        {
            GameLog.D($"[UI] CharacterStatusPanel Opened · 战斗只读 viewIdx={_viewIdx} · 0 联动更多属性");
            return;
        }
        WindowManager wm = WindowManager.Instance;
        // Checks visibility first, because toggling an already open window 12 would close it.
        if (wm != null && !wm.IsWindowVisible(12))
            UIManager.Instance?.ToggleWindow(12);
        // Refocuses this window after toggling window 12.
        wm?.FocusWindow(WINDOW_ID);
        GameLog.D("[UI] CharacterStatusPanel Opened · 联动开更多属性12");
    }

    public override void OnClosed()
    {
        base.OnClosed();
        UIManager.Instance?.CloseWindow(12);
        ClearAttrPreview();
        // Resets so the next normal open shows the first character and allows editing.
        _viewIdx = 0;
        _battleReadOnly = false;
        GameLog.D("[UI] CharacterStatusPanel Closed · 联动关更多属性12");
    }

    public void OpenForBattleView(int charIdx)
    {
        // Both fields are set before the window opens, so OnOpened and the load see the battle
        // state.
        _viewIdx = charIdx;
        _battleReadOnly = true;
        GameLog.D($"[UI] CharacterStatusPanel.OpenForBattleView charIdx={charIdx}");
        WindowManager wm = WindowManager.Instance;
        if (wm == null) return;
        // A closed panel is opened by the toggle. An already visible one is refreshed so it
        // reloads the new index.
        if (!wm.IsWindowVisible(WINDOW_ID) || !Visible)
            wm.ToggleWindow(WINDOW_ID);
        else
            Refresh();
    }

    public override void DiscardTransientState()
    {
        // Clears local allocations and any preview.
        for (int i = 0; i < _pend.Length; i++) _pend[i] = 0;
        ClearAttrPreview();
    }
    private void Build() => BuildOfficial();
    /// <summary>
    /// Each value and color is a lambda, so it reads the fields at display time rather than when
    /// the array is built.
    /// </summary>
    private StatField[] DescribeFields() => new[]
    {
        new StatField("气血", () =>
        {
            var d = CurrentPreviewDeltas();
            int maxHp = _hpMaxBase + d.dHp;
            // When the cap is at least the saved max, the cap tracks the previewed max. Otherwise
            // the lower cap stays. For example, current 800, cap 900 and max 1000 give
            // "800/900/1000".
            int cap = _hpCap >= _hpMaxBase ? maxHp : _hpCap;
            return $"{_hpCur}/{cap}/{maxHp}";
        }, StatFieldKind.ReadOnly, null, null, null, null, () => ChangedValueColor(CurrentPreviewDeltas().dHp != 0), 210, 36, true),
        new StatField("魔法", () =>
        {
            var d = CurrentPreviewDeltas();
            return $"{_mpCur}/{_mpMaxBase + d.dMp}";
        }, StatFieldKind.ReadOnly, null, null, null, null, () => ChangedValueColor(CurrentPreviewDeltas().dMp != 0), 210, 36, true),
        new StatField("怒气", () => _rg, StatFieldKind.ReadOnly, ValueWidth: 80),
        new StatField("法防", () => (_fdef + CurrentPreviewDeltas().fdef).ToString(), StatFieldKind.ReadOnly, ValueColorFn: () => ChangedValueColor(CurrentPreviewDeltas().fdef != 0), ValueWidth: 80),
        new StatField("伤害", () => (_dam + CurrentPreviewDeltas().dam).ToString(), StatFieldKind.ReadOnly, ValueColorFn: () => ChangedValueColor(CurrentPreviewDeltas().dam != 0), ValueWidth: 80),
        new StatField("防御", () => (_def + CurrentPreviewDeltas().def).ToString(), StatFieldKind.ReadOnly, ValueColorFn: () => ChangedValueColor(CurrentPreviewDeltas().def != 0), ValueWidth: 80),
        new StatField("速度", () => FormatCharSpeedText(CurrentPreviewDeltas().spd, HasPendingPoints), StatFieldKind.ReadOnly, ValueColorFn: () => ChangedValueColor(CurrentPreviewDeltas().spd != 0), ValueWidth: 80),
        new StatField("躲避", () => Mathf.RoundToInt(_dge + CurrentPreviewDeltas().dge).ToString(), StatFieldKind.ReadOnly, ValueColorFn: () => ChangedValueColor(CurrentPreviewDeltas().dge != 0), ValueWidth: 80),
        new StatField("法伤", () => (_fshang + CurrentPreviewDeltas().fsh).ToString(), StatFieldKind.ReadOnly, ValueColorFn: () => ChangedValueColor(CurrentPreviewDeltas().fsh != 0), ValueWidth: 80),
        new StatField("命中", () => (_hit + CurrentPreviewDeltas().hit).ToString(), StatFieldKind.ReadOnly, ValueColorFn: () => ChangedValueColor(CurrentPreviewDeltas().hit != 0), ValueWidth: 80),
        MakeAttrStepper(0, "体质"), MakeAttrStepper(1, "魔力"),
        MakeAttrStepper(2, "力量"), MakeAttrStepper(3, "耐力"),
        MakeAttrStepper(4, "敏捷"),
        new StatField("潜力", () => _free.ToString(), StatFieldKind.ReadOnly, ValueColorFn: () => _free > 0 ? ClassicColorRules.SUCCESS : null, ValueWidth: 80),
    };

    private string FormatCharSpeedText(int deltaSpd, bool hasPendingPreview)
    {
        // Example: _spd 120 and _battleSpd 135 with nothing pending gives "120 (进战 135)". With
        // points pending and a delta of 4, it gives "124".
        if (hasPendingPreview || _battleSpd <= 0 || _battleSpd == _spd)
            return (_spd + deltaSpd).ToString();
        return $"{_spd} (进战 {_battleSpd})";
    }

    private StatField MakeAttrStepper(int idx, string label)
        => new StatField(
            label,
            Value: () => ((new[] { _con, _man, _str, _end, _agi })[idx] + _pend[idx]).ToString(),
            Kind: StatFieldKind.Stepper,
            OnInc: () =>
            {
                if (_battleReadOnly || _free <= 0) return;
                // Alt or Shift steps by 5, clamped to what is available: 3 free points with Shift
                // held moves 3.
                int n = Mathf.Min(Input.IsKeyPressed(Key.Alt) || Input.IsKeyPressed(Key.Shift) ? 5 : 1, _free);
                _free -= n; _pend[idx] += n; ReFillBody();
            },
            OnDec: () =>
            {
                if (_battleReadOnly || _pend[idx] <= 0) return;
                int n = Mathf.Min(Input.IsKeyPressed(Key.Alt) || Input.IsKeyPressed(Key.Shift) ? 5 : 1, _pend[idx]);
                _free += n; _pend[idx] -= n; ReFillBody();
            },
            ValueColorFn: () => _pend[idx] > 0 ? ClassicColorRules.DANGER : null, ValueWidth: 80);
    private void ReFillBody()
    {
        // The preview is scheduled before the redraw, so the loading hint is set when
        // RefreshOfficial runs.
        ScheduleCharAttrPreview();
        RefreshOfficial();
        CallDeferred(nameof(FitSize));
    }

    private async Task ConfirmAttributes()
    {
        // Nothing pending means no request is sent.
        if (_pend.Sum() <= 0) return; // 防 无意义提交 日志噪音
        GameLog.I("[CharacterStatusPanel] confirm attributes pending=" + string.Join("/", _pend));
        // _pend is not cleared here; Refresh zeroes it when the panel reloads.
        var (ok, reason) = await _vm.TryAddAttrAsync(_pend[0], _pend[1], _pend[2], _pend[3], _pend[4]);
        // Feedback is shown only when a failure carries a non-empty reason.
        if (!ok && !string.IsNullOrEmpty(reason))
            Feedback.Emit(FeedbackEvent.Fail, "加点", reason);
    }

    private async Task UpgradeCharacter()
    {
        var (ok, reason) = await _vm.TryLevelUpAsync();
        if (!ok && !string.IsNullOrEmpty(reason))
            Feedback.Emit(FeedbackEvent.Fail, "升级", reason);
    }

    protected override void Refresh()
    {
        // Before BuildOfficial has run there are no labels to update.
        if (_officialHost == null) return;
        LoadFromSession();
        // Pending points are discarded because LoadFromSession has just reloaded _free; keeping
        // them would count the same points twice.
        for (int i = 0; i < _pend.Length; i++) _pend[i] = 0;
        ClearAttrPreview();
        RefreshOfficial();
        CallDeferred(nameof(FitSize));
        // 同级关联补齐・更多属性(12)详情区数据同步(原版用 RefreshData 也调 EUI_CharacterMoreTemplate:RefreshData)。
        WindowManager wm = WindowManager.Instance;
        // Window 12 is refreshed only while it is visible.
        if (wm != null && wm.IsWindowVisible(12))
            wm.GetPanel<MoreStatsPanel>(MoreStatsPanel.WINDOW_ID)?.RefreshFromCharacterView();
    }

    // ----------------------------------------------------------------------
    //  官服 "character/setName" · 改名
    //  复用 RenamePanel 录入窗 · 提交失败时弹反馈。
    // ----------------------------------------------------------------------
    private void ShowRenameDialog()
    {
        var rp = WindowManager.Instance?.GetOrCreatePanel<RenamePanel>(RenamePanel.WINDOW_ID);
        // The callback runs with the entered name; a failed rename reports its reason.
        rp?.OpenFor("改名", _name, async nn =>
        {
            var (ok, reason) = await _vm.TryRenameAsync(nn);
            if (!ok && !string.IsNullOrEmpty(reason))
                Feedback.Emit(FeedbackEvent.Fail, "改名", reason);
        });
    }

    /// <summary>与 <see cref="OfficialWholeUiHost.Bounds"/> 一致 · 根=GAME_W × whole画布高(非裸 spriteH。off-by-画布差)。</summary>
    public Vector2 OfficialBounds => _officialHost?.Bounds ?? Size;

    /// <summary>
    /// Editing requires a loaded character and a view that is not battle read-only.
    /// </summary>
    private bool CanEditCharacter() => !_battleReadOnly && _displayCharacter != null;

    private void BuildOfficial()
    {
        _officialHost = OfficialWholeUiHost.Mount(
            this,
            CharacterWholeScenePath,
            "ImageBg",
            Array.Empty<string>());
        // These nodes from the scene are hidden, so the panel shows none of their controls.
        _officialHost.HideNodes("ButtonQuestionMark", "ButtonPKPrepare", "ButtonRecommend",
            "ButtonQianNengGuoIcon", "ButtonOrgOffer", "RichLabelnOrgHideOffer", "ButtonContribute",
            "RichLabelMenGongLocked", "PanelLP/ButtonLP", "PanelLP/ButtonReserveLP", "PanelLP/ButtonEnergy",
            "PanelFP/ButtonFP", "PanelFP/ButtonReserveFP", "PanelFP/ButtonStamina");
        // The icon ignores the mouse, so it does not take clicks for itself.
        if (_officialHost.Field<Control>("ImageInfoExIcon") is { } icon)
            icon.MouseFilter = Control.MouseFilterEnum.Ignore;
        SetupOfficialCharacterActions();
        RefreshOfficial();
        GameLog.I(
            "[OfficialFusion] character whole-ui=c230b4fb896a694609bf5b74d8861141 zero_json=true");
    }

    private void SetupOfficialCharacterActions()
    {
        if (_officialHost.Field<Control>("EditName") is { } nameEdit)
        {
            // The rename button is a square as tall as the name edit and sits at its right end. An
            // edit at x=100, 200 wide and 30 tall, gives a 30×30 button at x=270.
            float protoBtn = nameEdit.Size.Y;
            _renameBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>(
                "res://client/scripts/ui/official_kit/OfficialButton.tscn", "ButtonRenameChar");
            OfficialSkinPresets.ApplyBox(_renameBtn,
                nameEdit.Position.X + nameEdit.Size.X - protoBtn,
                nameEdit.Position.Y, protoBtn, protoBtn);
            _renameBtn.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/7f592e4d706aa61ed78fae67b3ad7914be400439564f3be378cf531ea78e8a3e.tp@官服原始_20261027_7f:0x00000832:2916");
            _renameBtn.StretchFlag = 1;
            _renameBtn.PatchMargins = OfficialSkinPresets.BlueSquareButtonPatch;
            _renameBtn.CaptionText = "改";
            _renameBtn.FontSize = 16;
            _renameBtn.ColorRgb = 0xFFFFFF;
            _renameBtn.EdgeColorRgb = 0x5C3A1E;
            _renameBtn.EdgeLen = 1;
            _renameBtn.Activated += () => { if (CanEditCharacter()) ShowRenameDialog(); };
            _officialHost.Root.AddChild(_renameBtn);
            if (_officialHost.Field<Control>("RichLabelsName") is { } nameText)
                nameText.Size = OfficialSkinPresets.Vec(
                    Mathf.Max(32f, nameText.Size.X - protoBtn), nameText.Size.Y);
        }
        _salutationBtn = _officialHost.BindButton("ButtonSalutation",
            () => { if (CanEditCharacter()) UIManager.Instance?.ToggleWindow(11); });
        _infoExBtn = _officialHost.BindButton("ButtonInfoEx",
            () => { if (!_battleReadOnly) UIManager.Instance?.ToggleWindow(12); });
        _ackAttrBtn = _officialHost.BindButton("ButtonAckAttr",
            () => { if (CanEditCharacter()) _ = ConfirmAttributes(); });
        _upgradeBtn = _officialHost.BindButton("ButtonUpgradeExp",
            () => { if (CanEditCharacter()) _ = UpgradeCharacter(); });
        _skillBtn = _officialHost.BindButton("ButtonSkill",
            () => { if (!_battleReadOnly) UIManager.Instance?.ToggleWindow(15); });
        // Scene buttons are named by index 0 to 4, in the same order as _pend.
        for (int i = 0; i < 5; i++)
        {
            // The index is copied so each closure keeps its own value rather than the loop
            // variable.
            int idx = i;
            _incBtns[i] = _officialHost.BindButton($"ButtonincBtn{i}");
            BindCharStatButton(_incBtns[i], idx, 1);
            _decBtns[i] = _officialHost.BindButton($"ButtondecBtn{i}");
            BindCharStatButton(_decBtns[i], idx, -1);
        }
    }

    /// <summary>左键 ±1 · alt/shift ±5 · alt+右键 ±50(原版 LuaAltEvent=50)。</summary>
    private void BindCharStatButton(OfficialButton btn, int attrIdx, int dir)
    {
        if (btn == null) return;
        // Captured per button: the modifier state is recorded from the left mouse event, so the
        // Activated handler, which fires separately, still knows whether to step by 5.
        bool lastLeftMod5 = false;
        btn.GuiInput += ev =>
        {
            if (ev is not InputEventMouseButton mb) return;
            if (mb.ButtonIndex == MouseButton.Left)
                lastLeftMod5 = mb.AltPressed || mb.ShiftPressed || Input.IsKeyPressed(Key.Alt) || Input.IsKeyPressed(Key.Shift);
            else if (mb.ButtonIndex == MouseButton.Right && mb.Pressed
                     && (mb.AltPressed || Input.IsKeyPressed(Key.Alt)))
            {
                if (!btn.IsDisabled && CanEditCharacter()) AdjustOfficialCharPoint(attrIdx, dir, 50);
                btn.AcceptEvent();
            }
        };
        btn.Activated += () =>
        {
            bool step5 = lastLeftMod5 || Input.IsKeyPressed(Key.Alt) || Input.IsKeyPressed(Key.Shift);
            // Reset after each use, so the next plain click steps by 1 again.
            lastLeftMod5 = false;
            if (!btn.IsDisabled && CanEditCharacter()) AdjustOfficialCharPoint(attrIdx, dir, step5 ? 5 : 1);
        };
    }

    /// <summary>attrUp.lua:43-77 · 每次 step 点 · 剩余点→待加 / 待加→剩余点。</summary>
    private void AdjustOfficialCharPoint(int attrIdx, int dir, int step)
    {
        if (!CanEditCharacter()) return;
        if (dir > 0)
        {
            if (_free <= 0) return;
            // Clamped to the free points: 7 free with a step of 50 moves 7.
            int amount = Mathf.Min(step, _free);
            _free -= amount;
            _pend[attrIdx] += amount;
        }
        else
        {
            if (_pend[attrIdx] <= 0) return;
            // Clamped to this slot's pending points, so a slot never goes below zero.
            int amount = Mathf.Min(step, _pend[attrIdx]);
            _free += amount;
            _pend[attrIdx] -= amount;
        }
        ReFillBody();
    }

    private void SetCharField(string path, string value,
        int colorRgb = 0x121423)
    {
        OfficialRichText rich = _officialHost?.Field<OfficialRichText>(path);
        // A path with no matching rich-text node does nothing.
        if (rich == null) return;
        rich.EdgeLen = 0;
        rich.DefaultColorRgb = colorRgb;
        rich.SetContent(value ?? string.Empty);
    }

    /// <summary>基础值 + 红色预览并排 · 对齐原版 character/mainInfo.lua:2333。预览已与待加点同步后在右侧。</summary>
    private void SetCharDelta(string valuePath, string deltaPath, string baseText,
        int delta, string pendingHint = null)
    {
        // The value turns red for any non-zero delta, negative included.
        SetCharField(valuePath, baseText, delta != 0 ? DangerTextRgb : 0x121423);
        if (_officialHost?.Field<OfficialRichText>(deltaPath) is not { } rich) return;
        // Only a positive delta shows as "+n". A zero or negative delta shows the hint if one is
        // given; otherwise the delta label is hidden.
        bool showHint = delta <= 0 && !string.IsNullOrEmpty(pendingHint);
        rich.Visible = delta > 0 || showHint;
        if (delta > 0)
        {
            rich.EdgeLen = 0;
            rich.DefaultColorRgb = DangerTextRgb;
            rich.SetContent($"+{delta}");
        }
        else if (showHint)
        {
            rich.EdgeLen = 0;
            // The failure hint is red; the loading hint uses a brown tone.
            rich.DefaultColorRgb = pendingHint == "失败" ? DangerTextRgb : 0x5C3A1E;
            rich.SetContent(pendingHint);
        }
    }

    private void RefreshOfficial()
    {
        if (_officialHost == null) return;
        bool loaded = _displayCharacter != null;
        bool editable = CanEditCharacter();
        // Total of pending points; it enables confirm and decides how speed is shown.
        int pendingTotal = _pend.Sum();
        SetCharField("RichLabelnLevel", loaded ? _lv.ToString() : string.Empty);
        SetCharField("RichLabelsName", loaded ? _name : string.Empty);
        SetCharField("RichLabelsTitle", loaded ? _title : string.Empty);
        SetCharField("RichLabelnPride", loaded ? _pop.ToString() : string.Empty);
        // 帮会字段未接后端前留空。
        SetCharField("RichLabelsOrg", string.Empty);
        SetCharField("RichLabelnOrgOffer", loaded ? _cont.ToString() : string.Empty);
        SetCharField("RichLabelnSchool", loaded ? _school : string.Empty);
        SetCharField("RichLabelMenGong", loaded ? _cont.ToString() : string.Empty);
        // 服务端试算 · HasPendingPoints + 快照对齐时累加差值；否则预览=存档基线。
        var d = loaded ? CurrentPreviewDeltas() : default;
        string pendingHint = loaded ? CurrentPendingHint() : null;
        int dHp = d.dHp;
        // The same cap rule as DescribeFields, so the middle HP figure follows the previewed max
        // only when the cap does not limit it.
        int baseCap = _hpCap >= _hpMaxBase ? _hpMaxBase + dHp : _hpCap;
        SetCharDelta("RichLabelnHP", "RichLabelPrewnHP",
            loaded ? $"{_hpCur}/{baseCap}/{_hpMaxBase + dHp}" : string.Empty, dHp, pendingHint);
        int dMp = d.dMp;
        // No hint is passed for MP, so only the HP row shows "..." or "失败".
        SetCharDelta("RichLabelnMP", "RichLabelPrewnMP",
            loaded ? $"{_mpCur}/{_mpMaxBase + dMp}" : string.Empty, dMp);
        SetCharField("RichLabelnSP", loaded ? _rg : string.Empty);
        // 官服 mainInfo.lua:404 + 2206-2217 · 生命/体力在角色状态的左下，当前值、
        // /maxValue 和储备值按资源行分属两个面板；气血/魔法不再误用同一源。
        var wallet = ClientStore.Instance?.Wallet;
        // Per-character values are used when the character has a positive maximum; otherwise the
        // wallet values are used, and without a wallet the label is blank.
        string lifeValue = !loaded ? string.Empty
            : _displayCharacter.MaxLifeVitality > 0
                ? $"{_displayCharacter.LifeVitality}/{_displayCharacter.MaxLifeVitality}"
                : wallet != null ? $"{wallet.Vitality}/{wallet.MaxVitality}" : string.Empty;
        string staminaValue = !loaded ? string.Empty
            : _displayCharacter.MaxLifeStamina > 0
                ? $"{_displayCharacter.LifeStamina}/{_displayCharacter.MaxLifeStamina}"
                : wallet != null ? $"{wallet.Stamina}/{wallet.MaxStamina}" : string.Empty;
        SetCharField("PanelLP/RichLabelnLP_new", lifeValue);
        // Prototype 储备值(补充生命/替补体力)当前无服务器字段 · 显式 0 · 不把体力混进这里。
        SetCharField("PanelLP/RichLabelReserveLP_new", loaded ? "0" : string.Empty);
        SetCharField("PanelFP/RichLabelnFP_new", staminaValue);
        SetCharField("PanelFP/RichLabelReserveFP_new", loaded ? "0" : string.Empty);
        int dFsh = d.fsh;
        int dFdef = d.fdef;
        int dDam = d.dam;
        int dDef = d.def;
        int dSpd = d.spd;
        int dHit = d.hit;
        SetCharDelta("RichLabelnAttack", "RichLabelPrewnAttack",
            loaded ? (_hit + dHit).ToString() : string.Empty, dHit);
        SetCharDelta("RichLabelnDamage", "RichLabelPrewnDamage",
            loaded ? (_dam + dDam).ToString() : string.Empty, dDam);
        SetCharDelta("RichLabelnDefine", "RichLabelPrewnDefine",
            loaded ? (_def + dDef).ToString() : string.Empty, dDef);
        // 待加点时不显示进战速度 · 只显示基础速度 + 预览差值。
        bool suppressSpeedPreview = pendingTotal > 0;
        bool showBattleSpeed = loaded && !suppressSpeedPreview
            && _battleSpd > 0 && _battleSpd != _spd;
        if (_officialHost.Field<OfficialRichText>("RichLabelnDex") is { } spdVal)
        {
            spdVal.SingleLine = true;
            spdVal.FontSize = 16;
            // The label is widened when the longer text with battle speed is shown.
            spdVal.OffsetLeft = showBattleSpeed ? 50f : 61f;
            spdVal.OffsetRight = showBattleSpeed ? 152f : 109f;
        }
        SetCharDelta("RichLabelnDex", "RichLabelPrewnDex",
            loaded ? FormatCharSpeedText(dSpd, suppressSpeedPreview) : string.Empty,
            suppressSpeedPreview ? dSpd : 0);
        SetCharDelta("RichLabelnMagicDmg", "RichLabelPrewnMagicDmg",
            loaded ? (_fshang + dFsh).ToString() : string.Empty, dFsh);
        SetCharDelta("RichLabelnMagicDef", "RichLabelPrewnMagicDef",
            loaded ? (_fdef + dFdef).ToString() : string.Empty, dFdef);
        // The row order matches the _pend index and the button index i used in the loop.
        var attrRows = new[]
        {
            ("RichLabelnConstitution", "RichLabelPreviewConstitution", _con, _pend[0]),
            ("RichLabelnMagic", "RichLabelPreviewMagic", _man, _pend[1]),
            ("RichLabelnStrong", "RichLabelPreviewStrong", _str, _pend[2]),
            ("RichLabelnResistance", "RichLabelPreviewResistance", _end, _pend[3]),
            ("RichLabelnSpeed", "RichLabelPreviewSpeed", _agi, _pend[4]),
        };
        for (int i = 0; i < attrRows.Length; i++)
        {
            var (valuePath, deltaPath, baseValue, pending) = attrRows[i];
            SetCharDelta(valuePath, deltaPath,
                loaded ? (baseValue + pending).ToString() : string.Empty, pending);
            // Increment is disabled when there are no free points; decrement is disabled when this
            // slot has nothing pending.
            _incBtns[i]?.SetDisabledState(!editable || _free <= 0);
            _decBtns[i]?.SetDisabledState(!editable || pending <= 0);
        }
        SetCharField("RichLabelnPoint", loaded ? _free.ToString() : string.Empty,
            _free > 0 ? SuccessTextRgb : 0x121423);
        SetCharField("RichLabelUpgradeExp", loaded ? _exUp.ToString() : string.Empty);
        SetCharField("RichLabelHaveExp", loaded ? _exGet.ToString() : string.Empty);
        if (_renameBtn != null)
        {
            // Action buttons are hidden in battle view, and disabled otherwise whenever the
            // character cannot be edited.
            _renameBtn.Visible = !_battleReadOnly;
            _renameBtn.SetDisabledState(!editable);
        }
        if (_ackAttrBtn != null)
        {
            _ackAttrBtn.Visible = !_battleReadOnly;
            // Confirm also requires at least one pending point.
            _ackAttrBtn.SetDisabledState(!editable || pendingTotal <= 0);
        }
        if (_upgradeBtn != null)
        {
            _upgradeBtn.Visible = !_battleReadOnly;
            _upgradeBtn.SetDisabledState(!editable);
        }
        _salutationBtn?.SetDisabledState(!editable);
        // Window toggles for 12 and 15 are disabled only in battle view.
        _infoExBtn?.SetDisabledState(_battleReadOnly);
        _skillBtn?.SetDisabledState(_battleReadOnly);
        GameLog.D(
            $"[OfficialFusion] character refresh loaded={loaded} readonly={_battleReadOnly} " +
            $"free={_free} pending={string.Join("/", _pend)}");
    }

    /// <summary>
    /// A changed value returns the danger color; an unchanged one returns null.
    /// </summary>
    internal static Color? ChangedValueColor(bool changed) => changed ? ClassicColorRules.DANGER : null;
}
