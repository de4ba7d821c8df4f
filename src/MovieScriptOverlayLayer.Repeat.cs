/*
 * Builds and runs a full-screen story overlay. `_Ready` creates a tree of controls under one
 * clipped stage root: map mask, story mask, effect host, video host, top and bottom curtains with
 * chat widgets, a map-name banner, a word host with a background image, and a virtual mouse host.
 * It also adds a separate canvas layer that holds the skip button. Each frame, `_Process` fits the
 * stage to the viewport and then advances the mask, map mask, virtual mouse, banner and curtain
 * animations in that order, doing nothing while the layer is hidden. The many read-only properties
 * report state derived from these animation fields and from node visibility.
 */
using Godot;
using System;

/// <summary>
/// 电影剧本层：
/// 挂在主场景/UI 中的 CanvasLayer，统一做全局遮罩效果。
/// </summary>
public partial class MovieScriptOverlayLayer : CanvasLayer
{
	private Control _stageRoot = null!;
	private ColorRect _mapMaskRect = null!;
	private Node? _customMapMaskParent;
	private ColorRect _maskRect = null!;
	private Control _screenFxHost = null!;
	private Control _videoHost = null!;
	private VideoStreamPlayer _videoPlayer = null!;
	private int _videoGeneration;
	private ColorRect _curtainTop = null!;
	private ColorRect _curtainBottom = null!;
	private Control _curtainChatRoot = null!;
	private Sprite2D _curtainPortrait = null!;
	private Sprite2D _curtainPortraitRight = null!;
	/// <summary>
	/// Both arrays have one entry per curtain slot, including slot 0, and `_Ready` fills them in
	/// slot order.
	/// </summary>
	private readonly ColorRect[] _curtainNameplateBgs = new ColorRect[MovieScriptRuntime.MaxCurtainSlots];
	private readonly Label[] _curtainSpeakerLabels = new Label[MovieScriptRuntime.MaxCurtainSlots];
	private Label _curtainBodyText = null!;
	private Control _wordHost = null!;
	private TextureRect _wordBckImage = null!;
	private string _activeWordBckKey = string.Empty;
	private ColorRect _mapNameRoot = null!;
	private ColorRect _mapNameBg = null!;
	private Label _mapNameLabel = null!;
	private bool _mapNameActive;
	private string _mapNameText = string.Empty;
	private float _mapNameElapsedSec;
	private float _mapNameFadeInSec;
	private float _mapNameHoldSec;
	private float _mapNameFadeOutSec;
	private float _mapNameTotalSec;
	private float _mapNameAlpha;
	/// <summary>
	/// Holds 0 for idle, 1 for fade in, 2 for hold and 3 for fade out, matching the strings
	/// returned by `MapNameBannerPhase`.
	/// </summary>
	private int _mapNamePhase;
	private jallaza.MovieScript.VirtualMouseOverlayRenderer _virtualMouseOverlayRenderer = null!;
	private Control _virtualMouseHost = null!;
	private TextureRect _virtualMouseImage = null!;
	private bool _virtualMouseVisible;
	/// <summary>
	/// The pointer starts at (640, 360), and `_Ready` resets it to the same value.
	/// </summary>
	private Vector2 _virtualMousePos = new(640.0f, 360.0f);
	private Vector2 _virtualMouseMoveStart;
	private Vector2 _virtualMouseMoveTarget;
	private float _virtualMouseMoveElapsedSec;
	private float _virtualMouseMoveDurationSec;
	private bool _virtualMouseMoving;
	private float _virtualMouseAnimSec;
	private int _virtualMouseClickCount;
	private CanvasLayer _skipLayer = null!;
	private Control _skipRoot = null!;
	private Button? _skipButton;
	/// <summary>
	/// A value of -1 means no speaker slot. `HasActiveCurtainChat` and `IsCurtainNameplateVisible`
	/// only accept indices above 0, so slot 0 never counts as an active speaker.
	/// </summary>
	private int _curtainActiveSlotIndex = -1;
	private bool _curtainChatActive;
	private string _curtainChatSpeaker = string.Empty;
	private string _curtainChatText = string.Empty;
	private bool _curtainChatHasPortrait;
	private bool _curtainChatPortraitOnRight;
	private bool _curtainNameplateAssetResolved;
	private bool _curtainNameplateHasCustomAsset;
	private float _upCurtainHeight;
	private float _downCurtainHeight;
	private bool _maskActive;
	private bool _maskUsingLightPreset;
	/// <summary>
	/// Each mask tween keeps a start, target and current colour and alpha plus elapsed and total
	/// time. The `Current` values are what the properties below report.
	/// </summary>
	private Color _maskTintRgb = new(0, 0, 0);
	private Color _maskStartRgb = new(0, 0, 0);
	private Color _maskTargetRgb = new(0, 0, 0);
	private Color _maskCurrentRgb = new(0, 0, 0);
	private float _maskStartAlpha;
	private float _maskTargetAlpha;
	private float _maskCurrentAlpha;
	private float _maskElapsed;
	private float _maskDuration;
	private bool _mapMaskActive;
	private Color _mapMaskTintRgb = new(0, 0, 0);
	private Color _mapMaskStartRgb = new(0, 0, 0);
	private Color _mapMaskTargetRgb = new(0, 0, 0);
	private Color _mapMaskCurrentRgb = new(0, 0, 0);
	private float _mapMaskStartAlpha;
	private float _mapMaskTargetAlpha;
	private float _mapMaskCurrentAlpha;
	private float _mapMaskElapsed;
	private float _mapMaskDuration;
	private bool _curtainAnimating;
	private float _curtainStartProgress;
	private float _curtainTargetProgress;
	private float _curtainCurrentProgress;
	private float _curtainElapsed;
	private float _curtainDuration;

