/*
 * Builds and holds a full-screen overlay for scripted scenes: a map mask, a screen mask, an
 * effects host, a video host, top and bottom curtains, a curtain chat area with two portrait and
 * nameplate slots, a word host, a map-name banner, a virtual mouse layer, and a skip button on its
 * own higher canvas layer. The node tree is built once, lazily, by EnsureNodes; _Ready,
 * EnsureInitialized, ScreenFxHost, SetSkipButtonVisible and ResizeCurtain all call it, so they
 * work even before _Ready runs. Children are added to the stage root in drawing order, so later
 * ones cover earlier ones. The many read-only properties report the current mask, curtain, chat,
 * word, banner, mouse and video state, and skip-button presses are forwarded through
 * SkipRequested.
 */
using System;
using Godot;
using DORSAREN.UI.OfficialKit;

public partial class MovieScriptOverlayLayer : CanvasLayer
{
	public const float OfficialUpCurtainHeight = 60.0f;
	public const float OfficialDownCurtainHeight = 120.0f;
	/// <summary>
	/// Two thirds of a second, about 0.667 s.
	/// </summary>
	public const float OfficialCurtainSlideDurationSec = 2.0f / 3.0f;
	public const float OfficialMaskDefaultDurationSec = 1.0f;
	public const float OfficialMapNameFadeInSec = 0.35f;
	public const float OfficialMapNameHoldSec = 3.0f;
	public const float OfficialMapNameFadeOutSec = 0.45f;
	public const string OfficialWordBckJinyuye1Key = "wdf/补充资源/电影UI/wzife/qitan/jinyuye/jinyuye1.png";
	public const string OfficialWordBckJinyuye2Key = "wdf/补充资源/电影UI/wzife/qitan/jinyuye/jinyuye2.png";
	public const string OfficialVirtualCursorKey = "wdf/补充资源/电影UI/wzife/cursor/01.tcp";
	public const string OfficialVirtualClickFxKey = "wdf/补充资源/电影动画/addon/click.tcp";
	private const float SkipButtonWidth = 104.0f;
	private const float CurtainNameplateNativeWidth = 140.0f;
	private const float CurtainNameplateNativeHeight = 30.0f;
	private const string CurtainNameplateWdfKey = "wdf/补充资源/电影UI/image/对话底.tcp";
	private const string CurtainNameplateAsset = "res://client/assets/wdf/补充资源/电影UI/image/对话底.tcp";
	/// <summary>
	/// A cursor frame lasts 4/30 ≈ 0.133 s, which is 7.5 frames per second; a click frame lasts
	/// 2/30 ≈ 0.067 s, which is 15 frames per second.
	/// </summary>
	private const double VirtualCursorFrameSec = 4.0 / 30.0;
	private const double VirtualClickFrameSec = 2.0 / 30.0;
	/// <summary>
	/// These caches are static, so every instance of the overlay shares one set of cursor and click
	/// frames.
	/// </summary>
	private static ImageTexture[] _cachedCursorFrames;
	private static bool _cursorFramesLoaded;
	private static ImageTexture[] _cachedClickFrames;
	private static Vector2[] _cachedClickOffsets;
	private static bool _clickFramesLoaded;
	private Control _stageRoot;
	private OfficialNineSlice _mapMaskRect;
	private Node _customMapMaskParent;
	private OfficialNineSlice _maskRect;
	private Control _screenFxHost;
	private Control _videoHost;
	private VideoStreamPlayer _videoPlayer;
	private int _videoGeneration;
	private OfficialNineSlice _curtainTop;
	private OfficialNineSlice _curtainBottom;
	private Control _curtainChatRoot;
	private ClassicImage _curtainPortrait;
	private ClassicImage _curtainPortraitRight;
	private RichTextDisplay _curtainBodyText;
	private Control _wordHost;
	private ClassicImage _wordBckImage;
	private Control _mapNameRoot;
	private OfficialNineSlice _mapNameBg;
	private OfficialRichText _mapNameLabel;
	private bool _mapNameActive;
	private double _mapNameElapsedSec;
	private double _mapNameTotalSec;
	private float _mapNameAlpha;
	private Control _virtualMouseHost;
	private ClassicImage _virtualMouseImage;
	private bool _virtualMouseVisible;
	private Vector2 _virtualMousePos;
	private Vector2 _virtualMouseMoveStart;
	private Vector2 _virtualMouseMoveTarget;
	private double _virtualMouseMoveElapsedSec;
	private double _virtualMouseMoveDurationSec;
	private bool _virtualMouseMoving;
	private double _virtualMouseAnimSec;
	private int _virtualMouseClickCount;
	private CanvasLayer _skipLayer;
	private Control _skipRoot;
	private OfficialButton _skipButton;
	private bool _curtainChatActive;
	private bool _curtainChatHasPortrait;
	private bool _curtainChatPortraitOnRight;
	private bool _curtainNameplateAssetResolved;
	private bool _curtainNameplateHasCustomAsset;
	private bool _maskActive;
	private bool _maskUsingLightPreset;
	/// <summary>
	/// Colours are 0xRRGGBB ints. Alpha is a float on the 0–255 byte scale, not 0–1, as
	/// MaskAlphaByte and MapMaskAlphaByte show by rounding and clamping it to 0–255.
	/// </summary>
	private int _maskTintRgb;
	private int _maskStartRgb;
	private int _maskTargetRgb;
	private int _maskCurrentRgb;
	private float _maskStartAlpha;
	private float _maskTargetAlpha;
	private float _maskCurrentAlpha;
	private double _maskElapsed;
	private double _maskDuration;
	private bool _mapMaskActive;
	private int _mapMaskTintRgb;
	private int _mapMaskStartRgb;
	private int _mapMaskTargetRgb;
	private int _mapMaskCurrentRgb;
	private float _mapMaskStartAlpha;
	private float _mapMaskTargetAlpha;
	private float _mapMaskCurrentAlpha;
	private double _mapMaskElapsed;
	private double _mapMaskDuration;
	private bool _curtainAnimating;
	private float _curtainStartProgress;
	private float _curtainTargetProgress;
	private float _curtainCurrentProgress;
	private double _curtainElapsed;
	private double _curtainDuration;

