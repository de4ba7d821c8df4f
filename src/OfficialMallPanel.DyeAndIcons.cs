/*
 * Builds the dye selector for the mall's wardrobe preview. It picks the equipped slot to dye and
 * turns that slot's options (mount variants, accessory styles, weapon styles, Dunhuang presets or
 * palette hue schemes) into a candidate list. It draws five candidates at a time as circle
 * buttons, scrolled by the mouse wheel or by dragging. Each candidate pairs an apply action, which
 * writes keys into the shared _selection dictionary and calls RefreshAppearance, with an IsActive
 * test on the same dictionary that drives the selected ring. The file also rotates the preview
 * direction, cycles actions, resets the outfit from defaults and saved character data, caches item
 * thumbnails and loads icons in the background. Late thumbnail and icon results are dropped by
 * checking library ids, preview hashes and sequence numbers.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using DORSAREN;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

public partial class OfficialMallPanel : DataBoundPanel
{
		/// <summary>
		/// Rebuilds _dyeCandidates from scratch for the slot ResolveDyeTargetSlot picks, then
		/// renders. Each call adds one family of candidates, tried in order. For a mount it tries
		/// group variants, then segmented body hues, then accessory styles. For a weapon it tries
		/// named styles, then weapon hues. For a garment it tries Dunhuang presets, then garment
		/// hues.
		/// </summary>
		private void RebuildDyeCandidates()
		{
			_dyeCandidates.Clear();
			// With no library there is nothing to offer, but the cleared list is still rendered so
			// that old circles disappear.
			if (_library == null)
			{
				RenderDyeCircles();
				return;
			}
			string slot = ResolveDyeTargetSlot();
			if (string.IsNullOrEmpty(slot))
			{
				// Nothing is equipped, so scrolling restarts from the first candidate next time.
				_dyeScrollOffset = 0;
				RenderDyeCircles();
				return;
			}
			if (slot == "mount")
			{
				string mountId = _selection.GetValueOrDefault("mount", "0");
				if (mountId != "0")
				{
					IEnumerable<OfficialWardrobeLibrary.Item> variants = Array.Empty<OfficialWardrobeLibrary.Item>();
					// If _itemsById lacks the mount, a scan of the whole library is used as a
					// fallback.
					_itemsById.TryGetValue(mountId, out OfficialWardrobeLibrary.Item currentMount);
					if (currentMount == null)
					{
						currentMount = _library.Data.Items.FirstOrDefault(x => x.Slot == "mount" && x.Id == mountId);
					}
					if (currentMount != null && !string.IsNullOrEmpty(currentMount.GroupId))
					{
						// With server paging the group may not be held locally. Cached group
						// variants are used when present. On a miss, the current _variantItems
						// stand in, and a group load starts when the mount reports more than one
						// variant. That load is tagged with the character id and switch sequence
						// so a stale reply can be told apart.
						if (_useServerPaging)
						{
							if (_mountGroupVariantsCache.TryGetValue(currentMount.GroupId, out var cachedVariants))
							{
								variants = cachedVariants;
							}
							else
							{
								variants = _variantItems.Length > 1 ? _variantItems : Array.Empty<OfficialWardrobeLibrary.Item>();
								if (currentMount.VariantCount > 1)
								{
									LoadMountGroupVariantsAsync(_loadedLibraryCharId, currentMount.GroupId, _switchCharSeq);
								}
							}
						}
						else
						{
							// Without paging, the variants are every enabled library item that
							// shares the mount's GroupKey.
							variants = _library.Data.Items.Where(c => !c.IsDisabled && GroupKey(c) == GroupKey(currentMount)).ToArray();
						}
					}
					// One variant is just the mount itself and gives no choice, so the other dye
					// options are tried instead.
					if (variants.Count() > 1)
					{
						foreach (OfficialWardrobeLibrary.Item item in variants)
						{
							var captured = item;
							string label = !string.IsNullOrEmpty(item.VariantName) ? item.VariantName : item.Name;
							_dyeCandidates.Add(new DyeCandidate(
								"variant:" + captured.Id,
								ShortenLabel(label),
								label,
								GetThumbnail(captured),
								() => Wear(captured),
								() => _selection.GetValueOrDefault("mount", "0") == captured.Id));
						}
					}
					else if (_dyeSegments.Length > 4 && _dyeSegments[4] > 0 && _mountSaturationMax > 0)
					{
						// Mount body hues use part number 1 with a segment count taken from
						// _dyeSegments[4].
						AddSegmentedHueSchemes("mount_body_color", 1, _dyeSegments[4], _mountSaturationMax, "mount", mountId);
					}
					else
					{
						// Only the first style with more than one hue is offered, because the
						// break after its inner loop ends the outer loop. Index 0 uses the head
						// keys; any other index uses the tail keys.
						for (int styleIndex = 0; styleIndex < _mountAccessoryStyles.Length; styleIndex++)
						{
							var style = _mountAccessoryStyles[styleIndex];
							if (style == null || style.Hues.Length <= 1)
							{
								continue;
							}
							string styleKey = styleIndex == 0 ? "mount_head_style" : "mount_tail_style";
							string colorKey = styleIndex == 0 ? "mount_head_color" : "mount_tail_color";
							for (int s = 0; s < style.Hues.Length; s++)
							{
								// Styles are stored 1-based in _selection; for example, s = 2 is
								// stored as "3".
								int style1Based = s + 1;
								int defaultIdx = style.DefaultIndex;
								_dyeCandidates.Add(new DyeCandidate(
									$"{styleKey}:{style1Based}",
									$"式{style1Based}",
									$"配饰方案 {style1Based}",
									null,
									() =>
									{
										// The apply action does nothing if the mount changed after
										// the candidates were built, so a stale circle cannot
										// restyle a different mount.
										if (_selection.GetValueOrDefault("mount", "0") != mountId)
										{
											return;
										}
										_selection[styleKey] = style1Based.ToString();
										// Choosing a style drops any colour stored for that
										// accessory.
										_selection.Remove(colorKey);
										RefreshAppearance();
									},
									() =>
									{
										// A missing or unparsable value counts as 0, which means
										// the style's DefaultIndex is active. For example, with
										// DefaultIndex 1 and no stored value, "式2" lights up.
										int chosen = int.TryParse(_selection.GetValueOrDefault(styleKey, "0"), out int v) ? v : 0;
										return (chosen == 0 ? defaultIdx : chosen - 1) == style1Based - 1;
									}));
							}
							break;
						}
					}
				}
			}
			else if (slot == "weapon")
			{
				string weaponId = _selection.GetValueOrDefault("weapon", "0");
				if (weaponId != "0")
				{
					// Named weapon styles appear only for weapons listed in _weaponStyleItems, and
					// only when there is more than one style.
					if (_weaponStyleItems.Contains(weaponId) && _weaponStyles.Length > 1)
					{
						foreach (var weaponStyle in _weaponStyles)
						{
							var captured = weaponStyle;
							_dyeCandidates.Add(new DyeCandidate(
								"wstyle:" + captured.Id,
								ShortenLabel(captured.Name),
								captured.Name,
								null,
								() =>
								{
									if (_selection.GetValueOrDefault("weapon", "0") != weaponId)
									{
										return;
									}
									_selection["weapon_style"] = captured.Id;
									RefreshAppearance();
								},
								() => _selection.GetValueOrDefault("weapon_style", _weaponStyles[0].Id) == captured.Id));
						}
					}
					else if (_dyeSegments.Length > 7 && _dyeSegments[7] > 0 && _weaponSaturationMax > 0)
					{
						AddWeaponHueSchemes(weaponId, _weaponSaturationMax);
					}
				}
			}
			else
			{
				// Maps garment slots to dye part indexes, where suit and upper share index 0. The
				// part number used in stored values is this index plus 1.
				int partIndex = slot switch
				{
					"suit" or "upper" => 0,
					"lower" => 1,
					"head" => 2,
					"special" => 3,
					_ => -1
				};
				if (partIndex >= 0)
				{
					string boundSlot = slot;
					string boundItemId = _selection.GetValueOrDefault(boundSlot, "0");
					// The first preset whose Part equals the part number wins. Its dictionary key
					// names a slot whose item is also checked before a preset is applied.
					var dhPair = _dunhuangPresets.FirstOrDefault(p => p.Value != null && p.Value.Part == partIndex + 1);
					if (dhPair.Value != null && dhPair.Value.Names is { Length: > 0 })
					{
						string dhSlot = dhPair.Key;
						string dhKey = "dunhuang_" + dhSlot;
						string dhBoundId = _selection.GetValueOrDefault(dhSlot, "0");
						_dyeCandidates.Add(new DyeCandidate(
							dhKey + ":0",
							"原色",
							"恢复原色",
							null,
							() =>
							{
								// Applying needs both the garment slot and the preset's slot to
								// still hold the items seen when the candidates were built.
								if (_selection.GetValueOrDefault(boundSlot, "0") != boundItemId ||
								    _selection.GetValueOrDefault(dhSlot, "0") != dhBoundId)
								{
									return;
								}
								_selection.Remove(dhKey);
								RefreshAppearance();
							},
							() => _selection.GetValueOrDefault(dhKey, "0") == "0"));

						for (int nameIdx = 0; nameIdx < dhPair.Value.Names.Length; nameIdx++)
						{
							// Preset values take the form "Item:n" with n starting at 1, so the
							// second name gives "{Item}:2".
							string itemKeyValue = $"{dhPair.Value.Item}:{nameIdx + 1}";
							string presetName = dhPair.Value.Names[nameIdx];
							_dyeCandidates.Add(new DyeCandidate(
								dhKey + ":" + itemKeyValue,
								ShortenLabel(presetName),
								"敦煌 · " + presetName,
								null,
								() =>
								{
									if (_selection.GetValueOrDefault(boundSlot, "0") != boundItemId ||
									    _selection.GetValueOrDefault(dhSlot, "0") != dhBoundId)
									{
										return;
									}
									_selection[dhKey] = itemKeyValue;
									RefreshAppearance();
								},
								() => _selection.GetValueOrDefault(dhKey, "0") == itemKeyValue));
						}
					}
					else if (partIndex < _dyeSegments.Length && _dyeSegments[partIndex] > 0)
					{
						// Garment hue schemes cap saturation at 6.
						AddSegmentedHueSchemes("garment_color", partIndex + 1, _dyeSegments[partIndex], 6, boundSlot, boundItemId);
					}
				}
			}

			// Five circles are visible, so the largest offset is Count − 5. For example, 8
			// candidates allow offsets 0 to 3.
			int maxScroll = Math.Max(0, _dyeCandidates.Count - 5);
			_dyeScrollOffset = Math.Clamp(_dyeScrollOffset, 0, maxScroll);
			RenderDyeCircles();
		}

		/// <summary>
		/// The focused slot wins if it holds an item. Otherwise the first equipped slot in the
		/// fixed order is used, mount first and weapon last. "0" means empty, and null is returned
		/// when nothing is equipped.
		/// </summary>
		private string ResolveDyeTargetSlot()
		{
			if (!string.IsNullOrEmpty(_focusSlot))
			{
				string focused = _selection.GetValueOrDefault(_focusSlot, "0");
				if (focused != "0")
				{
					return _focusSlot;
				}
			}
			foreach (string slot in new[] { "mount", "suit", "upper", "lower", "head", "special", "weapon" })
			{
				string equipped = _selection.GetValueOrDefault(slot, "0");
				if (equipped != "0")
				{
					return slot;
				}
			}
			return null;
		}

		/// <summary>
		/// Adds an "original colour" candidate plus one candidate per ClassicDyePalette entry for a
		/// single part. The value stored under dyeKey is a '|'-joined list of
		/// "part:segment:hue:sat" segments, so several parts can share one key.
		/// </summary>
		private void AddSegmentedHueSchemes(string dyeKey, int partNumber, int segmentCount, int satMax, string boundSlot, string boundItemId)
		{
			string prefix = partNumber + ":";
			_dyeCandidates.Add(new DyeCandidate(
				$"{dyeKey}:{partNumber}:default",
				"原色",
				"恢复原色",
				null,
				() =>
				{
					if ((_selection.GetValueOrDefault(boundSlot, "0") ?? "0") != boundItemId)
					{
						return;
					}
					// Restoring removes only this part's segments and leaves the other parts dyed.
					RemoveHueSegment(dyeKey, prefix);
					RefreshAppearance();
				},
				() => (_selection.GetValueOrDefault(dyeKey, "") ?? "").Split('|')
					.FirstOrDefault(e => e.StartsWith(prefix, StringComparison.Ordinal)) == null));
			foreach (var (label, hue, sat) in ClassicDyePalette)
			{
				// Palette saturation is clamped to 1..satMax; for example, sat 9 with satMax 6
				// becomes 6.
				int v = Math.Clamp(sat, 1, satMax);
				// Every segment of the part gets the same hue. For example, part 1 with 3
				// segments, hue 30 and v 4 gives "1:0:30:4|1:1:30:4|1:2:30:4".
				string encoded = string.Join('|', Enumerable.Range(0, segmentCount)
					.Select(i => $"{partNumber}:{i}:{hue}:{v}"));
				_dyeCandidates.Add(new DyeCandidate(
					$"{dyeKey}:{partNumber}:{hue}:{v}",
					label,
					"染色方案 · " + label,
					null,
					() =>
					{
						if ((_selection.GetValueOrDefault(boundSlot, "0") ?? "0") != boundItemId)
						{
							return;
						}
						_selection[dyeKey] = MergeHueSegments(dyeKey, encoded.Split('|'));
						RefreshAppearance();
					},
					() => MergeHueSegments(dyeKey, encoded.Split('|')) == _selection.GetValueOrDefault(dyeKey, "")));
			}
		}

		/// <summary>
		/// 把某部位的分段染色并入 dyeKey 现值：先去掉同部位（"部位:" 前缀）的旧段，再按部位、段号排序拼接，
		/// 同一组段合并结果恒定，可直接与现值比较判断选中。
		/// </summary>
		private string MergeHueSegments(string dyeKey, string[] segments)
		{
			// Prefixes come from each segment's part field; for example, "1:0:30:4" gives "1:".
			var prefixes = segments.Select(s => s.Split(':')[0] + ":").ToHashSet(StringComparer.Ordinal);
			// Entries for other parts are kept. Empty entries and the "0" placeholder are dropped.
			var merged = (_selection.GetValueOrDefault(dyeKey, "") ?? "").Split('|')
				.Where(e => !string.IsNullOrEmpty(e) && e != "0" && !prefixes.Any(p => e.StartsWith(p, StringComparison.Ordinal)))
				.Concat(segments.Where(s => !string.IsNullOrEmpty(s)))
				.OrderBy(e => HueSegmentOrder(e, 0)).ThenBy(e => HueSegmentOrder(e, 1));
			return string.Join('|', merged);
		}

		/// <summary>去掉 dyeKey 里以 prefix（"部位:"）开头的段；一段不剩时记为 "0"。</summary>
		private void RemoveHueSegment(string dyeKey, string prefix)
		{
			// For example, "1:0:30:4|2:0:60:3" with prefix "1:" keeps only "2:0:60:3".
			var kept = (_selection.GetValueOrDefault(dyeKey, "") ?? "").Split('|')
				.Where(e => !string.IsNullOrEmpty(e) && e != "0" && !e.StartsWith(prefix, StringComparison.Ordinal))
				.ToList();
			_selection[dyeKey] = kept.Count > 0 ? string.Join('|', kept) : "0";
		}

		/// <summary>
		/// Returns the numeric value of the field, or int.MaxValue when the field is missing or not
		/// a number.
		/// </summary>
		private static int HueSegmentOrder(string entry, int field)
		{
			var parts = entry.Split(':');
			return field < parts.Length && int.TryParse(parts[field], out int n) ? n : int.MaxValue;
		}

		/// <summary>
		/// Weapon colour is one value of the form "weaponId@hue:sat", not a segment list, so a new
		/// choice replaces the old one outright.
		/// </summary>
		private void AddWeaponHueSchemes(string weaponId, int satMax)
		{
			_dyeCandidates.Add(new DyeCandidate(
				"weapon_color:0",
				"原色",
				"恢复原色",
				null,
				() =>
				{
					// The action is ignored once a different weapon is equipped.
					if (_selection.GetValueOrDefault("weapon", "0") != weaponId)
					{
						return;
					}
					_selection.Remove("weapon_color");
					RefreshAppearance();
				},
				() => _selection.GetValueOrDefault("weapon_color", "0") == "0"));
			foreach (var (label, hue, sat) in ClassicDyePalette)
			{
				int v = Math.Clamp(sat, 1, satMax);
				string encoded = $"{weaponId}@{hue}:{v}";
				_dyeCandidates.Add(new DyeCandidate(
					"weapon_color:" + encoded,
					label,
					"武器染色 · " + label,
					null,
					() =>
					{
						if (_selection.GetValueOrDefault("weapon", "0") != weaponId)
						{
							return;
						}
						_selection["weapon_color"] = encoded;
						RefreshAppearance();
					},
					() => _selection.GetValueOrDefault("weapon_color", "0") == encoded));
			}
		}

		/// <summary>
		/// Circle captions show at most the first two characters of the trimmed label; blank text
		/// gives "".
		/// </summary>
		private static string ShortenLabel(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return "";
			}
			string trimmed = text.Trim();
			return trimmed.Length > 2 ? trimmed.Substring(0, 2) : trimmed;
		}

		private void RenderDyeCircles()
		{
			// If the circle slots have not been created yet, there is nothing to draw.
			if (_dyeCircleSlots[0] == null)
			{
				return;
			}
			// The offset is clamped again because the candidate list may have shrunk since the
			// last scroll.
			int maxScroll = Math.Max(0, _dyeCandidates.Count - 5);
			_dyeScrollOffset = Math.Clamp(_dyeScrollOffset, 0, maxScroll);
			for (int i = 0; i < 5; i++)
			{
				var slot = _dyeCircleSlots[i];
				int candidateIndex = _dyeScrollOffset + i;
				// Circles past the end of the list are hidden and their tooltips cleared.
				if (candidateIndex >= _dyeCandidates.Count)
				{
					slot.Button.Visible = false;
					slot.Icon.Visible = false;
					slot.SelectedRing.Visible = false;
					slot.TipTitle = "";
					slot.TipBody = "";
					continue;
				}
				var candidate = _dyeCandidates[candidateIndex];
				slot.Button.Visible = true;
				slot.TipTitle = candidate.FullLabel;
				// The tooltip shows the "n/total" position only when the list is long enough to
				// scroll.
				slot.TipBody = _dyeCandidates.Count > 5
					? $"候选 {candidateIndex + 1}/{_dyeCandidates.Count} · 鼠标滚轮上下滑动切换" : "点击应用该染色方案";
				// An icon, when present, replaces the text caption.
				if (candidate.Icon != null)
				{
					slot.Button.CaptionText = "";
					slot.Icon.Texture = candidate.Icon;
					slot.Icon.Visible = true;
				}
				else
				{
					slot.Icon.Texture = null;
					slot.Icon.Visible = false;
					slot.Button.CaptionText = candidate.ShortLabel;
				}
				// IsActive is evaluated on every render, so the ring follows the current
				// selection.
				bool active = candidate.IsActive();
				slot.SelectedRing.Visible = active;
			}
		}

		private void ActivateDyeCircleSlot(int slotIndex)
		{
			// A visible slot maps to a candidate through the scroll offset; an index out of range
			// is ignored.
			int candidateIndex = _dyeScrollOffset + slotIndex;
			if (candidateIndex < 0 || candidateIndex >= _dyeCandidates.Count)
			{
				return;
			}
			_dyeCandidates[candidateIndex].Apply?.Invoke();
		}

		private void OnDyeSelectorGuiInput(InputEvent @event)
		{
			// Five or fewer candidates all fit, so wheel and drag input is not handled.
			if (_dyeCandidates.Count <= 5)
			{
				return;
			}
			if (@event is InputEventMouseButton wheel)
			{
				if (wheel.Pressed && wheel.ButtonIndex == MouseButton.WheelUp)
				{
					StepDyeScroll(-1);
					// The wheel event is marked handled so that it is not processed further.
					_dyeColorsContainer?.AcceptEvent();
				}
				else if (wheel.Pressed && wheel.ButtonIndex == MouseButton.WheelDown)
				{
					StepDyeScroll(1);
					_dyeColorsContainer?.AcceptEvent();
				}
				else if (wheel.ButtonIndex == MouseButton.Left)
				{
					// Pressing the left button starts drag tracking and releasing it stops
					// tracking; the accumulated distance is reset either way.
					_dyeDragging = wheel.Pressed;
					_dyeDragAccumY = 0f;
				}
			}
			else if (@event is InputEventMouseMotion motion && _dyeDragging)
			{
				_dyeDragAccumY += motion.Relative.Y;
				const float StepPixels = 22f;
				// Each 22 pixels of vertical drag moves one candidate, and dragging down scrolls
				// back toward the start. For example, a 50-pixel drag down makes two steps of −1
				// and leaves 6 pixels carried over.
				while (Math.Abs(_dyeDragAccumY) >= StepPixels)
				{
					int delta = _dyeDragAccumY > 0f ? -1 : 1;
					StepDyeScroll(delta);
					_dyeDragAccumY += delta * StepPixels;
				}
			}
		}

		private void StepDyeScroll(int delta)
		{
			int maxScroll = Math.Max(0, _dyeCandidates.Count - 5);
			int next = Math.Clamp(_dyeScrollOffset + delta, 0, maxScroll);
			// Nothing is re-rendered when clamping leaves the offset unchanged.
			if (next == _dyeScrollOffset)
			{
				return;
			}
			_dyeScrollOffset = next;
			RenderDyeCircles();
		}

		private void RotateClockwise()
		{
			// Steps to the next direction in ClockwiseDirs8 order, limited to the directions the
			// current action supports. If none of those are in ClockwiseDirs8, the action's own
			// list is used. A current direction not in the list jumps to the first entry.
			var curOpt = _options.FirstOrDefault(x => x.Id == _action);
			if (curOpt == null || curOpt.Directions.Length == 0)
			{
				return;
			}
			var yawDirs = ClockwiseDirs8
				.Where(d => curOpt.Directions.Contains(d))
				.ToArray();
			if (yawDirs.Length == 0)
			{
				yawDirs = curOpt.Directions;
			}
			int i = Array.IndexOf(yawDirs, _direction);
			_direction = i < 0 ? yawDirs[0] : yawDirs[(i + 1) % yawDirs.Length];
			RefreshAppearance();
		}

		/// <summary>
		/// Keeps currentDir if it is supported; otherwise walks forward through ClockwiseDirs8 to
		/// the first supported entry. A direction not in ClockwiseDirs8 falls back to 4 if
		/// supported, else to the first supported one. An empty or null list gives 0.
		/// </summary>
		private static int CoerceClockwiseDirection(int currentDir, int[] supportedDirs)
		{
			if (supportedDirs == null || supportedDirs.Length == 0)
			{
				return 0;
			}
			if (supportedDirs.Contains(currentDir))
			{
				return currentDir;
			}
			int idx = Array.IndexOf(ClockwiseDirs8, currentDir);
			if (idx >= 0)
			{
				for (int step = 1; step <= ClockwiseDirs8.Length; step++)
				{
					int candidate = ClockwiseDirs8[(idx + step) % ClockwiseDirs8.Length];
					if (supportedDirs.Contains(candidate))
					{
						return candidate;
					}
				}
			}
			return supportedDirs.Contains(4) ? 4 : supportedDirs[0];
		}

		private void CycleAction()
		{
			// Cycles through the actions and wraps back to the first after the last.
			_actionCycleIdx = (_actionCycleIdx + 1) % PreviewActionCycle.Length;
			RefreshAppearance();
		}

		private void ResetOutfit(bool restoreSaved)
		{
			// Resets the selection to the library defaults. If restoreSaved is set, the wearer's
			// saved wardrobe JSON is laid over them. Saved base weapons then fill those slots only
			// if they are still empty. Finally the per-item style data is cleared, because
			// RebuildDyeCandidates reads it.
			CancelPendingWear();
			_variantItems = Array.Empty<OfficialWardrobeLibrary.Item>();
			var defaults = _library.DefaultSelection();
			if (_selection == null)
			{
				// The first call creates the dictionary with ordinal key comparison; later calls
				// refill the same dictionary.
				_selection = new Dictionary<string, string>(defaults, StringComparer.Ordinal);
			}
			else
			{
				_selection.Clear();
				foreach (var pair in defaults)
				{
					_selection[pair.Key] = pair.Value;
				}
			}
			_actionCycleIdx = 0;
			_action = "stand";
			_direction = 4;
			_currentActionLabel = "站立";
			_dyeScrollOffset = 0;
			CharacterDto saved = _wearerId > 0
				? ClientStore.Instance?.Characters.FirstOrDefault(c => c.Id == _wearerId)
				: null;
			if (restoreSaved && saved != null && !string.IsNullOrEmpty(saved.OfficialWardrobeJson))
			{
				try
				{
					var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(saved.OfficialWardrobeJson);
					if (dict != null)
					{
						foreach (var kv in dict)
						{
							// The saved skill_skins and chat_bubble entries are not copied into
							// the preview selection.
							if (kv.Key is "skill_skins" or "chat_bubble")
							{
								continue;
							}
							_selection[kv.Key] = kv.Value;
						}
					}
				}
				catch (Exception e)
				{
					GameLog.W("[OfficialMall] parse_saved_wardrobe_failed " + e.Message);
				}
			}
			if (saved != null)
			{
				if (_selection.GetValueOrDefault("base_weapon", "0") == "0"
					&& !string.IsNullOrEmpty(saved.EquippedBaseWeapon))
				{
					_selection["base_weapon"] = saved.EquippedBaseWeapon;
				}
				if (_selection.GetValueOrDefault("base_weapon2", "0") == "0"
					&& !string.IsNullOrEmpty(saved.EquippedBaseWeapon2))
				{
					_selection["base_weapon2"] = saved.EquippedBaseWeapon2;
				}
			}
			// This snapshot of the selection, taken after the saved data is restored, becomes the
			// last known good selection.
			_lastGoodSelection = new Dictionary<string, string>(_selection, StringComparer.Ordinal);
			_dunhuangPresets.Clear();
			_mountAccessoryStyles = Array.Empty<OfficialMountAccessoryStyleDto>();
			_weaponStyles = Array.Empty<OfficialWeaponStyleDto>();
			_weaponStyleItems = Array.Empty<string>();
			RefreshAppearance();
		}

		private ImageTexture GetThumbnail(OfficialWardrobeLibrary.Item item)
		{
			if (item == null || _library == null)
			{
				return null;
			}

			string currentSha = item.PreviewSha ?? "";
			if (_thumbnails.TryGetValue(item.Id, out ImageTexture cached)
			    && _thumbnailShas.TryGetValue(item.Id, out string cachedSha)
			    && string.Equals(cachedSha, currentSha, StringComparison.Ordinal))
			{
				return cached;
			}
			if (cached != null)
			{
				cached.Dispose();
			}

			ImageTexture tex = null;
			int capturedLibId = _library.Data.Id;
			string itemId = item.Id;
			try
			{
				tex = OfficialComponentTextures.LoadItemThumbnail(_library, item, loadedTex =>
				{
					if (loadedTex == null)
					{
						return;
					}
					// The loaded texture is disposed if the panel is gone, the library changed,
					// the item disappeared, or its preview hash changed since the request.
					if (!GodotObject.IsInstanceValid(this) || _library == null || _library.Data.Id != capturedLibId
					    || !_itemsById.TryGetValue(itemId, out OfficialWardrobeLibrary.Item latest)
					    || !string.Equals(latest.PreviewSha ?? "", currentSha, StringComparison.Ordinal))
					{
						loadedTex.Dispose();
						return;
					}
					// An older texture is disposed when replaced, but never the same instance.
					if (_thumbnails.TryGetValue(itemId, out ImageTexture old) && old != null && old != loadedTex)
					{
						old.Dispose();
					}
					_thumbnails[itemId] = loadedTex;
					_thumbnailShas[itemId] = currentSha;
					// The grid is redrawn only while the panel is visible.
					if (Visible)
					{
						RenderGrid();
					}
				});
			}
			catch (Exception ex)
			{
				GameLog.W("[OfficialMall.Thumbnail] item=" + item.Id + " reason=" + ex.Message);
			}
			// The result is cached together with the hash even when it is null after a failure.
			// ApplyLoadedIcons later removes such null entries so they are requested again.
			_thumbnails[itemId] = tex;
			_thumbnailShas[itemId] = currentSha;
			return tex;
		}

		private void StartBackgroundIconLoad(OfficialWardrobeLibrary targetLibrary)
		{
			// Loading is skipped for placeholder libraries, once icons are already loaded, or
			// while this same library is loading. Cached icons are applied at once with the
			// current sequence number.
			if (targetLibrary == null || targetLibrary.IsPlaceholder || _iconsLoaded)
			{
				return;
			}
			if (_iconsLoading && ReferenceEquals(_iconsLoadingLibrary, targetLibrary))
			{
				return;
			}
			if (OfficialComponentRuntime.TryApplyCachedIcons(targetLibrary))
			{
				ApplyLoadedIcons(targetLibrary, _iconsLoadSeq);
				return;
			}
			// Incrementing the sequence makes results from any earlier load be ignored.
			int iconSeq = ++_iconsLoadSeq;
			_iconsLoading = true;
			_iconsLoadingLibrary = targetLibrary;
			_ = LoadIconsInBackgroundAsync(targetLibrary, iconSeq);
		}

		private async Task LoadIconsInBackgroundAsync(OfficialWardrobeLibrary targetLibrary, int iconSeq)
		{
			try
			{
				bool loaded = await OfficialComponentRuntime.LoadIconsAsync(targetLibrary);
				// The result is dropped if the panel was freed, a newer load started, or the panel
				// switched to another library.
				if (!GodotObject.IsInstanceValid(this) || iconSeq != _iconsLoadSeq || !ReferenceEquals(_library, targetLibrary))
				{
					return;
				}
				if (loaded)
				{
					ApplyLoadedIcons(targetLibrary, iconSeq);
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception e)
			{
				GameLog.W("[OfficialMall] load_icons_async " + e.Message);
			}
			finally
			{
				// Only the latest load clears the loading flags, so an older load that finishes
				// late cannot mark a newer one as done.
				if (GodotObject.IsInstanceValid(this) && iconSeq == _iconsLoadSeq)
				{
					_iconsLoading = false;
					_iconsLoadingLibrary = null;
				}
			}
		}

		private void ApplyLoadedIcons(OfficialWardrobeLibrary targetLibrary, int iconSeq)
		{
			// Marks icons as loaded and invalidates the catalog filter cache. Null or stale
			// thumbnails are dropped so they reload now that icons are available. If the panel is
			// visible, the grid is redrawn, and the dye candidates are rebuilt if any exist.
			if (!GodotObject.IsInstanceValid(this) || iconSeq != _iconsLoadSeq || !ReferenceEquals(_library, targetLibrary))
			{
				return;
			}
			_iconsLoaded = true;
			InvalidateCatalogFilterCache();

			foreach (var item in targetLibrary.Data.Items)
			{
				string sha = item.PreviewSha ?? "";
				if (_thumbnails.TryGetValue(item.Id, out var cached))
				{
					bool stale = !_thumbnailShas.TryGetValue(item.Id, out var cachedSha)
					             || !string.Equals(cachedSha, sha, StringComparison.Ordinal);
					if (cached == null || stale)
					{
						cached?.Dispose();
						_thumbnails.Remove(item.Id);
						_thumbnailShas.Remove(item.Id);
					}
				}
			}

			if (Visible)
			{
				RenderGrid();
				if (_dyeCandidates.Count > 0)
				{
					RebuildDyeCandidates();
				}
			}
		}

		private void SwitchCharacter(int characterChoiceId)
		{
			// Fire-and-forget: the returned task is discarded.
			_ = SwitchCharacterAsync(characterChoiceId);
		}
}
