/*
 * Cycles a child summon's jinyi cosmetic shape forward or backward, and releases a pet once a
 * release confirmation resolves. Cycling builds a wrap-around list of slots from the child entry's
 * jinyi shapes and applies the chosen shape; in view mode the list also holds separate
 * non-advanced and advanced base slots. Release first drops the pending confirmation state when
 * its token matches. It then rechecks panel state, battle, character, account, ownership and
 * active status. Only after those checks does it call the view model while a flag blocks
 * overlapping releases.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class PetPanel : DataBoundPanel, DORSAREN.UI.OfficialKit.IPanelView<PetPanelViewModel>
{
    private async Task CycleChildJinyiAsync(int step)
    {
        if (string.IsNullOrEmpty(_cosmeticBaseKey) || !_cosmeticIsChild)
        {
            return;
        }

        OfficialSummonCosmetics.ChildJinyiEntry[] jinyi = OfficialSummonCosmetics.TryGetChild(_cosmeticBaseKey, out OfficialSummonCosmetics.ChildEntry childEntry)
            ? childEntry.Jinyi
            : Array.Empty<OfficialSummonCosmetics.ChildJinyiEntry>();
        // The preview's values take priority over the current pet's; shape 0 means no jinyi shape
        // is applied.
        int curShape = _modelPreview?.ChildJinyiShapeId ?? _currentPet?.ChildJinyiShapeId ?? 0;
        bool hasAdvance = _modelPreview?.IsAdvanced ?? _currentPet?.IsAdvanced ?? false;

        if (_isViewMode)
        {
            var progressSlots = new List<(bool Advance, int Shape)>(jinyi.Length + 2)
            {
                (false, 0),
                (true, 0),
            };
            foreach (OfficialSummonCosmetics.ChildJinyiEntry entry in jinyi)
            {
                progressSlots.Add((true, entry.Shape));
            }

            // A shape missing from the list gives -1 from FindIndex, which falls back to the first
            // slot.
            int progressIdx = curShape > 0
                ? progressSlots.FindIndex(slot => slot.Shape == curShape)
                : (hasAdvance ? 1 : 0);
            if (progressIdx < 0)
            {
                progressIdx = 0;
            }

            // Double modulo keeps negative steps in range: with 4 slots, index 0 and step -1 gives
            // ((-1 % 4) + 4) % 4 = 3, the last slot.
            int progressNext = ((progressIdx + step) % progressSlots.Count + progressSlots.Count) % progressSlots.Count;
            (bool nextAdvance, int nextShape) = progressSlots[progressNext];
            // Every shape slot is marked advanced, so only the two base slots can change the
            // advance flag here.
            if (nextShape <= 0 && hasAdvance != nextAdvance)
            {
                OnAdvanceCheckToggled(nextAdvance);
            }

            await ApplyChildJinyiSelectionAsync(nextShape);
            return;
        }

        var shapes = new List<int>(jinyi.Length + 1) { 0 };
        foreach (OfficialSummonCosmetics.ChildJinyiEntry entry in jinyi)
        {
            shapes.Add(entry.Shape);
        }

        // An unknown current shape is treated as slot 0, the no-shape entry.
        int idx = shapes.IndexOf(curShape);
        if (idx < 0)
        {
            idx = 0;
        }
        int next = ((idx + step) % shapes.Count + shapes.Count) % shapes.Count;
        int nextShapeId = shapes[next];
        await ApplyChildJinyiSelectionAsync(nextShapeId);
    }

    public enum SkillSlotState
    {
        Filled,     // 有技能
        Available,  // 有技能点但没有技能
        Locked,     // 等级不足
        Hidden,     // 策划要求隐藏：未学会且不可学、也非空位——直接不显示
    }

    private async Task ReleaseCurrentPetAsync(long petId, long charId, long accountId, string petName, int token)
    {
        // Confirmation state is cleared before the other guards, so it does not linger when a
        // later check aborts the release.
        if (token == _releaseConfirmToken)
        {
            _releaseConfirmModal = null;
            _releaseConfirmTargetPetId = 0;
        }

        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || !Visible)
        {
            return;
        }
        // A mismatched token means a newer confirmation replaced this one.
        if (token != _releaseConfirmToken || _releaseInFlight)
        {
            return;
        }
        if (!CanEditPet() || _isViewMode || _codexMode || _battleReadOnly)
        {
            return;
        }
        if (SceneManager.Instance?.IsInBattle == true)
        {
            Feedback.Emit(FeedbackEvent.Warning, "放生", "战斗中无法放生召唤兽", null);
            return;
        }
        // Aborts if the character or account changed while the confirmation was open.
        if (EffectiveCharId() != charId || CurAccountId() != accountId)
        {
            return;
        }
        PetListItemDto? owned = _ownedPets.FirstOrDefault(p => p.Id == petId);
        if (owned == null)
        {
            Feedback.Emit(FeedbackEvent.Warning, "放生", "该召唤兽状态已变更，请重新选择", null);
            return;
        }

        if (owned.ActiveByCharacterId.HasValue && owned.ActiveByCharacterId.Value == charId)
        {
            Feedback.Emit(FeedbackEvent.Warning, "放生", $"【{owned.Name ?? petName}】正在参战中，请先休息后再放生", null);
            return;
        }

        // Set before the await, and reset in finally even if the call throws.
        _releaseInFlight = true;
        try
        {
            (bool success, string message) = await _vm.TryReleasePetAsync(petId);
            // The panel may have been freed while the release request was awaited.
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }
            if (success)
            {
                Feedback.Emit(FeedbackEvent.Success, "放生", $"已放生 {owned.Name ?? petName}", "魔法");
                // The released pet is gone from the list, so selection returns to the first entry.
                _selectedIdx = 0;
                if (Visible && !_isViewMode && !_codexMode)
                {
                    LoadOwnedPetsAsync();
                }
                UIManager.Instance?.RefreshActivePet();
            }
            else
            {
                Feedback.Emit(FeedbackEvent.Fail, "放生失败", message, null);
            }
        }
        finally
        {
            _releaseInFlight = false;
        }
    }
}
