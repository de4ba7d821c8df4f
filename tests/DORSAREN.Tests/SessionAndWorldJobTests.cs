/*
 * Checks the engine-free client rules behind login, session upkeep, world entry, the minimap and
 * feature permissions, each test calling one helper class directly with hand-picked inputs. Two
 * fakes stand in for the engine in the session tests. Clock is a monotonic clock whose time moves
 * only when a test or the fake transport moves it. Transport scripts the reconnect RPC replies and
 * records every backoff delay and forced abort. OfficialMinimapAssets and AccountPermissionClient
 * are called through static members, so what one test applies to them stays in place for any later
 * test in the same process.
 */
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.Network;
using DORSAREN.UI.Login;
using Godot;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Common;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Serialization;
using Xunit;

namespace DORSAREN.Tests;

// Jobs 1-6 of start-and-jobs.md §2 (login, session, world entry, walking, minimap, flight) and the
// passive services, through the engine-free classes they rest on.
public class SessionAndWorldJobTests
{
    /// <summary>
    /// A session snapshot shared by the catalog tests: generation 1, account 42, token "tok",
    /// external connection generation 0, and an HTTP base already in origin form.
    /// </summary>
    private static readonly SessionGenSnapshot Acct42 = new(1, 42, "tok", 0, "http://game.example:20290");

    // ---------- 1. Log in / register / activate ----------

    [Fact]
    public void Login_ErrorReplyShowsServerTextElseTheLocalMessageForItsCode()
    {
        // Builds an "error" message whose payload is a serialized ErrorDto, so ParseError reads
        // the code and text the same way it would from the wire.
        static GameMessage Reply(int code, string? text) => new() { Type = "error", Payload = NetworkSerializer.SerializeToElement(new ErrorDto { Code = code, Message = text }) };
        // With no server text, the locally held message for the code is returned.
        Assert.Equal("密码错误", LoginNetworkBridge.ParseError(Reply((int)ErrorCode.LoginPasswordWrong, null)));
        // Non-empty server text takes priority over the local message for the same code.
        Assert.Equal("维护中", LoginNetworkBridge.ParseError(Reply((int)ErrorCode.LoginPasswordWrong, "维护中")));
        // An unknown code with empty text falls back to a generic message that embeds the numeric
        // code.
        Assert.Equal("未知错误(code=9999)", LoginNetworkBridge.ParseError(Reply(9999, "")));
        Assert.Equal("无响应或超时", LoginNetworkBridge.ParseError(null));
        // An "error" message with no payload gets its own message, separate from the null-reply
        // case.
        Assert.Equal("服务端返回了无效错误响应", LoginNetworkBridge.ParseError(new GameMessage { Type = "error" }));
    }

    [Fact]
    public void LoginOrigin_HttpBaseAndRoomSocketOfOneServerGiveOneOriginAndAccountFolder()
    {
        // The host is lowercased, and the path and query are dropped, leaving scheme, host and
        // port.
        Assert.Equal("http://game.example:20290", ServerOriginNormalizer.FromHttpUrl("http://Game.Example:20290/api/login?x=1"));
        // A secure socket URL maps to its https origin, and the default port 443 is omitted.
        Assert.Equal("https://game.example", ServerOriginNormalizer.FromWsUrl("wss://game.example:443/ws"));
        // An http base and a ws socket URL with the same host and port count as one origin,
        // whatever the host's letter case.
        Assert.True(ServerOriginNormalizer.AreSameOrigin("http://game.example:20290/", "ws://GAME.example:20290/ws"));
        Assert.Null(ServerOriginNormalizer.FromHttpUrl("  "));
        Assert.False(ServerOriginNormalizer.AreSameOrigin("", null));
        var name = ServerOriginNormalizer.BuildOriginAccountDirName("http://game.example:20290", 42);
        Assert.True(ServerOriginNormalizer.IsValidOriginAccountDirName(name));
        // The folder name encodes the account id, so swapping 42 for 0 makes it invalid.
        Assert.False(ServerOriginNormalizer.IsValidOriginAccountDirName(name.Replace("_acct_42", "_acct_0")));
        // Validation is case-sensitive: the uppercased form of a valid name is refused.
        Assert.False(ServerOriginNormalizer.IsValidOriginAccountDirName(name.ToUpperInvariant()));
        // The same host on port 8080 is refused while port 20290 passes, and a non-socket scheme
        // is refused too.
        Assert.False(ServerOriginNormalizer.TryValidatePlayerWsUrl("ws://game.example:8080/ws", out _));
        Assert.False(ServerOriginNormalizer.TryValidatePlayerWsUrl("http://game.example:20290", out _));
        Assert.True(ServerOriginNormalizer.TryValidatePlayerWsUrl("ws://game.example:20290/ws", out var reason));
        // On success the out reason is null. Callers read it only when validation fails.
        Assert.Null(reason);
    }

