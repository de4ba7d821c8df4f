/*
 * Checks the network and battle-side shared logic: JSON round trips through NetworkSerializer,
 * timeline ops and visual snapshots, the visible-length rule for player names, and timeline tick
 * math. It also covers crash-report retry and log-retention policies, battle UI actions, and the
 * voice, music and keyed-version state machines. The stateful types are driven by a fixed call
 * order in each test, and each assert depends on the calls before it.
 */
using System.Text;
using System.Text.Json;
using Lordemex.SharedLogic.Battle;
using Lordemex.SharedLogic.BattleProcess.Stream;
using Lordemex.SharedLogic.Diagnostics;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Common;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Serialization;
using Lordemex.SharedLogic.Presentation;
using Lordemex.SharedLogic.Text;
using Xunit;

namespace DORSAREN.Tests;

public class SharedLogicNetworkAndBattleTests
{
    /// <summary>
    /// A fixed instant, so the date-relative crash-report expectations don't depend on the clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

    [Fact]
    public void GameMessage_RoundTripsWithSnakeCasePayload()
    {
        // The payload is serialized to a JsonElement first and read back with DeserializePayload;
        // the wire JSON uses lower-case keys such as seq.
        var msg = new GameMessage { Type = "error", Seq = 42, Ts = 1700000000123, Payload = NetworkSerializer.SerializeToElement(new ErrorDto { Code = 2020, Message = "未激活" }) };
        var json = Encoding.UTF8.GetString(NetworkSerializer.SerializeToUtf8Bytes(msg));
        Assert.Contains("\"seq\":42", json);

        var back = NetworkSerializer.Deserialize<GameMessage>(json)!;
        Assert.Equal(("error", 42L, 1700000000123L), (back.Type, back.Seq, back.Ts));
        var err = NetworkSerializer.DeserializePayload<ErrorDto>(back.Payload)!;
        Assert.Equal((2020, "未激活"), (err.Code, err.Message));
    }

    [Fact]
    public void DeserializePayload_MissingOrMalformedGivesNull()
    {
        // A default element or a type mismatch gives null instead of throwing, and names match
        // regardless of case, so Code reads like code.
        Assert.Null(NetworkSerializer.DeserializePayload<ErrorDto>(default));
        Assert.Null(NetworkSerializer.DeserializePayload<ErrorDto>(JsonDocument.Parse("""{"code":"x"}""").RootElement));
        Assert.Equal(7, NetworkSerializer.DeserializePayload<ErrorDto>(JsonDocument.Parse("""{"Code":7}""").RootElement)!.Code);
    }

    [Fact]
    public void TimelineOp_CreateAndReadPayload()
    {
        // Create flattens the payload's properties into Fields under snake_case names and leaves
        // out null ones, so label is absent; ReadPayload rebuilds the payload from those fields.
        var op = TimelineOp.Create(5, "role_badge", new RoleBadgeOpPayload { Unit = 3, BadgeKey = "k", Visible = false });
        Assert.Equal("k", op.Fields["badge_key"].GetString());
        Assert.False(op.Fields.ContainsKey("label"));
        Assert.False(op.ReadPayload<RoleBadgeOpPayload>().Visible);

        // When parsed, keys other than t and op become fields that ReadPayload reads.
        var parsed = NetworkSerializer.Deserialize<TimelineOp>("""{"t":9,"op":"battle_bubble","unit":4,"text":"hi"}""")!;
        Assert.Equal((9, "battle_bubble"), (parsed.T, parsed.Op));
        Assert.Equal((4, "hi"), (parsed.ReadPayload<BattleBubbleOpPayload>().Unit, parsed.ReadPayload<BattleBubbleOpPayload>().Text));
    }

