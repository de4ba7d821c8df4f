/*
 * Checks content and world rules: the movie-script DSL and its JSON form, and war-script commands.
 * It also covers frame, tile and colour conversions, quest hotspot and tracker text, motion and
 * sprite-anchor math, presentation helpers, the teleport queue search and a few lookups. Each test
 * drives static helpers with literal input and asserts the exact result, so changing a conversion
 * constant changes these expected numbers.
 */
using Lordemex.SharedLogic.ContentProcess;
using Lordemex.SharedLogic.MovieScript;
using Lordemex.SharedLogic.Network.Dto.Dialogue;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Quest;
using Lordemex.SharedLogic.QuestProcess;
using Lordemex.SharedLogic.World;
using Xunit;

namespace DORSAREN.Tests;

// Movie/war scripts, quest text, world motion and content presentation rules.
public class SharedLogicContentAndWorldTests
{
    [Fact]
    public void MovieDslParsesTimesOpersArgsAndEmbeddedWarScript()
    {
        // Frames convert at 40 ms each, so the 25 prefix gives 1000 ms, and a line with no time
        // prefix inherits the previous time; an ms suffix is taken literally, opers are
        // upper-cased, arg names lower-cased, quoted values may hold commas, and the comment and
        // @war block add no events.
        var result = MovieScriptDslParser.Parse("""
            @type Tiny
            # comment
            25 [CHAR,create,ID=hero,Index=0,Name="A, B"]
            CHAR MOVE ID=hero X=60
            1200ms [CTRL,NextPlot,10001]
            @war 10001 Trial
            .ClrAllSprite ID=2
            @end
            """, null);
        Assert.True(result.Ok);
        var doc = result.Document!;
        Assert.Equal(MovieScriptType.Tiny, doc.ScriptType);
        Assert.Equal(3, doc.Events.Count);
        var create = doc.Events[0];
        Assert.Equal((1000, 25, MovieScriptCommandKind.Char, "CREATE"), (create.AtMs, create.SourceFrame, create.Kind, create.Oper));
        Assert.Equal("A, B", create.Args["name"]);
        Assert.Equal(1000, doc.Events[1].AtMs);
        Assert.Equal((1200, "NEXTPLOT", "10001"), (doc.Events[2].AtMs, doc.Events[2].Oper, doc.Events[2].Args["1"]));
        Assert.Equal(WarScriptCommandKind.ClrAllSprite, doc.WarScripts["10001"].Commands[0].Kind);
    }

    [Theory]
    [InlineData("10 [CHAR,CREATE")]
    [InlineData("CHAR SAY Text=\"open")]
    [InlineData("@end")]
    [InlineData("@war 5 x")]
    public void MovieDslReportsBrokenLines(string text)
    {
        // Each input fails on its first line: an unclosed bracket or quote, or a lone @end or @war
        // line; errors carry the given file name and line number, and no document is returned.
        var result = MovieScriptDslParser.Parse(text, "s.dsl");
        Assert.False(result.Ok);
        Assert.Null(result.Document);
        Assert.StartsWith("s.dsl 第 1 行", result.Errors[0]);
    }

    [Fact]
    public void MovieDocumentFromSnakeCaseJsonFillsKindFromCommand()
    {
        // Keys are snake_case, the kind is derived from the command name, arg names are
        // lower-cased, and cmd BookSpeak resolves to the Chat kind.
        var doc = MovieScriptDocument.FromJson("""{"hide_map_animation":true,"events":[{"at_ms":80,"command":"KEY_WAIT","args":{"ID":"1"}}],"war_scripts":{"7":{"war_script_id":7,"commands":[{"cmd":"BookSpeak"}]}}}""");
        Assert.True(doc.HideMapAnimation);
        Assert.Equal(MovieScriptCommandKind.KeyWait, doc.Events[0].Kind);
        Assert.Equal("1", doc.Events[0].Args["id"]);
        Assert.Equal(WarScriptCommandKind.Chat, doc.WarScripts["7"].Commands[0].Kind);
    }

