/*
 * Sends account-level skill unlock reads and writes to the server and, after a successful write,
 * feeds the returned state straight into an open SkillPanel so it updates without waiting for the
 * next refresh. Both calls go through Net(), which notifies the user and returns null when the
 * network is missing or closed.
 */
using Godot;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>
/// 账号功法/奇遇技能解锁客户端。
///
/// 两类功法共用"一份账号级解锁状态":
///   - 生平奇遇 (category="life") : identity → SkillPanel.ApplyLifeForgeStateCore
///   - 修炼   (category="cult" ) : Cult_skills/Cult_skills_extra → ApplyCultivationSyncState
/// </summary>
public static class AccountSkillUnlockClient
{
	private static NetworkAutoload? Net()
	{
		var n = NetworkAutoload.Instance;
		if (n == null)
		{
			Feedback.Emit(FeedbackEvent.Notify, "操作失败", "网络未就绪");
			return null;
		}

		if (!n.IsOpen)
		{
			// A closed connection starts a reconnect, but this request is dropped and the user is
			// asked to retry.
			n.EnsureReconnect();
			Feedback.Emit(FeedbackEvent.Notify, "未连接服务器", "正在自动重连,请稍后再试");
			return null;
		}

		return n;
	}

	/// <summary>拉取解锁状态(targetAccountId=0 表示本人)。</summary>
	public static async Task<GetAccountSkillUnlocksResponseDto?> GetAsync(long targetAccountId = 0)
	{
		var net = Net();
		if (net == null)
		{
			return null;
		}

		// No feedback or caching here; the caller gets the raw response or null.
		return await net.SendRequestAsync<GetAccountSkillUnlocksRequestDto, GetAccountSkillUnlocksResponseDto>(
			"get_account_skill_unlocks_request",
			new GetAccountSkillUnlocksRequestDto { TargetAccountId = targetAccountId });
	}

	/// <summary>
	/// 设置解锁。成功后服务端已回包最新 LifeForge / CultivationSync，
	/// 客户端直接应用到技能面板(否则面板只能等下一次数据刷新才出效果)。
	/// </summary>
	public static async Task<SetAccountSkillUnlockResponseDto?> SetAsync(
		string category, string key, bool all, bool unlocked, int? level = null,
		long targetAccountId = 0)
	{
		var net = Net();
		if (net == null)
		{
			return null;
		}

		var resp = await net.SendRequestAsync<SetAccountSkillUnlockRequestDto, SetAccountSkillUnlockResponseDto>(
			"set_account_skill_unlock_request",
			new SetAccountSkillUnlockRequestDto
			{
				TargetAccountId = targetAccountId,
				Category = category,
				Key = key,
				All = all,
				Unlocked = unlocked,
				Level = level,
			});

		if (resp != null && resp.Success)
		{
			// If the panel is not open, only the UI update is skipped; success feedback is still
			// shown.
			var panel = UIManager.Instance?.GetWindowManager()?.GetPanel<SkillPanel>(SkillPanel.WINDOW_ID);
			if (panel != null)
			{
				// Each part is applied only when the server included it.
				if (resp.LifeForge != null)
				{
					panel.ApplyLifeForge(resp.LifeForge);
				}

				if (resp.CultivationSync != null)
				{
					panel.ApplyCultivationSync(resp.CultivationSync);
				}
			}

			Feedback.Emit(FeedbackEvent.Success, "解锁管理", resp.Reason ?? "解锁状态已更新", "成功");
		}
		else
		{
			// A null response and Success false both end here, using the server's Reason when
			// present.
			Feedback.Emit(FeedbackEvent.Fail, "解锁管理", resp?.Reason ?? "操作失败(看控制台)");
		}

		return resp;
	}
}