    [Fact]
    public void ServerTimeline_VisualSnapshotSurvivesTheEventStreamReRead()
    {
        // A timeline inside event_streams is re-read from its raw text with default options, as BattlePlaybackRouter does.
        var resp = NetworkSerializer.Deserialize<BattleSessionActionResponseDto>("""
            {"event_streams":[{"battle_id":"b1","events":[{"type":"server_timeline","fields":{"timeline":{"action_seq":3,"duration":30,"ops":[],
            "visual_snapshot":{"battle_id":"b1","is_full":true,"snapshot_timing":"after_action","authoritative_action_seq":3,
            "unit_stances":[{"unit_number":4,"tint_hex":"#FF0000","scale_x":1.5}],"school_gauges":[{"unit_number":4,"max_value":9}],
            "boss_phases":[{"unit_number":7,"phase_count":3}],"active_marks":[{"unit_number":5,"kind":"bubble"}],
            "buff_badges":[{"unit_number":6,"buff_id":"poison","remaining_turns":2}],"battle_env":{"field_skill_id":11,"weather":"rain"}}}}}]}]}
            """)!;
        // The snapshot's snake_case names must resolve without NetworkSerializer's options, so
        // each nested list and the env object are checked after a plain JsonSerializer read.
        var raw = (JsonElement)resp.EventStreams![0].Events[0].Fields["timeline"];
        var snapshot = JsonSerializer.Deserialize<ActionTimeline>(raw.GetRawText())!.VisualSnapshot!;
        Assert.Equal(("b1", true, "after_action", 3L), (snapshot.BattleId, snapshot.IsFull, snapshot.SnapshotTiming, snapshot.AuthoritativeActionSeq));
        Assert.Equal((4, "#FF0000", 1.5f), (snapshot.UnitStances.Single().UnitNumber, snapshot.UnitStances[0].TintHex, snapshot.UnitStances[0].ScaleX));
        Assert.Equal((4, 9), (snapshot.SchoolGauges.Single().UnitNumber, snapshot.SchoolGauges[0].MaxValue));
        Assert.Equal((7, 3), (snapshot.BossPhases.Single().UnitNumber, snapshot.BossPhases[0].PhaseCount));
        Assert.Equal((5, "bubble"), (snapshot.ActiveMarks.Single().UnitNumber, snapshot.ActiveMarks[0].Kind));
        Assert.Equal((6, "poison", 2), (snapshot.BuffBadges.Single().UnitNumber, snapshot.BuffBadges[0].BuffId, snapshot.BuffBadges[0].RemainingTurns));
        Assert.Equal((11, "rain"), (snapshot.BattleEnv!.FieldSkillId, snapshot.BattleEnv.Weather));
    }

    /// <summary>
    /// Colour codes count as zero: #R and #n, #c with six hex digits, # with six hex digits, and
    /// #Rainbow and #Colorful; ## counts as one visible character, so a##b is 3.
    /// </summary>
    [Theory]
    [InlineData("张三", 2)]
    [InlineData("#R张#n三", 2)]
    [InlineData("#cFF0000红#Rainbow彩#Colorful", 2)]
    [InlineData("#00FF00绿", 1)]
    [InlineData("a##b", 3)]
    [InlineData("", 0)]
    public void PlayerNameRule_IgnoresColourCodes(string name, int expected)
        => Assert.Equal(expected, PlayerNameRule.VisibleLength(name));

    [Fact]
    public void TimelineMath_TickConversions()
    {
        // At rate 1, 60 ticks take one second; 180 ticks at rate 2 take 180 / 60 / 2 = 1.5 s, and
        // a negative delta gives 0.
        Assert.Equal(1_000_000UL, TimelineMath.TickDeltaToUsec(60, 1f));
        Assert.Equal(1_500_000UL, TimelineMath.TickDeltaToUsec(180, 2f));
        Assert.Equal(0UL, TimelineMath.TickDeltaToUsec(-5, 1f));
        // 0.5 s elapsed at rate 1 is 30 ticks, and a time before the start gives 0.
        Assert.Equal(30, TimelineMath.ElapsedTicksSince(1_500_000, 1_000_000, 1d));
        Assert.Equal(0, TimelineMath.ElapsedTicksSince(1, 2, 1d));
    }

