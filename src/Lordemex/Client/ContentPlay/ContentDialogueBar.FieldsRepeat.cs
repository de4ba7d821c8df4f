/*
 * Holds only instance state for the dialogue bar, with no logic of its own: nullable references to
 * UI kit controls, an audio player, tweens and a shader material, alongside flags, counters,
 * timers and strings. Every reference-typed field is declared nullable and left unassigned, so
 * each stays null until other members of the partial class set it, and code that reads them must
 * handle null.
 */
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.Contracts;

namespace Lordemex.Client.ContentPlay;

public partial class ContentDialogueBar : Node
{
	private OfficialButton? _backlogBtn;
	private OfficialButton? _autoToggleBtn;
	private OfficialButton? _skipToggleBtn;
	private Control? _backlogModalRoot;
	private OfficialNineSlice? _backlogScrim;
	private Control? _backlogWindowHost;
	private OfficialRichText? _backlogTitleLabel;
	private OfficialScrollList? _backlogList;
	private OfficialScrollBar? _backlogScrollBar;
	private OfficialRichText? _backlogEmptyLabel;
	private OfficialRichText? _backlogStatusLabel;
	private OfficialButton? _backlogCloseFooterBtn;
	private AudioStreamPlayer? _voPlayer;
	private bool _backlogOpen;
	/// <summary>
	/// The explicit false and 0.0f initializers here repeat the runtime defaults, so fields
	/// declared without initializers start with the same values.
	/// </summary>
	private bool _playerAutoEnabled = false;
	private bool _skipToggleEnabled = false;
	private float _playerAutoElapsed = 0.0f;
	private float _skipStepCooldown = 0.0f;
	private string? _currentFlowId;
	private string? _currentLineKey;
	private string? _currentVoKey;

	private Control? _overlayRoot;
	private OfficialNineSlice? _scrim;
	private OfficialNineSlice? _back;
	private OfficialNineSlice? _topShadow;
	private OfficialNineSlice? _nameplateBg;
	private OfficialButton? _closeBtn;
	private Control? _movieBack;
	private OfficialNineSlice? _movieUpper;
	private OfficialNineSlice? _movieLower;
	private bool _movieCurtainOpened;
	private Godot.Tween? _movieCurtainTween;
	private Control? _portraitHost;
	private RichTextDisplay? _text;
	private OfficialRichText? _name;
	private string? _speakerText;
	private ClassicImage? _portrait;
	/// <summary>
	/// Unlike the float timers, this is a double, so arithmetic mixing it with them widens to
	/// double, and storing a result back into a float needs a cast.
	/// </summary>
	private double _portraitFrames;
	private float _typeCooldown;
	private int _typeHanziCount;
	private ulong _lastTypeSfxMs;
	private string? _plainRevealText;
	private OfficialScrollList? _choices;
	private OfficialScrollBar? _choiceBar;
	private float _choiceEmojiSec;
	private string? _runId;
	private string? _bodyText;
	private string? _style;
	private string? _position;
	/// <summary>
	/// Struct fields such as this Rect2, and the Vector2I and Vector2 below, start zeroed rather
	/// than null; this one starts as an empty rectangle at the origin.
	/// </summary>
	private Rect2 _windowBoxRect;
	private string? _cancelPolicy;
	/// <summary>
	/// Four ints in one declaration; each starts at 0, so an index read before assignment is 0, not
	/// a sentinel such as -1.
	/// </summary>
	private int _shown, _total, _selected, _hovered;
	private bool _selectionChanged;
	private int _autoFrames, _autoDuration;
	private bool _auto, _open, _inBattleScoped;
	private Vector2I _gameSize;
	private string? _emotionStyle;
	private float _trembleElapsed;
	private Vector2 _textBasePos;
	private OfficialNineSlice? _redAnnoCard;
	private OfficialRichText? _redAnnoLabel;
	private Sprite2D? _redAnnoSeal;
	private Godot.Tween? _redAnnoTween;
	private string? _activeRedAnnotation;
	private string? _activeAnnotationSeal;
	private bool _choiceTimeoutActive;
	private float _choiceTimeoutTotal;
	private float _choiceTimeoutRemain;
	private float _incenseWarnSec;
	private string? _choiceTimeoutStyle;
	private string? _choiceTimeoutLabel;
	private float _incensePulseElapsed;
	private ClassicImage? _incenseCanvas;
	private ShaderMaterial? _incenseMat;
	private OfficialRichText? _incenseLabelRt;
	private bool _movieSubtitleActive;
}
