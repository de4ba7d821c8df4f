/*
 * Rebuilds the outfit preview asynchronously for the current character and selection. It fetches
 * try-on controls, applies the returned selection and picks the action to show, falling back when
 * a battle action is missing. Playback comes from the direction prewarm cache when possible, and
 * is otherwise described and prepared anew. The dye, style and effect state is then installed and
 * the first frame is drawn. A version counter and captured wearer, character and switch values are
 * checked after every await, so a superseded refresh quits without touching the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;
using static WasReader;

public partial class OfficialMallPanel : DataBoundPanel
{
	/// <summary>异步预览刷新恢复后是否仍有效：未取消、外观版本与切角色代次未变、穿戴者与目录角色未变且面板仍在。</summary>
	private bool IsCurrentPreviewRefresh(CancellationToken token, int version, int switchSeq,
		long capturedWearerId, int capturedLibraryCharId)
		=> !token.IsCancellationRequested && version == _appearanceVersion && switchSeq == _switchCharSeq
			&& _wearerId == capturedWearerId && _loadedLibraryCharId == capturedLibraryCharId
			&& GodotObject.IsInstanceValid(this);

	/// <summary>
	/// Being async void, callers cannot await it, so every exception is caught inside and only
	/// logged or turned into a fallback.
	/// </summary>
	private async void RefreshAppearanceCore(CancellationToken token)
	{
		if (token.IsCancellationRequested || _library == null || _previewArt == null) return;
		// Bumping the version makes any earlier refresh still in flight fail its
		// IsCurrentPreviewRefresh check once it resumes.
		var version = ++_appearanceVersion;
		var switchSeq = _switchCharSeq;
		var capturedWearerId = _wearerId;
		var capturedLibraryCharId = _loadedLibraryCharId;
		var library = _library;
		RenderGrid();
		// Rotate and cycle stay disabled until the new playback is displayed or the
		// download-failure rollback runs.
		_btnRotateLeft?.SetDisabledState(true);
		_btnCycleAction?.SetDisabledState(true);
		try
		{
			if (!_iconsLoaded) StartBackgroundIconLoad(library);
			// The clamp keeps a stale index inside the cycle table: an index past the end picks
			// the last entry. Item1 is the mode, Item2 the action id and Item3 the label.
			var targetIdx = PreviewActionCycle[Math.Clamp(_actionCycleIdx, 0, PreviewActionCycle.Length - 1)];
			bool cyclingToBattle = targetIdx.Item1 == "battle";
			// The fetch works on a copy, so its result can be compared with the panel's live
			// selection once it returns.
			var desiredSelection = new Dictionary<string, string>(_selection, StringComparer.Ordinal);
			string desiredActionsSource = cyclingToBattle ? "battle" : "preview";
			var controlsSnapshot = await GetOrFetchTryOnControlsAsync(
				_library.Data.Character, desiredSelection, desiredActionsSource, token);
			if (!IsCurrentPreviewRefresh(token, version, switchSeq,
				capturedWearerId, capturedLibraryCharId))
				return;
			// The snapshot is cached only when the fetched selection still equals the live one, so
			// the key built from _selection describes the data it holds.
			bool appliedSelection = SelectionsEqual(_selection, desiredSelection);
			ApplySelectionChanges(_selection, desiredSelection, controlsSnapshot.Selection);
			if (appliedSelection)
			{
				_cachedControlsSnapshot = controlsSnapshot;
				_cachedControlsKey = BuildControlsCacheKey(_library.Data.Character,
					desiredActionsSource, _selection);
			}
			else
			{
				_cachedControlsSnapshot = null;
				_cachedControlsKey = null;
			}
			_isWarRide = controlsSnapshot.IsWarRide;
			MaybeShowWeaponMountHint();
			RenderGrid();
			_options = controlsSnapshot.Actions.ToArray();

			// Walk list fallback: when battle is unavailable (common on map), try the
			// secondary animation so the user does not need to press cycle repeatedly.
			if (cyclingToBattle && !_options.Any(a => a.Id == targetIdx.Item2))
			{
				// Scans forward cyclically from the next entry and stops at the first battle entry
				// whose action exists, or at the first map entry. With four entries and index 3,
				// it checks 0, 1, 2. If nothing matches, altIdx stays -1 and the original target
				// is kept.
				int altIdx = -1;
				for (int offset = 1; offset < PreviewActionCycle.Length; offset++)
				{
					int idx = (_actionCycleIdx + offset) % PreviewActionCycle.Length;
					var cand = PreviewActionCycle[idx];
					if (cand.Item1 == "battle" && _options.Any(a => a.Id == cand.Item2))
					{
						altIdx = idx;
						break;
					}
					if (cand.Item1 == "map")
					{
						altIdx = idx;
						break;
					}
				}
				if (altIdx >= 0 && altIdx != _actionCycleIdx)
				{
					_actionCycleIdx = altIdx;
					targetIdx = PreviewActionCycle[_actionCycleIdx];
					cyclingToBattle = targetIdx.Item1 == "battle";
					// Landing on a map entry refetches controls with the preview source, because
					// the battle action list does not apply there.
					if (!cyclingToBattle)
					{
						var mapSelection = new Dictionary<string, string>(_selection, StringComparer.Ordinal);
						controlsSnapshot = await GetOrFetchTryOnControlsAsync(
							_library.Data.Character, mapSelection, "preview", token);
						if (!IsCurrentPreviewRefresh(token, version, switchSeq,
							capturedWearerId, capturedLibraryCharId))
							return;
						bool mapAppliedSelection = SelectionsEqual(_selection, mapSelection);
						ApplySelectionChanges(_selection, mapSelection, controlsSnapshot.Selection);
						if (mapAppliedSelection)
						{
							_cachedControlsSnapshot = controlsSnapshot;
							_cachedControlsKey = BuildControlsCacheKey(_library.Data.Character,
								"preview", _selection);
						}
						else
						{
							_cachedControlsSnapshot = null;
							_cachedControlsKey = null;
						}
						_isWarRide = controlsSnapshot.IsWarRide;
						_options = controlsSnapshot.Actions.ToArray();
					}
				}
			}
			// With no actions there is nothing to play.
			if (_options.Length == 0)
				return;
			// When the target action is absent, the first option plays and its own Name becomes
			// the label.
			var selectedAct = _options.FirstOrDefault(a => a.Id == targetIdx.Item2) ?? _options[0];

				_action = selectedAct.Id;
				_currentActionLabel = selectedAct.Id == targetIdx.Item2 ? targetIdx.Item3 : selectedAct.Name;
				// The current direction is coerced to one the chosen action supports.
				_direction = CoerceClockwiseDirection(_direction, selectedAct.Directions);
				// 收集当前输入状态供后台拉取
				var selCopy = new Dictionary<string, string>(_selection, StringComparer.Ordinal);
				string mapExpr = cyclingToBattle ? "battle" : "map";
				// cacheKey identifies character, mode, action and normalized selection. prewarmKey
				// adds the direction, so each direction of one look has its own entry.
				string cacheKey = $"{library.Data.Character}|{mapExpr}|{_action}|{OfficialComponentRuntime.NormalizeSelectionJson(selCopy)}";
				string prewarmKey = $"{cacheKey}|{_direction}";
				bool directionPlaybackDegraded = false;
				ComponentPlayback playback;
				// Prewarmed entries are trusted only while the prewarm signature equals this exact
				// look.
				if (string.Equals(_dirPrewarmSignature, cacheKey, StringComparison.Ordinal)
					&& _prewarmedDirectionPlaybacks.TryGetValue(prewarmKey, out var nextPlayback))
				{
					// The prewarm worker has already prepared this exact direction on
					// a background thread: adopt its playback (and the cycle context)
					// without any await on the switch path.
					playback = nextPlayback.ContinueFrom(_componentPlayback);
				}
				else
				{
					var nextJson = await OfficialComponentRuntime.DescribeAsync(
						library.Data.Character, selCopy, mapExpr, _action,
						_direction, true, true,
						true, true, token);
					bool currentPreview = IsCurrentPreviewRefresh(token, version, switchSeq,
						capturedWearerId, capturedLibraryCharId);
					if (!currentPreview)
						return;
					// A playback with transiently unavailable parts is never cached, so a later
					// refresh tries again.
					directionPlaybackDegraded =
						OfficialComponentRuntime.HasTransientUnavailableParts(nextJson);
					var nextSources = await OfficialComponentRuntime.PrepareSourcesAsync(nextJson,
						interactive: true, token);
					if (!IsCurrentPreviewRefresh(token, version, switchSeq,
						capturedWearerId, capturedLibraryCharId))
						return;
					playback = new ComponentPlayback(nextJson,
						OfficialComponentRuntime.Sources, _componentPlayback, nextSources);
					// A different look makes older prewarmed directions useless, so they are
					// cancelled and cleared before this playback is stored.
					if (!string.Equals(_dirPrewarmSignature, cacheKey, StringComparison.Ordinal))
						CancelDirectionPrewarm(clearCache: true);
					if (!directionPlaybackDegraded)
						_prewarmedDirectionPlaybacks[prewarmKey] = playback;
					else
						_prewarmedDirectionPlaybacks.Remove(prewarmKey);
				}
				// The copy lets slot 4 be zeroed without altering the cached snapshot. Slot 4 is
				// cleared only when the mount body dye cannot be drawn.
				_dyeSegments = (int[])controlsSnapshot.DyeSegments.Clone();
				if (!playback.MountBodyDyeDrawable && _dyeSegments.Length > 4) _dyeSegments[4] = 0;
				_mountSaturationMax = controlsSnapshot.MountSaturationMax;
				_weaponSaturationMax = controlsSnapshot.WeaponSaturationMax;
				_dunhuangPresets = new Dictionary<string, OfficialDunhuangPresetDto>(
					controlsSnapshot.DunhuangPresets, StringComparer.Ordinal);
				var mountAccessoryStyles = controlsSnapshot.MountAccessoryStyles;
				// Accessory styles are kept only if at least one has more than one hue; otherwise
				// there is nothing to choose and the list is empty.
				_mountAccessoryStyles = mountAccessoryStyles.Any(
					a => a is not null && a.Hues.Length > 1)
					? mountAccessoryStyles.ToArray()
					: Array.Empty<OfficialMountAccessoryStyleDto>();
				_weaponStyles = controlsSnapshot.WeaponStyles.ToArray();
				_weaponStyleItems = controlsSnapshot.WeaponStyleItems.ToArray();
				RebuildDyeCandidates();
				// 清除上个动作残留的地图特效精灵
				_mapEffectPreview?.Clear();
				// The playback must be installed before DisplayComponents draws frame 0 from it.
				_componentPlayback = playback;
				_lastGoodSelection = new Dictionary<string, string>(_selection, StringComparer.Ordinal);
				DisplayComponents(0, reposition: true);

				_btnRotateLeft?.SetDisabledState(false);
				_btnCycleAction?.SetDisabledState(false);

				// Other supported directions are prepared in the background, so later rotation can
				// take the cached path above.
				EnsureBackgroundDirectionPrewarm(library.Data.Character, selCopy,
					mapExpr, _action, selectedAct.Directions, _direction, cacheKey);
				// The same keep-or-drop rule runs again after the prewarm call, so this
				// direction's entry matches this playback.
				if (!directionPlaybackDegraded)
					_prewarmedDirectionPlaybacks[prewarmKey] = playback;
				else
					_prewarmedDirectionPlaybacks.Remove(prewarmKey);
				// Map effects are set up only in map mode after the first frame, using the same
				// captured values for their own staleness checks.
				var pvTask = !cyclingToBattle && _mapEffectPreview != null
					? ConfigureMapEffectsPostFirstFrameAsync(playback, version, switchSeq,
						capturedWearerId, capturedLibraryCharId, token)
					: Task.CompletedTask;

				var companionPrefetch = Task.CompletedTask;
				if (!cyclingToBattle)
				{
					// Stand and walk form a pair; the other one is fetched quietly when it
					// supports the current direction, to make a later switch quick.
					string? pairAction = _action == "stand" ? "walk"
						: (_action == "walk" ? "stand" : null);
					if (pairAction != null)
					{
						var pairAct = _options.FirstOrDefault(o => o.Id == pairAction);
						if (pairAct != null && pairAct.Directions.Contains(_direction))
							companionPrefetch = PrefetchCompanionSliceSilentlyAsync(library.Data.Character,
								selCopy, pairAction, _direction, token);
					}
				}

				// The final check keeps a superseded refresh from going on after both side tasks
				// finish.
				await Task.WhenAll(pvTask, companionPrefetch);
				if (!IsCurrentPreviewRefresh(token, version, switchSeq,
					capturedWearerId, capturedLibraryCharId))
					return;
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			// Only the current refresh may change the UI. Stale failures are just logged.
			if (IsCurrentPreviewRefresh(token, version, switchSeq,
				capturedWearerId, capturedLibraryCharId))
			{
				if (OfficialComponentRuntime.IsResourceDownloadFailure(ex))
				{
					OfficialComponentRuntime.NotifyResourceDownloadFallback(ex.Message);
					// With a working playback and a non-empty last good selection, only the
					// selection rolls back. The old playback stays on screen and the buttons are
					// re-enabled.
					if (_componentPlayback != null &&
						_lastGoodSelection is { Count: > 0 })
					{
						RestoreSelectionInPlace(_lastGoodSelection);
						_btnRotateLeft?.SetDisabledState(false);
						_btnCycleAction?.SetDisabledState(false);
						RenderGrid();
						RebuildDyeCandidates();
					}
					else
					{
						// Without one, the library defaults are used, overlaid with the wearer's
						// equipped base weapons when that character is found.
						var fallbackSelection = library.DefaultSelection();
						if (_wearerId > 0)
						{
							var character = ClientStore.Instance?.Characters
								.FirstOrDefault(c => c.Id == _wearerId);
							if (character != null)
							{
								if (!string.IsNullOrEmpty(character.EquippedBaseWeapon))
									fallbackSelection["base_weapon"] = character.EquippedBaseWeapon!;
								if (!string.IsNullOrEmpty(character.EquippedBaseWeapon2))
									fallbackSelection["base_weapon2"] = character.EquippedBaseWeapon2!;
							}
						}
						// A differing fallback triggers a fresh refresh. If the selection already
						// is the fallback, there is nothing else to try, so the layers are
						// cleared.
						if (!SelectionsEqual(_selection, fallbackSelection))
						{
							RestoreSelectionInPlace(fallbackSelection);
							_lastGoodSelection = new Dictionary<string, string>(_selection, StringComparer.Ordinal);
							RenderGrid();
							RebuildDyeCandidates();
							RefreshAppearance();
						}
						else
							ClearPreviewLayers();
					}
				}
				else
					ClearPreviewLayers();
			}
			// Every non-cancellation failure is logged, whether the refresh was current or stale.
			GameLog.E("[OfficialMall] refresh_appearance " + ex);
		}
	}
}
