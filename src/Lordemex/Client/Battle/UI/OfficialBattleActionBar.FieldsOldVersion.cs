using System.Collections.Generic;
using Godot;
using Lordemex.Client.BattleEntities;
using Lordemex.SharedLogic.GameLogic;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Events;

namespace Lordemex.Client.Battle.UI;

// First-commit version of the field block of OfficialBattleActionBar.UnitEntry.cs with its own starting values (empty _spec* names,
// a 70x760 bar, round 1): OfficialBattleActionBar.Fields.cs declares the same fields, and its versions are kept (named _spec*
// parts, no starting sizes, round -1). Kept out of the build (see README).
public partial class OfficialBattleActionBar : Control
{
    private string _specAllyLargeFrame = string.Empty;
    private string _specEnemyLargeFrame = string.Empty;
    private string _specDeadMask = string.Empty;
    private string _specHoverFrame = string.Empty;
    private string _specMeTag = string.Empty;
    private string _specSectPill = string.Empty;
    private string _specGlowBlue = string.Empty;
    private string _specGlowRed = string.Empty;
    private string _specAllyRing = string.Empty;
    private string _specEnemyRing = string.Empty;
    private string _specArrowLeft = string.Empty;
    private string _specVxTurn = string.Empty;
    private string _specVxCircle = string.Empty;
    private string _specSideHandle = string.Empty;

    /// <summary>
    /// Starts from the shared BattleBarSettings value when the bar is created.
    /// </summary>
    private BattleActionBarPosition _positionMode = BattleBarSettings.ActionBarPosition;
    private float _currentColStep = 38f;
    private float _currentBarWidth = 70f;
    private float _currentBarHeight = 760f;
    /// <summary>
    /// The runway (724) is 36 shorter than the bar height (760).
    /// </summary>
    private float _currentRunwayHeight = 724f;
    /// <summary>
    /// Layout sizes below are starting values in pixels; _currentZeroCenter 400 sits inside the 760
    /// bar height.
    /// </summary>
    private float _currentZeroCenter = 400f;
    private float _currentFrameDim = 38f;
    private float _currentFaceDim = 32f;
    private float _currentHoverDim = 44f;
    private float _currentPillWidth = 34f;
    /// <summary>
    /// Rounds count from 1.
    /// </summary>
    private int _currentRound = 1;
    /// <summary>
    /// Sentinel -1 means no command is hovered.
    /// </summary>
    private int _hoveredCmdIdx = -1;
    private int _hoveredTableCmdIdx = -1;
    /// <summary>
    /// Paired with _hoveredTableCmdIdx; empty means no table command is hovered.
    /// </summary>
    private string _hoveredTableCmdSig = string.Empty;
}