	/// <summary>
	/// The threshold is on the 0–255 scale. An alpha of 0.4 rounds to byte 0 and counts as hidden,
	/// while 0.8 rounds to byte 1 and counts as visible.
	/// </summary>
	public bool IsMaskVisible => _maskCurrentAlpha > 0.5f;
	public int MaskAlphaByte => Mathf.Clamp(Mathf.RoundToInt(_maskCurrentAlpha), 0, 255);
	public int MaskCurrentRgb => _maskCurrentRgb;
	public Color MaskCurrentColor => OfficialKitAssets.Rgb(_maskCurrentRgb, MaskAlphaByte);
	public bool IsMapMaskVisible => _mapMaskCurrentAlpha > 0.5f;
	public int MapMaskAlphaByte => Mathf.Clamp(Mathf.RoundToInt(_mapMaskCurrentAlpha), 0, 255);
	public int MapMaskCurrentRgb => _mapMaskCurrentRgb;
	public Color MapMaskCurrentColor => OfficialKitAssets.Rgb(_mapMaskCurrentRgb, MapMaskAlphaByte);
	public Node MapMaskAttachedParent => _customMapMaskParent;
	public float CurtainProgress => _curtainCurrentProgress;
	/// <summary>
	/// Progress just above zero still counts as hidden, so a curtain that has almost finished
	/// closing reads as not visible.
	/// </summary>
	public bool IsCurtainVisible => _curtainCurrentProgress > 0.01f;
	public bool IsCurtainTargetVisible => _curtainTargetProgress > 0.01f;
	public float TargetUpCurtainHeightPx => _upCurtainHeight;
	public float TargetDownCurtainHeightPx => _downCurtainHeight;
	public int ActiveWordCount => _words.Count;
	public bool IsWordBckVisible => _wordBckImage != null && GodotObject.IsInstanceValid(_wordBckImage) && _wordBckImage.Visible;
	public ClassicImage WordBckNode => _wordBckImage;
	public string ActiveWordBckKey => _activeWordBckKey;
	public bool IsSkipButtonVisible => _skipButton != null && GodotObject.IsInstanceValid(_skipButton) && _skipButton.Visible;
	public Vector2 ResolvedViewportSize => ResolveViewportSize();
	public bool IsMaskUsingLightPreset => _maskUsingLightPreset;
	public OfficialButton SkipButtonNode => _skipButton;
	public bool HasActiveCurtainChat => _curtainChatActive;
	public string ActiveCurtainChatSpeaker => _curtainChatSpeaker;
	public string ActiveCurtainChatText => _curtainChatText;
	public float TopCurtainHeightPx => ResolveTopCurtainHeight(ResolveViewportSize());
	public float BottomCurtainHeightPx => ResolveBottomCurtainHeight(ResolveViewportSize());
	public float BottomCurtainTopY => ResolveViewportSize().Y - BottomCurtainHeightPx;
	/// <summary>
	/// Counts the filled chat slots, giving a value from 0 to 2.
	/// </summary>
	public int ActiveCurtainSlotCount => (_curtainSlots[0] != null ? 1 : 0) + (_curtainSlots[1] != null ? 1 : 0);
	public int ActiveCurtainSpeakerSlotIndex => _curtainActiveSlotIndex;
	/// <summary>
	/// When the active slot is 0 or 1, both calls test that same slot. For any other index the
	/// first call tests slot 0 and the second tests slot 1, so either visible nameplate makes the
	/// result true.
	/// </summary>
	public bool IsCurtainNameplateVisible => IsCurtainNameplateVisibleAt(_curtainActiveSlotIndex is 0 or 1 ? _curtainActiveSlotIndex : 0)
	                                         || IsCurtainNameplateVisibleAt(_curtainActiveSlotIndex is 0 or 1 ? _curtainActiveSlotIndex : 1);

