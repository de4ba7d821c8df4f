/*
 * Declares the battle action bar's state: template key strings, references to its UI nodes, cached
 * arrow and runway textures, layout constants, axis anchors, hover, preview and table flags, and
 * the bar's current measurements. The fields start empty or at sentinel values, and the rest of
 * the partial class fills and reads them. The public getters expose this state read-only, falling
 * back to zero or false when the node they depend on does not exist.
 */
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Godot;

namespace Lordemex.Client.Battle.UI
{
    public partial class OfficialBattleActionBar : Godot.Control
    {
        // ==================== 官方模板 ====================
        private string _specAllyLargeFrame = "ally_large_frame";
        /// <summary>
        /// These template keys are plain instance fields rather than constants, so each bar can
        /// reassign them. The arrow and side-handle keys share the same string.
        /// </summary>
        private string _specEnemyLargeFrame = "enemy_large_frame";
        private string _specDeadMask = "dead_mask";
        private string _specHoverFrame = "hover_frame";
        private string _specMeTag = "me_tag";
        private string _specSectPill = "sect_pill";
        private string _specGlowBlue = "glow_blue";
        private string _specGlowRed = "glow_red";
        private string _specAllyRing = "ally_selection";
        private string _specEnemyRing = "enemy_selection";
        private string _specArrowLeft = "debug_panel";
        private string _specVxTurn = "vx_turn";
        private string _specVxCircle = "vx_circle";
        private string _specSideHandle = "debug_panel";

        /// <summary>
        /// These node references stay null until the bar's nodes are created. The getters below
        /// check for null before reading them.
        /// </summary>
        private OfficialNineSlice _barClickCatcher;
        private OfficialItemSlot _runwayBar;
        private OfficialItemSlot _negRunwayBar;
        private OfficialNineSlice _rowsHost;
        private OfficialNineSlice _previewOverlayHost;
        private OfficialNineSlice _zeroDividerLine;
        private OfficialFramePlayer _vxTurn;
        private OfficialNineSlice _tablePanel;
        private OfficialNineSlice _tableHeaderRow;
        private OfficialNineSlice _tableHeaderDivider;
        private OfficialScrollList _tableScroll;
        private OfficialScrollBar _tableScrollBar;
        private Control _tableRowsHost;
        private OfficialNineSlice _tableFormationDivider;
        private OfficialNineSlice _tableFormationFooter;
        private OfficialRichText _formationAllyLabel;
        private OfficialRichText _formationVsLabel;
        private OfficialRichText _formationEnemyLabel;
        private OfficialRichText _formationCounterLabel;
        private OfficialNineSlice _formationDetailTooltip;
        /// <summary>
        /// These textures are cached per instance so later layout passes can reuse them.
        /// </summary>
        private ImageTexture _arrowUpTexture;
        private ImageTexture _arrowDownTexture;
        private ImageTexture _arrowLeftTexture;
        private ImageTexture _arrowRightTexture;
        private ImageTexture _runwayVerticalBaseTexture;
        private ImageTexture _runwayHorizontalBaseTexture;
        private ImageTexture _linkLineVerticalTexture;
        private ImageTexture _linkLineHorizontalTexture;
        private ImageTexture _sectPillHorizontalTex;
        private ImageTexture _sectPillVerticalTex;

        /// <summary>
        /// _positionMode copies BattleBarSettings.ActionBarPosition once, when the instance is
        /// constructed. A later change to the setting does not reach an existing bar unless the
        /// field is reassigned.
        /// </summary>
        public BattleActionBarPosition PositionMode => _positionMode;

        // ==================== 内部状态 ====================
        private BattleActionBarPosition _positionMode = BattleBarSettings.ActionBarPosition;

