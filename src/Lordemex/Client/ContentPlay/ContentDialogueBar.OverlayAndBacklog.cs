using System;
using System.Threading.Tasks;
using DORSAREN.UI;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.ContentProcess;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay;

public partial class ContentDialogueBar
{
    /// <summary>
    /// Above the screen curtain (100) so window lines stay readable during a fade, below the abort
    /// confirm layer (110).
    /// </summary>
    private const int DialogueLayerOrder = 101;
    /// <summary>Seconds the player auto mode waits once typing and voice-over have finished.</summary>
    private const float PlayerAutoDelaySec = 1.2f;
    /// <summary>
    /// This is the vertical space added after each backlog row's height.
    /// </summary>
    private const float BacklogRowGap = 6f;
    /// <summary>
    /// A row with a voice key narrows its text by this width plus 6 to make room for the replay
    /// button.
    /// </summary>
    private const float BacklogReplayBtnW = 52f;

    /// <summary>
    /// This keeps the previous Ctrl state, so the button visuals are refreshed only when Ctrl
    /// changes, not on every tick.
    /// </summary>
    private bool _ctrlSkipHeldLast;

    /// <summary>最近挂出的对白条（全局查询“对白是否打开”用）。</summary>
    public static ContentDialogueBar? ActiveInstance { get; private set; }

    /// <summary>中断二次确认弹出期间为 true：对白条及剧情面板不响应推进输入。</summary>
    public static bool SuppressInputForAbortConfirm { get; set; }

    public bool IsOpen => _open;

    /// <summary>正在等待玩家推进/抉择/插话的对白会挡住演播开始；字幕模式不挡。</summary>
    public bool IsBlockingMovieStart =>
        _open && !_movieSubtitleActive && (_advance != null || _pick != null || _interjectWait != null);

    /// <summary>
    /// Skipping sets _shown to _total, which ends typing at once.
    /// </summary>
    private bool Typing => _shown < _total;

    /// <summary>
    /// The most recently attached bar becomes ActiveInstance and replaces any earlier one.
    /// </summary>
    public static ContentDialogueBar Attach(Node host)
    {
        var bar = new ContentDialogueBar { Name = "ContentDialogueBar" };
        host.AddChild(bar);
        bar.BuildOverlay();
        ActiveInstance = bar;
        return bar;
    }

    /// <summary>
    /// The static is cleared only when this bar is still the active one. An older bar leaving the
    /// tree therefore cannot clear a newer bar's reference.
    /// </summary>
    public override void _ExitTree()
    {
        if (ReferenceEquals(ActiveInstance, this))
            ActiveInstance = null;
    }

    /// <summary>
    /// PresentChoiceAsync takes inBattleScoped first, so the arguments are reordered here.
    /// </summary>
    public Task<string> PlayChoice(PresentItemDto item, string runId = "", bool inBattleScoped = false)
        => PresentChoiceAsync(inBattleScoped, runId, item);

    private void BuildOverlay()
    {
        var layer = new CanvasLayer { Name = "ContentDialogueLayer", Layer = DialogueLayerOrder };
        AddChild(layer);
        // The overlay starts hidden. It stops mouse input, so while it is shown, clicks do not
        // reach the game below it.
        _overlayRoot = new Control { Name = "ContentDialogueOverlay", MouseFilter = Control.MouseFilterEnum.Stop, Visible = false };
        layer.AddChild(_overlayRoot);
        // Layout uses the fixed game resolution, not the current viewport size.
        _gameSize = new Vector2I(UIManager.GAME_W, UIManager.GAME_H);
        OfficialSkinPresets.ApplyBox(_overlayRoot, 0f, 0f, _gameSize.X, _gameSize.Y);

        // Transparent full-screen catcher: a click anywhere advances the line.
        _scrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_overlayRoot, "DialogueScrim", OfficialSkinPresets.NineSliceScenePath);
        _scrim.FramePaths = Array.Empty<string>();
        _scrim.AlphaByte = 0;
        _scrim.BlockInput = true;
        _scrim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _scrim.RefreshVisual();
        _scrim.GuiInput += OnMessageInput;

