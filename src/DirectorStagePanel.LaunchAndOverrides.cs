/*
 * Starts director-stage playback from the panel and manages server-side override switches. A movie
 * script is fetched from the server and played through the scene manager's movie player, while a
 * narrative scene is jumped to in two server requests with optional teleports in between. Both
 * launch methods share the _busy flag as a reentrancy guard, refuse to start while a narrative or
 * movie is already playing, close the panel before awaiting the server, and on success show a
 * floating bar whose callbacks relaunch the same item or return to the stage location it came
 * from. The override methods report server messages through the status line and toasts, and only
 * log exceptions.
 */
using Godot;
using global::Lordemex.Client.ContentPlay;
using global::Lordemex.SharedLogic.MovieScript;
using global::Lordemex.SharedLogic.Network.Dto.Dialogue;
using global::Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Client.Services;

public partial class DirectorStagePanel
{
	// ── 电影剧本实景演播 ──

	private async System.Threading.Tasks.Task LaunchMovieScriptAsync(DirectorF2NetClient.F2MovieScriptSummaryDto item, string originModuleKey, string originSubTabKey)
	{
		// A missing script id, or a click that arrives while another launch is still awaiting, is
		// ignored without any message.
		if (item == null || string.IsNullOrWhiteSpace(item.ScriptId) || _busy)
		{
			return;
		}
		if (!DirectorF2NetClient.IsConnected)
		{
			SetStatus("尚未连接游戏服务器，请登录进入游戏后再点击剧本实景播放。");
			ToastManager.Instance?.ShowToast("电影剧本演播", "尚未连接游戏服务器，请登录进入游戏后再点击剧本实景播放。", 3.5f, 0.4f, true);
			return;
		}
		// The player is also asked to show its abort confirmation so the user can stop the running
		// narrative; the launch is not retried afterwards, so the user must click again.
		if (ContentPlayer.Instance?.IsNarrativePlaying ?? false)
		{
			SetStatus("当前已有剧情演播正在播放，请先中断当前演播后再起播剧本。");
			ToastManager.Instance?.ShowToast("电影剧本演播", "当前已有剧情演播正在播放，请先中断后再启动新剧本。", 3.5f, 0.4f, true);
			ContentPlayer.Instance.RequestAbortWithConfirm();
			return;
		}
		var sceneManager = SceneManager.Instance;
		// IsInstanceValid rejects a scene manager node that has been freed while the static
		// reference still points at it.
		if (sceneManager != null && GodotObject.IsInstanceValid(sceneManager) && sceneManager.MoviePlayer.IsPlaying)
		{
			SetStatus("当前已有电影剧本正在演播，请先按 Esc 跳过或点击「中断当前演播」。");
			ToastManager.Instance?.ShowToast("电影剧本演播", "当前已有电影剧本正在演播，请先中断后再播新剧本。", 3.5f, 0.4f, true);
			return;
		}

		// The name falls back from the sanitized name to an official-id label, then to a generic
		// label; e.g. OfficialId 12 with name "X" gives "#12 · X", and OfficialId 12 with no name
		// gives "#12 · 官服剧本 #12".
		var baseName = !string.IsNullOrWhiteSpace(item.Name)
			? SanitizeDisplayText(item.Name)
			: item.OfficialId.HasValue ? $"官服剧本 #{item.OfficialId.Value}" : "电影剧本";
		var displayName = item.OfficialId.HasValue ? $"#{item.OfficialId.Value} · {baseName}" : baseName;

		// _busy is set only after every early check, so those returns cannot leave it stuck; the
		// finally block clears it on every path below, including failures and exceptions.
		_busy = true;
		SetStatus($"正在向服务端签名拉取剧本【{displayName}】...");
		try
		{
			CloseSelfPanel();
			var (response, error) = await DirectorF2NetClient.LoadMovieScriptAsync(item.ScriptId);
			// A transport error message takes priority over the response's own message; if neither
			// exists, a generic failure text naming the script is shown.
			if (!string.IsNullOrWhiteSpace(error) || response == null || !response.Success || string.IsNullOrWhiteSpace(response.DocumentJson))
			{
				var message = string.IsNullOrWhiteSpace(error)
					? response?.MessageZh ?? $"加载剧本【{displayName}】失败"
					: error;
				SetStatus(message);
				ToastManager.Instance?.ShowToast("电影剧本演播", message, 3.5f, 0.4f, true);
				return;
			}

			DirectorF2NetClient.IngestMovieScriptModels(response);
			// The scene manager is read again because the instance captured before the await may
			// no longer be valid.
			sceneManager = SceneManager.Instance;
			if (sceneManager == null || !GodotObject.IsInstanceValid(sceneManager))
			{
				SetStatus("场景管理器不可用，无法启动电影剧本。");
				ToastManager.Instance?.ShowToast("电影剧本演播", "场景管理器不可用", 3f, 0.4f, true);
				return;
			}

			// Speed is reset to 1 so an earlier speed setting does not carry into this run,
			// matching the original-speed wording of the status text.
			sceneManager.MoviePlayer.SetPlaybackSpeed(1f);
			var document = MovieScriptDocument.FromJson(response.DocumentJson);
			var party = ContentPlayer.ConvertPartySnapshots(response.Party);
			var magicAssets = ContentPlayer.ConvertMagicAssets(response.MagicAssets);
			// If the JSON does not parse into a document, the options still carry the party and
			// magic assets but nothing derived from a document.
			var options = document == null
				? new MovieTheaterOptions { PartySnapshots = party, MagicAssets = magicAssets }
				: MovieTheaterOptions.FromDocument(document, party, magicAssets, true, true, null, null, null, null, 0);

			if (!sceneManager.DebugPlayMovieScriptJson(response.DocumentJson, options))
			{
				SetStatus($"剧本【{displayName}】未能成功启动演播。");
				ToastManager.Instance?.ShowToast("电影剧本演播", $"启动【{displayName}】失败", 3.5f, 0.4f, true);
				return;
			}

			SetStatus($"正在实景演播【{displayName}】（60 FPS 原速）。");
			// The replay callback re-enters this method with the same item and origin keys; it can
			// only get past the _busy check once this call has finished.
			DirectorNarrativeFloatingBar.ShowForCapability(
				GetParent(),
				item.ScriptId,
				displayName,
				() => LaunchMovieScriptAsync(item, originModuleKey, originSubTabKey),
				() => ReturnToStageLocation(originModuleKey, originSubTabKey, null));
		}
		catch (System.Exception ex)
		{
			GameLog.E(new object[] { $"[DirectorStage] LaunchMovieScriptAsync 异常: {ex.Message}" });
			SetStatus($"剧本启动异常：{ex.Message}");
			ToastManager.Instance?.ShowToast("电影剧本演播", $"启动异常：{ex.Message}", 3.5f, 0.4f, true);
		}
		finally
		{
			_busy = false;
		}
	}