	/// <summary>
	/// An index outside 0 and 1 gives false rather than an exception, and so does a nameplate that
	/// is missing, freed or hidden.
	/// </summary>
	public bool IsCurtainNameplateVisibleAt(int slotIndex)
	{
		if (slotIndex < 0 || slotIndex > 1)
			return false;
		var bg = _curtainNameplateBgs[slotIndex];
		return bg != null && GodotObject.IsInstanceValid(bg) && bg.Visible;
	}
	/// <summary>
	/// Gives NaN when the active slot has no valid, visible portrait, so callers must test with
	/// float.IsNaN. The Y value uses the portrait's Position, which is local to its parent, the
	/// chat root.
	/// </summary>
	public float ActiveCurtainPortraitBottomY
	{
		get
		{
			var portrait = GetCurtainSlotPortrait(_curtainActiveSlotIndex);
			if (portrait == null || !GodotObject.IsInstanceValid(portrait) || !portrait.Visible)
				return float.NaN;
			return portrait.Position.Y + portrait.Size.Y;
		}
	}
	/// <summary>
	/// Like ActiveCurtainPortraitBottomY, this gives NaN when the active index is not 0 or 1, or
	/// when that slot's nameplate is missing, freed or hidden.
	/// </summary>
	public float ActiveCurtainNameplateBottomY
	{
		get
		{
			if (_curtainActiveSlotIndex is not (0 or 1))
				return float.NaN;
			var bg = _curtainNameplateBgs[_curtainActiveSlotIndex];
			if (bg == null || !GodotObject.IsInstanceValid(bg) || !bg.Visible)
				return float.NaN;
			return bg.Position.Y + bg.Size.Y;
		}
	}