    [Fact]
    public void LoginConnect_BundledServerIsTriedOnceUnlessItIsTheSameAddress()
    {
        const string def = "ws://game.example:20290/ws";
        // The bundled URL is returned trimmed when the user's URL differs from it or is empty.
        Assert.Equal(def, LoginConnectFallbackPolicy.ResolveFallbackUrlIfEligible("ws://my.host:1/ws", " " + def + " ", false, false));
        Assert.Equal(def, LoginConnectFallbackPolicy.ResolveFallbackUrlIfEligible("", def, false, false));
        // No fallback is offered when the user's URL matches the bundled one after ignoring case,
        // a trailing slash and the query.
        Assert.Null(LoginConnectFallbackPolicy.ResolveFallbackUrlIfEligible("WS://GAME.example:20290/ws/?a=1", def, false, false));
        // An explicit port 80 is treated as the same address as no port, so no second attempt is
        // made.
        Assert.Null(LoginConnectFallbackPolicy.ResolveFallbackUrlIfEligible("ws://game.example/ws", "ws://game.example:80/ws", false, false));
        // Either boolean flag set to true suppresses the fallback.
        Assert.Null(LoginConnectFallbackPolicy.ResolveFallbackUrlIfEligible("ws://my.host:1/ws", def, true, false));
        Assert.Null(LoginConnectFallbackPolicy.ResolveFallbackUrlIfEligible("ws://my.host:1/ws", def, false, true));
        // A blank bundled URL yields no fallback.
        Assert.Null(LoginConnectFallbackPolicy.ResolveFallbackUrlIfEligible("ws://my.host:1/ws", " ", false, false));
        // The failure text names the bundled URL when one is given, and the user's URL when it is
        // null.
        Assert.Contains(def, LoginConnectFallbackPolicy.FormatLoginConnectFailureMessage("ws://my.host:1/ws", def, 6000));
        Assert.Contains("ws://my.host:1/ws", LoginConnectFallbackPolicy.FormatLoginConnectFailureMessage("ws://my.host:1/ws", null!, 6000));
    }

    [Theory]
    [InlineData("ws://localhost:5001/ws", "ws://127.0.0.1:5001/ws")]
    [InlineData(" ws://127.0.0.1:5001 ", "ws://127.0.0.1:5001/ws")]
    [InlineData("wss://127.0.0.1:5001/ws", null)]
    [InlineData("ws://10.0.0.2:5001/ws", null)]
    [InlineData("ws://127.0.0.1/ws", null)]
    [InlineData("ws://127.0.0.1:99999/ws", null)]
    [InlineData("ws://127.0.0.1:5001/ws?x=1", null)]
    [InlineData("ws://u@127.0.0.1:5001/ws", null)]
    [InlineData("ws://127.0.0.1:5001/api", null)]
    public void LoginConnect_EditorIsolatedServerMustBeAnExplicitLoopbackPort(string raw, string? expected)
        => Assert.Equal(expected, NetworkAutoload.ValidateIsolatedLoopbackWsUrl(raw));

    [Fact]
    public void LoginPushBuffer_ReplaysInArrivalOrderSkippingOnlyPushesTheSnapshotCovers()
    {
        var buf = new LoginSyncPushBuffer();
        var ran = new List<string>();
        buf.Begin(5);
        // A push for an older connection generation than the one passed to Begin is refused and
        // never buffered.
        Assert.False(buf.TryBuffer(4, () => ran.Add("old gen")));
        // Seq 90 is at or below the snapshot seq 100 handed to CompleteAndDrain, so the drain
        // skips it; seq 101 is newer and survives.
        Assert.True(buf.TryBuffer(5, () => ran.Add("covered 90"), 90));
        Assert.True(buf.TryBuffer(5, () => ran.Add("covered 101"), 101));
        // Seq 80 is kept despite being below 100, because it is flagged as not covered by the
        // login snapshot.
        Assert.True(buf.TryBuffer(5, () => ran.Add("uncovered 80"), 80, coveredByLoginSnapshot: false));
        Assert.True(buf.TryBuffer(5, () => ran.Add("no seq")));
        // Completing for generation 4 while buffering for 5 returns nothing and leaves the buffer
        // active.
        Assert.Empty(buf.CompleteAndDrain(4, 100));
        Assert.True(buf.IsBufferingFor(5));
        foreach (var a in buf.CompleteAndDrain(5, 100)) a();
        // The survivors run in arrival order: covered 101, uncovered 80, then the push with no
        // seq.
        Assert.Equal(new[] { "covered 101", "uncovered 80", "no seq" }, ran);
        Assert.False(buf.IsBuffering);

        buf.Begin(6);
        // A discard limited to generation 5 does nothing while generation 6 is buffering. Only a
        // matching generation clears the buffer.
        buf.Discard(onlyConnGen: 5);
        Assert.True(buf.IsBufferingFor(6));
        buf.Discard(6);
        Assert.False(buf.IsBuffering);
    }

