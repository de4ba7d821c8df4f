/*
 * Battle-layer actions after a reconnect; None is the zero default.
 */
namespace DORSAREN.Network;

/// <summary>重连后战斗层的对账动作。</summary>
public enum BattleReconnectReconcileAction
{
    None = 0,
    RestoreActiveBattleDisplay,
    CleanupResidualBattleAndReturnOverworld,
    CleanupAndFailReconnect,
}