    [Fact]
    public void TimelineMath_SubmitStartTick()
    {
        // The first case adds 10 + 100 = 110, and the second takes 55.2 and rounds up to 56. With
        // both flags false, or a negative first value, there is no start, and that failure comes
        // with an error text.
        Assert.True(TimelineMath.TryResolveSubmitStartTick(10, 100, 0, true, false, out var start, out _));
        Assert.Equal(110, start);
        Assert.True(TimelineMath.TryResolveSubmitStartTick(10, 100, 55.2, false, true, out start, out _));
        Assert.Equal(56, start);
        Assert.False(TimelineMath.TryResolveSubmitStartTick(10, 100, 0, false, false, out _, out var error));
        Assert.NotEmpty(error);
        Assert.False(TimelineMath.TryResolveSubmitStartTick(-1, 0, 0, true, false, out _, out _));
    }

    [Fact]
    public void CrashReportRetryPolicy_PurgeRules()
    {
        // Reaching MaxRetries counts as exceeded.
        Assert.False(CrashReportRetryPolicy.HasExceededMaxRetries(CrashReportRetryPolicy.MaxRetries - 1));
        Assert.True(CrashReportRetryPolicy.HasExceededMaxRetries(CrashReportRetryPolicy.MaxRetries));
        // Null paths are skipped, and a .worktrees segment marks the report.
        Assert.True(CrashReportRetryPolicy.ContainsWorktreeMarker(new[] { null, @"D:\src\.worktrees\fix\crash.zip" }));
        Assert.False(CrashReportRetryPolicy.ContainsWorktreeMarker(new[] { "/home/u/game/crash.zip" }));
        // A report 8 days old is purged and one a day old is kept, the other inputs being equal.
        Assert.True(CrashReportRetryPolicy.ShouldPurgePendingReport(Now.AddDays(-8), Now, 0, "a.zip", null, null));
        Assert.False(CrashReportRetryPolicy.ShouldPurgePendingReport(Now.AddDays(-1), Now, 0, "a.zip", null, null));
    }

    [Fact]
    public void CrashReportRetryPolicy_RetryAfter()
    {
        // A delta-seconds header is used as is, and an HTTP-date header gives the seconds until
        // that time. A body retry_after of 11.2 rounds up to 12, and unusable input falls back to
        // the last argument.
        Assert.Equal(30, CrashReportRetryPolicy.ParseRetryAfterSeconds("30", null, Now, 60));
        Assert.Equal(90, CrashReportRetryPolicy.ParseRetryAfterSeconds(Now.AddSeconds(90).ToString("R"), null, Now, 60));
        Assert.Equal(12, CrashReportRetryPolicy.ParseRetryAfterSeconds(null, """{"retry_after":11.2}""", Now, 60));
        Assert.Equal(60, CrashReportRetryPolicy.ParseRetryAfterSeconds("soon", "not json", Now, 60));
    }

    [Fact]
    public void LogRetentionPolicy_ReturnsOnlyExpired()
    {
        var now = new DateTime(2026, 1, 10, 0, 0, 0, DateTimeKind.Utc);
        var files = new[] { ("old.log", now.AddDays(-8)), ("new.log", now.AddDays(-2)) };
        // A file 8 days old is past the 7-day window, and one 2 days old is not.
        Assert.Equal(new[] { "old.log" }, LogRetentionPolicy.ExpiredFiles(files, now, 7));
    }

    [Fact]
    public void BattleUiActionBuilder_ParsesLingBaoParam()
    {
        // The part after | is the second value, and an empty or missing part gives null.
        Assert.Equal(("s1", "lb9"), BattleUiActionBuilder.ParseLingBaoParam("s1|lb9"));
        Assert.Equal(("s1", null), BattleUiActionBuilder.ParseLingBaoParam("s1"));
        Assert.Equal(("s1", null), BattleUiActionBuilder.ParseLingBaoParam("s1|"));
    }

    [Fact]
    public void BattleUiActionBuilder_SummonCarriesThePetAuthCodeAsTarget()
    {
        // For summon the second argument travels as the target instance id.
        var action = BattleUiActionBuilder.Build("summon", "pet-auth-7", null);
        Assert.Equal(("summon", "pet-auth-7"), (action.Type, action.TargetInstanceId));
    }