    [Fact]
    public void LoginSession_BindRebindAndA401OnlyForTheBoundGenerationAndToken()
    {
        var guard = new ClientConnectionGenGuard();
        // The token is trimmed and the base URL is reduced to its lowercased origin. A first bind
        // reports a change.
        var first = guard.BindSession(" tok ", 42, 7, "http://Game.Example:20290/api", out var changed, out _);
        Assert.True(changed);
        Assert.Equal(("tok", 42L, "http://game.example:20290", 7L), (first.SessionToken, first.AccountId, first.HttpBaseUrl, first.ExternalConnectionGen));

        // Reconnect: same token, account unknown, new socket generation -> same session, new generation.
        var rebound = guard.BindSession("tok", 0, 8, null!, out changed, out _);
        // Binding the same token with account 0, a null base and a new socket generation counts as
        // the same session. It keeps account 42 and the stored origin, and moves the generation up
        // by one.
        Assert.False(changed);
        Assert.Equal((first.Generation + 1, 42L, first.HttpBaseUrl), (rebound.Generation, rebound.AccountId, rebound.HttpBaseUrl));
        Assert.False(guard.IsCurrent(first));

        // A 401 is accepted only when both the generation and the token match the current binding.
        // The old generation or another token is ignored.
        Assert.False(guard.TryAcceptUnauthorized(first.Generation, "tok", out _));
        Assert.False(guard.TryAcceptUnauthorized(rebound.Generation, "other", out _));
        Assert.True(guard.TryAcceptUnauthorized(rebound.Generation, "tok", out var cleared));
        // An accepted 401 clears the stored token, so a later rebind of the old snapshot fails
        // with SessionRevokedOrReplaced.
        Assert.False(guard.Capture().HasToken);
        Assert.False(guard.TryRebindSessionIfCurrent(rebound, "tok", 42, 9, null!, out _, out _, out _, out var why));
        Assert.Equal(SessionRebindFailureReason.SessionRevokedOrReplaced, why);
        int runs = 0;
        // The cleared handle lets its action run once. The second call sees the unauthorized state
        // already consumed and skips it, so runs ends at 1.
        Assert.True(guard.ExecuteIfUnauthorizedStillActive(cleared, () => runs++));
        Assert.False(guard.ExecuteIfUnauthorizedStillActive(cleared, () => runs++));
        Assert.Equal(1, runs);
    }

    [Fact]
    public void LoginRuntimeManifest_FilesMustCarrySha256AndStayOutOfTheReservedFolder()
    {
        // Turns backslashes into forward slashes and strips leading slashes. The manifest key
        // "\maps\1001.map" becomes "maps/1001.map".
        static string Norm(string p) => p.Replace('\\', '/').TrimStart('/');
        var sha = new string('A', 64);
        var files = RuntimeManifestMembershipEvaluator.ParseManifestFilesJson($$$"""{"files":{"\\maps\\1001.map":"{{{sha}}}"}}""", Norm);
        // The uppercase hash is stored lowercased.
        Assert.Equal(sha.ToLowerInvariant(), files["maps/1001.map"]);
        // A hash that is not 64 hex characters, a missing "files" object, or a path inside the
        // reserved folder each throw FormatException.
        Assert.Throws<FormatException>(() => RuntimeManifestMembershipEvaluator.ParseManifestFilesJson("""{"files":{"a":"abc"}}""", Norm));
        Assert.Throws<FormatException>(() => RuntimeManifestMembershipEvaluator.ParseManifestFilesJson("""{"file":{}}""", Norm));
        Assert.Throws<FormatException>(() => RuntimeManifestMembershipEvaluator.ParseManifestFilesJson($$$"""{"files":{"/_CS_ISO/x":"{{{sha}}}"}}""", Norm));

        // With both numbers equal, the result depends on the path being listed with the same hash.
        // A different hash or an unlisted path fails.
        Assert.True(RuntimeManifestMembershipEvaluator.MatchesCurrentManifest(files, 3, 3, "maps/1001.map", sha));
        Assert.False(RuntimeManifestMembershipEvaluator.MatchesCurrentManifest(files, 3, 3, "maps/1001.map", new string('b', 64)));
        Assert.False(RuntimeManifestMembershipEvaluator.MatchesCurrentManifest(files, 3, 3, "maps/9.map", sha));
        // With the two numbers different, the call returns true even for a path the map does not
        // list.
        Assert.True(RuntimeManifestMembershipEvaluator.MatchesCurrentManifest(files, 2, 3, "maps/9.map", sha));
    }

    // ---------- 2. Session: reconnect, kicked, log out ----------

    private sealed class Clock : IMonotonicClock
    {
        /// <summary>
        /// Only the test or the fake transport's DelayAsync moves this value, so elapsed time
        /// equals the sum of recorded delays.
        /// </summary>
        public long Now;
        public long NowMs() => Now;
    }