    [Fact]
    public void WarScriptCommandsAndVictimsParse()
    {
        // An alias with a leading dot resolves to a kind whose canonical token differs (DelUnit
        // gives ClrAllSprite), and a bare number is not a command.
        Assert.True(WarScriptDslParser.TryResolveCommandKind(".DelUnit", out var kind));
        Assert.Equal("ClrAllSprite", WarScriptDslParser.ToCommandToken(kind));
        Assert.False(WarScriptDslParser.TryResolveCommandKind("17", out _));
        var cmd = new WarScriptCommand { Args = { ["hpchange"] = "12.8", ["Seconds"] = "x" } };
        // Arg lookup ignores case; 12.8 is truncated to 12, and an unparsable value gives the
        // default.
        Assert.Equal(12, cmd.GetInt("HpChange", 0));
        Assert.Equal(0.5, cmd.GetDouble("Seconds", 0.5));
        // Victims are split by | and fields by :; the malformed x entry is skipped, and missing
        // fields default to 0.
        var victims = WarScriptMagicVictim.ParseVictimInfo("2:120:2|x:1|3");
        Assert.Equal(new[] { (2, 120, 2), (3, 0, 0) }, victims.Select(v => (v.VictimId, v.HpChange, v.VicStatus)));
    }

    [Fact]
    public void MovieConstantsConvertFramesTilesDirectionsAndShapes()
    {
        // 10 frames at 40 ms each give 400 ms.
        Assert.Equal(400, MovieScriptConstants.OfficialFrameToMs(10));
        // Tiles are 20 px, so tile 3 is at 60 px; given a map height of 1000 the y flips to 1000 -
        // 60 = 940.
        Assert.Equal((60, 940), MovieScriptConstants.OfficialTileToWorldPixel(3, 3, 1000f));
        Assert.Equal((60, 60), MovieScriptConstants.OfficialTileToWorldPixel(3, 3));
        Assert.Equal(6, MovieScriptConstants.ResolveWasDirection8(0, false, 0));
        Assert.Equal(1, MovieScriptConstants.ResolveWasDirection8(9, true, 0));
        Assert.Equal(1, MovieScriptConstants.ResolveSubstituteFullActionShape(25, null));
        Assert.Equal(203, MovieScriptConstants.ResolveSubstituteFullActionShape(216, null));
        Assert.Equal(2145, MovieScriptConstants.ResolveSubstituteFullActionShape(3000, null));
        // A blank oper falls back to the kind's default.
        Assert.Equal("CREATE", MovieScriptConstants.ResolveDefaultOper(MovieScriptCommandKind.Npc, " "));
        Assert.Equal(3, MovieScriptConstants.ResolveOfficialEmoteAttr(true, false, false, 1));
        Assert.Equal(10, MovieScriptConstants.ResolveOfficialEmoteAttr(false, true, false, 0));
        // A decimal R,G,B triple packs into 0xRRGGBB, so 16 becomes 0x10; the #12 form is
        // rejected.
        Assert.True(MovieScriptConstants.TryResolveOfficialWordColorRgb("255,0,16", out int rgb) && rgb == 0xFF0010);
        Assert.False(MovieScriptConstants.TryResolveOfficialWordColorRgb("#12", out _));
    }

    [Fact]
    public void QuestHotspotsAndTrackerText()
    {
        // The leading number of a pos link is not part of the coordinates, so 30 and 40 become X
        // and Y. npc links carry no coordinates, colour tags are stripped from the label, and an
        // empty coord link shows its coordinates in parentheses.
        var tokens = QuestHotspotInterpolator.ExtractRenderedHotspots(
            "去[url=hotspot:pos:1001,30,40]长安[/url]找[url=hotspot:npc:1001_7][color=#fff]王大[/color][/url]再[url=coord:5,6][/url]");
        Assert.Equal(new[] { ("pos", (int?)30, (int?)40, "长安"), ("npc", null, null, "王大"), ("coord", 5, 6, "(5,6)") },
            tokens.Select(t => (t.Kind, t.X, t.Y, t.DisplayText)));
        // A blank tracker prompt falls back to the description, whose lines are trimmed, CRLF
        // becomes LF and empty lines are dropped; with neither, the name is used.
        Assert.Equal("a\nb", QuestTrackerTextFormatter.BuildBBCode(new QuestViewDto { TrackerPrompt = " ", Desc = "a\r\n\r\n b ", Name = "n" }));
        Assert.Equal("n", QuestTrackerTextFormatter.BuildBBCode(new QuestViewDto { Name = "n" }));
    }

