/*
 * Tests that decode server replies for NPC, story, cutscene and quest features, and that drive the
 * client-side state helpers behind them. Replies go through the Payload helper, and the tests
 * check snake_case field mapping, defaults for absent fields and which members stay null. Other
 * tests step small state machines with explicit inputs: the view-publish throttle with millisecond
 * timestamps, and the reward-choice session through prompt, dismissal, claim and battle deferral.
 * One private formatter is reached through reflection, so renaming it breaks its test.
 */
using System.Text.Json;
using DORSAREN.Net;
using Godot;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.MovieScript;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Dialogue;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Quest;
using Lordemex.SharedLogic.Network.Serialization;
using Lordemex.SharedLogic.QuestProcess;
using Xunit;

namespace DORSAREN.Tests;

// Jobs 7-13: teleport items, NPC talk, story content, cutscenes, quest log, quest reward, daily bounty.
public class NpcContentAndQuestJobTests
{
    // Replies and pushes reach the handlers through NetworkAutoload's DeserializePayload.
    private static T Payload<T>(string json) where T : class
        => NetworkSerializer.DeserializePayload<T>(JsonDocument.Parse(json).RootElement)!;

    [Fact]
    public void TeleportItems_FlagRepliesGiveThePanelsPointsAndRecordLists()
    {
        var city = Payload<CityFlagPointsResponseDto>("""{"success":true,"flag_name":"长安合成旗","scene":1001,"points":[{"index":3,"x":12.5,"y":40}]}""");
        Assert.Equal(("长安合成旗", 1001, 3, 12.5f), (city.FlagName, city.Scene, city.Points[0].Index, city.Points[0].X));
        // SuperFlagPanel counts and lists the records without a null check.
        var records = Payload<SuperFlagRecordsResponseDto>("""{"success":true,"max_records":20,"silver_cost":500,"vitality_cost":3}""");
        // records is absent from the JSON, yet it decodes to an empty collection. silver_cost maps
        // to a long.
        Assert.Equal((20, 500L, 0), (records.MaxRecords, records.SilverCost, records.Records.Count));
        var fail = Payload<FlyTalismanTeleportResponseDto>("""{"success":false,"reason":"战斗中无法使用"}""");
        // A failed reply keeps its reason text and leaves State null.
        Assert.Equal((false, "战斗中无法使用"), (fail.Success, fail.Reason));
        Assert.Null(fail.State);
    }

    [Fact]
    public void TalkToNpc_CatalogClickWindowOrTheDialogueReplyDecidesWhatOpens()
    {
        // NpcInteractionManager.OpenDialogue opens ClickWindow directly when it is set.
        Assert.True(GameData.TryBuildNpcsCatalog("""[{"scene_id":1001,"id":7,"name":"掌柜","click_window":"26"},{"scene_id":1001,"id":8,"name":"王大"}]""", out var npcs));
        // click_window arrives as the string "26" and becomes the number 26. An NPC without it
        // gets 0.
        Assert.Equal((26, 0), (npcs[0].ClickWindow, npcs[1].ClickWindow));
        // An empty array, any null entry or broken JSON fails the whole catalog.
        Assert.False(GameData.TryBuildNpcsCatalog("[]", out _));
        Assert.False(GameData.TryBuildNpcsCatalog("""[{"id":1},null]""", out _));
        Assert.False(GameData.TryBuildNpcsCatalog("[{", out _));

        // Options, the reward-choice flag and the reward choices all map from their snake_case
        // keys.
        var show = Payload<DialogueShowDto>("""{"success":true,"node_id":"n2","name":"王大","text":"去哪？","options":[{"id":"tp","text":"长安"}],"requires_reward_choice":true,"reward_choices":[{"id":"exp","name":"经验"}]}""");
        Assert.Equal(("n2", "tp", "长安"), (show.NodeId, show.Options![0].Id, show.Options[0].Text));
        Assert.True(show.RequiresRewardChoice && show.RewardChoices!.Count == 1);
        Assert.Equal(25, Payload<OpenPanelDto>("""{"window_id":25}""").WindowId);
        var tp = Payload<TeleportEventDto>("""{"scene_id":1070,"x":30,"y":40,"reload_scene":true}""");
        Assert.Equal((1070, 30, 40, true), (tp.SceneId, tp.X, tp.Y, tp.ReloadScene));
    }