	/// <summary>
	/// The story mask counts as visible when its node is visible and at least one of these is above
	/// the 0.001 threshold: the tint alpha, the current alpha, or a pending target. A fade-in that
	/// starts from zero alpha therefore already counts as visible.
	/// </summary>
	public bool IsMaskVisible => _maskRect is { Visible: true } &&
		(_maskTintRgb.A > 0.001f || _maskCurrentAlpha > 0.001f || (_maskActive && _maskTargetAlpha > 0.001f));

	/// <summary>
	/// Reads the alpha the node actually shows, not the tween field. For example, A = 0.5 gives
	/// 127.5, which rounds to 128 and stays inside the clamp.
	/// </summary>
	public byte MaskAlphaByte => (byte)Mathf.Clamp(Mathf.RoundToInt(_maskRect.Color.A * 255.0f), 0, 255);

	/// <summary>
	/// Packs the colour as 0xRRGGBB and drops alpha. For example, R8 = 255, G8 = 128, B8 = 0 gives
	/// 0xFF8000.
	/// </summary>
	public uint MaskCurrentRgb => ((uint)_maskCurrentRgb.R8 << 16) | ((uint)_maskCurrentRgb.G8 << 8) | (uint)_maskCurrentRgb.B8;

	public string MaskCurrentColor => _maskCurrentRgb.ToHtml();

	public bool IsMapMaskVisible => _mapMaskRect is { Visible: true } &&
		(_mapMaskTintRgb.A > 0.001f || _mapMaskCurrentAlpha > 0.001f || (_mapMaskActive && _mapMaskTargetAlpha > 0.001f));

	public byte MapMaskAlphaByte => (byte)Mathf.Clamp(Mathf.RoundToInt(_mapMaskRect.Color.A * 255.0f), 0, 255);

	public uint MapMaskCurrentRgb => ((uint)_mapMaskCurrentRgb.R8 << 16) | ((uint)_mapMaskCurrentRgb.G8 << 8) | (uint)_mapMaskCurrentRgb.B8;

	public string MapMaskCurrentColor => _mapMaskCurrentRgb.ToHtml();

	/// <summary>
	/// Returns an empty string when the map mask has no custom parent.
	/// </summary>
	public string MapMaskAttachedParent => _customMapMaskParent?.GetPath().ToString() ?? string.Empty;

	public float CurtainProgress => GetCurtainProgress();

	/// <summary>
	/// Each curtain bar counts only when its node is visible and its colour alpha is above the
	/// threshold. The chat root counts whenever its node is visible.
	/// </summary>
	public bool IsCurtainVisible =>
		(_curtainTop is { Visible: true } && _curtainTop.Color.A > 0.001f) ||
		(_curtainBottom is { Visible: true } && _curtainBottom.Color.A > 0.001f) ||
		(_curtainChatRoot is { Visible: true });

