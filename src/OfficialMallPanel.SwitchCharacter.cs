/*
 * Switches the mall panel to another character's wardrobe and saves the current outfit selection
 * to the server. SwitchCharacterAsync clears per-character state, then reuses or reloads the
 * catalog through RequestServerPageAsync. It binds the wearer from the first ClientStore character
 * when that character's model matches the library, restores the saved outfit and reactivates an
 * open subpage. FlushPendingWearAsync awaits _pendingWear, checks the wearer, serializes
 * _selection and records a PendingSaveCommit per character in _pendingSavesByChar. After a
 * successful save it merges the server's result back into keys the user has not changed since
 * sending. Both methods recheck instance validity and sequence counters after each await, so a
 * newer switch or save wins over a stale one.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.Net;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Wardrobe;
using Godot;

public partial class OfficialMallPanel : DataBoundPanel
{
    /// <summary>
    /// Each call takes a new seq from _switchCharSeq. After the await and in the finally block,
    /// state is only applied while seq still equals the counter. So when a second switch starts
    /// during the first one's page request, the first returns without touching anything, and only
    /// the latest call clears _isSwitchingCharacter.
    /// </summary>
    private async Task SwitchCharacterAsync(int characterChoiceId)
    {
        // The previous wearer is captured before clearing so the resolution step can tell whether
        // the wearer changed. When it was 0, the user's current _selection is kept.
        long prevWearerId = _wearerId;
        int seq = ++_switchCharSeq;
        _pendingTargetCharacterId = characterChoiceId;
        _isSwitchingCharacter = true;
        // If this flag is true when the finally block runs for the latest switch, one page reload
        // is issued then.
        _deferredPageReloadAfterSwitch = false;
        // Clear stale state immediately so UI can't bind onto the old character.
        _wearerId = 0;
        _leaderId = 0;
        _leaderModel = "";
        _savedSelectionJson = null;
        _savedSelectionCanonical = null;
        // Pending wear and preview work is cancelled and preview layers removed, so nothing from
        // the old character is applied after the switch.
        CancelPendingWear();
        CancelPendingPreview();
        ClearPreviewLayers();
        _cachedControlsKey = null;
        _cachedControlsSnapshot = null;

        try
        {
            // Load library catalog for this character.
            bool loadOk = _library != null
                && !_library.IsPlaceholder
                && _loadedLibraryCharId == characterChoiceId
                && (_useServerPaging ? _currentPageItems.Length > 0 : _library.Data.Items.Length > 0);
            var cs = ClientStore.Instance;
            var local = cs?.Characters.FirstOrDefault();
            // Ids equipped in the first character's wardrobe JSON, with non-outfit keys stripped,
            // are passed to the page requests below. A null wardrobe source passes null to the
            // collector.
            var previouslyEquipped = CollectEquippedIdsFromJson(local != null
                ? StripNonOutfitKeys(local.OfficialWardrobeJson) : null);
            if (!loadOk)
            {
                // Every cache tied to the old catalog is dropped: the icon-load sequence is
                // bumped, and items, mount variants, thumbnails, their shas and the filter cache
                // are cleared. Thumbnail textures are disposed before the dictionary is cleared.
                _iconsLoadSeq++;
                _iconsLoading = false;
                _iconsLoadingLibrary = null;
                _mountGroupVariantsCache.Clear();
                _itemsById.Clear();
                foreach (var tex in _thumbnails.Values) tex?.Dispose();
                _thumbnails.Clear();
                _thumbnailShas.Clear();
                InvalidateCatalogFilterCache();

                // Load page 0 via server paging (pinning previously-equipped items).
                bool pageLoaded = await RequestServerPageAsync(
                    characterChoiceId, _category, _searchText, 0,
                    true,
                    previouslyEquipped,
                    false,
                    true);
                // If the panel was freed or a newer switch started during the await, this call
                // stops here. The finally block then skips its cleanup as well, because the check
                // there fails too.
                if (!IsInstanceValid(this) || seq != _switchCharSeq) return;

                // The wearer fields are cleared again, so nothing set during the await survives a
                // failed load.
                if (!pageLoaded || _library == null || _library.IsPlaceholder)
                {
                    _wearerId = 0; _leaderId = 0; _leaderModel = "";
                    _savedSelectionJson = null; _savedSelectionCanonical = null;
                    GameLog.W($"[OfficialMall] SwitchCharacterAsync paged load failed cid={characterChoiceId} seqOk={seq == _switchCharSeq}");
                    return;
                }

                // When cached icons can't be applied, _iconsLoaded stays false and the background
                // icon load below starts.
                _iconsLoaded = OfficialComponentRuntime.TryApplyCachedIcons(_library);
                _page = 0;
            }
            else
            {
                // Iterating a ToArray snapshot lets entries be removed without modifying the
                // dictionary being enumerated. Null thumbnails are dropped together with their
                // shas.
                var loadedIds = _thumbnails.ToArray();
                for (int i = 0; i < loadedIds.Length; i++)
                {
                    var pair = loadedIds[i];
                    if (pair.Value == null)
                    {
                        _thumbnails.Remove(pair.Key);
                        _thumbnailShas.Remove(pair.Key);
                    }
                }

                // Equipped ids missing from _itemsById are fetched for the current page without
                // awaiting, but only in server-paging mode.
                var missingLoadedIds = previouslyEquipped
                    .Where(id => !_itemsById.ContainsKey(id))
                    .ToList();
                if (_useServerPaging && missingLoadedIds.Count > 0)
                    _ = RequestServerPageAsync(
                        characterChoiceId, _category, _searchText, _page, false,
                        missingLoadedIds, true, true);
            }

            // Resolve which character owns the displayed wardrobe.
            var leader = ClientStore.Instance?.Characters?.FirstOrDefault();
            // The first character becomes the wearer only if its Model equals the library's
            // Character under ordinal comparison. For example, a model "A" against a library built
            // for "B" leaves the panel with wearer 0.
            if (leader != null
                && string.Equals(leader.Model, _library.Data.Character, StringComparison.Ordinal))
            {
                long resolvedId = leader.Id;
                // Switching to a different wearer drops the unsaved selection. Resolving the same
                // wearer again keeps it.
                if (prevWearerId > 0 && resolvedId != prevWearerId)
                    _selection = new Dictionary<string, string>(StringComparer.Ordinal);
                _wearerId = resolvedId;
                _leaderId = leader.Id;
                _leaderModel = leader.Model ?? string.Empty;
                _savedSelectionJson = StripNonOutfitKeys(leader.OfficialWardrobeJson);
                // The canonical form is what the save-failure path compares against the
                // character's actual wardrobe.
                _savedSelectionCanonical = OfficialComponentRuntime.CanonicalizeOutfitJson(_savedSelectionJson);
            }
            else
            {
                if (prevWearerId > 0)
                    _selection = new Dictionary<string, string>(StringComparer.Ordinal);
                _wearerId = 0;
                _leaderId = 0;
                _leaderModel = "";
                _savedSelectionJson = null;
                _savedSelectionCanonical = null;
            }

            // Load catalog icons in background if not already loaded.
            if (!_iconsLoaded)
                StartBackgroundIconLoad(_library);

            // This runs only after the wearer and saved selection are resolved, so the restore
            // sees the new character's saved outfit.
            ResetOutfit(restoreSaved: true);

            if (_activeNavPage == 1 && _bubbleSubpage != null)
            {
                // When no wearer was resolved, the first character's id is used, or 0 when there
                // is none.
                long wearerId = _wearerId > 0 ? _wearerId : (leader?.Id ?? 0);
                _bubbleSubpage.Activate(wearerId);
            }
            else if (_activeNavPage == 4 && _skillSkinSubpage != null)
            {
                long wearerId = _wearerId > 0 ? _wearerId : (leader?.Id ?? 0);
                // The skill-skin subpage activates without being awaited. With no id, its preview
                // is stopped with the reason "switch_character".
                if (wearerId > 0)
                    _ = _skillSkinSubpage.ActivateAsync(wearerId);
                else
                    _skillSkinSubpage.StopPreview("switch_character");
            }
        }
        finally
        {
            // Only the latest switch on a live panel clears the switching flag. A deferred reload
            // of the current category, search and page is sent only when paging is server-side and
            // the loaded library still belongs to this character.
            if (IsInstanceValid(this) && seq == _switchCharSeq)
            {
                _isSwitchingCharacter = false;
                if (_deferredPageReloadAfterSwitch && _useServerPaging
                    && _loadedLibraryCharId == characterChoiceId)
                {
                    _deferredPageReloadAfterSwitch = false;
                    _ = RequestServerPageAsync(
                        _loadedLibraryCharId, _category, _searchText, _page, false, null);
                }
            }
        }
    }

    /// <summary>key 的取值（含缺省）与 captured 快照时一致即视为发出保存后用户未改动。</summary>
    private static bool SelectionKeyUntouchedSince(Dictionary<string, string> current,
        Dictionary<string, string> captured, string key)
    {
        // Presence and value must both match. A key absent in both dictionaries counts as
        // untouched. For example, captured {hat:"5"} against current {hat:"5"} gives true, while
        // current {} or {hat:"0"} gives false.
        bool had = captured.TryGetValue(key, out var before);
        bool has = current.TryGetValue(key, out var now);
        return had == has && string.Equals(before, now, StringComparison.Ordinal);
    }

    /// <summary>
    /// The wearer, the _selection reference and the switch seq are captured before awaiting. If the
    /// wearer changed or _selection was replaced by another dictionary, the save is abandoned
    /// silently.
    /// </summary>
    private async Task FlushPendingWearAsync()
    {
        var target = _wearerId;
        if (target <= 0 || _library == null || _library.IsPlaceholder)
        {
            ToastManager.Instance?.ShowToast("霓裳宝阁", "当前角色未就绪，切回队长角色后可保存方案", 2f, 0.4f, true);
            return;
        }
        var selected = _selection;
        int switchSeq = _switchCharSeq;

        // Only cancellation of the pending wear is swallowed; other exceptions propagate out of
        // the save.
        try { await _pendingWear; }
        catch (OperationCanceledException) { }
        if (!IsInstanceValid(this) || _wearerId != target || !ReferenceEquals(_selection, selected)) return;

        // The library is checked again because it can change during the await.
        if (target <= 0 || _library == null || _library.IsPlaceholder)
        {
            ToastManager.Instance?.ShowToast("霓裳宝阁", "当前角色未就绪，切回队长角色后可保存方案", 2f, 0.4f, true);
            return;
        }

        var chars = ClientStore.Instance?.Characters;
        var wearer = chars?.FirstOrDefault();
        var match = chars?.FirstOrDefault(c => c.Id == target);
        // Saving requires the first character to be the target and a character with the target id
        // to have the library's model.
        if (wearer == null || match == null || wearer.Id != target
            || !string.Equals(match.Model, _library.Data.Character, StringComparison.Ordinal))
        {
            if (Visible)
                ToastManager.Instance?.ShowToast("霓裳宝阁", "当前角色未就绪，切回队长角色后可保存方案", 2f, 0.4f, true);
            return;
        }

        OfficialSkillSkinSelection.StripFromDictionary(_selection);
        OfficialBubbleFrameSelection.StripFromDictionary(_selection);
        // With the "jinyi_xiangrui" permission disabled and such an item active in the selection,
        // nothing is sent, and a hint toast appears if the panel is visible.
        if (!AccountPermissionClient.IsEnabled("jinyi_xiangrui")
                && AccountPermissionClient.HasActiveJinyiOrXiangrui(_selection))
        {
            if (IsInstanceValid(this) && Visible)
                ToastManager.Instance?.ShowToast(
                    "霓裳宝阁",
                    AccountPermissionClient.BuildDenyHint("jinyi_xiangrui"),
                    2f, 0.4f, true);
            return;
        }

        // Skill skins, chat bubble and both base weapon keys are ignored here, and empty or "0"
        // counts as unequipped. For example, {base_weapon:"12", hat:"0"} sends "{}", while
        // {hat:"7"} sends the whole dictionary, base weapon included.
        bool anyEquipped = _selection.Any(kv =>
            kv.Key != "skill_skins" && kv.Key != "chat_bubble"
            && kv.Key != "base_weapon" && kv.Key != "base_weapon2"
            && !string.IsNullOrEmpty(kv.Value) && kv.Value != "0");
        var json = anyEquipped
            ? JsonSerializer.Serialize(_selection)
            : "{}";

        // The copy keeps the selection as it was at send time, so the merge below can detect keys
        // the user edits during the await.
        var capturedSelection = new Dictionary<string, string>(_selection, StringComparer.Ordinal);
        var capturedAccount = ClientStore.Instance?.AccountId ?? 0;
        string? sentCanonical = OfficialComponentRuntime.CanonicalizeOutfitJson(json);

        // Each save gets a higher seq and replaces any earlier entry for the same character. A
        // response is acted on only while its seq is still the stored one, so an older reply
        // arriving after a newer save is ignored.
        var save = new PendingSaveCommit(++_saveCommitSeq, target, sentCanonical);
        _pendingSavesByChar[target] = save;
        bool ok;
        try
        {
            ok = await ServiceLocator.Get<ICharacterService>()
                .SaveOfficialWardrobeAsync(match.Id, json);
        }
        finally
        {
            // InFlight is cleared even if the service call throws; the exception then propagates.
            save.InFlight = false;
        }

        if (!ok)
        {
            // Only the current failed save removes its entry. A forced SyncLeaderCharacter runs
            // when the target is still the first character and the wearer, and either an echo was
            // observed or the actual wardrobe differs from the saved canonical form.
            bool isCurrent = _pendingSavesByChar.TryGetValue(target, out var current)
                && current.Seq == save.Seq;
            if (isCurrent) _pendingSavesByChar.Remove(target);
            if (IsInstanceValid(this))
            {
                if (isCurrent)
                {
                    var leader = ClientStore.Instance?.Characters?.FirstOrDefault();
                    if (leader != null && leader.Id == target && _wearerId == target)
                    {
                        var actualCanonical = OfficialComponentRuntime.CanonicalizeOutfitJson(
                            StripNonOutfitKeys(leader.OfficialWardrobeJson));
                        if (save.EchoObserved
                            || !string.Equals(actualCanonical, _savedSelectionCanonical, StringComparison.Ordinal))
                            SyncLeaderCharacter(force: true);
                    }
                }
                // The failure toast is shown only while the panel is visible, still on the same
                // wearer, and no switch has started since the save began.
                if (Visible && _wearerId == target && switchSeq == _switchCharSeq)
                    ToastManager.Instance?.ShowToast("霓裳宝阁", "保存方案失败，请稍后重试", 2f, 0.4f, true);
            }
            return;
        }

        // A success that is no longer the latest save for this character returns before merging,
        // toasting or downloading.
        bool isLatest = _pendingSavesByChar.TryGetValue(target, out var latest)
            && latest.Seq == save.Seq;
        if (isLatest) _pendingSavesByChar.Remove(target);
        if (!isLatest) return;

        // The server applied this snapshot against its then-current
        // world.officialWardrobeJson; adopt whatever character row that
        // character currently has now.
        var currentLeader = ClientStore.Instance?.Characters?.FirstOrDefault(c => c.Id == target);
        var capturedModel = currentLeader?.Model ?? match.Model ?? string.Empty;
        // When the character is gone or its wardrobe is null, the JSON just sent is used instead.
        var savedJson = currentLeader?.OfficialWardrobeJson ?? json;
        var capturedSavedJson = StripNonOutfitKeys(savedJson);
        var savedCanonical = OfficialComponentRuntime.CanonicalizeOutfitJson(capturedSavedJson);
        // Interlocked.Increment gives each successful save a distinct generation, recorded per
        // character.
        var capturedSaveGen = Interlocked.Increment(ref _savePreheatGenCounter);
        _latestSaveGenByChar[target] = capturedSaveGen;
        if (IsInstanceValid(this) && _wearerId == target && currentLeader != null)
        {
            _savedSelectionJson = capturedSavedJson;
            _savedSelectionCanonical = savedCanonical;
        }

        // The first loop copies non-empty server picks into keys the user left untouched, skipping
        // skill skins and chat bubble. For example, sent {hat:"5"} and returned {hat:"5",
        // shoes:"9"} set shoes to "9" if the user didn't change shoes. A JSON null gives an empty
        // dictionary.
        var savedPicks = JsonSerializer.Deserialize<Dictionary<string, string>>(savedJson)
                         ?? new Dictionary<string, string>(StringComparer.Ordinal);
        if (IsInstanceValid(this) && _wearerId == target && ReferenceEquals(_selection, selected))
        {
            bool selectionChanged = false;
            var defaults = _library?.DefaultSelection();
            foreach (var p in savedPicks)
            {
                if (p.Key == "skill_skins" || p.Key == "chat_bubble") continue;
                var want = string.IsNullOrEmpty(p.Value) ? "0" : p.Value;
                if (want == "0") continue;
                if (!SelectionKeyUntouchedSince(_selection, capturedSelection, p.Key)) continue;
                if (!string.Equals(_selection.GetValueOrDefault(p.Key, "0"), want, StringComparison.Ordinal))
                {
                    _selection[p.Key] = want;
                    selectionChanged = true;
                }
            }

            // Keys that were sent but came back absent, empty or "0" revert to the library
            // default, else "0", when untouched. For example, sent hat "5", no hat returned and
            // default "1" leave hat at "1".
            foreach (var p in capturedSelection)
            {
                if (p.Key == "skill_skins" || p.Key == "chat_bubble" || p.Key == "base_weapon" || p.Key == "base_weapon2") continue;
                if (!savedPicks.TryGetValue(p.Key, out var saved)
                    || string.IsNullOrEmpty(saved) || saved == "0")
                {
                    if (!SelectionKeyUntouchedSince(_selection, capturedSelection, p.Key)) continue;
                    var defaultValue = defaults != null && defaults.TryGetValue(p.Key, out var d)
                        && !string.IsNullOrEmpty(d) ? d : "0";
                    if (!string.Equals(_selection.GetValueOrDefault(p.Key, "0"), defaultValue,
                        StringComparison.Ordinal))
                    {
                        _selection[p.Key] = defaultValue;
                        selectionChanged = true;
                    }
                }
            }

            if (currentLeader != null)
            {
                // Untouched base weapon slots that are still "0" are filled from the character's
                // equipped base weapons, which the anyEquipped check never counted.
                if (SelectionKeyUntouchedSince(_selection, capturedSelection, "base_weapon")
                    && _selection.GetValueOrDefault("base_weapon", "0") == "0"
                    && !string.IsNullOrEmpty(currentLeader.EquippedBaseWeapon))
                {
                    _selection["base_weapon"] = currentLeader.EquippedBaseWeapon;
                    selectionChanged = true;
                }
                if (SelectionKeyUntouchedSince(_selection, capturedSelection, "base_weapon2")
                    && _selection.GetValueOrDefault("base_weapon2", "0") == "0"
                    && !string.IsNullOrEmpty(currentLeader.EquippedBaseWeapon2))
                {
                    _selection["base_weapon2"] = currentLeader.EquippedBaseWeapon2;
                    selectionChanged = true;
                }
            }

            if (selectionChanged)
                RefreshAppearance();
        }
        if (IsInstanceValid(this) && Visible && _wearerId == target)
            ToastManager.Instance?.ShowToast("霓裳宝阁", "方案已保存，正在后台准备地图与战斗外观资源", 2f, 0.4f, true);

        // DownloadStarted makes the resource preheat start at most once per commit. Its failures
        // are only logged with the character id.
        if (!save.DownloadStarted)
        {
            save.DownloadStarted = true;
            OfficialComponentRuntime.StartSavedOutfitDownload(
                target,
                capturedModel,
                savedPicks,
                progress: null,
                completed: ex => GameLog.W(
                    $"[OfficialMall] post-save resource preheat failed cid={target}: {ex.Message}"));
        }
    }
}
