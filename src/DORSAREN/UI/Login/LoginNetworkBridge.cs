/*
 * Handles login, registration and activation binding between the login UI and the network autoload
 * singleton, turning server replies into result objects with user-facing error text. Each request
 * method first checks cancellation and that the connection is open, then records the client
 * connection generation. It sends a raw request that requires that generation, and after the await
 * checks cancellation and the generation again before it reads the reply. LoginAsync goes further:
 * it binds the session token, seeds login data, pulls catalogs, commits to the client store, then
 * applies permissions, inventory and buffered pushes. Its finally block rolls all of this back
 * unless loginCommittedSuccess was set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN;
using DORSAREN.Net;
using DORSAREN.Network;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Auth;
using Lordemex.SharedLogic.Network.Serialization;

namespace DORSAREN.UI.Login;

/// <summary>登录/注册 UI 与 <see cref="Autoload.NetworkAutoload"/> / 会话目录之间的桥接。</summary>
public static class LoginNetworkBridge
{
    /// <summary>登录 RPC 的应用层超时上限（毫秒）。</summary>
    public const int LoginRequestTimeoutMs = 15_000;

    /// <summary>
    /// Local fallback text for server error codes; ResolveError reads it only when the server sent
    /// no message of its own.
    /// </summary>
    private static readonly Dictionary<int, string> ErrorMessages = new()
    {
        { (int)ErrorCode.InvalidPayload, "请求参数有误" },
        { (int)ErrorCode.Unauthorized, "未登录,请先登录" },
        { (int)ErrorCode.RateLimited, "操作过于频繁,请稍后再试" },
        { (int)ErrorCode.ActivationCodeNotFound, "激活码无效或不存在" },
        { (int)ErrorCode.ActivationCodeAlreadyUsed, "激活码已被使用" },
        { (int)ErrorCode.QqMismatch, "QQ 号与激活码绑定不一致" },
        { (int)ErrorCode.AccountAlreadyBoundActivation, "该 QQ 已注册账号,请直接登录" },
        { (int)ErrorCode.UsernameAlreadyTaken, "用户名已被占用,请换一个" },
        { (int)ErrorCode.PasswordFormatInvalid, "密码格式错误(至少 6 位)" },
        { (int)ErrorCode.LoginAccountNotFound, "账号不存在,请检查或注册" },
        { (int)ErrorCode.LoginPasswordWrong, "密码错误" },
        { (int)ErrorCode.LoginAccountBanned, "您已被封禁" },
        { (int)ErrorCode.LoginAccountNotActivated, "账号未激活,请用激活码绑定 QQ" },
        { (int)ErrorCode.BindActivationAccountAlreadyActivated, "账号已激活,无需重复绑定" },
        { (int)ErrorCode.InviteCodeInvalid, "邀请码无效或不可用" },
        { (int)ErrorCode.InternalError, "服务端内部错误,请稍后再试" },
        { (int)ErrorCode.RegisterPersistFailed, "服务端事务失败,请稍后再试" },
    };

    /// <summary>
    /// Outcome of LoginAsync. SessionSnapshot and ConnectionGen are set only on the success path;
    /// failures leave them at their defaults.
    /// </summary>
    public class LoginResult
    {
        public bool Success { get; init; }
        public LoginResponseDto? Response { get; init; }
        public string? ErrorMessage { get; init; }
        /// <summary>账号已在数据库创建,但尚未绑定激活码 / QQ(code=2020)。LoginForm 据此切到"激活并绑定"子面板。</summary>
        public bool NeedActivation { get; init; }

        public SessionGenSnapshot SessionSnapshot { get; init; }

        public long ConnectionGen { get; init; }
    }

    /// <summary>
    /// Outcome of BindActivationAsync; a success carries no payload, only the flag.
    /// </summary>
    public class BindActivationResult
    {
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }
    }

    /// <summary>调用方在 RegisterResult.Success==true 后:Response 包含 account_id + session_token。</summary>
    public class RegisterResult
    {
        public bool Success { get; init; }
        public RegisterResponseDto? Response { get; init; }
        public string? ErrorMessage { get; init; }
    }

    /// <summary>
    /// A non-empty server message always wins over the table. For example, code 9999 with a null
    /// message is not in the table and gives "未知错误(code=9999)".
    /// </summary>
    public static string ResolveError(int code, string? serverMessage)
    {
        if (!string.IsNullOrEmpty(serverMessage))
            return serverMessage!;
        return ErrorMessages.TryGetValue(code, out var msg) ? msg : $"未知错误(code={code})";
    }

    /// <param name="errorMsg"><c>null</c>：请求超时（无响应）</param>
    public static string ParseError(GameMessage? errorMsg)
    {
        // A null message comes from a request that timed out.
        if (errorMsg == null)
            return "无响应或超时";
        var err = NetworkSerializer.DeserializePayload<Lordemex.SharedLogic.Network.Dto.Common.ErrorDto>(errorMsg.Payload);
        // A payload that does not yield an ErrorDto gets fixed text instead of going through
        // ResolveError.
        if (err == null)
            return "服务端返回了无效错误响应";
        return ResolveError(err.Code, err.Message);
    }

    /// <summary>LoginForm 的「绑定激活码」按钮调用。成功后客户端可直接登录。</summary>
    public static async Task<BindActivationResult> BindActivationAsync(
        string username, string password, string activationCode, string qq,
        CancellationToken ct = default)
    {
        // Cancellation is checked before the network is touched, so a request cancelled in advance
        // never goes out.
        if (ct.IsCancellationRequested)
            return new BindActivationResult { Success = false, ErrorMessage = "激活已取消" };
        var net = DORSAREN.Autoload.NetworkAutoload.Instance;
        // The null-conditional covers both a missing autoload instance and a closed connection.
        if (net?.IsOpen != true)
            return new BindActivationResult { Success = false, ErrorMessage = "未连接服务器" };

        // Captured before sending. The request is bound to this generation, and the check after
        // the await rejects a reply that lands after a reconnect.
        var bindConnGen = net.ClientConnectionGen;
        var request = new BindActivationRequestDto
        {
            Username = username,
            Password = password,
            ActivationCode = activationCode,
            Qq = qq,
        };

        // Fixed 5-second timeout, shorter than the login limit.
        var response = await net.SendRequestRawAsync(
            "bind_activation_request", request, timeoutMs: 5000, ct,
            requiredConnectionGen: bindConnGen);

        // Checks run in order: cancellation, then a generation change, then timeout. A cancelled
        // call reports cancellation even if a reply arrived.
        if (ct.IsCancellationRequested)
            return new BindActivationResult { Success = false, ErrorMessage = "激活已取消" };
        if (!net.IsOpen || net.ClientConnectionGen != bindConnGen)
            return new BindActivationResult { Success = false, ErrorMessage = "服务器连接已断开" };

        // Null here means timeout, because the disconnect case was already ruled out above.
        if (response == null)
            return new BindActivationResult { Success = false, ErrorMessage = "激活请求超时" };

        if (response.Type == "error")
            return new BindActivationResult { Success = false, ErrorMessage = ParseError(response) };

        var bind = NetworkSerializer.DeserializePayload<BindActivationResponseDto>(response.Payload);
        // A reply with Success=false is reported the same way as an undecodable one.
        if (bind == null || !bind.Success)
            return new BindActivationResult { Success = false, ErrorMessage = "激活响应解析失败" };

        GameLog.D($"[LoginNetworkBridge] 激活绑定成功 · username={username} · qq={qq}");
        return new BindActivationResult { Success = true };
    }

    /// <summary>LoginForm 的「注册」按钮调用。</summary>
    public static async Task<RegisterResult> RegisterAsync(
        string activationCode, string qq, string username, string password,
        string? inviteCode = null,
        CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
            return new RegisterResult { Success = false, ErrorMessage = "注册已取消" };
        var net = DORSAREN.Autoload.NetworkAutoload.Instance;
        if (net?.IsOpen != true)
            return new RegisterResult { Success = false, ErrorMessage = "未连接服务器" };

        var regConnGen = net.ClientConnectionGen;
        // Blank invite codes become null and others are trimmed, e.g. " AB12 " becomes "AB12" and
        // "   " becomes null.
        var inv = string.IsNullOrWhiteSpace(inviteCode) ? null : inviteCode.Trim();
        var request = new RegisterRequestDto
        {
            ActivationCode = activationCode,
            Qq = qq,
            Username = username,
            Password = password,
            InviteCode = inv,
        };

        var response = await net.SendRequestRawAsync(
            "register_request", request, timeoutMs: 5000, ct,
            requiredConnectionGen: regConnGen);

        if (ct.IsCancellationRequested)
            return new RegisterResult { Success = false, ErrorMessage = "注册已取消" };
        if (!net.IsOpen || net.ClientConnectionGen != regConnGen)
            return new RegisterResult { Success = false, ErrorMessage = "服务器连接已断开" };

        if (response == null)
            return new RegisterResult { Success = false, ErrorMessage = "注册请求超时" };

        if (response.Type == "error")
            return new RegisterResult { Success = false, ErrorMessage = ParseError(response) };

        var data = NetworkSerializer.DeserializePayload<RegisterResponseDto>(response.Payload);
        if (data == null || !data.Success)
            return new RegisterResult { Success = false, ErrorMessage = "注册响应解析失败" };

        GameLog.D($"[LoginNetworkBridge] 注册成功 · account_id={data.AccountId}");
        return new RegisterResult { Success = true, Response = data };
    }

    /// <summary>
    /// 登录：绑定会话 token、写入登录最小化数据、拉取进图目录，再提交角色、权限与背包等状态；任一步失败即回滚。
    /// </summary>
    public static async Task<LoginResult> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
            return new LoginResult { Success = false, ErrorMessage = "登录已取消" };
        var net = DORSAREN.Autoload.NetworkAutoload.Instance;
        if (net?.IsOpen != true)
            return new LoginResult { Success = false, ErrorMessage = "未连接服务器" };

        // The generation and HTTP base URL are read before any await, so the token bound later is
        // tied to this connection's address.
        var loginConnGen = net.ClientConnectionGen;
        string serverHttpForLogin = net.ServerHttpBaseUrl;
        // Config limits, permission handlers and push buffering are prepared before the request.
        // Pushes arriving before the commit are held by generation, then either replayed near the
        // end or dropped in finally.
        net.ClearPendingConfigReloadLimitsForConnection(loginConnGen);
        Net.AccountPermissionClient.EnsurePushHandlersRegistered();
        DORSAREN.Autoload.ClientStore.Instance?.BeginLoginPushBuffering(loginConnGen);

        // These flags tell the finally block how far the login got. loginSnap stays default until
        // a token is bound.
        var loginSnap = default(SessionGenSnapshot);
        bool loginCommittedSuccess = false;
        bool loginCatalogPullStarted = false;
        // Starts true, so every failure closes the socket in finally. Only a definite server
        // rejection (an error reply or Success=false) clears it and keeps the connection.
        bool permissionPushInFlightForRollback = true;

        try
        {
        var request = new LoginRequestDto
        {
            Username = username,
            Password = password,
            ClientSessionId = GameLog.CurrentSessionId,
        };

        var response = await net.SendRequestRawAsync(
            "login_request", request, timeoutMs: LoginRequestTimeoutMs, ct,
            requiredConnectionGen: loginConnGen);

        // Returns inside the try still run the finally rollback.
        if (ct.IsCancellationRequested)
        {
            return new LoginResult { Success = false, ErrorMessage = "登录已取消" };
        }
        if (!net.IsOpen || net.ClientConnectionGen != loginConnGen)
        {
            return new LoginResult { Success = false, ErrorMessage = "服务器连接已断开" };
        }

        // The text quotes 15 seconds to match LoginRequestTimeoutMs; change both together.
        if (response == null)
            return new LoginResult { Success = false, ErrorMessage = "登录请求超时（超过 15 秒），请检查网络或稍后重试" };

        if (response.Type == "error")
        {
            permissionPushInFlightForRollback = false;
            var err = NetworkSerializer.DeserializePayload<Lordemex.SharedLogic.Network.Dto.Common.ErrorDto>(response.Payload);
            // A missing ErrorDto falls back to code 0, which then goes through ResolveError with a
            // null message.
            int code = err?.Code ?? 0;
            return new LoginResult
            {
                Success = false,
                ErrorMessage = ResolveError(code, err?.Message),
                // 「账号已创建但未激活」走特殊分支:LoginForm 据此切到激活面板而不是当作普通登录失败
                NeedActivation = code == (int)ErrorCode.LoginAccountNotActivated,
            };
        }

        var data = NetworkSerializer.DeserializePayload<LoginResponseDto>(response.Payload);
        // Taken for every decoded non-error reply, before the null check. ApplySnapshot and the
        // push replay use it to order permission pushes against this snapshot.
        var loginPermSeq = net.ConsumePermissionResponseRxSeq(loginConnGen, response.Seq);
        // Unlike the Success=false branch, an undecodable reply leaves the socket-close flag set.
        if (data == null)
            return new LoginResult { Success = false, ErrorMessage = "登录响应解析失败" };
        if (!data.Success)
        {
            permissionPushInFlightForRollback = false;
            return new LoginResult { Success = false, ErrorMessage = "登录响应解析失败" };
        }

        // Re-checked because time has passed since the last check; the token must not be bound to
        // a stale connection.
        if (ct.IsCancellationRequested || !net.IsOpen || net.ClientConnectionGen != loginConnGen)
        {
            return new LoginResult
            {
                Success = false,
                ErrorMessage = ct.IsCancellationRequested ? "登录已取消" : "服务器连接已断开",
            };
        }

        // From here loginSnap carries the token. Every later failure must clear it, which is done
        // here or in finally through TryClearSessionIfCurrent.
        loginSnap = Net.StaticDataClient.BindSessionToken(data.SessionToken, data.AccountId, loginConnGen, serverHttpForLogin);
        net.ApplyResponseLimitsWithPendingConfigReload(loginConnGen, data.RuntimeQueryLimits);
        // 先写入登录最小化数据，再拉取进图目录。
        Net.StaticDataClient.SeedLoginEssentials(
            data.CurrentMapId,
            data.TileManifest,
            data.MapBgm,
            data.CatalogVersions,
            loginSnap);
        // Setting the flag right after the start makes finally always end the pull, draining
        // pending work only on success.
        net.BeginLoginInitialCatalogPull(loginConnGen, loginSnap);
        loginCatalogPullStarted = true;

        bool pullOk;
        try
        {
            // requireFreshOrServerUnchanged is false, so the pull at login does not need to be
            // fresh or unchanged on the server.
            pullOk = await Net.StaticDataClient
                .PullAllAsync(loginSnap, loginConnGen, ct, requireFreshOrServerUnchanged: false);
        }
        catch (OperationCanceledException)
        {
            Net.StaticDataClient.TryClearSessionIfCurrent(loginSnap);
            return new LoginResult { Success = false, ErrorMessage = "登录已取消" };
        }
        catch (InvalidOperationException ex)
        {
            Net.StaticDataClient.TryClearSessionIfCurrent(loginSnap);
            GameLog.E($"[LoginNetworkBridge] 进图目录失败: {ex.Message}");
            // Success is left at its default false, and the exception text is shown as is.
            return new LoginResult { ErrorMessage = ex.Message };
        }
        // IsCurrentSession catches the case where a newer login replaced this token while the pull
        // was awaited.
        if (!pullOk || ct.IsCancellationRequested || !net.IsOpen || net.ClientConnectionGen != loginConnGen
            || !Net.StaticDataClient.IsCurrentSession(loginSnap))
        {
            Net.StaticDataClient.TryClearSessionIfCurrent(loginSnap);
            return new LoginResult
            {
                Success = false,
                ErrorMessage = ct.IsCancellationRequested
                    ? "登录已取消"
                    : "会话已失效或服务器连接已断开",
            };
        }

        // 预校验 data.Characters 中无空项，再原子提交登录会话。
        var charactersOk = data.Characters != null;
        // One null entry fails the login, e.g. [a, null] gives "登录角色数据异常" unless the call was
        // cancelled.
        if (charactersOk)
            foreach (var c in data.Characters!)
                if (c == null) { charactersOk = false; break; }

        var store = DORSAREN.Autoload.ClientStore.Instance;
        // A missing store, or a commit the store refuses, produces the "replaced by newer login"
        // message.
        if (!charactersOk || ct.IsCancellationRequested || store == null
            || !store.TryCommitLoginSession(
                loginSnap,
                loginConnGen,
                data.Characters,
                data.PartyLayout,
                data.IsAdmin,
                data.PartyFormation,
                data.HudSkin,
                data.FollowTeammates))
        {
            Net.StaticDataClient.TryClearSessionIfCurrent(loginSnap);
            return new LoginResult
            {
                Success = false,
                ErrorMessage = ct.IsCancellationRequested
                    ? "登录已取消"
                    : (!charactersOk ? "登录角色数据异常" : "会话已失效或已被更新登录替换"),
            };
        }

        // From the commit onward, every step is guarded by the local check at the end of the try.
        // It requires no cancellation, the same open generation, and this snapshot being current
        // in both the static data client and the store.
        if (!ReadyForOptionalLoginFollowUp())
        {
            return new LoginResult
            {
                Success = false,
                ErrorMessage = ct.IsCancellationRequested
                    ? "登录已取消"
                    : "会话已失效或服务器连接已断开",
            };
        }

        // 缓存登录时的世界位置。
        Lordemex.Client.ContentPlay.ContentPlayer.CacheWorldPlacement(data.WorldPose);

        // 写入登录返回的已学 formations
        store.UpdateLearnedFormations(data.LearnedFormations);

        // 先确保推送回调已注册，再按登录应答序号应用权限快照。
        Net.AccountPermissionClient.EnsurePushHandlersRegistered();
        // Applied before the push replay, so buffered permission pushes can be compared against
        // loginPermSeq.
        Net.AccountPermissionClient.ApplySnapshot(data.FeaturePermissions, loginConnGen, loginPermSeq);
        // Checked again before inventory, storage and wallet are written, so they are never
        // applied to a session that has gone stale.
        if (!ReadyForOptionalLoginFollowUp())
        {
            return new LoginResult
            {
                Success = false,
                ErrorMessage = ct.IsCancellationRequested
                    ? "登录已取消"
                    : "会话已失效或服务器连接已断开",
            };
        }
        // 背包/仓库/钱包在会话提交后写入
        Net.StateApplier.ApplyInventory(data.Inventory);
        Net.StateApplier.ApplyStorage(data.Storage);
        Net.StateApplier.ApplyWallet(data.Wallet);

        // Replays buffered pushes and stops buffering. A refusal here still rolls back the
        // committed login.
        if (!store.ReplayAndEndLoginPushBuffering(loginConnGen, loginPermSeq, loginSnap)
            || !ReadyForOptionalLoginFollowUp())
        {
            return new LoginResult
            {
                Success = false,
                ErrorMessage = ct.IsCancellationRequested
                    ? "登录已取消"
                    : "会话已失效或服务器连接已断开",
            };
        }
        // Set before the work that follows, so a throw from the background sync leaves the commit
        // in place. finally then ends the catalog pull with draining allowed.
        loginCommittedSuccess = true;

        // Background sync is only started for a fully committed session, using the catalog
        // versions the login returned.
        StaticDataClient.StartWorldBackgroundSync(loginSnap, loginConnGen, data.CatalogVersions);

        try
        {
            // Errors are caught and logged as a warning, so a sync request failure cannot undo the
            // committed login.
            TaskRegistry.Instance?.RequestSync();
        }
        catch (Exception ex)
        {
            GameLog.W($"[LoginNetworkBridge] 登录后 TaskRegistry.RequestSync 异常（已隔离，不影响已提交登录）: {ex.Message}");
        }

        GameLog.D($"[LoginNetworkBridge] 登录成功 · account_id={data.AccountId} · is_first_login={data.IsFirstLogin} · characters.count={data.Characters?.Count ?? 0}");
        // The snapshot and generation let the caller tie later work to this exact session.
        return new LoginResult
        {
            Success = true,
            Response = data,
            SessionSnapshot = loginSnap,
            ConnectionGen = loginConnGen,
        };

        // 未取消、连接未换代且会话仍为当前已提交会话时，才继续登录后续步骤
        bool ReadyForOptionalLoginFollowUp()
            => !ct.IsCancellationRequested && net.IsOpen
               && net.ClientConnectionGen == loginConnGen
               && StaticDataClient.IsCurrentSession(loginSnap)
               && store?.IsCommittedSessionCurrent(loginSnap) == true;
        }
        finally
        {
            // Rollback order: drop buffered pushes, then undo the store commit, then the session
            // token and catalog consumers, then the catalog pull, then the socket.
            if (!loginCommittedSuccess)
            {
                DORSAREN.Autoload.ClientStore.Instance?.DiscardLoginPushBuffer(loginConnGen);
                // The store is only rolled back when a token was bound, since before that there is
                // nothing to undo.
                if (loginSnap.HasToken)
                    DORSAREN.Autoload.ClientStore.Instance?.RollbackFailedLoginIfMatching(loginSnap);
                // Published catalog consumers are cleared only when this call did not clear its
                // own token and no session token is active. A newer session's consumers therefore
                // stay.
                if (!(loginSnap.HasToken && StaticDataClient.TryClearSessionIfCurrent(loginSnap))
                    && !StaticDataClient.HasActiveSessionToken())
                    StaticDataClient.ClearPublishedCatalogConsumers();
                // Draining is not allowed here, so pending catalog work from the failed login is
                // not processed.
                if (loginCatalogPullStarted)
                    net.EndLoginInitialCatalogPull(loginConnGen, loginSnap, allowDrainPending: false);
                // Closing the socket discards in-flight permission pushes that no longer have a
                // session to apply to.
                if (permissionPushInFlightForRollback)
                    net.CloseSocketOnLoginRollback(loginConnGen, loginSnap, "login_rollback");
            }
            else if (loginCatalogPullStarted)
                net.EndLoginInitialCatalogPull(loginConnGen, loginSnap, allowDrainPending: true);
        }
    }
}
