/*
 * Declares the contract the client uses to run a battle session: callers start or resume a battle,
 * submit actions, advance steps and acknowledge sequences, and results come back through events
 * such as the UI flow, the event stream, snapshots and settlement updates. Query members expose
 * the current snapshot, usable skills, items, summonable pets, unit HP/MP and formation data. A
 * few members carry default bodies, so an implementation that lacks action-bar windows, previews
 * or rejection reporting still compiles and returns neutral values.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lordemex.SharedLogic.BattleProcess.Protocol;
using Lordemex.SharedLogic.BattleProcess.Stream;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Client.Services;

public interface IBattleService
{
    bool IsInBattle { get; }
    void StartBattle(BattleStartContext ctx);
    void ResumeBattle(BattleSessionStartResponseDto battle);
    void NotifyBattleReady();
    void SetPendingWildBattle(StartPartyBattleResponseDto battle);
    void SubmitAction(object actor, object action);
    void RequestAutoResolve(string actorInstanceId);
    event Action<object> OnBattleEnd;
    event Action<string> OnStartBattleFailed;
    event Action OnFlowCompleted;
    event Action<UIFlow> OnUIFlowReceived;
    event Action<BattleEventStream> OnEventStreamReceived;
    event Action<BattleSessionSnapshotDto> OnBattleSnapshotReady;
    BattleSessionSnapshotDto? GetSnapshot();
    event Action<string> OnPlayerActionRequired;
    string? GetPendingPlayerActorInstanceId();
    bool MoreActionsPending { get; }
    int NextActorMultiCastCount { get; }
    void SetPendingMultiCast(System.Collections.Generic.List<MultiCastEntryDto> queue);
    void AdvanceStep();
    void NotifyContentContinue(string battleId);
    void NotifyFlowCompleted();
    void NotifyClientAckSequenceEnd(string sequenceKey);
    /// <summary>
    /// When instanceId is omitted it is 0; the string-keyed overloads that follow take the actor
    /// instance id as text instead.
    /// </summary>
    IReadOnlyList<Lordemex.SharedLogic.BattleProcess.Scene.SkillSummaryData> GetAvailableSkills(int instanceId = 0);
    IReadOnlyList<Lordemex.SharedLogic.BattleProcess.Scene.SkillSummaryData> GetAvailableSkillsByInstanceId(string instanceId);
    IReadOnlyList<Lordemex.SharedLogic.BattleProcess.Scene.SkillSummaryData> GetEquipSpecialsByInstanceId(string instanceId);
    IReadOnlyList<Lordemex.SharedLogic.BattleProcess.Scene.ItemSummaryData> GetAvailableItems(int instanceId = 0);
    IReadOnlyList<SummonablePetDto> GetSummonablePets();
    Lordemex.SharedLogic.BattleProcess.Scene.SkillClientHintData GetSkillClientHint(string skillId);
    void NotifyBattleEnded();
    /// <summary>
    /// The elapsed time is passed in milliseconds as a long.
    /// </summary>
    void Tick(long deltaMs);
    /// <summary>
    /// Returns null when no HP/MP data is available for that unit number.
    /// </summary>
    UnitHpMpData? GetUnitHpMp(int unitNumber);
    IReadOnlyList<StatusDisplayMetaDto> GetAllStatusDefinitions();
    FormationDisplayData? GetFormationDisplay();
    void CycleFormation(int side);

    /// <summary>最近一次战斗结算摘要；SettlementSummaryHud 在 BattleResult/Victory/Defeat 切入后读此值渲染 HUD。</summary>
    BattleSettlementSummaryDto? PendingSettlement { get; }

    /// <summary>战斗结算摘要更新事件；战斗中→结算中切换时 HUD 订阅以首次绘制。</summary>
    event Action<BattleSettlementSummaryDto?> OnSettlementUpdated;

    /// <summary>等待服务端下发的结束态/过渡态，超时后保持当前界面以便继续查询结算。</summary>
    Task WaitForPendingBattleEndSyncAsync(int timeoutMs = 5500);

    /// <summary>查询当前账号最近一场未失效的 pending 结算；battleId 为空时按账号自动匹配。</summary>
    Task<GetLatestPendingSettlementResponseDto> QueryLatestPendingSettlementAsync(string? battleId = null);

    /// <summary>客户端确认已知悉结算，让服务端将本账号退出战斗。</summary>
    Task<AckBattleSettlementResponseDto> AckSettlementAsync(string battleId);

    /// <summary>倒地/濒危玩家点击确认复活后提交复活请求。</summary>
    Task<ConfirmDefeatReviveResponseDto> ConfirmReviveAsync(string battleId, string optionId = "reincarnation_1125");

    /// <summary>默认返回 0；由覆盖行动条窗口的客户端服务提供真实 seq。</summary>
    long CurrentActionWindowSeq => 0;

    /// <summary>默认返回 null；由覆盖行动条窗口的客户端服务提供下一所属阵营。</summary>
    string? NextActorWindowKind => null;

    /// <summary>按服务端提供的精确预测键解析行动条快照；默认返回 null。</summary>
    Task<BattleActionBarPreviewResponseDto> RequestActionBarPreviewAsync(
        BattleActionBarPreviewRequestDto request)
        => Task.FromResult<BattleActionBarPreviewResponseDto>(null);

    /// <summary>服务端拒绝本地行动提交时触发；默认实现不触发。</summary>
    event Action<BattleSessionActionResponseDto> OnActionRejected
    {
        // Empty accessors make subscribing through this default a no-op: no handler is stored, so
        // nothing can ever be raised unless an implementation supplies its own add and remove.
        add {}
        remove {}
    }
}

/// <summary>
/// Value returned by GetFormationDisplay. Record equality compares each field, with Units compared
/// by list reference. Summary may be left out and is then null.
/// </summary>
public sealed record FormationDisplayData(
    string Side1,
    string Side2,
    IReadOnlyList<FormationUnitInfo> Units,
    FormationSummaryDto? Summary = null);
