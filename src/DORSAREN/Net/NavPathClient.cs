/*
 * Asks the server for a walking route across maps and then either shows the route or hands its
 * legs to NavPlanExecutor. PreviewMapRoute sends a preview request with all teleport items off,
 * then either starts the plan at once or lists the scenes passed in an alert. GoTo cancels the
 * running plan where needed, bumps a shared sequence counter, and after the await drops any
 * response that is outdated, arrives after a scene change, is missing or is unreachable. On each
 * of those exits it cancels a nonzero auto-talk token through NpcInteractionManager. Plain
 * same-map moves with no NPC target skip the server and start a one-leg plan locally.
 */
using Godot;

using Lordemex.SharedLogic.Network.Dto.Game;

using System;
using System.Collections.Generic;

namespace DORSAREN.Net
{
	/// <summary>
	/// 跨地图寻路客户端：向服务器请求最短步行路线，再由 NavPlanExecutor 串式执行。
	/// </summary>
	public static class NavPathClient
	{
		/// <summary>
		/// Incremented by each GoTo call that gets past its readiness checks. A response is used
		/// only if the value captured before the await still equals this, so the most recent call
		/// wins. PreviewMapRoute neither reads nor changes it.
		/// </summary>
		private static uint _requestSeq;

		/// <summary>
		/// Runs fire-and-forget. It returns silently when the scene, player or open network is
		/// missing, and shows an alert when the player is already on the target map.
		/// </summary>
		public static async void PreviewMapRoute(
			int targetMap,
			bool startWalking = false)
		{
			var scene = SceneManager.Instance;
			var player = PartyLeader.Instance;
			var network = DORSAREN.Autoload.NetworkAutoload.Instance;

			if (scene == null || player == null || network?.IsOpen != true)
			{
				return;
			}

			if (scene.CurrentSceneId == targetMap)
			{
				DORSAREN.UI.OfficialKit.OfficialModalHelper.ShowAlert(
					"地图路线",
					"你已经在该地图了",
					null,
					"确 定");
				return;
			}

			var response = await network
				.SendRequestAsync<MapPathfindRequestDto, MapPathfindResponseDto>(
					"map_pathfind_request",
					new MapPathfindRequestDto
					{
						FromScene = scene.CurrentSceneId,
						FromX = player.GlobalPosition.X / 20f,
						FromY = player.GlobalPosition.Y / 20f,
						FromLayer = scene.CurrentNavLayer,
						ToScene = targetMap,
						PreviewMapRoute = true,
						AllowFly = false,
						AllowCityFlag = false,
						AllowSuperFlag = false
					});

			if (response == null)
			{
				return;
			}

			if (!response.Reachable)
			{
				DORSAREN.UI.OfficialKit.OfficialModalHelper.ShowAlert(
					"地图路线",
					response.Reason,
					null,
					"确 定");
				return;
			}

			if (startWalking)
			{
				// 不依赖请求期间 UI 是否仍打开；真正走路时由 NavPlanExecutor 按玩家点击意图执行。
				NavPlanExecutor.Instance?.BeginPlan(response.Legs);
				GameLog.I($"[任务地图路线] 玩家点击后前往地图 target={targetMap} legs={response.Legs.Count}");
				return;
			}

			// Starts from the current scene and appends a leg's ToScene only when it is positive
			// and differs from the last entry. Consecutive legs inside one scene therefore
			// collapse: from scene 3, legs to 5, 5 and 7 give 3 → 5 → 7.
			var routeScenes = new List<int> { scene.CurrentSceneId };
			foreach (var leg in response.Legs)
			{
				if (leg.ToScene > 0 && routeScenes[routeScenes.Count - 1] != leg.ToScene)
				{
					routeScenes.Add(leg.ToScene);
				}
			}

			// Each scene id is looked up in GameData, and an id without a name is shown as its
			// number.
			var names = routeScenes.ConvertAll(
				id => GameData.Instance.TryGetScene(id, out var sceneName)
					? sceneName
					: id.ToString());
			DORSAREN.UI.OfficialKit.OfficialModalHelper.ShowAlert(
				"地图路线",
				string.Join(" → ", names),
				null,
				"确 定");
			GameLog.I($"[任务地图路线] preview target={targetMap} legs={response.Legs.Count} 玩家自行前往");
		}

