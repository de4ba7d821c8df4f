/*
 * Keeps a per-scene cache of NPC quest marker snapshots, filled by both a server push and an
 * explicit query. Each valid snapshot is applied to NpcManager through a deferred Godot call.
 * QuerySceneMarkersAsync calls EnsureRegistered first, so the push handler is installed before any
 * query. Snapshots with SceneId ≤ 0 are ignored, and a newer snapshot replaces the cached one for
 * its scene.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Quest;

namespace DORSAREN.Net;

/// <summary>
/// NPC 头顶任务图标客户端：
/// - 接收 npc_quest_markers_sync_event 广播并应用到当前地图；
/// - 可主动 query 任意地图，确保也能拿到当前状态。
/// </summary>
public static class NpcQuestMarkerNetClient
{
	/// <summary>
	/// Set only once a NetworkAutoload instance exists. While the instance is null,
	/// EnsureRegistered does nothing, so a later call can still register.
	/// </summary>
	private static bool _pushRegistered;
	private static readonly object SyncLock = new();
	/// <summary>
	/// Maps scene id to the latest snapshot. All reads and writes go through SyncLock.
	/// </summary>
	private static readonly Dictionary<int, NpcQuestMarkersSyncDto> SceneCache = new();

	public static void EnsureRegistered()
	{
		if (_pushRegistered)
			return;
		var net = DORSAREN.Autoload.NetworkAutoload.Instance;
		if (net == null)
			return;
		_pushRegistered = true;
		net.RegisterPushHandler<NpcQuestMarkersSyncDto>(
			"npc_quest_markers_sync_event",
			dto =>
			{
				if (dto == null || dto.SceneId <= 0)
					return;
				CacheSnapshot(dto);
				Callable.From(() => NpcManager.Instance?.ApplyQuestMarkers(dto)).CallDeferred();
			});
		GameLog.D("[NpcQuestMarkerNetClient] 已注册 npc_quest_markers_sync_event 推送");
	}

	/// <summary>
	/// Returns false with a null snapshot for a scene that has not been seen.
	/// </summary>
	public static bool TryGetCachedScene(int sceneId, out NpcQuestMarkersSyncDto? snapshot)
	{
		lock (SyncLock)
			return SceneCache.TryGetValue(sceneId, out snapshot);
	}

	/// <summary>
	/// 向服务端查询任意地图当前头顶图标；不依赖是否正好处于该地图。
	/// 同时写入缓存并在当前地图应用，覆盖“服务端先开图、地图稍后加载/刷新”的时序。
	/// </summary>
	public static async Task<NpcQuestMarkersSyncDto?> QuerySceneMarkersAsync(int sceneId)
	{
		if (sceneId <= 0)
			return null;
		EnsureRegistered();
		var net = DORSAREN.Autoload.NetworkAutoload.Instance;
		if (net == null || !net.IsOpen)
			return null;
		try
		{
			// The request passes a 5000 timeout argument. Any exception is logged and turned into
			// a null result.
			var resp = await net.SendRequestAsync<
				NpcQuestMarkersQueryRequestDto, NpcQuestMarkersSyncDto>(
				"npc_quest_markers_req",
				new NpcQuestMarkersQueryRequestDto { SceneId = sceneId },
				5000);
			if (resp != null && resp.SceneId > 0)
			{
				CacheSnapshot(resp);
				Callable.From(() => NpcManager.Instance?.ApplyQuestMarkers(resp)).CallDeferred();
			}
			return resp;
		}
		catch (Exception ex)
		{
			GameLog.D($"[NpcQuestMarkerNetClient] 查询场景头标异常 scene={sceneId}: {ex.Message}");
			return null;
		}
	}

	private static void CacheSnapshot(NpcQuestMarkersSyncDto dto)
	{
		lock (SyncLock)
			SceneCache[dto.SceneId] = dto;
	}
}
