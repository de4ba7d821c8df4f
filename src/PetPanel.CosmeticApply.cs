/*
 * Applies a chosen child jinyi shape: the preview and current pet change first, then an editable
 * owned pet is saved to the server and the returned appearance is written back into the owned and
 * display lists before the dialog and buttons refresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class PetPanel : DataBoundPanel, IPanelView<PetPanelViewModel>
{

    private async System.Threading.Tasks.Task ApplyChildJinyiSelectionAsync(int jinyiShapeId)
    {
        // Only a positive shape id on an editable pet needs the permission, so zero or less skips
        // this check.
        if (jinyiShapeId > 0 && CanEditPet() && !AccountPermissionClient.IsEnabled("child_jinyi"))
        {
            Feedback.Emit(FeedbackEvent.Fail, "孩子锦衣", AccountPermissionClient.BuildDenyHint("child_jinyi"), null);
            return;
        }

        // Preview and local pet change before the server call and are not reverted if it throws.
        _modelPreview?.SetChildJinyi(jinyiShapeId);
        if (_currentPet != null)
            _currentPet = _currentPet with { ChildJinyiShapeId = jinyiShapeId };

        long petId = CurrentOwnedPetId();
        if (CanEditPet() && petId > 0)
        {
            try
            {
                // Null is passed for the mengying theme, and the reply's values, not the requested
                // id, are what get stored.
                var r = await PetOpsClient.SetPetAppearanceAsync(petId, null, jinyiShapeId);
                ApplyUpdatedOwnedPetAppearance(petId, r.MengyingThemeId, r.ChildJinyiShapeId);
            }
            catch (Exception ex)
            {
                Feedback.Emit(FeedbackEvent.Fail, "孩子锦衣", ex.Message, null);
            }
        }

        if (_childJinyiDialog?.Visible == true)
            RebuildChildJinyiRows();
        SyncOfficialLeftButtons();
    }

    private void ApplyUpdatedOwnedPetAppearance(long petId, int mengyingThemeId, int childJinyiShapeId)
    {
        int idx = _ownedPets.FindIndex(p => p.Id == petId);
        if (idx >= 0)
        {
            _ownedPets[idx].MengyingThemeId = mengyingThemeId;
            _ownedPets[idx].ChildJinyiShapeId = childJinyiShapeId;
            // Display entries are treated as sharing indices with owned pets, so the same idx
            // picks the entry to remap.
            if (idx < _displayPets.Count)
                _displayPets[idx] = MapClientPet(_ownedPets[idx], EffectiveCharId());
            if (_selectedIdx == idx && idx < _displayPets.Count)
                _currentPet = _displayPets[idx];
        }
        // Runs even when no owned pet matched petId.
        UIManager.Instance?.RefreshActivePet();
    }
}