    [Fact]
    public void StoryContent_NpcViewReportsSendTheNewestViewHeldWhileOneIsInFlight()
    {
        var throttle = new WorldViewPublishThrottle();
        var first = new Rect2(0, 0, 800, 600);
        // The first send goes out right away and echoes back its scope and rect.
        Assert.True(throttle.TryBeginSend("scope1", first, 1000, out var scope, out var sent));
        Assert.Equal(("scope1", first), (scope, sent));
        // While a send is in flight, further calls return false and keep only the latest rect, so
        // the 5-pixel move is replaced by the 40-pixel one.
        Assert.False(throttle.TryBeginSend("scope1", new Rect2(5, 0, 800, 600), 1010, out _, out _));
        var newest = new Rect2(40, 0, 800, 600);
        Assert.False(throttle.TryBeginSend("scope1", newest, 1020, out _, out _));
        Assert.True(throttle.HasPending);
        // Completing at 1030 releases the held newest rect as the next send and clears the pending
        // state.
        Assert.True(throttle.CompleteSend(1030, out scope, out sent));
        Assert.Equal(("scope1", newest), (scope, sent));
        Assert.False(throttle.HasPending);
    }

    [Fact]
    public void NpcViewThrottleHoldsSmallMovesAndPassesScopeOrSizeChanges()
    {
        var t = new WorldViewPublishThrottle();
        var a = new Rect2(0, 0, 800, 600);
        // A blank scope is refused.
        Assert.False(t.TryBeginSend(" ", a, 0, out _, out _));
        Assert.True(t.TryBeginSend("s1", a, 1000, out _, out _));
        // With nothing held, CompleteSend returns false, yet it still ends the flight.
        Assert.False(t.CompleteSend(1001, out _, out _));
        Assert.False(t.CompleteSend(1002, out _, out _));
        Assert.False(t.IsInFlight);
        var small = new Rect2(10, 0, 800, 600);
        // A 10-pixel move 50 ms after the 1000 send is held, but it passes at 1120, so the hold
        // window lies between those two times.
        Assert.False(t.TryBeginSend("s1", small, 1050, out _, out _));
        Assert.True(t.TryBeginSend("s1", small, 1120, out _, out _));
        // A position-only move right after a send is held. A scope change at 1122 and a size
        // change at 1123 go out at once.
        Assert.False(t.TryBeginSend("s1", new Rect2(40, 0, 800, 600), 1121, out _, out _));
        Assert.True(t.TryBeginSend("s2", small, 1122, out _, out _));
        Assert.True(t.TryBeginSend("s2", new Rect2(10, 0, 640, 480), 1123, out _, out _));
        Assert.False(t.TryBeginSend("s2", new Rect2(90, 0, 640, 480), 1124, out _, out _));
        Assert.False(t.TryBeginSend("s2", new Rect2(10, 0, 640, 480), 1125, out _, out _));
        // After this run nothing is pending, and after Reset the next send succeeds immediately.
        Assert.False(t.HasPending);
        t.Reset();
        Assert.True(t.TryBeginSend("s2", small, 1126, out _, out _));

        // The four argument pairs are pinned to rows 4, 3, 2 and 0. The last pair, 3 and 99,
        // yields 0.
        Assert.Equal((4, 3, 2, 0), (ContentNpcHeading.ImageRow(8, 2), ContentNpcHeading.ImageRow(4, 9),
            ContentNpcHeading.ImageRow(8, 7), ContentNpcHeading.ImageRow(3, 99)));
    }