        // ==================== 布局常量 ====================
        private const float TopBarHeight = 72f;
        private const float BottomBarHeight = 72f;
        private const float LeftBarTopY = 120f;
        private const float LeftRunwayStartY = 24f;
        private const float LeftAvatarX = 18f;
        private const float LeftFocusGlowSideW = 36f;
        private const float TableColLastActW = 78f;
        private const float TableColProgressW = 66f;
        private const float TableColActCountW = 50f;
        /// <summary>
        /// The inner history dimension is 4 smaller than the circle: (21 - 17) / 2 leaves a 2-unit
        /// margin on each side when the two are centred.
        /// </summary>
        private const float HistoryCircleDim = 21f;
        private const float HistoryInnerDim = 17f;
        /// <summary>预览连线脉冲角速度（弧度/秒）。</summary>
        private const float PreviewPulseSpeed = 6f;
        /// <summary>
        /// This expression-bodied property calls GetSha again on every read; the result is not
        /// cached.
        /// </summary>
        private static string ShaGlowRed => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleGlowRed);
        private static string ShaGlowBlue => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleGlowBlue);

        // 轴线锚点：垂直模式用 Y，水平模式用 X；无单位时全为 0。
        public float PosRunwayBottomY { get; private set; }
        /// <summary>
        /// These anchors have private setters, so only this class writes them. In vertical mode
        /// only the Y anchors apply, and in horizontal mode only the X anchors.
        /// </summary>
        public float ZeroDividerY { get; private set; }
        public float NegRunwayTopY { get; private set; }
        public float PosRunwayLeftX { get; private set; }
        public float ZeroDividerX { get; private set; }
        public float NegRunwayRightX { get; private set; }
        public float ActionPointX { get; private set; }

        private FormationDisplayData _formationData;
        /// <summary>
        /// The click callback receives a single int argument that identifies the formation side.
        /// </summary>
        private System.Action<int> _onFormationSideClicked;

        private float _currentColStep;
        private float _currentBarWidth;
        private float _currentBarHeight;
        private float _currentRunwayHeight;
        private float _currentZeroCenter;
        private float _currentTrackStart;
        private float _currentTrackEnd;
        private float _currentFrameDim;
        private float _currentFaceDim;
        private float _currentHoverDim;
        private float _currentPillWidth;
        /// <summary>
        /// A span of -1 means none has been recorded yet, so comparing against any non-negative
        /// span registers as a change.
        /// </summary>
        private int _lastPosRunwaySpan = -1;
        private int _lastNegRunwaySpan = -1;
        /// <summary>
        /// _currentRound is -1 until a round number has been stored.
        /// </summary>
        private int _currentRound = -1;
        private int _lastFocusUnitNumber;
        private int _focusSweepUnitNumber;
        private int _pendingSweepUnitNumber;
        private bool _sweepFramesBound;
        /// <summary>
        /// Both hover indexes use -1 to mean that nothing is hovered.
        /// </summary>
        private int _hoveredCmdIdx = -1;
        private int _hoveredTableCmdIdx = -1;
        private int _hoveredTableCmdUnitNumber;
        /// <summary>
        /// An empty signature means no table command signature has been stored yet.
        /// </summary>
        private string _hoveredTableCmdSig = "";
        private bool _specsResolved;
        private bool _zeroDividerVisible;
        private bool _previewUncertain;
        private int _previewTargetUnitNumber;
        private bool _tablePinned;
        private bool _eKeyTableHeld;
        private bool _tableVisible;
        private int _activeGhostCount;
        private int _activeLinkCount;
        private float _previewPulseElapsed;

        // ==================== 布局查询（测试可见） ====================

        public float ActionPointZoneHeight => _currentBarHeight;
        /// <summary>
        /// Returns 0 while the runway bar has not been created.
        /// </summary>
        public float RunwayTopY => _runwayBar?.Position.Y ?? 0f;
        /// <summary>
        /// The divider counts as visible only when the flag is set, the node exists and its Y scale
        /// exceeds 0.01. For example, a divider scaled to 0.005 counts as hidden even though the
        /// flag is true.
        /// </summary>
        public bool HasZeroDividerVisible => _zeroDividerVisible && _zeroDividerLine != null
                                               && _zeroDividerLine.Scale.Y > 0.01f;

        /// <summary>
        /// ActivePreviewCount and ActiveGhostCount both return _activeGhostCount.
        /// </summary>
        public int ActivePreviewCount => _activeGhostCount;
        public bool IsPreviewUncertain => _previewUncertain;
        public bool IsProgressTableVisible => _tableVisible;

        /// <summary>
        /// Returns false when the footer node does not exist.
        /// </summary>
        public bool IsFormationFooterVisible
            => _tableFormationFooter != null && _tableFormationFooter.Visible;
        public int ActiveGhostCount => _activeGhostCount;
        public int ActiveLinkCount => _activeLinkCount;
        /// <summary>
        /// Top and Bottom lay the bar out horizontally; Left takes the vertical layout path.
        /// </summary>
        private bool IsHorizontalMode => _positionMode != BattleActionBarPosition.Left;
        /// <summary>
        /// True while any unit's slot is still sliding.
        /// </summary>
        public bool IsAnimatingPositions => _unitMotions.Values.Any(motion => motion.IsAnimating);
        public float CurrentColStep => _currentColStep;
        public float CurrentBarWidth => _currentBarWidth;
        public float CurrentBarHeight => _currentBarHeight;
        public float CurrentRunwayHeight => _currentRunwayHeight;
        /// <summary>
        /// Counts only pooled slots whose root node is visible, so hidden pooled slots are left
        /// out. The pool is enumerated again on every read.
        /// </summary>
        public int VisibleUnitCount => _rowPool.Count(slot => slot.Root.Visible);
    }
}