	/// <summary>
	/// Any index other than 0 or 1 yields null, which the bottom-Y properties above turn into NaN.
	/// </summary>
	public ClassicImage GetCurtainSlotPortrait(int slotIndex)
	{
		return slotIndex switch
		{
			0 => _curtainPortrait,
			1 => _curtainPortraitRight,
			_ => null
		};
	}
	/// <summary>
	/// With no words these three fall back to -1, null and 0, so callers can read them without
	/// checking ActiveWordCount first.
	/// </summary>
	public int LastWordFontId => _words.Count > 0 ? _words[_words.Count - 1].FontId : -1;
	public string LastWordFontPath => _words.Count > 0 ? _words[_words.Count - 1].FontPath : null;
	public int LastWordVerticalColumnCount => _words.Count > 0 ? _words[_words.Count - 1].VerticalColumnCount : 0;
	public bool IsVirtualMouseVisible => _virtualMouseVisible;
	public Vector2 VirtualMousePosition => _virtualMousePos;
	public int VirtualMouseClickCount => _virtualMouseClickCount;
	public int ActiveVirtualMouseClickEffectCount => _virtualMouseClickFx.Count;
	public bool IsMapNameBannerVisible => _mapNameActive && _mapNameRoot != null && GodotObject.IsInstanceValid(_mapNameRoot) && _mapNameRoot.Visible;
	public string ActiveMapNameText => _mapNameText;
	public float MapNameBannerAlpha => _mapNameAlpha;
	public string MapNameBannerPhase => _mapNamePhase;
	public double MapNameBannerTotalSec => _mapNameTotalSec;
	/// <summary>
	/// Builds the nodes on demand, so callers can parent effects here before _Ready has run.
	/// </summary>
	public Control ScreenFxHost { get { EnsureNodes(); return _screenFxHost; } }
	public bool HasActiveVideo { get; private set; }
	public bool ActiveVideoDisEnter { get; private set; }
	public bool ActiveVideoIsCenter { get; private set; }
	public bool ActiveVideoIsOnce { get; private set; }
	public string ActiveVideoCachePath { get; private set; }
	public VideoStreamPlayer VideoPlayerNode => _videoPlayer;
	public event System.Action SkipRequested;

	public override void _Ready()
	{
		// Canvas layers with higher numbers draw on top. The skip layer below uses 95, which keeps
		// the button above this layer.
		Layer = 86;
		EnsureNodes();
	}

	public override void _ExitTree()
	{
		// Passes null to release any custom map-mask parent, and stops video playback, before the
		// base class cleans up.
		AttachMapMaskParent(null);
		StopVideoClip();
		base._ExitTree();
	}

	public void EnsureInitialized()
	{
		EnsureNodes();
	}