	// ── 剧情能力实景演武 ──

	private async System.Threading.Tasks.Task LaunchNarrativeCapabilityAsync(DirectorF2NarrativeSceneOptionDto opt, string originModuleKey, string originSubTabKey, string originLevel3Key = null)
	{
		if (_busy)
		{
			return;
		}
		if (!DirectorF2NetClient.IsConnected)
		{
			SetStatus("尚未连接服务端，请登录进入游戏后再点击实景体验。");
			ToastManager.Instance?.ShowToast("离线提示", "尚未连接服务端，请登录进入游戏后再点击实景体验。", 3.5f, 0.4f, true);
			return;
		}
		if (ContentPlayer.Instance?.IsNarrativePlaying ?? false)
		{
			SetStatus("当前已有演播正在播放，请先在中断确认窗结束当前演播。");
			ToastManager.Instance?.ShowToast("三界总导演试演台", "当前已有演播正在播放，请先中断后再启动新演示。", 3.5f, 0.4f, true);
			ContentPlayer.Instance.RequestAbortWithConfirm();
			return;
		}

		// The level-3 key is captured now so that replay and return target the tab open at launch,
		// even if _currentLevel3Key changes while the panel is closed.
		var capturedLevel3Key = originLevel3Key ?? _currentLevel3Key;
		_busy = true;
		SetStatus($"正在准备实景演武【{opt.TitleZh}】...");
		try
		{
			CloseSelfPanel();
			// The first jump request supplies the map and position to teleport to. The second
			// request, after the teleport, differs only in its second argument and is the one
			// whose result is treated as the started scene.
			var (prepare, prepareError) = await DirectorF2NetClient.NarrativeJumpSceneAsync(opt.SceneKey, false, true, null);
			if (!string.IsNullOrWhiteSpace(prepareError) || prepare == null || !prepare.Success)
			{
				var message = prepareError ?? prepare?.MessageZh ?? $"准备【{opt.TitleZh}】失败";
				SetStatus(message);
				ToastManager.Instance?.ShowToast("三界总导演试演台", message, 3.5f, 0.4f, true);
				return;
			}

			// 先传送到准备阶段给出的地图
			var sceneManager = SceneManager.Instance;
			// The teleport is skipped when the map id is not positive, is unknown locally, or is
			// already the current scene with no positive coordinates; e.g. current scene 5 with
			// prepare map 5 at (0,0) skips, while (10,0) teleports.
			if (sceneManager != null && prepare.MapId > 0 && AssetPaths.MapExists(prepare.MapId)
				&& !(sceneManager.CurrentSceneId == prepare.MapId && prepare.X <= 0 && prepare.Y <= 0))
			{
				var teleportResponse = await ServiceLocator.Get<ICharacterService>().RequestTestTeleportAsync(prepare.MapId, prepare.X, prepare.Y);
				var teleport = teleportResponse?.Teleport;
				// When no teleport comes back, the navigation plan is left running and the flow
				// continues on the current map.
				if (teleport != null)
				{
					NavPlanExecutor.Cancel();
					await sceneManager.PlayTeleportAsync(teleport, true);
				}
			}

			if (ContentPlayer.Instance != null)
			{
				// Readiness is awaited whether or not a teleport happened, so the start request
				// always follows it.
				await ContentPlayer.Instance.EnsureSceneReadyForNarrativeAsync(1500);
			}

			var (started, startError) = await DirectorF2NetClient.NarrativeJumpSceneAsync(opt.SceneKey, true, true, null);
			if (!string.IsNullOrWhiteSpace(startError) || started == null || !started.Success)
			{
				var message = startError ?? started?.MessageZh ?? $"启动【{opt.TitleZh}】失败";
				SetStatus(message);
				ToastManager.Instance?.ShowToast("三界总导演试演台", message, 3.5f, 0.4f, true);
				return;
			}

			// 启动阶段若切换到其它地图，再次传送
			if (sceneManager != null && started.MapId > 0 && AssetPaths.MapExists(started.MapId)
				&& !(sceneManager.CurrentSceneId == started.MapId && started.MapId == prepare.MapId))
			{
				var teleportResponse = await ServiceLocator.Get<ICharacterService>().RequestTestTeleportAsync(started.MapId, started.X, started.Y);
				var teleport = teleportResponse?.Teleport;
				if (teleport != null)
				{
					NavPlanExecutor.Cancel();
					await sceneManager.PlayTeleportAsync(teleport, true);
				}
			}

			var status = string.IsNullOrWhiteSpace(started.MessageZh) ? $"已启动【{opt.TitleZh}】实景演播。" : started.MessageZh;
			SetStatus(status);
			DirectorNarrativeFloatingBar.ShowForCapability(
				GetParent(),
				opt.SceneKey,
				SanitizeDisplayText(opt.TitleZh),
				() => LaunchNarrativeCapabilityAsync(opt, originModuleKey, originSubTabKey, capturedLevel3Key),
				() => ReturnToStageLocation(originModuleKey, originSubTabKey, capturedLevel3Key));
			// When the server starts no run id but sends a message, that message is also toasted
			// so it is not shown only in the status line.
			if (string.IsNullOrWhiteSpace(started.StartedRunId) && !string.IsNullOrWhiteSpace(started.MessageZh))
			{
				ToastManager.Instance?.ShowToast("三界总导演试演台", started.MessageZh, 4f, 0.4f, true);
			}
		}
		catch (System.Exception ex)
		{
			GameLog.E(new object[] { $"[DirectorStage] LaunchNarrativeCapabilityAsync 异常: {ex.Message}" });
			SetStatus($"演武启动异常：{ex.Message}");
			ToastManager.Instance?.ShowToast("三界总导演试演台", $"启动异常：{ex.Message}", 3.5f, 0.4f, true);
		}
		finally
		{
			_busy = false;
		}
	}

