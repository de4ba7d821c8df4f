/*
 * Shows an NPC conversation in a fixed-position box with a nameplate, a portrait, a scrolling text
 * area and a list of choices. OpenDialogue marks a request as pending and asks DialogueClient for
 * it. OnDialogueResponseReceived accepts the reply only while the panel is open or pending, then
 * RenderDialogue lays out the text, rebuilds the option rows and selects row 0. Mouse, arrow keys,
 * Enter/Space and digit keys drive selection, and the chosen OptionIds entry goes back through
 * DialogueClient.SendChoice. Each frame _Process closes the panel once the party leader is missing
 * or further than MaxDialogueDist from the NPC, and OnClosed resets all shared state.
 */
using Godot;
using System;
using System.Collections.Generic;
using Lordemex.Contracts;
using DORSAREN.UI.OfficialKit;
using OM = global::DORSAREN.UI.OfficialKit.OfficialModalHelper;
using OSP = global::DORSAREN.UI.OfficialKit.OfficialSkinPresets;

/// <summary>
/// NPC 对话窗格。
/// </summary>
public partial class DialoguePanel : BasePanel
{
    /// <summary>
    /// Used by _Ready only when WindowId has not already been given a positive value.
    /// </summary>
    public const int WINDOW_ID = 25;

    private const float BoxWidth = 688f;
    private const float BoxHeight = 220f;
    /// <summary>
    /// Height of the band above the box that holds the nameplate. WinHeight equals BoxHeight plus
    /// this value (220 + 27 = 247), so the box frame starts at local y 27.
    /// </summary>
    private const float HeaderOverhangH = 27f;
    private const float WinWidth = 688f;
    private const float WinHeight = 247f;
    private const float NameplateMinW = 121f;
    private const float NameplateH = 28f;
    private const float NameplateX = 63f;
    private const float CloseBtnX = 660f;
    private const float TextX = 27f;
    private const float TextW = 626f;
    private const float ScrollX = 664f;
    private const float ScrollBarW = 14f;
    private const float OptionLeftX = 24f;
    private const float OptionListW = 634f;
    private const float OptionRowH = 28f;
    private const float OptionRowGap = 2f;
    /// <summary>
    /// Largest distance between the party leader and the NPC's scaled position that _Process allows
    /// before it closes the dialogue.
    /// </summary>
    private const float MaxDialogueDist = 400f;

    private static readonly Vector4I DlgBgPatch = new(20, 9, 29, 17);
    private static readonly Vector4I DlgNameBgPatch = new(24, 4, 24, 4);
    private static readonly Vector4I DlgSelectPatch = new(24, 6, 48, 6);
    private static readonly Vector4I DlgScrollTrackPatch = new(2, 6, 2, 6);
    private static readonly Vector4I DlgScrollThumbPatch = new(2, 8, 2, 8);

    private const string DlgBgAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_对话框_bg2.tcp";
    private const string DlgShadowAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_对话框投影_bg.tcp";
    private const string DlgNameBgAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_名字底板.tcp";
    private const string DlgCloseBtnAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/btn_关闭.tcp";
    private const string DlgOptionSelectAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_选中.tcp";
    private const string DlgScrollUpAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/btn_对话框_上箭头.tcp";
    private const string DlgScrollDownAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/btn_对话框_下箭头.tcp";
    private const string DlgScrollBgAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/sld_对话框_bg.tcp";
    private const string DlgScrollThumbAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/sld_对话框.tcp";
    private const string DlgOptionBulletAsset = "res://client/assets/经典风格/官服新版经典/image/对话-任务.tcp";

    private const int OptionNormalRedRgb = 0x00FF4040;
    private const int OptionQuestGoldRgb = 0x00FFD966;
    private const int OptionHoverYellowRgb = 0x00FFFF66;

    /// <summary>
    /// -1 means no NPC. _Process and FindCurrentNpcMeta both skip their work while it is negative.
    /// </summary>
    private int _interactingNpcId = -1;
    private int _sceneId = -1;
    private string _currentNpcName = "";
    /// <summary>
    /// Last portrait key that loaded a texture. It is cleared on every open, so as a fallback it
    /// only reuses a key found for an earlier response in the same conversation.
    /// </summary>
    private string _cachedNpcModel = "";
    /// <summary>
    /// True between OpenDialogue sending a request and the reply arriving. It blocks a second
    /// OpenDialogue and lets the first reply in even though IsOpen is still false.
    /// </summary>
    private bool _isPendingOpen = false;
    private NpcDialogueResponse? _currentResponse;
    private int _selectedIdx = 0;
    private int _hoveredIdx = -1;