	private void EnsureNodes()
	{
		// The whole tree is rebuilt only when the stage root is missing or has been freed;
		// otherwise every later call returns at once.
		if (_stageRoot != null && GodotObject.IsInstanceValid(_stageRoot))
			return;

		var vp = ResolveViewportSize();
		_stageRoot = (Control)ClassDB.Instantiate("Control").AsGodotObject();
		_stageRoot.Name = "MovieScriptOverlayRoot";
		// Ignoring the mouse lets clicks pass through the overlay to the game below; every
		// container here does the same.
		_stageRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
		// The root is sized once, to the viewport size at build time.
		OfficialSkinPresets.ApplyBox(_stageRoot, 0, 0, vp.X, vp.Y);
		AddChild(_stageRoot);

		// Both masks start hidden with black tint and alpha 0. The map mask is added first, so the
		// screen mask draws over it.
		_mapMaskRect = CreateSolidFullScreenSlice(_stageRoot, "MovieMapMask", 0, 0);
		_maskRect = CreateSolidFullScreenSlice(_stageRoot, "MovieScreenMask", 0, 0);
		_screenFxHost = (Control)ClassDB.Instantiate("Control").AsGodotObject();
		_screenFxHost.Name = "MovieScreenFxHost";
		_screenFxHost.MouseFilter = Control.MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(_screenFxHost, 0, 0, vp.X, vp.Y);
		_stageRoot.AddChild(_screenFxHost);
		_videoHost = (Control)ClassDB.Instantiate("Control").AsGodotObject();
		_videoHost.Name = "MovieVideoHost";
		_videoHost.MouseFilter = Control.MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(_videoHost, 0, 0, vp.X, vp.Y);
		_stageRoot.AddChild(_videoHost);

		// The curtains are added after the effects and video hosts, so they cover those layers at
		// the top and bottom edges.
		_curtainTop = CreateCurtainSlice(_stageRoot, "MovieCurtainTop");
		_curtainBottom = CreateCurtainSlice(_stageRoot, "MovieCurtainBottom");

		_curtainChatRoot = (Control)ClassDB.Instantiate("Control").AsGodotObject();
		_curtainChatRoot.Name = "MovieCurtainChatRoot";
		_curtainChatRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
		_curtainChatRoot.Visible = false;
		OfficialSkinPresets.ApplyBox(_curtainChatRoot, 0, 0, vp.X, vp.Y);
		_stageRoot.AddChild(_curtainChatRoot);

		_curtainPortrait = ClassicImage.Of(null, false);
		_curtainPortrait.Name = "MovieCurtainPortrait";
		// KeepSize with Keep stretch shows the portrait at its texture's own pixel size.
		_curtainPortrait.ExpandMode = TextureRect.ExpandModeEnum.KeepSize;
		_curtainPortrait.StretchMode = TextureRect.StretchModeEnum.Keep;
		_curtainPortrait.MouseFilter = Control.MouseFilterEnum.Ignore;
		_curtainPortrait.Visible = false;
		_curtainChatRoot.AddChild(_curtainPortrait);

		_curtainPortraitRight = ClassicImage.Of(null, false);
		_curtainPortraitRight.Name = "MovieCurtainPortraitRight";
		_curtainPortraitRight.ExpandMode = TextureRect.ExpandModeEnum.KeepSize;
		_curtainPortraitRight.StretchMode = TextureRect.StretchModeEnum.Keep;
		_curtainPortraitRight.MouseFilter = Control.MouseFilterEnum.Ignore;
		_curtainPortraitRight.Visible = false;
		_curtainChatRoot.AddChild(_curtainPortraitRight);

		// Builds the two speaker slots, 0 and 1, each with a nameplate background and a speaker
		// label. They are stored in arrays that IsCurtainNameplateVisibleAt and
		// ActiveCurtainNameplateBottomY index by slot.
		for (int i = 0; i < 2; i++)
		{
			var nameplate = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
				_curtainChatRoot,
				$"MovieCurtainNameplate_{i}");
			nameplate.StretchFlag = 3;
			nameplate.AlphaByte = 255;
			nameplate.BlockInput = false;
			nameplate.MouseFilter = Control.MouseFilterEnum.Ignore;
			nameplate.Visible = false;
			_curtainNameplateBgs[i] = nameplate;

			var label = OfficialModalHelper.CreateRichLabel(
				_curtainChatRoot,
				$"MovieCurtainSpeaker_{i}",
				0f,
				0f,
				CurtainNameplateNativeWidth,
				CurtainNameplateNativeHeight,
				"",
				16,
				1,
				true,
				0xFFD966,
				1
			);
			label.Visible = false;
			_curtainSpeakerLabels[i] = label;
		}

		// Only the font from the word-font lookup for id 0 is used here. SetFont is called only
		// when that lookup returns a font.
		var (bodyFont, _) = ResolveOfficialWordFont(0);
		_curtainBodyText = new RichTextDisplay
		{
			Name = "MovieCurtainBodyText"
		};
		if (bodyFont != null)
			_curtainBodyText.SetFont(bodyFont);
		_curtainBodyText.SetFontSize(16);
		_curtainBodyText.SetLineGap(6);
		_curtainBodyText.SetDefaultColor(OfficialKitAssets.Rgb(0xFFFFFF, 255));
		_curtainBodyText.SetOutline(ClassicColorRules.BLACK, 1);
		// The body text has a black outline one pixel wide and a shadow offset one pixel right and
		// one pixel down.
		_curtainBodyText.SetShadow(ClassicColorRules.With(ClassicColorRules.BLACK, 0.72f), new Vector2I(1, 1));
		_curtainBodyText.SetInteractive(false);
		_curtainChatRoot.AddChild(_curtainBodyText);

		_wordHost = (Control)ClassDB.Instantiate("Control").AsGodotObject();
		_wordHost.Name = "MovieWordHost";
		_wordHost.MouseFilter = Control.MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(_wordHost, 0, 0, vp.X, vp.Y);
		_stageRoot.AddChild(_wordHost);

		_wordBckImage = ClassicImage.Of(null, true);
		_wordBckImage.Name = "MovieWordBck";
		// Unlike the portraits, the word background uses IgnoreSize with Scale, so it stretches to
		// whatever box it is given.
		_wordBckImage.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
		_wordBckImage.StretchMode = TextureRect.StretchModeEnum.Scale;
		_wordBckImage.MouseFilter = Control.MouseFilterEnum.Ignore;
		_wordBckImage.Visible = false;
		_wordHost.AddChild(_wordBckImage);

