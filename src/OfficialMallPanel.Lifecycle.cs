/*
 * Runs the panel's open, close and tree-exit steps. Opening clears the leader and saved-selection
 * state before base setup, then fits and centers the shell, centering again once the first layout
 * is done. It forces a leader sync and reactivates the bubble or skill-skin subpage when that nav
 * page is active. Closing and exiting both bump _switchCharSeq, stop subpage previews, cancel
 * pending work and clear preview layers. Exiting also unsubscribes from reconnect events and
 * disposes the cancellation sources, thumbnails and shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// Official Mall panel.
/// </summary>
public partial class OfficialMallPanel : DataBoundPanel
{

    public override void OnOpened()
    {
        _leaderId = 0L;
        _leaderModel = "";
        _savedSelectionJson = null;
        _savedSelectionCanonical = null;

        base.OnOpened();
        RefitClassicShellSizeOnly();
        FitShopBackground();

        CenterOnGameArea();
        CallDeferred(MethodName.CenterAfterInitialLayout);

        SyncLeaderCharacter(force: true);

        if (_activeNavPage == 1 && _bubbleSubpage != null)
        {
            // When no wearer is set, this falls back to the first stored character's id, or 0 if
            // there is none. The bubble subpage is activated even with 0.
            long wearerId = _wearerId > 0
                ? _wearerId
                : ClientStore.Instance?.Characters.FirstOrDefault()?.Id ?? 0L;
            _bubbleSubpage.Activate(wearerId);
        }
        else if (_activeNavPage == 4 && _skillSkinSubpage != null)
        {
            long wearerId = _wearerId > 0
                ? _wearerId
                : ClientStore.Instance?.Characters.FirstOrDefault()?.Id ?? 0L;
            if (wearerId > 0)
            {
                // The returned task is discarded, so OnOpened does not wait for activation to
                // finish.
                _ = _skillSkinSubpage.ActivateAsync(wearerId);
            }
        }
    }

    public override void OnClosed()
    {
        _switchCharSeq++;
        _cachedControlsKey = null;
        _cachedControlsSnapshot = null;
        _bubbleSubpage?.StopPreview();
        _skillSkinSubpage?.StopPreview("panel_closed");
        CancelPendingWear();
        CancelPendingPreview();
        CancelDirectionPrewarm(true);
        // Replaces _selection with a copy that uses ordinal key comparison.
        _selection = new Dictionary<string, string>(_selection, StringComparer.Ordinal);
        TooltipManager.Instance?.HideTooltip();
        base.OnClosed();
        ClearPreviewLayers();
    }

    public override void _ExitTree()
    {
        _switchCharSeq++;
        _pageRequestSeq++;
        OfficialWardrobeLibrary.ServerReconnected -= OnNetworkReconnectedMall;

        _mountGroupVariantsCache.Clear();
        _cachedControlsKey = null;
        _cachedControlsSnapshot = null;
        _bubbleSubpage?.StopPreview();
        _skillSkinSubpage?.StopPreview("exit_tree");

        _iconsLoadSeq++;
        _iconsLoading = false;
        _iconsLoadingLibrary = null;

        _pendingSavesByChar.Clear();
        _categoryGroupsCache.Clear();
        _filteredCacheItems = null;

        // Errors from Cancel are swallowed so that Dispose and the rest of the teardown still run.
        try { _wearCts.Cancel(); } catch { }
        _wearCts.Dispose();
        try { _previewCts.Cancel(); } catch { }
        _previewCts.Dispose();
        CancelDirectionPrewarm(true);
        _appearanceVersion++;
        ClearPreviewLayers();

        foreach (var tex in _thumbnails.Values)
        {
            tex?.Dispose();
        }
        _thumbnails.Clear();
        _thumbnailShas.Clear();

        _shell?.Dispose();
        _shell = null;

        base._ExitTree();
    }
}