    [Fact]
    public void BattleVoiceQueue_PreemptsQueuesAndAdvances()
    {
        // Call order matters: a starts at once, and b waits because it may not preempt. The
        // boss-tier c then stops a and starts immediately.
        var q = new BattleVoiceQueueState(8);
        var first = q.Enqueue(new BattleVoiceOpPayload { Unit = 1, VoiceId = "a", DurationMs = 100 });
        Assert.Equal("a", first.StartedVoice?.VoiceId);
        var queued = q.Enqueue(new BattleVoiceOpPayload { Unit = 2, VoiceId = "b", PreemptLower = false, PriorityTier = "skill" });
        Assert.Equal("b", queued.QueuedVoice?.VoiceId);
        var preempt = q.Enqueue(new BattleVoiceOpPayload { Unit = 3, VoiceId = "c", PriorityTier = "boss", DurationMs = 50 });
        Assert.Equal(("c", "a"), (preempt.StartedVoice?.VoiceId, preempt.StoppedVoice?.VoiceId));
        // Only the speaking unit mutes its action sound; the queued unit 2 does not.
        Assert.True(q.ShouldMuteActionSfx(3));
        Assert.False(q.ShouldMuteActionSfx(2));

        // 60 ms is past c's 50 ms, so c completes and the queued b starts. One more ms changes
        // nothing, and clearing unit 2 leaves nothing playing or waiting.
        var advanced = q.Advance(60);
        Assert.Equal(("c", "b"), (advanced.CompletedVoice?.VoiceId, advanced.StartedVoice?.VoiceId));
        Assert.False(q.Advance(1).Changed);
        q.ClearUnit(2);
        Assert.False(q.HasActiveOrPending);
    }

    [Fact]
    public void BattleMusicControl_IgnoresStaleCommits()
    {
        // Each ApplyOp hands out a new generation, and a commit with an older generation is
        // refused. Only the latest commit sets the custom override, which ExitBattle clears.
        var music = new BattleMusicControlState();
        var first = music.ApplyOp(new BattleMusicOpPayload { MusicId = 2003 });
        Assert.Equal(BattleMusicDispatchRoute.ByMusicId, first.Route);
        var second = music.ApplyOp(new BattleMusicOpPayload { MusicEvent = "bgm/boss_theme" });
        Assert.Equal(BattleMusicDispatchRoute.ByEvent, second.Route);
        Assert.False(music.CommitAsyncResult(first.Generation, true, 2003, null));
        Assert.True(music.CommitAsyncResult(second.Generation, true, 0, "bgm/boss_theme"));
        Assert.True(music.IsCustomOverride);
        music.ExitBattle();
        Assert.False(music.IsCustomOverride);
    }

    /// <summary>
    /// A music/ path yields its number, the 战斗 names map through a table whose values are pinned
    /// here, and other names give false with id 0.
    /// </summary>
    [Theory]
    [InlineData("music/2003.ogg", 2003)]
    [InlineData("战斗2", 2001)]
    [InlineData("战斗7", 2011)]
    [InlineData("战斗20", 2016)]
    [InlineData("boss_theme", 0)]
    public void BattleMusicControl_ParsesMusicIdFromEvent(string musicEvent, int expected)
    {
        Assert.Equal(expected != 0, BattleMusicControlState.TryParseMusicIdFromEvent(musicEvent, out var id));
        Assert.Equal(expected, id);
    }

    [Fact]
    public void KeyedSnapshotVersionGate_PerKeyAndSession()
    {
        // Versions are tracked per key, so key 2 accepts 1 while key 1 holds 5. A lower version or
        // a stale session token is refused, and a new token resets key 1 so version 1 is accepted.
        var gate = new KeyedSnapshotVersionGate<long>();
        Assert.True(gate.TryAccept(1, 10, "s1", 5));
        Assert.False(gate.TryAcceptForSession(1, 10, "s1", 10, "s1", 4));
        Assert.True(gate.TryAcceptForSession(2, 10, "s1", 10, "s1", 1));
        Assert.False(gate.TryAcceptForSession(1, 10, "old", 10, "s1", 9));
        Assert.True(gate.TryAccept(1, 10, "s2", 1));
        Assert.Equal(1, gate.LastAppliedVersion(1));
    }
}