		/// <summary>
		/// 请求寻路并开始串式执行。
		/// toGX/toGY = 原始地图坐标（非格子）。
		/// currentMapOnly=true：NPC 靠近/本图传送用，只查 fromScene 这一张图，不走传送门换图。
		/// </summary>
		/// <param name="currentMapOnly">true 时只在当前地图内寻路；无自动对话令牌时这里不取消 NavPlanExecutor（本图多段移动不被打断）。</param>
		/// <param name="targetNpcId">寻路成功后自动点击的 NPC scn_npc.id。</param>
		/// <param name="targetSpawnId">寻路成功后自动点击的运行时刷新实例 id。</param>
		public static async void GoTo(int toScene, float toGX, float toGY,
			string targetNpcName = "", bool currentMapOnly = false,
			string? targetNpcId = null,
			string? targetSpawnId = null,
			ulong autoTalkToken = 0)
		{
			var mgr = SceneManager.Instance;
			var player = PartyLeader.Instance;
			if (mgr == null || player == null)
			{
				GameLog.E("[NavPath] SceneManager/PartyLeader 未就绪");
				if (autoTalkToken != 0)
					NpcInteractionManager.Instance?.CancelCrossMapAutoTalk(autoTalkToken);
				return;
			}
			// 点击 NPC 自动寻路是 fire-and-forget；切图中继续发请求可能把下一幕角色送到错误图
			if (!currentMapOnly && mgr.IsSwitching)
			{
				GameLog.D($"[NavPath] 切图中，忽略跨图寻路请求 target={toScene}({toGX},{toGY})");
				if (autoTalkToken != 0)
					NpcInteractionManager.Instance?.CancelCrossMapAutoTalk(autoTalkToken);
				return;
			}
			var net = DORSAREN.Autoload.NetworkAutoload.Instance;
			// 断线重连中不发起新寻路，避免 request 被吞 + 5s 超时假报错
			if (net == null || !net.IsOpen)
			{
				net?.EnsureReconnect();
				ToastManager.Instance?.ShowToast(
					"自动寻路", "#R网络未就绪#W稍后再试", 2f, 0.4f, true);
				if (autoTalkToken != 0)
					NpcInteractionManager.Instance?.CancelCrossMapAutoTalk(autoTalkToken);
				return;
			}
			// 跨地图规划仍随新请求打断旧路线；自动 NPC 往返必须由 NpcInteractionManager 统一续发。
			if (!currentMapOnly || autoTalkToken != 0)
				NavPlanExecutor.Cancel();
			// The value is captured before the await so it can be compared with the counter when
			// the response arrives.
			var seq = ++_requestSeq;
			var fromScene = mgr.CurrentSceneId;
			var fromX = player.GlobalPosition.X / 20f;
			var fromY = player.GlobalPosition.Y / 20f;
			// 纯当前图移动（无 NPC 目标）：直接在本地规划，避免请求-响应期间的
			// NPC 刷新、输入连发和限速都把玩家困在“想走”的服务端请求阶段。
			if (currentMapOnly && toScene == fromScene
				&& string.IsNullOrEmpty(targetNpcName)
				&& string.IsNullOrEmpty(targetNpcId)
				&& string.IsNullOrEmpty(targetSpawnId)
				&& Lordemex.Client.ContentPlay.ContentPlayer.RequiresWorldHost)
			{
				GameLog.D($"[NavPath] local target → existing world host {toScene}({toGX},{toGY})");
				// This path is also taken only when ContentPlayer.RequiresWorldHost is true.
				// Otherwise even a plain same-map move goes through the server. The plan is one
				// arrive_final leg at the raw target coordinates.
				NavPlanExecutor.Instance?.BeginPlan(new List<MapPathLegDto>
				{
					new MapPathLegDto { Kind = "arrive_final", Scene = toScene, WalkX = toGX, WalkY = toGY },
				}, autoTalkToken);
				return;
			}
			GameLog.D($"[NavPath] scope={(currentMapOnly ? "local" : "global")} seq={seq} 请求 {fromScene}({fromX:F0},{fromY:F0}) → {toScene}({toGX},{toGY}) npcId={targetNpcId ?? ""} spawnId={targetSpawnId ?? ""} from_layer={mgr.CurrentNavLayer} 道具开关 飞={NavPathSettings.AllowFly} 城={NavPathSettings.AllowCityFlag} 超={NavPathSettings.AllowSuperFlag}");
			// The fly, city-flag and super-flag permissions come from NavPathSettings, but are
			// forced off for current-map-only requests.
			var resp = await net.SendRequestAsync<MapPathfindRequestDto, MapPathfindResponseDto>(
				"map_pathfind_request",
				new MapPathfindRequestDto
				{
					FromScene = fromScene,
					FromX = fromX,
					FromY = fromY,
					ToScene = toScene,
					ToX = toGX,
					ToY = toGY,
					TargetNpcName = targetNpcName,
					TargetNpcId = targetNpcId,
					TargetSpawnId = targetSpawnId,
					CurrentMapOnly = currentMapOnly,
					FromLayer = mgr.CurrentNavLayer,
					ToLayer = toScene == fromScene || mgr.CurrentNavLayer != 0 ? mgr.CurrentNavLayer : 0,
					AllowFly = !currentMapOnly && NavPathSettings.AllowFly,
					AllowCityFlag = !currentMapOnly && NavPathSettings.AllowCityFlag,
					AllowSuperFlag = !currentMapOnly && NavPathSettings.AllowSuperFlag
				});
			// 响应期间若又发起了新寻路，本请求过期 → 丢弃（最后发起者优先）
			if (seq != _requestSeq)
			{
				GameLog.D($"[NavPath] 忽略过期寻路响应 seq={seq}/{_requestSeq}");
				if (autoTalkToken != 0)
					NpcInteractionManager.Instance?.CancelCrossMapAutoTalk(autoTalkToken);
				return;
			}
			// 请求/响应有时延；若回包时角色已经切图或正切图，继续执行会叠加旧图坐标，
			// 最终表现为走很久或走到奇怪位置。过期图寻路直接放弃，让当前图状态稳定后再触发。
			var latest = SceneManager.Instance;
			// A fresh SceneManager instance is read after the await. Same-map requests tolerate
			// IsSwitching, but they still require the scene id to match the one sent.
			if (latest == null
				|| latest.CurrentSceneId != fromScene
				|| (!currentMapOnly && latest.IsSwitching))
			{
				GameLog.D($"[NavPath] 场景已变化或切图中，放弃执行过期寻路 seq={seq} reqFrom={fromScene} cur={latest?.CurrentSceneId} switching={latest?.IsSwitching}");
				if (autoTalkToken != 0)
					NpcInteractionManager.Instance?.CancelCrossMapAutoTalk(autoTalkToken);
				return;
			}
			// A null response is checked only after the staleness checks, so a stale null is
			// logged as stale rather than as no response.
			if (resp == null)
			{
				GameLog.E("[NavPath] 无响应");
				if (autoTalkToken != 0)
					NpcInteractionManager.Instance?.CancelCrossMapAutoTalk(autoTalkToken);
				return;
			}
			// A reachable response with zero legs is treated as unreachable. The toast text
			// depends on whether the search was limited to the current map.
			if (!resp.Reachable || resp.Legs.Count == 0)
			{
				GameLog.D($"[NavPath] 不可达 reason={resp.Reason}");
				ToastManager.Instance?.ShowToast(
					"自动寻路", currentMapOnly ? "当前地图内没有可通行路线" : "#R无法步行抵达该地点#W(可能需传送道具或传送NPC)", 2.5f, 0.4f, true);
				if (autoTalkToken != 0)
					NpcInteractionManager.Instance?.CancelCrossMapAutoTalk(autoTalkToken);
				return;
			}
			GameLog.D($"[NavPath] 收腿序列 {resp.Legs.Count} 段 → 执行");
			// On success the token is not cancelled; it is passed to BeginPlan together with the
			// legs.
			NavPlanExecutor.Instance?.BeginPlan(resp.Legs, autoTalkToken);
		}
	}
}
