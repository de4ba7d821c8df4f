/*
 * Shows a modal where the player feeds carried items to a target one unit at a time, tracking
 * points toward a goal, and closes when the goal is reached or the player backs out. `Open`
 * creates the node with the panel data and a submit delegate, and `_Ready` builds the window.
 * `Refresh` then redraws the meter, labels, button states and item rows from `_panel`. Each feed
 * or close goes through `SendSubmitAsync`, which holds `_pending` during the round trip and merges
 * the response into `_panel`. On success it plays a sound, a speech bubble and a hop on the
 * nearest matching NPC in the world.
 */
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Save;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// 内容包「投喂进度」面板。
/// 玩家从登船携带的背包中选择可投喂物，点击「投喂」投入 1 个，积分达标后结束投喂并触发
/// 对目标 NPC 的响应。布局：
/// 上方进度条 + 数值，下方可投喂物清单（一行一个，右侧按钮），底部居中关闭钮。
/// 关闭（右键/ESC/钮）走 submit Close（ClosePolicy 非 reject 时可用）。
/// </summary>
namespace Lordemex.Client.ContentPlay
{
	public sealed partial class ContentFeedMeterPanel : Node
	{
		/// <summary>
		/// `_open` starts true and only `Dismiss` turns it false.
		/// </summary>
		public bool IsOpen => _open;

		/// <summary>
		/// Holds the current panel state, which `Refresh` reads. After each submit its `Items` and
		/// `FeedMeter` may be patched, or the whole object replaced by `resp.Panel`.
		/// </summary>
		private ContentPanelShowDto _panel = null!;
		/// <summary>
		/// Every feed and close request goes to the server through this caller-supplied delegate,
		/// inside `SendSubmitAsync`.
		/// </summary>
		private Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto>> _submit = null!;
		private ContentNarrativeModalChrome.ShellRefs? _chrome;

		private OfficialRichText? _targetLabel;
		private OfficialProgressBar? _meterBar;
		private OfficialRichText? _meterValueLabel;
		private OfficialScrollList? _itemsScroll;
		private OfficialRichText? _reactionLabel;
		private OfficialButton? _closeBtn;
		private string _reactionText = string.Empty;
		/// <summary>
		/// True while a submit is awaiting its reply. It blocks `FeedOne`, `CloseByCancel` and
		/// right-click/ESC closing, and `Refresh` disables the buttons while it is set.
		/// </summary>
		private bool _pending;
		private bool _open = true;

		/// <summary>
		/// Raised right after `Dismiss` when a close request is accepted or the meter completes.
		/// Calling `Dismiss` directly does not raise it.
		/// </summary>
		public event Action? Finished;

		private static float WinW => 518f;
		private static float WinH => 470f;

		/// <summary>
		/// Fields are set in the initializer before `AddChild`, so `_panel` and `_submit` are
		/// already in place when `_Ready` reads them.
		/// </summary>
		public static ContentFeedMeterPanel Open(Node parent, ContentPanelShowDto panel, Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto>> submit)
		{
			var inst = new ContentFeedMeterPanel
			{
				Name = "ContentFeedMeterPanel",
				_panel = panel,
				_submit = submit,
			};
			parent.AddChild(inst);
			return inst;
		}

