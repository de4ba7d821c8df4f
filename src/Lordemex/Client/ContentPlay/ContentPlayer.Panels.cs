/*
 * Shows server-described content panels (a native storage window, a pet selection modal, a
 * two-book ledger choice, a timing QTE overlay, a bubble-popping mini game and a 16-slot reward
 * wheel) and sends the player's answer back through SubmitPanel. Every handler captures the
 * panel's BusinessSessionRef and compares it with _panelSession after each await, so a reply that
 * arrives after another panel took over is dropped. DismissPanel is the shared teardown: it clears
 * the session fields and frees whatever panel nodes or modals are open. The mini games go through
 * a three-attempt submit loop that ends in a retry-or-close prompt. The last members handle the
 * scene-ready handshake for NPC views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Threading;
using System.IO.Compression;
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Content;
using DORSAREN.Frontend.RevealSequence;
using DORSAREN.wdfp.Game.QTE;
using DORSAREN.UI;

namespace Lordemex.Client.ContentPlay;


public partial class ContentPlayer : Node {
	/// <summary>
	/// Opens or focuses the storage window, waits until it is ready and then hidden again, and only
	/// then sends a close receipt, so the method stays pending for as long as the player keeps the
	/// window open.
	/// </summary>
	private async Task OpenNativeStorage(ContentPanelShowDto description) {
		var windows = WindowManager.Instance;
		_nativePanel = windows.GetOrCreatePanel<StoragePanel>(StoragePanel.OFFICIAL_WINDOW_ID);
		_bar?.HideBar();
		// A visible window is only focused; a hidden one is toggled open.
		if (windows.IsWindowVisible(_nativePanel.WindowId))
			windows.FocusWindow(_nativePanel.WindowId);
		else
			windows.ToggleWindow(_nativePanel.WindowId);
		// The local copy lets the wait continue on the same panel even if DismissPanel nulls
		// _nativePanel meanwhile.
		var panel = _nativePanel;
		await panel.ContentReady;
		// Visibility is rechecked after each signal, so the loop exits only once the panel is
		// actually hidden.
		while (panel.Visible)
			await ToSignal(panel, CanvasItem.SignalName.VisibilityChanged);
		// If another session started or this one was dismissed while the window was open, no close
		// receipt is sent.
		if (_panelSession != description.BusinessSessionRef)
			return;
		var close = new ContentPanelSubmitDto {
			RunId = description.RunId,
			BusinessSessionRef = description.BusinessSessionRef,
			Close = true
		};
		var receipt = await SubmitPanel(close);
		// The session is checked again because SubmitPanel may finish after a newer panel has
		// replaced this one.
		if (receipt?.Ok == true && _panelSession == description.BusinessSessionRef)
			DismissPanel();
	}


	/// <summary>
	/// Picking entry i submits panel.Pets[i].PetId; the cancel callback submits pet id 0 with Close
	/// set.
	/// </summary>
	private void OpenPetSelection(ContentPanelShowDto panel) {
		_bar?.HideBar();
		var selection = OfficialModalHelper.ShowSelect(panel.Title, panel.Pets.Select(pet => pet.Text),
			index => ChoosePet(panel, panel.Pets[index].PetId, false),
			() => ChoosePet(panel, 0L, true));
		// Item2 of the returned pair is kept as the closer that DismissPanel invokes to take the
		// modal down.
		_petSelectionClose = selection.Item2;
	}


	private void ChoosePet(ContentPanelShowDto panel, long petId, bool close) {
		// Cleared before submitting because the modal has already answered, so DismissPanel does
		// not invoke a stale closer.
		_petSelectionClose = null;
		UiAsync.Guard(null, async () => {
			ContentPanelSubmitRespDto receipt = null;
			try {
				receipt = await SubmitPanel(new ContentPanelSubmitDto {
					RunId = panel.RunId,
					BusinessSessionRef = panel.BusinessSessionRef,
					PetId = petId,
					Close = close
				});
				// Returning here still runs the finally block, whose own session check then skips
				// reopening the modal.
				if (_panelSession != panel.BusinessSessionRef)
					return;
				if (receipt == null)
					throw new InvalidOperationException("选宠未收到服务端回包");
				if (receipt.Ok) {
					DismissPanel();
					return;
				}
				// On a rejection the error is shown; the finally block then reopens the selection.
				Feedback.Emit(FeedbackEvent.Fail, panel.Title, receipt.Error);
			} finally {
				// Any outcome that is not Ok, including an exception from SubmitPanel, gives the
				// player the selection back while the session is current. A fresh panel carried in
				// the reply is preferred; for example, Ok=false with Panel=null reopens the
				// original description.
				if (_panelSession == panel.BusinessSessionRef && receipt?.Ok != true)
					OpenPetSelection(receipt?.Panel ?? panel);
			}
		}, Tr("宠物提交"));
	}


	private void OpenYinYangLedger(ContentPanelShowDto panel) {
		// A missing LedgerData becomes an empty DTO, so the texts below fall back to their
		// built-in defaults.
		var profile = panel.LedgerData ?? new ContentYinYangLedgerDataDto();
		// ClosePolicy "reject" turns off closing and picks the footer that requires a choice; any
		// other policy allows closing with the corner button or Esc.
		var modal = new YinYangLedgerModalData
		{
			EntryId = panel.BusinessSessionRef,
			WindowTitleZh = string.IsNullOrWhiteSpace(panel.Title) ? profile.TitleZh : panel.Title,
			HeadlineZh = string.IsNullOrWhiteSpace(profile.TitleZh) ? "阴 阳 双 册 · 择 一 结 案" : profile.TitleZh,
			SubtitleZh = string.IsNullOrWhiteSpace(profile.SubtitleZh) ? panel.Text ?? string.Empty : profile.SubtitleZh,
			StatusHeaderZh = $"当前阴阳账册累计：阳册 {profile.YangCount}  ·  阴册 {profile.YinCount}",
			StatusHighlightGold = true,
			FooterHintZh = panel.ClosePolicy == "reject" ? "请于阳册与阴册之间择一落印。" : "择一呈递落印；若需暂离，可点右上角关闭或按 Esc。",
			AllowHideTemp = false,
			AllowClose = panel.ClosePolicy != "reject",
			YangOption = new YinYangLedgerModalOptionData
			{
				ChoiceKey = string.IsNullOrWhiteSpace(profile.YangOption.ChoiceKey) ? "yang" : profile.YangOption.ChoiceKey,
				TitleZh = string.IsNullOrWhiteSpace(profile.YangOption.TitleZh) ? "阳册 · 官文实录" : profile.YangOption.TitleZh,
				BadgeZh = string.IsNullOrWhiteSpace(profile.YangOption.BadgeZh) ? "正统" : profile.YangOption.BadgeZh,
				DescriptionZh = profile.YangOption.DescriptionZh ?? string.Empty,
				RewardPreviewLines = profile.YangOption.RewardPreviewLines ?? System.Array.Empty<string>()
			},
			YinOption = new YinYangLedgerModalOptionData
			{
				ChoiceKey = string.IsNullOrWhiteSpace(profile.YinOption.ChoiceKey) ? "yin" : profile.YinOption.ChoiceKey,
				TitleZh = string.IsNullOrWhiteSpace(profile.YinOption.TitleZh) ? "阴册 · 兰台朱批" : profile.YinOption.TitleZh,
				BadgeZh = string.IsNullOrWhiteSpace(profile.YinOption.BadgeZh) ? "隐秘" : profile.YinOption.BadgeZh,
				DescriptionZh = profile.YinOption.DescriptionZh ?? string.Empty,
				RewardPreviewLines = profile.YinOption.RewardPreviewLines ?? System.Array.Empty<string>()
			}
		};
		// The modal is reused across openings, and its constructor callback does nothing.
		// DismissPanel disposes it and nulls the field, so the next ledger panel builds a new one.
		_ledgerModal ??= new YinYangLedgerChoiceModal(this, (_, __) => { });
		// The first callback handles a choice. The last one handles closing and sends a Close
		// receipt.
		_ledgerModal.Open(modal, (_, choiceKey) => {
			UiAsync.Guard(null, async () => {
				var resp = await SubmitPanel(new ContentPanelSubmitDto
				{
					RunId = panel.RunId,
					BusinessSessionRef = panel.BusinessSessionRef,
					Close = false,
					LedgerChoice = choiceKey
				});
				// A stale session leaves the modal untouched, because DismissPanel has already
				// handled the current one.
				if (_panelSession != panel.BusinessSessionRef)
					return;
				if (resp != null && resp.Ok)
				{
					// Without a server toast, the local message names the yin book when the key
					// equals "yin" in any letter case, and the yang book for any other key.
					var toast = !string.IsNullOrWhiteSpace(resp.SummaryToastZh)
						? resp.SummaryToastZh
						: $"已录{(string.Equals(choiceKey, "yin", StringComparison.OrdinalIgnoreCase) ? "【阴册】" : "【阳册】")}结案。";
					// The modal gets the server's recorded choice when one is given, and this
					// happens before DismissPanel disposes the modal.
					_ledgerModal?.HandleChooseResult(true, toast, resp.LedgerChoice ?? choiceKey);
					DismissPanel();
				}
				else
				{
					// The failure text prefers RebuttalText, then Error, then a fixed message, and
					// the modal stays open so the player can choose again.
					var fail = resp?.RebuttalText ?? resp?.Error ?? "阴阳双册呈递失败，请稍后重试。";
					_ledgerModal?.HandleChooseResult(false, fail, choiceKey);
				}
			}, Tr("阴阳双册抉择"));
		}, null, () =>
		{
			if (_panelSession != panel.BusinessSessionRef)
				return;
			// The close receipt is not awaited; the panel is dismissed locally right away.
			_ = SubmitPanel(new ContentPanelSubmitDto
			{
				RunId = panel.RunId,
				BusinessSessionRef = panel.BusinessSessionRef,
				Close = true
			});
			DismissPanel();
		});
	}

	/// <summary>
	/// Tears down every panel kind this class shows and resets the session, run and epoch fields.
	/// It is reached from success, close and error paths, so each step tolerates a null, freed or
	/// already-queued node and the method can run when nothing is open.
	/// </summary>
	private void DismissPanel() {
		// The session checks elsewhere compare against this field, so callbacks still holding the
		// old session reference stop matching.
		_panelSession = "";
		_panelRun = "";
		_panelRunEpoch = "";
		_itemPanel?.Dismiss();
		_itemPanel = null;
		_drawPanel?.Dismiss();
		_drawPanel = null;
		_wheel16PendingStart = false;
		_wheel16Completing = false;
		_wheel16Presenter = null;
		// A node is freed only when it is still valid and not already queued, so a second
		// DismissPanel call skips it.
		if (_wheel16Layer != null && GodotObject.IsInstanceValid(_wheel16Layer) && !_wheel16Layer.IsQueuedForDeletion())
			_wheel16Layer.QueueFree();
		_wheel16Layer = null;
		_ledgerModal?.Dispose();
		_ledgerModal = null;
		if (_warQteOverlay != null && GodotObject.IsInstanceValid(_warQteOverlay))
		{
			// The overlay and the bubble panel get Dismiss(false) before they are queued for
			// deletion.
			_warQteOverlay.Dismiss(false);
			if (!_warQteOverlay.IsQueuedForDeletion())
				_warQteOverlay.QueueFree();
		}
		_warQteOverlay = null;
		if (_bubbleGamePanel != null && GodotObject.IsInstanceValid(_bubbleGamePanel))
		{
			_bubbleGamePanel.Dismiss(false);
			if (!_bubbleGamePanel.IsQueuedForDeletion())
				_bubbleGamePanel.QueueFree();
		}
		_bubbleGamePanel = null;
		// The stored pet-modal closer runs once. ChoosePet clears it first, so a modal that has
		// already answered is not closed again.
		_petSelectionClose?.Invoke();
		_petSelectionClose = null;
		if (_nativePanel != null)
		{
			WindowManager.Instance?.CloseWindow(_nativePanel.WindowId);
			_nativePanel = null;
		}
		DismissExtendedNarrativePanels();
	}

	/// <summary>
	/// A session is live only while this node is valid and not aborting, its reference equals
	/// _panelSession, and its run instance is neither aborted nor superseded. Run checks apply only
	/// when a run id is given; with a blank epoch, the bare run id appearing in the aborted set
	/// also counts as aborted.
	/// </summary>
	private bool IsPanelSessionValid(string sessionRef, string runId, string runEpoch)
	{
		if (!GodotObject.IsInstanceValid(this) || _aborting) return false;
		if (!string.Equals(_panelSession, sessionRef, StringComparison.Ordinal)) return false;
		if (!string.IsNullOrWhiteSpace(runId))
		{
			var instanceKey = RunInstanceKey(runId, runEpoch);
			if (_abortedRunIds.Contains(instanceKey)) return false;
			if (string.IsNullOrWhiteSpace(runEpoch) && _abortedRunIds.Contains(runId)) return false;
			if (IsRunEpochSuperseded(runId, runEpoch)) return false;
		}
		return true;
	}


	/// <summary>
	/// Session, run and epoch are captured now, so the completion later is checked against the
	/// panel that started the QTE and not against whatever panel is current.
	/// </summary>
	private void OpenOfficialWarQte(ContentPanelShowDto panel) {
		var schema = panel.OrganData?.Schema;
		var capturedSession = panel.BusinessSessionRef;
		var capturedRunId = panel.RunId;
		var capturedEpoch = _panelRunEpoch;
		var options = new OfficialWarQteOptions()
		{
			NeedTimes = ReadSchemaInt(schema, "need_times", 15),
			LeftTimes = ReadSchemaInt(schema, "left_times", ReadSchemaInt(schema, "need_times", 15)),
			TotalFrames = ReadSchemaInt(schema, "total_frames", 36),
			ClickStartFrame = ReadSchemaInt(schema, "click_start_frame", 13),
			ClickEndFrame = ReadSchemaInt(schema, "click_end_frame", 27),
			PerfectStartFrame = ReadSchemaInt(schema, "perfect_start_frame", 24),
			PerfectEndFrame = ReadSchemaInt(schema, "perfect_end_frame", 27),
			WindowToleranceFrames = ReadSchemaInt(schema, "window_tolerance_frames", 2),
			CanSkip = panel.ClosePolicy != "reject" && ReadSchemaBool(schema, "can_skip", true),
			Title = string.IsNullOrWhiteSpace(panel.Title) ? panel.OrganData?.Title ?? "战斗卸势 · QTE" : panel.Title,
			Hint = string.IsNullOrWhiteSpace(panel.OrganData?.Hint) ? panel.Text ?? "游标滑入卸势窗时按 Space 或点击【卸势】化解敌招！" : panel.OrganData.Hint,
			ShieldWdfKey = ReadSchemaString(schema, "shield_wdf_key") ?? panel.OrganData?.WdfKey ?? "wdf/补充资源/电影动画/addon/dun.tcp"
		};
		var overlay = new OfficialWarQteOverlay { Name = "ContentOfficialWarQteOverlay" };
		AddChild(overlay);
		// The overlay is stored so that DismissPanel can dismiss and free it.
		_warQteOverlay = overlay;
		var inFlight = false;
		overlay.StartSession(options, (result) => HandleWarQteCompleted(
			result,
			capturedSession,
			capturedRunId,
			capturedEpoch));
	}

	/// <summary>卸势 QTE 终局：命中/失手/超时/放弃都发一次关闭回执；提交失败时可原样重交。</summary>
	private void HandleWarQteCompleted(OfficialWarQteResult result, string capturedSession, string capturedRunId, string capturedEpoch)
	{
		// A null result or a stale session sends nothing.
		if (result == null || !IsPanelSessionValid(capturedSession, capturedRunId, capturedEpoch)) return;
		// ClickCount is the number of presses made, clamped at zero. For example, NeedTimes 15
		// with LeftTimesAfter 4 gives 11. Survived holds only for Perfect or Good judgments.
		var submitDto = new ContentPanelSubmitDto
		{
			RunId = capturedRunId,
			BusinessSessionRef = capturedSession,
			Close = true,
			Action = result.Action,
			ClickCount = Math.Max(0, result.NeedTimes - result.LeftTimesAfter),
			Survived = result.Judgment is WarQteJudgment.Perfect or WarQteJudgment.Good
		};
		// The retry callback calls this method again with the same result, which rebuilds an
		// identical receipt once the player confirms the retry.
		_ = SubmitMiniGameWithRetryAsync(submitDto, capturedSession, capturedRunId, capturedEpoch, "战斗卸势 · QTE",
			() => HandleWarQteCompleted(result, capturedSession, capturedRunId, capturedEpoch));
	}

	private void OpenOfficialBubbleGame(ContentPanelShowDto panel) {
		var schema = panel.OrganData?.Schema;
		var capturedSession = panel.BusinessSessionRef;
		var capturedRunId = panel.RunId;
		var capturedEpoch = _panelRunEpoch;
		var options = new OfficialBubbleGameOptions()
		{
			TargetClicks = ReadSchemaInt(schema, "target_clicks", 10),
			TotalFrames = ReadSchemaInt(schema, "total_frames", 150),
			CanSkip = panel.ClosePolicy != "reject" && ReadSchemaBool(schema, "can_skip", true),
			Title = string.IsNullOrWhiteSpace(panel.Title) ? panel.OrganData?.Title ?? "戳泡泡小游戏" : panel.Title,
			Hint = string.IsNullOrWhiteSpace(panel.OrganData?.Hint) ? panel.Text ?? "在 5 秒（150 帧）内连续戳破 10 次泡泡即可通关！" : panel.OrganData.Hint,
			BallWdfKey = ReadSchemaString(schema, "ball_wdf_key") ?? panel.OrganData?.WdfKey ?? "wdf/补充资源/电影UI/wzife/minigame/ball/00010.tcp"
		};
		var panelNode = new OfficialBubbleGamePanel { Name = "ContentOfficialMiniBallPanel" };
		AddChild(panelNode);
		_bubbleGamePanel = panelNode;
		// The flag is shared by both callbacks. While a submission is pending, the skip path does
		// nothing, and the retry callbacks reset the flag.
		var inFlight = false;
		panelNode.StartSession(options, (bgResult) =>
		{
			// Unlike the skip path, the completion path does not check inFlight before submitting.
			if (!IsPanelSessionValid(capturedSession, capturedRunId, capturedEpoch)) return;
			inFlight = true;
			var submitDto = new ContentPanelSubmitDto
			{
				RunId = capturedRunId,
				BusinessSessionRef = capturedSession,
				Close = true,
				ClickCount = bgResult?.ClickCount ?? 0,
				Survived = bgResult?.Survived ?? false
			};
			// A retry starts a fresh bubble game for the same panel instead of resending the
			// recorded result.
			_ = SubmitMiniGameWithRetryAsync(submitDto, capturedSession, capturedRunId, capturedEpoch, options.Title, () =>
			{
				inFlight = false;
				OpenOfficialBubbleGame(panel);
			});
		}, () =>
		{
			// The skip path reports zero clicks and no survival.
			if (inFlight) return;
			inFlight = true;
			var submitDto = new ContentPanelSubmitDto
			{
				RunId = capturedRunId,
				BusinessSessionRef = capturedSession,
				Close = true,
				ClickCount = 0,
				Survived = false
			};
			_ = SubmitMiniGameWithRetryAsync(submitDto, capturedSession, capturedRunId, capturedEpoch, options.Title, () =>
			{
				inFlight = false;
				OpenOfficialBubbleGame(panel);
			});
		});
	}

	/// <summary>
	/// Makes up to three submit attempts and checks the session before and after each await. An Ok
	/// reply shows the optional toast and dismisses the panel; otherwise the player is asked to
	/// retry or close.
	/// </summary>
	private async Task SubmitMiniGameWithRetryAsync(ContentPanelSubmitDto submitDto, string capturedSession, string capturedRunId, string capturedEpoch, string panelTitle, Action retryCallback)
	{
		// This message is kept when the attempts neither throw nor return an error text, for
		// example when every reply is null.
		string? lastError = "网络异常，未能提交小游戏回执";
		for (var attempt = 1; attempt <= 3; attempt++)
		{
			if (!IsPanelSessionValid(capturedSession, capturedRunId, capturedEpoch)) return;

			ContentPanelSubmitRespDto? resp = null;
			try
			{
				resp = await SubmitPanel(submitDto);
			}
			catch (Exception ex)
			{
				lastError = ex.Message;
				GameLog.W($"[ContentPanel] 小游戏终局回执提交异常 attempt={attempt}/{3} session={capturedSession}: {ex.Message}");
			}

			if (!IsPanelSessionValid(capturedSession, capturedRunId, capturedEpoch)) return;

			if (resp?.Ok == true)
			{
				if (!string.IsNullOrWhiteSpace(resp.SummaryToastZh))
				{
					ToastManager.Instance?.ShowToast(panelTitle, resp.SummaryToastZh, 2.2f, 0.4f, true);
				}
				DismissPanel();
				return;
			}
			else if (!string.IsNullOrWhiteSpace(resp?.Error))
			{
				lastError = resp.Error;
			}

			// The wait is 0.3 s after the first failure and 0.6 s after the second, with no wait
			// after the third. Without a scene tree, the next attempt starts at once.
			if (attempt < 3)
			{
				var tree = GetTree();
				if (tree != null)
					await ToSignal(tree.CreateTimer(0.3 * attempt), SceneTreeTimer.SignalName.Timeout);
			}
		}

		if (!IsPanelSessionValid(capturedSession, capturedRunId, capturedEpoch)) return;
		Feedback.Emit(FeedbackEvent.Fail, panelTitle, lastError);
		// Both buttons recheck the session because the dialog can be answered after the panel has
		// changed.
		OfficialModalHelper.ShowConfirm(panelTitle, $"回执提交未成功：{lastError}\n是否重新提交本次结果？",
			() => {
				if (IsPanelSessionValid(capturedSession, capturedRunId, capturedEpoch))
					retryCallback();
			},
			() => {
				if (IsPanelSessionValid(capturedSession, capturedRunId, capturedEpoch))
					DismissPanel();
			},
			confirmText: "重试提交", cancelText: "关闭");
	}

	/// <summary>
	/// Returns the fallback unless the schema is a JSON object whose property reads as an Int32.
	/// For example, 15.5 gives the fallback.
	/// </summary>
	private static int ReadSchemaInt(JsonElement? schema, string prop, int fallback)
	{
		return schema is { ValueKind: JsonValueKind.Object } s && s.TryGetProperty(prop, out var val) && val.TryGetInt32(out var intVal)
			? intVal : fallback;
	}

	private static bool ReadSchemaBool(JsonElement? schema, string prop, bool fallback)
	{
		// Only JSON true or false is accepted. Strings such as "true", numbers, or a missing
		// property give the fallback.
		if (schema is not { ValueKind: JsonValueKind.Object } s || !s.TryGetProperty(prop, out var val) ||
			val.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
		{
			return fallback;
		}

		return val.GetBoolean();
	}

	private static string? ReadSchemaString(JsonElement? schema, string prop)
	{
		// Returns null for a missing or non-string property, so callers can chain ?? fallbacks.
		return schema is { ValueKind: JsonValueKind.Object } s && s.TryGetProperty(prop, out var val) && val.ValueKind == JsonValueKind.String
			? val.GetString()
			: null;
	}

	/// <summary>
	/// Asks the server to start the draw and receive the winning index, then shows the 16-slot
	/// wheel and drives it frame by frame. Closing the wheel sends the complete phase.
	/// </summary>
	private async Task OpenRewardDrawWheel16Async(ContentPanelShowDto panel)
	{
		// The flag stays set while the start request is pending. It is cleared once the wheel
		// exists, and again in finally for the failure paths.
		_wheel16PendingStart = true;
		try
		{
			if (panel.DrawItems == null || panel.DrawItems.Count == 0)
			{
				Feedback.Emit(FeedbackEvent.Fail, "抽奖", "奖励池为空，无法开启转盘");
				if (GodotObject.IsInstanceValid(this) && _panelSession == panel.BusinessSessionRef)
					DismissPanel();
				return;
			}

			var startResp = await SubmitPanel(new ContentPanelSubmitDto
			{
				RunId = panel.RunId,
				BusinessSessionRef = panel.BusinessSessionRef,
				DrawPhase = "start"
			});
			if (!GodotObject.IsInstanceValid(this) || _panelSession != panel.BusinessSessionRef)
				return;
			// A missing SelectedIndex counts as a failure even when Ok is true.
			if (startResp?.Ok != true || startResp.SelectedIndex == null)
			{
				Feedback.Emit(FeedbackEvent.Fail, "抽奖", startResp?.Error ?? "天命轮盘启动失败");
				DismissPanel();
				return;
			}

			// Clamps the server's index into the item range. For example, index 20 with 8 items
			// becomes 7.
			var serverIdx = Math.Clamp(startResp.SelectedIndex.Value, 0, panel.DrawItems.Count - 1);
			var wheelData = BuildWheel16ViewData(panel, serverIdx);
			var layer = new CanvasLayer
			{
				Name = "ContentWheel16Layer",
				Layer = 92
			};
			AddChild(layer);

			var wheelPresenter = new GameplayWheel16ModalPresenter(layer);
			_wheel16Layer = layer;
			_wheel16Presenter = wheelPresenter;
			_wheel16PendingStart = false;

			wheelPresenter.Present(wheelData,
				onClosed: () =>
				{
					if (!GodotObject.IsInstanceValid(this) || _panelSession != panel.BusinessSessionRef)
						return;
					// Closing the wheel sends the complete phase with the same server index.
					_ = FinishRewardDrawWheel16Async(panel, serverIdx);
				});
			// The tick loop is not awaited and ends on its own once the layer is gone or the
			// presenter is hidden.
			_ = TickWheel16LoopAsync(layer, wheelPresenter);
		}
		catch (Exception ex)
		{
			GameLog.E($"[内容抽奖] 16格天命转盘启动异常: {ex.Message}");
			if (GodotObject.IsInstanceValid(this) && _panelSession == panel.BusinessSessionRef)
				DismissPanel();
		}
		finally
		{
			_wheel16PendingStart = false;
		}
	}

	/// <summary>
	/// Whether the complete phase succeeds, fails or throws, finally clears the completing flag and
	/// dismisses the panel if its session is still current.
	/// </summary>
	private async Task FinishRewardDrawWheel16Async(ContentPanelShowDto panel, int serverIdx)
	{
		_wheel16Completing = true;
		try
		{
			var completeResp = await SubmitPanel(new ContentPanelSubmitDto
			{
				RunId = panel.RunId,
				BusinessSessionRef = panel.BusinessSessionRef,
				DrawPhase = "complete"
			});
			if (completeResp?.Ok != true)
			{
				GameLog.W($"[内容抽奖] 16格转盘回执异常 run={panel.RunId} err={completeResp?.Error}");
				Feedback.Emit(FeedbackEvent.Fail, "抽奖", completeResp?.Error ?? "抽奖发奖确认失败");
				return;
			}

			GameLog.I(
				$"[内容抽奖] 16格天命转盘完成 run={panel.RunId} selected={serverIdx} item={completeResp.SelectedItemId}");
		}
		catch (Exception ex)
		{
			GameLog.E($"[内容抽奖] 16格天命转盘领奖回流异常: {ex.Message}");
		}
		finally
		{
			_wheel16Completing = false;
			if (GodotObject.IsInstanceValid(this) && _panelSession == panel.BusinessSessionRef)
				DismissPanel();
		}
	}

	/// <summary>
	/// Ticks the presenter once per processed frame using the process delta. The conditions are
	/// checked again after each frame wait, because the layer can be freed during that wait. Any
	/// exception ends the loop with a debug log.
	/// </summary>
	private async Task TickWheel16LoopAsync(CanvasLayer layer, GameplayWheel16ModalPresenter presenter)
	{
		try
		{
			while (GodotObject.IsInstanceValid(this) && IsInsideTree() &&
			       GodotObject.IsInstanceValid(layer) && !layer.IsQueuedForDeletion() && presenter.IsVisible)
			{
				var tree = GetTree();
				if (tree == null)
					break;
				await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
				if (!GodotObject.IsInstanceValid(this) || !GodotObject.IsInstanceValid(layer) ||
				    layer.IsQueuedForDeletion() || !presenter.IsVisible)
					break;
				presenter.Tick(GetProcessDeltaTime());
			}
		}
		catch (Exception ex)
		{
			GameLog.D($"[内容抽奖] 16格转盘逐帧驱动退出: {ex.Message}");
		}
	}

	/// <summary>
	/// Requires non-empty DrawItems, which the caller checks. The server-chosen item goes in slot
	/// serverIdx % 16, and the other slots cycle through the items. With 5 items and serverIdx 3,
	/// slot 3 holds items[3] and slot 7 holds items[2]. With 20 items and serverIdx 18, slot 2
	/// shows items[18].
	/// </summary>
	private static GameplayWheel16ViewData BuildWheel16ViewData(ContentPanelShowDto panel, int serverIdx)
	{
		var items = panel.DrawItems;
		var winningSlot = serverIdx % 16;
		var selected = items[serverIdx];
		var slots = new List<GameplayWheel16SlotViewData>(16);
		for (var slot = 0; slot < 16; slot++)
		{
			var source = slot == winningSlot ? selected : (slot < items.Count ? items[slot] : items[slot % items.Count]);
			var item = new GameplayWheel16SlotViewData
			{
				SlotIndex = slot,
				Label = source.Name,
				ItemTemplateId = source.ItemId,
				Amount = 1,
				IsRareBroadcast = IsRareWheelPrizeName(source.Name) || slot is 3 or 7 or 11 or 15
			};
			slots.Add(item);
		}

		return new GameplayWheel16ViewData
		{
			TicketId = panel.BusinessSessionRef,
			WheelId = panel.BusinessSessionRef,
			GameplayId = "content.reward_draw",
			CanRemoteContinue = false,
			TitleZh = string.IsNullOrWhiteSpace(panel.Title) ? "天命大转盘" : panel.Title,
			WinningSlotIndex = winningSlot,
			WinningLabel = selected.Name,
			IsRareBroadcast = IsRareWheelPrizeName(selected.Name),
			Slots = slots
		};
	}

	private static bool IsRareWheelPrizeName(string name)
	{
		if (string.IsNullOrWhiteSpace(name))
			return false;
		// An ordinal substring match on any listed keyword counts as rare; a blank name never
		// does.
		return name.Contains("高级", StringComparison.Ordinal) ||
		       name.Contains("超级", StringComparison.Ordinal) ||
		       name.Contains("神兜兜", StringComparison.Ordinal) ||
		       name.Contains("定魂珠", StringComparison.Ordinal) ||
		       name.Contains("金刚石", StringComparison.Ordinal) ||
		       name.Contains("五宝", StringComparison.Ordinal) ||
		       name.Contains("兽诀", StringComparison.Ordinal) ||
		       name.Contains("1亿", StringComparison.Ordinal) ||
		       name.Contains("灵饰", StringComparison.Ordinal);
	}

	public static bool HasActiveSceneEvents
	{
		get
		{
			// True only when the singleton's NPC view context is scene-ready, holds at least one
			// event, and belongs to the scene that SceneManager reports as current.
			var context = Instance?._npcViewContext;
			return context is not null && context.SceneReady && context.EventCount > 0 &&
			       context.Scene == SceneManager.Instance?.CurrentSceneId;
		}
	}

	private void QueueSceneReady()
	{
		// Nothing is sent during battle or battle recovery.
		if (SceneManager.Instance is { } scenes && (scenes.IsInBattle || scenes.IsRecoveringBattle)) return;
		if (_npcViewContext is not { SceneScopeRequested: false } context ||
			NetworkAutoload.Instance is not { IsOpen: true } network)
			return;
		// The flag is set before confirming, so a second call for the same context is skipped.
		// OnSceneScopeNeeded resets the flag by installing a new context.
		context.SceneScopeRequested = true;
		ConfirmSceneReady(network, context);
	}

	private void OnSceneScopeNeeded(ContentSceneScopeNeededDto notice) {
		var context = _npcViewContext;
		// Notices for another scene or instance owner are ignored.
		if (context == null || context.Scene != notice.SceneId || context.Owner != notice.InstanceOwnerId) return;
		ContentSpawnManager.Instance?.ClearScene();
		_npcViewReceipts.Clear();
		// The pre-increment gives the new context a version one higher than any earlier one, after
		// spawned NPCs and view receipts are cleared.
		_npcViewContext = context = new NpcViewContext(context.Manager, context.Scene, context.Owner, ++_sceneVersion);
		context.SceneScopeRequested = false;
		context.SceneReady = false;
		QueueSceneReady();
	}
}