		// These are added after the word host, so the banner and the virtual cursor draw above
		// words; the cursor host is the last child, so it draws topmost on the stage root.
		BuildMapNameBanner(_stageRoot, vp);
		BuildVirtualMouseLayer(_stageRoot, vp);

		// The skip button gets its own canvas layer, a child of this node and not of the stage
		// root, so it always draws above the stage contents.
		_skipLayer = new CanvasLayer
		{
			Name = "MovieSkipOverlayLayer",
			Layer = 95
		};
		AddChild(_skipLayer);

		_skipRoot = (Control)ClassDB.Instantiate("Control").AsGodotObject();
		_skipRoot.Name = "MovieSkipRoot";
		_skipRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(_skipRoot, 0, 0, vp.X, vp.Y);
		_skipLayer.AddChild(_skipRoot);

		_skipButton = OfficialSkinPresets.EnsureKitChild<OfficialButton>(_skipRoot, "MovieSkipButton");
		OfficialSkinPresets.StylePresetButton(
			_skipButton,
			"res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
			OfficialSkinPresets.BlueSecondaryButtonPatch,
			false);
		_skipButton.FontSize = 16;
		_skipButton.CaptionText = "跳过演出";
		_skipButton.Visible = false;
		// A press is forwarded to SkipRequested through OnSkipButtonActivated.
		_skipButton.Activated += OnSkipButtonActivated;

