using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DORSAREN.Gameplay.CharacterShow;
using DORSAREN.Gameplay.CharacterShow.Phantom;
using DORSAREN.Gameplay.Sound;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.ContentProcess;

namespace Lordemex.Client.ContentPlay;

// First-commit version of the overlay fields and state properties of ContentDialogueBar.StateFields.cs: Godot-native node types
// (Label, PanelContainer, ...), double/Vector2 counters and other property bodies than the kept declarations in
// ContentDialogueBar.cs (Official* kit types, int/Vector2I). Kept out of the build (see README).
public partial class ContentDialogueBar : Node
{
    /// <summary>自动前进。</summary>
    public bool PlayerAutoEnabled => _playerAutoEnabled;

    /// <summary>快进；开启后暂停自动前进。</summary>
    public bool SkipToggleEnabled => _skipToggleEnabled;

    /// <summary>当前是否正在播放对白语音。</summary>
    public bool IsVoiceOverPlaying => _voPlayer != null && _voPlayer.IsVoiceOverActive;

    /// <summary>
    /// Auto-advance counts as paused whenever any option row exists. The rows must therefore be
    /// cleared once a choice resolves, or auto mode stays paused.
    /// </summary>
    public bool IsAutoPausedForDecision => _optionRows.Count > 0;

    private Node? _overlayRoot;
    /// <summary>
    /// These are null until the overlay is built, so code that runs earlier must check them.
    /// </summary>
    private Control? _scrim, _back, _topShadow, _nameplateBg;
    /// <summary>剧情条「X」关闭按钮。</summary>
    private Button? _closeBtn;
    private Control? _movieBack, _movieUpper, _movieLower;
    /// <summary>
    /// This flag and _movieCurtainTween hold the curtain state. A running tween can be found and
    /// stopped before a new one starts.
    /// </summary>
    private bool _movieCurtainOpened;
    private Tween? _movieCurtainTween;
    /// <summary>头像容器。静态立绘（非 Movie）时由 <see cref="PositionStaticFlushPortrait"/> 定位。</summary>
    private MarginContainer? _portraitHost;
    private ContentDialogueTextNode? _text;
    private Label? _name;

    private Node? _portrait;
    private VBoxContainer? _choices;
    private PanelContainer? _choiceBar;

    /// <summary>
    /// An index into the parallel option lists. Keep it below _optionRows.Count before using it as
    /// an index.
    /// </summary>
    private int _selected;

    private double _autoFrames;
    private double _autoDuration;

    private bool _auto;
    private bool _open;
    private bool _inBattleScoped;
    private Vector2 _gameSize;

    private float _trembleElapsed;
    private Vector2 _textBasePos;
    private PanelContainer? _redAnnoCard;
    private Label? _redAnnoLabel;
    private RichTextLabel? _redAnnoSeal;
    private Tween? _redAnnoTween;

    private float _incensePulseElapsed;
    private Control? _incenseCanvas;
    private ShaderMaterial? _incenseMat;
    private RichTextLabel? _incenseLabelRt;
}