        _movieBack = new Control { Name = "DialogueMovieBack", MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _overlayRoot.AddChild(_movieBack);
        _movieUpper = CreateMovieCurtain("DialogueMovieUpper", 0f, MovieUpperHeight);
        // The lower curtain's bottom edge sits exactly at the game height.
        _movieLower = CreateMovieCurtain("DialogueMovieLower", _gameSize.Y - MovieLowerHeight, MovieLowerHeight);

        _portraitHost = new Control { Name = "DialoguePortraitHost", MouseFilter = Control.MouseFilterEnum.Ignore };
        _overlayRoot.AddChild(_portraitHost);
        _dualStage = new ContentDialogueDualStage(_overlayRoot);

        _topShadow = CreateDialogueSkin("DialogueTopShadow", DialogueTopShadowAsset, Vector4I.Zero, false);
        _back = CreateDialogueSkin("DialogueWindowBack", DialogueWindowAsset, DialogueWindowPatch, true);
        // Clicks on the window back advance the line just like clicks on the scrim.
        _back.GuiInput += OnMessageInput;
        _nameplateBg = CreateDialogueSkin("DialogueNameplateBg", DialogueNameplateAsset, DialogueNameplatePatch, false);
        _name = OfficialModalHelper.CreateRichLabel(_overlayRoot, "DialogueSpeakerName", 0f, 0f, NameplateMinW, NameplateH, "", 16, 1, true, OptionQuestGoldRgb, 1);
        _name.Visible = false;

        _text = new RichTextDisplay { Name = "DialogueBodyText", MouseFilter = Control.MouseFilterEnum.Ignore };
        _overlayRoot.AddChild(_text);
        _text.SetFontSize(16);
        _text.SetDefaultColor(OfficialKitAssets.Rgb(0xF5EED8, 255));
        _text.SetFixedWidth(TextWidth);

        _choiceBar = OfficialSkinPresets.EnsureKitChild<OfficialScrollBar>(_overlayRoot, "DialogueChoiceBar", "res://client/scripts/ui/official_kit/OfficialScrollBar.tscn");
        _choices = OfficialSkinPresets.EnsureKitChild<OfficialScrollList>(_overlayRoot, "DialogueChoiceList", "res://client/scripts/ui/official_kit/OfficialScrollList.tscn");
        // One scroll step is one option row plus its gap, so each step moves exactly one option.
        _choices.ScrollStep = OptionRowH + OptionRowGap;
        _choices.BindScrollBar(_choiceBar);
        _choices.Visible = false;
        _choiceBar.Visible = false;

        _closeBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(_overlayRoot, "DialogueCloseBtn", OfficialSkinPresets.ButtonScenePath);
        _closeBtn.FramePaths = OfficialSkinPresets.Frames(DialogueCloseBtnAsset);
        _closeBtn.CaptionText = "";
        _closeBtn.Activated += OnCloseButtonPressed;

        InitDialogueControlsAndBacklog();
    }