    [Fact]
    public void Cutscene_MovieScriptItemCarriesItsDocumentAndWarScripts()
    {
        string doc = """{"hide_map_animation":true,"events":[{"at_ms":0,"command":"KEY_WAIT"}],"war_scripts":{"war_7":{"war_script_id":7,"commands":[{"cmd":".DelUnit"}]}}}""";
        // document_json is sent as a JSON string holding the serialized document, so DocumentJson
        // stays raw text until MovieScriptDocument.FromJson parses it.
        var batch = Payload<ContentPresentBatchDto>($$$"""{"run_id":"r1","batch_id":"b1","items":[{"capability":"movie_script","movie_script":{"script_id":"m1","script_type":3,"can_skip":true,"battle_handoff_at_ms":1500,"document_json":{{{JsonSerializer.Serialize(doc)}}}}}]}""");
        var payload = batch.Items[0].MovieScript!;
        // script_type 3 maps to InWorld.
        Assert.Equal(("movie_script", MovieScriptType.InWorld, 1500), (batch.Items[0].Capability, payload.ScriptType, payload.BattleHandoffAtMs));
        var parsed = MovieScriptDocument.FromJson(payload.DocumentJson!);
        Assert.True(parsed.HideMapAnimation);
        Assert.Equal(MovieScriptCommandKind.KeyWait, parsed.Events[0].Kind);
        // The ".DelUnit" command text decodes to the ClrAllSprite kind.
        Assert.Equal(WarScriptCommandKind.ClrAllSprite, parsed.WarScripts["war_7"].Commands[0].Kind);
    }

    [Fact]
    public void CutsceneActorsFallBackToOtherShapesAndBubblesKeepTheirLife()
    {
        // Shape 3000 gets a fixed substitute chain.
        Assert.Equal(new[] { 2145, 18420, 9, 5, 1, 2, 11 }, MovieActorFallbackModelResolver.BuildSubstituteShapeChain(3000));
        // With this name, shape 1 is left out of its own chain, and the chain begins 11, 211, 3.
        var female = MovieActorFallbackModelResolver.BuildSubstituteShapeChain(1, "白衣仙女");
        Assert.DoesNotContain(1, female);
        Assert.Equal(new[] { 11, 211, 3 }, female.Take(3));
        // Keys are trimmed and searched for the first positive numeric id, so " npc: 2145 " yields
        // 2145. Negative or non-numeric ids give 0.
        Assert.Equal(2145, MovieActorFallbackModelResolver.ExtractShapeIdFromCandidateKeys(new[] { "hero:逍遥生", "", " npc: 2145 " }));
        Assert.Equal(0, MovieActorFallbackModelResolver.ExtractShapeIdFromCandidateKeys(new[] { "npc:-3", "shape:x" }));
        // Name-based keys come first, then prefixed keys, then the zero-padded "0001" and the
        // plain "1". Shape 0 yields no keys at all.
        Assert.Equal(new[] { "逍遥生", "逍遥生_普通", "hero:逍遥生", "npc:逍遥生", "npc:0001", "npc:1", "hero:1", "shape:1", "0001", "1" },
            MovieActorFallbackModelResolver.BuildOfficialSubstituteKeys(1));
        Assert.Empty(MovieActorFallbackModelResolver.BuildOfficialSubstituteKeys(0));

        // With the flag set, " #7 " is trimmed and gives 2 s, while "#1234" gives 5 s. With the
        // flag off, the default life is used.
        Assert.Equal(2f, MovieActorPool.ResolveOfficialChatLifeSec(" #7 ", true));
        Assert.Equal(5f, MovieActorPool.ResolveOfficialChatLifeSec("#1234", true));
        Assert.Equal(MovieActorPool.OfficialDefaultChatLifeSec, MovieActorPool.ResolveOfficialChatLifeSec("#7", false));
        // Out-of-range slots clamp: −1 gives the hero and 9 gives party slot 4.
        Assert.Equal(("Script_Hero", "Script_Party_4"), (MovieActorPool.GetPartySlotActorId(-1), MovieActorPool.GetPartySlotActorId(9)));
    }