    /// <summary>
    /// Each reconnect RPC dequeues the next scripted reply. An unscripted call throws, so any test
    /// that queues fewer replies also proves no extra RPC was sent.
    /// </summary>
    private sealed class Transport(Clock clock, params ReconnectAttemptRpcStatus[] replies) : IClientReconnectTransport
    {
        private readonly Queue<ReconnectAttemptRpcStatus> _replies = new(replies);
        private bool _open;
        public long Gen = 1;
        public readonly List<int> Delays = new();
        public readonly List<(int Code, string Reason)> Aborts = new();
        public bool HasValidSession { get; set; } = true;
        public long CurrentConnectionGen => Gen;
        public bool IsOpen => _open;
        public bool IsClosed => !_open;
        public bool IsDrainingRemoteClose => false;
        public long LastCompletedDrainPeerGen => 0;
        public long LastRetiredPeerGen => 0;
        public PeerRetireKind LastRetireKind => PeerRetireKind.None;
        public bool IsSessionOriginMatchingCurrentServer => true;
        public bool IsOpenForAttempt(long attemptGen) => _open && attemptGen == Gen;
        public bool TryBeginConnect(out long attemptGen, out string errorDetail)
        {
            // Each connect attempt succeeds and takes the next generation. Starting from 1, the
            // second attempt gets generation 3.
            attemptGen = ++Gen;
            _open = true;
            errorDetail = null!;
            return true;
        }
        public void ForceAbortTransport(int code, string reason, long? expectedConnectionGen = null)
        {
            // An abort aimed at a generation other than the current one is ignored and not
            // recorded.
            if (expectedConnectionGen is { } g && g != Gen) return;
            Aborts.Add((code, reason));
            _open = false;
        }
        public Task<ReconnectRpcOutcome> SendReconnectRpcAsync(long attemptGen, int timeoutMs, CancellationToken ct)
            => Task.FromResult(new ReconnectRpcOutcome(_replies.Dequeue()));
        public Task DelayAsync(int milliseconds, CancellationToken ct)
        {
            // Records the requested backoff and advances the shared clock by it, with no real
            // waiting.
            Delays.Add(milliseconds);
            clock.Now += milliseconds;
            return Task.CompletedTask;
        }
        public void ReportProgress(int attempt, long elapsedMs, long totalTimeoutMs, string message) { }
        public void ReportError(string message) { }
    }

    [Fact]
    public async Task Session_ReconnectBacksOffRetriesATransientFailureThenResumes()
    {
        var clock = new Clock();
        var t = new Transport(clock, ReconnectAttemptRpcStatus.TransientFailure, ReconnectAttemptRpcStatus.Ok);
        var dog = new ClientReconnectWatchdog();
        Assert.Equal(ReconnectLoopOutcome.Reconnected, await dog.RunAsync(t, clock, CancellationToken.None));
        // One backoff of 1000 ms precedes the first attempt, which fails transiently. A doubled
        // 2000 ms backoff precedes the second, which succeeds.
        Assert.Equal(new[] { 1000, 2000 }, t.Delays);
        // The failed attempt's socket is aborted with code 1001 before the next try.
        Assert.Equal(new[] { (1001, "reconnect_rpc_transient_fail") }, t.Aborts);
        // Two connect attempts moved the generation from 1 to 3, and the surviving socket belongs
        // to the last one.
        Assert.True(t.IsOpenForAttempt(3));
        Assert.False(dog.IsRunning);
    }

    [Fact]
    public async Task Reconnect_EndsOnAnInvalidSessionOrWhenTheBudgetRunsOut()
    {
        var clock = new Clock();
        var fatal = new Transport(clock, ReconnectAttemptRpcStatus.FatalSessionInvalid);
        Assert.Equal(ReconnectLoopOutcome.FatalSessionInvalid, await new ClientReconnectWatchdog().RunAsync(fatal, clock, default));
        // A fatal reply ends the loop at once with a single abort, code 1000.
        Assert.Equal((1000, "reconnect_session_invalid"), fatal.Aborts.Single());

        // No replies are queued, so reaching NoSession shows the loop checks for a valid session
        // before sending any RPC.
        var gone = new Transport(clock) { HasValidSession = false };
        Assert.Equal(ReconnectLoopOutcome.NoSession, await new ClientReconnectWatchdog().RunAsync(gone, clock, default));

        // A 4 s budget: backoffs 1000 and 2000, then the third is cut to the 1000 ms left.
        var slow = new Transport(clock = new Clock(), Enumerable.Repeat(ReconnectAttemptRpcStatus.TransientFailure, 5).ToArray());
        var dog = new ClientReconnectWatchdog(new ClientReconnectOptions(TotalTimeoutMs: 4000));
        Assert.Equal(ReconnectLoopOutcome.TimedOut, await dog.RunAsync(slow, clock, default));
        Assert.Equal(new[] { 1000, 2000, 1000 }, slow.Delays);
        // The backoff doubles from 1000 ms per attempt and is capped at 5000 ms, so attempts 4 and
        // 100 both give 5000.
        Assert.Equal(new[] { 1000, 2000, 4000, 5000, 5000 }, new[] { 1, 2, 3, 4, 100 }.Select(dog.ComputeBackoffMs));
    }

