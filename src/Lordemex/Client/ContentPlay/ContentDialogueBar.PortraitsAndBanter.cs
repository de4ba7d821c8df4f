/*
 * Lays out the dialogue window for movie or transparent mode, places the speaker portrait above
 * it, and plays companion banter and interject lines. Portrait lookup runs through
 * ResolvePortraitSafe in three stages: the active-side actor descriptor, then the portrait
 * parameter, then a speaker-based list built by CollectSpeakerPortraitCandidates. Every stage
 * loads through TryLoadPortraitFromCandidates. PlayCompanionInterjectAsync writes the shared text
 * state (_speakerText, _bodyText, _total, _shown). It then hands off to the dual stage or shows
 * the flush portrait, and waits on _interjectWait for a click or a short timer.
 * LayoutMovieOrTransparent reads that state and writes _windowBoxRect, which the interject later
 * passes to the dual stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.ContentProcess;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.ContentPlay;

public partial class ContentDialogueBar : Node
{
    /// <summary>
    /// Hides the window chrome and sizes the text to the window width minus Padding on both sides.
    /// Movie mode uses the full game width and no outline; transparent mode uses the message-window
    /// width and a 2 px outline.
    /// </summary>
    private void LayoutMovieOrTransparent(bool movie)
    {
        _back.Visible = false;
        _topShadow.Visible = false;
        _nameplateBg.Visible = false;
        _closeBtn.Visible = false;
        _text.SetOutline(OfficialKitAssets.Rgb(0x1A120B), movie ? 0 : 2);
        var windowW = movie ? _gameSize.X : ContentPresentationConstants.MessageWindowWidth(_gameSize.X);
        var padW = windowW - Padding * 2;
        _text.SetFixedWidth(padW);
        _text.SetText(_bodyText);
        _total = _text.RevealTotal;
        // With an active _advance the reveal stops at _shown. Otherwise -1 is passed, the same
        // value the interject uses once every unit is already shown.
        _text.SetRevealChars(_advance != null ? _shown : -1);
        // The height is rounded up so a fractional last line is not clipped; for example, a
        // content height of 57.2 becomes 58.
        var textH = (int)System.Math.Ceiling(_text.ContentHeight);
        _text.SetHeight(textH);
        _text.Size = OfficialSkinPresets.Vec(padW, textH);

        // In movie mode the box starts at MovieWindowY and is windowW wide with the full game
        // height as its fourth item. Transparent mode asks the constants for a message rect fitted
        // to textH and _position.
        var r = movie
            ? (0, ContentPresentationConstants.MovieWindowY(_gameSize.Y), (int)windowW, _gameSize.Y)
            : ContentPresentationConstants.MessageWindowRect(_gameSize.X, _gameSize.Y, _position, 0, textH);
        // Kept in a field because PlayCompanionInterjectAsync hands this rect to the dual stage,
        // so it reflects the most recent layout.
        _windowBoxRect = new Rect2(r.Item1, r.Item2, r.Item3, r.Item4);

        // The movie backdrop is sized to the whole screen on every layout, even in transparent
        // mode. Only its visibility depends on the mode.
        OfficialSkinPresets.ApplyBox(_movieBack, 0, 0, _gameSize.X, _gameSize.Y);
        _movieBack.Visible = movie;
        if (movie)
        {
            // The curtain slide plays only on the first movie layout. _movieCurtainOpened keeps
            // later re-layouts from replaying it.
            if (!_movieCurtainOpened)
            {
                _movieCurtainOpened = true;
                // Any older tween is killed first, so two tweens never drive the bars' positions
                // at the same time.
                _movieCurtainTween?.Kill();
                // Both bars start off screen: the 60 px upper bar at y -60 and the lower bar just
                // below the bottom edge. A parallel 0.3 s cubic ease-out then slides them into
                // place.
                OfficialSkinPresets.ApplyBox(_movieUpper, 0, -60, _gameSize.X, 60);
                OfficialSkinPresets.ApplyBox(_movieLower, 0, _gameSize.Y, _gameSize.X, MovieLowerHeight);
                _movieCurtainTween = CreateTween();
                _movieCurtainTween.SetParallel(true);
                _movieCurtainTween.TweenProperty(_movieUpper, "position:y", 0f, 0.3)
                    .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                _movieCurtainTween.TweenProperty(_movieLower, "position:y", (float)(_gameSize.Y - MovieLowerHeight), 0.3)
                    .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            }
            else if (_movieCurtainTween == null || !_movieCurtainTween.IsRunning())
            {
                // Later layouts snap the bars to their final positions, but only when no tween is
                // running, so a slide in progress is not cut short.
                OfficialSkinPresets.ApplyBox(_movieUpper, 0, 0, _gameSize.X, 60);
                OfficialSkinPresets.ApplyBox(_movieLower, 0, _gameSize.Y - MovieLowerHeight, _gameSize.X, MovieLowerHeight);
            }
        }
        else
        {
            // Leaving movie mode clears the tween and the opened flag, so the next movie layout
            // plays the curtain again.
            _movieCurtainTween?.Kill();
            _movieCurtainTween = null;
            _movieCurtainOpened = false;
        }

        _text.Position = OfficialSkinPresets.Vec(r.Item1 + Padding, r.Item2 + Padding);
        // The nameplate shows only when there is speaker text. It sits 36 px above the window top,
        // 28 px tall and as wide as the text area.
        _name.Visible = _speakerText.Length > 0;
        if (_name.Visible)
            OfficialSkinPresets.ApplyBox(_name, r.Item1 + Padding, r.Item2 - 36, windowW - Padding * 2, 28);

        // The portrait follows the new box position, so it stays flush after a resize or a mode
        // change.
        if (_portrait != null && _portrait.Visible)
            PositionStaticFlushPortrait(r.Item1, r.Item2);
    }

    /// <summary>
    /// Puts the portrait's bottom edge on the box's top edge. A portrait whose width or height is
    /// zero or less is hidden instead of placed.
    /// </summary>
    private void PositionStaticFlushPortrait(float boxX, float boxTopY)
    {
        var p = _portrait;
        if (p is null || !p.Visible)
            return;
        var drawSize = p.Size;
        if (drawSize.X <= 0f || drawSize.Y <= 0f)
        {
            p.Visible = false;
            return;
        }

        // A portrait no wider than BoxHeight is centred on boxX + 120; a width of 100 gives boxX +
        // 70. Wider portraits are left-aligned at boxX + 10.
        var drawX = drawSize.X <= BoxHeight
            ? boxX + Mathf.Round(120f - drawSize.X * 0.5f)
            : boxX + 10f;
        // The top is clamped to y 4, so a tall portrait cannot rise off screen. For example, a box
        // top of 300 and a height of 400 give 4 rather than -100.
        var drawY = MathF.Max(boxTopY - drawSize.Y, 4f);
        p.Position = OfficialSkinPresets.Vec(drawX, drawY);
        // Modulate is reset to opaque white, which clears any earlier tint or fade.
        p.Modulate = OfficialKitAssets.Rgb(0xFFFFFF);
    }

    /// <summary>
    /// Reads p[key] either as a JSON object with name, model and role_id, or as a plain actor
    /// string. It returns true when a display name or a texture was found, so a name without a
    /// portrait still counts. A value that fails to parse as JSON leaves both outputs empty and
    /// returns false.
    /// </summary>
    private static bool TryExtractActorDescriptor(
        IReadOnlyDictionary<string, string> p,
        string key,
        out string displayName,
        out Texture2D portraitTex)
    {
        displayName = string.Empty;
        portraitTex = null;
        if (!p.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
            return false;

        var portraitCandidates = new List<string>();
        var trimmed = raw.Trim();
        if (trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // An explicit name wins. The role name from role_id only fills displayName
                    // when no usable name was given.
                    if (root.TryGetProperty("name", out var nameEl)
                        && nameEl.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(nameEl.GetString()))
                    {
                        displayName = nameEl.GetString().Trim();
                    }
                    if (root.TryGetProperty("model", out var modelEl)
                        && modelEl.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(modelEl.GetString()))
                        portraitCandidates.Add(modelEl.GetString().Trim());
                    if (root.TryGetProperty("role_id", out var roleEl)
                        && roleEl.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(roleEl.GetString()))
                    {
                        var roleName = NameOf(roleEl.GetString());
                        if (string.IsNullOrWhiteSpace(displayName))
                            displayName = roleName;
                        portraitCandidates.Add(roleName);
                    }
                    // The display name goes in last, so the model and role keys are tried before
                    // it.
                    if (!string.IsNullOrWhiteSpace(displayName))
                        portraitCandidates.Add(displayName);
                }
            }
            catch
            {
            }
        }
        else
        {
            // For a plain string, the trimmed raw value is tried before its NameOf form.
            displayName = NameOf(trimmed);
            portraitCandidates.Add(trimmed);
            portraitCandidates.Add(displayName);
        }

        if (portraitCandidates.Count > 0)
            TryLoadPortraitFromCandidates(portraitCandidates, out portraitTex);

        return !string.IsNullOrWhiteSpace(displayName) || portraitTex != null;
    }

    /// <summary>
    /// Returns the first texture found across three stages: the actor named by active_side, then
    /// the portrait parameter, then candidates built from the speaker. It returns null when none
    /// loads or when the speaker fallback is ruled out.
    /// </summary>
    private static Texture2D ResolvePortraitSafe(PresentItemDto item, string speakerDisplayName)
    {
        var speakerSource = item.Params.TryGetValue("speaker_source", out var ss) ? ss : null;
        // A non-blank speaker parameter is the actor key. Otherwise the key is "player" when
        // speaker_source is player (case-insensitive), and null in all other cases.
        var actorKey = item.Params.TryGetValue("speaker", out var sp) && !string.IsNullOrWhiteSpace(sp)
            ? sp
            : string.Equals(speakerSource?.Trim(), "player", StringComparison.OrdinalIgnoreCase) ? "player" : null;
        var activeSide = item.Params.TryGetValue("active_side", out var activeSideRaw)
            ? (activeSideRaw ?? "").Trim().ToLowerInvariant()
            : "";
        // Only "left" or "right" (trimmed, any case) selects left_actor or right_actor. A
        // plain-string actor value adds no candidates here; only a JSON object does.
        var activeActorKey = activeSide == "left" ? "left_actor" : activeSide == "right" ? "right_actor" : null;
        if (activeActorKey != null && item.Params.TryGetValue(activeActorKey, out var activeActorRaw) && !string.IsNullOrWhiteSpace(activeActorRaw))
        {
            var activeCandidates = new List<string>();
            var activeRaw = activeActorRaw.Trim();
            if (activeRaw.StartsWith("{", StringComparison.Ordinal))
            {
                try
                {
                    using var doc = JsonDocument.Parse(activeRaw);
                    var root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        if (root.TryGetProperty("model", out var modelEl) && modelEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(modelEl.GetString()))
                            activeCandidates.Add(modelEl.GetString().Trim());
                        if (root.TryGetProperty("role_id", out var roleEl) && roleEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(roleEl.GetString()))
                            activeCandidates.Add(NameOf(roleEl.GetString()));
                        if (root.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(nameEl.GetString()))
                            activeCandidates.Add(nameEl.GetString().Trim());
                    }
                }
                catch
                {
                }
            }
            // If nothing here loads, the method goes on to the portrait parameter rather than
            // giving up.
            if (activeCandidates.Count > 0 && TryLoadPortraitFromCandidates(activeCandidates, out var activeTexFromDescriptor))
                return activeTexFromDescriptor;
        }

        // The portrait parameter may be a JSON descriptor or a plain key. variant, index and hue
        // default to null, 0 and 0 when absent or not integers.
        if (item.Params.TryGetValue("portrait", out var portraitRaw) && !string.IsNullOrWhiteSpace(portraitRaw))
        {
            var candidates = new List<string>();
            string variant = null;
            int index = 0;
            int hue = 0;
            var trimmed = portraitRaw.Trim();
            if (trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                try
                {
                    using var doc = JsonDocument.Parse(trimmed);
                    var root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        if (root.TryGetProperty("model", out var modelEl) && modelEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(modelEl.GetString()))
                            candidates.Add(modelEl.GetString().Trim());
                        if (root.TryGetProperty("role_id", out var roleEl) && roleEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(roleEl.GetString()))
                            candidates.Add(NameOf(roleEl.GetString()));
                        if (root.TryGetProperty("speaker", out var descSpeakerEl) && descSpeakerEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(descSpeakerEl.GetString()))
                            candidates.Add(NameOf(descSpeakerEl.GetString()));
                        if (root.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(nameEl.GetString()))
                            candidates.Add(nameEl.GetString().Trim());
                        if (root.TryGetProperty("variant", out var variantEl) && variantEl.ValueKind == JsonValueKind.String)
                            variant = variantEl.GetString();
                        if (root.TryGetProperty("index", out var indexEl) && indexEl.TryGetInt32(out var indexV))
                            index = indexV;
                        if (root.TryGetProperty("hue", out var hueEl) && hueEl.TryGetInt32(out var hueV))
                            hue = hueV;
                    }
                }
                catch
                {
                    // Text that starts with a brace but does not parse is still tried as a plain
                    // key.
                    candidates.Add(trimmed);
                }
            }
            else
            {
                candidates.Add(trimmed);
            }

            if (TryLoadPortraitFromCandidates(candidates, out var descriptorTex))
                return descriptorTex;

            // The variant loader is used only as a second try, and only when a variant is given,
            // hue is 0 and the variant is neither battler nor event. An exception from one
            // candidate is swallowed and the next candidate is tried.
            if (!string.IsNullOrWhiteSpace(variant) && hue == 0 && variant != "battler" && variant != "event")
            {
                foreach (var cand in candidates)
                {
                    try
                    {
                        var tex = OfficialAvatarLoader.LoadContentPortrait(cand, variant, index, hue);
                        if (tex != null)
                            return tex;
                    }
                    catch
                    {
                    }
                }
            }
        }

        // speaker_source "none" blocks only the speaker-based fallback; a texture found by the
        // earlier stages has already been returned.
        if (string.Equals(speakerSource, "none", StringComparison.OrdinalIgnoreCase))
            return null;
        // A blank speaker, or one of the three fixed names listed here, gets no portrait from the
        // speaker fallback.
        if (string.IsNullOrWhiteSpace(speakerDisplayName) || speakerDisplayName is "旁白" or "系统" or "神秘来客")
            return null;

        // The list built here may hold duplicates; TryLoadPortraitFromCandidates removes them
        // while loading.
        var candidatesFallback = new List<string>();
        CollectSpeakerPortraitCandidates(actorKey, speakerDisplayName, candidatesFallback, speakerSource);
        if (!TryLoadPortraitFromCandidates(candidatesFallback, out var tex2))
            return null;
        return tex2;
    }

    /// <summary>
    /// Works in two passes. First it trims each candidate, skips blanks and ordinal duplicates, and
    /// loads them in order, so the first hit wins. Then it tries the PortraitSpeakerAliasMap
    /// aliases of each tried candidate. For example, ["A", " A ", "B"] loads A and B, then A's
    /// aliases, then B's.
    /// </summary>
    private static bool TryLoadPortraitFromCandidates(IEnumerable<string> rawCandidates, out Texture2D texture)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<string>();

        foreach (var raw in rawCandidates)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            var candidate = raw.Trim();
            if (!seen.Add(candidate))
                continue;
            ordered.Add(candidate);

            var tex = OfficialAvatarLoader.LoadPortrait(candidate);
            if (tex != null)
            {
                texture = tex;
                return true;
            }
        }

        foreach (var candidate in ordered)
        {
            if (!PortraitSpeakerAliasMap.TryGetValue(candidate, out var aliases))
                continue;
            foreach (var alias in aliases)
            {
                // The seen set is shared with the first pass, so an alias equal to an earlier
                // candidate or alias is not loaded twice. Aliases are used exactly as stored,
                // without trimming.
                if (!seen.Add(alias))
                    continue;
                var tex = OfficialAvatarLoader.LoadPortrait(alias);
                if (tex != null)
                {
                    texture = tex;
                    return true;
                }
            }
        }

        // On failure the out texture is always null.
        texture = null;
        return false;
    }

    /// <summary>
    /// Appends speaker lookup keys to dst in priority order: the display name, then player or
    /// character keys, then NPC models and names, then the mapped name and suffix, and the raw
    /// speaker last. Nothing is removed, so callers rely on the loader's de-duplication.
    /// </summary>
    private static void CollectSpeakerPortraitCandidates(
        string rawSpeaker,
        string speakerDisplayName,
        List<string> dst,
        string speakerSource = null)
    {
        if (!string.IsNullOrWhiteSpace(speakerDisplayName))
            dst.Add(speakerDisplayName);

        // The suffix is the last dot-separated part of the raw speaker; "npc.town.elder" gives
        // "elder", and a value without a dot gives the whole trimmed string.
        var suffix = !string.IsNullOrWhiteSpace(rawSpeaker)
            ? rawSpeaker.Split('.')[^1].Trim()
            : string.Empty;
        // Player keys are used when speaker_source is player or the suffix is player, leader or
        // self, all case-insensitive.
        if (string.Equals(speakerSource?.Trim(), "player", StringComparison.OrdinalIgnoreCase)
            || suffix.Equals("player", StringComparison.OrdinalIgnoreCase)
            || suffix.Equals("leader", StringComparison.OrdinalIgnoreCase)
            || suffix.Equals("self", StringComparison.OrdinalIgnoreCase))
        {
            // The party leader's stripped model key is tried before any stored character data.
            var leaderModelKey = StripModelSuffix(PartyManager.Instance?.Leader?.ModelKey);
            if (!string.IsNullOrWhiteSpace(leaderModelKey))
                dst.Add(leaderModelKey);
            var characters = ClientStore.Instance?.Characters;
            if (characters is { Count: > 0 })
            {
                // The character is picked by the leader's id when it is positive, then by a
                // case-insensitive name match, then as the first stored character. A missing
                // leader gives -1, which skips the id match.
                long leaderCharId = PartyManager.Instance?.Leader?.CharacterId ?? -1;
                var mainChar = leaderCharId > 0
                    ? characters.FirstOrDefault(c => c.Id == leaderCharId)
                    : null;
                mainChar ??= characters.FirstOrDefault(c =>
                    !string.IsNullOrWhiteSpace(speakerDisplayName)
                    && string.Equals(c.Name, speakerDisplayName, StringComparison.OrdinalIgnoreCase));
                mainChar ??= characters.FirstOrDefault();
                if (mainChar is not null)
                {
                    if (!string.IsNullOrWhiteSpace(mainChar.ModelView?.EntityKey))
                        dst.Add(mainChar.ModelView.EntityKey);
                    // The char:{Id} key is added for every matched character, even when it has no
                    // model data.
                    dst.Add($"char:{mainChar.Id}");
                    if (!string.IsNullOrWhiteSpace(mainChar.Model))
                        dst.Add(StripModelSuffix(mainChar.Model));
                }
            }
            // A fixed model name is always appended last in the player branch, so that branch
            // always has at least one candidate.
            dst.Add("逍遥生");
        }
        else if (!string.IsNullOrWhiteSpace(speakerDisplayName))
        {
            // 用显示名反查角色。
            var characters = ClientStore.Instance?.Characters;
            if (characters is { Count: > 0 })
            {
                // Unlike the player branch, this one matches only by name and adds nothing when no
                // character matches.
                var mainChar = characters.FirstOrDefault(c =>
                    string.Equals(c.Name, speakerDisplayName, StringComparison.OrdinalIgnoreCase));
                if (mainChar is not null)
                {
                    if (!string.IsNullOrWhiteSpace(mainChar.ModelView?.EntityKey))
                        dst.Add(mainChar.ModelView.EntityKey);
                    dst.Add($"char:{mainChar.Id}");
                    if (!string.IsNullOrWhiteSpace(mainChar.Model))
                        dst.Add(StripModelSuffix(mainChar.Model));
                }
            }
        }

        // aliasKeys gathers the names an NPC may be known by: the display name, its alias-map
        // entries and the RoleAndNpcSpeakerMap name for the suffix.
        var aliasKeys = new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(speakerDisplayName))
        {
            aliasKeys.Add(speakerDisplayName);
            if (PortraitSpeakerAliasMap.TryGetValue(speakerDisplayName, out var aliases))
            {
                foreach (var a in aliases)
                {
                    if (!string.IsNullOrWhiteSpace(a))
                        aliasKeys.Add(a);
                }
            }
        }
        if (!string.IsNullOrWhiteSpace(suffix) && RoleAndNpcSpeakerMap.TryGetValue(suffix, out var mappedName))
            aliasKeys.Add(mappedName);

        // Every runtime entity that matches adds its keys. It matches by current display name or
        // data name, or by an Event equal to a non-empty suffix. The current model is added before
        // the base model.
        var runtimeEntities = NpcManager.Instance?.Entities;
        if (runtimeEntities != null)
        {
            foreach (var entity in runtimeEntities)
            {
                if (entity is null)
                    continue;
                if (!aliasKeys.Contains(entity.CurrentDisplayName)
                    && !aliasKeys.Contains(entity.Data.Name)
                    && (string.IsNullOrEmpty(suffix)
                        || !string.Equals(entity.Data.Event, suffix, StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (!string.IsNullOrWhiteSpace(entity.CurrentModel))
                    dst.Add(entity.CurrentModel);
                if (!string.IsNullOrWhiteSpace(entity.Data.Model))
                    dst.Add(entity.Data.Model);
                if (!string.IsNullOrWhiteSpace(entity.Data.Name))
                    dst.Add(entity.Data.Name);
            }
        }

        // Static NPC data is matched the same way, but only the first match contributes, because
        // of the break.
        var staticNpcs = GameData.Instance?.Npcs;
        if (staticNpcs != null)
        {
            foreach (var npc in staticNpcs)
            {
                if (!aliasKeys.Contains(npc.Name)
                    && (string.IsNullOrEmpty(suffix)
                        || !string.Equals(npc.Event, suffix, StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (!string.IsNullOrWhiteSpace(npc.Model))
                    dst.Add(npc.Model);
                if (!string.IsNullOrWhiteSpace(npc.Name))
                    dst.Add(npc.Name);
                break;
            }
        }

        // The mapped name and the bare suffix come after all NPC data, and the untouched raw
        // speaker comes last.
        if (!string.IsNullOrWhiteSpace(suffix))
        {
            if (RoleAndNpcSpeakerMap.TryGetValue(suffix, out var mapped))
                dst.Add(mapped);
            dst.Add(suffix);
        }

        if (!string.IsNullOrWhiteSpace(rawSpeaker))
            dst.Add(rawSpeaker.Trim());
    }

    /// <summary>
    /// Shows the item's CompanionBanter list when it has entries. Otherwise it builds one banter
    /// from the params, using a fixed label for a blank speaker and null for a blank tone. A null
    /// item or blank text shows nothing.
    /// </summary>
    public void ShowCompanionBanter(PresentItemDto item)
    {
        if (item is null)
            return;
        var banters = item.CompanionBanter;
        if (banters is { Count: > 0 })
        {
            ShowCompanionBanters(banters);
            return;
        }
        var speaker = item.Params.TryGetValue("speaker", out var sp) ? sp : string.Empty;
        var text = item.Params.TryGetValue("text", out var txt) ? txt : string.Empty;
        var tone = item.Params.TryGetValue("tone", out var tn) ? tn : string.Empty;
        var roleId = item.Params.TryGetValue("role_id", out var rid) ? rid : string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return;
        ShowCompanionBanters(new[]
        {
            new ContentCompanionBanterDto
            {
                RoleId = roleId,
                Speaker = string.IsNullOrWhiteSpace(speaker) ? "同行伙伴" : speaker,
                Text = text,
                Tone = string.IsNullOrWhiteSpace(tone) ? null : tone,
            },
        });
    }

    /// <summary>
    /// Shows one companion interject line and resolves to "completed" after a click or timer. The
    /// dual stage is reset whenever runId changes or is empty, so an empty runId resets on every
    /// call and earlier unlock registrations do not carry over.
    /// </summary>
    public async System.Threading.Tasks.Task<string> PlayCompanionInterjectAsync(
        PresentItemDto item,
        string runId = "",
        bool inBattleScoped = false)
    {
        _inBattleScoped = inBattleScoped;
        if (_runId != runId || string.IsNullOrEmpty(runId))
            _dualStage.Reset();
        _runId = runId;

        var roleId = item.Params.TryGetValue("role_id", out var rid) ? rid : string.Empty;
        // A speaker parameter that is present but blank still wins over roleId and then falls to
        // the fixed label. When the parameter is absent, roleId is used, and a blank roleId also
        // falls to the label.
        var displayName = item.Params.TryGetValue("speaker", out var sp) ? sp : roleId;
        displayName = NameOf(string.IsNullOrWhiteSpace(displayName) ? "同行伙伴" : displayName);

        var bodyText = item.Params.TryGetValue("text", out var tx) ? tx : string.Empty;
        // Header order: a non-blank trait_tag, then tone, then check_title when the header is
        // still blank.
        var header = item.Params.TryGetValue("trait_tag", out var tt) && !string.IsNullOrWhiteSpace(tt)
            ? tt
            : item.Params.TryGetValue("tone", out var ton) ? ton : string.Empty;
        if (string.IsNullOrWhiteSpace(header) && item.Params.TryGetValue("check_title", out var ctOld))
            header = ctOld;

        // The unlocked choice id is registered before anything is shown, regardless of how the
        // wait ends.
        if (item.Params.TryGetValue("unlock_choice_id", out var unlockChoiceId) && !string.IsNullOrWhiteSpace(unlockChoiceId))
            _dualStage.RegisterUnlockedChoiceId(unlockChoiceId);

        var companionBanter = item.CompanionBanter;
        // The banter list is used only when the text parameter is blank, and only its first entry.
        // A non-null Tone replaces the header.
        if (companionBanter is { Count: > 0 } && string.IsNullOrWhiteSpace(bodyText))
        {
            var first = companionBanter[0];
            roleId = first.RoleId;
            displayName = NameOf(string.IsNullOrWhiteSpace(first.Speaker) ? first.RoleId : first.Speaker);
            bodyText = first.Text;
            header = first.Tone ?? header;
        }

        // The profile supplies a backup portrait by NameZh, a backup header title and the header
        // colour.
        var profile = ContentDialogueDualStage.FindProfile(roleId, displayName);
        _dualStage.RegisterUnlockedInterject(roleId, displayName, profile);
        var tex = ResolvePortraitSafe(item, displayName)
                  ?? (profile != null ? OfficialAvatarLoader.LoadPortrait(profile.NameZh) : null);
        var effectiveHeader = string.IsNullOrWhiteSpace(header)
            ? profile?.CheckTitle ?? string.Empty
            : header.Trim();
        var headerRgb = profile?.CheckColorRgb ?? OptionQuestGoldRgb;

        // With a header, the text is the coloured header line, a newline, then the body; without
        // one it is the body alone.
        var full = !string.IsNullOrWhiteSpace(effectiveHeader)
            ? OfficialSkinPresets.WrapColor(headerRgb, effectiveHeader, "#D") + "\n" + bodyText
            : bodyText;

        // Choices and voice-over are cleared, and the style is forced to window at the bottom
        // whatever the previous line used.
        _choices.Visible = false;
        _choiceBar.Visible = false;
        StopVoiceOver();
        _style = "window";
        _position = "bottom";
        _speakerText = displayName;
        _bodyText = full;
        // The backlog receives the full text, including the coloured header.
        AppendSayToBacklog(_speakerText, _bodyText, "", "");
        _plainRevealText = ExtractPlainRevealUnits(full);
        _typeCooldown = 0;
        _typeHanziCount = 0;
        _name.SetContent(_speakerText);
        _name.Visible = _speakerText.Length > 0;
        _text.EmojiFrameSeconds = EmojiFrameSeconds(item);
        _text.SetText(_bodyText);
        _total = _text.RevealTotal;
        // _shown is set to _total and the reveal to -1, so the whole line appears at once with no
        // typewriter effect.
        _shown = _total;
        _text.SetRevealChars(-1);

        if (_dualStage.IsActive)
        {
            // While the dual stage is active, the flush portrait is hidden. The stage gets the raw
            // body without the header, plus the last _windowBoxRect from layout.
            if (_portrait != null)
                _portrait.Visible = false;
            Show();
            _dualStage.PresentCompanionInterject(
                roleId,
                displayName,
                bodyText,
                tex,
                _windowBoxRect,
                UIManager.GAME_W,
                UIManager.GAME_H,
                string.IsNullOrWhiteSpace(header) ? null : header);
        }
        else
        {
            // Otherwise the portrait node is created once under _portraitHost and reused. It is
            // sized to the texture's own size and made opaque.
            _dualStage.HideVisuals();
            if (tex != null)
            {
                if (_portrait == null)
                {
                    _portrait = ClassicImage.Of(tex);
                    _portrait.Name = "ContentMessagePortrait";
                    _portraitHost.AddChild(_portrait);
                }
                _portrait.Texture = tex;
                var src = tex.GetSize();
                _portrait.Size = src;
                _portrait.Modulate = OfficialKitAssets.Rgb(0xFFFFFF);
                _portrait.Visible = true;
                _portraitFrames = 15;
            }
            else if (_portrait != null)
            {
                // With no texture, an existing portrait is hidden rather than left showing the
                // previous speaker.
                _portrait.Visible = false;
            }
            Show();
        }

        // The world bubble is shown in both branches with the same speaker, text and header.
        TryShowWorldCompanionBubble(new ContentCompanionBanterDto
        {
            RoleId = roleId,
            Speaker = displayName,
            Text = bodyText,
            Tone = string.IsNullOrWhiteSpace(header) ? null : header,
        });

        // Only an advance value of exactly "click" waits indefinitely on _interjectWait. Any other
        // value also ends after 0.95 s.
        var advanceOnClick = item.Params.TryGetValue("advance", out var adv) && adv == "click";
        // Continuations run asynchronously, so the code that completes the wait does not run the
        // rest of this method inline.
        var interjectTcs = new System.Threading.Tasks.TaskCompletionSource(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        _interjectWait = interjectTcs;
        try
        {
            if (advanceOnClick)
            {
                await interjectTcs.Task;
            }
            else
            {
                var awaiter = ToSignal(GetTree().CreateTimer(0.95f), SceneTreeTimer.SignalName.Timeout);
                await System.Threading.Tasks.Task.WhenAny(interjectTcs.Task, WaitSignalAsync(awaiter));
                // TrySetResult does nothing if a click already completed the task, so the timeout
                // path never throws.
                interjectTcs.TrySetResult();
            }
        }
        finally
        {
            // The field is cleared only if it still holds this task. A newer interject may have
            // replaced it, and clearing that would lose its handle.
            if (ReferenceEquals(_interjectWait, interjectTcs))
                _interjectWait = null;
        }
        return "completed";
    }

    /// <summary>
    /// Wraps the Godot SignalAwaiter in a Task so it can be combined with Task.WhenAny.
    /// </summary>
    private static async System.Threading.Tasks.Task WaitSignalAsync(SignalAwaiter awaiter) => await awaiter;
}
