/*
 * Shows a character model on a stage with a pedestal, a speech bubble, a title, rotate buttons and
 * a preview button, all laid out from StageWidth and StageHeight. SetWasAnimation,
 * SetAnimationFrames and SetPortrait reset the shared frame state: the loaded textures, the
 * direction count, the frames per direction, the current direction and the animation frame.
 * _Process advances that state, and ApplyCurrentActorFrame turns it into a frame index and a box.
 * Clicks and rotations go to a mounted PetModelPreview when one is present; otherwise they cycle
 * the local action clips or directions. Setters called before _Ready only store values, and _Ready
 * then builds the children and replays the stored layout and frames.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>官服气泡 + 旋转模型舞台（还原 Sprite2D.sp / TalkBubbleBg / TurnLeftBtn 组合）。</summary>
[GlobalClass]
public partial class OfficialModelStage : Control, IOfficialInteractiveControl
{
    /// <summary>
    /// The stage reports false for this interface member.
    /// </summary>
    public bool BlocksRightClickClose => false;
    /// <summary>
    /// Pass lets left clicks reach _GuiInput while still passing to controls below, and Ignore
    /// turns click cycling off. Before _Ready the value is only stored, and _Ready applies the
    /// matching filter.
    /// </summary>
    [Export] public bool ClickToCycleAction
    {
        get => _clickToCycleAction;
        set
        {
            if (_clickToCycleAction == value) return;
            _clickToCycleAction = value;
            if (_readyDone)
            {
                MouseFilter = _clickToCycleAction ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
            }
        }
    }
    /// <summary>
    /// The layout setters share one pattern. An unchanged value is ignored, and a relayout runs
    /// only after _Ready and outside a running refresh, so a property set during RefreshStageLayout
    /// cannot recurse.
    /// </summary>
    [Export] public bool ShowPedestal
    {
        get => _showPedestal;
        set
        {
            if (_showPedestal == value) return;
            _showPedestal = value;
            if (_readyDone && !_inRefresh) RefreshStageLayout();
        }
    }
    [Export] public bool ShowRotateButtons
    {
        get => _showRotateButtons;
        set
        {
            if (_showRotateButtons == value) return;
            _showRotateButtons = value;
            if (_readyDone && !_inRefresh) RefreshStageLayout();
        }
    }
    [Export] public bool ShowPreviewButton
    {
        get => _showPreviewButton;
        set
        {
            if (_showPreviewButton == value) return;
            _showPreviewButton = value;
            if (_readyDone && !_inRefresh) RefreshStageLayout();
        }
    }
    /// <summary>
    /// Layout never uses a width below 140, so smaller values act as 140. Height is raised to at
    /// least 150 in the same way.
    /// </summary>
    [Export] public float StageWidth
    {
        get => _stageWidth;
        set
        {
            if (Mathf.IsEqualApprox(_stageWidth, value)) return;
            _stageWidth = value;
            if (_readyDone && !_inRefresh) RefreshStageLayout();
        }
    }
    [Export] public float StageHeight
    {
        get => _stageHeight;
        set
        {
            if (Mathf.IsEqualApprox(_stageHeight, value)) return;
            _stageHeight = value;
            if (_readyDone && !_inRefresh) RefreshStageLayout();
        }
    }
    /// <summary>
    /// SetWasAnimation and SetAnimationFrames overwrite this value. _Process treats anything below
    /// 1 as 1 frame per second.
    /// </summary>
    [Export] public float AnimFps { get; set; } = 8f;
    /// <summary>
    /// Processing is turned on only when more than one frame is loaded. Turning Playing off stops
    /// the per-frame ticks altogether.
    /// </summary>
    [Export] public bool Playing
    {
        get => _playing;
        set
        {
            if (_playing == value) return;
            _playing = value;
            if (_readyDone) SetProcess(_loadedFrames.Length > 1 && _playing);
        }
    }
    public int CurrentDirection => _currentDir;
    public int DirectionCount => _directionCount;
    public int TotalFrameCount => _loadedFrames.Length;
    public int CurrentActionIndex => _currentActionIndex;
    public int ActionClipCount => _actionClips.Count;

    [Signal] public delegate void PreviewRequestedEventHandler();
    [Signal] public delegate void DirectionChangedEventHandler(int direction);
    [Signal] public delegate void ActorClickedEventHandler();
    [Signal] public delegate void ActionSwitchedEventHandler(int actionIndex, string actionName);
    /// <summary>
    /// These are the backing fields for the exported properties, and the defaults match a stage of
    /// 220 by 230.
    /// </summary>
    private bool _clickToCycleAction = true;
    private bool _showPedestal = true;
    private bool _showRotateButtons = true;
    private bool _showPreviewButton;
    private float _stageWidth = 220f;
    private float _stageHeight = 230f;
    private bool _playing = true;

    /// <summary>
    /// EnsureChildren creates these in _Ready. They stay null before then, which is why the public
    /// methods only touch them once _readyDone is set.
    /// </summary>
    private OfficialNineSlice? _pedestal, _actorSprite, _bubbleBg;
    private OfficialRichText? _bubbleText, _titleText;
    private OfficialButton? _turnLeftBtn, _turnRightBtn, _previewBtn;

    /// <summary>
    /// Frames are stored as one flat array in rows by direction. Direction d uses indices
    /// d*_framesPerDir through d*_framesPerDir+_framesPerDir-1.
    /// </summary>
    private ImageTexture[] _loadedFrames = Array.Empty<ImageTexture>();
    private int _directionCount = 1, _framesPerDir = 1, _currentDir = 0, _animFrame = 0;
    private double _frameAccum;
    private bool _isPortraitFit;
    /// <summary>
    /// These hold the canvas size and base point read from the WAS metadata. A zero canvas means
    /// the metadata was missing, and placement then falls back to the texture size.
    /// </summary>
    private int _wasCanvasW, _wasCanvasH, _wasBaseX, _wasBaseY;
    private string _bubbleMarkup = "", _stageTitleMarkup = "";
    private readonly List<OfficialStageActionClip> _actionClips = new();
    private readonly List<Sprite2D> _layeredSprites = new();
    private int _currentActionIndex;
    private Control? _mountedPreview;
    /// <summary>
    /// The last frame spec is kept so that _Ready can hand frames set before the node entered the
    /// tree to the actor sprite.
    /// </summary>
    private string[]? _actorFrameSpec;

    public override void _Ready()
    {
        MouseFilter = _clickToCycleAction ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
        // _readyDone must be set before the replay below, because RefreshStageLayout and
        // ApplyCurrentActorFrame do nothing while it is false.
        EnsureChildren(); _readyDone = true;
        if (_actorFrameSpec is not null)
        {
            _actorSprite!.StretchFlag = _isPortraitFit ? 3 : 0;
            if (_isPortraitFit) _actorSprite.PatchMargins = Vector4I.Zero;
            _actorSprite.SetFrames(_actorFrameSpec);
        }
        RefreshStageLayout(); SetProcess(_loadedFrames.Length > 1 && Playing);
    }

    public override void _ExitTree()
    {
        ClearLayeredSprites();
        base._ExitTree();
    }

    /// <summary>
    /// Only a left press inside an inset hit area cycles the action: 14 px in from each side, 8 px
    /// from the top and 18 px from the bottom. For a 220 by 230 stage that means X from 14 to 206
    /// and Y from 8 to 212.
    /// </summary>
    public override void _GuiInput(InputEvent @event)
    {
        if (!_clickToCycleAction) return;
        if (@event is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Left) return;
        var w = Math.Max(140f, StageWidth);
        var h = Math.Max(150f, StageHeight);
        if (mb.Position.X < 14 || mb.Position.X > w - 14 ||
            mb.Position.Y < 8 || mb.Position.Y > h - 18)
            return;
        // With no frames, no clips and no mounted preview there is nothing to cycle, so the event
        // is left for other controls.
        if (_loadedFrames.Length == 0 && _actionClips.Count == 0 && _mountedPreview is null)
            return;
        CycleNextAction();
        AcceptEvent();
    }

    /// <summary>
    /// Entries that are null or have a blank WasSpec are dropped, and the start index is clamped,
    /// so three valid clips with initialIndex 5 start at 2. An empty result resets the index and
    /// leaves the current animation as it is. No signals are emitted here.
    /// </summary>
    public void SetActionClips(IReadOnlyList<OfficialStageActionClip>? clips, int initialIndex = 0)
    {
        _actionClips.Clear();
        if (clips is not null)
        {
            for (int i = 0; i < clips.Count; i++)
            {
                if (clips[i] is not null && !string.IsNullOrWhiteSpace(clips[i].WasSpec))
                    _actionClips.Add(clips[i]);
            }
        }
        if (_actionClips.Count == 0)
        {
            _currentActionIndex = 0;
            return;
        }
        _currentActionIndex = Math.Clamp(initialIndex, 0, _actionClips.Count - 1);
        ApplyActionClip(_actionClips[_currentActionIndex]);
    }

    public void CycleNextAction()
    {
        // A mounted pet preview takes over fully, and its ActionTriggered event reaches listeners
        // through OnMountedPetActionTriggered instead.
        if (_mountedPreview is PetModelPreview mountedPet)
        {
            mountedPet.CycleNextAction();
            return;
        }
        EmitSignal(SignalName.ActorClicked);
        // The index wraps, so with three clips index 2 moves to 0. With no clips ActionSwitched
        // still fires with an empty name, so listeners see every click.
        if (_actionClips.Count > 0)
        {
            _currentActionIndex = (_currentActionIndex + 1) % _actionClips.Count;
            var clip = _actionClips[_currentActionIndex];
            ApplyActionClip(clip);
            EmitSignal(SignalName.ActionSwitched, _currentActionIndex, clip.ActionName ?? "");
        }
        else
        {
            EmitSignal(SignalName.ActionSwitched, _currentActionIndex, "");
        }
    }

    /// <summary>Mount any custom Godot Control preview into the stage.</summary>
    public void MountCustomPreview(Control previewNode)
    {
        // The old pet is unsubscribed first, so it never fires the handler twice. Mounting the
        // same pet again unsubscribes and then resubscribes it, leaving one handler.
        if (_mountedPreview is PetModelPreview oldPet && GodotObject.IsInstanceValid(oldPet))
            oldPet.ActionTriggered -= OnMountedPetActionTriggered;

        // The previous node is only detached, not freed, so whoever created it still owns it.
        if (_mountedPreview is not null && _mountedPreview != previewNode && GodotObject.IsInstanceValid(_mountedPreview))
        {
            if (_mountedPreview.GetParent() == this)
                RemoveChild(_mountedPreview);
        }
        _mountedPreview = previewNode;
        // A null node only clears the reference, and no layout refresh runs.
        if (_mountedPreview is null) return;

        if (_mountedPreview.GetParent() != this)
            AddChild(_mountedPreview);

        if (_mountedPreview is PetModelPreview newPet)
            newPet.ActionTriggered += OnMountedPetActionTriggered;

        // Before _Ready the actor sprite does not exist, so the sprite is not hidden and the
        // mounted node keeps its order among the children. Math.Min keeps the target index within
        // the child count.
        if (_actorSprite is not null)
        {
            // Hide default legacy actor sprite
            _actorSprite.Visible = false;
            // Place mounted preview right above actor sprite index
            MoveChild(_mountedPreview, Math.Min(
                GetChildCount(includeInternal: false) - 1,
                _actorSprite.GetIndex() + 1
            ));
        }
        if (_readyDone) RefreshStageLayout();
    }

    /// <summary>
    /// Relays the pet's action to this stage's listeners. The bubble changes only when the voice
    /// text is non-empty, and ActionSwitched carries this stage's own clip index, not the pet's.
    /// </summary>
    private void OnMountedPetActionTriggered(string action, string voiceText)
    {
        if (!string.IsNullOrEmpty(voiceText))
            SetBubbleText(voiceText);
        EmitSignal(SignalName.ActorClicked);
        EmitSignal(SignalName.ActionSwitched, _currentActionIndex, action ?? "");
    }

    private void ApplyActionClip(OfficialStageActionClip clip)
    {
        if (clip is null)
        {
            return;
        }
        // 角色动画和头顶表演文字是两套独立数据：角色动作不一定自带说话内容，
        // 说话内容也不应该替换角色 GIF/SP/WAS。
        int currentDir = _currentDir;
        // The current direction is carried over, so switching clips keeps the facing. A zero or
        // negative clip fps falls back to 8.
        float fps = clip.Fps > 0 ? clip.Fps : 8f;
        SetWasAnimation(clip.WasSpec, initialDirection: currentDir, fps: fps);
        if (!string.IsNullOrEmpty(clip.BubbleMarkup))
            SetBubbleText(clip.BubbleMarkup);
    }

    public override void _Process(double delta)
    {
        // Time builds up until at least one frame period has passed. Several frames can be skipped
        // at once: at 8 fps the period is 0.125 s, so a delta of 0.3 advances 2 frames and keeps
        // 0.05. The frame wraps within the current direction's row.
        if (!Playing || _framesPerDir <= 1 || _loadedFrames.Length <= 1) return;
        var spf = 1d / Math.Max(1, AnimFps);
        _frameAccum += delta;
        if (_frameAccum < spf) return;
        var step = (int)(_frameAccum / spf);
        _frameAccum -= step * spf;
        _animFrame = (_animFrame + step) % _framesPerDir;
        ApplyCurrentActorFrame();
    }
    /// <summary>
    /// Frames are first treated as a single row with one direction. Valid WAS metadata then
    /// overrides the direction count, frames per direction and canvas, so 4 directions by 6 frames
    /// makes direction 2 use indices 12 to 17.
    /// </summary>
    public void SetWasAnimation(string wasSpec, int initialDirection = 0, float fps = 8f)
    {
        AnimFps = Math.Max(1f, fps);
        _isPortraitFit = false;
        _frameAccum = 0; _animFrame = 0;
        var spec = OfficialSkinPresets.Frames(wasSpec);
        _actorFrameSpec = spec;
        _loadedFrames = OfficialKitAssets.GetFrames(spec);
        _directionCount = 1; _framesPerDir = Math.Max(1, _loadedFrames.Length);
        _wasCanvasW = 0; _wasCanvasH = 0; _wasBaseX = 0; _wasBaseY = 0;
        // Metadata is loaded from the spec with its '#' and '@' suffixes removed.
        var cleanPath = ExtractCleanAssetPath(wasSpec);
        if (!string.IsNullOrEmpty(cleanPath))
        {
            var was = ClassicAssetLoader.LoadWas(cleanPath);
            if (was != null && was.Valid && !was.IsFallback && was.DirectionNum > 0 && was.FrameNum > 0)
            {
                _directionCount = was.DirectionNum;
                _framesPerDir = was.FrameNum;
                _wasCanvasW = was.Width;
                _wasCanvasH = was.Height;
                _wasBaseX = was.BaseX;
                _wasBaseY = was.BaseY;
            }
        }
        // The requested direction is clamped, so 7 with 4 directions becomes 3.
        _currentDir = _directionCount > 0 ? Math.Clamp(initialDirection, 0, _directionCount - 1) : 0;
        // Before _Ready only the state changes, and _Ready applies the stored spec and layout.
        if (_readyDone)
        {
            _actorSprite!.StretchFlag = 0;
            _actorSprite.SetFrames(spec);
            RefreshStageLayout(); ApplyCurrentActorFrame(); SetProcess(_framesPerDir > 1 && Playing);
        }
    }

    /// <summary>
    /// The frames are split evenly with integer division. For example, 10 frames over 3 directions
    /// gives 3 per direction, and index 9 is never reached by the direction and frame indexing. The
    /// direction resets to 0, and the cleared canvas makes placement use the texture size.
    /// </summary>
    public void SetAnimationFrames(string[] frameSpecs, int directionCount = 1, float fps = 8f)
    {
        AnimFps = Math.Max(1f, fps);
        _isPortraitFit = false;
        _frameAccum = 0; _animFrame = 0;
        _wasCanvasW = 0; _wasCanvasH = 0; _wasBaseX = 0; _wasBaseY = 0;
        var spec = frameSpecs ?? Array.Empty<string>();
        _actorFrameSpec = spec;
        _loadedFrames = OfficialKitAssets.GetFrames(spec);
        _directionCount = Math.Max(1, directionCount);
        _framesPerDir = Math.Max(1, _loadedFrames.Length / _directionCount);
        _currentDir = 0;

        if (_readyDone)
        {
            _actorSprite!.StretchFlag = 0;
            _actorSprite.SetFrames(spec);
            RefreshStageLayout();
            ApplyCurrentActorFrame();
            SetProcess(_framesPerDir > 1 && Playing);
        }
    }

    /// <summary>
    /// A portrait is a single still frame with processing off. With fitToStage it is scaled
    /// uniformly into the stage, using stretch mode 3 and zero patch margins.
    /// </summary>
    public void SetPortrait(string portraitSpec, bool fitToStage = false)
    {
        _isPortraitFit = fitToStage;
        _frameAccum = 0; _animFrame = 0; _directionCount = 1; _framesPerDir = 1; _currentDir = 0;
        _wasCanvasW = 0; _wasCanvasH = 0; _wasBaseX = 0; _wasBaseY = 0;
        var spec = OfficialSkinPresets.Frames(portraitSpec);
        _actorFrameSpec = spec;
        _loadedFrames = OfficialKitAssets.GetFrames(spec);
        if (_readyDone) { _actorSprite!.StretchFlag = fitToStage ? 3 : 0; _actorSprite.PatchMargins = Vector4I.Zero; _actorSprite.SetFrames(spec); RefreshStageLayout(); ApplyCurrentActorFrame(); SetProcess(false); }
    }

    /// <summary>
    /// Null or whitespace markup hides the bubble.
    /// </summary>
    public void SetBubbleText(string markup)
    {
        _bubbleMarkup = markup ?? ""; if (_readyDone) RefreshBubbleVisual();
    }

    public void SetStageTitle(string markup)
    {
        _stageTitleMarkup = markup ?? ""; if (_readyDone) RefreshStageLayout();
    }

    public void RotateStep(int deltaDir)
    {
        // A pet preview with more than one direction rotates itself and reports the new direction.
        if (_mountedPreview is PetModelPreview p && p.DirectionCount > 1)
        {
            int newDir = p.RotateDirection(deltaDir);
            EmitSignal(SignalName.DirectionChanged, newDir);
            return;
        }
        if (_directionCount <= 1) return;
        // The double modulo keeps negative steps in range. Direction 0 with a step of -1 and 4
        // directions gives ((-1 % 4) + 4) % 4 = 3.
        _currentDir = ((_currentDir + deltaDir) % _directionCount + _directionCount) % _directionCount;
        ApplyCurrentActorFrame();
        EmitSignal(SignalName.DirectionChanged, _currentDir);
    }

    private void EnsureChildren()
    {
        // Each named child is fetched or created from its scene. The button handlers are added
        // here, and _Ready is the only caller.
        _pedestal = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "Pedestal", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _actorSprite = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "ActorSprite", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _bubbleBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "TalkBubbleBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _bubbleText = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "TalkBubbleText", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _titleText = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "StageTitleText", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _turnLeftBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "TurnLeftBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        _turnRightBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "TurnRightBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        _previewBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "PreviewBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        _turnLeftBtn.Activated += () => RotateStep(-1);
        _turnRightBtn.Activated += () => RotateStep(1);
        _previewBtn.Activated += () => EmitSignal(SignalName.PreviewRequested);
    }

    public void RefreshStageLayout()
    {
        // The flag, cleared in finally, stops property setters and nested calls from starting a
        // second layout pass, even if this one throws.
        if (!_readyDone || _inRefresh) return;
        _inRefresh = true;
        try
        {
            float w = Math.Max(140f, StageWidth), h = Math.Max(150f, StageHeight);
            float cx = w * 0.5f;
            float floorY = h - 38f;
            _pedestal!.Visible = ShowPedestal;
            if (ShowPedestal)
            {
                float pw = 125f, ph = 67f;
                _pedestal.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/9e2309dafdffc63a4163d4323a1b92ab32af38ed4c3e5bddd100cd914a228537.tp@官服原始_20261027_9e:0x00000346:4388");
                _pedestal.StretchFlag = 0; OfficialSkinPresets.ApplyBox(_pedestal, cx - pw * 0.5f, floorY - ph * 0.52f, pw, ph); _pedestal.RefreshVisual();
            }
            // The buttons sit 66 px to each side of the center, just below the floor. They are
            // disabled unless the mounted pet or the local animation has more than one direction.
            _turnLeftBtn!.Visible = _turnRightBtn!.Visible = ShowRotateButtons;
            if (ShowRotateButtons)
            {
                float bw = 26f, bh = 20f, by = floorY + 2f;
                bool pEnabled = _mountedPreview is PetModelPreview p && p.DirectionCount > 1;
                bool sEnabled = pEnabled || _directionCount > 1;
                _turnLeftBtn.StretchFlag = 0; _turnLeftBtn.IsDisabled = !sEnabled; OfficialSkinPresets.ApplyBox(_turnLeftBtn, cx - 66f - bw, by, bw, bh);
                _turnLeftBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/3693e6c728236165a28406a28f7e413d7ab7fd6178f74be020b17ef8c6568a58.sp@官服原始_20261027_36:0x00000DC6:2812"));
                _turnRightBtn.StretchFlag = 0; _turnRightBtn.IsDisabled = !sEnabled; OfficialSkinPresets.ApplyBox(_turnRightBtn, cx + 66f, by, bw, bh);
                _turnRightBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/3191eca80b7de772eb14081e35ae1f118b84ac817790e9f6597ec026e8d08acf.sp@官服原始_20261027_31:0x00000E03:2832"));
            }
            // The preview button goes in the lower right, 8 px from the right edge and 32 px above
            // the bottom.
            _previewBtn!.Visible = ShowPreviewButton;
            if (ShowPreviewButton)
            {
                float bs = 25f;
                _previewBtn.StretchFlag = 0; OfficialSkinPresets.ApplyBox(_previewBtn, w - bs - 8f, h - bs - 32f, bs, bs); _previewBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/ca363c87aa4a4b02320f06318c4af5721e6180970e829a2a7e8d8f8c7e8db4a4.tp@官服原始_20261027_ca:0x00000505:2492"));
            }
            // The title spans the full width along the bottom and is shown only when its markup
            // has non-space text.
            bool showTitle = !string.IsNullOrWhiteSpace(_stageTitleMarkup);
            _titleText!.Visible = showTitle;
            if (showTitle)
            {
                float th = 22f;
                _titleText.FontSize = 16; _titleText.SingleLine = true; _titleText.AlignMode = 1;
                _titleText.DefaultColorRgb = 16767334; _titleText.EdgeColorRgb = 1708555; _titleText.EdgeLen = 1;
                _titleText.BoundHeight = th; _titleText.VerticalBoundAlign = 1;
                OfficialSkinPresets.ApplyBox(_titleText, 0f, h - th - 2f, w, th); _titleText.SetContent(_stageTitleMarkup);
            }
            // Finally the actor and bubble are repositioned, and both the minimum size and the
            // size are set to the clamped stage size.
            ApplyCurrentActorFrame(); RefreshBubbleVisual(); var size = OfficialSkinPresets.Vec(w, h); CustomMinimumSize = size; Size = size;
        }
        finally { _inRefresh = false; }
    }

    private void RefreshBubbleVisual()
    {
        bool hasText = !string.IsNullOrWhiteSpace(_bubbleMarkup);
        _bubbleBg!.Visible = hasText; _bubbleText!.Visible = hasText;
        if (!hasText) return;
        // The bubble is at most 232 wide and 16 px narrower than the stage, and it is centered
        // near the top. A 220 wide stage gives bw 204 and bx 8. The text is inset 12 px at the
        // sides and 8 px at the top and bottom.
        float w = Math.Max(140f, StageWidth), bw = Math.Min(232f, w - 16f), bh = 66f;
        float bx = (w - bw) * 0.5f, by = 2f;
        _bubbleBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/经典风格/官服新版经典/dialog_hd19/img_对话框_bg2.tcp");
        _bubbleBg.StretchFlag = 3; _bubbleBg.PatchMargins = OfficialSkinPresets.SolidDarkDialogPatch; _bubbleBg.TileCenter = true; _bubbleBg.AlphaByte = 255;
        OfficialSkinPresets.ApplyBox(_bubbleBg, bx, by, bw, bh); _bubbleBg.RefreshVisual();
        _bubbleText.FontSize = 16; _bubbleText.SingleLine = false; _bubbleText.AlignMode = 1; _bubbleText.LineSpace = 2;
        _bubbleText.DefaultColorRgb = 16117464; _bubbleText.EdgeColorRgb = 1708555; _bubbleText.EdgeLen = 1;
        _bubbleText.BoundHeight = bh - 16f; _bubbleText.VerticalBoundAlign = 1;
        OfficialSkinPresets.ApplyBox(_bubbleText, bx + 12f, by + 8f, bw - 24f, bh - 16f); _bubbleText.SetContent(_bubbleMarkup);
    }

    /// <summary>
    /// The frame index is the direction row plus the animation frame, clamped into range. This
    /// method uses a floor line of h - 42, which is not the pedestal's h - 38.
    /// </summary>
    private void ApplyCurrentActorFrame()
    {
        if (!_readyDone || _actorSprite is null) return;
        if (_loadedFrames.Length == 0) { _actorSprite.Visible = false; return; }
        _actorSprite.Visible = true;
        int frameIndex = Math.Clamp(_currentDir * _framesPerDir + _animFrame, 0, _loadedFrames.Length - 1);
        _actorSprite.SetFrameIndex(frameIndex);
        float w = Math.Max(140f, StageWidth), h = Math.Max(150f, StageHeight);
        float cx = w * 0.5f, floorY = h - 42f;
        var tex = _loadedFrames[frameIndex];
        // A portrait is scaled by the smaller of the two ratios into (w-20) by (h-52). On 220 by
        // 230 the limit is 200 by 178, so a 100 by 200 texture scales by 0.89 to 89 by 178 and
        // sits 8 px below the floor line.
        if (_isPortraitFit)
        {
            float maxW = w - 20f, maxH = h - 52f;
            float drawW = maxW, drawH = maxH;
            if (tex != null && tex.GetWidth() > 0 && tex.GetHeight() > 0)
            {
                float scale = MathF.Min(maxW / tex.GetWidth(), maxH / tex.GetHeight());
                drawW = tex.GetWidth() * scale;
                drawH = tex.GetHeight() * scale;
            }
            OfficialSkinPresets.ApplyBox(_actorSprite, cx - drawW * 0.5f, floorY - drawH + 8f, drawW, drawH);
        }
        else if (_wasCanvasW > 0 && _wasCanvasH > 0)
        {
            float baseX = _wasBaseX > 0 ? _wasBaseX : _wasCanvasW * 0.5f;
            float baseY = _wasBaseY > 0 ? _wasBaseY : _wasCanvasH * 0.82f;
            OfficialSkinPresets.ApplyBox(_actorSprite, cx - baseX, floorY - baseY, _wasCanvasW, _wasCanvasH);
        }
        else
        {
            // Without canvas data the texture is centered with its bottom 6 px below the floor
            // line. A null texture is treated as 96 by 96.
            float aw = tex?.GetWidth() ?? 96f;
            float ah = tex?.GetHeight() ?? 96f;
            OfficialSkinPresets.ApplyBox(_actorSprite, cx - aw * 0.5f, floorY - ah + 6f, aw, ah);
        }
    }

    /// <summary>
    /// Each live sprite is detached and queued for freeing. Because the list is cleared, old
    /// handles become invalid and new handles start again from 0.
    /// </summary>
    public void ClearLayeredSprites()
    {
        for (int i = 0; i < _layeredSprites.Count; i++)
        {
            var spr = _layeredSprites[i];
            if (spr != null && GodotObject.IsInstanceValid(spr))
            {
                spr.Material = null;
                spr.Texture = null;
                spr.GetParent()?.RemoveChild(spr);
                spr.QueueFree();
            }
        }
        _layeredSprites.Clear();
    }

    /// <summary>
    /// The handle is the sprite's index in the list. The sprite stays hidden until
    /// UpdateLayeredSpriteFrame gives it a texture, and a supplied material makes additiveBlend
    /// have no effect.
    /// </summary>
    public int AddLayeredSprite(string layerName, int zIndex, Material? material = null, bool additiveBlend = false)
    {
        var spr = new Sprite2D
        {
            Name = string.IsNullOrWhiteSpace(layerName) ? $"LayeredSprite_{_layeredSprites.Count}" : layerName,
            Centered = false,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            ZIndex = zIndex,
            Visible = false,
            Material = material ?? new CanvasItemMaterial
            {
                BlendMode = additiveBlend ? CanvasItemMaterial.BlendModeEnum.Add : CanvasItemMaterial.BlendModeEnum.Mix
            }
        };
        AddChild(spr);
        _layeredSprites.Add(spr);
        return _layeredSprites.Count - 1;
    }

    public void UpdateLayeredSpriteFrame(int handle, Texture2D? texture, Vector2 offset, Vector2 position, float alpha = 1f)
    {
        // Out-of-range handles and freed sprites are ignored, so calls made after
        // ClearLayeredSprites do nothing.
        if (handle < 0 || handle >= _layeredSprites.Count) return;
        var spr = _layeredSprites[handle];
        if (spr == null || !GodotObject.IsInstanceValid(spr)) return;

        // A null texture hides the layer and leaves its other settings as they were.
        if (texture == null)
        {
            spr.Visible = false;
            return;
        }

        spr.Visible = true;
        spr.Texture = texture;
        spr.Offset = offset;
        spr.Position = position;
        // Alpha is applied through a white modulate, clamped to the range 0 to 1.
        var c = Colors.White;
        c.A = Math.Clamp(alpha, 0f, 1f);
        spr.Modulate = c;
    }

    public void SetLayeredSpriteMaterial(int handle, Material? material)
    {
        // A null material removes the sprite's material entirely, including the default blend
        // material.
        if (handle < 0 || handle >= _layeredSprites.Count) return;
        var spr = _layeredSprites[handle];
        if (spr == null || !GodotObject.IsInstanceValid(spr)) return;
        spr.Material = material;
    }

    private bool _inRefresh, _readyDone;

    /// <summary>
    /// The spec is cut at the first '#' and then at the first '@', but only when that character is
    /// past index 0. For example, "a/b.was@x#y" becomes "a/b.was@x" and then "a/b.was".
    /// </summary>
    private static string ExtractCleanAssetPath(string? rawSpec)
    {
        if (string.IsNullOrWhiteSpace(rawSpec)) return "";
        var path = rawSpec;
        int hashIdx = path.IndexOf('#');
        if (hashIdx > 0) path = path.Substring(0, hashIdx);
        int atIdx = path.IndexOf('@');
        if (atIdx > 0) path = path.Substring(0, atIdx);
        return path;
    }
}
