/*
 * Keeps the client's in-progress and completed quest lists in step with full server snapshots, and
 * adds client-only tracking flags and accepted-bounty ids for the UI. Snapshots arrive three ways:
 * the RequestSync reply, the quest_sync_event push hooked in RegisterPush, and the Sync payload of
 * a successful cancel. Each one goes through ApplyServerQuests, which rebuilds both lists, emits
 * TaskRegistryChanged and then shows completion toasts. Reconnects and map changes call
 * RequestSync. _Ready must run before any push or event can arrive. _ExitTree removes the event
 * handlers from the same instances they were added to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Quest;
using Lordemex.SharedLogic.QuestProcess;

/// <summary>
/// 任务/悬赏 UI 的**唯一数据源**。
/// 任务列表唯一真相为**服务端 quests 表**，本类只负责同步与展示侧状态。
/// </summary>
/// <remarks>
/// 协议：客户端发 request("quest_list_request" / "quest_cancel_req") → 服务端回一份
/// 完整权威 QuestSyncDto（进行中 + 已完成）；另由 quest_sync_event 推送全量。
/// 本客户端**只展示以服务端为准**，不保留硬编码占位任务。
/// 兜底策略：持 NetworkAutoload 引用的重连事件（注销安全）+ 切图自动重同步
/// + push 注册前 CallDeferred 重试 + 异常仅记录（保留现有任务列表，不崩 UI）。
/// 对外接口：CategoryCount / GetCategory / GetCompletedCategory / GetTrackedCategories /
/// TaskRegistryChanged 信号 / TaskCategory.IsTracked 客户端侧追踪标志 /
/// TaskData.RemainingMinutes·Id（Id 为 questId）。
/// </remarks>
public partial class TaskRegistry : Node
{
	/// <summary>
	/// Set in _Ready. _ExitTree clears it only while it still points at this node, so an older node
	/// leaving the tree does not wipe a newer instance.
	/// </summary>
	public static TaskRegistry Instance { get; private set; }

	// 任务表是账号/会话相关本地状态：账号或会话令牌变化时清空任务表、追踪标志，
	// 并重置版本闸门，避免上一轮的高 SnapshotVersion 挡住新会话的快照。
	private long _syncedAccountId = 0;
	private string _syncedSessionToken = string.Empty;
	/// <summary>
	/// Stays false until the first snapshot after an account or session change has been applied.
	/// Completion toasts need a previous snapshot to compare against, so quests already completed
	/// at login do not pop up.
	/// </summary>
	private bool _hasInitialSync = false;
	/// <summary>
	/// Highest non-zero SnapshotVersion applied so far. If 7 has been applied, a 5 that arrives
	/// late is dropped; a snapshot with version 0 always passes the gate.
	/// </summary>
	private long _lastAppliedSnapshotVersion = 0;
	/// <summary>
	/// Bumped by every RequestSync call; a reply is applied only if its number is still the latest
	/// one issued.
	/// </summary>
	private long _syncRequestSeq = 0;

	/// <summary>
	/// These references are kept so that handlers are removed from the exact instances they were
	/// added to, even if the singletons are later replaced.
	/// </summary>
	private NetworkAutoload _hookedNet;
	private ClientStore _hookedStore;

	// 完成通知按 questId 幂等：同一任务进完成表后，后续 sync 只允许刷新卡片，
	// 不允许再次弹"任务完成"提示。
	private readonly HashSet<int> _toastedCompletedQuestIds = new();

	// 上次因切图触发同步的地图 id，同一地图不重复拉取。
	private int _lastSyncedMapId = -1;

	private List<TaskCategory> _categories = new();
	private List<TaskCategory> _completedCategories = new();

	// 客户端侧追踪标志（服务端无此语义）：questId → 是否纳入追踪。
	// 新任务默认追踪；账号或会话切换时清空。
	private readonly Dictionary<int, bool> _trackedState = new();

	// 客户端侧"已接悬赏"本地集合：登录由 DailyBountySyncDto 灌入、
	// 本地接受由 SetBountyAccepted 标记。IsTaskAccepted(taskId) 查之。
	private readonly HashSet<string> _acceptedBountyIds = new();

	private static readonly Regex _coordRx = QuestHotspotInterpolator.RenderedHotspotPattern;

	[Signal]
	public delegate void TaskRegistryChangedEventHandler();

	public static IReadOnlyList<QuestHotspotToken> ParseHotspots(string bbcode)
	{
		return QuestHotspotInterpolator.ExtractRenderedHotspots(bbcode);
	}

	/// <summary>
	/// Keeps only tokens that have both X and Y and whose kind is pos, spawn or coord. A token with
	/// X but no Y is skipped. Null or empty input gives an empty list.
	/// </summary>
	public static List<(int, int, string)> ParseCoords(string bbcode)
	{
		var result = new List<(int, int, string)>();
		if (string.IsNullOrEmpty(bbcode))
			return result;

		foreach (QuestHotspotToken token in QuestHotspotInterpolator.ExtractRenderedHotspots(bbcode))
		{
			bool isCoord = token.X.HasValue && token.Y.HasValue
				&& (token.Kind == "pos" || token.Kind == "spawn" || token.Kind == "coord");
			if (isCoord)
				result.Add((token.X.Value, token.Y.Value, token.DisplayText));
		}
		return result;
	}

	public override void _Ready()
	{
		Instance = this;
		RegisterPush();
	}

	public override void _ExitTree()
	{
		if (_hookedNet != null)
		{
			_hookedNet.Reconnected -= OnNetworkReconnected;
			_hookedNet = null;
		}
		if (_hookedStore != null)
		{
			_hookedStore.MapResourceManifestChanged -= OnMapResourceManifestChanged;
			_hookedStore = null;
		}
		if (Instance == this)
			Instance = null;
	}

	/// <summary>
	/// Retries through CallDeferred until NetworkAutoload exists. If the network or store instance
	/// has changed, the handler is moved from the old instance to the new one. ClientStore is
	/// hooked only when it already exists at that moment; a null store is not retried.
	/// </summary>
	private void RegisterPush()
	{
		var net = NetworkAutoload.Instance;
		if (net == null)
		{
			Callable.From(RegisterPush).CallDeferred();
			return;
		}

		net.RegisterPushHandler<QuestSyncDto>("quest_sync_event", ApplyServerQuests);

		if (_hookedNet != net)
		{
			if (_hookedNet != null)
				_hookedNet.Reconnected -= OnNetworkReconnected;
			_hookedNet = net;
			_hookedNet.Reconnected += OnNetworkReconnected;
		}

		var store = ClientStore.Instance;
		if (store != null && _hookedStore != store)
		{
			if (_hookedStore != null)
				_hookedStore.MapResourceManifestChanged -= OnMapResourceManifestChanged;
			_hookedStore = store;
			_hookedStore.MapResourceManifestChanged += OnMapResourceManifestChanged;
		}

		QuestRewardChoiceNetClient.RegisterPush();
		GameLog.D("[TaskRegistry] 注册 quest_sync_event 推送与重连/切图自同步 OK");
	}

	private void OnNetworkReconnected()
	{
		GameLog.D("[TaskRegistry] 断线重连完成 · 自动重拉任务列表(保留追踪状态)");
		RequestSync();
	}

	/// <summary>
	/// Ignores mapId &lt;= 0 and the map already handled. The map id is recorded before the session
	/// check, so arriving on a map while unauthenticated will not trigger a sync for that map
	/// later.
	/// </summary>
	private void OnMapResourceManifestChanged(int mapId)
	{
		if (mapId <= 0 || mapId == _lastSyncedMapId)
			return;

		_lastSyncedMapId = mapId;
		var net = NetworkAutoload.Instance;
		if (net == null || !net.IsSessionAuthenticated)
			return;

		GameLog.D($"[TaskRegistry] 切换地图 map={mapId} · 自动重同步任务追踪");
		RequestSync();
	}

	/// <summary>
	/// Exceptions are caught inside because an async void method cannot surface them to callers.
	/// The connection generation is captured so that both the request and the staleness check are
	/// tied to the connection that was live at send time.
	/// </summary>
	public async void RequestSync()
	{
		var net = NetworkAutoload.Instance;
		if (net == null || !net.IsOpen)
			return;

		long reqConnGen = net.ClientConnectionGen;
		long reqSeq = Interlocked.Increment(ref _syncRequestSeq);
		try
		{
			QuestSyncDto dto = await net.SendRequestAsync<QuestListRequestDto, QuestSyncDto>(
				"quest_list_request", new QuestListRequestDto(), 5000, default, reqConnGen);
			if (dto == null)
			{
				GameLog.W($"[TaskRegistry] RequestSync 超时/空回包 · 保留现有任务追踪(active={_categories.Count})");
				return;
			}

			// Example: calls 1 and 2 are both in flight. Reply 1 is dropped even if it arrives
			// first, because the sequence is already 2. A reply from an earlier connection
			// generation is dropped as well.
			var current = NetworkAutoload.Instance;
			if (reqSeq != Interlocked.Read(ref _syncRequestSeq)
				|| (current != null && current.ClientConnectionGen != reqConnGen))
			{
				GameLog.D($"[TaskRegistry] 丢弃过期 RequestSync 响应 reqSeq={reqSeq} connGen={reqConnGen}");
				return;
			}

			ApplyServerQuests(dto);
		}
		catch (Exception ex)
		{
			GameLog.W("[TaskRegistry] RequestSync 失败(保留现有任务追踪): " + ex.Message);
		}
	}

	/// <summary>
	/// Order matters: the identity reset comes first, then the version gate, then the
	/// previous-active capture, then both lists are rebuilt, and notifications go out before
	/// toasts.
	/// </summary>
	public void ApplyServerQuests(QuestSyncDto dto)
	{
		if (dto == null)
			return;

		var store = ClientStore.Instance;
		long accountId = store?.AccountId ?? 0;
		string sessionToken = store?.SessionToken ?? string.Empty;

		// A missing ClientStore counts as account 0 with an empty token. Any change wipes the
		// lists, tracking flags, toast ids and version gate, so that the previous session's high
		// version cannot block the new session's snapshots.
		if (_syncedAccountId != accountId || !string.Equals(_syncedSessionToken, sessionToken, StringComparison.Ordinal))
		{
			_syncedAccountId = accountId;
			_syncedSessionToken = sessionToken;
			_hasInitialSync = false;
			_lastAppliedSnapshotVersion = 0;
			_toastedCompletedQuestIds.Clear();
			_lastSyncedMapId = -1;
			_trackedState.Clear();
			_categories.Clear();
			_completedCategories.Clear();
		}

		// Equal versions pass, so a repeated snapshot is reapplied rather than dropped.
		if (dto.SnapshotVersion > 0 && dto.SnapshotVersion < _lastAppliedSnapshotVersion)
		{
			GameLog.D($"[TaskRegistry] 忽略乱序过期任务快照 version={dto.SnapshotVersion} < current={_lastAppliedSnapshotVersion}");
			return;
		}
		if (dto.SnapshotVersion > _lastAppliedSnapshotVersion)
			_lastAppliedSnapshotVersion = dto.SnapshotVersion;

		// 上一轮进行中的任务名，用于判断哪些任务是本次刚完成的。
		var previousActiveNames = new Dictionary<int, string>();
		// Only filled after a first sync; on the first snapshot this map is empty, so nothing
		// counts as newly completed.
		if (_hasInitialSync)
		{
			foreach (var cat in _categories)
			{
				if (cat != null && cat.QuestId > 0)
					previousActiveNames[cat.QuestId] = cat.Name ?? string.Empty;
			}
		}

		var activeIds = new HashSet<int>();
		var active = new List<TaskCategory>();
		if (dto.Quests != null)
		{
			foreach (QuestViewDto quest in dto.Quests)
			{
				if (quest == null)
					continue;

				activeIds.Add(quest.QuestId);
				// New quests default to tracked. The flag is written back so it survives later
				// snapshots. Entries for quests that have left the list are not removed.
				bool tracked = _trackedState.TryGetValue(quest.QuestId, out bool known) ? known : true;
				_trackedState[quest.QuestId] = tracked;

				string category = (quest.Category ?? string.Empty).Trim().ToLowerInvariant();
				bool isMain = string.Equals(category, "main", StringComparison.OrdinalIgnoreCase);

				// Example: an expiry 90 seconds away gives 1.5. An expiry in the past gives 0. A
				// missing or non-positive expiry gives -1, meaning no deadline.
				float remainingMinutes = quest.ExpireUnixSec is long expire && expire > 0
					? MathF.Max(0f, (expire - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 60f)
					: -1f;

				// Uses the stage marked current, otherwise the first stage. With no stages the
				// objective list ends up empty.
				QuestStageViewDto stage = quest.Stages?.FirstOrDefault(s => s.IsCurrent) ?? quest.Stages?.FirstOrDefault();

				// Main quests are marked special and can never be cancelled from the client,
				// whatever the server's CanCancel says.
				active.Add(new TaskCategory
				{
					QuestId = quest.QuestId,
					QuestKey = quest.QuestKey ?? string.Empty,
					Name = quest.Name ?? string.Empty,
					IsTracked = tracked,
					IsSpecial = isMain,
					Category = category,
					CategoryLabel = ResolveCategoryLabel(category),
					Status = quest.Status ?? "in_progress",
					ExpireUnixSec = quest.ExpireUnixSec,
					CanCancel = quest.CanCancel && !isMain,
					DecayTierTag = quest.DecayTierTag ?? string.Empty,
					ReplayCodexEntryId = quest.ReplayCodexEntryId ?? string.Empty,
					SortPriority = quest.SortPriority,
					DetailDescription = !string.IsNullOrWhiteSpace(quest.DetailDescription)
						? quest.DetailDescription
						: quest.Desc ?? string.Empty,
					TrackerPrompt = quest.TrackerPrompt ?? string.Empty,
					HasFuzzyCoordHint = quest.HasFuzzyCoordHint,
					SubmitNpcKeys = quest.SubmitNpcKeys != null
						? new List<string>(quest.SubmitNpcKeys)
						: new List<string>(),
					PendingRewardChoice = quest.PendingRewardChoice,
					RewardChoices = quest.RewardChoices != null
						? new List<QuestRewardChoiceOptionDto>(quest.RewardChoices)
						: new List<QuestRewardChoiceOptionDto>(),
					CurrentStageObjectives = stage?.Objectives != null
						? new List<QuestObjectiveViewDto>(stage.Objectives)
						: new List<QuestObjectiveViewDto>(),
					Tasks = new List<TaskData>
					{
						new TaskData(quest.QuestId.ToString(), "", BuildBBCode(quest), remainingMinutes),
					},
				});
			}
		}

		var newlyCompleted = new List<(int QuestId, string Name)>();
		var completed = new List<TaskCategory>();
		if (dto.CompletedQuests != null)
		{
			foreach (QuestViewDto quest in dto.CompletedQuests)
			{
				if (quest == null)
					continue;

				string category = (quest.Category ?? string.Empty).Trim().ToLowerInvariant();
				completed.Add(new TaskCategory
				{
					QuestId = quest.QuestId,
					QuestKey = quest.QuestKey ?? string.Empty,
					Name = quest.Name ?? string.Empty,
					IsTracked = false,
					Category = category,
					CategoryLabel = ResolveCategoryLabel(category),
					Status = quest.Status ?? "completed",
					CanCancel = false,
					ReplayCodexEntryId = quest.ReplayCodexEntryId ?? string.Empty,
					SortPriority = quest.SortPriority,
					DetailDescription = !string.IsNullOrWhiteSpace(quest.DetailDescription)
						? quest.DetailDescription
						: quest.Desc ?? string.Empty,
					TrackerPrompt = quest.TrackerPrompt ?? string.Empty,
					Tasks = new List<TaskData>
					{
						new TaskData(quest.QuestId.ToString(), "", BuildBBCode(quest), -1f),
					},
				});

				// A toast fires only when all of these hold: the quest was active in the previous
				// snapshot, it is not active now, and it has not been toasted yet. HashSet.Add
				// returns false for a repeat, which keeps the toast once per quest id.
				if (_hasInitialSync
					&& previousActiveNames.TryGetValue(quest.QuestId, out string previousName)
					&& !activeIds.Contains(quest.QuestId)
					&& _toastedCompletedQuestIds.Add(quest.QuestId))
				{
					// Falls back to the name from the previous active snapshot when the completed
					// entry has a blank name.
					string name = !string.IsNullOrWhiteSpace(quest.Name) ? quest.Name : previousName;
					newlyCompleted.Add((quest.QuestId, name));
				}
			}
		}

		// The fields are replaced, not mutated, so a list obtained earlier from GetAllCategories
		// keeps its old contents. The identity reset above does clear the old lists in place.
		_categories = active;
		_completedCategories = completed;
		_hasInitialSync = true;

		// Listeners see the new lists before any toast is shown.
		StateApplier.NotifyQuestsChanged();
		GameLog.D($"[TaskRegistry] 服务端任务同步 · {_categories.Count} 进行中 · {_completedCategories.Count} 已完成");
		EmitSignal(SignalName.TaskRegistryChanged);
		QuestRewardChoiceNetClient.NotifyPendingSyncQuests(dto.Quests);

		foreach (var (questId, questName) in newlyCompleted)
		{
			string label = string.IsNullOrWhiteSpace(questName) ? $"任务#{questId}" : questName;
			GameLog.I($"[TaskRegistry] 任务完成弹窗提示 quest={questId} name={label}");
			ToastManager.Instance?.ShowToast("任务完成", "已完成任务【" + label + "】", 4.5f, 0.4f, true);
		}
	}

	private static string BuildBBCode(QuestViewDto q)
	{
		return QuestTrackerTextFormatter.BuildBBCode(q);
	}

	/// <summary>
	/// Returns the live list, not a copy; a caller that changes it changes the registry.
	/// </summary>
	public List<TaskCategory> GetAllCategories() => _categories;

	public List<TaskCategory> GetCompletedCategories() => _completedCategories;

	public int CategoryCount => _categories.Count;

	/// <summary>
	/// An out-of-range index returns null instead of throwing.
	/// </summary>
	public TaskCategory GetCategory(int idx)
	{
		if (idx < 0 || idx >= _categories.Count)
			return null;
		return _categories[idx];
	}

	public TaskCategory GetCompletedCategory(int idx)
	{
		if (idx < 0 || idx >= _completedCategories.Count)
			return null;
		return _completedCategories[idx];
	}

	/// <summary>
	/// Builds a fresh filtered list on each call, in snapshot order.
	/// </summary>
	public List<TaskCategory> GetTrackedCategories()
	{
		return _categories.Where(c => c.IsTracked).ToList();
	}

	/// <summary>
	/// On success the reply's Sync snapshot is applied when present, otherwise a full RequestSync
	/// follows. No connection generation is passed here, unlike RequestSync. Returns false on any
	/// failure after showing a toast.
	/// </summary>
	public async Task<bool> CancelQuestAsync(string questKey, int questId)
	{
		var net = NetworkAutoload.Instance;
		if (net == null || !net.IsOpen)
		{
			ToastManager.Instance?.ShowToast("放弃任务", "网络尚未连接，无法放弃该任务", 2f, 0.4f, true);
			return false;
		}

		try
		{
			var request = new QuestCancelRequestDto { QuestId = questId, QuestKey = questKey ?? string.Empty };
			QuestCancelResponseDto response = await net.SendRequestAsync<QuestCancelRequestDto, QuestCancelResponseDto>(
				"quest_cancel_req", request, 5000, default, null);

			if (response != null && response.Success)
			{
				if (response.Sync != null)
					ApplyServerQuests(response.Sync);
				else
					RequestSync();

				ToastManager.Instance?.ShowToast("放弃任务", "已放弃该任务", 2f, 0.4f, true);
				return true;
			}

			// A null response and a response with a blank error both fall back to the generic
			// message.
			string message = string.IsNullOrWhiteSpace(response?.ErrorMessage) ? "当前任务不可放弃" : response.ErrorMessage;
			ToastManager.Instance?.ShowToast("放弃任务", message, 2f, 0.4f, true);
			return false;
		}
		catch (Exception ex)
		{
			GameLog.E($"[TaskRegistry] CancelQuestAsync 异常 quest={questKey}/{questId}: {ex.Message}");
			ToastManager.Instance?.ShowToast("放弃任务", "放弃失败：" + ex.Message, 2f, 0.4f, true);
			return false;
		}
	}

	/// <summary>
	/// Input is trimmed and lowercased before matching, so " Main " maps like "main"; unknown or
	/// null gives an empty label.
	/// </summary>
	public static string ResolveCategoryLabel(string category)
	{
		return (category ?? string.Empty).Trim().ToLowerInvariant() switch
		{
			"main" => "主线",
			"side" => "支线",
			"adventure" => "奇遇",
			"daily" => "日常",
			"weekly" => "周常",
			"dungeon" => "副本",
			_ => string.Empty,
		};
	}

	public static string FormatDecayBadge(string decayTierTag)
	{
		return (decayTierTag ?? string.Empty).Trim().ToLowerInvariant() switch
		{
			"full" => "全额",
			"half" => "50%减半",
			"floor" => "低保",
			_ => string.Empty,
		};
	}

	/// <summary>
	/// Example: 90061 seconds left gives 1 day, 1 hour, 1 minute and 1 second, shown as "1天
	/// 01:01:01". 3661 seconds left gives "01:01:01". Zero or less gives the expired text.
	/// </summary>
	public static string FormatRemainingCountdown(long? expireUnixSec)
	{
		if (!expireUnixSec.HasValue || expireUnixSec.Value <= 0)
			return string.Empty;

		long remaining = expireUnixSec.Value - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		if (remaining <= 0)
			return "已过期";

		long days = remaining / 86400;
		long hours = remaining % 86400 / 3600;
		long minutes = remaining % 3600 / 60;
		long seconds = remaining % 60;
		if (days <= 0)
			return $"{hours:D2}:{minutes:D2}:{seconds:D2}";
		return $"{days}天 {hours:D2}:{minutes:D2}:{seconds:D2}";
	}

	public static bool HasFuzzyCoordHint(TaskCategory cat)
	{
		return cat != null && cat.HasFuzzyCoordHint;
	}

	public bool IsTaskAccepted(string taskId)
	{
		return _acceptedBountyIds.Contains(taskId);
	}

	/// <summary>
	/// Counts only items that are accepted and not yet submitted. The local set is replaced, and
	/// the signal emitted, only when the contents differ, so identical repeated syncs do not
	/// refresh the UI. A null dto or null Items leaves the set unchanged.
	/// </summary>
	public void ApplyDailyBountySync(DailyBountySyncDto dto)
	{
		if (dto?.Items == null)
			return;

		var accepted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (DailyBountyItemDto item in dto.Items)
		{
			if (item != null && !string.IsNullOrWhiteSpace(item.TaskId) && item.Accepted && !item.Submitted)
				accepted.Add(item.TaskId);
		}

		if (_acceptedBountyIds.SetEquals(accepted))
			return;

		_acceptedBountyIds.Clear();
		foreach (string id in accepted)
			_acceptedBountyIds.Add(id);
		EmitSignal(SignalName.TaskRegistryChanged);
	}

	/// <summary>
	/// Emits only when the id is new.
	/// </summary>
	public void SetBountyAccepted(string taskId)
	{
		if (_acceptedBountyIds.Add(taskId))
			EmitSignal(SignalName.TaskRegistryChanged);
	}

	/// <summary>
	/// Reads the flag from the current active list, so a quest id not in that list returns false
	/// even if a flag is stored for it.
	/// </summary>
	public bool IsTracked(int questId)
	{
		return _categories.Find(c => c.QuestId == questId)?.IsTracked ?? false;
	}

	/// <summary>
	/// The flag is stored even when the quest is not in the list yet, so a later snapshot
	/// containing it uses this value. Always emits, even when nothing changed.
	/// </summary>
	public void SetTracked(int questId, bool tracked)
	{
		_trackedState[questId] = tracked;
		TaskCategory cat = _categories.Find(c => c.QuestId == questId);
		if (cat != null)
			cat.IsTracked = tracked;
		EmitSignal(SignalName.TaskRegistryChanged);
	}

	/// <summary>
	/// Id holds the quest id as text, and Author is left empty by ApplyServerQuests.
	/// RemainingMinutes is -1 when there is no deadline.
	/// </summary>
	public record TaskData(string Id, string Author, string BBCodeText, float RemainingMinutes);

	/// <summary>
	/// A mutable display model rebuilt on every snapshot, except IsTracked, which SetTracked
	/// changes in place. Completed entries are always built untracked and not cancellable.
	/// </summary>
	public class TaskCategory
	{
		public int QuestId;
		public string Name;
		public bool IsTracked;
		public bool IsSpecial;
		public Color? SpecialColor;
		public List<TaskData> Tasks;
		public long? ExpireUnixSec;
		public int SortPriority;
		public bool HasFuzzyCoordHint;
		public bool PendingRewardChoice;
		public string QuestKey = string.Empty;
		public string Category = string.Empty;
		public string CategoryLabel = string.Empty;
		public string Status = "in_progress";
		public bool CanCancel = true;
		public string DecayTierTag = string.Empty;
		public string ReplayCodexEntryId = string.Empty;
		public string DetailDescription = string.Empty;
		public string TrackerPrompt = string.Empty;
		public List<string> SubmitNpcKeys = new();
		public List<QuestRewardChoiceOptionDto> RewardChoices = new();
		public List<QuestObjectiveViewDto> CurrentStageObjectives = new();
	}
}