    /// <summary>
    /// These four lists run in parallel, one entry per option row, in the same order as
    /// response.Options. ClearOptions empties them together.
    /// </summary>
    private readonly List<OfficialButton> _optionButtons = new();
    private readonly List<OfficialNineSlice> _optionSelectBgs = new();
    private readonly List<OfficialRichText> _optionLabels = new();
    private readonly List<bool> _optionHighlights = new();
    private int _optionCount = 0;

    private Texture2D? _currentPortraitTex;
    private Node2D? _portraitHost;
    private Sprite2D? _portraitSprite;
    private OfficialNineSlice? _bgFrame;
    private OfficialNineSlice? _topShadow;
    private OfficialNineSlice? _nameplateBg;
    private OfficialRichText? _npcNameLabel;
    private OfficialButton? _closeBtn;
    private OfficialScrollList? _textScroll;
    private OfficialScrollBar? _textScrollBar;
    private OfficialRichText? _dialogueText;
    private OfficialScrollList? _optionList;
    private OfficialScrollBar? _optionScrollBar;

    public static DialoguePanel? Instance { get; private set; }

    public static bool IsOpen { get; private set; } = false;

    protected override bool ShowTierBorder => false;

    protected override bool ShowTierBackground => false;

    public override void _Ready()
    {
        if (WindowId <= 0) WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = false;
        IsCloseable = true;
        CloseOnEsc = true;
        base._Ready();

        GetNodeOrNull<CanvasItem>("TierBackground")?.Hide();
        GetNodeOrNull<CanvasItem>("TierBorderOverlay")?.Hide();

        Instance = this;
        Visible = false;

        BuildUI();
        Relayout();
        // The deferred call repeats the layout at idle time in the current frame, when the
        // viewport size or UIManager may be available, in case the immediate pass used fallback
        // sizes.
        CallDeferred(MethodName.Relayout);

        GameLog.D("[DialoguePanel] CDlgNPC2019 初始化完成");
    }

    public override void _ExitTree()
    {
        if (Instance == this)
            Instance = null;
        base._ExitTree();
    }

    public override void Relayout()
    {
        // Outside the tree there is no viewport, so the size is zero and the fallbacks below
        // choose GAME_W/GAME_H.
        Vector2 vp = IsInsideTree() ? GetViewportRect().Size : Vector2.Zero;
        float w = UIManager.Instance != null ? UIManager.GAME_W : (vp.X > 200f ? vp.X : UIManager.GAME_W);
        float h = UIManager.Instance != null ? UIManager.GAME_H : (vp.Y > 200f ? vp.Y : UIManager.GAME_H);
        // Centres the box and keeps an 8 px margin. For w=1024: round((1024-688)/2)=168, clamped
        // to [8, 328], so left=168.
        float left = Mathf.Clamp(Mathf.Round((w - BoxWidth) * 0.5f), 8f, MathF.Max(8f, w - BoxWidth - 8f));
        // Places the box around y 230 on a 500-high screen, moving down half of any extra height.
        // For h=768: 230+134=364, within [160, 532]. Subtracting the overhang then gives
        // panelTop=337, and 337+247 stays inside h-8.
        float boxTop = Mathf.Clamp(Mathf.Round(230f + (h - 500f) * 0.5f), 160f, MathF.Max(160f, h - BoxHeight - 16f));
        float panelTop = MathF.Max(8f, boxTop - HeaderOverhangH);
        if (panelTop + WinHeight > h - 8f) panelTop = MathF.Max(8f, h - WinHeight - 8f);

        AnchorLeft = 0f;
        AnchorTop = 0f;
        AnchorRight = 0f;
        AnchorBottom = 0f;
        OSP.ApplyBox(this, left, panelTop, WinWidth, WinHeight);
        // The portrait's y depends on this panel's Position, so the portrait is placed again after
        // every move.
        UpdatePortraitTransform();
    }

    /// <summary>
    /// Shows the panel at once, without a request and without setting _isPendingOpen. Because
    /// IsOpen is already true, a later OnDialogueResponseReceived is still accepted and fills the
    /// content.
    /// </summary>
    public void PrepareForAutoNav(int sceneId, int npcId)
    {
        _sceneId = sceneId;
        _interactingNpcId = npcId;
        _cachedNpcModel = "";
        _selectedIdx = 0;
        _hoveredIdx = -1;
        IsOpen = true;
        Visible = true;
        Relayout();
        GameLog.D($"[DialoguePanel] 自动寻路开对话框 scene={sceneId} npcId={npcId}");
    }

    public void OpenDialogue(int sceneId, int npcId)
    {
        // Only one conversation can be open or awaiting a reply at a time. A second request is
        // dropped rather than queued.
        if (IsOpen || _isPendingOpen)
        {
            GameLog.D("[DialoguePanel] 已有对话开启或待确认, 忽略");
            return;
        }
        _sceneId = sceneId;
        _interactingNpcId = npcId;
        _cachedNpcModel = "";
        _selectedIdx = 0;
        _hoveredIdx = -1;
        _isPendingOpen = true;

        GameLog.D($"[DialoguePanel] 请求对话 scene={sceneId} npcId={npcId}");
        DialogueClient.Instance?.RequestDialogue(sceneId, npcId);
    }