		// The button starts hidden but is laid out at once for the build-time viewport.
		LayoutSkipButton(vp);
	}

	/// <summary>
	/// The banner root starts hidden. Any exception while creating the background or the label is
	/// swallowed, so _mapNameBg or _mapNameLabel may stay null, and code that uses them must allow
	/// for that. Layout still runs afterwards.
	/// </summary>
	private void BuildMapNameBanner(Control parent, Vector2 vp)
	{
		_mapNameRoot = (Control)ClassDB.Instantiate("Control").AsGodotObject();
		_mapNameRoot.Name = "MovieMapNameBannerRoot";
		_mapNameRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
		_mapNameRoot.Visible = false;
		parent.AddChild(_mapNameRoot);
		try
		{
			_mapNameBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_mapNameRoot, "MovieMapNameBg");
			if (_mapNameBg != null)
			{
				_mapNameBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/4529a6421dbc23c38b2f980b03247e2567c0c4fe2073a9ccfbbd06672d18a137.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000110:4140");
				_mapNameBg.StretchFlag = 3;
				_mapNameBg.PatchMargins = OfficialSkinPresets.SectionHeaderBannerPatch;
				_mapNameBg.AlphaByte = 255;
				_mapNameBg.BlockInput = false;
				_mapNameBg.MouseFilter = Control.MouseFilterEnum.Ignore;
				_mapNameBg.RefreshVisual();
			}
			_mapNameLabel = OfficialModalHelper.CreateRichLabel(
				_mapNameRoot,
				"MovieMapNameLabel",
				0f,
				0f,
				280f,
				32f,
				"",
				20,
				1,
				true,
				0xFFD966,
				1
			);
		}
		catch
		{
		}
		LayoutMapNameBanner(vp);
	}

	/// <summary>
	/// The cursor image shows at its native size and starts hidden inside a full-screen host that
	/// ignores the mouse.
	/// </summary>
	private void BuildVirtualMouseLayer(Control parent, Vector2 vp)
	{
		_virtualMouseHost = (Control)ClassDB.Instantiate("Control").AsGodotObject();
		_virtualMouseHost.Name = "MovieVirtualMouseHost";
		_virtualMouseHost.MouseFilter = Control.MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(_virtualMouseHost, 0, 0, vp.X, vp.Y);
		parent.AddChild(_virtualMouseHost);

		_virtualMouseImage = ClassicImage.Of(null, false);
		_virtualMouseImage.Name = "MovieVirtualMouseCursor";
		_virtualMouseImage.ExpandMode = TextureRect.ExpandModeEnum.KeepSize;
		_virtualMouseImage.StretchMode = TextureRect.StretchModeEnum.Keep;
		_virtualMouseImage.MouseFilter = Control.MouseFilterEnum.Ignore;
		_virtualMouseImage.Visible = false;
		_virtualMouseHost.AddChild(_virtualMouseImage);
	}

	/// <summary>
	/// The tint is masked to 24 bits, so 0x12345678 becomes 0x345678, and alpha is clamped, so 300
	/// becomes 255. The slice is sized to the fixed game size GAME_W by GAME_H, not to the live
	/// viewport size used for the stage root.
	/// </summary>
	private static OfficialNineSlice CreateSolidFullScreenSlice(Control parent, string name, int tintRgb, int alphaByte)
	{
		var slice = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent, name);
		slice.UseSolidWhiteBase = true;
		slice.PatchMargins = Vector4I.Zero;
		slice.StretchFlag = 3;
		slice.TintRgb = tintRgb & 0xFFFFFF;
		slice.AlphaByte = Math.Clamp(alphaByte, 0, 255);
		slice.BlockInput = false;
		slice.MouseFilter = Control.MouseFilterEnum.Ignore;
		slice.Visible = false;
		var vp = OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);
		OfficialSkinPresets.ApplyBox(slice, 0, 0, vp.X, vp.Y);
		slice.RefreshVisual();
		return slice;
	}

	/// <summary>
	/// Opaque black and hidden at first. Unlike CreateSolidFullScreenSlice, it sets no box here, so
	/// its size is left to later layout.
	/// </summary>
	private static OfficialNineSlice CreateCurtainSlice(Control parent, string name)
	{
		var slice = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent, name);
		slice.UseSolidWhiteBase = true;
		slice.PatchMargins = Vector4I.Zero;
		slice.StretchFlag = 3;
		slice.TintRgb = 0x000000;
		slice.AlphaByte = 255;
		slice.BlockInput = false;
		slice.MouseFilter = Control.MouseFilterEnum.Ignore;
		slice.Visible = false;
		slice.RefreshVisual();
		return slice;
	}

	private void OnSkipButtonActivated()
	{
		SkipRequested?.Invoke();
	}

	/// <summary>
	/// Returns true only when screenPos falls inside the skip button while that button is valid and
	/// visible.
	/// </summary>
	public bool IsScreenPointOnControlButton(Vector2 screenPos)
	{
		return IsPointOnButton(_skipButton, screenPos);
	}

	private static bool IsPointOnButton(OfficialButton btn, Vector2 screenPos)
	{
		if (btn == null || !GodotObject.IsInstanceValid(btn) || !btn.Visible)
			return false;
		// Uses the global rect while the button is in the tree. If it is out of the tree, or its
		// global rect has zero width or height (for example before its first layout), the test
		// falls back to its local Position and Size.
		var r = btn.IsInsideTree() ? btn.GetGlobalRect() : new Rect2(btn.Position, btn.Size);
		if (r.Size.X <= 0f || r.Size.Y <= 0f)
			r = new Rect2(btn.Position, btn.Size);
		return r.HasPoint(screenPos);
	}

	public void SetSkipButtonVisible(bool visible)
	{
		EnsureNodes();
		if (_skipButton == null || !GodotObject.IsInstanceValid(_skipButton))
			return;
		// The button is laid out again before each change of visibility, so it follows the current
		// viewport size.
		LayoutSkipButton(ResolveViewportSize());
		_skipButton.Visible = visible;
	}

	public void ResizeCurtain(float upH, float downH)
	{
		EnsureNodes();
		// Negative heights clamp to zero, so a call with -20 and 120 leaves no top curtain and a
		// 120 px bottom curtain.
		_upCurtainHeight = Mathf.Max(0.0f, upH);
		_downCurtainHeight = Mathf.Max(0.0f, downH);
		var vp = ResolveViewportSize();
		ApplyCurtainVisual(vp);
		// The chat layout is refreshed only while a curtain chat is active; otherwise only the
		// curtain visuals change.
		if (_curtainChatActive)
			LayoutCurtainChat(vp);
	}
}
