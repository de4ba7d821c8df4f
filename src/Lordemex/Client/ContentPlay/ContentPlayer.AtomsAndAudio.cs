/*
 * Holds the run-staleness checks, the dispatch of extended narrative items and the audio items for
 * the content player. Extended capabilities and screen effects go either to the shared atmosphere
 * canvas or, after NormalizeAtomParams turns loosely shaped parameters into canonical keys, to the
 * dark-cinema overlay or the cinematic-atom host. Most of these playbacks get an abort predicate
 * that checks the run id against _abortedRunIds. Audio waits instead poll IsRunKeyStaleOrAborted,
 * which also looks at _aborting and at newer epochs recorded in _latestRunEpochByRunId. Results
 * are the strings "completed", "started" or "failed", and null from the extended dispatchers means
 * the item was not handled here. _Ready publishes the singleton and installs the MovieScriptPlayer
 * hooks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay;

public partial class ContentPlayer : Node
{
    /// <summary>
    /// Assigned in _Ready, so it stays null until a ContentPlayer has been readied, and a later
    /// readied instance replaces it.
    /// </summary>
    public static ContentPlayer? Instance { get; private set; }

    /// <summary>
    /// Builds the key used in _abortedRunIds: run "r1" with epoch "e2" gives "r1#e2", and a blank
    /// epoch gives plain "r1". IsRunKeyStaleOrAborted splits this same form at the first '#'.
    /// </summary>
    private static string RunInstanceKey(string runId, string? runEpoch)
    {
        return string.IsNullOrWhiteSpace(runEpoch) ? runId : $"{runId}#{runEpoch}";
    }

    /// <summary>
    /// Same id#epoch shape as RunInstanceKey, applied to batch ids, so receipts from different
    /// epochs of one batch do not collide.
    /// </summary>
    private static string BatchReceiptKey(string batchId, string? runEpoch)
    {
        return string.IsNullOrWhiteSpace(runEpoch) ? batchId : $"{batchId}#{runEpoch}";
    }

    /// <summary>若同一 runId 已有更新的 runEpoch，则本典型批次应视为陈旧。</summary>
    internal bool IsRunEpochSuperseded(string runId, string? runEpoch)
    {
        // Without both an id and an epoch there is nothing to compare, so the batch is never
        // treated as superseded.
        if (string.IsNullOrWhiteSpace(runId) || string.IsNullOrWhiteSpace(runEpoch))
        {
            return false;
        }

        // Any ordinal mismatch with the recorded epoch counts, not just an older value. With
        // latest "3", both "2" and "4" report true, and a run with no recorded epoch reports
        // false.
        return _latestRunEpochByRunId.TryGetValue(runId, out string? latest)
               && !string.IsNullOrWhiteSpace(latest)
               && !string.Equals(latest, runEpoch, StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks run in a fixed order. First, a global abort or a changed play-session generation
    /// makes every run stale, whatever its id. Next, a blank id is never stale. After that come the
    /// explicit abort entries, and finally epoch supersession.
    /// </summary>
    internal bool IsRunStaleOrAborted(string runId, string? runEpoch, int expectedSessionGen)
    {
        // expectedSessionGen is the generation the caller captured when it started. Any later
        // session bump therefore invalidates the caller's work.
        if (_aborting || _playSessionGen != expectedSessionGen)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(runId))
        {
            return false;
        }

        string key = RunInstanceKey(runId, runEpoch);
        if (_abortedRunIds.Contains(key))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(runEpoch) && _abortedRunIds.Contains(runId))
        {
            return true;
        }

        return IsRunEpochSuperseded(runId, runEpoch);
    }

    /// <summary>
    /// Variant for callers that only hold a composite key. Unlike IsRunStaleOrAborted, it does not
    /// compare the session generation.
    /// </summary>
    internal bool IsRunKeyStaleOrAborted(string runKey)
    {
        if (_aborting)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(runKey))
        {
            return false;
        }

        if (_abortedRunIds.Contains(runKey))
        {
            return true;
        }

        // A key with no '#' or one starting with '#' has no usable epoch, so only the abort-set
        // lookup above applies.
        int sep = runKey.IndexOf('#');
        if (sep <= 0)
        {
            return false;
        }

        // For "r1#e2#x" the id is "r1" and the epoch is everything after the first '#', here
        // "e2#x".
        string runId = runKey[..sep];
        string runEpoch = runKey[(sep + 1)..];
        return IsRunEpochSuperseded(runId, runEpoch);
    }

    /// <summary>当前激活的对白栏。</summary>
    internal ContentDialogueBar? ActiveDialogueBar => _bar;

    /// <summary>是否仍有内容演播栏显示（战斗防卡死判定用）。</summary>
    public bool IsNarrativePlaying =>
        UIManager.Instance?.IsInBattleForUi() != true &&
        (_playing || _queue.Count > 0 || _bar?.IsOpen == true || HasOpenNarrativePanel ||
         HasOpenExtendedPlayback ||
         _activeWarScriptPlayer?.IsPlaying == true ||
         SceneManager.Instance?.MoviePlayer?.IsPlaying == true ||
         SceneManager.Instance?.MoviePlayer?.HasSuspendedBattleState == true);

    /// <summary>
    /// 扩展叙事 capability：氛围与电影化原子回放；未识别时返回 null。
    /// </summary>
    private Task<string?> TryPlayExtendedCapabilityAsync(PresentItemDto item, string runId)
    {
        // A null capability becomes empty, matches no branch and ends in the null "not handled"
        // result.
        string cap = item.Capability ?? string.Empty;
        if (cap is "atmosphere" or "atmosphere_canvas")
        {
            // Atmosphere changes are applied synchronously, so the item reports completed at once
            // with no wait.
            ApplyAtmosphereFromParams(item.Params);
            return Task.FromResult<string?>("completed");
        }
        if (cap is "cold_open_freeze"
            or "subtext_backspace"
            or "parallel_crosscut"
            or "motion_comic_panel"
            or "rashomon_ghost_replay")
        {
            // Returns the atom's task unawaited. The caller awaits it and receives the atom's own
            // outcome string.
            return PlayCinematicAtomAsync(cap, item.Params, runId);
        }

        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Dispatches on the "effect" parameter. Any value with no branch, including "tone" without an
    /// "ext:" colour, returns null so the caller can handle the item another way.
    /// </summary>
    private async Task<string?> TryPlayExtendedScreenAsync(PresentItemDto item, string runId)
    {
        // This is the item's own dictionary, not a copy. The atom branches still pass through
        // NormalizeAtomParams, which builds a new map before adding aliases.
        Dictionary<string, string> aliasParams = item.Params;
        aliasParams.TryGetValue("effect", out string? effect);
        effect ??= string.Empty;

        if (effect is "atmosphere" or "atmosphere_canvas")
        {
            ApplyAtmosphereFromParams(aliasParams);
            return "completed";
        }
        if (effect == "cinema_spotlight")
        {
            ContentDarkCinemaOverlay cine = EnsureDarkCinema();
            // The abort predicate only matches the exact runId string in _abortedRunIds, and the
            // overlay polls it while it plays.
            return await cine.ApplyCinemaSpotlightAsync(
                aliasParams,
                () => _abortedRunIds.Contains(runId)).ConfigureAwait(true);
        }
        if (effect == "scroll_cg_pan")
        {
            ContentDarkCinemaOverlay cine = EnsureDarkCinema();
            // scroll_cg_pan uses the motion_comic_panel normalization, so keys such as wdf_key,
            // caption or a panels array resolve to image_key and caption1.
            Dictionary<string, string> normalized = NormalizeAtomParams("motion_comic_panel", aliasParams);
            return await cine.PlayScrollCgPanAsync(
                normalized,
                () => _abortedRunIds.Contains(runId)).ConfigureAwait(true);
        }
        if (effect == "portrait_silhouette_reveal")
        {
            // Attaches the dialogue bar on first use, so the portrait override has a bar even
            // before any dialogue line has opened it.
            _bar ??= ContentDialogueBar.Attach(this);
            aliasParams.TryGetValue("portrait_mood", out string? pm);
            aliasParams.TryGetValue("portrait_side", out string? ps);
            aliasParams.TryGetValue("eye_glow_color", out string? eg);
            aliasParams.TryGetValue("eye_offset_uv", out string? eoff);
            _bar.ApplyPortraitMoodOverride(pm, ps, eg, eoff);
            // A positive duration_ms holds the item. For example, 12000 ms becomes 12 s and is
            // clamped to 5.0, and 20 ms is raised to 0.05. A missing, unparsable or non-positive
            // value returns immediately.
            if (aliasParams.TryGetValue("duration_ms", out string? ms) && int.TryParse(ms, out int dms) && dms > 0)
            {
                SceneTree? tree = GetTree();
                if (tree is not null)
                {
                    // processAlways keeps the timer running while the tree is paused, and
                    // ignoreTimeScale false lets Engine time scale stretch it. This wait does not
                    // check for aborts.
                    await ToSignal(tree.CreateTimer(Math.Clamp(dms / 1000.0, 0.05, 5.0),
                            processAlways: true, processInPhysics: false, ignoreTimeScale: false),
                        SceneTreeTimer.SignalName.Timeout);
                }
            }
            return "completed";
        }
        if (effect == "rashomon_echo")
        {
            return await EnsureDarkCinema().PlayRashomonEchoAsync(
                NormalizeAtomParams("rashomon_ghost_replay", aliasParams),
                () => _abortedRunIds.Contains(runId)).ConfigureAwait(true);
        }
        if (effect == "yingshentu_epilogue_card")
        {
            return await EnsureDarkCinema().PlayYingshentuEpilogueAsync(aliasParams,
                () => _abortedRunIds.Contains(runId)).ConfigureAwait(true);
        }
        if (effect is "cold_open_freeze"
            or "subtext_backspace"
            or "parallel_crosscut"
            or "motion_comic_panel"
            or "rashomon_ghost_replay")
        {
            return await PlayCinematicAtomAsync(effect, aliasParams, runId).ConfigureAwait(true);
        }
        // A "tone" item whose colour starts with "ext:" (any case) acts as an alias:
        // "ext:atmosphere:clear" clears the canvas, and "ext:atom:cold_open_freeze" plays that
        // atom.
        if (effect == "tone" &&
            aliasParams.TryGetValue("color", out string? colorMagicRaw) &&
            !string.IsNullOrEmpty(colorMagicRaw) &&
            colorMagicRaw.StartsWith("ext:", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the four-character "ext:" prefix. The following prefix tests are
            // case-insensitive too.
            string magic = colorMagicRaw[4..];
            if (magic.StartsWith("atmosphere:", StringComparison.OrdinalIgnoreCase))
            {
                string preset = magic["atmosphere:".Length..];
                ContentAtmosphereCanvas atmosAlias = ContentAtmosphereCanvas.Ensure(this);
                // "clear", "none", "off" or an empty preset after the prefix all clear the canvas
                // instead of applying a preset.
                if (IsClearKeyword(preset))
                {
                    atmosAlias.ClearPreset();
                }
                else
                {
                    ApplyAtmospherePresetWithParams(atmosAlias, preset, aliasParams);
                }
                return "completed";
            }
            if (magic.StartsWith("atom:", StringComparison.OrdinalIgnoreCase))
            {
                string atom = magic["atom:".Length..];
                // The atom name is passed through unchecked. A name the atom switch does not know
                // resolves to "completed" without playing anything.
                return await PlayCinematicAtomAsync(atom, aliasParams, runId).ConfigureAwait(true);
            }
        }

        return null;
    }
    /// <summary>
    /// Tears down every extended presentation at once: pending atoms are cancelled, the overlay is
    /// cleared, and the atmosphere preset is removed. IsInstanceValid guards against nodes that
    /// have already been freed.
    /// </summary>
    private void DismissExtendedNarrativePanels()
    {
        if (_cinematicAtoms is not null && GodotObject.IsInstanceValid(_cinematicAtoms))
        {
            _cinematicAtoms.CancelAll();
        }
        if (_darkCinema is not null && GodotObject.IsInstanceValid(_darkCinema))
        {
            _darkCinema.ClearAllImmediate();
        }
        // The static overlay instance can differ from the one this player created. The
        // ReferenceEquals check keeps the same overlay from being cleared twice.
        ContentDarkCinemaOverlay? darkStatic = ContentDarkCinemaOverlay.Instance;
        if (darkStatic is not null
            && GodotObject.IsInstanceValid(darkStatic)
            && !ReferenceEquals(darkStatic, _darkCinema))
        {
            darkStatic.ClearAllImmediate();
        }

        ContentAtmosphereCanvas? atmos = ContentAtmosphereCanvas.Instance;
        if (atmos is not null && GodotObject.IsInstanceValid(atmos))
        {
            atmos.ClearPreset();
        }
    }

    /// <summary>
    /// Pulls the optional underscore-prefixed sound-bank fields out of the raw parameters. Each
    /// subsound index becomes -1 when it is missing or not an integer, and bank hashes may stay
    /// null.
    /// </summary>
    private static void ApplyAtmospherePresetWithParams(
        ContentAtmosphereCanvas atmos,
        string preset,
        IReadOnlyDictionary<string, string> rawParams)
    {
        rawParams.TryGetValue("_ambient_bank_sha", out string? bankSha);
        int ambSub = rawParams.TryGetValue("_ambient_subsound", out string? ambSubRaw) &&
                     int.TryParse(ambSubRaw, out int parsedAmb)
            ? parsedAmb
            : -1;
        rawParams.TryGetValue("_ambient_loop_bank_sha", out string? loopBankSha);
        int loopSub = rawParams.TryGetValue("_ambient_loop_subsound", out string? loopSubRaw) &&
                      int.TryParse(loopSubRaw, out int parsedLoop)
            ? parsedLoop
            : -1;
        rawParams.TryGetValue("_ambient_pulse_bank_sha", out string? pulseBankSha);
        int pulseSub = rawParams.TryGetValue("_ambient_pulse_subsound", out string? pulseSubRaw) &&
                       int.TryParse(pulseSubRaw, out int parsedPulse)
            ? parsedPulse
            : -1;
        rawParams.TryGetValue("_aura_token", out string? auraToken);
        atmos.ApplyPreset(
            preset,
            bankSha,
            ambSub,
            loopBankSha,
            loopSub,
            pulseBankSha,
            pulseSub,
            auraToken);
    }

    private void ApplyAtmosphereFromParams(IReadOnlyDictionary<string, string> rawParams)
    {
        // Takes the first non-blank of the four keys, trimmed, so a preset in "preset" overrides
        // one in "color". If none is present the result is null, and null counts as clear.
        string? preset = GetFirstNonEmpty(rawParams, "preset", "preset_id", "color", "text_key");
        string? ambientSfx = null;
        ContentAtmosphereCanvas atmos = ContentAtmosphereCanvas.Ensure(this);
        if (IsClearKeyword(preset))
        {
            atmos.ClearPreset();
        }
        else
        {
            // The null-forgiving operator holds because IsClearKeyword returns true for null or
            // blank, so this branch only sees a real preset.
            ApplyAtmospherePresetWithParams(atmos, preset!, rawParams);
        }

        // An extra ambient bank subsound takes precedence over ambient_sfx, so at most one extra
        // sound starts. It needs a non-blank hash and an integer index.
        if (rawParams.TryGetValue("_extra_ambient_bank_sha", out string? exAmbSha) &&
            !string.IsNullOrWhiteSpace(exAmbSha) &&
            rawParams.TryGetValue("_extra_ambient_subsound", out string? exAmbSub) &&
            int.TryParse(exAmbSub, out int exAmbIx))
        {
            SfxManager.Instance?.PlayOfficialBankSubsound(exAmbSha, exAmbIx, 1f, 1f);
        }
        else if (rawParams.TryGetValue("ambient_sfx", out ambientSfx) &&
                 !string.IsNullOrWhiteSpace(ambientSfx))
        {
            SfxManager.Instance?.PlayOfficialEvent(ambientSfx);
        }
    }

    /// <summary>
    /// Normalizes the parameters, gets the atom host, and applies an aura preset before the atom
    /// plays, so the atmosphere is already in place when the atom's first frame shows.
    /// </summary>
    private async Task<string?> PlayCinematicAtomAsync(string atomName, IReadOnlyDictionary<string, string> rawParams, string runId)
    {
        Dictionary<string, string> normalized = NormalizeAtomParams(atomName, rawParams);
        ContentCinematicAtoms cine = EnsureCinematicAtoms();
        Func<bool> aborted = () => _abortedRunIds.Contains(runId);
        if (normalized.TryGetValue("preset_id", out string? auraPreset) && !string.IsNullOrWhiteSpace(auraPreset))
        {
            // preset_id may come from the "preset" alias added during normalization. The raw
            // dictionary is passed so the underscore-prefixed bank fields still reach the canvas.
            ApplyAtmospherePresetWithParams(ContentAtmosphereCanvas.Ensure(this), auraPreset, rawParams);
        }

        // Each known atom awaits its own playback and returns its outcome. An unrecognized name
        // returns "completed" right away.
        string? outcome = atomName switch
        {
            "cold_open_freeze" => await cine.PlayColdOpenFreezeAsync(normalized, aborted).ConfigureAwait(true),
            "subtext_backspace" => await cine.PlaySubtextBackspaceAsync(normalized, aborted).ConfigureAwait(true),
            "parallel_crosscut" => await cine.PlayParallelCrosscutAsync(normalized, aborted).ConfigureAwait(true),
            "motion_comic_panel" => await cine.PlayMotionComicPanelAsync(normalized, aborted).ConfigureAwait(true),
            "rashomon_ghost_replay" => await cine.PlayRashomonGhostReplayAsync(normalized, aborted).ConfigureAwait(true),
            _ => "completed"
        };

        return outcome;
    }

    /// <summary>
    /// Builds a new case-insensitive map from the loose parameters. Keys from the "extra" JSON are
    /// merged next, then aliases fill canonical keys, then structured JSON fields are unpacked.
    /// Every fill step only writes a key that is still missing, so explicit keys win, and among
    /// aliases for one target the first listed wins (caption_zh, then caption_key, then caption).
    /// </summary>
    private static Dictionary<string, string> NormalizeAtomParams(string atomName, IReadOnlyDictionary<string, string> src)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> kv in src)
        {
            // Null values are dropped, so a key holding null counts as missing and can still be
            // filled by an alias.
            if (kv.Value is null)
            {
                continue;
            }
            map[kv.Key] = kv.Value;
        }

        if (map.TryGetValue("extra", out string? extraJson) && !string.IsNullOrWhiteSpace(extraJson))
        {
            TryMergeJsonObject(extraJson, map);
        }

        CopyAlias(map, "title_zh", "title");
        CopyAlias(map, "sub_tag", "subtitle");
        CopyAlias(map, "text_key", "verdict");
        // "text" is given a different meaning per atom: it becomes the verdict for
        // cold_open_freeze and the title for rashomon_ghost_replay, and for other atoms it is not
        // aliased.
        if (atomName == "cold_open_freeze")
        {
            CopyAlias(map, "text", "verdict");
        }
        else if (atomName == "rashomon_ghost_replay")
        {
            CopyAlias(map, "text", "title");
        }

        // freeze_ms is listed before slash_ms, so when both are present without duration_ms, the
        // freeze value becomes the duration.
        CopyAlias(map, "freeze_ms", "duration_ms");
        CopyAlias(map, "slash_ms", "duration_ms");
        CopyAlias(map, "speaker_name", "speaker");
        CopyAlias(map, "draft_text", "truth_word");
        CopyAlias(map, "draft_text_key", "truth_word");
        CopyAlias(map, "final_text", "lie_word");
        CopyAlias(map, "final_text_key", "lie_word");
        CopyAlias(map, "wdf_key", "image_key");
        CopyAlias(map, "wdf_asset_id", "image_key");
        CopyAlias(map, "caption_zh", "caption1");
        CopyAlias(map, "caption_key", "caption1");
        CopyAlias(map, "caption", "caption1");
        CopyAlias(map, "preset", "preset_id");
        CopyAlias(map, "left_speaker", "title_a");
        CopyAlias(map, "left_line", "text_a");
        CopyAlias(map, "right_speaker", "title_b");
        CopyAlias(map, "right_line", "text_b");

        // Runs after the left_/right_ aliases, so explicit speaker and line keys take precedence
        // over values unpacked from the cut_a and cut_b JSON.
        UnpackCrosscutSide(map, "cut_a", "title_a", "text_a", "scene_a", "focus_a");
        UnpackCrosscutSide(map, "cut_b", "title_b", "text_b", "scene_b", "focus_b");
        // Scene values from either source are reduced to digits here, so a string such as "map12"
        // ends as "12".
        NormalizeSceneIdValue(map, "scene_a");
        NormalizeSceneIdValue(map, "scene_b");
        UnpackComicPanels(map);
        // Explicit lie_line and truth_line are copied before the step arrays are unpacked, so they
        // take precedence over the first step.
        CopyAlias(map, "lie_line", "lie_text");
        CopyAlias(map, "truth_line", "truth_text");
        UnpackStepLine(map, "ghost_steps", "lie_text", "ghost_actor");
        UnpackStepLine(map, "truth_steps", "truth_text", "truth_actor");
        // Fallback title for the ghost replay when no title came from title, title_zh or text. The
        // speaker (or speaker_name via alias) is used with a fixed suffix appended after " · ".
        if (atomName == "rashomon_ghost_replay" &&
            !map.ContainsKey("title") &&
            map.TryGetValue("speaker", out string? spk) &&
            !string.IsNullOrWhiteSpace(spk))
        {
            map["title"] = spk + " · 证词虚实对质";
        }

        return map;
    }

    /// <summary>
    /// Fills one side of a crosscut from srcKey. A JSON object supplies title, line, scene and
    /// focus, each only when absent. Any other text, including invalid JSON, becomes the side's
    /// line as a whole.
    /// </summary>
    private static void UnpackCrosscutSide(
        Dictionary<string, string> map,
        string srcKey,
        string titleKey,
        string textKey,
        string sceneKey,
        string focusKey)
    {
        if (!map.TryGetValue(srcKey, out string? raw) || string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        string trimmed = raw.Trim();
        try
        {
            if (trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                using JsonDocument doc = JsonDocument.Parse(trimmed);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    JsonElement root = doc.RootElement;
                    // Each ReadFirstJsonString call tries its property names in order and takes
                    // the first non-blank string. Numbers and other non-string values are ignored.
                    string? title = ReadFirstJsonString(root, "title", "title_zh", "speaker", "speaker_name", "role_id");
                    string? line = ReadFirstJsonString(root, "text", "line", "sub_tag", "subtitle", "caption", "body");
                    string? sceneJson = ReadSceneIdFromJson(root);
                    string? focus = ReadFirstJsonString(root, "focus", "focus_zh", "location", "landmark");
                    if (!map.ContainsKey(titleKey) && IsMeaningfulValue(title))
                    {
                        map[titleKey] = title!;
                    }
                    if (!map.ContainsKey(textKey) && IsMeaningfulValue(line))
                    {
                        map[textKey] = line!;
                    }
                    if (!map.ContainsKey(sceneKey) && !string.IsNullOrEmpty(sceneJson))
                    {
                        map[sceneKey] = sceneJson!;
                    }
                    if (!map.ContainsKey(focusKey) && IsMeaningfulValue(focus))
                    {
                        map[focusKey] = focus!;
                    }
                    // Returns so that a parsed object is not also stored as a raw line below.
                    return;
                }
            }
        }
        catch (JsonException)
        {
            // 非 JSON 时将整段字符串视为台词
        }

        if (!map.ContainsKey(textKey) && IsMeaningfulValue(trimmed))
        {
            map[textKey] = trimmed;
        }
    }

    /// <summary>
    /// Tries scene, map, map_id and scene_id in order. A positive integer is used as is, and a
    /// string is reduced to its first run of digits. A key that yields nothing falls through to the
    /// next one.
    /// </summary>
    private static string? ReadSceneIdFromJson(JsonElement obj)
    {
        foreach (string key in new[] { "scene", "map", "map_id", "scene_id" })
        {
            if (!obj.TryGetProperty(key, out JsonElement p))
            {
                continue;
            }
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int n) && n > 0)
            {
                return n.ToString(CultureInfo.InvariantCulture);
            }
            if (p.ValueKind == JsonValueKind.String)
            {
                string? digits = ExtractSceneDigits(p.GetString());
                if (!string.IsNullOrEmpty(digits))
                {
                    return digits;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Replaces a scene value with its digits. A value with no digits at all is left unchanged.
    /// </summary>
    private static void NormalizeSceneIdValue(Dictionary<string, string> map, string key)
    {
        if (!map.TryGetValue(key, out string? raw) || string.IsNullOrWhiteSpace(raw))
        {
            return;
        }
        string? digits = ExtractSceneDigits(raw);
        if (!string.IsNullOrEmpty(digits))
        {
            map[key] = digits!;
        }
    }

    /// <summary>从「村3」「村03」「3」等写法中取出场景编号。</summary>
    private static string? ExtractSceneDigits(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        int start = -1;
        for (int i = 0; i < raw.Length; i++)
        {
            if (char.IsDigit(raw[i]))
            {
                if (start < 0)
                {
                    start = i;
                }
                continue;
            }
            if (start >= 0)
            {
                return raw[start..i];
            }
        }
        return start >= 0 ? raw[start..] : null;
    }

    /// <summary>
    /// Maps at most the first two elements of the panels JSON array. The first fills image_key,
    /// caption1 and onomatopoeia, and the second fills image_key2 and caption2. Non-array or
    /// invalid JSON is ignored.
    /// </summary>
    private static void UnpackComicPanels(Dictionary<string, string> map)
    {
        if (!map.TryGetValue("panels", out string? raw) || string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            int idx = 0;
            foreach (JsonElement panel in doc.RootElement.EnumerateArray())
            {
                // Only two panel slots exist. idx grows for every element, including numbers, so
                // in [5, {...}] the object fills the second slot.
                if (idx >= 2)
                {
                    break;
                }

                string keyColumn = idx == 0 ? "image_key" : "image_key2";
                string capColumn = idx == 0 ? "caption1" : "caption2";
                if (panel.ValueKind == JsonValueKind.Object)
                {
                    string? image = ReadFirstJsonString(panel, "wdf_key", "wdf_asset_id", "image_key", "key");
                    string? caption = ReadFirstJsonString(panel, "caption_zh", "caption", "text", "caption_key");
                    string? onomatopoeia = idx == 0
                        ? ReadFirstJsonString(panel, "onomatopoeia", "subtitle", "sub_tag")
                        : null;
                    if (!map.ContainsKey(keyColumn) && IsMeaningfulValue(image))
                    {
                        map[keyColumn] = image!;
                    }
                    if (!map.ContainsKey(capColumn) && IsMeaningfulValue(caption))
                    {
                        map[capColumn] = caption!;
                    }
                    if (idx == 0 && !map.ContainsKey("onomatopoeia") && IsMeaningfulValue(onomatopoeia))
                    {
                        map["onomatopoeia"] = onomatopoeia!;
                    }
                }
                else if (panel.ValueKind == JsonValueKind.String)
                {
                    // A bare string element fills the caption column only, never the image key.
                    string? image = panel.GetString();
                    if (!map.ContainsKey(capColumn) && IsMeaningfulValue(image))
                    {
                        map[capColumn] = image!;
                    }
                }

                idx++;
            }
        }
        catch (JsonException)
        {
            // 保持当前字符串参数可用
        }
    }

    /// <summary>
    /// Takes the first usable step from a JSON array, either a plain string or an object with actor
    /// and text. Otherwise the raw text becomes targetKey.
    /// </summary>
    private static void UnpackStepLine(Dictionary<string, string> map, string srcKey, string targetKey, string actorKey)
    {
        if (!map.TryGetValue(srcKey, out string? raw) || string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        string trimmed = raw.Trim();
        try
        {
            if (trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                using JsonDocument doc = JsonDocument.Parse(trimmed);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement first in doc.RootElement.EnumerateArray())
                    {
                        if (first.ValueKind == JsonValueKind.String)
                        {
                            string? step = first.GetString();
                            // A string step is skipped once the target is already set. The loop
                            // continues, so later objects can still supply the actor.
                            if (!IsMeaningfulValue(step) || map.ContainsKey(targetKey))
                            {
                                continue;
                            }
                            map[targetKey] = step!;
                            return;
                        }
                        if (first.ValueKind == JsonValueKind.Object)
                        {
                            string? actor = ReadFirstJsonString(first, "actor", "speaker", "speaker_name", "role_id");
                            string? text = ReadFirstJsonString(first, "step", "text", "line", "caption", "text_zh", "desc");
                            if (!map.ContainsKey(actorKey) && IsMeaningfulValue(actor))
                            {
                                map[actorKey] = actor!;
                            }
                            if (!map.ContainsKey(targetKey) && IsMeaningfulValue(text))
                            {
                                // An object with both fields is formatted with the actor as a
                                // prefix: actor "A" and text "B" give A：「B」. Without an actor,
                                // only the text is stored.
                                map[targetKey] = IsMeaningfulValue(actor) ? $"{actor}：「{text}」" : text!;
                            }

                            // Stops once both keys are set. Until then, later objects may fill
                            // whichever key is still missing.
                            if (map.ContainsKey(actorKey) && map.ContainsKey(targetKey))
                            {
                                return;
                            }
                        }
                    }
                    // A valid array never falls back to storing its raw text, even if no element
                    // supplied anything.
                    return;
                }
            }
        }
        catch (JsonException)
        {
            // 非 JSON 保持原始字符串
        }

        // Text that starts with "[" but failed to parse is not used as a line, so a broken array
        // never shows up as dialogue.
        if (!map.ContainsKey(targetKey) && IsMeaningfulValue(trimmed) && trimmed.StartsWith("[", StringComparison.Ordinal) is false)
        {
            map[targetKey] = trimmed;
        }
    }

    /// <summary>
    /// Unlike the case-insensitive map, JSON property lookup here is case-sensitive. Only
    /// string-valued, non-blank properties count.
    /// </summary>
    private static string? ReadFirstJsonString(JsonElement obj, params string[] names)
    {
        foreach (string name in names)
        {
            if (obj.TryGetProperty(name, out JsonElement value) &&
                value.ValueKind == JsonValueKind.String)
            {
                string? text = value.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Treats blank text and values that are only an ellipsis (three dots or the two-character
    /// form), after trimming, as empty placeholders.
    /// </summary>
    private static bool IsMeaningfulValue(string? s) =>
        !string.IsNullOrWhiteSpace(s) && s.Trim() is not "..." and not "……";

    /// <summary>
    /// Adds only keys missing from target, so direct parameters override "extra". Strings keep
    /// their value, and other kinds are stored as their JSON text. A nested panels array therefore
    /// arrives as a string for UnpackComicPanels to parse. If parsing fails, nothing is added.
    /// </summary>
    private static void TryMergeJsonObject(string json, Dictionary<string, string> target)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (!target.ContainsKey(property.Name))
                {
                    target[property.Name] = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString() ?? string.Empty
                        : property.Value.ToString();
                }
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Copies fromKey to toKey only when toKey is absent and the source is non-blank. The source
    /// key is left in place.
    /// </summary>
    private static void CopyAlias(Dictionary<string, string> map, string fromKey, string toKey)
    {
        if (!map.ContainsKey(toKey) && map.TryGetValue(fromKey, out string? value) && !string.IsNullOrWhiteSpace(value))
        {
            map[toKey] = value;
        }
    }

    /// <summary>
    /// The returned value is trimmed. Blank entries are skipped in favour of later keys.
    /// </summary>
    private static string? GetFirstNonEmpty(IReadOnlyDictionary<string, string> map, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (map.TryGetValue(key, out string? v) && !string.IsNullOrWhiteSpace(v))
            {
                return v.Trim();
            }
        }
        return null;
    }

    /// <summary>
    /// Null or blank counts as clear, so a missing preset removes the current atmosphere instead of
    /// failing.
    /// </summary>
    private static bool IsClearKeyword(string? preset) =>
        string.IsNullOrWhiteSpace(preset) ||
        preset.Equals("clear", StringComparison.OrdinalIgnoreCase) ||
        preset.Equals("none", StringComparison.OrdinalIgnoreCase) ||
        preset.Equals("off", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the audio parameters with defaults. Volume and pitch default to 100 and are not
    /// clamped, while fade (default 250), hold, lead and duck are clamped: fade_ms 9000 becomes
    /// 5000, and an unparsable value falls back to its default. The return value is "started" for
    /// playback that keeps running, "completed" for state changes and finished waits, and "failed"
    /// otherwise.
    /// </summary>
    private async Task<string> PlayAudioAsync(PresentItemDto item, string runId)
    {
        // The mode defaults to "se" and is matched case-sensitively against the cases below.
        item.Params.TryGetValue("mode", out string? audioMode);
        audioMode ??= "se";
        item.Params.TryGetValue("name", out string? aname);
        aname ??= "";
        bool hasVol = item.Params.TryGetValue("volume", out string? vvol);
        bool hasPitch = item.Params.TryGetValue("pitch", out string? vpitch);
        int volume = hasVol && int.TryParse(vvol, out int v0) ? v0 : 100;
        int pitch = hasPitch && int.TryParse(vpitch, out int p0) ? p0 : 100;
        int audioFadeMs = item.Params.TryGetValue("fade_ms", out string? af) && int.TryParse(af, out int aff)
            ? Math.Clamp(aff, 0, 5000)
            : 250;
        int holdMs = item.Params.TryGetValue("hold_ms", out string? hm) && int.TryParse(hm, out int hmv)
            ? Math.Clamp(hmv, 0, 8000)
            : 0;
        int leadMs = item.Params.TryGetValue("lead_ms", out string? lm) && int.TryParse(lm, out int lmv)
            ? Math.Clamp(lmv, 0, 4000)
            : 0;
        int duckPct = item.Params.TryGetValue("duck_pct", out string? dp) && int.TryParse(dp, out int dpv)
            ? Math.Clamp(dpv, 0, 100)
            : 0;
        item.Params.TryGetValue("intertitle_hint", out string? intertitleHint);

        MusicManager? music = MusicManager.Instance;

        switch (audioMode)
        {
            case "se":
                if (aname.Length == 0)
                {
                    GameLog.D("[ContentPlayer] audio se 缺 name，跳过");
                    return "failed";
                }

                if (hasVol || hasPitch)
                {
                    // Only the overload taking volume and pitch reports success. The plain Play
                    // below always reports started, even when SfxManager has no instance.
                    return SfxManager.Instance?.Play(aname, volume, pitch) == true ? "started" : "failed";
                }

                SfxManager.Instance?.Play(aname);
                return "started";

            case "bgm":
                if (aname.Length == 0)
                {
                    GameLog.E("[ContentPlayer] audio bgm 缺 name");
                    return "failed";
                }

                // Fails when there is no MusicManager or when PlayCutsceneBgm returns false.
                return music?.PlayCutsceneBgm(aname, volume, pitch) == true ? "started" : "failed";

            case "bgm_save":
            case "bgm_restore":
                if (music is null)
                {
                    return "failed";
                }

                if (audioMode == "bgm_save")
                {
                    music.SaveCutsceneBgm();
                }
                else
                {
                    music.RestoreCutsceneBgm();
                }

                return "completed";

            case "map_autoplay":
                if (music is null)
                {
                    return "failed";
                }

                // Expects an "enabled" key holding "true" or "false" (case is ignored). A
                // missing key or any other text fails.
                if (!item.Params.TryGetValue("enabled", out string? enabledRaw) ||
                    !bool.TryParse(enabledRaw, out bool enabledValue))
                {
                    return "failed";
                }

                music.MapAutoplayEnabled = enabledValue;
                GameLog.I($"[ContentAudio] map BGM autoplay={music.MapAutoplayEnabled}");
                return "completed";

            case "stop_bgm":
                // Resets narrative overrides with a zero fade, so the map music comes back without
                // a crossfade.
                music?.ResetNarrativeAudioOverrides(0);
                music?.RestoreMapBgm();
                return "completed";

            case "dead_air":
                // duck_pct becomes a gain fraction, so 20 gives 0.2 faded over fade_ms. Ambient
                // sound is muted when the value is 5 or less, which includes the default of 0.
                music?.SetNarrativeDuckGain(duckPct / 100f, audioFadeMs);
                ContentAtmosphereCanvas.Instance?.SetAmbientMuted(duckPct <= 5);
                if (!string.IsNullOrWhiteSpace(intertitleHint))
                {
                    ShowTopNoticeBanner(intertitleHint);
                }
                if (holdMs > 0)
                {
                    if (GetTree() is { } deadTree)
                    {
                        // The hold blocks the item so the following items wait in silence. The
                        // wait ends early if the run is aborted or superseded.
                        await WaitAudioMsAbortableAsync(holdMs, runId, deadTree).ConfigureAwait(true);
                    }
                }

                return "completed";

            case "ironic_bgm":
                if (aname.Length == 0)
                {
                    GameLog.E("[ContentPlayer] audio ironic_bgm 缺 name");
                    return "failed";
                }

                ContentAtmosphereCanvas.Instance?.SetAmbientMuted(false);
                if (!string.IsNullOrWhiteSpace(intertitleHint))
                {
                    ShowTopNoticeBanner(intertitleHint);
                }
                // When duck_pct is present, its clamped value is used, and an unparsable value
                // gives 0. When it is absent, the gain is 1, meaning no duck. The volume and pitch
                // defaults for this mode are 72 and 98.
                float ironicDuck = item.Params.ContainsKey("duck_pct") ? duckPct / 100f : 1f;
                music?.PlayIronicCutsceneBgm(
                    aname,
                    hasVol ? volume : 72,
                    hasPitch ? pitch : 98,
                    audioFadeMs,
                    ironicDuck);
                return "started";

            case "j_cut":
                if (aname.Length == 0)
                {
                    GameLog.E("[ContentPlayer] audio j_cut 缺 name");
                    return "failed";
                }

                if (!string.IsNullOrWhiteSpace(intertitleHint))
                {
                    ShowTopNoticeBanner(intertitleHint);
                }
                // Catalogue event names take precedence over plain sound names, and the volume and
                // pitch arguments only apply to plain sounds.
                if (SfxManager.HasCatalogEvent(aname))
                {
                    SfxManager.Instance?.PlayOfficialEvent(aname);
                }
                else if (hasVol || hasPitch)
                {
                    SfxManager.Instance?.Play(aname, volume, pitch);
                }
                else
                {
                    SfxManager.Instance?.Play(aname);
                }

                // The lead wait happens before "started" is returned, so the cue plays for lead_ms
                // before the next item begins.
                if (leadMs > 0)
                {
                    if (GetTree() is { } jCutTree)
                    {
                        await WaitAudioMsAbortableAsync(leadMs, runId, jCutTree).ConfigureAwait(true);
                    }
                }

                return "started";

            case "montage_restore":
                // Unlike stop_bgm, this reset uses fade_ms and restores the saved cutscene music
                // rather than the map music.
                music?.ResetNarrativeAudioOverrides(audioFadeMs);
                music?.RestoreCutsceneBgm();
                return "completed";

            default:
                GameLog.E($"[ContentPlayer] audio 未知 mode={audioMode}");
                return "failed";
        }
    }

    /// <summary>
    /// Counts down frame by frame using the process delta. At 60 fps, 500 ms takes about 30 frames.
    /// runId is passed as a run key, so an "id#epoch" value is also checked for a newer epoch, and
    /// the loop stops once the node is freed.
    /// </summary>
    private async Task WaitAudioMsAbortableAsync(int ms, string runId, SceneTree tree)
    {
        double remain = ms / 1000.0;
        while (remain > 0 && !IsRunKeyStaleOrAborted(runId) && GodotObject.IsInstanceValid(this))
        {
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            remain -= GetProcessDeltaTime();
        }
    }

    public override void _Ready()
    {
        // Instance is published first, then the static MovieScriptPlayer hooks are pointed at this
        // player, and only then does TryRegister run.
        Instance = this;
        MovieScriptPlayer.ExternalWarScriptHandler = HandleExternalWarScript;
        MovieScriptPlayer.ExternalBlockingHookHandler = HandleExternalBlockingHook;
        TryRegister();
    }
}
