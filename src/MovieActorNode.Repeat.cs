using Godot;
using Lordemex.SharedLogic;
using Lordemex.SharedLogic.MovieScript;

/// <summary>
/// 动画演绎中的演员节点：每个演员持有一张 AStarGrid2D，用于追踪/寻路。
/// </summary>
public partial class MovieActorNode : Node2D
{
    // component cache identity
    int _componentVersion;
    string _componentModel;
    string _componentLoadedAction;
    int _componentLoadedDirection;
    bool _componentHasFlight;
    string _overrideBaseWeaponId;
    float _flightBlend;
    int _groundZ;
    bool _xuanKaOverridingBody;
    bool _explicitDismount;
    string[] _baseCandidateKeys;
    int _basePrimaryShapeId;
    Node2D _shadowLayer;
    AStarGrid2D _astarGrid;
    Rect2I _gridRegion;
    float _mapHeightPx;
    string[] _candidateKeys;
    float[] _dyeBands;
    bool _allowPlaceholder;
    bool _isHuasheng;
    Node2D _bodyRoot;
    Node2D _mountRoot;
    Sprite2D _mountSprite;
    Node2D _weaponRoot;
    Sprite2D _wpnSprite;
    Sprite2D _wpn2Sprite;
    Sprite2D _avatarOrnamentSprite;
    Sprite2D _shadow;
    RichTextDisplay _titleLabel;
    RichTextDisplay _nameLabel;
    bool _hasReportedBlock;
    int _officialEmoteAttr;
    int _mountFrame;
    double _mountAnimElapsedSec;
    bool _playingEmote;
    int _emoteAttr;
    bool _emoteFrozenAtLastFrame;
    MovieEmoteActorKind _lastEmoteActorKind = MovieEmoteActorKind.Person;

    /// <summary>
    /// Initial copies of the candidate keys and the fields below let a reset restore the starting
    /// look even when a later Apply* call returns early.
    /// </summary>
    string[] _initialCandidateKeys;
    // Snapshot of display fields right after construction so ResetToLastActionFrame can restore
    // fields whose Apply* branches have probe-driven `if (!Has) return;` guards.
    string _initialDisplayName;
    string _initialDisplayTitle;
    string _initialWardrobeJson;
    float[] _initialDyeBands;
    string _initialColorStr;
    int _initialRideShape;
    int _initialPrimaryShapeId;

    // test hook
    internal bool SuppressDetachedMountFallbackForTesting { get; set; }

    // External-driver mode: when true, ActorNode step path is skipped; the driver
    // owns all position updates via ActorMover.
    public bool ExternalStepOnly { get; set; } = false;

    /// <summary>
    /// Starting facing index used before any move or emote sets a direction.
    /// </summary>
    int _currentDir = 3;
    int _currentFrame;
    double _animElapsedSec;

    /// <summary>
    /// Unrounded position that movement accumulates into, so sub-pixel steps per frame are not lost
    /// to rounding.
    /// </summary>
    Vector2 _exactPosition;

    int _movePathIndex;
    float _moveSpeedPxPerSec = 180f;
    // True when this move path comes from AStar. False = direct straight-line walk (used by
    // MoveTo with UseAStar=false, e.g. 直接定位兜底 paths the recorder emits as a single hop).
    bool _moveUseAStar = true;
    // World-space target the last MoveTo was issued towards. Required so the direct-walk path
    // (which has no AStar waypoints) still knows where to stop.
    Vector2 _moveFinalTargetWorld;
    /// <summary>
    /// Set by a path move and cleared when the move finishes, so the end-of-move facing is applied
    /// only once, on arrival.
    /// </summary>
    bool _pendingMoveEndIsPlayerOrChar;
    /// <summary>
    /// Taken when the move starts; if the direction version has changed by arrival, a newer facing
    /// command wins over the end-of-move facing.
    /// </summary>
    int _pendingMoveEndDirectionVersion;
    bool _cleanedUp;

    /// <summary>
    /// A fade runs from _alphaStart to _alphaTarget over _alphaDuration, with _alphaElapsed
    /// tracking progress.
    /// </summary>
    bool _alphaTweenActive;
    float _alphaStart;
    float _alphaTarget;
    double _alphaElapsed;
    double _alphaDuration;

    ShaderMaterial _greyMaterial;
    bool _greyTweenActive;
    float _greyStart;
    float _greyTarget;
    double _greyElapsed;
    double _greyDuration;

    /// <summary>
    /// _flyElapsedSec drives the flying bob over time, while _flyHeightPx holds the lift above the
    /// ground.
    /// </summary>
    bool _flying;
    float _flyHeightPx;
    double _flyElapsedSec;
}