    [Fact]
    public void Kicked_CloseCodesAndReasonsTellAKickFromMaintenance()
    {
        // Codes 4401 and 4409 count as kicks whatever the reason text is.
        Assert.True(ClientKickedCloseProtocol.IsKickedClose(4401, null));
        Assert.True(ClientKickedCloseProtocol.IsKickedClose(4409, ""));
        // With an ordinary close code, a reason containing the duplicate-login marker still counts
        // as a kick.
        Assert.True(ClientKickedCloseProtocol.IsKickedClose(1000, "Duplicate_Login from 1.2.3.4"));
        Assert.False(ClientKickedCloseProtocol.IsKickedClose(4410, "bye"));
        // Code 4410 means maintenance, not a kick. A maintenance reason text also marks an
        // ordinary close code as maintenance.
        Assert.True(ClientKickedCloseProtocol.IsMaintenanceClose(4410, null));
        Assert.True(ClientKickedCloseProtocol.IsMaintenanceClose(1001, "Server Maintenance"));
        Assert.False(ClientKickedCloseProtocol.IsMaintenanceClose(4401, "kicked"));
        // Known reason texts, trimmed, map to local messages. An unknown reason comes back trimmed
        // as it stands.
        Assert.Equal("账号在另一处登录", ClientKickedCloseProtocol.ResolveKickedReason(4409, " kicked "));
        Assert.Equal("账号在另一处登录或已被强制下线", ClientKickedCloseProtocol.ResolveKickedReason(4401, "single_login"));
        Assert.Equal("GM 踢出", ClientKickedCloseProtocol.ResolveKickedReason(4401, " GM 踢出 "));
    }

    [Fact]
    public void Heartbeat_TimesOutFromTheFirstUnansweredPingAndIgnoresOldGenerations()
    {
        // Built with a 30 s ping interval and a 60 s pong timeout in these assertions. The third
        // value plays no part in them.
        var hb = new ClientHeartbeatWatchdog(30_000, 60_000, 10_000);
        hb.OnConnected(0, connectionGen: 2);
        Assert.False(hb.TickOpen(29_999).ShouldSendPing);
        Assert.True(hb.TickOpen(30_000).ShouldSendPing);
        // A ping marked for generation 1 while connected on generation 2 is refused.
        Assert.False(hb.MarkPingSent(30_000, connectionGen: 1, pingSeq: 1));
        Assert.True(hb.MarkPingSent(30_000, 2, 1));
        Assert.True(hb.MarkPingSent(60_000, 2, 2));
        Assert.False(hb.TickOpen(89_999).TimedOut);
        // The timeout counts from the first unanswered ping at 30000, not the latest at 60000, so
        // it fires at 30000 + 60000 = 90000.
        Assert.True(hb.TickOpen(90_000).TimedOut);
        // A pong is refused if the current generation has moved on or its seq was never sent.
        Assert.False(hb.TryConsumePong(1, 90_001, currentConnectionGen: 3));
        Assert.False(hb.TryConsumePong(99, 90_001, 2));
        Assert.True(hb.TryConsumePong(1, 90_001, 2));
        Assert.False(hb.WaitingPong);
        // Consuming pong 1 leaves no ping pending, including ping 2.
        Assert.Equal(0, hb.PendingPingCount);

        // The first stalled tick at 1000 starts the timer. It fires once 2500 ms have passed, at
        // 3500.
        Assert.False(hb.TickNonOpenStall(1000, true, 2500));
        Assert.False(hb.TickNonOpenStall(3499, true, 2500));
        Assert.True(hb.TickNonOpenStall(3500, true, 2500));
        // A tick reporting no stall returns false.
        Assert.False(hb.TickNonOpenStall(3600, false, 2500));
    }

    [Fact]
    public void CloseDrain_RemoteCloseWaitsForEveryQueuedPacketOfItsGeneration()
    {
        var sm = new CloseDrainStateMachine();
        // Starts a drain for generation 3 and remembers close code 4409 and its reason for the
        // disconnect event.
        Assert.True(sm.BeginRemoteCloseDrain(3, 4409, "kicked"));
        // The drain stays active while any packet of the generation is still in the inbound queue
        // or the staging slot.
        Assert.True(sm.StepDrain(3, peerAvailablePackets: 0, inboundQueueCount: 1).DrainActive);
        Assert.True(sm.StepDrain(3, 0, 0, stagedCount: 1).DrainActive);
        var done = sm.StepDrain(3, 0, 0);
        // With every count at zero, the drain reports the stored code and reason and ends.
        Assert.Equal((true, 4409, "kicked"), (done.ReadyToFireDisconnected, done.CloseCode, done.CloseReason));
        Assert.False(sm.IsDrainingRemoteClose);

        sm.BeginRemoteCloseDrain(3, 1006);
        // A step carrying a different generation aborts the drain instead of completing it.
        Assert.True(sm.StepDrain(4, 5, 5).AbortedByGenChange);
        sm.OnClientInitiatedClose();
        // After a client-initiated close, a remote close cannot start a drain. A new connect start
        // re-enables it.
        Assert.False(sm.BeginRemoteCloseDrain(4, 1000));
        sm.OnNewConnectStarted();
        Assert.True(sm.BeginRemoteCloseDrain(5, 1000));
    }

