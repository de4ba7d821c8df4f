/*
 * Runs the dialogue bar's per-frame work and input: the typewriter reveal, emotion styling,
 * companion interjection bubbles, a tilted red annotation card and a countdown for timed choices.
 * _Process is the hub. It hides the bar during battle and keeps the layout in step with the canvas
 * size. It then ticks the typewriter, the choice countdown and frame-counted auto-advance. Mouse,
 * keyboard and close-button handlers settle three shared completion sources: _advance for a line,
 * _pick for a choice (an option id, "cancel" or "timeout") and _interjectWait for an interjection.
 * Movie subtitles take a separate path that only reveals or dismisses.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 对白栏：发言角色原画 + 角色名 + 正文逐字。
/// </summary>
public partial class ContentDialogueBar
{
    /// <summary>
    /// 伴侣插话：解析 JSON/纯文本协议并弹漫画气泡。
    /// </summary>
    private void PresentEmbeddedCompanionInterject(PresentItemDto item, string rawPayload)
    {
        // A blank payload shows nothing; otherwise text starts as the trimmed payload, so plain
        // text with no colon is used whole.
        if (string.IsNullOrWhiteSpace(rawPayload)) return;
        var roleId = string.Empty;
        var speaker = string.Empty;
        var text = rawPayload.Trim();
        var tone = string.Empty;
        var unlockChoice = string.Empty;
        try
        {
            // Only payloads starting with '{' are parsed as JSON; if parsing throws JsonException,
            // the catch below leaves text as the raw payload.
            if (text.StartsWith("{", System.StringComparison.Ordinal))
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                // A JSON array or scalar root sets no fields, so text stays the whole raw JSON
                // string.
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("role_id", out var rid)) roleId = rid.GetString() ?? "";
                    if (root.TryGetProperty("speaker", out var sp)) speaker = sp.GetString() ?? "";
                    if (root.TryGetProperty("text", out var inner)) text = inner.GetString() ?? "";
                    // Tone takes the first key present among trait_tag, tone and check_title, so
                    // {"tone":"a","check_title":"b"} yields "a".
                    if (root.TryGetProperty("trait_tag", out var tt)) tone = tt.GetString() ?? "";
                    else if (root.TryGetProperty("tone", out var tn)) tone = tn.GetString() ?? "";
                    else if (root.TryGetProperty("check_title", out var ck)) tone = ck.GetString() ?? "";
                    if (root.TryGetProperty("unlock_choice_id", out var uc)) unlockChoice = uc.GetString() ?? "";
                }
            }
            else if (text.Contains(':'))
            {
                // Plain text splits at the first ASCII colon, so "a:b:c" gives role "a" and text
                // "b:c".
                var colon = text.IndexOf(':');
                roleId = text[..colon].Trim();
                text = text[(colon + 1)..].Trim();
            }
        }
        catch (JsonException)
        {
            // 非 JSON 则按纯文本
        }

        // Missing or empty JSON text, or "role:" with nothing after the colon, stops here before
        // any unlock, registration or bubble.
        if (string.IsNullOrWhiteSpace(text)) return;

        // 插话可携带 unlock_choice_id，解锁曾经被锁住的玩家选项。
        if (!string.IsNullOrWhiteSpace(unlockChoice))
            _dualStage?.RegisterUnlockedChoiceId(unlockChoice);

        // The display name falls back from speaker to role id, then to the fixed companion label,
        // before going through NameOf.
        var displaySpeaker = NameOf(!string.IsNullOrWhiteSpace(speaker) ? speaker : !string.IsNullOrWhiteSpace(roleId) ? roleId : "同行伙伴");
        // The role id may be empty here; the lookup also receives the display name.
        var profile = ContentDialogueDualStage.FindProfile(roleId, displaySpeaker);
        // 把伙伴登记为双舞台可插话角色。
        _dualStage?.RegisterUnlockedInterject(roleId, displaySpeaker, profile);

        // 伴侣插话走漫画气泡。
        TryShowWorldCompanionBubble(new ContentCompanionBanterDto
        {
            RoleId = roleId,
            Speaker = displaySpeaker,
            Text = text,
            Tone = string.IsNullOrWhiteSpace(tone) ? null : tone,
        });
    }

    /// <summary>公开入口：逐条弹伴侣漫画气泡并登记插话角色。</summary>
    public void ShowCompanionBanters(IReadOnlyList<ContentCompanionBanterDto> banters)
    {
        // A null or empty list is a no-op.
        if (banters == null || banters.Count == 0) return;
        foreach (var b in banters)
        {
            // Entries with blank text are skipped completely and are neither shown nor registered.
            // The bubble gets the DTO as given, and only registration uses the NameOf display
            // name, which falls back to RoleId when Speaker is blank.
            if (b == null || string.IsNullOrWhiteSpace(b.Text)) continue;
            TryShowWorldCompanionBubble(b);
            var displaySpeaker = NameOf(string.IsNullOrWhiteSpace(b.Speaker) ? b.RoleId : b.Speaker);
            var profile = ContentDialogueDualStage.FindProfile(b.RoleId, displaySpeaker);
            _dualStage?.RegisterUnlockedInterject(b.RoleId, displaySpeaker, profile);
        }
    }

    public override void _Process(double delta)
    {
        // While the bar is closed, no per-frame work runs.
        if (!_open) return;
        // 战斗中隐藏对白栏，战斗结束后恢复。
        var inBattle = !_inBattleScoped && UIManager.Instance?.IsInBattleForUi() == true;
        _overlayRoot.Visible = !inBattle;
        if (inBattle) return;
        // 游戏画布尺寸变化时需重算布局。
        if (_gameSize != new Vector2I(UIManager.GAME_W, UIManager.GAME_H)) Relayout();
        // While a movie subtitle is active, only its reveal advances; backlog, choice scrolling,
        // countdown, tremble and auto-advance are all skipped.
        if (_movieSubtitleActive)
        {
            TickTypewriter((float)delta);
            return;
        }
        // An open backlog freezes everything below, including the typewriter and the choice
        // countdown.
        if (_backlogOpen) return;
        // The selection flag is consumed once, so a keyboard change scrolls the list on the next
        // frame only.
        if (_selectionChanged)
        {
            EnsureChoiceVisible(_selected);
            _selectionChanged = false;
        }

        // The countdown ticks before the _advance check, so it runs while a choice is pending even
        // when no line awaits advancing.
        TickChoiceTimeoutBar((float)delta);

        // Tremble moves the text by at most 1.4 units horizontally and 0.9 vertically around
        // _textBasePos. Different sine and cosine rates keep the motion from tracing a straight
        // line.
        if (_emotionStyle == "tremble" && _style == "window")
        {
            _trembleElapsed += (float)delta;
            float shkX = Mathf.Sin(_trembleElapsed * 38f) * 1.4f;
            float shkY = Mathf.Cos(_trembleElapsed * 44f) * 0.9f;
            // 底座取文字初始布局 + 正弦偏移，避免与 Relayout 打架
            _text.Position = _textBasePos + OfficialSkinPresets.Vec(shkX, shkY);
        }

        // The typewriter, auto mode and player auto/skip only run while a line is awaiting
        // _advance.
        if (_advance == null) return;
        TickTypewriter((float)delta);
        if (_auto)
        {
            // Auto mode counts rendered frames, not seconds. It resolves only once _autoDuration
            // frames have passed and Typing is false.
            _autoFrames++;
            if (_autoFrames >= _autoDuration && !Typing) _advance.TrySetResult();
        }
        TickPlayerAutoAndSkip((float)delta);
    }

    /// <summary>
    /// 打字机：逐字揭示，标点处停顿加长；每打出 3 个汉字触发一次轻点击音。
    /// </summary>
    private void TickTypewriter(float dt)
    {
        // Once everything is revealed, nothing runs, so the cooldown does not drift negative
        // between lines.
        if (_shown >= _total) return;
        _typeCooldown -= dt;
        // The loop lets one long frame reveal several characters. With the 0.028 s interval and a
        // 0.1 s frame, the cooldown goes -0.1, -0.072, -0.044, -0.016, +0.012, so four characters
        // appear.
        while (_shown < _total && _typeCooldown <= 0f)
        {
            _shown++;
            _text.SetRevealChars(_shown);
            // If _plainRevealText is shorter than _total, '\0' stands in; it counts as neither
            // punctuation nor hanzi.
            var revealedChar = _shown - 1 < _plainRevealText.Length ? _plainRevealText[_shown - 1] : '\0';
            bool heavyPunct = revealedChar is '，' or '。' or '？' or '！' or '；' or '…' or ',' or '.' or '?' or '!' or ';';
            var interval = _emotionStyle switch
            {
                "whisper" => 0.052f,
                "fury" => 0.018f,
                "tremble" => 0.038f,
                _ => 0.028f,
            };
            // Punctuation stretches the pause 2.8 times; in the default style that means 0.028 ×
            // 2.8 = 0.0784 s after '。' or '.'.
            _typeCooldown += heavyPunct ? interval * 2.8f : interval;

            // 中文字符进度点：每 3 字触 1 音，门限防连跳
            bool isHanzi = revealedChar >= 0x4E00 && revealedChar <= 0x9FFF;
            // Only characters in the CJK Unified Ideographs range U+4E00–U+9FFF advance the click
            // counter; Latin letters, kana and punctuation do not.
            if (isHanzi)
            {
                _typeHanziCount++;
                if (_typeHanziCount >= 3)
                {
                    _typeHanziCount = 0;
                    var tick = Time.GetTicksMsec();
                    // The counter resets even when the 80 ms gate suppresses the sound. A burst of
                    // many hanzi in one frame therefore plays at most one click.
                    if (tick - _lastTypeSfxMs >= 80)
                    {
                        _lastTypeSfxMs = tick;
                        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
                    }
                }
            }
        }
    }

    public void ApplyPortraitMoodOverride(string? mood, string? side, string? eyeGlowHex, string? eyeOffsetUv)
    {
        // When the dual stage is active, the mood goes to the seat chosen by side; side is used
        // only on this path.
        if (_dualStage is { IsActive: true })
        {
            _dualStage.ApplySeatPortraitMood(mood, side, eyeGlowHex, eyeOffsetUv);
            return;
        }
        // Otherwise the single portrait is used; a missing or freed portrait makes this a no-op.
        if (_portrait is null || !GodotObject.IsInstanceValid(_portrait)) return;
        ContentDarkCinemaOverlay.ApplyPortraitMood(_portrait, mood, eyeGlowHex, eyeOffsetUv, this);
    }

    private void ApplyEmotionTypography(string style)
    {
        // Only font size and default colour change. Unrecognised styles fall to the default case,
        // and fury alone gets the larger size of 18.
        switch (style)
        {
            case "whisper":
                _text.SetFontSize(16);
                _text.SetDefaultColor(OfficialKitAssets.Rgb(0xB8C6E0, 255));
                break;
            case "fury":
                _text.SetFontSize(18);
                _text.SetDefaultColor(OfficialKitAssets.Rgb(OptionQuestGoldRgb, 255));
                break;
            case "tremble":
                _text.SetFontSize(16);
                _text.SetDefaultColor(OfficialKitAssets.Rgb(0xF5EED8, 255));
                break;
            default:
                // 默认与颤抖共用同一柔和白。
                _text.SetFontSize(16);
                _text.SetDefaultColor(OfficialKitAssets.Rgb(0xF5EED8, 255));
                break;
        }
    }

    /// <summary>
    /// Four steps lasting 0.045 + 0.045 + 0.040 + 0.05 = 0.18 s in total jitter the box and then
    /// return it to the position read at call time.
    /// </summary>
    private void TriggerFuryBoxMicroShake()
    {
        if (_back is null || !GodotObject.IsInstanceValid(_back)) return;
        var basePos = _back.Position;
        var tw = CreateTween();
        tw.TweenProperty(_back, "position", basePos + OfficialSkinPresets.Vec(3f, -2f), 0.045);
        tw.TweenProperty(_back, "position", basePos + OfficialSkinPresets.Vec(-3f, 2f), 0.045);
        tw.TweenProperty(_back, "position", basePos + OfficialSkinPresets.Vec(2f, -1f), 0.040);
        tw.TweenProperty(_back, "position", basePos, 0.05);
    }

    // ==================== 阴阳朱批红色批注卡 ====================

    private void ShowOrHideRedAnnotation(string annotation, string sealStyle)
    {
        // A blank annotation hides the card instead of showing an empty one.
        if (string.IsNullOrWhiteSpace(annotation))
        {
            HideRedAnnotation();
            return;
        }

        // The card and its label are built once and reused. Both ignore the mouse, so clicks pass
        // through to the dialogue beneath.
        if (_redAnnoCard is null || !GodotObject.IsInstanceValid(_redAnnoCard))
        {
            _redAnnoCard = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_overlayRoot,
                "YinYangRedAnnotationCard", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _redAnnoCard.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084");
            _redAnnoCard.StretchFlag = 3;
            _redAnnoCard.PatchMargins = OfficialSkinPresets.LightPanelPatch;
            _redAnnoCard.AlphaByte = 248;
            _redAnnoCard.BlockInput = false;
            _redAnnoCard.MouseFilter = Control.MouseFilterEnum.Ignore;
            _redAnnoLabel = OfficialModalHelper.CreateRichLabel(_redAnnoCard, "RedAnnotationText",
                10f, 6f, 280f, 28f, string.Empty, 16, 1, false, 0xFF0000, 0);
            _redAnnoLabel.VerticalBoundAlign = 1;
            _redAnnoLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        }

        // Only "yang" and "yin" get a stamped seal and its 46-unit padding; any other style gets
        // the generic prefix.
        bool isStampedSeal = sealStyle is "yang" or "yin";
        string annoText = (sealStyle switch { "yang" => "【阳批】", "yin" => "【阴批】", _ => "【朱批】" }) + annotation;
        float cardPadL = isStampedSeal ? 46f : 0f;
        // The estimated width is length × 17.5 + 34 + padding. A 4-character prefix plus a
        // 10-character note gives 14 × 17.5 + 34 = 279 with no seal. That width is then clamped
        // between BoxHeight and the smaller of BacklogWindowH and max(260, box width − 180).
        float cardW = System.Math.Clamp(annoText.Length * 17.5f + 34f + cardPadL,
            BoxHeight, Mathf.Min(BacklogWindowH, System.MathF.Max(260f, _windowBoxRect.Size.X - 180f)));
        // The height grows from 38 to 52 only when the clamp cut the estimated width.
        float boundH = annoText.Length * 17.5f + 34f + cardPadL > cardW ? 52f : 38f;
        // The left limit moves 158 units right when the name label is visible.
        float posX = (_name is not null && _name.Visible)
            ? _windowBoxRect.Position.X + 158f
            : _windowBoxRect.Position.X + 16f;
        // Raising maxX to at least posX keeps the Clamp below from getting a minimum above its
        // maximum.
        float maxX = Mathf.Max(posX, _windowBoxRect.End.X - cardW - 18f);
        // The card prefers sitting 22 units inside the box's right edge, kept within [posX, maxX].
        float x = System.Math.Clamp(_windowBoxRect.End.X - cardW - 22f, posX, maxX);
        // The card sits 16 units above the box, but its top never goes above y = 28.
        float y = System.MathF.Max(28f, _windowBoxRect.Position.Y - boundH - 16f);
        OfficialSkinPresets.ApplyBox(_redAnnoCard, x, y, cardW, boundH);
        // With the pivot at the centre, the −2.4° tilt turns the card about its middle.
        _redAnnoCard.PivotOffset = OfficialSkinPresets.Vec(cardW * 0.5f, boundH * 0.5f);
        _redAnnoCard.RotationDegrees = -2.4f;
        _redAnnoCard.RefreshVisual();

        if (_redAnnoLabel != null)
        {
            // The label width leaves room for the seal padding, with a floor of 120.
            float labelPadL = cardW - 20f - cardPadL;
            float labelH = System.MathF.Max(24f, boundH - 12f);
            _redAnnoLabel.BoundHeight = labelH;
            OfficialSkinPresets.ApplyBox(_redAnnoLabel, 10f, 6f, System.MathF.Max(120f, labelPadL), labelH);
            _redAnnoLabel.SetContent(OfficialSkinPresets.WrapColor(0xFF0000, annoText, "#D"));
        }

        if (isStampedSeal)
        {
            // The seal sprite is created lazily. If the PNG fails to load, the card shows without
            // a stamp and later calls try again.
            if (_redAnnoSeal is null || !GodotObject.IsInstanceValid(_redAnnoSeal))
            {
                var stamp = ContentCinematicAtoms.TryLoadClassicUiPng(
                    "经典风格/aigc_phase25/yinyang_verdict_seal.png");
                if (stamp is not null)
                {
                    // Scaling makes the stamp about 0.9 of the card height on each axis; Max(1)
                    // prevents division by zero for a zero-size texture.
                    float stampD = boundH * 0.9f;
                    _redAnnoSeal = new Sprite2D
                    {
                        Name = "RedAnnoSealStamp",
                        Texture = stamp,
                        Scale = OfficialSkinPresets.Vec(stampD / Mathf.Max(1f, stamp.GetWidth()), stampD / Mathf.Max(1f, stamp.GetHeight())),
                        Modulate = OfficialKitAssets.Rgb(0xFFFFFF, 235),
                    };
                    _redAnnoCard.AddChild(_redAnnoSeal);
                }
            }

            if (_redAnnoSeal is not null && GodotObject.IsInstanceValid(_redAnnoSeal))
            {
                // The seal is repositioned on every call because card width and height change with
                // each annotation.
                _redAnnoSeal.Position = OfficialSkinPresets.Vec(cardW - 24f, boundH * 0.5f);
                _redAnnoSeal.Visible = true;
            }
        }
        else if (_redAnnoSeal is not null && GodotObject.IsInstanceValid(_redAnnoSeal))
        {
            _redAnnoSeal.Visible = false;
        }

        // Killing the old tween lets a new annotation restart cleanly. The card starts 42 units
        // right and fully transparent, then in parallel slides left over 0.24 s and fades in over
        // 0.20 s.
        _redAnnoTween?.Kill();
        _redAnnoCard.Position = OfficialSkinPresets.Vec(x + 42f, y);
        _redAnnoCard.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, 0);
        _redAnnoCard.Visible = true;

        _redAnnoTween = CreateTween();
        _redAnnoTween.SetParallel(true);
        _redAnnoTween.TweenProperty(_redAnnoCard, "position:x", x, 0.24f)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);
        _redAnnoTween.TweenProperty(_redAnnoCard, "modulate:a", 1f, 0.20f);
    }

    private void HideRedAnnotation()
    {
        // The tween is cleared as well, so a later Show starts from scratch; a card that was never
        // built is ignored.
        _redAnnoTween?.Kill();
        _redAnnoTween = null;
        if (_redAnnoCard is not null && GodotObject.IsInstanceValid(_redAnnoCard))
            _redAnnoCard.Visible = false;
    }

    private void ConfigureChoiceTimeout(PresentItemDto item)
    {
        // Every item starts with no countdown, so a previous choice's timer cannot carry over.
        _choiceTimeoutActive = false;
        _choiceTimeoutTotal = 0f;
        _choiceTimeoutRemain = 0f;
        _incensePulseElapsed = 0f;

        // 倒计时样式：缺省为 bar
        string styleRaw = item.Params.TryGetValue("timeout_style", out var ts) && !string.IsNullOrWhiteSpace(ts)
            ? ts.Trim().ToLowerInvariant()
            : "bar";
        _choiceTimeoutStyle = styleRaw;
        _choiceTimeoutLabel = item.Params.TryGetValue("timeout_label", out var lbl) && !string.IsNullOrWhiteSpace(lbl)
            ? lbl.Trim()
            : (_choiceTimeoutStyle == "incense" ? "一炷细香将尽，沉默亦是抉择" : "抉择倒计时");
        // incense_warn_sec is parsed with the invariant culture; a missing, unparsable or negative
        // value falls back to 2.5.
        _incenseWarnSec = item.Params.TryGetValue("incense_warn_sec", out var w)
            && float.TryParse(w, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float ws) && ws >= 0f
            ? ws
            : 2.5f;

        // timeout_sec takes priority. Otherwise an integer timeout is divided by 60, so 150
        // becomes 2.5 seconds.
        float sec = 0f;
        if (item.Params.TryGetValue("timeout_sec", out var sRaw)
            && float.TryParse(sRaw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float parsed)
            && parsed > 0f)
        {
            sec = parsed;
        }
        else if (item.Params.TryGetValue("timeout", out var tRaw)
            && int.TryParse(tRaw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int timeout)
            && timeout > 0)
        {
            sec = timeout / 60f;
        }

        // Durations of 0.05 s or less leave the countdown off; timeout=3 gives exactly 0.05 and no
        // countdown.
        if (sec <= 0.05f) return;

        _choiceTimeoutTotal = sec;
        _choiceTimeoutRemain = sec;
        _choiceTimeoutActive = true;
    }

    private void LayoutChoiceTimeoutBar()
    {
        // The layout call also hides the bar whenever the current item has no countdown.
        if (!_choiceTimeoutActive)
        {
            HideChoiceTimeoutBar();
            return;
        }

        float w = OptionListW;
        float barH = 30f;
        float x = _windowBoxRect.Position.X + 27f;
        float y = _windowBoxRect.End.Y - barH - 32f;
        float labelH = 24f;

        // The canvas and its shader material are built lazily; the material later receives
        // progress, warn and time_sec.
        if (_incenseCanvas is null || !GodotObject.IsInstanceValid(_incenseCanvas))
        {
            _incenseMat = new ShaderMaterial { Shader = new Shader { Code = TangIncenseShaderCode } };
            _incenseCanvas = new ClassicImage
            {
                Name = "TangIncenseBurnCanvas",
                Texture = OfficialKitAssets.GetTexture("res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084"),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Material = _incenseMat,
            };
            _overlayRoot.AddChild(_incenseCanvas);
        }

        if (_incenseLabelRt is null || !GodotObject.IsInstanceValid(_incenseLabelRt))
        {
            _incenseLabelRt = OfficialModalHelper.CreateRichLabel(_overlayRoot, "IncenseTimerLabel",
                x, y - labelH + 6f, w, labelH, string.Empty, 16, 2, true, OptionQuestGoldRgb, 1);
            _incenseLabelRt.MouseFilter = Control.MouseFilterEnum.Ignore;
        }

        // Box geometry is reapplied on every layout call, which overrides the position the label
        // was created with.
        OfficialSkinPresets.ApplyBox(_incenseCanvas, x, y, w, barH);
        _incenseCanvas.Visible = true;
        OfficialSkinPresets.ApplyBox(_incenseLabelRt, x, y - labelH + 8f, w, labelH);
        _incenseLabelRt.Visible = true;
        UpdateChoiceTimeoutVisuals();
    }

    private void TickChoiceTimeoutBar(float dt)
    {
        // The countdown pauses whenever no choice is awaiting a pick.
        if (!_choiceTimeoutActive) return;
        // 仅在等待选项时计时
        if (_pick is null) return;

        // Remaining time is floored at zero so the label never shows a negative value.
        _choiceTimeoutRemain = System.MathF.Max(0f, _choiceTimeoutRemain - dt);
        // 香炉明灭节拍按真实耗时递进。
        _incensePulseElapsed += dt;
        UpdateChoiceTimeoutVisuals();

        // Clearing the active flag first means the error sound and the "timeout" result fire only
        // once; the bar itself stays visible showing 0.0s.
        if (_choiceTimeoutRemain <= 0f)
        {
            _choiceTimeoutActive = false;
            SfxManager.Instance?.PlayOfficialEvent("ui/ui/error_numbers");
            _pick?.TrySetResult("timeout");
        }
    }

    private void UpdateChoiceTimeoutVisuals()
    {
        if (_incenseCanvas is null || _incenseMat is null || _incenseLabelRt is null) return;

        // The ratio runs from 1 (full) down to 0; with 3 of 10 s left it is 0.3. A near-zero total
        // yields 0 instead of dividing.
        float ratio = _choiceTimeoutTotal > 0.001f
            ? Godot.Mathf.Clamp(_choiceTimeoutRemain / _choiceTimeoutTotal, 0f, 1f)
            : 0f;
        // Warning turns on at or below the threshold, 2.5 s by default, and switches both the
        // shader flag and the label colour.
        bool warn = _choiceTimeoutRemain <= _incenseWarnSec;

        _incenseMat.SetShaderParameter("progress", ratio);
        _incenseMat.SetShaderParameter("warn", warn ? 1f : 0f);
        _incenseMat.SetShaderParameter("time_sec", _incensePulseElapsed);

        int labelCol = warn ? 0xF81D1D : OptionQuestGoldRgb;
        string heading = _choiceTimeoutStyle == "incense" ? "【燃香计时】" : "【倒计时】";
        _incenseLabelRt.SetContent(OfficialSkinPresets.WrapColor(labelCol,
            $"{heading}{_choiceTimeoutLabel}  {_choiceTimeoutRemain:F1}s", "#D"));
    }

    private void HideChoiceTimeoutBar()
    {
        _choiceTimeoutActive = false;
        if (_incenseCanvas is not null && GodotObject.IsInstanceValid(_incenseCanvas))
            _incenseCanvas.Visible = false;
        if (_incenseLabelRt is not null && GodotObject.IsInstanceValid(_incenseLabelRt))
            _incenseLabelRt.Visible = false;
    }

    private void Advance()
    {
        // Advancing takes two stages: a press while typing reveals everything via
        // SetRevealChars(-1), and the next press resolves _advance.
        if (Typing) { _shown = _total; _text.SetRevealChars(-1); return; }
        _advance?.TrySetResult();
    }

    /// <summary>
    /// 推进对白（先揭示整段，再 resolve）。仅限内部测试通道调用。
    /// </summary>
    internal void AdvanceForTest()
    {
        // If the first call only finished the reveal, a second call resolves the pending line.
        Advance();
        if (_advance != null && !_advance.Task.IsCompleted)
            Advance();
    }

    private void OnCloseButtonPressed()
    {
        // The close button checks in order: cancel the choice unless the policy is "reject", then
        // the abort confirmation, then end an interjection, then advance.
        if (SuppressInputForAbortConfirm) return;

        if (_pick is not null && _cancelPolicy != "reject")
        {
            _pick.TrySetResult("cancel");
            return;
        }

        if (ContentPlayer.Instance?.RequestAbortWithConfirm() == true) return;

        if (_interjectWait is not null)
        {
            _interjectWait.TrySetResult();
            return;
        }

        Advance();
    }

    /// <summary>用户输入推进影视字幕（左键 / message 区域）；若返回 true 表示已 dismiss。</summary>
    public bool TryAdvanceMovieSubtitleByUser()
    {
        if (!_movieSubtitleActive)
            return false;
        // The first input completes the reveal and returns false; only a later input dismisses.
        if (_shown < _total)
        {
            _shown = _total;
            if (_text is not null && GodotObject.IsInstanceValid(_text))
                _text.SetRevealChars(_total);
            return false;
        }

        // The callback is read before HideMovieSubtitle runs and invoked after it.
        var cb = _onMovieSubtitleDismissed;
        HideMovieSubtitle();
        cb?.Invoke();
        return true;
    }

    private void AdvanceOrDismissMovieSubtitle()
    {
        TryAdvanceMovieSubtitleByUser();
    }

    private void OnMessageInput(InputEvent input)
    {
        if (_backlogOpen) return;
        // Only a left-button press counts; releases and other buttons pass through unhandled.
        if (input is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) return;
        if (_movieSubtitleActive)
        {
            AdvanceOrDismissMovieSubtitle();
            GetViewport()?.SetInputAsHandled();
            return;
        }
        // A pending interjection takes priority over advancing the line.
        if (_interjectWait is not null) { _interjectWait.TrySetResult(); GetViewport()?.SetInputAsHandled(); return; }
        if (_advance is null) return;
        Advance();
        GetViewport()?.SetInputAsHandled();
    }

    // ==================== 键盘与右键输入 ====================
    //
    // 空格/回车推进或确认选项；右键视为放弃/取消。
    public override void _Input(InputEvent input)
    {
        base._Input(input);
        // Input is ignored while the bar is closed, hidden for battle, or suppressed by the abort
        // confirmation.
        if (!_open || !_overlayRoot.Visible || SuppressInputForAbortConfirm) return;
        if (_movieSubtitleActive)
        {
            if (input is InputEventKey { Pressed: true, Echo: false } mk
                && mk.Keycode is Key.Space or Key.Enter or Key.KpEnter)
            {
                AdvanceOrDismissMovieSubtitle();
                GetViewport()?.SetInputAsHandled();
            }
            return;
        }
        // HandleDialogueControlInput gets the first chance at the event and stops further handling
        // when it returns true.
        if (HandleDialogueControlInput(input)) return;
        // A right-click acts only inside the overlay. It ends an interjection, else cancels the
        // choice unless the policy is "reject", else finishes the reveal.
        if (input is InputEventMouseButton rmb && rmb.Pressed && rmb.ButtonIndex == MouseButton.Right)
        {
            if (_overlayRoot.GetGlobalRect().HasPoint(rmb.Position))
            {
                if (_interjectWait is not null) _interjectWait.TrySetResult();
                else if (_pick is not null && _cancelPolicy != "reject") _pick.TrySetResult("cancel");
                else if (Typing) Advance();
                GetViewport()?.SetInputAsHandled();
            }
        }
        if (input is not InputEventKey { Pressed: true, Echo: false } k) return;
        if (k.Keycode is Key.Space or Key.Enter or Key.KpEnter)
        {
            // Space or Enter ends an interjection or confirms the hovered option, then the
            // selected one, then the first unlocked one. When FindIndex returns −1, Max turns it
            // into index 0.
            if (_interjectWait is not null) _interjectWait.TrySetResult();
            else if (_pick is not null && _optionIds.Count > 0) // Space=确认当前选项（同回车）
                _pick.TrySetResult(_optionIds[
                    _hovered >= 0 && _hovered < _optionIds.Count ? _hovered
                    : _selected >= 0 && _selected < _optionIds.Count ? _selected
                    : System.Math.Max(0, _optionUnlocked.FindIndex(u => u))
                ]);
            else Advance();
        }
        else if (k.Keycode == Key.Escape) // Esc：先请求中止确认，未接管时在选项内视为“取消”
        {
            // Esc cancels the choice only when the abort confirmation did not take over and the
            // policy is not "reject".
            if (ContentPlayer.Instance?.RequestAbortWithConfirm() != true
                && _pick is not null && _cancelPolicy != "reject")
                _pick.TrySetResult("cancel");
        }
        else if (_pick is not null && _optionIds.Count > 0 && k.Keycode is Key.Up or Key.Down) // ↑/↓ 循环切换选项
        {
            _hovered = -1;
            // Selection wraps in both directions. With 4 options, Up from 0 gives (0 + 3) % 4 = 3.
            // With nothing selected, Down picks the first and Up the last. Clearing _hovered lets
            // the keyboard choice win on confirm.
            _selected = _selected < 0
                ? (k.Keycode == Key.Down ? 0 : _optionIds.Count - 1)
                : (_selected + (k.Keycode == Key.Down ? 1 : _optionIds.Count - 1)) % _optionIds.Count;
            ApplyChoiceSelection();
            EnsureChoiceVisible(_selected);
            _selectionChanged = true;
        }
        else return;
        // Only keys that matched a branch above are marked handled; any other key returned
        // earlier.
        GetViewport()?.SetInputAsHandled();
    }
}