		public override void _Ready()
		{
			base._Ready();
			float w = WinW;
			float h = WinH;
			string title = string.IsNullOrWhiteSpace(_panel.Title) ? "投喂亲密礼" : _panel.Title;
			// The chrome gets `CloseByCancel` as its close callback. Input on both the overlay and
			// the scrim goes to `OnOverlayInput` for right-click/ESC handling.
			_chrome = ContentNarrativeModalChrome.Build(this, "FeedMeter", w, h, title, CloseByCancel);
			_chrome.Overlay.GuiInput += OnOverlayInput;
			_chrome.Scrim.GuiInput += OnOverlayInput;

			var win = _chrome.Window;
			const float outerPad = 24f;
			float innerW = w - outerPad * 2f;
			float yCursor = 39f;

			// ── 窗体适配区（扁平深色底，进度条与数值） ─────────────────────────
			const float insetH = 70f;
			var meterInset = OfficialModalHelper.CreateDarkInset(win, "FeedMeterInset", outerPad, yCursor, innerW, insetH);

			_targetLabel = OfficialModalHelper.CreateRichLabel(meterInset, "TargetLabel", 10f, 4f, innerW - 20f, 24f,
				string.Empty, 16, 0, true, 0xFFD966, edgeLen: 1);
			_targetLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

			// 进度条：上方横条，左 10、上 30、宽 innerW-140、高 26
			float barW = innerW - 20f - 120f;
			_meterBar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(
				meterInset,
				"FeedMeterProgress",
				"res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
			_meterBar.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/25954e4c804f89cefc00d05aae90fc1309c13a78711ee873fb786096c20c1e5a.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000086:1288");
			_meterBar.BgStretchFlag = 3;
			_meterBar.FillFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/54792bcfbb91e59bc252acc9a71421ecb9e9c443d67e7f70eb24177500db904e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000014D:3788");
			_meterBar.FillStretchFlag = 3;
			OfficialSkinPresets.ApplyBox(_meterBar, 10f, 30f, barW, 26f);
			_meterBar.RefreshVisual();

			_meterValueLabel = OfficialModalHelper.CreateRichLabel(meterInset, "MeterValueLabel", 10f + barW + 6f, 28f, 114f, 24f,
				string.Empty, 14, 2, true, 0xF5EED8, edgeLen: 1);
			_meterValueLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
			yCursor += insetH + 6f;

			// ── 可投喂物清单（一行一个，右侧按钮） ─────────────────────────────
			const float footerBlockH = 82f;
			// `yCursor` is 39+70+6=115 here, so `scrollH` is 470-115-82-6=267. The reaction label
			// then sits at y 388 and the footer button at 470-46=424.
			float scrollH = h - yCursor - footerBlockH - 6f;
			var (itemsScroll, _) = OfficialModalHelper.CreateScrollListWithBar(
				win, "FeedItems", outerPad, yCursor, innerW, scrollH,
				rowH: 32f,
				barW: 14f);
			_itemsScroll = itemsScroll;

			// ── 响应文案 ─────────────────────────────────────────────────────────
			float reactionY = yCursor + scrollH + 6f;
			_reactionLabel = OfficialModalHelper.CreateRichLabel(win, "FeedReactionLabel", outerPad, reactionY, innerW, 24f,
				string.Empty, 14, 0, true, 0xFFD966, edgeLen: 1);
			_reactionLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

			// ── 页脚按钮 ──────────────────────────────────────────────────────────
			const float btnW = 120f;
			// Centres the footer button: round((518-120)/2)=199.
			float bx = Mathf.Round((w - btnW) * 0.5f);
			float by = h - 18f - 28f;
			_closeBtn = OfficialModalHelper.CreatePresetButton(win, "FeedCloseBtn", "暂 先 退 出", bx, by, btnW, 28f, CloseByCancel);
			// Starts disabled. The `Refresh` call below immediately sets the real state from
			// `ClosePolicy` and `_pending`.
			_closeBtn.SetDisabledState(true);

			Refresh();
		}

		public void Dismiss()
		{
			// Makes repeated calls harmless, including the call from `SendSubmitAsync` after
			// completion.
			if (!_open)
				return;
			_open = false;
			// The chrome layer is freed separately from this node. The validity check skips it if
			// it is already gone.
			if (_chrome?.Layer is not null && GodotObject.IsInstanceValid(_chrome.Layer))
				_chrome.Layer.QueueFree();
			_chrome = null;
			QueueFree();
		}

		private void Refresh()
		{
			// Does nothing before `_Ready` has built the chrome or after `Dismiss`.
			if (_chrome is null || !_open)
				return;

			ContentFeedMeterDataDto meter = _panel.FeedMeter ?? new ContentFeedMeterDataDto();
			// Target is at least 1, so the division never hits zero. Example: TargetPoints 0 and
			// CurrentPoints 5 give target 1, current 1 and ratio 1.0. Example: 150 points against
			// 100 shows "100 / 100".
			int target = Math.Max(1, meter.TargetPoints);
			int current = Math.Clamp(meter.CurrentPoints, 0, target);
			float ratio = (float)current / target;

			string displayTarget = string.IsNullOrWhiteSpace(meter.TargetName) ? _panel.Title : meter.TargetName!;
			_targetLabel?.SetContent(OfficialSkinPresets.WrapColor(
				0xFFD966, displayTarget, "#D")
				+ (string.IsNullOrWhiteSpace(_panel.Text) ? string.Empty : " · " + _panel.Text));

			if (_meterBar is not null)
			{
				_meterBar.SetRatio(ratio);
				_meterBar.RefreshVisual();
			}
			_meterValueLabel?.SetContent($"{current} / {target}");

			// A "reject" close policy or a pending submit disables both the footer button and the
			// title-bar button found by the name `WindowCloseBtn`.
			bool closeEnabled = _panel.ClosePolicy != "reject" && !_pending;
			if (_closeBtn is not null)
				_closeBtn.SetDisabledState(!closeEnabled);
			var titleClose = _chrome.Window.GetNodeOrNull<OfficialButton>("WindowCloseBtn");
			if (titleClose is not null)
				titleClose.SetDisabledState(!closeEnabled);

			// Until a submit stores `_reactionText`, a default instruction line is shown instead.
			_reactionLabel?.SetContent(string.IsNullOrWhiteSpace(_reactionText)
				? OfficialSkinPresets.WrapColor(0xF5EED8,
					"选择随身携带的可投喂物，点右侧按钮投喂 1 份。", "#D")
				: _reactionText);

			RebuildAcceptedRows(meter);
		}

		private void RebuildAcceptedRows(ContentFeedMeterDataDto meter)
		{
			if (_itemsScroll?.ContentRoot is null)
				return;
			var root = _itemsScroll.ContentRoot;
			// Each child is detached immediately rather than left until `QueueFree` runs at frame
			// end. Otherwise old rows would stay in the tree beside the rebuilt `FeedRow{i}`
			// nodes.
			foreach (Node child in root.GetChildren())
			{
				root.RemoveChild(child);
				child.QueueFree();
			}

			// Rows are the list width minus 12, but never narrower than 280.
			float rowW = MathF.Max(280f, _itemsScroll.Size.X - 12f);
			const float rowH = 38f;
			const float gap = 6f;
			float y = gap;

			// Groups the carried slots by `ItemId`, skipping empty slots, so each accepted item
			// can total its count across slots.
			var ownedByItem = new Dictionary<int, List<InventorySlotDto>>();
			foreach (var slot in _panel.Items)
			{
				if (slot.ItemCount <= 0)
					continue;
				if (!ownedByItem.TryGetValue(slot.ItemId, out var bucket))
				{
					bucket = new List<InventorySlotDto>();
					ownedByItem[slot.ItemId] = bucket;
				}
				bucket.Add(slot);
			}

			// When there is no accepted-item list, a single label is shown with content height
			// 28+6*2=40.
			if (meter.AcceptedItems is null || meter.AcceptedItems.Count == 0)
			{
				var empty = OfficialModalHelper.CreateRichLabel(root, "FeedEmpty", gap, gap, rowW, 28f,
					"暂无可投喂清单。", 14, 1, true, 0xF5EED8,
					edgeLen: 1);
				empty.MouseFilter = Control.MouseFilterEnum.Ignore;
				_itemsScroll.PrecomputedContentHeight = 28f + gap * 2f;
				_itemsScroll.SyncStaticChildrenVisibility();
				_itemsScroll.RefreshScrollMetrics();
				return;
			}

			for (int i = 0; i < meter.AcceptedItems.Count; i++)
			{
				var accepted = meter.AcceptedItems[i];
				// `owned` sums every non-empty slot of that item, and feeding uses the first
				// slot's `Uid`. Example: slots of 3 and 2 give `owned` 5. When the item is not
				// carried, `bucket` is null, so `owned` and `uid` are both 0.
				int owned = ownedByItem.TryGetValue(accepted.ItemId, out var bucket) ? bucket.Sum(s => s.ItemCount) : 0;
				long uid = bucket is { Count: > 0 } ? bucket[0].Uid : 0L;

				var row = OfficialModalHelper.CreateLightSlotBar(root, $"FeedRow{i}", gap, y, rowW, rowH);
				const float feedBtnW = 108f;
				float infoW = rowW - feedBtnW - 30f;
				var info = OfficialModalHelper.CreateRichLabel(row, "Info", 10f, 4f, infoW, rowH - 8f,
					$"{accepted.Name}（+{accepted.PointsPerUnit} 好感 · 背包持有 {owned}）", 14,
					0, true, 0x121423, edgeLen: 0);
				info.MouseFilter = Control.MouseFilterEnum.Ignore;

				// Copies into locals so each row's button lambda keeps its own uid and item id.
				long capturedUid = uid;
				int capturedItemId = accepted.ItemId;
				var feedBtn = OfficialModalHelper.CreatePresetButton(row, "FeedBtn", owned > 0 ? "投喂 1 份" : "行囊未备", rowW - feedBtnW - 6f, (rowH - 28f) * 0.5f, feedBtnW, 28f, () => FeedOne(capturedUid, capturedItemId), owned > 0);
				// The button is disabled while a submit is pending, when nothing is owned, or when
				// there is no positive uid.
				feedBtn.SetDisabledState(_pending || owned <= 0 || capturedUid <= 0);

				// Each row advances 44. Three rows end at y=6+132=138, which becomes the scroll
				// content height.
				y += rowH + gap;
			}

			_itemsScroll.PrecomputedContentHeight = y;
			_itemsScroll.SyncStaticChildrenVisibility();
			_itemsScroll.RefreshScrollMetrics();
		}

		private void FeedOne(long uid, int itemId)
		{
			// The same guards as the button state, repeated in case a click arrives after the
			// state has changed.
			if (_pending || !_open || uid <= 0)
				return;
			// A feed request: no close, one selection of count 1 from the chosen slot.
			var req = new ContentPanelSubmitDto
			{
				RunId = _panel.RunId,
				BusinessSessionRef = _panel.BusinessSessionRef,
				Close = false,
				Selections = new List<ContentItemSelectionDto>
				{
					new ContentItemSelectionDto { Uid = uid, Count = 1 }
				}
			};
			// The task is not awaited. `SendSubmitAsync` handles its own result and resets
			// `_pending`.
			_ = SendSubmitAsync(req, itemId);
		}

		private void CloseByCancel()
		{
			// The same gate used for the close buttons and right-click/ESC. A "reject" policy
			// blocks closing entirely.
			if (_pending || !_open || _panel.ClosePolicy == "reject")
				return;
			var req = new ContentPanelSubmitDto
			{
				RunId = _panel.RunId,
				BusinessSessionRef = _panel.BusinessSessionRef,
				Close = true
			};
			// Item id 0 means no local inventory decrement is attempted.
			_ = SendSubmitAsync(req, 0);
		}

		private async Task SendSubmitAsync(ContentPanelSubmitDto req, int consumedItemId)
		{
			// Set and redrawn before the await, so every button is disabled during the round trip.
			_pending = true;
			Refresh();
			try
			{
				var resp = await _submit(req);
				// The node may have been freed or dismissed while awaiting. In that case nothing
				// is touched.
				if (!GodotObject.IsInstanceValid(this) || !_open)
					return;
				// With no reply, only an error line is stored. The `finally` block redraws it and
				// re-enables the buttons.
				if (resp is null)
				{
					_reactionText = OfficialSkinPresets.WrapColor(0xFF4D4D, "未收到服务端回包，请稍后重试。", "#D");
					return;
				}

				// Close replies either dismiss and raise `Finished`, or keep the panel open and
				// show the server error or a fallback message.
				if (req.Close)
				{
					if (resp.Ok)
					{
						Dismiss();
						Finished?.Invoke();
					}
					else
					{
						_reactionText = OfficialSkinPresets.WrapColor(
							0xFF4D4D,
							resp.Error ?? "当前不可关闭投喂窗。",
							"#D");
					}
					return;
				}

				// A returned inventory replaces the items outright. Otherwise, on success, one
				// unit is taken from the first slot of the fed item that still has a count.
				if (resp.Inventory?.Slots != null)
				{
					_panel.Items = resp.Inventory.Slots;
				}
				else if (consumedItemId > 0 && resp.Ok)
				{
					var slot = _panel.Items.FirstOrDefault(s => s.ItemId == consumedItemId && s.ItemCount > 0);
					if (slot != null)
						slot.ItemCount = Math.Max(0, slot.ItemCount - 1);
				}

				// A replacement panel arrives after the item patch above, so its own `Items` take
				// effect. A returned `FeedMeter` is then set onto whichever panel is current.
				if (resp.Panel != null)
					_panel = resp.Panel;
				if (resp.FeedMeter != null)
					_panel.FeedMeter = resp.FeedMeter;

				// Message precedence: `ReactionText`, then `RebuttalText`, then `Error`, then
				// empty.
				string msg = string.IsNullOrWhiteSpace(resp.ReactionText)
					? resp.RebuttalText ?? resp.Error ?? string.Empty
					: resp.ReactionText;

				// Completion comes from the meter flag. Without a meter, it comes from an Ok reply
				// whose `Status` is "submitted", compared case-insensitively.
				bool completed = resp.FeedMeter?.Completed == true || (resp.Ok && resp.FeedMeter == null && string.Equals(resp.Status, "submitted", StringComparison.OrdinalIgnoreCase));

				if (resp.Ok)
					TriggerWorldFeedReaction(msg, completed);
				else
					SfxManager.Instance?.PlayOfficialEvent("ui/ui/error_numbers");

				// On completion, the message is toasted if present, then the panel is dismissed
				// and `Finished` raised. The `finally` block skips `Refresh` because `_open` is
				// now false.
				if (completed)
				{
					if (!string.IsNullOrWhiteSpace(msg))
						ToastManager.Instance?.ShowToast(_panel.Title, msg, 3.6f, 0.4f);
					Dismiss();
					Finished?.Invoke();
					return;
				}

				// When not complete, the message is stored in gold on success or red on failure.
				// `finally` then redraws and rebuilds the rows.
				_reactionText = resp.Ok
					? OfficialSkinPresets.WrapColor(0xFFD966, string.IsNullOrWhiteSpace(msg) ? "对方欢喜收下了投喂，好感上升！" : msg, "#D")
					: OfficialSkinPresets.WrapColor(0xFF4D4D, string.IsNullOrWhiteSpace(msg) ? "投喂未能生效。" : msg, "#D");
			}
			finally
			{
				// Runs even if `_submit` throws, so the panel never stays locked. The exception
				// itself ends up in the discarded task.
				_pending = false;
				if (GodotObject.IsInstanceValid(this) && _open)
					Refresh();
			}
		}

		/// <summary>投喂延伸世界演出（复用送礼气泡与跳跃反馈）。</summary>
		private void TriggerWorldFeedReaction(string? serverMsg, bool completed)
		{
			// Plays one sound for completion and another for an ordinary successful feed.
			SfxManager.Instance?.PlayOfficialEvent(completed ? "ui_new/ui_new/ui_hud_achievement" : "ui/addon/add_hp");

			// Uses the target name from the meter as it stands after the response was merged.
			string targetHint = _panel.FeedMeter?.TargetName ?? string.Empty;
			var entity = FindNearbyTargetNpcEntity(targetHint);
			if (entity is null || !GodotObject.IsInstanceValid(entity.Node))
				return;

			// Completion uses a fixed line. Otherwise the server message is used only if it is 22
			// characters or fewer, else a default line.
			string reaction = completed
				? "心意相通！最喜欢这个啦！"
				: (!string.IsNullOrWhiteSpace(serverMsg) && serverMsg.Length <= 22)
					? serverMsg
					: "呜~ 真香甜！";

			BubbleManager.Instance?.Show(entity.Node, reaction, -96f);
			// Resets the hop height before the tween starts.
			entity.ApplyContentJumpHeight(0f);

			var target = entity.Node;
			var tween = target.CreateTween();
			tween.TweenMethod(Callable.From<float>(t =>
			{
				if (!GodotObject.IsInstanceValid(target))
					return;
				// 4t(1-t) is 0 at t=0 and t=1 and peaks at 1 when t=0.5. So the hop reaches 22 at
				// 0.21s of the 0.42s tween.
				float arc = 4f * t * (1f - t);
				entity.ApplyContentJumpHeight(22f * arc);
			}), 0f, 1f, 0.42);
			// Forces the height back to 0 at the end, in case the last step left it above zero.
			tween.TweenCallback(Callable.From(() =>
			{
				if (GodotObject.IsInstanceValid(target))
					entity.ApplyContentJumpHeight(0f);
			}));
		}

		/// <summary>
		/// Picks the visible NPC with the highest name score, breaking ties by the smaller squared
		/// distance to the party leader.
		/// </summary>
		private static NpcManager.NpcEntity? FindNearbyTargetNpcEntity(string targetHint)
		{
			int sceneId = SceneManager.Instance?.CurrentSceneId ?? 0;
			Vector2 leaderPos = PartyLeader.Instance != null && GodotObject.IsInstanceValid(PartyLeader.Instance)
				? PartyLeader.Instance.GlobalPosition
				: Vector2.Zero;
			// A leader standing exactly at the origin is treated the same as having no leader.
			bool hasLeader = leaderPos != Vector2.Zero;

			NpcManager.NpcEntity? best = null;
			int bestScore = int.MinValue;
			float bestDistSq = float.MaxValue;

			void Consider(string candidateName, NpcManager.NpcEntity entity)
			{
				if (!GodotObject.IsInstanceValid(entity.Node) || !entity.Node.Visible)
					return;
				float distSq = hasLeader ? entity.Node.GlobalPosition.DistanceSquaredTo(leaderPos) : 0f;
				// With a leader, candidates farther than 620 units are skipped. Without one, every
				// distance is 0, so ties keep the first candidate seen.
				if (hasLeader && distSq > 620f * 620f)
					return;

				// A name match in either direction with the hint adds 100. Names containing any of
				// the listed characters add 40. Example: a candidate matching the hint and
				// containing one of those characters scores 140.
				int score = 0;
				if (!string.IsNullOrWhiteSpace(targetHint))
				{
					if (candidateName.Contains(targetHint, StringComparison.OrdinalIgnoreCase)
						|| targetHint.Contains(candidateName, StringComparison.OrdinalIgnoreCase))
						score += 100;
				}
				if (candidateName.Contains("狐") || candidateName.Contains("灵") || candidateName.Contains("兽") || candidateName.Contains("猫") || candidateName.Contains("犬"))
					score += 40;
				// The strict comparisons keep the earlier candidate on a full tie.
				if (score > bestScore || (score == bestScore && distSq < bestDistSq))
				{
					bestScore = score;
					bestDistSq = distSq;
					best = entity;
				}
			}

			// Spawned scene entities are considered first, only when a positive scene id exists.
			// `NpcManager` entities come after them.
			if (ContentSpawnManager.Instance != null && sceneId > 0)
			{
				foreach (var marker in ContentSpawnManager.Instance.GetVisibleSceneEntities(sceneId))
					Consider(marker.Name, marker.Entity);
			}

			if (NpcManager.Instance != null)
			{
				foreach (var entity in NpcManager.Instance.Entities)
					Consider(entity.CurrentDisplayName, entity);
			}

			return best;
		}

		private void OnOverlayInput(InputEvent ev)
		{
			// Ignores input once the panel is closed or before the chrome exists.
			if (_chrome == null || !_open)
				return;
			ContentNarrativeModalChrome.HandleRightClickOrEsc(
				ev,
				_chrome.Overlay,
				_panel.ClosePolicy != "reject" && !_pending,
				CloseByCancel);
		}
	}
}