    public void CloseDialogue()
    {
        // Clearing the pending flag first means that a reply still in flight is later rejected by
        // OnDialogueResponseReceived, even when the panel was never shown.
        _isPendingOpen = false;
        if (!IsOpen && !Visible)
            return;
        OnCloseRequested();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        IsOpen = true;
        Relayout();
    }

    public override void OnClosed()
    {
        _isPendingOpen = false;
        base.OnClosed();
        // Must run before ResetDialogueState, which sets _sceneId and _interactingNpcId back to
        // -1.
        NpcManager.Instance?.EndDialogueFacing(_sceneId, _interactingNpcId);
        ResetDialogueState();
        GameLog.D("[DialoguePanel] 关闭对话");
    }

    public override void DiscardTransientState()
    {
        ResetDialogueState();
    }

    private void ResetDialogueState()
    {
        IsOpen = false;
        _interactingNpcId = -1;
        _sceneId = -1;
        _currentResponse = null;
        _currentNpcName = "";
        _cachedNpcModel = "";
        _hoveredIdx = -1;
        _currentPortraitTex = null;
        // The portrait nodes may already have been freed, for example during tree teardown, so
        // each one is checked before it is touched.
        if (_portraitSprite != null && GodotObject.IsInstanceValid(_portraitSprite))
            _portraitSprite.Texture = null;
        if (_portraitHost != null && GodotObject.IsInstanceValid(_portraitHost))
            _portraitHost.Visible = false;
        ClearOptions();
    }

    /// <summary>
    /// 收到服务端对话应答后调用：name | model | text | 选项列表。
    /// </summary>
    public void OnDialogueResponseReceived(NpcDialogueResponse response)
    {
        // Drops replies that arrive after a close or with no request made. A null response is also
        // ignored and leaves the pending flag set.
        if ((!IsOpen && !_isPendingOpen) || response == null) return;
        _isPendingOpen = false;
        if (!IsOpen)
        {
            IsOpen = true;
            Visible = true;
        }
        Relayout();

        NpcManager.Instance?.BeginDialogueFacing(_sceneId, _interactingNpcId);
        _currentResponse = response;
        // An empty or whitespace server name falls back to the NPC metadata name. If that is also
        // missing, the name is empty and UpdateNpcNameplate hides the nameplate.
        _currentNpcName = string.IsNullOrWhiteSpace(response.Name)
            ? (FindCurrentNpcMeta()?.Name ?? "")
            : response.Name.Trim();

        RenderDialogue(response);

        GameLog.D($"[DialoguePanel] 渲染对话 name='{_currentNpcName}' model='{response.Model}' options={response.Options?.Length ?? 0}");
    }

    private void RenderDialogue(NpcDialogueResponse response)
    {
        UpdateNpcNameplate(_currentNpcName);
        UpdatePortraitVisual(response);

        bool hasOptions = response.Options != null && response.Options.Length > 0;
        // Content area in panel coordinates: top 27+14=41, bottom 220+27-12=235, height 194.
        float contentTop = HeaderOverhangH + 14f;
        float contentBottom = BoxHeight + HeaderOverhangH - 12f;
        float contentHeight = contentBottom - contentTop;
        if (_dialogueText != null && _textScroll != null)
        {
            _dialogueText.Display?.SetCurrentSceneId(SceneManager.Instance?.CurrentSceneId ?? 0);
            // Sets the width to TextW before SetContent so the text wraps at that width. The
            // Size.Y read next is then the wrapped height.
            OSP.ApplyBox(_dialogueText, 0f, 0f, TextW, OptionLeftX);
            _dialogueText.SetContent(response.Text ?? "");

            float textH = MathF.Max(26f, _dialogueText.Size.Y + 4f);
            // With options, the text area is 26 to 68 px high, so the option list keeps most of
            // the box. Without options, it takes the full 194. Example: text 100 px tall gives
            // textH=104, viewport 68, and needBar is true because 104 > 70.
            float viewportH = hasOptions ? Mathf.Clamp(textH, 26f, 68f) : contentHeight;
            bool needBar = textH > viewportH + 2f;
            // When no scrollbar is needed, the text area is 10 px wider and uses part of the space
            // the bar would occupy.
            OSP.ApplyBox(_textScroll, TextX, contentTop, needBar ? TextW : (TextW + 10f), viewportH);
            if (_textScrollBar != null)
            {
                OSP.ApplyBox(_textScrollBar, ScrollX, contentTop, ScrollBarW, viewportH);
                _textScrollBar.Visible = needBar;
            }
            _textScroll.PrecomputedContentHeight = MathF.Max(viewportH, textH);
            _textScroll.SyncStaticChildrenVisibility();
            _textScroll.RefreshScrollMetrics();
            _textScroll.ScrollToOffset(0f);

            // The option list starts 8 px under the text area and fills the rest down to
            // contentBottom, with at least 36 px. With viewport 68 this gives top 117 and height
            // 118.
            float optionTop = contentTop + viewportH + 8f;
            float optionHeight = MathF.Max(36f, contentBottom - optionTop);
            OSP.ApplyBox(_optionList, OptionLeftX, optionTop, OptionListW, optionHeight);
            if (_optionScrollBar != null)
                OSP.ApplyBox(_optionScrollBar, ScrollX, optionTop, ScrollBarW, optionHeight);
        }

        BuildOptions(response);
    }