	/// <summary>
	/// True if any one of the current, start or target progress values is above the threshold.
	/// </summary>
	public bool IsCurtainTargetVisible => _curtainCurrentProgress > 0.001f || _curtainStartProgress > 0.001f || _curtainTargetProgress > 0.001f;

	/// <summary>
	/// Both target heights are gated on the story mask node being visible, not on the curtains, and
	/// read 0 otherwise.
	/// </summary>
	public float TargetUpCurtainHeightPx => _maskRect is { Visible: true } ? ComputeTargetCurtainHeights().UpHeight : 0.0f;

	public float TargetDownCurtainHeightPx => _maskRect is { Visible: true } ? ComputeTargetCurtainHeights().DownHeight : 0.0f;

	/// <summary>
	/// The count includes the background image that `_Ready` adds to the word host. It reads 0 only
	/// before `_Ready` has run.
	/// </summary>
	public int ActiveWordCount => _wordHost?.GetChildCount() ?? 0;

	public bool IsWordBckVisible => _wordBckImage is { Visible: true } && _wordBckImage.Texture is not null && _wordBckImage.Modulate.A > 0.001f;

	/// <summary>
	/// Returns the node only while `IsWordBckVisible` holds, and null otherwise. `SkipButtonNode`
	/// follows the same pattern.
	/// </summary>
	public TextureRect? WordBckNode => IsWordBckVisible ? _wordBckImage : null;

	public string ActiveWordBckKey => _activeWordBckKey;

	/// <summary>
	/// A button that is visible but disabled does not count as visible.
	/// </summary>
	public bool IsSkipButtonVisible => _skipButton is { Visible: true, Disabled: false };

	public Button? SkipButtonNode => IsSkipButtonVisible ? _skipButton : null;

	/// <summary>
	/// Returns a zero size when there is no viewport.
	/// </summary>
	public Vector2 ResolvedViewportSize => GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;

	public bool IsMaskUsingLightPreset => _maskUsingLightPreset;

	public bool HasActiveCurtainChat => _curtainChatActive && _curtainActiveSlotIndex > 0;

	public string ActiveCurtainChatSpeaker => _curtainChatSpeaker;

	public string ActiveCurtainChatText => _curtainChatText;

	public float TopCurtainHeightPx => _upCurtainHeight;

	public float BottomCurtainHeightPx => _downCurtainHeight;

	public float BottomCurtainTopY => _curtainBottom?.Position.Y ?? 0.0f;

	public int ActiveCurtainSlotCount => MovieScriptRuntime.GetCurtainSlotCount();

	public int ActiveCurtainSpeakerSlotIndex => _curtainActiveSlotIndex;

	/// <summary>
	/// The nameplate counts as visible only when a custom asset was found, the slot index lies
	/// between 1 and the last array index, and that slot's background node is visible.
	/// </summary>
	public bool IsCurtainNameplateVisible => _curtainNameplateHasCustomAsset && _curtainActiveSlotIndex > 0 && _curtainActiveSlotIndex < _curtainNameplateBgs.Length && _curtainNameplateBgs[_curtainActiveSlotIndex] is { Visible: true };

	/// <summary>
	/// Resolves the portrait rectangle twice per read, and the nameplate property below does the
	/// same.
	/// </summary>
	public float ActiveCurtainPortraitBottomY => ResolveActiveCurtainPortraitRect().Position.Y + ResolveActiveCurtainPortraitRect().Size.Y;

	public float ActiveCurtainNameplateBottomY => ResolveActiveCurtainNameplateRect().Position.Y + ResolveActiveCurtainNameplateRect().Size.Y;

	public string LastWordFontId { get; private set; } = string.Empty;

	public string LastWordFontPath { get; private set; } = string.Empty;

	public int LastWordVerticalColumnCount { get; private set; }

	public bool IsVirtualMouseVisible => _virtualMouseVisible;

	public Vector2 VirtualMousePosition => _virtualMousePos;

	public int VirtualMouseClickCount => _virtualMouseClickCount;

	public int ActiveVirtualMouseClickEffectCount => _virtualMouseOverlayRenderer.GetActiveClickEffectCount();

	public bool IsMapNameBannerVisible => _mapNameRoot is { Visible: true } && _mapNameActive;