    [Fact]
    public void Outbound_FlushSendsLivePacketsInOrderAndDropsStaleOrExpiredOnes()
    {
        // The limits are 8 packets, 100 bytes in total and 80 bytes per packet.
        var q = new BoundedWebSocketQueue<string>(maxCount: 8, maxTotalBytes: 100, maxSinglePacketBytes: 80);
        // 81 bytes exceeds the single-packet limit. After the 80-byte packet, another 30 would
        // pass the 100-byte total.
        Assert.False(q.TryEnqueue("huge", 81, 1));
        Assert.True(q.TryEnqueue("first", 80, 1));
        Assert.False(q.TryEnqueue("over budget", 30, 1));
        Assert.True(q.TryDequeue(out _));

        var states = new List<(string, OutboundWireDeliveryState)>();
        OutboundCancellationHandle Handle(string name) => new((s, _) => states.Add((name, s)));
        var cancelled = Handle("cancelled");
        cancelled.Cancel();
        // Queued with generation 1 while the flush sees generation 2, so it is dropped as stale
        // before sending.
        q.TryEnqueue("old gen", 1, 1, cancelHandle: Handle("old gen"));
        q.TryEnqueue("a", 1, 2, cancelHandle: Handle("a"));
        // The clock reads 50 at flush time, and a deadline of 50 already counts as expired.
        q.TryEnqueue("expired", 1, 2, deadlineMonoMs: 50, cancelHandle: Handle("expired"));
        q.TryEnqueue("cancelled", 1, 2, cancelHandle: cancelled);
        q.TryEnqueue("b", 1, 2);
        // The send callback answers Busy for this packet, which pauses the flush and leaves it at
        // the head of the queue for the next frame.
        q.TryEnqueue("busy", 1, 2);
        q.TryEnqueue("c", 1, 2);

        var wire = new List<string>();
        var clock = new Clock { Now = 50 };
        var r = new OutboundFlushDriver<string>(8).FlushFrame(q, () => 2, () => true,
            p => { if (p == "busy") return OutboundSendOutcome.BusyRetryNextFrame; wire.Add(p); return OutboundSendOutcome.SentOnWire; }, clock);
        Assert.Equal(new[] { "a", "b" }, wire);
        // "a" and "b" went out, "old gen" was stale, "expired" and "cancelled" were dropped, and
        // "busy" triggered the backpressure pause.
        Assert.Equal((2, 1, 2, true), (r.SentCount, r.DroppedStaleCount, r.DroppedCancelledOrExpiredCount, r.PausedForBackpressure));
        // Each handle's callback reports the packet's fate. "b" has no handle, and "busy" has none
        // and was never sent, so neither appears.
        Assert.Equal(new[] { ("old gen", OutboundWireDeliveryState.DroppedBeforeSend), ("a", OutboundWireDeliveryState.SentOnWire),
            ("expired", OutboundWireDeliveryState.DroppedBeforeSend), ("cancelled", OutboundWireDeliveryState.DroppedBeforeSend) }, states);
        Assert.True(q.TryPeek(out var head) && head.Payload == "busy");
        Assert.Equal(2, q.Count);

        // A driver built with 1 sends at most one packet per frame. "busy" goes out and "c" stays
        // queued.
        r = new OutboundFlushDriver<string>(1).FlushFrame(q, () => 2, () => true, p => OutboundSendOutcome.SentOnWire, clock);
        Assert.Equal((1, 1), (r.SentCount, q.Count));
    }

    [Fact]
    public void Inbound_AFullQueueStagesOnePacketAndRefusesMoreUntilItIsFlushed()
    {
        // The queue holds one packet, at most 100 bytes in total and 50 per packet.
        var q = new BoundedWebSocketQueue<string>(1, 100, 50);
        var staging = new StrictFifoInboundStaging<string>();
        Assert.True(staging.TryAcceptOrStage(q, "1", 10, 4));
        // With the queue full, "2" is staged instead of being refused. A third packet is refused
        // while the slot is taken.
        Assert.True(staging.TryAcceptOrStage(q, "2", 10, 4));
        Assert.True(staging.HasStaged);
        Assert.False(staging.TryAcceptOrStage(q, "3", 10, 4));
        // Flushing the staged packet fails while the queue is still full and succeeds after a
        // dequeue frees room.
        Assert.False(staging.TryFlushStagedToQueue(q, 4));
        q.TryDequeue(out _);
        Assert.True(staging.TryFlushStagedToQueue(q, 4));
        Assert.True(q.TryPeek(out var head) && head.Payload == "2");
        // A packet above the 50-byte single-packet limit is refused outright, not staged.
        Assert.False(staging.TryAcceptOrStage(q, "too big", 51, 4));

        Assert.True(staging.TryAcceptOrStage(q, "old", 10, 4));
        // The staged packet was stamped generation 4, so flushing under generation 5 discards it.
        // The queue keeps only "2".
        Assert.True(staging.TryFlushStagedToQueue(q, activeGen: 5));
        Assert.False(staging.HasStaged);
        Assert.Equal(1, q.Count);
    }

