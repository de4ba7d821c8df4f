/*
 * Plays "movie script" present items and the hooks the movie player forwards back to this engine.
 * PlayMovieScriptCoreAsync registers actor views, aliases and map resources, parses the document,
 * builds theater options and awaits the MovieScriptPlayer, then reduces its outcome to
 * "completed", "skipped" or "rejected". During a battle handoff, forwarded war scripts run on a
 * child WarScriptPlayer and then resume the suspended movie. Blocking hooks show opening dialogue
 * on the shared dialogue bar and release the movie through a once-only callback. Every await is
 * followed by checks against captured run id, epoch, hook sequence and playback generation, so a
 * run that has been replaced or aborted stops without touching newer state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Threading.Channels;
using DORSAREN.Autoload;
using DORSAREN.Network;
using Godot;
using Lordemex.SharedLogic.MovieScript;
using Lordemex.SharedLogic.Network.Dto.Auth;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Content;
using DeviceId;
using DeviceId.Encoders;
using DeviceId.Formatters;
using Convert = System.Convert;
using Environment = System.Environment;
using Timer = Godot.Timer;
using FileAccess = Godot.FileAccess;
using Marshal = System.Runtime.InteropServices.Marshal;
using Thread = System.Threading.Thread;

namespace Lordemex.Client.ContentPlay;

/// <summary>客户端多通道展演引擎。</summary>
public partial class ContentPlayer : Node
{
    /// <summary>本会话已入账的 Actor 视图回执数。</summary>
    public int PendingNpcViewReceiptCount => _npcViewReceipts.Count;

    /// <summary>
    /// Returns exactly one of "completed", "skipped" or "rejected". Every validation or startup
    /// failure returns "rejected" after logging. playerOverride, when given, replaces the scene's
    /// movie player. expectedSessionGen is checked only after playback ends.
    /// </summary>
    private async Task<string> PlayMovieScriptCoreAsync(
        ContentPresentBatchDto batch,
        PresentItemDto item,
        int expectedSessionGen,
        MovieScriptPlayer? playerOverride)
    {
        var payload = item.MovieScript;
        if (payload is null || string.IsNullOrWhiteSpace(payload.DocumentJson))
        {
            GameLog.W(
                $"[ContentPlayer·MovieScript] 缺少 movie_script 载荷或 document_json run={batch.RunId} batch={batch.BatchId}");
            return "rejected";
        }

        // Runs before the document is parsed, so actor views, aliases and map manifests stay
        // registered even when parsing then fails and the call returns "rejected".
        IngestMovieScriptActorViews(batch, payload);

        MovieScriptDocument doc;
        try
        {
            // Any exception from deserialization becomes a "rejected" result instead of
            // propagating. A null result is handled separately below.
            doc = MovieScriptDocument.FromJson(payload.DocumentJson);
        }
        catch (Exception ex)
        {
            GameLog.E($"[ContentPlayer·MovieScript] DocumentJson 反序列化失败 script={payload.ScriptId}: {ex.Message}");
            return "rejected";
        }

        if (doc is null)
        {
            GameLog.W($"[ContentPlayer·MovieScript] DocumentJson 解析结果为空 script={payload.ScriptId}");
            return "rejected";
        }

        // IsInstanceValid guards against a Godot node that has already been freed even though the
        // C# reference is still non-null.
        var moviePlayer = playerOverride ?? SceneManager.Instance?.MoviePlayer;
        if (moviePlayer is null || !GodotObject.IsInstanceValid(moviePlayer))
        {
            GameLog.E($"[ContentPlayer·MovieScript] MovieScriptPlayer 不可用 script={payload.ScriptId}");
            return "rejected";
        }

        // 演播期间收起仍开着的展演对白条（阻塞演播开始的钩子条除外）。
        if (_bar is not null && GodotObject.IsInstanceValid(_bar) && _bar.IsOpen && !_bar.IsBlockingMovieStart)
        {
            // Leaves an open bar alone when it is the hook bar that blocks the movie start,
            // because hiding it would cut off the dialogue the movie is waiting on.
            _bar.HideBar();
        }

        // Only the exact FullStage integer selects a full stage. Any other value, including
        // unknown ones, falls back to InWorld.
        var scriptType = payload.ScriptType == (int)MovieScriptType.FullStage
            ? MovieScriptType.FullStage
            : MovieScriptType.InWorld;

        var partySnapshots = ConvertPartySnapshots(payload.Party);
        var magicAssets = ConvertMagicAssets(payload.MagicAssets);

        // FullStage hides the HUD and blocks world input. Map animation is hidden only for InWorld
        // scripts whose document asks for it. A blank hero name becomes null so no override is
        // applied.
        var theaterOptions = new MovieTheaterOptions
        {
            ScriptType = scriptType,
            HideAnimation = scriptType == MovieScriptType.InWorld && doc.HideMapAnimation,
            HideHud = scriptType == MovieScriptType.FullStage,
            BlockWorldInput = scriptType == MovieScriptType.FullStage,
            UseSceneMusic = payload.UseSceneMusic,
            CanSkip = payload.CanSkip,
            WaitDialogClose = payload.WaitDialogClose,
            HeroNameOverride = string.IsNullOrWhiteSpace(payload.HeroName) ? null : payload.HeroName.Trim(),
            PartySnapshots = partySnapshots,
            MagicAssets = magicAssets,
            RunId = batch.RunId,
            BatchId = batch.BatchId,
            BattleHandoffAtMs = payload.BattleHandoffAtMs,
        };

        // Set before starting so other paths can reach the running player. It is cleared on a
        // synchronous start failure only if nothing has replaced it in the meantime.
        _activeMoviePlayer = moviePlayer;
        Task<string> playTask;
        try
        {
            // A throw while creating the task is caught here. A fault raised while awaiting it is
            // not caught below and propagates after the finally block.
            playTask = moviePlayer.PlayDocumentWithBattleHandoffAsync(
                doc,
                theaterOptions,
                isDialogBlocking: null);
        }
        catch (Exception ex)
        {
            if (_activeMoviePlayer == moviePlayer)
                _activeMoviePlayer = null;
            GameLog.E($"[ContentPlayer·MovieScript] 启动演播失败 script={payload.ScriptId}: {ex.Message}");
            return "rejected";
        }

        string outcome;
        try
        {
            outcome = await playTask;
        }
        finally
        {
            // Keeps the reference while the player is still playing or holds suspended battle
            // state, so the player stays reachable through a battle handoff. It is cleared only
            // when this player is fully idle.
            if (_activeMoviePlayer == moviePlayer && !moviePlayer.IsPlaying && !moviePlayer.HasSuspendedBattleState)
                _activeMoviePlayer = null;
        }

        // A run that went stale or was aborted during playback reports "rejected" even if the
        // movie itself completed.
        if (IsRunStaleOrAborted(batch.RunId, batch.RunEpoch, expectedSessionGen))
            return "rejected";

        if (string.Equals(outcome, "completed", StringComparison.Ordinal))
            return "completed";

        // "skipped" is accepted only when the payload allowed skipping. A skip on an unskippable
        // script, or any other outcome string, is reported as "rejected".
        if (string.Equals(outcome, "skipped", StringComparison.Ordinal)
            && payload.CanSkip)
        {
            return "skipped";
        }

        return "rejected";
    }

    /// <summary>演播前登记批次内的 Actor 视图与模型绑定。</summary>
    public static void IngestBatchActorViews(ContentPresentBatchDto batch)
        => IngestMovieScriptActorViews(batch, payload: null);

    /// <summary>演播前登记 Actor 视图、剧本别名（`char:N`/`npc:N` 等）与地图资源清单。</summary>
    public static void IngestMovieScriptActorViews(ContentPresentBatchDto? batch, ContentMovieScriptPayloadDto? payload)
    {
        // Calling with both arguments null is a no-op. With only a payload, views are not
        // registered, but aliases are still attempted and map resources are still applied.
        if (batch is null && payload is null)
            return;

        // Local lookup used only to resolve script aliases below. Each view is stored under both
        // its dictionary key and its EntityKey, and a later entry overwrites an earlier one on the
        // same key.
        var actorViewsByKey = new Dictionary<string, ModelEntityViewDto>(StringComparer.Ordinal);
        if (batch?.ActorViews is { Count: > 0 } views)
        {
            foreach (var kv in batch.ActorViews)
            {
                if (kv.Value is null)
                    continue;

                if (!string.IsNullOrWhiteSpace(kv.Key))
                    actorViewsByKey[kv.Key] = kv.Value;
                if (!string.IsNullOrWhiteSpace(kv.Value.EntityKey))
                    actorViewsByKey[kv.Value.EntityKey!] = kv.Value;

                BaseModelHd.IngestView(kv.Value, batch.ModelBindings);
                OfficialAvatarLoader.IngestModelView(kv.Value);
                // Registers plain keys without a colon that differ from the entity key as extra
                // aliases. For example, key "hero" whose EntityKey is "char:12" gets an alias,
                // while "npc:5" does not.
                if (!string.IsNullOrWhiteSpace(kv.Key)
                    && !kv.Key.Contains(':', StringComparison.Ordinal)
                    && !string.Equals(kv.Key, kv.Value.EntityKey, StringComparison.Ordinal))
                {
                    BaseModelHd.RegisterEntityAlias(kv.Key, kv.Value);
                }
            }
        }
        else if (batch?.ModelBindings is { Count: > 0 })
        {
            // Model bindings are still ingested when the batch carries no actor views, with a null
            // view.
            BaseModelHd.IngestView(null, batch.ModelBindings);
        }

        // 剧本别名映射到已登记的 Actor 视图。
        if (payload?.Aliases is { Count: > 0 } aliases && actorViewsByKey.Count > 0)
        {
            // Aliases resolve only against views from this batch. Entries missing a key or a
            // target, or pointing at an unknown trimmed ActorViewKey, are skipped without logging.
            foreach (var alias in payload.Aliases)
            {
                if (alias is null) continue;
                if (string.IsNullOrWhiteSpace(alias.Key) || string.IsNullOrWhiteSpace(alias.ActorViewKey))
                    continue;
                if (!actorViewsByKey.TryGetValue(alias.ActorViewKey!.Trim(), out var target))
                    continue;
                BaseModelHd.RegisterEntityAlias(alias.Key!.Trim(), target);
            }
        }

        if (payload is not null)
        {
            var store = DORSAREN.Autoload.ClientStore.Instance;
            if (store is not null)
            {
                // BGM handles are indexed by map id. Entries with MapId 0 or below are dropped,
                // and a repeated map id keeps the last handle.
                Dictionary<int, MapBgmHandleDto>? bgmByMap = null;
                if (payload.MapBgms is { Count: > 0 } bgms)
                {
                    bgmByMap = new Dictionary<int, MapBgmHandleDto>(bgms.Count);
                    foreach (var b in bgms)
                    {
                        if (b is { MapId: > 0 })
                            bgmByMap[b.MapId] = b;
                    }
                }
                // Records maps already applied with a manifest so the BGM-only pass below does not
                // apply them a second time.
                var appliedMaps = new HashSet<int>();
                if (payload.MapManifests is { Count: > 0 } manifests)
                {
                    foreach (var manifest in manifests)
                    {
                        if (manifest is null || manifest.MapId <= 0)
                            continue;
                        MapBgmHandleDto? bgm = null;
                        // bgm stays null when the map has no BGM entry, so the manifest is applied
                        // without music.
                        bgmByMap?.TryGetValue(manifest.MapId, out bgm);
                        store.ApplyMapResourceManifest(manifest.MapId, manifest, bgm);
                        appliedMaps.Add(manifest.MapId);
                    }
                }

                // 有 BGM 但无瓦片清单的地图也登记。
                if (bgmByMap is not null)
                {
                    foreach (var (mapId, bgm) in bgmByMap)
                    {
                        // Maps that have music but no manifest are applied with a null manifest so
                        // their BGM is still registered.
                        if (!appliedMaps.Contains(mapId))
                            store.ApplyMapResourceManifest(mapId, null, bgm);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps wire snapshots to player snapshots. Null entries are skipped and null strings become
    /// empty. Returns null, not an empty list, for null, empty or all-null input.
    /// </summary>
    internal static IReadOnlyList<MoviePartyMemberSnapshot>? ConvertPartySnapshots(
        List<MovieScriptPartyMemberSnapshotDto>? party)
    {
        if (party is null || party.Count == 0)
            return null;

        var list = new List<MoviePartyMemberSnapshot>(party.Count);
        foreach (var dto in party)
        {
            if (dto is null)
                continue;

            list.Add(new MoviePartyMemberSnapshot
            {
                SlotIndex = dto.SlotIndex,
                RoleId = dto.RoleId ?? string.Empty,
                DisplayName = dto.DisplayName ?? string.Empty,
                ShapeId = dto.ShapeId,
                WeaponId = dto.WeaponId,
                RideShape = dto.RideShape,
                ClothDye = dto.ClothDye ?? string.Empty,
                WardrobeJson = dto.WardrobeJson ?? string.Empty,
                ActorViewKey = dto.ActorViewKey ?? string.Empty,
            });
        }

        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Keeps only entries with non-blank MagicId and Sha256, trimming both. A blank SoundEvent
    /// becomes null. Returns null when nothing usable remains.
    /// </summary>
    internal static IReadOnlyList<MovieMagicAssetEntry>? ConvertMagicAssets(
        List<MovieScriptMagicAssetDto>? magicAssets)
    {
        if (magicAssets is null || magicAssets.Count == 0)
            return null;

        var list = new List<MovieMagicAssetEntry>(magicAssets.Count);
        foreach (var dto in magicAssets)
        {
            if (dto is null || string.IsNullOrWhiteSpace(dto.MagicId) || string.IsNullOrWhiteSpace(dto.Sha256))
                continue;

            list.Add(new MovieMagicAssetEntry(
                dto.MagicId.Trim(),
                dto.Sha256.Trim(),
                string.IsNullOrWhiteSpace(dto.SoundEvent) ? null : dto.SoundEvent.Trim(),
                dto.Fps,
                dto.OffsetX,
                dto.OffsetY));
        }

        return list.Count > 0 ? list : null;
    }

    // ===== （3）shop =====
    private async Task<string> PlayShop(string shopId)
    {
        // Returns "rejected" when no panel exists or the shop fails to open. Otherwise it waits
        // for the panel to close and returns "closed".
        var panel = WindowManager.Instance?.GetOrCreatePanel<ShopPanel>(WindowType.ShopPanel);
        if (panel is null || !await panel.OpenShopAsync(shopId))
            return "rejected";
        // Loops because VisibilityChanged also fires on show. The wait ends only once the panel is
        // actually hidden.
        while (panel.Visible)
            await ToSignal(panel, Control.SignalName.VisibilityChanged);
        return "closed";
    }

    // ===== 展演回执 =====
    private async Task SendPresentationReceipt(ContentPresentAckRequestDto receipt)
    {
        // A null response or one without Ok set to true is only logged. The method itself neither
        // retries nor throws for a rejected ack.
        var ack = await NetworkAutoload.Instance.SendRequestAsync<ContentPresentAckRequestDto, ContentPresentAckResponseDto>(
            "content_present_ack_request",
            receipt);
        if (ack?.Ok != true)
            GameLog.E($"[ContentPlayer] ack 被拒 batch={receipt.BatchId} err={ack?.Error}");
    }

    private void StopActiveWarScriptPlayer(string reason)
    {
        // The field is cleared before Stop runs, so any path re-entered from Stop already sees no
        // active war player.
        var player = _activeWarScriptPlayer;
        _activeWarScriptPlayer = null;
        if (player is null || !GodotObject.IsInstanceValid(player))
            return;

        player.Stop(reason);
        // Avoids queueing the node for deletion twice when Stop has already freed it.
        if (!player.IsQueuedForDeletion())
            player.QueueFree();
    }

    /// <summary>透传的战中剧本：由本播放器执行，结束后 ResumeFromBattle(battleId)。</summary>
    internal void HandleExternalWarScript(int warScriptId, MovieScriptPlayer player)
    {
        if (!GodotObject.IsInstanceValid(this) || player is null || !GodotObject.IsInstanceValid(player))
            return;

        // The battle id comes from the active handoff, then from the suspended battle, then from a
        // synthetic id. For example, war script 7 with neither set resumes with "war_script_7".
        var battleId = !string.IsNullOrWhiteSpace(player.ActiveWarHandoffBattleId)
            ? player.ActiveWarHandoffBattleId
            : (!string.IsNullOrWhiteSpace(player.SuspendedBattleId) ? player.SuspendedBattleId : $"war_script_{warScriptId}");

        var warDoc = ResolveAttachedWarScript(player.CurrentDocument, warScriptId);
        if (warDoc is null)
        {
            GameLog.W($"[ContentPlayer·WarScript] 剧本文档未附带 war_scripts[{warScriptId}]，直接恢复剧场 battleId={battleId}");
            // Without an attached war script, the movie is resumed at once, but only if it
            // actually holds a suspended battle.
            if (player.HasSuspendedBattleState)
                player.ResumeFromBattle(battleId);
            return;
        }

        // Started without awaiting. RunExternalWarScriptAsync catches its own exceptions and
        // performs the resume in its finally block.
        _ = RunExternalWarScriptAsync(warDoc, player, battleId);
    }

    private async Task RunExternalWarScriptAsync(WarScriptDocument warDoc, MovieScriptPlayer player, string battleId)
    {
        // Captured so a movie restarted during the war script is not resumed with this battle id.
        var capturedMovieGen = player.PlaybackGeneration;
        // Only one war script player runs at a time. Any previous one is stopped with reason
        // "replaced".
        StopActiveWarScriptPlayer("replaced");

        var warPlayer = new WarScriptPlayer { Name = $"WarScriptPlayer_{warDoc.WarScriptId}" };
        AddChild(warPlayer);
        _activeWarScriptPlayer = warPlayer;
        try
        {
            // Plays with heroShapeId 0 and the current leader's name. Exceptions are logged and do
            // not skip the cleanup below.
            await warPlayer.PlayAsync(warDoc, heroShapeId: 0, ResolveLeaderHeroName());
        }
        catch (Exception ex)
        {
            GameLog.E($"[ContentPlayer·WarScript] 战中剧本播放异常 warScriptId={warDoc.WarScriptId}: {ex.Message}");
        }
        finally
        {
            if (_activeWarScriptPlayer == warPlayer)
                _activeWarScriptPlayer = null;
            if (GodotObject.IsInstanceValid(warPlayer) && !warPlayer.IsQueuedForDeletion())
                warPlayer.QueueFree();

            // Resumes only if this engine is alive and not aborting, and the movie is the same
            // playback generation. It must also still be suspended on this same battle id.
            // Otherwise the movie player is left untouched.
            if (GodotObject.IsInstanceValid(this)
                && !_aborting
                && GodotObject.IsInstanceValid(player)
                && player.PlaybackGeneration == capturedMovieGen
                && player.HasSuspendedBattleState
                && string.Equals(player.SuspendedBattleId, battleId, StringComparison.Ordinal))
            {
                player.ResumeFromBattle(battleId);
            }
        }
    }

    /// <summary>在剧本文档附带的 war_scripts 中查找战中剧本；ID 无效时取 "10000" 或首个可用项。</summary>
    private static WarScriptDocument? ResolveAttachedWarScript(MovieScriptDocument? doc, int warScriptId)
    {
        // Lookup order for id 12 is key "12", then "war_12", then any value whose WarScriptId is
        // 12. A positive id with no match returns null and never falls back.
        if (doc?.WarScripts is null || doc.WarScripts.Count == 0)
            return null;

        if (warScriptId > 0)
        {
            var key = warScriptId.ToString(CultureInfo.InvariantCulture);
            if (doc.WarScripts.TryGetValue(key, out var byKey) && byKey is not null)
                return byKey;
            if (doc.WarScripts.TryGetValue("war_" + key, out var byPrefixedKey) && byPrefixedKey is not null)
                return byPrefixedKey;
            foreach (var war in doc.WarScripts.Values)
            {
                if (war is not null && war.WarScriptId == warScriptId)
                    return war;
            }
            return null;
        }

        // For an id of 0 or below, key "10000" is tried first, then the first non-null value in
        // dictionary enumeration order.
        if (doc.WarScripts.TryGetValue("10000", out var fallback) && fallback is not null)
            return fallback;
        foreach (var war in doc.WarScripts.Values)
        {
            if (war is not null)
                return war;
        }
        return null;
    }

    /// <summary>透传的阻塞钩子：`pause_show_dlgnpc` 播放开场对白后续演，其他钩子直接续演；续演回调只触发一次。</summary>
    internal void HandleExternalBlockingHook(
        string hookName,
        IReadOnlyDictionary<string, string>? args,
        MovieScriptPlayer player,
        Action onResume)
    {
        // Interlocked.Exchange lets onResume run at most once, even if the early exit and the
        // async path both call SafeResume.
        var resumed = 0;
        void SafeResume()
        {
            if (Interlocked.Exchange(ref resumed, 1) == 0)
                onResume();
        }

        // A dead engine or a blank hook name resumes immediately so the movie is never left
        // waiting.
        if (!GodotObject.IsInstanceValid(this) || string.IsNullOrWhiteSpace(hookName))
        {
            SafeResume();
            return;
        }

        // Case-insensitive substring match, so any hook name containing this token takes the
        // dialogue path.
        if (hookName.Contains("pause_show_dlgnpc", StringComparison.OrdinalIgnoreCase))
        {
            _ = RunOpeningDlgNpcHookAsync(args, player, SafeResume);
            return;
        }

        GameLog.D($"[ContentPlayer·BlockingHook] 透传未知阻塞钩子直接续演 hook={hookName}");
        SafeResume();
    }

    /// <summary>opening 2025 开场对白：逐句顺序 `PlaySay`（点击推进）；
    /// 播完 / 异常中断 / 演播结束时收起对白条并按条件续演。</summary>
    private async Task RunOpeningDlgNpcHookAsync(
        IReadOnlyDictionary<string, string>? args,
        MovieScriptPlayer player,
        Action safeResume)
    {
        // A missing or freed player is recorded as generation -1.
        var capturedMovieGen = player is not null && GodotObject.IsInstanceValid(player) ? player.PlaybackGeneration : -1;
        // Incrementing the sequence supersedes any earlier hook run. That run sees the mismatch at
        // its next check and stops, and its finally block skips hiding the bar.
        var hookSeq = ++_blockingHookSeq;
        var capturedRunId = _currentRunId;
        var capturedEpoch = _currentRunEpoch;

        var movieDone = new TaskCompletionSource<string?>();
        Action<string>? onMovieFinished = null;
        if (player is not null && GodotObject.IsInstanceValid(player))
        {
            // TrySetResult tolerates repeated PlaybackFinished events. A finished movie ends the
            // dialogue loop at its next check.
            onMovieFinished = outcome => movieDone.TrySetResult(outcome);
            player.PlaybackFinished += onMovieFinished;
        }

        try
        {
            // The dialogue bar is attached lazily and reused across hooks.
            _bar ??= ContentDialogueBar.Attach(this);
            var lines = BuildOpeningDialogueLines(
                args,
                player?.CurrentDocument,
                player?.CurrentOptions?.PartySnapshots);
            for (var i = 0; i < lines.Count; i++)
            {
                var (lineSpeaker, lineIsPlayer, lineModel, lineText) = lines[i];
                // Checked before each line: abort, a newer hook, a changed run or epoch, a
                // finished movie, or a replaced player. A null player fails this check
                // immediately, so no line is shown without a movie player.
                if (_aborting || hookSeq != _blockingHookSeq
                    || capturedRunId != _currentRunId || capturedEpoch != _currentRunEpoch
                    || movieDone.Task.IsCompleted
                    || player is null
                    || !GodotObject.IsInstanceValid(player)
                    || player.PlaybackGeneration != capturedMovieGen)
                {
                    return;
                }

                // Each line is click-advanced at the bottom window. speaker_source marks whether
                // the speaker is the player or an event actor.
                var say = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["text"] = lineText,
                    ["speaker"] = lineSpeaker,
                    ["speaker_source"] = lineIsPlayer ? "player" : "event",
                    ["advance"] = "click",
                    ["style_ref"] = "window",
                    ["position_ref"] = "bottom",
                };
                if (!string.IsNullOrWhiteSpace(lineModel))
                    say["portrait"] = lineModel!;
                var item = new PresentItemDto
                {
                    Capability = "say",
                    NodeId = "movie_hook_pause_show_dlgnpc",
                    Params = say,
                };
                // Completes when the line is dismissed. The state may have changed meanwhile,
                // hence the same check again below.
                await _bar.PlaySay(item, capturedRunId, string.Empty);
                if (_aborting || hookSeq != _blockingHookSeq
                    || capturedRunId != _currentRunId || capturedEpoch != _currentRunEpoch
                    || movieDone.Task.IsCompleted
                    || player is null
                    || !GodotObject.IsInstanceValid(player)
                    || player.PlaybackGeneration != capturedMovieGen)
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 播放被取消：由 finally 收尾。
        }
        catch (Exception ex)
        {
            GameLog.W($"[ContentPlayer·BlockingHook] pause_show_dlgnpc 对白播映异常: {ex.Message}");
        }
        finally
        {
            // Unsubscribes in every exit path so the closure does not stay attached to a player
            // that outlives this hook.
            if (player is not null && onMovieFinished is not null && GodotObject.IsInstanceValid(player))
                player.PlaybackFinished -= onMovieFinished;
            // Only the latest hook hides the bar, so a superseded run cannot close dialogue owned
            // by a newer one.
            if (GodotObject.IsInstanceValid(this) && _blockingHookSeq == hookSeq)
                _bar?.HideBar();
            // 续演：无演播时按钩子序号判定；有演播时仅在同一演播代且仍在等待阻塞钩子时续演。
            if (player is null
                ? GodotObject.IsInstanceValid(this) && !_aborting && _blockingHookSeq == hookSeq
                : GodotObject.IsInstanceValid(player)
                  && player.PlaybackGeneration == capturedMovieGen
                  && player.IsWaitingBlockingHook)
            {
                // Goes through the once-only wrapper. When the movie moved to a new generation or
                // stopped waiting on a hook, no resume is sent.
                safeResume();
            }
        }
    }

    /// <summary>当前角色名；缺失/为空时兜底「少侠」。</summary>
    private static string ResolveLeaderHeroName()
    {
        // Prefers the party leader's character when its id is positive and found. Otherwise it
        // takes the first stored character, and a blank name falls back to the fixed default.
        var leaderCharId = PartyManager.Instance?.Leader?.CharacterId ?? -1;
        var characters = DORSAREN.Autoload.ClientStore.Instance?.Characters;
        if (characters is { Count: > 0 })
        {
            var leader = leaderCharId > 0
                ? characters.FirstOrDefault(c => c.Id == leaderCharId)
                : null;
            leader ??= characters.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(leader?.Name))
                return leader!.Name!;
        }
        return "少侠";
    }

    /// <summary>opening 2025 开场对白；主角沿用当前游戏角色名，NPC 名依次取队伍快照、剧本事件名、`OfficialOpening2025DlgNpcLines` 兜底。
    /// 返回 (speaker, speakerIsPlayer, portraitJson|null, text)。</summary>
    private static List<(string, bool, string?, string)> BuildOpeningDialogueLines(
        IReadOnlyDictionary<string, string>? args,
        MovieScriptDocument? doc,
        IReadOnlyList<MoviePartyMemberSnapshot>? partySnapshots = null)
    {
        // Each tuple is (speaker, speakerIsPlayer, portrait, text). Inline arguments produce a
        // single line; otherwise one line is built per entry of OfficialOpening2025DlgNpcLines.
        var lines = new List<(string, bool, string?, string)>();

        if (args is not null
            && (args.TryGetValue("Content", out var inline) || args.TryGetValue("Text", out inline))
            && !string.IsNullOrWhiteSpace(inline))
        {
            // An inline line uses the "Speaker" argument or the leader's name. It is always
            // flagged as not the player, and its portrait is passed through as the raw argument
            // string.
            var speaker = args.TryGetValue("Speaker", out var sp) && !string.IsNullOrWhiteSpace(sp)
                ? sp.Trim()
                : ResolveLeaderHeroName();
            var portrait = args.TryGetValue("Portrait", out var po) && !string.IsNullOrWhiteSpace(po)
                ? po.Trim()
                : null;
            lines.Add((speaker, false, portrait, inline.Trim()));
            return lines;
        }

        // Collects a name and a portrait per event "ID". The first non-blank name wins. For
        // portraits, "Model" beats "Shape": Shape 23 becomes "npc:23". A later event may still
        // fill a portrait that earlier events left empty.
        var dlgNameById = new Dictionary<int, string>();
        var dlgPortraitById = new Dictionary<int, string>();
        if (doc?.Events is not null)
        {
            foreach (var ev in doc.Events)
            {
                if (ev?.Args is null || !ev.Args.TryGetValue("ID", out var idRaw))
                    continue;
                if (!int.TryParse(idRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                    continue;
                if (ev.Args.TryGetValue("Name", out var name) && !string.IsNullOrWhiteSpace(name))
                    dlgNameById.TryAdd(id, name.Trim());
                if (!dlgPortraitById.ContainsKey(id))
                {
                    string? portrait = null;
                    if (ev.Args.TryGetValue("Model", out var modelRaw) && !string.IsNullOrWhiteSpace(modelRaw))
                        portrait = modelRaw.Trim();
                    else if (ev.Args.TryGetValue("Shape", out var shapeRaw)
                             && int.TryParse(shapeRaw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var shape)
                             && shape > 0)
                    {
                        portrait = $"npc:{shape}";
                    }
                    if (!string.IsNullOrEmpty(portrait))
                        dlgPortraitById[id] = portrait;
                }
            }
        }

        // Party snapshots are indexed by SlotIndex, and the first member in a slot wins.
        var party = new Dictionary<int, MoviePartyMemberSnapshot>();
        if (partySnapshots is not null)
        {
            foreach (var member in partySnapshots)
            {
                if (member is not null)
                    party.TryAdd(member.SlotIndex, member);
            }
        }

        var chars = DORSAREN.Autoload.ClientStore.Instance?.Characters;
        var leaderName = ResolveLeaderHeroName();

        foreach (var (dlgIndex, fallbackName, fallbackText) in OfficialOpening2025DlgNpcLines)
        {
            // Line index 1 is the player. argIndex shifts to zero-based, so index 3 reads party
            // slot 2 and Characters[2].
            var isPlayer = dlgIndex == 1;
            var argIndex = dlgIndex - 1;
            party.TryGetValue(argIndex, out var partyMember);
            var character = chars is not null && argIndex >= 0 && argIndex < chars.Count
                ? chars[argIndex]
                : null;

            string speaker;
            if (isPlayer)
            {
                // The player always speaks as the leader. NPC names fall back from party display
                // name to event name to the table's fallback name.
                speaker = leaderName;
            }
            else if (!string.IsNullOrWhiteSpace(partyMember?.DisplayName))
            {
                speaker = partyMember!.DisplayName.Trim();
            }
            else if (dlgNameById.TryGetValue(dlgIndex, out var dlgName))
            {
                speaker = dlgName;
            }
            else
            {
                speaker = fallbackName;
            }

            // Player model key order: party ActorViewKey, then ModelKey, then the leader
            // character's EntityKey, Model or "char:{Id}". NPC order: ActorViewKey, then
            // "npc:{ShapeId}", then the event portrait, then the stored character's EntityKey or
            // Model.
            string? actorKey = null;
            if (isPlayer)
            {
                actorKey = partyMember?.ActorViewKey;
                if (string.IsNullOrWhiteSpace(actorKey) && !string.IsNullOrWhiteSpace(partyMember?.ModelKey))
                    actorKey = partyMember!.ModelKey;
                if (string.IsNullOrWhiteSpace(actorKey) && chars is { Count: > 0 })
                {
                    var leaderCharId = PartyManager.Instance?.Leader?.CharacterId ?? -1;
                    var leaderChar = leaderCharId > 0
                        ? chars.FirstOrDefault(c => c.Id == leaderCharId)
                        : null;
                    leaderChar ??= chars[0];
                    actorKey = leaderChar.ModelView?.EntityKey ?? (string.IsNullOrWhiteSpace(leaderChar.Model) ? $"char:{leaderChar.Id}" : leaderChar.Model);
                }
            }
            else if (!string.IsNullOrWhiteSpace(partyMember?.ActorViewKey))
            {
                actorKey = partyMember!.ActorViewKey;
            }
            else if (partyMember?.ShapeId > 0)
            {
                actorKey = $"npc:{partyMember.ShapeId}";
            }
            else if (dlgPortraitById.TryGetValue(dlgIndex, out var dlgPortrait))
            {
                actorKey = dlgPortrait;
            }
            else if (character is not null)
            {
                actorKey = character.ModelView?.EntityKey ?? character.Model;
            }

            // The portrait is a JSON object with "model" and "name", or null when no model key was
            // found. The spoken text always comes from the fallback table.
            var portraitJson = string.IsNullOrWhiteSpace(actorKey)
                ? null
                : JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["model"] = actorKey,
                    ["name"] = speaker,
                });
            lines.Add((speaker, isPlayer, portraitJson, fallbackText));
        }

        return lines;
    }
}
