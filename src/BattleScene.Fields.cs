/*
 * Holds the state of a Godot battle scene that plays back server event streams one after another.
 * It covers the incoming stream queue, unit entities and instance ids keyed by unit number,
 * buffered damage and HP values, lists of effects and floating text playing at once, and static
 * speed settings shared by every scene.
 */
using Godot;
using System.Collections.Generic;
using Lordemex.SharedLogic.Network.Serialization;
using Lordemex.SharedLogic.BattleProcess;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.Client.Battle.UI;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.BattleProcess.Scene;
using Lordemex.SharedLogic.BattleProcess.Stream;

/// <summary>
/// 战斗场景：
/// - 接收服务端 BattleEventStream，逐次顺序回放。
/// </summary>
public partial class BattleScene : Node2D
{
    private string            _pendingSettleFlag   = string.Empty;
    /// <summary>
    /// Static, so one value is shared by all BattleScene instances; it starts at 1.0f.
    /// </summary>
    public static float 全局速度倍率 = 1.0f;
    public static float BattleSpeedBoost = 0f;
    private string _lastHoverPreviewStateKey = "NONE|0";
    private readonly List<Lordemex.Client.Battle.UI.OfficialBattleActionBar.UnitEntry> _officialBarEntries = new();
    private readonly List<BattleUnitEntity> _officialStatusUnits = new();
    private int _officialBattleRound = 1;
    private readonly Dictionary<int, BattleUnitEntity> _unitEntityMap = new();
    /// <summary>
    /// A HashSet, so recording the same unit number twice keeps a single entry.
    /// </summary>
    private readonly HashSet<int> _removedUnitNumbers = new();
    private readonly List<int> _currentHitTargetUnits = new();
    private readonly Dictionary<int, int> _pendingDamageMap = new();
    /// <summary>
    /// Paired with the next dictionary; both hold buffered int values keyed by int until they are
    /// applied.
    /// </summary>
    private readonly Dictionary<int, int> _pendingHpUpdates = new();
    private readonly Dictionary<int, int> _pendingHpUpdatesMax = new();
    // 其他映射字典
    private readonly Dictionary<int, string> _numberToInstanceId = new();
    private readonly Dictionary<int, int> _unitActionCount = new();
    private readonly Dictionary<int, Dictionary<string, double>> _lastDumpByUnit = new();

    /// <summary>
    /// 战场诊断摘要
    /// </summary>
    public sealed partial record BattleDiagnosticSummary(
        string BattleId,
        int Round,
        string Phase,
        int UnitCount,
        int AllyAliveCount,
        int EnemyAliveCount,
        string CurrentActor,
        string RecentActionSummary
    );

    /// <summary>
    /// Static and guarded by the lock object below, so every instance and thread sees one flag.
    /// </summary>
    private static bool _clientBannerPrinted = false;
    private static readonly object _clientBannerLock = new object();

    private readonly List<MultiCastEntryDto> _lihunQueue = new();

    // ── 并列施术特效栈 ──
    private readonly List<BattleEffectPlayer> _activeSplices = new();
    // ── 并列施术术素特效栈 ──
    private readonly List<BattleEffectPlayer> _activeSpellEffects = new();
    // ── 并列浮动文字栈 ──
    private readonly List<Godot.Node> _activeFloatTexts = new();

    /// <summary>
    /// A FIFO queue, so streams are taken out in the order they were added.
    /// </summary>
    private readonly Queue<BattleEventStream> _streamQueue = new();
    private string _currentCastSkillId = string.Empty;
}
