/*
 * Defines the per-unit row data and the action-history record type for the action bar, plus the
 * pools, sets and int-keyed tables this class keeps across updates. These collections are
 * readonly, so their references stay fixed while their contents change.
 */
using System.Collections.Generic;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.UI.OfficialKit;

namespace Lordemex.Client.Battle.UI;

/// <summary>
/// 官方轨道行动条。
/// </summary>
public partial class OfficialBattleActionBar : Control
{
    /// <summary>单角色一行行动条数据。</summary>
    public sealed class UnitEntry
    {
        public int UnitNumber { get; set; }
        public int FormationSlot { get; set; }
        public long CharacterId { get; set; }
        public long PetId { get; set; }
        public bool IsEnemy { get; set; }
        public bool IsPet { get; set; }
        public bool IsHidden { get; set; }
        public bool IsCurrentActor { get; set; }
        public bool IsPlayerMain { get; set; }
        public int Hp { get; set; }
        public int MaxHp { get; set; }
        public int Speed { get; set; }
        public int ActionCount { get; set; }
        public float ActionRatio { get; set; }
        public string UnitName { get; set; } = string.Empty;
        public string ModelKey { get; set; } = string.Empty;
        /// <summary>
        /// A new entry counts as alive until a caller clears this flag.
        /// </summary>
        public bool IsAlive { get; set; } = true;
        public string School { get; set; } = string.Empty;
    }

    /// <summary>
    /// TargetSlot defaults to 0, so callers can leave it out when building a record.
    /// </summary>
    public sealed record UnitActionRecord(
        int ActorNumber, string ActionKind, string SkillOrItemId,
        string ActionName, int TargetNumber, bool TargetIsAlly,
        string TargetModelKey, string TargetName, int Round, int TargetSlot = 0);

    /// <summary>
    /// The setter is private, so only this class changes the text, and it starts empty.
    /// </summary>
    public string FormationSummaryText { get; private set; } = string.Empty;


    private readonly List<RowSlot> _rowPool = new();
    private readonly List<PreviewGhostSlot> _ghostPool = new();
    private readonly List<TableRowSlot> _tableRowPool = new();
    private readonly List<UnitEntry> _latestUnits = new();
    /// <summary>
    /// Each key maps to a list, so one key can hold several records.
    /// </summary>
    private readonly Dictionary<int, List<UnitActionRecord>> _actionRecords = new();
    private readonly Dictionary<int, SlotMotionState> _unitMotions = new();
    /// <summary>
    /// A HashSet keeps each unit number at most once, however often it is added.
    /// </summary>
    private readonly HashSet<int> _activeUnitNumbers = new();
    private readonly HashSet<int> _activeHighlightUnits = new();
    /// <summary>
    /// The dictionary allows only one ghost slot per unit number.
    /// </summary>
    private readonly Dictionary<int, PreviewGhostSlot> _activeGhostsByUnit = new();
    private readonly Dictionary<int, BattleActionBarPreviewEntryDto> _previewEntries = new();
}