	// ── 必中开关 ──

	private async System.Threading.Tasks.Task ResetAllOverridesAsync()
	{
		// The flag stays raised only while local state is cleared, and the finally block drops it
		// even if clearing throws.
		_syncingControls = true;
		try
		{
			_activeOverrides.Clear();
			_branchInputText = string.Empty;
		}
		finally
		{
			_syncingControls = false;
		}
		// Cards are rebuilt only while module 3 is the current module.
		if (_currentModule == 3)
		{
			RebuildCards();
		}
		// Local state is cleared even when offline; only the server call is skipped.
		if (!DirectorF2NetClient.IsConnected)
		{
			SetStatus("已清空本地选项状态（未连接服务端）。");
			return;
		}
		try
		{
			// Null overrides with a true second argument form the clear-all request.
			var (response, error) = await DirectorF2NetClient.SetOverridesAsync(null, true);
			if (!string.IsNullOrWhiteSpace(error))
			{
				SetStatus(error);
				ToastManager.Instance?.ShowToast("权限或会话提示", error, 4f, 0.4f, true);
				return;
			}
			// A null response with no error ends without any status or toast.
			if (response == null)
			{
				return;
			}
			var message = string.IsNullOrWhiteSpace(response.MessageZh) ? "已清空全部必中开关" : response.MessageZh;
			SetStatus(message);
			ToastManager.Instance?.ShowToast("导演工具", message, 3f, 0.4f, true);
		}
		catch (System.Exception ex)
		{
			GameLog.E(new object[] { $"[DirectorStage] ResetAllOverridesAsync 异常: {ex.Message}" });
		}
	}