    private void UpdateNpcNameplate(string npcName)
    {
        bool show = !string.IsNullOrWhiteSpace(npcName);
        if (_nameplateBg != null) _nameplateBg.Visible = show;
        if (_npcNameLabel != null) _npcNameLabel.Visible = show;
        if (!show || _nameplateBg == null || _npcNameLabel == null) return;
        // About 18 px per character plus 36 px of padding, at least 121 and at most 601. Four
        // characters give 108, raised to 121. Ten characters give 216.
        float width = MathF.Max(NameplateMinW, npcName.Length * 18f + 36f);
        width = MathF.Min(width, 601f);
        OSP.ApplyBox(_nameplateBg, NameplateX, 0f, width, NameplateH);
        _nameplateBg.RefreshVisual();
        OSP.ApplyBox(_npcNameLabel, NameplateX, 0f, width, NameplateH);
        _npcNameLabel.SetContent(npcName);
    }

    private void UpdatePortraitVisual(NpcDialogueResponse response)
    {
        if (_portraitHost == null || _portraitSprite == null) return;
        _currentPortraitTex = ResolvePortraitTexture(response);
        _portraitSprite.Texture = _currentPortraitTex;
        // A null texture hides the host, so a missing portrait leaves no empty sprite.
        _portraitHost.Visible = _currentPortraitTex != null;
        UpdatePortraitTransform();
    }

    private void UpdatePortraitTransform()
    {
        if (_portraitHost == null || _currentPortraitTex == null) return;
        Vector2 size = _currentPortraitTex.GetSize();
        if (size.X <= 0f || size.Y <= 0f)
        {
            _portraitHost.Visible = false;
            return;
        }

        // A portrait up to 220 px wide is centred on x=120, so a 180-wide one gets x=30. Wider
        // ones are pinned to x=10.
        float x = size.X <= BoxHeight ? Mathf.Round(120f - size.X * 0.5f) : 10f;
        // The local y that maps back to 4 px inside the parent. This keeps tall portraits from
        // rising past the top of the parent area.
        float topAnchor = -Position.Y + 4f;
        // The portrait normally rests its bottom on the box top (y=27). With height 300 and
        // Position.Y 337, it is placed at max(-273, -333) = -273. With Position.Y 200, it is
        // placed at -196, so the image overlaps into the box.
        float finalTopY = MathF.Max(27f - size.Y, topAnchor);
        _portraitHost.Position = new Vector2(x, finalTopY);
    }