    // ---------- 3. Enter the world / switch maps ----------

    [Fact]
    public void EnterWorld_RequiredCatalogsCountOnlyForTheSessionThatLoadedThem()
    {
        var tracker = new StaticCatalogSessionTracker();
        Assert.True(tracker.EnsureSessionScope(Acct42));
        tracker.MarkItemsReady(Acct42);
        tracker.MarkNpcsReady(Acct42);
        // Scene names marked under generation 0 do not satisfy a check for generation 1, so the
        // required catalogs stay not ready.
        tracker.MarkSceneNamesReady(Acct42 with { Generation = 0 });
        Assert.False(tracker.AreRequiredCatalogsReadyFor(Acct42));
        tracker.MarkSceneNamesReady(Acct42);
        Assert.True(tracker.AreRequiredCatalogsReadyFor(Acct42));

        // A reconnect of the same account keeps them; another account or server starts over.
        var reconnected = Acct42 with { Generation = 2, ExternalConnectionGen = 9 };
        // A new generation of the same account and server keeps the session scope and its ready
        // flags.
        Assert.False(tracker.EnsureSessionScope(reconnected));
        Assert.True(tracker.AreRequiredCatalogsReadyFor(reconnected));
        // A different server base or a different account is a new scope, and nothing loaded
        // earlier counts for it.
        Assert.False(tracker.AreRequiredCatalogsReadyFor(reconnected with { HttpBaseUrl = "http://other.example:20290" }));
        Assert.True(tracker.EnsureSessionScope(reconnected with { AccountId = 7 }));
        Assert.False(tracker.IsItemsReadyFor(reconnected with { AccountId = 7 }));
        // A snapshot without token or server base is never ready.
        Assert.False(tracker.AreRequiredCatalogsReadyFor(new SessionGenSnapshot(2, 42, null!)));
    }

    [Fact]
    public void EnterWorld_SceneNamesAndEntryPointsParseAsTheWorldReadsThem()
    {
        // Non-numeric keys are skipped. An empty name still parses, but validation rejects a blank
        // name and an empty object.
        Assert.True(RequiredCatalogValidator.TryParseSceneNamesJson("""{"1001":"长安城","x":"skip","1002":""}""", out var names));
        Assert.Equal(new[] { 1001, 1002 }, names.Keys.Order());
        Assert.False(RequiredCatalogValidator.TryValidateSceneNamesJson("""{"1001":" "}"""));
        Assert.False(RequiredCatalogValidator.TryValidateSceneNamesJson("{}"));

        // Keys must be numeric. Coordinates may be numbers or numeric strings, and a point may
        // have two or three values.
        Assert.True(RequiredCatalogValidator.TryParseMapPointsJson("""{"1001":[[10,"20"],[3,4,5]],"note":[]}""", out var points));
        Assert.Equal(new[] { 10, 20 }, points[1001][0]);
        Assert.Equal(3, points[1001][1].Length);
        Assert.False(points.ContainsKey(0));
        // A point with one value fails the whole parse and leaves the output empty. A fractional
        // coordinate fails too.
        Assert.False(RequiredCatalogValidator.TryParseMapPointsJson("""{"1001":[[10]]}""", out points));
        Assert.Empty(points);
        Assert.False(RequiredCatalogValidator.TryParseMapPointsJson("""{"1001":[[1.5,2]]}""", out _));
        // A blank optional catalog is valid. A connection entry missing any of its six fields is
        // not.
        Assert.True(RequiredCatalogValidator.TryValidateOptionalMapPointsJson(" "));
        Assert.True(RequiredCatalogValidator.TryValidateOptionalMapConnectionsJson("""[{"fromScene":1,"toScene":2,"x":1,"y":2,"tx":3,"ty":4}]"""));
        Assert.False(RequiredCatalogValidator.TryValidateOptionalMapConnectionsJson("""[{"fromScene":1,"toScene":2,"x":1,"y":2,"tx":3}]"""));
    }

    // ---------- 5. Minimap and auto-pathing ----------

