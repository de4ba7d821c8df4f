/*
 * Holds part of UIManager's state: snapshots of party and pet vitals, settings and hover state,
 * the game's logical resolution and the UI scale presets. It also builds paired pet panels on
 * demand and handles the two results of the battle-exit confirmation modal. The accept handler
 * clears the pending confirmation and exits the battle only if the confirmation still refers to
 * the battle that is running now.
 */
using Godot;
using System.Collections.Generic;
using Lordemex.SharedLogic.Network.Dto.Game;


public partial class UIManager
{
    private readonly Dictionary<Node, bool> _preMovieHudChildVisibilities = new();

    // ── 组队 HP/MP 条数据快照（MemberHpUpdate 推送后存储，握放战斗状态加载）──
    private readonly HashSet<long> _loadingFullIds = new();
    private readonly Dictionary<long, PetListItemDto> _activePets = new();
    /// <summary>
    /// Per-id HP and MP tuple; _battlePetHp and _battleMemberRage below follow the same keying.
    /// </summary>
    private readonly Dictionary<long, (int CurHp, int MaxHp, int CurMp, int MaxMp)> _battleMemberHp = new();
    private readonly Dictionary<long, (int CurHp, int MaxHp, int CurMp, int MaxMp)> _battlePetHp = new();
    private readonly Dictionary<long, (int CurRage, int MaxRage)> _battleMemberRage = new();

    // ── 设置 Tab UI 状态 ──────────────────────────────────────────
    public int CurrentResolutionPresetIndex { get; private set; } = 5;

    public int EffectiveUiScalePercent { get; private set; } = 100;   // 设置并可手动覆盖的缩放

    // ── 悬停状态（R10：hover 成员才显示成员信息）────────────────────
    private int _hoverMemberIdx = -1;

    private string _lastBattleTipSig = "";
    private readonly HashSet<string> _inFlightSilentAckBattleIds = new(System.StringComparer.Ordinal);

    /// <summary>
    /// The logical game size, read by other code such as the world-stealth HUD to centre its strip.
    /// </summary>
    public static int GAME_W { get; private set; } = 1280;
    public static int GAME_H { get; private set; } = 960;

    private static readonly Color COLOR_HP = ClassicColorRules.VITAL_HP;
    private static readonly Color COLOR_MP = ClassicColorRules.VITAL_MP;
    private static readonly Color COLOR_RAGE = ClassicColorRules.VITAL_RAGE;
    private static readonly Color COLOR_EXP = ClassicColorRules.VITAL_EXP;

    /// <summary>
    /// The base window width adds ResolutionPresets.ChatTotal to the 1280-pixel game width.
    /// </summary>
    private static int _baseWinW = 1280 + ResolutionPresets.ChatTotal;
    private static int _baseWinH = 960;
    private static float _osDpiScale = 1f;

    /// <summary>
    /// After a leading 0, the entries run from 75 to 200 in steps of 5.
    /// </summary>
    public static readonly int[] UI_SCALE_PCTS = { 0, 75, 80, 85, 90, 95, 100, 105, 110, 115, 120, 125, 130, 135, 140, 145, 150, 155, 160, 165, 170, 175, 180, 185, 190, 195, 200 };

    private BasePanel CreatePetPanelPair(int qualWinId, string petName, string qualName)
    {
        // The pet window id is 36 when the qual window id is 37 and 16 otherwise.
        var pp = new PetPanel { WindowId = qualWinId == 37 ? 36 : 16, Name = petName, Visible = false };
        pp.AnchorLeft = 0f; pp.AnchorTop = 0f; pp.AnchorRight = 0f; pp.AnchorBottom = 0f;
        // Integer-centres the 600-pixel-wide panel; at GAME_W 1280 its left offset is 340.
        pp.OffsetLeft = (GAME_W - 600) / 2;
        pp.OffsetTop = 160f;
        hudLayer.AddChild(pp);
        var qp = new PetQualPanel { WindowId = qualWinId, Name = qualName, Visible = false };
        qp.AnchorLeft = 0f; qp.AnchorTop = 0f; qp.AnchorRight = 0f; qp.AnchorBottom = 0f;
        // Both panels are added in the same call; the qual panel is registered under qualWinId and
        // then attached to the pet panel.
        hudLayer.AddChild(qp);   // 同 spawn 一帧建，零掉帧
        windowManager.RegisterInstance(qualWinId, qp);
        pp.AttachQual(qp);
        GameLog.D($"[UI] PetPanel 懒建 · pet='{petName}' + qual='{qualName}'(ID={qualWinId})");
        return pp;
    }

    private void OnBattleExitConfirmAccepted()
    {
        // Captures the pending values, then clears the fields before any check, so the modal state
        // is reset even when the result is discarded.
        var sid = _battleExitConfirmSessionId;
        var battleNode = _battleExitConfirmBattleNode;
        _battleExitConfirmModal = null;
        _battleExitConfirmSessionId = null;
        _battleExitConfirmBattleNode = null;
        // A result that arrives after the battle has ended is dropped.
        if (!IsInBattle() && !_inBattleUiMode)
        {
            // 已脱离战斗：忽略过期确认结果。
            return;
        }

        if (battleNode != null)
        {
            var currentBattle = GetTree()?.Root.FindChild("BattleContent", true, false);
            // Drops the result when the captured node was freed or another BattleContent node has
            // replaced it.
            if (!GodotObject.IsInstanceValid(battleNode) || !ReferenceEquals(currentBattle, battleNode))
            {
                return;
            }
        }

        // An empty session id skips this check; otherwise the battle session must still match.
        if (!string.IsNullOrEmpty(sid) && !string.Equals(ResolveCurrentBattleSessionId(), sid, System.StringComparison.Ordinal))
        {
            return;
        }
        // 撤离超时判负由服务端护栏兜底；客户端只提交确认退出。
        SceneManager.Instance?.ExitBattle();
    }

    private void OnBattleExitConfirmCancelled()
    {
        // Cancelling only clears the pending confirmation; the battle continues.
        _battleExitConfirmModal = null;
        _battleExitConfirmSessionId = null;
        _battleExitConfirmBattleNode = null;
    }
}
