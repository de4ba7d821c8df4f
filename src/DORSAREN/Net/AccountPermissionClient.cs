/*
 * Keeps a process-wide, lock-guarded cache of the account's feature permissions and updates it
 * from three sources: server pushes, replies to the get and set RPCs, and resets tied to a closing
 * connection. Every write goes through _gate, and ApplySnapshot first asks VersionGate whether the
 * (connection generation, receive sequence) pair may be applied, so an older reply cannot
 * overwrite a fresher push. Listeners get a fresh copy and are invoked outside the lock;
 * ApplySnapshot and Reset raise OnSnapshotApplied before PermissionsChanged. The RPC methods
 * capture the session and connection generation before sending, and cache the reply only if both
 * still match afterwards and the target is the own account.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Serialization;

namespace DORSAREN.Net;

/// <summary>
/// 账号级全局功能权限：注册推送、拉取/修改、缓存快照、向其它面板广播。
/// </summary>
public static class AccountPermissionClient
{
	/// <summary>
	/// Guards _permissions and VersionGate together, so the gate decision and the swap of the
	/// dictionary happen as one step.
	/// </summary>
	private static readonly object _gate = new();

	/// <summary>帧序版本闸（Gen 优先 + rxSeq）。</summary>
	private static readonly DORSAREN.Network.AccountPermissionVersionGate VersionGate = new();

	/// <summary>下一场景前仍保留的账号款式权限（其余按面板开关累加并由服务端去重）。</summary>
	private static readonly HashSet<string> JinyiXiangruiKeys = new(StringComparer.Ordinal)
	{
		"aura",
		"footprint",
		"head",
		"lower",
		"mount",
		"pendant",
		"special",
		"suit",
		"upper",
		"war_weapon",
		"weapon",
		"dunhuang_head",
		"dunhuang_suit",
		"garment_color",
		"weapon_color",
		"weapon_style",
		"mount_body_color",
		"mount_head_style",
		"mount_tail_style",
		"mount_head_color",
		"mount_tail_color",
	};

	/// <summary>成就限定坐骑：天赐（m575）、清风长龙不散（m802）、歌良（m533）；下一场景不保留。</summary>
	private static readonly HashSet<string> AchievementLimitedMounts = new(StringComparer.Ordinal)
	{
		"m575",
		"m802",
		"m533",
	};

	/// <summary>
	/// Strips spaces and an optional "mount:" prefix (matched case-insensitively), then lowercases
	/// before lookup: " Mount:M575 " becomes "m575" and matches.
	/// </summary>
	private static bool IsAchievementLimitedMount(string rawMount)
	{
		var m = rawMount.Trim();
		if (m.StartsWith("mount:", StringComparison.OrdinalIgnoreCase))
		{
			m = m["mount:".Length..].Trim();
		}

		return AchievementLimitedMounts.Contains(m.ToLowerInvariant());
	}
	/// <summary>
	/// Replaced wholesale and never mutated, so copies already handed out stay unchanged; starts
	/// from the same null-input result that Reset restores.
	/// </summary>
	private static Dictionary<string, bool> _permissions = AccountFeaturePermissionKeys.ToEffectiveDictionary((string?)null);
	private static NetworkAutoload? _registeredNet;

	/// <summary>权限快照应用后回调面板刷新（字典副本，键固定）。</summary>
	public static Action<IReadOnlyDictionary<string, bool>>? OnSnapshotApplied;

	/// <summary>权限变更广播。</summary>
	public static event Action<IReadOnlyDictionary<string, bool>>? PermissionsChanged;

	/// <summary>当前权限快照副本。</summary>
	public static IReadOnlyDictionary<string, bool> CurrentPermissions
	{
		get
		{
			lock (_gate)
			{
				// Builds a new copy on each read, so callers cannot alter the cache or observe a
				// later swap.
				return new Dictionary<string, bool>(_permissions, StringComparer.Ordinal);
			}
		}
	}

	/// <summary>按 key 判断是否开启。</summary>
	public static bool IsEnabled(string key)
	{
		lock (_gate)
		{
			return AccountFeaturePermissionKeys.IsEnabled(_permissions, key);
		}
	}

	/// <summary>生成拒绝权限时的提示文案。</summary>
	public static string BuildDenyHint(string key)
	{
		var name = AccountFeaturePermissionKeys.GetDisplayName(key);
		return $"账号权限【{name}】未开启，请先在 F2「账号权限」页签开启";
	}

	/// <summary>当前选择是否包含进衣/想睿权限（成就限定坐骑除外）。</summary>
	public static bool HasActiveJinyiOrXiangrui(IReadOnlyDictionary<string, string>? selection)
	{
		// Null or empty selection means nothing is active.
		if (selection == null || selection.Count == 0)
		{
			return false;
		}

		// Returns true at the first slot whose key is in JinyiXiangruiKeys and whose trimmed value
		// is neither empty nor "0"; a "mount" slot holding an achievement-limited mount is
		// skipped. For example {mount: "mount:m802"} gives false, {mount: "m100"} gives true, and
		// keys outside the set are ignored.
		foreach (var pair in selection)
		{
			if (!JinyiXiangruiKeys.Contains(pair.Key))
			{
				continue;
			}

			var value = (pair.Value ?? string.Empty).Trim();
			if (value.Length == 0 || value == "0")
			{
				continue;
			}

			if (string.Equals(pair.Key, "mount", StringComparison.Ordinal)
			    && IsAchievementLimitedMount(value))
			{
				continue;
			}

			return true;
		}

		return false;
	}

	/// <summary>注册 <c>account_permissions_push</c> 推送（幂等）。</summary>
	public static void EnsurePushHandlersRegistered()
	{
		var net = NetworkAutoload.Instance;
		if (net == null)
		{
			return;
		}

		// Skips only when this exact instance is already registered and still valid; a new or
		// freed NetworkAutoload gets the handler registered again.
		if (ReferenceEquals(_registeredNet, net) && GodotObject.IsInstanceValid(net))
		{
			return;
		}

		net.RegisterPushHandler<AccountPermissionsPushDto>(
			"account_permissions_push",
			OnPermissionsPush);
		_registeredNet = net;
		GameLog.D("[AccountPermissionClient] 已注册 account_permissions_push 推送");
	}

	/// <summary>应用服务端权限快照（不触发 RPC）。</summary>
	public static void ApplySnapshot(IReadOnlyDictionary<string, bool>? permissions,
		long connGen = 0L, long rxSeq = 0L)
	{
		Dictionary<string, bool> snapshot;
		lock (_gate)
		{
			// 旧代迟到快照不得顶掉当前连接推送（与帧序闸一致）。
			if (connGen > 0 && rxSeq > 0 && !VersionGate.TryAccept(connGen, rxSeq))
			{
				GameLog.D($"[AccountPermissionClient] 忽略乱序旧权限快照 · connGen={connGen} rxSeq={rxSeq}");
				return;
			}

			// Reached when either ordering value is 0, which bypasses the gate, or when the gate
			// accepted the pair; the input is normalized through ToEffectiveDictionary before it
			// is stored.
			_permissions = AccountFeaturePermissionKeys.ToEffectiveDictionary(permissions);
			snapshot = new Dictionary<string, bool>(_permissions, StringComparer.Ordinal);
		}

		// Callbacks run after the lock is released, so handlers that read CurrentPermissions do
		// not run under _gate; both receive the same copy.
		OnSnapshotApplied?.Invoke(snapshot);
		PermissionsChanged?.Invoke(snapshot);
	}

	/// <summary>清空权限快照（每连接默认全开）。</summary>
	public static void Reset()
	{
		Dictionary<string, bool> snapshot;
		lock (_gate)
		{
			// Clears ordering state in the same lock as the permissions so the two cannot
			// disagree.
			VersionGate.Reset();
			_permissions = AccountFeaturePermissionKeys.ToEffectiveDictionary((string?)null);
			snapshot = new Dictionary<string, bool>(_permissions, StringComparer.Ordinal);
		}

		OnSnapshotApplied?.Invoke(snapshot);
		PermissionsChanged?.Invoke(snapshot);
	}

	/// <summary>
	/// closePeer 单写者中段：闸与权限快照在同一锁内判定并重置；事件留待锁外
	/// <see cref="EmitPermissionsChanged"/>。
	/// </summary>
	public static bool TryResetStateIfOwnedByConnectionGen(
		long closedPeerGen,
		out Dictionary<string, bool>? resetCopy)
	{
		lock (_gate)
		{
			// Resets only when the gate accepts the closed peer's generation; otherwise the
			// current state is kept and the method returns false with a null copy.
			if (!VersionGate.TryResetIfOwnedByOrBefore(closedPeerGen))
			{
				resetCopy = null;
				return false;
			}

			var snap = AccountFeaturePermissionKeys.ToEffectiveDictionary((string?)null);
			_permissions = snap;
			// The caller gets a copy, so the stored dictionary is never exposed.
			resetCopy = new Dictionary<string, bool>(snap, StringComparer.Ordinal);
			return true;
		}
	}

	/// <summary>锁外发 PermissionsChanged（闭代中段与 <see cref="Reset"/> 共用）。</summary>
	public static void EmitPermissionsChanged(IReadOnlyDictionary<string, bool>? snapshot)
	{
		// A null snapshot, as from a refused reset, means nothing to announce.
		if (snapshot == null)
		{
			return;
		}

		// Copies again so listeners never share the caller's dictionary.
		PermissionsChanged?.Invoke(
			new Dictionary<string, bool>(snapshot, StringComparer.Ordinal));
	}

	/// <summary>
	/// Socket 关闭单写者：闸判定后重置快照与 PermissionsChanged。
	/// </summary>
	/// <param name="invokeSnapshotAppliedCallback">
	/// true 时锁外顺序 <see cref="OnSnapshotApplied"/> → <see cref="PermissionsChanged"/>；
	/// false 时仅 <see cref="EmitPermissionsChanged"/>。
	/// </param>
	public static bool TryResetIfOwnedByConnectionGen(
		long closedPeerGen,
		bool invokeSnapshotAppliedCallback = true)
	{
		Dictionary<string, bool>? resetCopy;
		// Notifications run only after the state method has left the lock.
		if (!TryResetStateIfOwnedByConnectionGen(closedPeerGen, out resetCopy) || resetCopy == null)
		{
			return false;
		}

		if (invokeSnapshotAppliedCallback)
		{
			OnSnapshotApplied?.Invoke(resetCopy);
		}

		EmitPermissionsChanged(resetCopy);
		return true;
	}

	private static void OnPermissionsPush(AccountPermissionsPushDto? push)
	{
		if (push == null)
		{
			return;
		}

		var net = NetworkAutoload.Instance;
		// Taken at dispatch time to identify the frame carrying this push; both fall back to 0
		// without a network instance, which makes ApplySnapshot skip the gate.
		var pushConnGen = net?.CurrentPushConnGen ?? 0L;
		var pushRxSeq = net?.CurrentPushRxSeq ?? 0L;
		GameLog.D($"[AccountPermissionClient] 收到 account_permissions_push · count={push.Permissions?.Count ?? 0} gen={pushConnGen} rxSeq={pushRxSeq}");
		// 与 LoginAck 同阶段（两步握手 pending 中不得落盘）；帧序仍由 ApplySnapshot 闸门裁决。
		var store = ClientStore.Instance;
		if (store != null)
		{
			// The captured gen and rxSeq travel inside the closure, so a buffered push is still
			// ordered by its own frame when it finally runs.
			store.DispatchOrBufferLoginPush(
				() => ApplySnapshot(push.Permissions, pushConnGen, pushRxSeq),
				coveredByLoginSnapshot: false);
		}
		else
		{
			ApplySnapshot(push.Permissions, pushConnGen, pushRxSeq);
		}
	}

	private static bool IsSelfAccount(long targetAccountId)
	{
		var self = ClientStore.Instance?.AccountId;
		// Zero or negative targets mean the own account; a positive target must equal the stored
		// AccountId, so with no store or id it counts as another account.
		return targetAccountId <= 0 || (self.HasValue && self.Value == targetAccountId);
	}

	/// <summary>账号级权限 RPC：返回可解码 payload + rxSeq。</summary>
	private static async Task<(TResp? Response, long RxSeq)> SendOrderedPermissionRequestAsync<TReq, TResp>(
		NetworkAutoload net,
		string msgType,
		TReq req,
		long reqConnGen)
		where TReq : class
		where TResp : class
	{
		// Bound to the requesting connection's generation with a 5000 ms timeout.
		var resp = await net.SendRequestRawAsync(msgType, req, timeoutMs: 5000, requiredConnectionGen: reqConnGen);
		if (resp == null)
		{
			return (null, 0L);
		}

		// The receive sequence is consumed before error parsing, so an error reply still returns
		// its rxSeq; (null, 0) only when no response came back.
		var rxSeq = net.ConsumePermissionResponseRxSeq(reqConnGen, resp.Seq);
		if (NetworkAutoload.TryParseError(resp, out var perr, out var pmsg))
		{
			GameLog.W($"[AccountPermissionClient] RPC 错误 · reqType={msgType} code={perr} msg={pmsg}");
			return (null, rxSeq);
		}

		return (NetworkSerializer.DeserializePayload<TResp>(resp.Payload), rxSeq);
	}

	/// <summary>拉取账号权限并缓存（本人）。非本人仍经服务端鉴权，API 可用于查看子账号。</summary>
	public static async Task<GetAccountPermissionsResponseDto?> GetPermissionsAsync(long targetAccountId = 0)
	{
		EnsurePushHandlersRegistered();
		var net = NetworkAutoload.Instance;
		if (net == null || !net.IsOpen)
		{
			return null;
		}

		// Session and connection generation are captured before the await; afterwards the reply is
		// cached only if it succeeded, targets the own account, and the same session and
		// still-open connection are current, so a reply arriving after relogin or reconnect is
		// returned but not cached.
		var reqSnap = RuntimeDataStore.CaptureSessionSnapshot();
		var reqConnGen = net.ClientConnectionGen;

		var (resp, rxSeq) = await SendOrderedPermissionRequestAsync<GetAccountPermissionsRequestDto, GetAccountPermissionsResponseDto>(
			net,
			"get_account_permissions_request",
			new GetAccountPermissionsRequestDto { TargetAccountId = targetAccountId },
			reqConnGen);

		if (resp != null && resp.Success && IsSelfAccount(targetAccountId)
		    && RuntimeDataStore.IsCurrentSession(reqSnap))
		{
			var nowNet = NetworkAutoload.Instance;
			if (nowNet != null && nowNet.IsOpen && nowNet.ClientConnectionGen == reqConnGen)
			{
				ApplySnapshot(resp.Permissions, reqConnGen, rxSeq);
			}
		}

		// Returned even when not cached, as when viewing another account.
		return resp;
	}

	/// <summary>设置单项权限。</summary>
	public static async Task<SetAccountPermissionResponseDto?> SetPermissionAsync(string key, bool enabled,
		long targetAccountId = 0)
	{
		// Same capture-then-verify flow as GetPermissionsAsync; resp.Permissions replaces the
		// whole cache through ApplySnapshot, not just the changed key.
		EnsurePushHandlersRegistered();
		var net = NetworkAutoload.Instance;
		if (net == null || !net.IsOpen)
		{
			return null;
		}

		var reqSnap = RuntimeDataStore.CaptureSessionSnapshot();
		var reqConnGen = net.ClientConnectionGen;

		var (resp, rxSeq) = await SendOrderedPermissionRequestAsync<SetAccountPermissionRequestDto, SetAccountPermissionResponseDto>(
			net,
			"set_account_permission_request",
			new SetAccountPermissionRequestDto
			{
				TargetAccountId = targetAccountId,
				Key = key,
				All = false,
				Enabled = enabled,
			},
			reqConnGen);

		if (resp != null && resp.Success && IsSelfAccount(targetAccountId)
		    && RuntimeDataStore.IsCurrentSession(reqSnap))
		{
			var nowNet = NetworkAutoload.Instance;
			if (nowNet != null && nowNet.IsOpen && nowNet.ClientConnectionGen == reqConnGen)
			{
				ApplySnapshot(resp.Permissions, reqConnGen, rxSeq);
			}
		}

		return resp;
	}

	/// <summary>全开 / 全关。</summary>
	public static async Task<SetAccountPermissionResponseDto?> SetAllPermissionsAsync(bool enabled,
		long targetAccountId = 0)
	{
		EnsurePushHandlersRegistered();
		var net = NetworkAutoload.Instance;
		if (net == null || !net.IsOpen)
		{
			return null;
		}

		var reqSnap = RuntimeDataStore.CaptureSessionSnapshot();
		var reqConnGen = net.ClientConnectionGen;

		// All = true with no Key asks the server to set every permission to enabled at once.
		var (resp, rxSeq) = await SendOrderedPermissionRequestAsync<SetAccountPermissionRequestDto, SetAccountPermissionResponseDto>(
			net,
			"set_account_permission_request",
			new SetAccountPermissionRequestDto
			{
				TargetAccountId = targetAccountId,
				All = true,
				Enabled = enabled,
			},
			reqConnGen);

		if (resp != null && resp.Success && IsSelfAccount(targetAccountId)
		    && RuntimeDataStore.IsCurrentSession(reqSnap))
		{
			var nowNet = NetworkAutoload.Instance;
			if (nowNet != null && nowNet.IsOpen && nowNet.ClientConnectionGen == reqConnGen)
			{
				ApplySnapshot(resp.Permissions, reqConnGen, rxSeq);
			}
		}

		return resp;
	}
}