    [Fact]
    public void Minimap_AClickUnprojectsToTheOfficialCellItWasDrawnAt()
    {
        // Scene 917001 carries a world height, four insets, marker colours and three exit entries.
        OfficialMinimapAssets.ApplyServerAsset(new OfficialMinimapAssetViewDto
        {
            SceneId = 917001, WorldHeight = 1000, PcOuterInsets = new float[] { 1, 2, 3, 4 },
            MarkerColors = new() { [2] = new uint[] { 0xFF112233, 0x445566 } },
            ExitMarkers = new() { new[] { 1, 2, 3 }, new[] { 9 }, null! },
        });
        // An asset with scene id 0 is ignored, and so is a one-value inset array: PcInsets keeps
        // the four values set above.
        OfficialMinimapAssets.ApplyServerAsset(new OfficialMinimapAssetViewDto { SceneId = 0, WorldHeight = 5 });
        OfficialMinimapAssets.ApplyServerAsset(new OfficialMinimapAssetViewDto { SceneId = 917002, PcOuterInsets = new float[] { 9 } });
        Assert.Equal(1000, OfficialMinimapAssets.GetCachedWorldHeight(917001));
        Assert.Equal(0, OfficialMinimapAssets.GetCachedWorldHeight(0));
        Assert.Equal(new Vector4(1, 2, 3, 4), OfficialMinimapAssets.PcInsets);
        // Only exit entries with three numbers survive. The one-value entry and the null entry are
        // dropped.
        Assert.Equal(new[] { new Vector3I(1, 2, 3) }, OfficialMinimapAssets.ExitMarkers(917001));
        // The top byte is removed from a colour, the second argument picks the second entry, and
        // an unknown marker id returns white.
        Assert.Equal((0x112233, 0x445566, 0xFFFFFF), (OfficialMinimapAssets.MarkerColorRgb(2), OfficialMinimapAssets.MarkerColorRgb(2, true), OfficialMinimapAssets.MarkerColorRgb(8)));

        // Official Y grows upwards: cell (50, 10) of a 2000x1000 world on a 400x200 image at (10, 20).
        var map = new OfficialMinimapAssets.Map(917001, 1, 2000, 1000, null!, new Rect2(10, 20, 400, 200));
        // Official Y grows upward, so the low cell y of 10 lands near the bottom of the 20..220
        // image band at 180. Cell x 50 lands at 210 in the 10..410 band.
        var drawn = OfficialMinimapAssets.Project(map, 50, 10);
        Assert.Equal(new Vector2(210, 180), drawn);
        Assert.Equal(new Vector2I(50, 10), OfficialMinimapAssets.Unproject(map, drawn));
        // An empty projection rectangle cannot be unprojected, and zero is returned.
        Assert.Equal(Vector2I.Zero, OfficialMinimapAssets.Unproject(map with { ProjectionRect = new Rect2(0, 0, 0, 0) }, drawn));
    }

    // ---------- Passive: feature permissions ----------

    [Fact]
    public void FeaturePermissions_LoginSnapshotGatesKeysUntilItsConnectionCloses()
    {
        // Applies the login snapshot owned by connection generation 3. Keys not in the snapshot
        // are not checked here.
        AccountPermissionClient.ApplySnapshot(new Dictionary<string, bool> { ["skill_skin"] = false, ["jinyi_xiangrui"] = true }, connGen: 3, rxSeq: 10);
        Assert.False(AccountPermissionClient.IsEnabled("skill_skin"));
        Assert.True(AccountPermissionClient.IsEnabled("jinyi_xiangrui"));
        Assert.Contains("技能皮肤", AccountPermissionClient.BuildDenyHint("skill_skin"));
        // A reset for another generation is refused and leaves the snapshot in force. The owning
        // generation's reset restores the disabled key to enabled.
        Assert.False(AccountPermissionClient.TryResetIfOwnedByConnectionGen(2));
        Assert.False(AccountPermissionClient.IsEnabled("skill_skin"));
        Assert.True(AccountPermissionClient.TryResetIfOwnedByConnectionGen(3));
        Assert.True(AccountPermissionClient.IsEnabled("skill_skin"));
    }

    [Fact]
    public void PermissionVersionGate_AcceptsOnlyNewerFramesOfTheNewestConnection()
    {
        // TryAccept takes a connection generation and a frame version.
        var gate = new AccountPermissionVersionGate();
        Assert.True(gate.TryAccept(2, 5));
        Assert.False(gate.TryAccept(2, 5));
        // A repeated or older version on the same connection is refused, and so is any frame from
        // an older connection.
        Assert.False(gate.TryAccept(2, 4));
        Assert.False(gate.TryAccept(1, 99));
        // A newer connection is accepted even with a lower version.
        Assert.True(gate.TryAccept(3, 1));
        // Generation 0 is accepted without taking ownership: later resets still find generation 3
        // as the owner.
        Assert.True(gate.TryAccept(0, 0));
        Assert.False(gate.TryAccept(3, 1));
        // A reset succeeds only when the stored owner is at or before the given generation.
        // Afterwards, version 1 of generation 3 is accepted again.
        Assert.False(gate.TryResetIfOwnedByOrBefore(2));
        Assert.False(gate.TryResetIfOwnedByOrBefore(0));
        Assert.True(gate.TryResetIfOwnedByOrBefore(3));
        Assert.True(gate.TryAccept(3, 1));
    }
}