	/// <summary>
	/// Sends a single key/value override to the server; _activeOverrides and the cards are not
	/// updated here.
	/// </summary>
	private async System.Threading.Tasks.Task ToggleRareOverrideAsync(string key, string val)
	{
		if (!DirectorF2NetClient.IsConnected)
		{
			SetStatus("未连接游戏服务器，开关未下发。");
			ToastManager.Instance?.ShowToast("导演工具", "未连接游戏服务器", 2f, 0.4f, true);
			return;
		}
		try
		{
			var overrides = new System.Collections.Generic.Dictionary<string, string> { [key] = val };
			var (response, error) = await DirectorF2NetClient.SetOverridesAsync(overrides, false);
			if (!string.IsNullOrWhiteSpace(error))
			{
				SetStatus(error);
				ToastManager.Instance?.ShowToast("权限或会话提示", error, 4f, 0.4f, true);
				return;
			}
			if (response == null)
			{
				return;
			}
			var message = string.IsNullOrWhiteSpace(response.MessageZh) ? "必中开关状态已同步" : response.MessageZh;
			SetStatus(message);
			// The toast title depends on Success, while the message text is used in either case.
			ToastManager.Instance?.ShowToast(response.Success ? "导演必中开关已更新" : "操作未生效", message, 3f, 0.4f, true);
		}
		catch (System.Exception ex)
		{
			GameLog.E(new object[] { $"[DirectorStage] ToggleRareOverrideAsync 异常: {ex.Message}" });
		}
	}
}
