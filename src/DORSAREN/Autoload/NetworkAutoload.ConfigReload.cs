/*
 * Reloads static configuration for the current connection after a config change. It pulls all
 * static data bound to a session snapshot and connection generation, retrying once if the session
 * snapshot changed mid-pull under the same connection. When the pull can't be applied, it records
 * a pending reload generation and a deferred session reload for a later retry. Small helpers
 * cancel and dispose a token source atomically and log failures of fire-and-forget tasks.
 */
using Godot;
using System.Threading.Channels;
using Lordemex.SharedLogic.Network;
using DORSAREN.Net;
using DORSAREN.Network;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DORSAREN.Autoload;

public partial class NetworkAutoload : Node
{
    private async Task<ConfigReloadAttemptOutcome> ReloadConfigAsync(
        long reloadGen,
        SessionGenSnapshot reloadSnap,
        CancellationToken ct)
    {
        if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this))
            return ConfigReloadAttemptOutcome.DeferredOrAborted;

        // The connection closed or was replaced since the reload was requested, so the reload is
        // parked on the snapshot unless a kick is in progress.
        if (!IsOpen || ClientConnectionGen != reloadGen)
        {
            if (!_kickedCoordinator.IsKickedActive && reloadSnap.HasToken)
                _configReloadCoalescer.MarkSessionDeferredReload(reloadSnap);
            return ConfigReloadAttemptOutcome.DeferredOrAborted;
        }

        var currentSnap = reloadSnap;
        // At most two pulls: the second runs only when the first was not applied and the live
        // snapshot has moved to a different one with the same connection generation.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            bool pullApplied;
            SessionGenSnapshot now;
            try
            {
                pullApplied = await StaticDataClient.PullAllAsync(currentSnap, expectedConnGen: reloadGen, ct, requireFreshOrServerUnchanged: true);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return ConfigReloadAttemptOutcome.DeferredOrAborted;
            }
            catch (Exception ex)
            {
                GameLog.E("[NetworkAutoload] config_reloaded 重拉失败: " + ex.Message);
                // On failure, the pending generation and deferred marker carry the retry;
                // Succeeded is returned only while the connection, kick state and session all
                // still match.
                if (IsOpen && ClientConnectionGen == reloadGen)
                    Volatile.Write(ref _pendingConfigReloadConnGen, reloadGen);
                if (!_kickedCoordinator.IsKickedActive && currentSnap.HasToken)
                    _configReloadCoalescer.MarkSessionDeferredReload(currentSnap);
                return IsOpen && ClientConnectionGen == reloadGen && !_kickedCoordinator.IsKickedActive
                    && RuntimeDataStore.IsCurrentSession(currentSnap)
                    ? ConfigReloadAttemptOutcome.Succeeded
                    : ConfigReloadAttemptOutcome.DeferredOrAborted;
            }

            // Cancellation and connection changes are checked again because they may have happened
            // during the await.
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this))
                return ConfigReloadAttemptOutcome.DeferredOrAborted;

            if (!IsOpen || ClientConnectionGen != reloadGen)
            {
                if (!_kickedCoordinator.IsKickedActive && currentSnap.HasToken)
                    _configReloadCoalescer.MarkSessionDeferredReload(currentSnap);
                return ConfigReloadAttemptOutcome.DeferredOrAborted;
            }

            if (pullApplied && RuntimeDataStore.IsCurrentSession(currentSnap))
            {
                // Compare-exchange clears the pending generation only if it still holds this
                // reloadGen, so a newer value survives: pending 7 with reloadGen 6 stays 7.
                Interlocked.CompareExchange(ref _pendingConfigReloadConnGen, 0L, reloadGen);
                _configReloadCoalescer.TryConsumeSessionDeferredReload(currentSnap);
                EmitConfigReloaded();
                TaskRegistry.Instance?.RequestSync();
                return ConfigReloadAttemptOutcome.Succeeded;
            }

            now = RuntimeDataStore.CaptureSessionSnapshot();
            // A token-bearing snapshot with the same connection generation but different contents
            // means the session rotated during the pull, so retry against it.
            if (now.HasToken && now.ExternalConnectionGen == reloadGen && !now.Equals(currentSnap))
            {
                currentSnap = now;
                continue;
            }

            if (IsOpen && ClientConnectionGen == reloadGen)
                Volatile.Write(ref _pendingConfigReloadConnGen, reloadGen);
            if (!_kickedCoordinator.IsKickedActive && currentSnap.HasToken)
                _configReloadCoalescer.MarkSessionDeferredReload(currentSnap);
            return IsOpen && ClientConnectionGen == reloadGen && !_kickedCoordinator.IsKickedActive
                   && RuntimeDataStore.IsCurrentSession(currentSnap)
                ? ConfigReloadAttemptOutcome.Succeeded
                : ConfigReloadAttemptOutcome.DeferredOrAborted;
        }

        // Reached when the second attempt also hits the continue branch.
        return ConfigReloadAttemptOutcome.DeferredOrAborted;
    }

    /// <summary>原子切换并清空 CTS 引用，再 Cancel + Dispose。</summary>
    private static bool CancelAndDispose(ref CancellationTokenSource? cts)
    {
        // Exchange lets exactly one caller take the old source; a concurrent or repeated call sees
        // null and returns false.
        var old = Interlocked.Exchange(ref cts, null);
        if (old == null) return false;
        // Exceptions from Cancel and Dispose are ignored so the other step still runs.
        try { old.Cancel(); } catch { }
        try { old.Dispose(); } catch { }
        return true;
    }

    /// <summary>Fire-and-forget 任务的统一收尾入口。业务闭环已由调用方负责；这里只把非预期异常寄还给开发者，避免被静默丢弃。</summary>
    private static void RunObservedAsync(Task task, string operationName)
        => _ = ObserveTaskAsync(task, operationName);

    /// <summary>
    /// Cancellation is logged at debug level; any other exception is logged as an error with its
    /// type and message instead of being lost.
    /// </summary>
    private static async Task ObserveTaskAsync(Task task, string operationName)
    {
        try
        {
            await task;
        }
        catch (OperationCanceledException)
        {
            GameLog.D($"[NetworkAutoload] {operationName} 已取消");
        }
        catch (Exception ex)
        {
            GameLog.E($"[NetworkAutoload] {operationName} 未捕获异常 · {ex.GetType().Name}: {ex.Message}");
        }
    }
}
