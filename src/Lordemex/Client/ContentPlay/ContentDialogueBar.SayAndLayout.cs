/*
 * Plays one dialogue line from a content item and lays out the dialogue bar around it. PlaySay
 * copies the item's string parameters into the bar's shared fields and adds the line to the
 * backlog. It then either hands the text to an opaque screen curtain as an intertitle, or shows
 * the bar with the dual-seat stage or a single portrait. The line waits on a TaskCompletionSource
 * stored in _advance, which other code completes, and is marked seen afterwards. Show runs
 * Relayout, and for any style other than movie or transparent the classic window layout sizes the
 * box from text height, choice rows and the timeout area; ShowMovieSubtitle reuses the same text
 * fields without an advance task, and AbortAndHide cancels pending waits before HideBar closes
 * everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.ContentProcess;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay;

public partial class ContentDialogueBar : Node
{
    /// <summary>
    /// Returns once the advance task completes, or throws when AbortAndHide cancels it; the
    /// intertitle path returns after the curtain's task instead. Missing parameters fall back to
    /// style "window", position "bottom", emotion "normal" and seal "none".
    /// </summary>
    public async Task PlaySay(PresentItemDto item, string runId = "", string flowId = "", bool inBattleScoped = false)
    {
        _inBattleScoped = inBattleScoped;
        // The dual stage is reset when the run id changes or is empty, so seats carry over only
        // between consecutive lines of the same non-empty run.
        if (_runId != runId || string.IsNullOrEmpty(runId))
            _dualStage.Reset();
        StopVoiceOver();
        _runId = runId;
        _choices.Visible = false;
        _choiceBar.Visible = false;
        HideChoiceTimeoutBar();
        _style = item.Params.TryGetValue("style_ref", out var st) ? st : "window";
        _position = item.Params.TryGetValue("position_ref", out var pos) ? pos : "bottom";
        _bodyText = StripPosTags(item.Params.TryGetValue("text", out var tx) ? tx : "");
        var speakerSource = item.Params.TryGetValue("speaker_source", out var spsrc) ? spsrc?.Trim() : null;
        // Speaker precedence: a non-blank "speaker" goes through NameOf; otherwise a trimmed
        // speaker_source of "player" (any case) uses the player's display name; otherwise the name
        // is empty, which hides the nameplate.
        _speakerText = item.Params.TryGetValue("speaker", out var sp) && !string.IsNullOrWhiteSpace(sp)
            ? NameOf(sp)
            : string.Equals(speakerSource, "player", StringComparison.OrdinalIgnoreCase)
                ? ResolvePlayerDisplayName()
                : "";
        _emotionStyle = item.Params.TryGetValue("emotion_style", out var em) && !string.IsNullOrWhiteSpace(em)
            ? em.Trim().ToLowerInvariant()
            : "normal";
        // Restarts the elapsed counter so timing read from it counts from this line.
        _trembleElapsed = 0f;
        _activeRedAnnotation = item.Params.TryGetValue("red_annotation", out var rdhint) && !string.IsNullOrWhiteSpace(rdhint)
            ? rdhint.Trim()
            : "";
        _activeAnnotationSeal = item.Params.TryGetValue("annotation_seal", out var seal) && !string.IsNullOrWhiteSpace(seal)
            ? seal.Trim().ToLowerInvariant()
            : "none";   // 默认 none
        var portraitMood = item.Params.GetValueOrDefault("portrait_mood");
        var portraitSide = item.Params.GetValueOrDefault("portrait_side");
        var eyeGlow = item.Params.GetValueOrDefault("eye_glow_color");
        var eyeUv = item.Params.GetValueOrDefault("eye_offset_uv");
        var voKey = item.Params.TryGetValue("vo_key", out var voRaw) && !string.IsNullOrWhiteSpace(voRaw) ? voRaw.Trim() : "";
        var lineKeyHint = item.Params.TryGetValue("text_key", out var lineKeyHintRaw) && !string.IsNullOrWhiteSpace(lineKeyHintRaw) ? lineKeyHintRaw.Trim() : "";
        _currentFlowId = ResolveEffectiveFlowId(flowId, item, runId);
        _currentVoKey = voKey;
        // Computed before any await, so the key still belongs to this line when it is marked seen
        // at the end.
        _currentLineKey = DialogueSeenLineFingerprint.ComputeLineKey(_currentFlowId, item.NodeId, lineKeyHint, _bodyText);
        // Appended before the intertitle branch, so intertitle lines reach the backlog too.
        AppendSayToBacklog(_speakerText, _bodyText, _activeRedAnnotation, voKey);
        // A transparent line becomes an intertitle only when an active curtain is opaque;
        // otherwise it falls through and is shown in the bar with the transparent layout.
        if (_style == "transparent")
        {
            var screenCurtain = ContentScreenFx.ActiveCurtain;
            if (screenCurtain is { IsCurtainOpaque: true })
            {
                NotifyHardStopSkip("screen.intertitle");
                HideBar();
                // No advance source is created on this path, so the line ends only when the
                // curtain's task finishes.
                await screenCurtain.ShowIntertitleAsync(_bodyText, 2.4f, true);
                MarkCurrentLineSeen();
                return;
            }
        }

        // Any intertitle still showing is faded out when a regular line appears.
        ContentScreenFx.ActiveCurtain?.HideIntertitleAnimated(0.2f);
        // The old portrait stays hidden unless the single-portrait path below gets a texture.
        if (_portrait != null) _portrait.Visible = false;
        var portrait = ResolvePortraitSafe(item, _speakerText);
        bool hasBanters = item.CompanionBanter is { Count: > 0 };
        bool hasInterject = item.Params.TryGetValue("companion_interject", out var interjectRaw) && !string.IsNullOrWhiteSpace(interjectRaw);
        bool dual = item.Params.TryGetValue("dual_mode", out var dualRaw)
                    && string.Equals(dualRaw, "true", StringComparison.OrdinalIgnoreCase);
        // Only window style uses the dual stage; once active it keeps later window lines on it
        // even without dual_mode=true.
        bool useDualStage = _style == "window" && (dual || _dualStage.IsActive);
        if (useDualStage)
        {
            _dualStage.Activate();
        }
        else
        {
            _dualStage.HideVisuals();
            if (portrait != null)
            {
                if (_portrait == null)
                {
                    // Created once under _portraitHost and reused afterwards, both here and by
                    // ShowMovieSubtitle.
                    _portrait = ClassicImage.Of(portrait, keepAspect: false);
                    _portrait.Name = "ContentMessagePortrait";
                    _portraitHost.AddChild(_portrait);
                }
                _portrait.Texture = portrait;
                _portrait.Size = portrait.GetSize();
                _portrait.Modulate = OfficialKitAssets.Rgb(0xFFFFFF);
                _portrait.Visible = true;
                _portraitFrames = 15;
            }
        }
        // Typing state is cleared so the reveal restarts at zero.
        _typeCooldown = 0f;
        _typeHanziCount = 0;
        _name.SetContent(_speakerText);
        _name.Visible = _speakerText.Length > 0;
        ApplyEmotionTypography(_emotionStyle);
        _plainRevealText = ExtractPlainRevealUnits(_bodyText);
        _text.EmojiFrameSeconds = EmojiFrameSeconds(item);
        _text.SetText(_bodyText);
        // _total comes from the text widget after it has taken the body, not from the string
        // length.
        _total = _text.RevealTotal;
        _shown = 0;
        _text.SetRevealChars(0);

        // Auto advance only for the exact value "auto"; duration is parsed only then, and a
        // missing or non-integer value gives 0.
        _auto = item.Params.TryGetValue("advance", out var adv) && adv == "auto";
        _autoFrames = 0;
        _autoDuration = _auto && item.Params.TryGetValue("duration", out var dur) && int.TryParse(dur, out var d) ? d : 0;

        // RunContinuationsAsynchronously keeps the rest of this method from running inline inside
        // whoever completes or cancels the source.
        var advanceTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _advance = advanceTcs;
        // Must follow the assignment of _advance: the window layout keeps partial reveal (_shown)
        // only while an advance is pending, otherwise it passes -1.
        Show();
        ShowOrHideRedAnnotation(_activeRedAnnotation, _activeAnnotationSeal);
        if (useDualStage)
        {
            // Seats are preloaded after Show, whose Relayout has just set _windowBoxRect for this
            // line.
            if (TryExtractActorDescriptor(item.Params, "left_actor", out var leftActor, out var leftPortrait))
                _dualStage.PreloadSeat(true, leftActor, leftPortrait);
            if (TryExtractActorDescriptor(item.Params, "right_actor", out var rightActor, out var rightPortrait))
                _dualStage.PreloadSeat(false, rightActor, rightPortrait);

            // The seat speaker is the raw "speaker" value (not passed through NameOf), the literal
            // "player", or null.
            var dualSpeaker = item.Params.TryGetValue("speaker", out var spk) && !string.IsNullOrWhiteSpace(spk)
                ? spk
                : string.Equals(speakerSource, "player", StringComparison.OrdinalIgnoreCase)
                    ? "player"
                    : null;
            var activeSide = item.Params.TryGetValue("active_side", out var activeRaw) ? activeRaw : null;
            _dualStage.PresentLine(_speakerText, dualSpeaker, portrait, _plainRevealText,
                                   _windowBoxRect, UIManager.GAME_W, UIManager.GAME_H, hasBanters, activeSide);
            // Seat mood is only applied when portrait_mood is non-blank; the single-portrait
            // branch below resets mood instead when it is blank.
            if (!string.IsNullOrWhiteSpace(portraitMood))
                _dualStage.ApplySeatPortraitMood(portraitMood, portraitSide, eyeGlow, eyeUv);
        }
        else if (_portrait != null && _portrait.Visible)
        {
            if (!string.IsNullOrWhiteSpace(portraitMood))
                ContentDarkCinemaOverlay.ApplyPortraitMood(_portrait, portraitMood, eyeGlow, eyeUv, this);
            else
                ContentDarkCinemaOverlay.ResetPortraitMood(_portrait);
        }

        if (_emotionStyle == "fury" && _style == "window")
            TriggerFuryBoxMicroShake();

        if (hasBanters) ShowCompanionBanters(item.CompanionBanter!);
        if (hasInterject)
        {
            PresentEmbeddedCompanionInterject(item, interjectRaw);
        }
        PlayVoiceOverIfAny(_currentVoKey);
        OnSayLineStarted();
        GameLog.D($"[ContentMessage] say run={runId} flow={_currentFlowId} style={_style} position={_position} speaker={_speakerText} dual={useDualStage} chars={_total} vo={_currentVoKey}");

        try
        {
            // Cancellation by AbortAndHide throws out of here, skipping the StopVoiceOver and
            // MarkCurrentLineSeen calls below. The finally clears _advance only if it still holds
            // this call's source, so a newer line's source survives.
            await advanceTcs.Task;
        }
        finally
        {
            if (ReferenceEquals(_advance, advanceTcs)) _advance = null;
        }
        StopVoiceOver();
        MarkCurrentLineSeen();
    }

    /// <summary>表情动图每帧的秒数（帧数/帧速）；未记录帧数或帧速时返回 0.1。</summary>
    private static float EmojiFrameSeconds(PresentItemDto item)
    {
        // Both parameters must exist and parse as integers, else 0.1. A rate below 1 is treated as
        // 1: count 8 with rate 4 gives 2.0, and with rate 0 gives 8.0.
        if (!item.Params.TryGetValue("emoji_frame_count", out var cRaw)
            || !item.Params.TryGetValue("emoji_frame_rate", out var rRaw)
            || !int.TryParse(cRaw, out var count) || !int.TryParse(rRaw, out var rate))
            return 0.1f;
        return (float)count / Math.Max(1, rate);
    }

    /// <summary>清空选项行及其配套容器（选中底图、文本、高亮/解锁标记、基线色），并重置滚动。</summary>
    private void ClearChoiceRows()
    {
        // Rows are detached before QueueFree so they leave the container at once instead of at
        // frame end.
        foreach (var row in _optionRows)
            if (GodotObject.IsInstanceValid(row))
            {
                row.GetParent()?.RemoveChild(row);
                row.QueueFree();
            }
        // These lists are parallel, indexed by row, so all are cleared together to keep indices
        // aligned.
        _optionRows.Clear();
        _optionSelectBgs.Clear();
        _optionTexts.Clear();
        _optionHighlights.Clear();
        _optionUnlocked.Clear();
        _optionBaseColorRgbs.Clear();
        _hovered = -1;
        if (_choices != null && GodotObject.IsInstanceValid(_choices))
        {
            _choices.PrecomputedContentHeight = 0f;
            _choices.ScrollToOffset(0f);
        }
    }

    /// <summary>刷新选项行视觉：悬停行（无悬停时为选中行）显示选中底图并用黄色字，其余行用各自的基线色。</summary>
    private void ApplyChoiceSelection()
    {
        for (int j = 0; j < _optionRows.Count; j++)
        {
            // Example: _hovered 2 and _selected 0 highlight only row 2, and row 0 loses its
            // selected state; with _hovered -1, row 0 gets both the selected state and the
            // highlight.
            bool hoverActive = (_hovered >= 0) ? (j == _hovered) : (j == _selected);
            var row = _optionRows[j];
            row.SetSelectedState(_hovered < 0 && j == _selected);
            if (j < _optionSelectBgs.Count && GodotObject.IsInstanceValid(_optionSelectBgs[j]))
                _optionSelectBgs[j].Visible = hoverActive;
            if (j < _optionTexts.Count && GodotObject.IsInstanceValid(_optionTexts[j]))
            {
                var neutralC = _optionHighlights[j] ? OptionQuestGoldRgb : OptionNormalRedRgb;
                // Rows without a base color entry fall back to gold for highlighted options and
                // red otherwise.
                int baseC = j < _optionBaseColorRgbs.Count ? _optionBaseColorRgbs[j] : neutralC;
                int curC = hoverActive ? OptionHoverYellowRgb : baseC;
                _optionTexts[j].SetDefaultColor(OfficialKitAssets.Rgb(curC));
            }
        }
    }

    /// <summary>滚动选项列表，使指定行完整可见。</summary>
    private void EnsureChoiceVisible(int index)
    {
        // Out-of-range indexes are ignored.
        if (index < 0 || index >= _optionRows.Count) return;
        var row = _optionRows[index];
        float rowTop = row.Position.Y;
        float rowBottom = rowTop + row.Size.Y;
        float viewportH = _choices.Size.Y;
        // Example: offset 0, viewport 120 and a row from 100 to 130; its bottom passes 120, so the
        // list scrolls to 10, putting the row flush with the bottom.
        if (rowTop < _choices.ScrollOffset)
        {
            _choices.ScrollToOffset(rowTop);
            return;
        }
        if (rowBottom > _choices.ScrollOffset + viewportH)
        {
            _choices.ScrollToOffset(rowBottom - viewportH);
        }
    }

    /// <summary>
    /// Stacks rows from y 2 with a 2 px gap. Each row is at least 28 high, with text offset 34,
    /// text width rowW minus 40 (minimum 40) and the text centred vertically. Returns the height
    /// including the trailing gap, or 0 when hidden or empty: text heights 20 and 50 give rows 28
    /// and 54, returning 88.
    /// </summary>
    private float LayoutChoiceRows(float rowW)
    {
        if (!_choices.Visible || _optionRows.Count == 0)
            return 0f;

        float textOffset = 34f;
        float textW = Mathf.Max(40f, rowW - textOffset - 6f);
        float currentY = 2f;
        for (int i = 0; i < _optionRows.Count; i++)
        {
            var text = _optionTexts[i];
            text.SetFixedWidth(textW);
            // Measured after setting the width, so wrapping at that width is counted.
            float textH = Mathf.Ceil(text.ContentHeight);
            float rowH = Mathf.Max(28f, textH + 4f);
            OfficialSkinPresets.ApplyBox(_optionRows[i], 0f, currentY, rowW, rowH);
            if (i < _optionSelectBgs.Count && GodotObject.IsInstanceValid(_optionSelectBgs[i]))
                OfficialSkinPresets.ApplyBox(_optionSelectBgs[i], 0f, 0f, Mathf.Min(rowW, BacklogWindowH), rowH);
            text.SetHeight((int)textH);
            OfficialSkinPresets.ApplyBox(text, textOffset, Mathf.Round((rowH - textH) * 0.5f), textW, textH);
            currentY += rowH + 2f;
        }
        return currentY > 2f ? currentY : 0f;
    }

    /// <summary>
    /// Undoes the pass-through filters set by ShowMovieSubtitle, making the overlay, scrim and back
    /// panel stop mouse input again.
    /// </summary>
    private void RestoreInteractiveInputFilters()
    {
        if (_overlayRoot != null && GodotObject.IsInstanceValid(_overlayRoot))
            _overlayRoot.MouseFilter = Control.MouseFilterEnum.Stop;
        if (_scrim != null && GodotObject.IsInstanceValid(_scrim))
        {
            _scrim.BlockInput = true;
            _scrim.MouseFilter = Control.MouseFilterEnum.Stop;
        }
        if (_back != null && GodotObject.IsInstanceValid(_back))
        {
            _back.BlockInput = true;
            _back.MouseFilter = Control.MouseFilterEnum.Stop;
        }
    }

    private void Show()
    {
        // While a movie subtitle is showing, its pass-through filters are kept.
        if (!_movieSubtitleActive)
            RestoreInteractiveInputFilters();
        _open = true;
        // Layout runs before the overlay becomes visible, so it is never seen with stale geometry.
        Relayout();
        _overlayRoot.Visible = true;
    }

    /// <summary>显示不推进剧情瓦片、不接受选项输入的字幕式对白。</summary>
    public void ShowMovieSubtitle(string speaker, string bodyText, Texture2D portraitTex = null, Action onSubtitleDismissed = null)
    {
        // Pending sources are dropped without cancelling them, unlike in AbortAndHide.
        _advance = null;
        _pick = null;
        _interjectWait = null;
        _movieSubtitleActive = true;
        _onMovieSubtitleDismissed = onSubtitleDismissed;
        _style = "window";
        _position = "bottom";
        _emotionStyle = "normal";
        _activeRedAnnotation = "";
        HideRedAnnotation();
        HideChoiceTimeoutBar();
        _dualStage?.HideVisuals();
        _auto = false;
        ClearChoiceRows();
        if (_choices != null && GodotObject.IsInstanceValid(_choices)) _choices.Visible = false;
        if (_choiceBar != null && GodotObject.IsInstanceValid(_choiceBar)) _choiceBar.Visible = false;

        // Overlay and scrim let clicks through, while the back panel still stops them, so only the
        // dialogue box itself catches input.
        if (_overlayRoot != null && GodotObject.IsInstanceValid(_overlayRoot))
            _overlayRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
        if (_scrim != null && GodotObject.IsInstanceValid(_scrim))
        {
            _scrim.BlockInput = false;
            _scrim.MouseFilter = Control.MouseFilterEnum.Ignore;
        }
        if (_back != null && GodotObject.IsInstanceValid(_back))
        {
            _back.BlockInput = true;
            _back.MouseFilter = Control.MouseFilterEnum.Stop;
        }

        // Null speaker or body become empty strings; no emoji timing or auto advance is set here,
        // and the window layout sets the name's visibility.
        _speakerText = (speaker ?? string.Empty).Trim();
        _bodyText = bodyText ?? string.Empty;
        _name.SetContent(_speakerText);
        ApplyEmotionTypography(_emotionStyle);
        _plainRevealText = ExtractPlainRevealUnits(_bodyText);
        _typeCooldown = 0f;
        _typeHanziCount = 0;
        _text.SetText(_bodyText);
        _total = _text.RevealTotal;
        _shown = 0;
        _text.SetRevealChars(0);

        if (portraitTex != null)
        {
            if (_portrait == null)
            {
                _portrait = ClassicImage.Of(portraitTex, keepAspect: false);
                _portrait.Name = "ContentMessagePortrait";
                _portraitHost.AddChild(_portrait);
            }
            _portrait.Texture = portraitTex;
            _portrait.Size = portraitTex.GetSize();
            _portrait.Modulate = OfficialKitAssets.Rgb(0xFFFFFF);
            _portrait.Visible = true;
            _portraitFrames = 15;
        }
        else if (_portrait != null && GodotObject.IsInstanceValid(_portrait))
        {
            _portrait.Visible = false;
        }

        Show();
    }

    /// <summary>
    /// Does nothing unless a subtitle is showing, so it cannot close a regular line.
    /// </summary>
    public void HideMovieSubtitle()
    {
        if (!_movieSubtitleActive)
            return;
        _movieSubtitleActive = false;
        _onMovieSubtitleDismissed = null;
        HideBar();
    }

    /// <summary>
    /// Closes the overlay and per-line visuals but neither completes nor cancels _advance or _pick,
    /// so an awaiting PlaySay keeps waiting.
    /// </summary>
    public void HideBar()
    {
        _movieSubtitleActive = false;
        _onMovieSubtitleDismissed = null;
        RestoreInteractiveInputFilters();
        _open = false;
        _inBattleScoped = false;
        _overlayRoot.Visible = false;
        StopVoiceOver();
        CloseBacklog();
        HideDialogueControlBar();
        // The movie curtain tween is stopped and the curtain marked not opened.
        _movieCurtainTween?.Kill();
        _movieCurtainTween = null;
        _movieCurtainOpened = false;
        HideRedAnnotation();  // 红色批注与对话框同生命周期（对话框隐藏，批注一起藏）
        HideChoiceTimeoutBar();
        ContentDarkCinemaOverlay.ResetPortraitMood(_portrait);
        _dualStage?.HideVisuals();
    }

    public void AbortAndHide()
    {
        // Each field is cleared before its source is cancelled, so code reached from the
        // cancellation already sees null. TrySetCanceled does nothing on a source that has already
        // finished.
        var advance = _advance;
        _advance = null;
        advance?.TrySetCanceled();
        var pick = _pick;
        _pick = null;
        pick?.TrySetCanceled();
        var interject = _interjectWait;
        _interjectWait = null;
        interject?.TrySetCanceled();
        _onMovieSubtitleDismissed = null;
        // With the run id emptied, the next PlaySay always resets the dual stage, because "" never
        // equals a non-empty run id.
        _runId = "";
        _currentFlowId = "";
        _currentLineKey = "";
        _currentVoKey = "";
        _emotionStyle = "normal";
        _activeRedAnnotation = "";
        StopVoiceOver();
        CloseBacklog();
        ResetTemporarySkip();
        HideRedAnnotation();
        HideChoiceTimeoutBar();
        ContentDarkCinemaOverlay.ResetPortraitMood(_portrait);
        _dualStage?.Reset();
        _auto = false;
        _typeCooldown = 0f;
        _typeHanziCount = 0;
        _plainRevealText = "";
        ClearChoiceRows();
        if (_choices != null && GodotObject.IsInstanceValid(_choices)) _choices.Visible = false;
        if (_choiceBar != null && GodotObject.IsInstanceValid(_choiceBar)) _choiceBar.Visible = false;
        HideBar();
    }

    /// <summary>按当前样式重新布局整个对话 UI（自适应运行分辨率）。</summary>
    private void Relayout()
    {
        // The game size is re-read on every layout, so the bar follows resolution changes.
        _gameSize = new Vector2I(UIManager.GAME_W, UIManager.GAME_H);
        OfficialSkinPresets.ApplyBox(_overlayRoot, 0, 0, _gameSize.X, _gameSize.Y);

        // Only "movie" and "transparent" use the shared curtain layout; every other style string
        // gets the window layout.
        bool isMovie = _style == "movie";
        bool isTransparent = _style == "transparent";
        if (isMovie)
        {
            LayoutMovieOrTransparent(movie: true);
        }
        else if (isTransparent)
        {
            LayoutMovieOrTransparent(movie: false);
        }
        else
        {
            LayoutOfficialDialog2019();
        }
        // The stage is laid out against the _windowBoxRect that the window layout just computed.
        if (_dualStage.IsActive && _style == "window")
            _dualStage.Layout(_windowBoxRect, _gameSize.X, _gameSize.Y);
        else
            _dualStage.HideVisuals();
        LayoutDialogueControlBar();

        // An open backlog is laid out again so it matches the new size.
        if (_backlogOpen)
            LayoutBacklogModal();
    }

    /// <summary>创建一条撑满屏宽的电影黑条。</summary>
    private OfficialNineSlice CreateMovieCurtain(string name, float y, float h)
    {
        // Taken from _movieBack by name, then tinted black at alpha 240 of 255 and stretched
        // across the full game width at the given y and height.
        var curtain = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
            _movieBack, name, "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        curtain.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        curtain.StretchFlag = 3;
        curtain.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        curtain.TintRgb = 0x000000;
        curtain.AlphaByte = 240;
        // Black bars let clicks through.
        curtain.BlockInput = false;
        OfficialSkinPresets.ApplyBox(curtain, 0, y, UIManager.GAME_W, h);
        curtain.RefreshVisual();
        return curtain;
    }

    /// <summary>经典对白窗版式：对白框 + 名签 + 关闭按钮 + 对白文本 + 选项列表与滚动条。</summary>
    private void LayoutOfficialDialog2019()
    {
        // The window layout stops any curtain tween and hides the movie bars.
        _movieCurtainTween?.Kill();
        _movieCurtainTween = null;
        _movieCurtainOpened = false;
        _movieBack.Visible = false;

        _text.SetOutline(OfficialKitAssets.Rgb(0x1A120B), 1);   // 1px 深描边

        bool hasBody = !string.IsNullOrEmpty(_bodyText);
        float textContentH = 0f;
        if (hasBody)
        {
            _text.SetFixedWidth(TextWidth);
            _text.SetText(_bodyText);
            _total = _text.RevealTotal;
            // Keeps the reveal at _shown while a line awaits advance or a subtitle shows;
            // otherwise -1 is passed.
            _text.SetRevealChars(_advance != null || _movieSubtitleActive ? _shown : -1);
            textContentH = Mathf.Ceil(_text.ContentHeight);
        }
        else
        {
            _text.SetText("");
            _total = 0;
        }

        // Rows are laid out at TextWidth first; if the visible list exceeds 225, they are laid out
        // again at 614 - 4 = 610.
        var choiceContentH = LayoutChoiceRows(TextWidth);
        bool needRightColumn = _choices.Visible && choiceContentH > 225f;
        float optionListW = needRightColumn ? Mathf.Max(200f, 614f) : OptionListW;
        if (needRightColumn)
            choiceContentH = LayoutChoiceRows(optionListW - 4f);

        float scrollbarW = ScrollBarW;
        // The bottom area is SkipBtnW tall while the choice timeout is active, otherwise 44.
        float skipW = _choiceTimeoutActive ? SkipBtnW : 44f;
        float textAreaH = hasBody ? Mathf.Max(26f, textContentH + 4f) : 0f;
        float optionPadV = hasBody && _choices.Visible ? 8f : 0f;
        float optionNaturalH = _choices.Visible ? Mathf.Min(choiceContentH, 224f) : 0f;
        // Natural height is top inset + text + padding + options (capped at 224) + bottom area.
        // The total is clamped between BoxHeight and the screen height minus 51, where 27 matches
        // the nameplate offset above the box.
        float naturalContainerH = scrollbarW + textAreaH + optionPadV + optionNaturalH + skipW;
        float boxH = BoxHeight;
        float boxW = BoxWidth;
        float totalH = Mathf.Clamp(Mathf.Max(boxH, naturalContainerH), boxH, Mathf.Max(boxH, _gameSize.Y - 27f - 24f));

        if (_choices.Visible && naturalContainerH > totalH && hasBody)
        {
            // When options make the box overflow, the text area is capped so the layout fits the
            // clamped height.
            float maxVisibleOptionH = Mathf.Max(52f, totalH - scrollbarW - skipW - optionPadV - optionNaturalH);
            textAreaH = Mathf.Min(textAreaH, maxVisibleOptionH);
        }

        // Centred horizontally with at least an 8 px margin; on a screen narrower than the box
        // plus 16, x is 8.
        float x = Mathf.Clamp(Mathf.Round((_gameSize.X - boxW) * 0.5f), 8f, Mathf.Max(8f, _gameSize.X - boxW - 8f));
        float winY = Mathf.Max(28f, _gameSize.Y * 0.06f);
        // top gives 72, middle centres the box, and anything else sits above the bottom gap winY =
        // max(28, 6% of height). Example: height 720 and totalH 200 give winY 43.2 and boxY
        // round(476.8) = 477.
        float boxY = _position switch
        {
            "top" => Mathf.Max(35f, 72f),
            "middle" => Mathf.Round((_gameSize.Y - totalH) * 0.5f),
            _ => Mathf.Round(_gameSize.Y - totalH - winY),
        };
        // The minimum of 35 keeps the nameplate, drawn 27 above the box, at y 8 or lower on
        // screen.
        boxY = Mathf.Clamp(boxY, 35f, Mathf.Max(35f, _gameSize.Y - totalH - 8f));
        _windowBoxRect = new Rect2(x, boxY, boxW, totalH);

        OfficialSkinPresets.ApplyBox(_back, x, boxY, boxW, totalH);
        _back.RefreshVisual();
        _back.Visible = true;

        // 顶部投影条（6px 高，位于对话框上沿之上）
        OfficialSkinPresets.ApplyBox(_topShadow, x, boxY - 6f, boxW, 6f);
        _topShadow.RefreshVisual();
        _topShadow.Visible = true;

        bool hasSpeakerLabel = _speakerText.Length > 0;
        _nameplateBg.Visible = hasSpeakerLabel;
        _name.Visible = hasSpeakerLabel;
        if (hasSpeakerLabel)
        {
            // Width is 18 per character plus 36, clamped to NameplateMinW..601; a 4-character name
            // ideally gets 108.
            float nameIdealW = Mathf.Max(NameplateMinW, _speakerText.Length * 18f + 36f);
            float nameW = Mathf.Clamp(nameIdealW, NameplateMinW, 601f);
            float nameY = boxY - 27f;
            OfficialSkinPresets.ApplyBox(_nameplateBg, x + NameplateX, nameY, nameW, 28f);
            _nameplateBg.RefreshVisual();
            OfficialSkinPresets.ApplyBox(_name, x + NameplateX, nameY, nameW, 28f);
        }

        OfficialSkinPresets.ApplyBox(_closeBtn, x + boxW - 28f, boxY + 4f, 20f, 20f);
        // During movie subtitles the close button is hidden.
        _closeBtn.Visible = !_movieSubtitleActive;
        // Text starts 27 right of the box edge and scrollbarW below its top.
        _textBasePos = OfficialSkinPresets.Vec(x + 27f, boxY + scrollbarW);
        _text.Position = _textBasePos;
        _text.SetHeight((int)textAreaH);
        _text.Size = OfficialSkinPresets.Vec(TextWidth, textAreaH);

        // Options start below the text and padding; optH is the room left above the bottom area
        // (minimum 28), and the visible height is the natural height capped by it.
        var optY = boxY + scrollbarW + textAreaH + optionPadV;
        var optH = Mathf.Max(28f, boxY + totalH - skipW - optY);
        float visibleOptH = _choices.Visible ? Mathf.Min(optionNaturalH, optH) : 0f;

        OfficialSkinPresets.ApplyBox(_choices, x + 24f, optY, optionListW, visibleOptH);
        _choices.PrecomputedContentHeight = choiceContentH;
        _choices.SyncStaticChildrenVisibility();
        _choices.RefreshScrollMetrics();
        // The scrollbar appears only when content exceeds the visible height by more than 1 px.
        bool needScrollBar = _choices.Visible && choiceContentH > visibleOptH + 1f;
        _choiceBar.Visible = needScrollBar;
        if (needScrollBar)
            ConfigureDialogScrollBar(_choiceBar, x + ScrollX, optY, visibleOptH);

        PositionStaticFlushPortrait(x, boxY);
    }

    /// <summary>
    /// Builds the dialogue scrollbar from the dialogue skin: square ScrollBarW buttons, a thumb at
    /// least 24 high, and a bar at least 32 tall.
    /// </summary>
    private static void ConfigureDialogScrollBar(OfficialScrollBar bar, float x, float y, float h)
    {
        bar.TrackFramePaths = OfficialSkinPresets.Frames(DialogueScrollBgAsset);
        bar.TrackStretchFlag = 3;
        bar.TrackPatchMargins = DialogueScrollTrackPatch;
        bar.UpButtonFrames = OfficialSkinPresets.Frames(DialogueScrollUpAsset);
        bar.UpButtonSize = OfficialSkinPresets.Vec(ScrollBarW, ScrollBarW);
        bar.DownButtonFrames = OfficialSkinPresets.Frames(DialogueScrollDownAsset);
        bar.DownButtonSize = OfficialSkinPresets.Vec(ScrollBarW, ScrollBarW);
        bar.ThumbButtonFrames = OfficialSkinPresets.Frames(DialogueScrollThumbAsset);
        bar.ThumbStretchFlag = 2;
        bar.ThumbPatchMargins = DialogueScrollThumbPatch;
        bar.ThumbMinSize = OfficialSkinPresets.Vec(ScrollBarW, 24f);
        OfficialSkinPresets.ApplyBox(bar, x, y, ScrollBarW, Mathf.Max(32f, h));
        bar.RefreshVisual();
    }
}
