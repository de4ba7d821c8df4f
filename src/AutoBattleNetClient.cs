using System;
using System.Threading;
using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Autoload;

/// <summary>
/// 自动战斗协议 · 客户端 wrapper · push/pull config + memberSkills。
///
/// 用法：
///   AutoBattleNetClient.PushConfig();          // fire-and-forget 改动后推送
///   await AutoBattleNetClient.PullConfig();    // 拉取服务端配置 + memberSkills
///
/// 设计：
///   - PushConfig 是 fire-and-forget · 失败不抛 · 仅记 GameLog
/// </summary>
public static class AutoBattleNetClient
{
    /// <summary>
    /// 推送配置 · fire-and-forget · 不阻塞调用方。
    ///
    /// _pushLock · 串行化同一时刻只让一条推送过 Send · 防旧推送后到覆盖新推送。
    ///
    /// forceEnabled：传入时覆盖快照中的 Enabled。
    /// </summary>
    public static async void PushConfig(bool? forceEnabled = null)
        => await PushConfigAsync(forceEnabled);

    /// <summary>
    /// 推送当前战局配置到服务端 · await 语义（推送完成才继续）· 供必须等推送结果的场景用。
    /// </summary>
    public static async Task<bool> PushConfigAsync(bool? forceEnabled = null)
    {
        // ⚠️ 必须最先快照(在进 _pushLock 等待之前)：若改在 await 之后再读，等锁期间开关可能已被改动 · 推上去的就不是调用时的值。
        bool snapEnabled = forceEnabled ?? AutoBattlePlanStore.AutoEnabled;
        await _pushLock.WaitAsync();
        try
        {
            var nxyq = NetworkAutoload.Instance;
            // Returns false without queuing a retry, so changes made while offline reach the
            // server only with a later push.
            if (nxyq == null || !nxyq.IsOpen) { GameLog.D("[自动战斗·上报] 未连服务器 · 跳(仅本地缓存)" ); return false; }

            var cfg = AutoBattlePlanStore.BuildServerConfigDto();
            // The snapshot taken before the lock overrides whatever Enabled the DTO was built
            // with, so the pushed value is the one from when the call was made.
            cfg.Enabled = snapEnabled;

            var resp = await nxyq.SendRequestAsync<AutoBattleConfigSetRequestDto, AutoBattleConfigSetResponseDto>(
                "auto_battle_config_set_request",
                new AutoBattleConfigSetRequestDto { Config = cfg });
            GameLog.D($"[自动战斗·上报服务端] enabled={cfg.Enabled}(snap·force={forceEnabled?.ToString() ?? "无"}) plans={cfg.Plans?.Count ?? 0} activeSnap={cfg.ActiveSnapshot?.Name ?? "无"} · resp={(resp == null ? "null" : resp.Success.ToString())}");
            // A null response counts as failure, the same as Success being false.
            return resp?.Success ?? false;
        }
        catch (Exception e)
        {
            GameLog.E("[自动战斗·上报异常] " + e.GetType().Name + " · " + e.Message);
            return false;
        }
        finally { _pushLock.Release(); }
    }

    /// <summary>
    /// 等已排队的推送全部完成。
    ///
    /// await _pushLock.WaitAsync() + Release · 排在所有进行中/已排队的 PushConfigAsync 之后
    /// · 返回时表示这些推送已经结束。
    /// </summary>
    public static async Task WaitForPendingPushAsync()
    {
        // Acquiring and immediately releasing the lock only returns after every push that already
        // holds or is queued on it has finished; pushes started after this call are not waited
        // for.
        await _pushLock.WaitAsync();
        _pushLock.Release();
    }

    /// <summary>
    /// 拉取服务端配置 + memberSkills · 覆盖本地。
    /// </summary>
    public static async Task PullConfig()
    {
        try
        {
            var nxyq = NetworkAutoload.Instance;
            if (nxyq == null || !nxyq.IsOpen) { GameLog.D("[自动战斗·拉取] 未连服务器 · 跳(用本地缓存)"); return; }

            var resp = await nxyq.SendRequestAsync<AutoBattleConfigGetRequestDto, AutoBattleConfigGetResponseDto>(
                "auto_battle_config_get_request", new AutoBattleConfigGetRequestDto());
            // A missing Config leaves both the local settings and the member skills untouched,
            // even if MemberSkills was sent.
            if (resp?.Config == null) {
                GameLog.D("[自动战斗·拉取] resp/config 空 · 保留本地");
                return;
            }
            // Settings are applied before skills and before the panel refresh, so the panel reads
            // the pulled enabled state and snapshot.
            AutoBattlePlanStore.ApplyServerConfig(resp.Config);
            AutoBattleMemberProvider.SetServerSkills(resp.MemberSkills);
            
            // 本地 config 拉取后 · enabled/snapshot 改变 · 刷新 UI 可见性
            AutoBattleStatusPanel.Instance?.SyncVisibilityCurrent();
            GameLog.D($"[自动战斗·拉取] memberSkills={(resp.MemberSkills?.Count ?? 0)} 组 · enabled={resp.Config.Enabled}");
        }
        catch (Exception e)
        {
            GameLog.E("[自动战斗·拉取异常] " + e.GetType().Name + " · " + e.Message);
        }
    }

    /// <summary>
    /// Count 1 of 1 makes it a mutex, so pushes reach the server one at a time and an older push
    /// cannot land after a newer one.
    /// </summary>
    private static readonly SemaphoreSlim _pushLock = new SemaphoreSlim(1, 1);
}