    [Fact]
    public void WorldRulesMoveByAxisAndConvertCoordinates()
    {
        Assert.Equal(200d, WorldMotionRules.Speed(isRunning: false));
        Assert.Equal(250d, WorldMotionRules.Speed(5));
        double x = 0, y = 0;
        WorldMotionRules.AdvanceAxis(ref x, ref y, 10, 2, 3);
        Assert.Equal((3d, 2d), (x, y));
        // The anchor is 994 + 26 = 1020, and the offset is the negated third argument, -26.
        Assert.Equal((1020f, -26f), WorldEnvironmentMath.ComputeSortedSpriteAnchorAndOffsetY(994f, 0f, 26));
        // Official row 0 is the map's bottom row (800 px high: grid row 39), as the minimap reads it.
        Assert.Equal(((9, 29), (9, 39)), (OfficialMapCoordinates.ToInternalGrid(800, 9, 10), OfficialMapCoordinates.ToInternalGrid(800, 9, 0)));
    }

    [Fact]
    public void ContentPresentationRules()
    {
        Assert.Equal(64f, ContentPresentationConstants.ToneOverlayAlpha(3, 4, false));
        Assert.Equal(0f, ContentPresentationConstants.ToneOverlayAlpha(0, 4, true));
        Assert.Equal((56, 72, 688, 48), ContentPresentationConstants.MessageWindowRect(800, 600, "top", 0, 24));
        var shake = new SourceScreenShake();
        // After one tick the shake is still running with offset 4, and the second tick ends it.
        shake.Start(8, 4, 2);
        shake.Tick();
        Assert.True(shake.Active && Math.Abs(shake.Offset - 4f) < 1e-4);
        shake.Tick();
        Assert.False(shake.Active);
        // Only some screen effects stop skipping: fade_out does, flash does not.
        Assert.True(DialogueSkipPolicy.ShouldHardStopSkip("screen", "fade_out"));
        Assert.False(DialogueSkipPolicy.ShouldHardStopSkip("screen", "flash"));
        // The key ignores BBCode tags, runs of spaces and empty versus null in the third argument,
        // but a different second argument changes it.
        string key = DialogueSeenLineFingerprint.ComputeLineKey("f", "n", "", "[b]你好[/b]  世界");
        Assert.Equal(key, DialogueSeenLineFingerprint.ComputeLineKey("f", "n", null, "你好 世界"));
        Assert.NotEqual(key, DialogueSeenLineFingerprint.ComputeLineKey("f", "n2", "", "你好 世界"));
    }

    [Fact]
    public void TeleportQueueFindsFirstLaterSelfContainedMoveOfLiveGeneration()
    {
        // The search reports the second value of the probe it picks. It passes over probes that do
        // not qualify and returns the first later one that does; without the last probe the first
        // query finds none.
        var queue = new List<QueuedTeleportProbe>
        {
            new(5, 10, false, 1, 0), new(4, 11, true, 2, 0), new(5, 12, false, 2, 0), new(5, 13, true, 3, 0),
        };
        Assert.True(TeleportQueueResolution.TryFindBlockingSupersedingReloadSeq(queue, 5, false, 1, 0, out long seq));
        Assert.Equal(13, seq);
        Assert.True(TeleportQueueResolution.TryFindBlockingSupersedingReloadSeq(queue, 5, true, 2, 0, out seq));
        Assert.Equal(12, seq);
        Assert.False(TeleportQueueResolution.TryFindBlockingSupersedingReloadSeq(queue.Take(3).ToList(), 5, false, 1, 0, out _));
    }

    [Fact]
    public void SmallWorldLookups()
    {
        // A Chinese volume name normalizes to an internal id, and a null volume gets a default
        // title.
        Assert.Equal("demon", YingShenTuVolumes.Normalize("百妖卷"));
        Assert.Equal("红尘卷", YingShenTuVolumes.TitleZh(null));
        // Only listed message types pass on a rolled-back connection generation.
        Assert.True(RolledBackConnectionMessageFilter.IsAllowedOnRolledBackGen("weather_sync"));
        Assert.False(RolledBackConnectionMessageFilter.IsAllowedOnRolledBackGen("inventory_sync"));
    }
}