	public string ActiveMapNameText => _mapNameText;

	public float MapNameBannerAlpha => _mapNameAlpha;

	public string MapNameBannerPhase => _mapNamePhase switch
	{
		1 => "FadeIn",
		2 => "Hold",
		3 => "FadeOut",
		_ => "Idle"
	};

	public float MapNameBannerTotalSec => _mapNameTotalSec;

	public Control ScreenFxHost => _screenFxHost;

	/// <summary>
	/// Requires both a visible host and a player that is currently playing.
	/// </summary>
	public bool HasActiveVideo => _videoHost is { Visible: true } && _videoPlayer.IsPlaying();

	public string ActiveVideoKey { get; private set; } = string.Empty;

	public bool ActiveVideoDisEnter { get; private set; }

	/// <summary>
	/// New overlays default to centered, one-shot playback at speed 1.
	/// </summary>
	public bool ActiveVideoIsCenter { get; private set; } = true;

	public bool ActiveVideoIsOnce { get; private set; } = true;

	public float ActiveVideoSpeed { get; private set; } = 1.0f;

	public string ActiveVideoCachePath { get; private set; } = string.Empty;

	public VideoStreamPlayer VideoPlayerNode => _videoPlayer;

	public override void _Ready()
	{
		base._Ready();
		// Pausable processing stops `_Process`, and with it every animation here, while the scene
		// tree is paused.
		ProcessMode = ProcessModeEnum.Pausable;

		// The stage root has full-rect anchors but starts at zero size. `_Process` sizes it every
		// frame, and `ClipContents` keeps all overlay children inside it. Children are drawn in
		// the order they are added below, with later ones on top.
		_stageRoot = new Control
		{
			Name = "StageRoot",
			AnchorRight = 1.0f,
			AnchorBottom = 1.0f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.0f,
			Position = Vector2.Zero,
			Size = Vector2.Zero,
			ClipContents = true,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		AddChild(_stageRoot);

		// Added as the first stage child, so the map mask is drawn beneath the story mask and all
		// other layers.
		_mapMaskRect = new ColorRect
		{
			Name = "GlobalMapMask",
			AnchorRight = 1.0f,
			AnchorBottom = 1.0f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.0f,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			Color = new Color(0, 0, 0, 0)
		};
		_stageRoot.AddChild(_mapMaskRect);

		_maskRect = new ColorRect
		{
			Name = "GlobalStoryMask",
			AnchorRight = 1.0f,
			AnchorBottom = 1.0f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.0f,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			Color = new Color(0, 0, 0, 0)
		};
		_stageRoot.AddChild(_maskRect);

		_screenFxHost = new Control
		{
			Name = "ScreenFxHost",
			AnchorRight = 1.0f,
			AnchorBottom = 1.0f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.0f,
			ClipContents = false,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_stageRoot.AddChild(_screenFxHost);

		_videoHost = new Control
		{
			Name = "StoryVideoHost",
			AnchorRight = 1.0f,
			AnchorBottom = 1.0f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.0f,
			ClipContents = false,
			Visible = false,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_stageRoot.AddChild(_videoHost);

		// `Expand` lets the video stretch to the player's size. The `Finished` signal is wired
		// before the player joins the tree.
		_videoPlayer = new VideoStreamPlayer
		{
			Name = "StoryVideoPlayer",
			Expand = true,
			Loop = false,
			Visible = false,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_videoPlayer.Finished += OnVideoFinished;
		_videoHost.AddChild(_videoPlayer);

		// Anchored to the top edge with zero offsets, so the curtain starts with no height until
		// it is sized elsewhere.
		_curtainTop = new ColorRect
		{
			Name = "UpCurtain",
			AnchorRight = 1.0f,
			AnchorBottom = 0.0f,
			OffsetLeft = 0.0f,
			OffsetTop = 0.0f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.0f,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			Color = new Color(0, 0, 0, 0)
		};
		_stageRoot.AddChild(_curtainTop);

		// All anchors sit on the top edge, so the bottom curtain's vertical placement comes from
		// its position. `BottomCurtainTopY` reads that position.
		_curtainBottom = new ColorRect
		{
			Name = "DownCurtain",
			AnchorLeft = 0.0f,
			AnchorTop = 0.0f,
			AnchorRight = 1.0f,
			AnchorBottom = 0.0f,
			OffsetLeft = 0.0f,
			OffsetTop = 0.0f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.0f,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			Color = new Color(0, 0, 0, 0)
		};
		_stageRoot.AddChild(_curtainBottom);

		_curtainChatRoot = new Control
		{
			Name = "CurtainChatRoot",
			AnchorRight = 1.0f,
			AnchorBottom = 1.0f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.0f,
			Visible = false,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_stageRoot.AddChild(_curtainChatRoot);

		_curtainPortrait = new Sprite2D { Visible = false };
		_curtainChatRoot.AddChild(_curtainPortrait);
		// The right-side portrait is mirrored horizontally.
		_curtainPortraitRight = new Sprite2D
		{
			Visible = false,
			FlipH = true
		};
		_curtainChatRoot.AddChild(_curtainPortraitRight);

		// Creates one hidden nameplate background and one speaker label per slot. Each slot adds
		// its background before its label, so the label draws over it.
		for (var slotIndex = 0; slotIndex < MovieScriptRuntime.MaxCurtainSlots; slotIndex++)
		{
			var nameplateBg = new ColorRect
			{
				Name = $"CurtainNameplateBg{slotIndex}",
				Color = new Color(0, 0, 0, 0),
				Visible = false,
				MouseFilter = Control.MouseFilterEnum.Ignore
			};
			_curtainChatRoot.AddChild(nameplateBg);
			_curtainNameplateBgs[slotIndex] = nameplateBg;

			var speakerLabel = new Label
			{
				Name = $"CurtainChatSpeaker{slotIndex}",
				AutowrapMode = TextServer.AutowrapMode.Off
			};
			speakerLabel.HorizontalAlignment = HorizontalAlignment.Center;
			speakerLabel.VerticalAlignment = VerticalAlignment.Center;
			speakerLabel.Visible = false;
			speakerLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
			speakerLabel.Modulate = new Color(0.95f, 0.95f, 0.95f, 0.98f);
			_curtainChatRoot.AddChild(speakerLabel);
			_curtainSpeakerLabels[slotIndex] = speakerLabel;
		}

		// The body text wraps on words and clips anything that does not fit its rectangle.
		_curtainBodyText = new Label
		{
			Name = "CurtainChatBody",
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		_curtainBodyText.HorizontalAlignment = HorizontalAlignment.Left;
		_curtainBodyText.VerticalAlignment = VerticalAlignment.Center;
		_curtainBodyText.Visible = false;
		_curtainBodyText.MouseFilter = Control.MouseFilterEnum.Ignore;
		_curtainBodyText.Modulate = new Color(0.98f, 0.98f, 0.98f, 1.0f);
		_curtainBodyText.ClipText = true;
		_curtainChatRoot.AddChild(_curtainBodyText);

		// Anchored to the screen centre with zero offsets, so the banner occupies a single point
		// until something gives it a size.
		_mapNameRoot = new ColorRect
		{
			Name = "MapNameBannerRoot",
			AnchorLeft = 0.5f,
			AnchorTop = 0.5f,
			AnchorRight = 0.5f,
			AnchorBottom = 0.5f,
			OffsetLeft = 0.0f,
			OffsetTop = 0.0f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.0f,
			Color = new Color(0, 0, 0, 0),
			Visible = false,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_stageRoot.AddChild(_mapNameRoot);

		_mapNameBg = new ColorRect
		{
			Name = "MapNameBannerBg",
			AnchorRight = 1.0f,
			AnchorBottom = 1.0f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.0f,
			Color = new Color(0, 0, 0, 0),
			MouseFilter = Control.MouseFilterEnum.Ignore,
			Visible = false
		};
		_mapNameRoot.AddChild(_mapNameBg);

		// Anchored across the full width at the vertical middle, with offsets of -0.5 and 0.5
		// around that line, and centred on both axes.
		_mapNameLabel = new Label
		{
			Name = "MapNameBannerLabel",
			AnchorLeft = 0.0f,
			AnchorTop = 0.5f,
			AnchorRight = 1.0f,
			AnchorBottom = 0.5f,
			OffsetLeft = 0.0f,
			OffsetTop = -0.5f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.5f,
			AutowrapMode = TextServer.AutowrapMode.Off,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_mapNameRoot.AddChild(_mapNameLabel);

		_wordHost = new Control
		{
			Name = "WordHost",
			AnchorRight = 1.0f,
			AnchorBottom = 1.0f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.0f,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_stageRoot.AddChild(_wordHost);

		// Added as the word host's first child, so word nodes added later draw over this
		// background.
		_wordBckImage = new TextureRect
		{
			Name = "WordBckBackground",
			AnchorRight = 1.0f,
			AnchorBottom = 1.0f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.0f,
			Visible = false,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_wordHost.AddChild(_wordBckImage);

		// The renderer draws into the virtual mouse host once attached. Click effect counts come
		// from the renderer.
		_virtualMouseOverlayRenderer = new jallaza.MovieScript.VirtualMouseOverlayRenderer();
		// The pivot offset of (2, 2) within the 32 by 32 box is the point that rotation and scale
		// act around.
		_virtualMouseHost = new Control
		{
			Name = "VirtualMouseHost",
			Visible = false,
			Size = new Vector2(32.0f, 32.0f),
			PivotOffset = new Vector2(2.0f, 2.0f),
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_stageRoot.AddChild(_virtualMouseHost);
		_virtualMouseOverlayRenderer.AttachTo(_virtualMouseHost);
		_virtualMousePos = new Vector2(640.0f, 360.0f);

		// The skip overlay copies this layer's `Layer` value and is also pausable, so the skip
		// button pauses together with the rest of the overlay.
		_skipLayer = new CanvasLayer
		{
			Name = "SkipOverlay",
			Layer = Layer,
			FollowViewportEnabled = false,
			ProcessMode = ProcessModeEnum.Pausable
		};
		AddChild(_skipLayer);

		_skipRoot = new Control
		{
			Name = "SkipRoot",
			AnchorRight = 1.0f,
			AnchorBottom = 1.0f,
			OffsetRight = 0.0f,
			OffsetBottom = 0.0f,
			Visible = false,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_skipLayer.AddChild(_skipRoot);

		// The factory may return null. In that case no press handler is attached and
		// `IsSkipButtonVisible` stays false.
		_skipButton = SkipButtonVisual.CreateFromPackWithFallback(_skipRoot);
		if (_skipButton != null)
		{
			// The returned task is discarded because the handler has no result to wait on.
			_skipButton.Pressed += () =>
			{
				_ = OnSkipPressedAsync();
			};
		}
	}

	public override void _Process(double delta)
	{
		// While the layer is hidden, no timer advances, so every fade and move resumes where it
		// stopped once the layer is shown again.
		if (!Visible)
		{
			return;
		}

		//令屏幕与2d画布大小相同，在不同分辨率时也一致
		var currentViewportSize = GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
		if (currentViewportSize.X > 0.0f && currentViewportSize.Y > 0.0f)
		{
			// Sizes are pushed to the controls only for a non-zero viewport, which avoids
			// collapsing them to zero during startup or minimise.
			ApplyStageSizeToAllControls(_stageRoot, currentViewportSize);
		}

		// The stage size is reassigned every frame, even when the step above was skipped.
		_stageRoot.Size = ResolveViewportSize();
		var dt = (float)delta;
		// All five steps receive the same frame delta.
		AdvanceMask(dt);
		AdvanceMapMask(dt);
		AdvanceVirtualMouse(dt);
		AdvanceMapNameBanner(dt);
		AdvanceCurtains(dt);
	}

	/// <summary>
	/// Both `Show` and `Hide` only toggle `Visible`, which `_Process` checks at the top of each
	/// frame.
	/// </summary>
	public new void Show()
	{
		base.Visible = true;
	}

	public new void Hide()
	{
		base.Visible = false;
	}

	private async System.Threading.Tasks.Task OnSkipPressedAsync()
	{
		// A missing or already disabled button logs an error and returns.
		if (_skipButton is null || _skipButton.Disabled)
		{
			GD.PrintErr("[SelfUiManager] SkipButton 不可用或已被禁用。");
			return;
		}

		// Disabling the button first makes every later press stop at the guard above.
		_skipButton.Disabled = true;
		GD.Print("[SelfUiManager] 点击跳过按钮。");
		// Awaiting an already completed task finishes synchronously, so the method completes
		// within the press handler.
		await System.Threading.Tasks.Task.CompletedTask;
	}
}