    private Texture2D? ResolvePortraitTexture(NpcDialogueResponse response)
    {
        // Loads a portrait by trimmed key and records any key that succeeds in _cachedNpcModel.
        // Blank keys return null without a load.
        Texture2D? TryKey(string? candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate)) return null;
            var tex = OfficialAvatarLoader.LoadPortrait(candidate.Trim(), 0, null);
            if (tex != null) _cachedNpcModel = candidate.Trim();
            return tex;
        }

        // Lookup order: response model, metadata model, cached key, displayed name, metadata name.
        // The first texture found wins, and null means no portrait.
        var portrait = TryKey(response?.Model);
        if (portrait != null) return portrait;

        var meta = FindCurrentNpcMeta();
        if (meta != null)
        {
            portrait = TryKey(meta.Model);
            if (portrait != null) return portrait;
        }

        portrait = TryKey(_cachedNpcModel);
        if (portrait != null) return portrait;

        portrait = TryKey(_currentNpcName);
        if (portrait != null) return portrait;

        return TryKey(meta?.Name);
    }

    private NpcData? FindCurrentNpcMeta()
    {
        var npcs = GameData.Instance?.Npcs;
        if (npcs == null || _interactingNpcId < 0) return null;
        // A positive _sceneId is preferred over the current scene. The second loop then accepts
        // the same id in any scene, so an NPC stored under another scene is still found.
        int sceneId = _sceneId > 0 ? _sceneId : SceneManager.Instance?.CurrentSceneId ?? -1;
        foreach (var npc in npcs)
        {
            if (npc.SceneId == sceneId && npc.Id == _interactingNpcId)
                return npc;
        }

        foreach (var npc in npcs)
        {
            if (npc.Id == _interactingNpcId)
                return npc;
        }
        return null;
    }

    private void BuildOptions(NpcDialogueResponse response)
    {
        ClearOptions();
        var opts = response?.Options;
        // No options, or a list without a content root, hides both the list and its bar.
        // ClearOptions has already left the list empty.
        if (opts == null || opts.Length == 0 || _optionList?.ContentRoot == null)
        {
            if (_optionList != null) _optionList.Visible = false;
            if (_optionScrollBar != null) _optionScrollBar.Visible = false;
            return;
        }

        _optionList.Visible = true;
        var optionRoot = _optionList.ContentRoot;
        float rowW = MathF.Max(200f, TextW);
        float y = OptionRowGap;

        for (int i = 0; i < opts.Length; i++)
        {
            // A copy of i is captured, because the lambdas below run later and would otherwise all
            // see the final value of the loop variable.
            int capturedIdx = i;
            var text = opts[i] ?? "";

            // Marks quest-style rows that start with "($1)" or the bracketed task tag, or that
            // contain the full-width task tag. Highlighted rows use the gold colour.
            bool highlight = text.StartsWith("($1)", StringComparison.Ordinal)
                          || text.StartsWith("[任务]", StringComparison.Ordinal)
                          || text.Contains("【任务】", StringComparison.Ordinal);
            // Removes a four-character prefix of the form "($x)" before display. "($1) Accept"
            // becomes "Accept". Other text stays as received, including the task tags.
            string trimmed = text.StartsWith("($", StringComparison.Ordinal) && text.Length > 4 && text[3] == ')'
                ? text.Substring(4).TrimStart()
                : text;

            var optBtn = OSP.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", $"OptionBtn{i}");
            OSP.ApplyBox(optBtn, 4f, y, rowW, OptionRowH);
            optBtn.FramePaths = Array.Empty<string>();
            optBtn.CheckMode = 0;
            optBtn.CaptionText = "";

            var selectBg = OSP.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", $"SelectBg{i}");
            selectBg.FramePaths = OSP.Frames(DlgOptionSelectAsset);
            selectBg.StretchFlag = 3;
            selectBg.PatchMargins = DlgSelectPatch;
            selectBg.TileCenter = false;
            selectBg.MouseFilter = Control.MouseFilterEnum.Ignore;
            selectBg.Visible = false;
            // The selection strip is at most 440 px wide and 32 px high, starting 2 px above the
            // row. It stays hidden until UpdateOptionRowVisual emphasises the row.
            OSP.ApplyBox(selectBg, 0f, -2f, MathF.Min(rowW, 440f), 32f);
            optBtn.AddChild(selectBg);
            selectBg.RefreshVisual();

            var bullet = OSP.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", $"Bullet{i}");
            bullet.FramePaths = OSP.Frames(DlgOptionBulletAsset);
            bullet.StretchFlag = 0;
            bullet.TileCenter = false;
            bullet.MouseFilter = Control.MouseFilterEnum.Ignore;
            OSP.ApplyBox(bullet, 8f, 5f, 20f, 17f);
            optBtn.AddChild(bullet);
            bullet.RefreshVisual();

            var label = OSP.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", $"OptionLabel{i}");
            OSP.ApplyBox(label, 34f, 0f, rowW - 38f, 28f);
            label.Interactive = false;
            label.MouseFilter = Control.MouseFilterEnum.Ignore;
            label.SingleLine = true;
            label.BoundHeight = 28f;
            label.VerticalBoundAlign = 1;
            label.FontSize = 16;
            label.DefaultColorRgb = highlight ? OptionQuestGoldRgb : OptionNormalRedRgb;
            label.EdgeColorRgb = 0x1A120B;
            label.EdgeLen = 1;
            label.SetContent(trimmed);
            optBtn.AddChild(label);

            optBtn.MouseEntered += () => { _hoveredIdx = capturedIdx; UpdateOptionRowVisual(capturedIdx); };
            optBtn.MouseExited += () => { if (_hoveredIdx == capturedIdx) _hoveredIdx = -1; UpdateOptionRowVisual(capturedIdx); };
            // A click both moves the keyboard selection to this row and sends its choice.
            optBtn.Activated += () => { SelectOption(capturedIdx); OnOptionPressed(capturedIdx); };
            optionRoot.AddChild(optBtn);
            _optionButtons.Add(optBtn);
            _optionSelectBgs.Add(selectBg);
            _optionLabels.Add(label);
            _optionHighlights.Add(highlight);
            // Rows are 28 px high with a 2 px gap. Three options give y = 2, 32, 62, leaving y at
            // 92, and the content height below becomes 94.
            y += OptionRowH + OptionRowGap;
        }
        _optionCount = opts.Length;

        float totalContentHeight = y + OptionRowGap;
        _optionList.PrecomputedContentHeight = totalContentHeight;
        _optionList.SyncStaticChildrenVisibility();
        _optionList.RefreshScrollMetrics();
        _optionList.ScrollToOffset(0f);
        if (_optionScrollBar != null)
            _optionScrollBar.Visible = totalContentHeight > _optionList.Size.Y + 2f;
        SelectOption(0);
    }

    private void SelectOption(int idx)
    {
        if (_optionCount <= 0)
        {
            _selectedIdx = 0;
            return;
        }
        // Out-of-range indexes are clamped to the nearest valid row, not rejected. Every row is
        // repainted, so the previous selection loses its emphasis.
        _selectedIdx = Math.Clamp(idx, 0, _optionCount - 1);
        for (int i = 0; i < _optionButtons.Count; i++)
        {
            if (GodotObject.IsInstanceValid(_optionButtons[i]))
                _optionButtons[i].IsSelected = i == _selectedIdx;
            UpdateOptionRowVisual(i);
        }
    }

    private void UpdateOptionRowVisual(int idx)
    {
        if (idx < 0 || idx >= _optionLabels.Count) return;
        // A row is emphasised while it is either selected or hovered. Otherwise it goes back to
        // gold or the normal colour, depending on its quest flag.
        bool emphasize = idx == _selectedIdx || idx == _hoveredIdx;
        if (GodotObject.IsInstanceValid(_optionSelectBgs[idx]))
            _optionSelectBgs[idx].Visible = emphasize;
        if (GodotObject.IsInstanceValid(_optionLabels[idx]))
        {
            int rgb = emphasize
                ? OptionHoverYellowRgb
                : (_optionHighlights[idx] ? OptionQuestGoldRgb : OptionNormalRedRgb);
            // The colour is assigned only when it changes, which avoids resetting the label on
            // every hover event.
            if (_optionLabels[idx].DefaultColorRgb != rgb)
                _optionLabels[idx].DefaultColorRgb = rgb;
        }
    }

    private void ClearOptions()
    {
        _optionButtons.Clear();
        _optionSelectBgs.Clear();
        _optionLabels.Clear();
        _optionHighlights.Clear();
        _optionCount = 0;
        _selectedIdx = 0;
        _hoveredIdx = -1;
        if (_optionList?.ContentRoot != null)
        {
            var content = _optionList.ContentRoot;
            foreach (Node child in content.GetChildren())
            {
                // Removing each row from the tree at once, before its deferred free, keeps rows
                // added in the same frame from clashing with the old names such as OptionBtn0.
                content.RemoveChild(child);
                child.QueueFree();
            }
            _optionList.PrecomputedContentHeight = 0f;
            _optionList.SyncStaticChildrenVisibility();
            _optionList.RefreshScrollMetrics();
            _optionList.ScrollToOffset(0f);
        }
        if (_optionScrollBar != null && GodotObject.IsInstanceValid(_optionScrollBar))
            _optionScrollBar.Visible = false;
    }

    private void OnOptionPressed(int idx)
    {
        // The pressed index is looked up in OptionIds, which is expected to match Options by
        // position. An index past either end sends nothing.
        if (_currentResponse?.OptionIds == null || idx < 0 || idx >= _currentResponse.OptionIds.Length) return;
        var chosenId = _currentResponse.OptionIds[idx];
        GameLog.D($"[DialoguePanel] 选项触发 [{idx}] id='{chosenId}'");
        DialogueClient.Instance?.SendChoice(chosenId);
    }

    public override void _Process(double delta)
    {
        if (!IsOpen || _interactingNpcId < 0) return;
        var leader = PartyManager.Instance?.Leader;
        if (leader == null)
        {
            CloseDialogue();
            return;
        }

        var npcs = GameData.Instance?.Npcs;
        if (npcs == null) return;

        // Only the NPC entry in the current scene counts. If it is not found, for example after a
        // scene change, the panel stays open and no distance check is made.
        int currentScene = SceneManager.Instance?.CurrentSceneId ?? -1;
        NpcData? foundNpc = null;
        foreach (var npc in npcs)
        {
            if (npc.SceneId == currentScene && npc.Id == _interactingNpcId)
            {
                foundNpc = npc;
                break;
            }
        }
        if (foundNpc == null) return;

        // NPC coordinates are multiplied by 20 before being compared with the leader's global
        // position. An NPC at (10,5) becomes (200,100), and a leader at (500,500) is 500 away,
        // which exceeds 400 and closes the dialogue.
        var npcWorld = new Vector2(foundNpc.X * 20f, foundNpc.Y * 20f);
        float dist = leader.GlobalPosition.DistanceTo(npcWorld);
        if (dist > MaxDialogueDist)
        {
            GameLog.D($"[DialoguePanel] 距离触发关闭 npcId={_interactingNpcId}");
            CloseDialogue();
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!IsOpen) return;
        // Key repeats are ignored, so holding an arrow moves the selection only once.
        if (@event is not InputEventKey ke || !ke.Pressed || ke.Echo) return;

        switch (ke.Keycode)
        {
            case Key.Escape:
                CloseDialogue();
                GetViewport().SetInputAsHandled();
                break;
            case Key.Up:
                MoveSelection(-1);
                GetViewport().SetInputAsHandled();
                break;
            case Key.Down:
                MoveSelection(+1);
                GetViewport().SetInputAsHandled();
                break;
            case Key.Enter:
            case Key.Space:
            case Key.KpEnter:
                OnOptionPressed(_selectedIdx);
                GetViewport().SetInputAsHandled();
                break;
            default:
                if (ke.Keycode >= Key.Key1 && ke.Keycode <= Key.Key9)
                {
                    // Keys 1 to 9 map to indexes 0 to 8. A digit beyond the option count sends
                    // nothing but is still marked handled.
                    int idx = (int)ke.Keycode - (int)Key.Key1;
                    if (idx < _optionCount) OnOptionPressed(idx);
                    GetViewport().SetInputAsHandled();
                }
                break;
        }
    }

    private void MoveSelection(int delta)
    {
        if (_optionCount <= 0) return;
        // Wraps around both ends. With 3 options, Up from 0 gives (0-1+3)%3=2.
        SelectOption((_selectedIdx + delta + _optionCount) % _optionCount);
        if (_optionList != null && _selectedIdx >= 0 && _selectedIdx < _optionButtons.Count)
        {
            var selected = _optionButtons[_selectedIdx];
            float top = selected.Position.Y;
            float bottom = top + selected.Size.Y;
            float scroll = _optionList.ScrollOffset;
            // Scrolls only when the selected row is outside the view, leaving a 4 px margin above
            // or below it.
            if (top < scroll) _optionList.ScrollToOffset(MathF.Max(0f, top - 4f));
            else if (bottom > scroll + _optionList.Size.Y) _optionList.ScrollToOffset(bottom + 4f - _optionList.Size.Y);
        }
        GameLog.D($"[DialoguePanel] 键盘选择 idx={_selectedIdx}");
    }

    private void BuildUI()
    {
        OSP.ApplyBox(this, 0f, 0f, WinWidth, WinHeight);

        // The portrait host is added before the background frame, so it is drawn underneath the
        // frame and every later control.
        _portraitHost = new Node2D { Name = "PortraitHost", Visible = false };
        _portraitSprite = new Sprite2D { Name = "PortraitSprite", Centered = false };
        _portraitHost.AddChild(_portraitSprite);
        AddChild(_portraitHost);

        _bgFrame = OSP.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "DialogBgFrame");
        _bgFrame.FramePaths = OSP.Frames(DlgBgAsset);
        _bgFrame.StretchFlag = 3;
        _bgFrame.PatchMargins = DlgBgPatch;
        _bgFrame.TileCenter = true;
        _bgFrame.MouseFilter = Control.MouseFilterEnum.Pass;
        // The frame starts at the overhang height. The nameplate band above it (y 0 to 27) stays
        // free for the name and the portrait top.
        OSP.ApplyBox(_bgFrame, 0f, HeaderOverhangH, BoxWidth, BoxHeight);
        AddChild(_bgFrame);
        _bgFrame.RefreshVisual();

        _topShadow = OSP.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "DialogTopShadow");
        _topShadow.FramePaths = OSP.Frames(DlgShadowAsset);
        _topShadow.StretchFlag = 1;
        _topShadow.TileCenter = false;
        _topShadow.MouseFilter = Control.MouseFilterEnum.Ignore;
        OSP.ApplyBox(_topShadow, 0f, 21f, BoxWidth, 6f);
        AddChild(_topShadow);
        _topShadow.RefreshVisual();

        _nameplateBg = OSP.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "NpcNameplateBg");
        _nameplateBg.FramePaths = OSP.Frames(DlgNameBgAsset);
        _nameplateBg.StretchFlag = 3;
        _nameplateBg.PatchMargins = DlgNameBgPatch;
        _nameplateBg.TileCenter = false;
        _nameplateBg.MouseFilter = Control.MouseFilterEnum.Ignore;
        _nameplateBg.Visible = false;
        OSP.ApplyBox(_nameplateBg, NameplateX, 0f, NameplateMinW, NameplateH);
        AddChild(_nameplateBg);
        _nameplateBg.RefreshVisual();

        _npcNameLabel = OM.CreateRichLabel(this, "NpcNameLabel", NameplateX, 0f, NameplateMinW, NameplateH,
            "", 16, 1, true, OptionQuestGoldRgb, 1);
        _npcNameLabel!.Visible = false;

        _closeBtn = OSP.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", "CloseBtn");
        _closeBtn.StretchFlag = 0;
        _closeBtn.SetFrames(OSP.Frames(DlgCloseBtnAsset));
        OSP.ApplyBox(_closeBtn, CloseBtnX, 31f, 20f, 20f);
        _closeBtn.Activated += CloseDialogue;
        AddChild(_closeBtn);

        // Initial layout: text at 41 with height 56, options from 105 with height 235-105=130.
        // RenderDialogue replaces these for each response.
        float textTop = HeaderOverhangH + 14f;
        float initialTextH = 56f;
        _textScrollBar = OSP.InstantiateKit<OfficialScrollBar>("res://client/scripts/ui/official_kit/OfficialScrollBar.tscn", "DialogueTextScrollBar");
        ConfigureDialogScrollBar(_textScrollBar, ScrollX, textTop, initialTextH);
        _textScrollBar.Visible = false;
        AddChild(_textScrollBar);

        _textScroll = OSP.InstantiateKit<OfficialScrollList>("res://client/scripts/ui/official_kit/OfficialScrollList.tscn", "DialogueTextScroll");
        OSP.ApplyBox(_textScroll, TextX, textTop, TextW, initialTextH);
        _textScroll.ClipViewport = true;
        _textScroll.ScrollStep = 28f;
        _textScroll.BindScrollBar(_textScrollBar);
        AddChild(_textScroll);

        _dialogueText = OSP.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "DialogueText");
        OSP.ApplyBox(_dialogueText, 0f, 0f, TextW, 26f);
        _dialogueText.SingleLine = false;
        _dialogueText.BoundHeight = 0f;
        _dialogueText.Interactive = false;
        _dialogueText.FontSize = 16;
        _dialogueText.LineSpace = 5;
        _dialogueText.DefaultColorRgb = 0x00F5EED8;
        _dialogueText.EdgeColorRgb = 0x1A120B;
        _dialogueText.EdgeLen = 1;
        // The dialogue text lives inside the scroll list's content root, so the list clips and
        // scrolls it.
        _textScroll.ContentRoot?.AddChild(_dialogueText);

        float optionTop = textTop + initialTextH + 8f;
        float optionHeight = (BoxHeight + HeaderOverhangH - 12f) - optionTop;
        _optionScrollBar = OSP.InstantiateKit<OfficialScrollBar>("res://client/scripts/ui/official_kit/OfficialScrollBar.tscn", "OptionScrollBar");
        ConfigureDialogScrollBar(_optionScrollBar, ScrollX, optionTop, optionHeight);
        _optionScrollBar.Visible = false;
        AddChild(_optionScrollBar);

        _optionList = OSP.InstantiateKit<OfficialScrollList>("res://client/scripts/ui/official_kit/OfficialScrollList.tscn", "OptionList");
        OSP.ApplyBox(_optionList, OptionLeftX, optionTop, OptionListW, optionHeight);
        _optionList.ClipViewport = true;
        _optionList.ScrollStep = 30f;
        _optionList.BindScrollBar(_optionScrollBar);
        AddChild(_optionList);
    }

    /// <summary>
    /// Gives both dialogue scroll bars the same skin. Buttons are 14×14, the thumb is at least
    /// 14×24, and the bar height is at least 32 px.
    /// </summary>
    private static void ConfigureDialogScrollBar(OfficialScrollBar bar, float x, float y, float h)
    {
        bar.TrackFramePaths = OSP.Frames(DlgScrollBgAsset);
        bar.TrackStretchFlag = 3;
        bar.TrackPatchMargins = DlgScrollTrackPatch;
        bar.UpButtonFrames = OSP.Frames(DlgScrollUpAsset);
        bar.UpButtonSize = OSP.Vec(ScrollBarW, ScrollBarW);
        bar.DownButtonFrames = OSP.Frames(DlgScrollDownAsset);
        bar.DownButtonSize = OSP.Vec(ScrollBarW, ScrollBarW);
        bar.ThumbButtonFrames = OSP.Frames(DlgScrollThumbAsset);
        bar.ThumbStretchFlag = 2;
        bar.ThumbPatchMargins = DlgScrollThumbPatch;
        bar.ThumbMinSize = OSP.Vec(ScrollBarW, OptionLeftX);
        OSP.ApplyBox(bar, x, y, ScrollBarW, MathF.Max(32f, h));
        bar.RefreshVisual();
    }
}