    private OfficialNineSlice CreateDialogueSkin(string name, string asset, Vector4I patch, bool blockInput)
    {
        var skin = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_overlayRoot, name, OfficialSkinPresets.NineSliceScenePath);
        skin.FramePaths = OfficialSkinPresets.Frames(asset);
        skin.StretchFlag = 3;
        skin.PatchMargins = patch;
        skin.TileCenter = false;
        skin.BlockInput = blockInput;
        skin.Visible = false;
        skin.RefreshVisual();
        return skin;
    }

    /// <summary>已读键按批次流 id 计算；批次未带流 id 时取表现项的 flow_id，再退到 run id。</summary>
    private static string ResolveEffectiveFlowId(string flowId, PresentItemDto item, string runId)
    {
        if (!string.IsNullOrWhiteSpace(flowId))
            return flowId.Trim();
        if (item.Params.TryGetValue("flow_id", out var itemFlow) && !string.IsNullOrWhiteSpace(itemFlow))
            return itemFlow.Trim();
        // A null runId is treated as empty. When all three sources are blank, the key part is
        // empty.
        return (runId ?? "").Trim();
    }

    private void MarkCurrentLineSeen()
    {
        // Blank keys are never recorded. Keys are trimmed, so copies that differ only in
        // whitespace count as one line.
        if (!string.IsNullOrWhiteSpace(_currentLineKey))
            _seenLineKeys.Add(_currentLineKey.Trim());
    }

    private void OnSayLineStarted()
    {
        // Every new line gets a full auto interval.
        _playerAutoElapsed = 0f;
        UpdateControlButtonsVisual();
    }

    private bool IsCtrlSkipHeld()
        => _open && !_backlogOpen && Input.IsKeyPressed(Key.Ctrl);

    /// <summary>F3 导演台试演：导演浮条在场时快进不区分已读未读。</summary>
    private static bool IsF3TrialModeActive()
    {
        var bar = DirectorNarrativeFloatingBar.Current;
        return bar != null && GodotObject.IsInstanceValid(bar) && bar.Visible
            && !string.IsNullOrEmpty(bar.CurrentSceneKey);
    }

    private void TickPlayerAutoAndSkip(float dt)
    {
        bool ctrl = IsCtrlSkipHeld();
        if (ctrl != _ctrlSkipHeldLast)
        {
            _ctrlSkipHeldLast = ctrl;
            UpdateControlButtonsVisual();
        }
        // The Ctrl visuals are updated before this return, so the button still reflects Ctrl while
        // advancing is blocked.
        if (_advance == null || _backlogOpen || SuppressInputForAbortConfirm || IsAutoPausedForDecision)
            return;

        if (_skipToggleEnabled || ctrl)
        {
            // "快进:已读" stops at the first unread line; Ctrl and the F3 trial skip everything.
            if (!ctrl && !IsF3TrialModeActive() && !IsLineSeen(_currentLineKey))
            {
                NotifyHardStopSkip("unread_line");
                return;
            }
            // The cooldown paces skipping to at most one line per SkipStepIntervalSec.
            _skipStepCooldown -= dt;
            if (_skipStepCooldown > 0f)
                return;
            _skipStepCooldown = SkipStepIntervalSec;
            // The full line is revealed before the wait is released, so a skipped line still
            // finishes on screen.
            _shown = _total;
            _text.SetRevealChars(-1);
            _advance.TrySetResult();
            return;
        }

        // Script-driven auto lines advance on their own duration.
        if (!_playerAutoEnabled || _auto)
            return;
        if (Typing || IsVoiceOverPlaying)
        {
            // The timer is reset while typing or voice-over runs. The delay therefore counts only
            // from the moment both have finished.
            _playerAutoElapsed = 0f;
            return;
        }
        // At 60 fps, dt is about 0.0167, so the 1.2-second wait takes about 72 frames.
        _playerAutoElapsed += dt;
        if (_playerAutoElapsed < PlayerAutoDelaySec)
            return;
        _playerAutoElapsed = 0f;
        _advance.TrySetResult();
    }

    /// <summary>H 开关回看；回看打开时按键不再推进底下的对白。返回 true 表示已处理。</summary>
    private bool HandleDialogueControlInput(InputEvent input)
    {
        if (_backlogOpen)
        {
            // H or Escape closes the backlog. Every other key is also swallowed below.
            if (input is InputEventKey { Pressed: true, Echo: false } bk && bk.Keycode is Key.H or Key.Escape)
                CloseBacklog();
            if (input is InputEventKey)
            {
                GetViewport()?.SetInputAsHandled();
                return true;
            }
            // Mouse input still reaches the backlog window (scroll, close button).
            return input is InputEventMouseButton;
        }
        if (input is InputEventKey { Pressed: true, Echo: false } k && k.Keycode == Key.H)
        {
            OpenBacklog();
            GetViewport()?.SetInputAsHandled();
            return true;
        }
        return false;
    }

    // ==================== 配音 ====================

    private void PlayVoiceOverIfAny(string voKey)
    {
        if (string.IsNullOrWhiteSpace(voKey) || _voPlayer == null || !GodotObject.IsInstanceValid(_voPlayer))
            return;
        var sfx = SfxManager.Instance;
        // When sound effects are off or near silent, the clip is never loaded.
        if (sfx == null || !sfx.IsEnabled || sfx.GetVolume() <= 0.01f)
            return;
        var key = voKey.Trim();
        // Only catalog paths ("a/b/c" or "file:name") name a voice clip; a bare word would resolve to the UI click.
        if (!key.Contains('/') && !key.Contains(':'))
            return;
        var eventPath = SfxManager.ResolveOfficialEventKey(key);
        if (!SfxManager.TryResolveCatalogSample(eventPath, out var bankAssetPath, out var sampleIndex)
            || string.IsNullOrEmpty(bankAssetPath))
        {
            GameLog.D($"[ContentDialogueBar] 配音未命中 vo={key}");
            return;
        }
        // Load or playback errors are logged and swallowed, so a bad clip never interrupts the
        // dialogue.
        try
        {
            var stream = OfficialAudioLoader.LoadFsbStream(bankAssetPath, sampleIndex);
            if (stream == null)
                return;
            _voPlayer.Stop();
            _voPlayer.Stream = stream;
            // The 0 to 100 volume is mapped to a linear gain with a floor of 0.0001, so LinearToDb
            // never receives 0. For example, volume 50 gives 0.5, which is about -6 dB.
            _voPlayer.VolumeDb = Mathf.LinearToDb(Mathf.Clamp(sfx.GetVolume() / 100f, 0.0001f, 1f));
            _voPlayer.Play();
        }
        catch (Exception ex)
        {
            GameLog.D($"[ContentDialogueBar] 配音播放失败 vo={key}: {ex.Message}");
        }
    }

    private void StopVoiceOver()
    {
        if (_voPlayer != null && GodotObject.IsInstanceValid(_voPlayer) && _voPlayer.Playing)
            _voPlayer.Stop();
    }

    // ==================== 回看 ====================

    private void AppendSayToBacklog(string speaker, string text, string redAnnotation, string voKey)
    {
        // Blank lines are not recorded, and null fields are stored as empty strings.
        if (string.IsNullOrWhiteSpace(text))
            return;
        _backlog.Add(new DialogueBacklogEntry(speaker ?? "", text, redAnnotation ?? "", voKey ?? ""));
        // A closed backlog is not rebuilt here.
        if (_backlogOpen)
            RebuildBacklogRows();
    }

    /// <summary>把玩家选中的选项记进回看；超时与取消也各记一行。</summary>
    private void RecordChoicePickedToBacklog(string optionId)
    {
        // A null option id is looked up as an empty string.
        int idx = _optionIds.IndexOf(optionId ?? "");
        string label = idx >= 0 && idx < _optionDisplayLabels.Count
            ? _optionDisplayLabels[idx]
            : optionId switch
            {
                "timeout" => "（沉默未答）",
                "cancel" => "（放弃抉择）",
                _ => "",
            };
        // An unknown id with no label adds nothing to the backlog.
        if (string.IsNullOrWhiteSpace(label))
            return;
        AppendSayToBacklog(ResolvePlayerDisplayName(), "【抉择】" + label, "", "");
    }

    private void RebuildBacklogRows()
    {
        if (_backlogList == null || !GodotObject.IsInstanceValid(_backlogList))
            return;
        // Rows are rebuilt from scratch each time. Old rows are detached before QueueFree, so they
        // stop being children right away.
        foreach (var node in _backlogRowNodes)
        {
            if (GodotObject.IsInstanceValid(node))
            {
                node.GetParent()?.RemoveChild(node);
                node.QueueFree();
            }
        }
        _backlogRowNodes.Clear();

        var entries = _backlog.Snapshot();
        float listW = _backlogList.Size.X;
        float y = 2f;
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            bool hasVo = !string.IsNullOrWhiteSpace(entry.VoKey);
            // For example, a 400-wide list with a voice key gives 400 - 8 - 58 = 334. The text
            // width never drops below 80.
            float textW = MathF.Max(80f, listW - 8f - (hasVo ? BacklogReplayBtnW + 6f : 0f));

            var row = new Control { Name = "BacklogRow" + i, MouseFilter = Control.MouseFilterEnum.Pass };
            _backlogList.ContentRoot.AddChild(row);
            _backlogRowNodes.Add(row);

            var body = string.IsNullOrWhiteSpace(entry.Speaker)
                ? entry.Text
                : OfficialSkinPresets.WrapColor(OptionQuestGoldRgb, entry.Speaker + "：", "#D") + entry.Text;
            if (!string.IsNullOrWhiteSpace(entry.RedAnnotation))
                body += "\n" + OfficialSkinPresets.WrapColor(0xFF4040, "【朱批】" + entry.RedAnnotation, "#D");

            var txt = new RichTextDisplay { Name = "BacklogText", MouseFilter = Control.MouseFilterEnum.Ignore };
            row.AddChild(txt);
            txt.SetFontSize(16);
            txt.SetDefaultColor(OfficialKitAssets.Rgb(0xF5EED8, 255));
            txt.SetFixedWidth(textW);
            txt.SetText(body);
            // A row is at least 24 high, which matches the replay button's height.
            float rowH = MathF.Max(24f, Mathf.Ceil(txt.ContentHeight) + 4f);
            txt.SetHeight(rowH);
            txt.Position = OfficialSkinPresets.Vec(4f, 2f);
            txt.Size = OfficialSkinPresets.Vec(textW, rowH);

            if (hasVo)
            {
                var voKey = entry.VoKey;
                var replay = OfficialModalHelper.CreatePresetButton(row, "BacklogReplayBtn", "重听",
                    listW - BacklogReplayBtnW - 4f, 0f, BacklogReplayBtnW, 24f, () =>
                    {
                        PlayVoiceOverIfAny(voKey);
                        BacklogVoiceReplayRequested?.Invoke(voKey);
                    }, false);
                replay.FontSize = 14;
            }

            OfficialSkinPresets.ApplyBox(row, 0f, y, listW, rowH);
            y += rowH + BacklogRowGap;
        }

        // The height includes the trailing gap after the last row. It is 0 when the list is empty.
        float contentH = entries.Count > 0 ? y : 0f;
        _backlogList.PrecomputedContentHeight = contentH;
        _backlogList.SyncStaticChildrenVisibility();
        _backlogList.RefreshScrollMetrics();
        // The newest line is at the bottom, so the view opens scrolled to the end.
        _backlogList.ScrollToOffset(MathF.Max(0f, contentH - _backlogList.Size.Y));

        if (_backlogEmptyLabel != null && GodotObject.IsInstanceValid(_backlogEmptyLabel))
            _backlogEmptyLabel.Visible = entries.Count == 0;
        if (_backlogStatusLabel != null && GodotObject.IsInstanceValid(_backlogStatusLabel))
            _backlogStatusLabel.SetContent(entries.Count > 0 ? $"共 {entries.Count} 条记录" : string.Empty);
    }
}