    [Fact]
    public void CutsceneVerticalWordsGoBackToTheDefaultColourAfterAColouredColumn()
    {
        // Rows are written from the rightmost column, so the uncoloured first column follows the red one.
        var format = typeof(MovieScriptOverlayLayer).GetMethod("FormatVerticalRichText", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        object?[] args = { "一二#R三四", 2, 0 };
        // Four characters at two per column form two columns. Colour codes are re-emitted on every
        // row, and #D restores the default colour after the red column.
        Assert.Equal("#R三　#D一\n#R四　#D二", format.Invoke(null, args));
        // The by-reference third argument comes back as 2, matching the two columns in the output.
        Assert.Equal(2, args[2]);
    }

    [Fact]
    public void QuestLog_TrackerLineTurnsQuestCoordinatesIntoWalkLinks()
    {
        var sync = Payload<QuestSyncDto>("""{"snapshot_version":4,"quests":[{"quest_id":9,"name":"除妖","tracker_prompt":"去[url=hotspot:pos:1001,30,40]长安[/url]\n\n找{pos:1070_5_6}"}]}""");
        string line = TaskRichText.NormalizeQuestHyperlinks(QuestTrackerTextFormatter.BuildBBCode(sync.Quests[0]));
        // The hotspot URL keeps its own label. The blank line collapses into a single newline. The
        // underscore-separated pos tag gets a generated label of scene id and coordinates.
        Assert.Equal("去#I/xx/1001|长安|30|40#D\n找#I/xx/1070|场景1070(5,6)|5|6#D", line);
    }

    [Fact]
    public void QuestTextLinksLabelsAndCountdowns()
    {
        // Plain text naming a scene and centre coordinates becomes a link, and the ±5 tolerances
        // are dropped.
        Assert.Equal("#I/xx/1001|场景1001(30,40)|30|40#D", TaskRichText.NormalizeQuestHyperlinks("场景[1001]附近(30±5, 40±5)"));
        // A blank link label is replaced by the coordinates in parentheses.
        Assert.Equal("#I/xx/7|(1,2)|1|2#D", TaskRichText.NormalizeQuestHyperlinks("[url=coord:7:1:2] [/url]"));
        Assert.Equal("#I/xx/7|长安|1|2#D", TaskRichText.NormalizeQuestHyperlinks("{pos:7,1,2|长安}"));
        // A coord URL with only two numbers is left unchanged.
        Assert.Equal("[url=coord:5,6][/url]", TaskRichText.NormalizeQuestHyperlinks("[url=coord:5,6][/url]"));

        // The category key is trimmed before lookup. A null key, or an unknown decay code such as
        // "x", yields an empty string.
        Assert.Equal(("日常", "", "50%减半", ""), (TaskRegistry.ResolveCategoryLabel(" Daily "), TaskRegistry.ResolveCategoryLabel(null!),
            TaskRegistry.FormatDecayBadge("HALF"), TaskRegistry.FormatDecayBadge("x")));
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // 90061 s is 1 d 1 h 1 min 1 s, and 3725 s is 1 h 2 min 5 s. StartsWith allows for seconds
        // that pass between reading now and formatting.
        Assert.StartsWith("1天 01:01:0", TaskRegistry.FormatRemainingCountdown(now + 90061));
        Assert.StartsWith("01:02:0", TaskRegistry.FormatRemainingCountdown(now + 3725));
        // A past time gives the expired text, and null gives an empty string.
        Assert.Equal(("已过期", ""), (TaskRegistry.FormatRemainingCountdown(now - 1), TaskRegistry.FormatRemainingCountdown(null)));
    }

    [Fact]
    public void QuestReward_SyncOpensOnePromptUntilDismissedOrClaimed()
    {
        var sync = Payload<QuestSyncDto>("""{"quests":[{"quest_id":1,"name":"a"},{"quest_id":9,"quest_key":"q9","name":"除妖","pending_reward_choice":true,"reward_choices":[{"id":"exp","name":"经验"},{"id":"pet","name":"宝宝"}]}]}""");
        var session = new QuestRewardChoiceSessionState();
        // Quest 1 has no pending choice and is skipped, so the first prompt is quest 9, carrying
        // both of its choices.
        var prompt = session.PickNextPendingSyncPrompt(sync.Quests)!;
        Assert.Equal((9, "q9", "除妖", 2), (prompt.QuestId, prompt.QuestKey, prompt.QuestName, prompt.Choices.Count));
        session.MarkDismissedInSession(9);
        Assert.Null(session.PickNextPendingSyncPrompt(sync.Quests));
        Assert.True(session.TryBeginClaim(9));
        // A second claim on the same quest fails while the first is still in flight.
        Assert.False(session.TryBeginClaim(9));
        session.EndClaim(9, clearDismissed: true);
        // Ending the claim with clearDismissed true lifts the dismissal, so quest 9's prompt can
        // be picked again.
        Assert.NotNull(session.PickNextPendingSyncPrompt(sync.Quests));
    }

    [Fact]
    public void QuestRewardPromptsWaitForBattleEndAndFailedClaimsKeepTheDismissal()
    {
        var s = new QuestRewardChoiceSessionState();
        s.MarkDismissedInSession(5);
        // Outside battle, the call returns false and also clears quest 5's dismissal.
        Assert.False(s.DeferPromptIfInBattle(new QuestRewardChoicePromptDto { QuestId = 5 }, isInBattle: false));
        Assert.Empty(s.DismissedQuestIds);
        Assert.True(s.DeferPromptIfInBattle(new QuestRewardChoicePromptDto { QuestId = 5 }, isInBattle: true));
        // During battle only one prompt is held, and the later prompt (6) replaces the earlier
        // one. Taking it empties the slot, and a null prompt is never deferred.
        Assert.True(s.DeferPromptIfInBattle(new QuestRewardChoicePromptDto { QuestId = 6 }, isInBattle: true));
        Assert.Equal(6, s.TakeDeferredPrompt()!.QuestId);
        Assert.Null(s.TakeDeferredPrompt());
        Assert.False(s.DeferPromptIfInBattle(null, isInBattle: true));

        // Quest id 0 is never marked in flight, so it can be claimed twice, and a dismissal of 0
        // is not recorded either.
        Assert.True(s.TryBeginClaim(0) && s.TryBeginClaim(0));
        s.MarkDismissedInSession(0);
        s.MarkDismissedInSession(7);
        Assert.True(s.TryBeginClaim(7));
        // Ending a claim with clearDismissed false keeps the dismissal but still clears the
        // in-flight mark.
        s.EndClaim(7, clearDismissed: false);
        Assert.Equal(new[] { 7 }, s.DismissedQuestIds);
        Assert.Empty(s.InFlightQuestIds);
        // A quest flagged as pending but with no reward choices set produces no prompt.
        Assert.Null(s.PickNextPendingSyncPrompt(new[] { new QuestViewDto { QuestId = 8, PendingRewardChoice = true } }));
    }

    [Fact]
    public void DailyBounty_RefusedAcceptStillCarriesItsCodeAndTheFreshSnapshot()
    {
        // A refused accept still decodes its error code and message together with the sync
        // snapshot, including a fractional refresh_minutes.
        var reply = Payload<DailyBountyAcceptResponseDto>("""{"ok":false,"error_code":409,"error_message":"已接满","sync":{"window_key":"w1","refresh_minutes":12.5,"items":[{"task_id":"b1","accepted":true,"stars":4,"rewards":[{"item_id":5,"count":2}]}]}}""");
        Assert.Equal((false, 409, "已接满"), (reply.Ok, reply.ErrorCode, reply.ErrorMessage));
        var item = reply.Sync!.Items![0];
        Assert.Equal(("b1", true, 4, 5), (item.TaskId, item.Accepted, item.Stars, item.Rewards![0].ItemId));
    }
}
