/*
 * Holds a client-side snapshot of atlas roles and the level gate, renders the recruited party as
 * two rows of cells, and turns player requests into events. A host calls MountTo to create the
 * rows, then BindAtlasAndGateSnapshot whenever new state arrives. Both calls rebuild the cells,
 * and rebuilding does nothing until MountTo has run. The TryRequest methods only check the
 * snapshot and IsInBattle. They report a reason on refusal and raise an event on success. None of
 * them changes the snapshot, so the display changes only when a new snapshot is bound.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Lordemex.SharedLogic.ProgressionProcess;

namespace Lordemex.Client.UI.Party
{
    /// <summary>
    /// 角色图鉴 · 5主力1替补 & 9级等级水闸 · 客户端纯表现层桥接
    /// </summary>
    public sealed class RoleAtlasRecruitBridge
    {
        public const int TotalAtlasRoles = 19;
        public const int MaxActivePartyMembers = 5;
        public const int TotalRecruitSlots = 6;

        public event Action<int, string> RecruitCandidateRequested;
        public event Action<string, string> SwapBenchAndActiveRequested;
        public event Action<int> BreakthroughGateRequested;

        /// <summary>
        /// Snapshot kept sorted by RoleNumber; the count properties and the recruit and swap checks
        /// scan this list on each call.
        /// </summary>
        private readonly List<RoleAtlasSlotState> _atlasStates = new();
        private readonly List<ClassicPartyCell> _activePartyCells = new();
        private readonly List<ClassicPartyCell> _benchCells = new();
        private HBoxContainer _activePartyRow;
        private HBoxContainer _benchRow;
        /// <summary>
        /// Starts at 9 and is never bound below 9.
        /// </summary>
        private int _currentGateCapLevel = 9;
        private long _overflowExpReservoir = 0L;

        public IReadOnlyList<RoleAtlasSlotState> AtlasStates => _atlasStates;
        public int CurrentGateCapLevel => _currentGateCapLevel;
        public long OverflowExpReservoir => _overflowExpReservoir;
        /// <summary>
        /// Set by the host and checked first by every request method, so a battle blocks requests
        /// before any other validation.
        /// </summary>
        public bool IsInBattle { get; set; }

        public int UnlockedAtlasCount => _atlasStates.Count(r => r.IsUnlockedInAtlas);
        public int ActivePartyCount => _atlasStates.Count(r => r.IsRecruitedInCurrentLife && r.IsActiveInParty);
        public int BenchCount => _atlasStates.Count(r => r.IsRecruitedInCurrentLife && !r.IsActiveInParty);

        public void MountTo(Control hostContent)
        {
            _activePartyRow = ClassicPanelTemplate.Row(hostContent);
            _benchRow = ClassicPanelTemplate.Row(hostContent);
            RebuildPartyCells();
        }

        public void BindAtlasAndGateSnapshot(IEnumerable<RoleAtlasSlotState> roles, int currentGateCapLevel, long overflowExpReservoir)
        {
            _atlasStates.Clear();
            // A null role list leaves the snapshot empty, which clears both rows on rebuild.
            if (roles != null) _atlasStates.AddRange(roles.OrderBy(r => r.RoleNumber));
            // Example: a cap of 5 is stored as 9, and a reservoir of -100 is stored as 0.
            _currentGateCapLevel = Math.Max(9, currentGateCapLevel);
            _overflowExpReservoir = Math.Max(0L, overflowExpReservoir);
            RebuildPartyCells();
        }

        public bool TryRequestRecruitFromSlot(int slotIndex, string candidateRoleId, out string blockReasonZh)
        {
            if (IsInBattle)
            {
                blockReasonZh = "战斗中禁止进行章节伙伴招募。";
                return false;
            }
            if (slotIndex < 1 || slotIndex > TotalRecruitSlots)
            {
                blockReasonZh = $"招募槽编号超出有效范围（1~{TotalRecruitSlots}）：{slotIndex}";
                return false;
            }
            // Each slot allows one recruit per life: if any recruited role already carries this
            // slot index, the request is refused whatever candidate is named.
            if (_atlasStates.Any(r => r.RecruitSlotIndex == slotIndex && r.IsRecruitedInCurrentLife))
            {
                blockReasonZh = $"当前周目第 {slotIndex} 章招募槽已完成3选1，需轮回转生后在新周目招募其他候选。";
                return false;
            }
            // Success only means the event was raised; true is returned even when nothing
            // subscribes, and the snapshot stays unchanged until the next bind.
            blockReasonZh = string.Empty;
            RecruitCandidateRequested?.Invoke(slotIndex, candidateRoleId);
            return true;
        }

        public bool TryRequestSwapActiveAndBench(string benchRoleId, string activeRoleIdToReplace, out string blockReasonZh)
        {
            if (IsInBattle)
            {
                blockReasonZh = "战斗中无法调整出战与替补阵容。";
                return false;
            }
            // Ids match ignoring case and the first match wins, while the raised event carries the
            // ids exactly as the caller passed them.
            var bench = _atlasStates.FirstOrDefault(r => string.Equals(r.RoleId, benchRoleId, StringComparison.OrdinalIgnoreCase));
            var active = _atlasStates.FirstOrDefault(r => string.Equals(r.RoleId, activeRoleIdToReplace, StringComparison.OrdinalIgnoreCase));
            if (bench == null || !bench.IsRecruitedInCurrentLife || bench.IsActiveInParty)
            {
                blockReasonZh = $"角色 {benchRoleId} 不在当前周目替补池中。";
                return false;
            }
            if (active == null || !active.IsRecruitedInCurrentLife || !active.IsActiveInParty)
            {
                blockReasonZh = $"角色 {activeRoleIdToReplace} 不在当前主力5人阵容中。";
                return false;
            }
            blockReasonZh = string.Empty;
            SwapBenchAndActiveRequested?.Invoke(benchRoleId, activeRoleIdToReplace);
            return true;
        }

        public bool TryRequestBreakthroughGate(int gateCapLevel, out string blockReasonZh)
        {
            if (IsInBattle)
            {
                blockReasonZh = "战斗中无法突破等级水闸。";
                return false;
            }
            blockReasonZh = string.Empty;
            // Only the battle check applies here; the requested level is passed on as given.
            BreakthroughGateRequested?.Invoke(gateCapLevel);
            return true;
        }

        private void RebuildPartyCells()
        {
            // Before MountTo there are no rows to fill, so the rebuild is skipped.
            if (_activePartyRow == null || _benchRow == null) return;
            // Old cells are queued for freeing and the lists cleared, so each rebuild starts from
            // empty rows.
            foreach (var cell in _activePartyCells) cell.QueueFree();
            _activePartyCells.Clear();
            foreach (var cell in _benchCells) cell.QueueFree();
            _benchCells.Clear();

            // 渲染 5 主力格
            var activeRoles = _atlasStates.Where(r => r.IsRecruitedInCurrentLife && r.IsActiveInParty)
                                          .OrderBy(r => r.PartyOrderIndex).Take(5).ToList();
            // Active roles are ordered by PartyOrderIndex and at most five are shown; any extra
            // active roles get no cell.
            for (int i = 0; i < activeRoles.Count; i++)
            {
                var role = activeRoles[i];
                var cell = new ClassicPartyCell();
                _activePartyRow.AddChild(cell);
                cell.Bind(string.Empty, $"{role.NameZh}({role.CharacterLevel}级)", true);
                _activePartyCells.Add(cell);
            }

            // 渲染替补格
            var benchRoles = _atlasStates.Where(r => r.IsRecruitedInCurrentLife && !r.IsActiveInParty).OrderBy(r => r.RoleNumber).ToList();
            // Bench roles are ordered by RoleNumber with no cap, so every recruited non-active
            // role gets a cell.
            for (int i = 0; i < benchRoles.Count; i++)
            {
                var role = benchRoles[i];
                var cell = new ClassicPartyCell();
                _benchRow.AddChild(cell);
                cell.Bind(string.Empty, $"{role.NameZh}(替补)", false);
                _benchCells.Add(cell);
            }
        }
    }
}
