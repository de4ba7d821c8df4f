/*
 * Static admin shortcuts that grant a skill by name, one to the leader and one to a pet. Each
 * first refuses the three sect, trait and artifact source types, or a positive sect-category
 * check, with a warning and sends nothing. Otherwise it sends an admin request through ClientStore
 * with header req_type=add_skill and the skill name in the payload, then logs success or the
 * returned error. The pet variant must find a positive pet id first: the stored pet, or else the
 * first pet in the admin list reply. Any exception is caught and logged as a warning, so callers
 * never see a throw.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Data;
using DORSAREN.UI.OfficialKit;

// First-commit version of the admin quick skill grants of EncyclopediaPanel.TablesAndCells.cs: they call ClientStore.SendAdminRequestAsync,
// AdminItemRequestPath/AdminItemListPath, ClientStore.Pet and SkillEncyclopediaFactory, which exist nowhere. The kept
// methods call GrantLeaderSkillAsync/GrantActivePetSkillAsync (EncyclopediaPanel.GrantsAndPetDetail.cs). Kept out of the build (see README).
public partial class EncyclopediaPanel : BasePanel
{
	private static async Task AdminQuickGrantLeaderSkillAsync(string skillName, int skillId, string sourceType)
	{
		try
		{
			if (sourceType is "师门祖技" or "召唤兽特性" or "神器技能"
				|| SkillEncyclopediaFactory.IsMenpaiSkillCategory(SkillEncyclopediaSource.States))
			{
				GameLog.W($"[百科·快点·禁] 系分 sourceType={sourceType ?? "(目录)"}·师门/特性技能禁止领取赋能· {skillName} · {(string.IsNullOrEmpty(sourceType) ? "目录 id_path 匹配" : "『手·召唤兽特性/神器技能 禁止自增·公版强制执行题奆师门同纲」")}");
				return;
			}

			GameLog.I($"[百科·快点] 右键·请求.send adminsend item(skillName={skillName}|req_type=add_skill) · {skillName}#{skillId}");
			// The result is an error string, and null or empty means the request was accepted;
			// this is tested below to choose the log line.
			var err = await ClientStore.Instance.SendAdminRequestAsync(ClientStore.AdminItemRequestPath, null, true,
				header => header["req_type"] = "add_skill",
				payload => payload["skillName"] = skillName);
			GameLog.I(string.IsNullOrEmpty(err)
				? $"[百科·快点] request.send ok(AdminSkillGrant#1003616) · {skillName}"
				: $"[百科·快点] request.send 拒網回敞: {err} · {skillName}#{skillId}");
		}
		catch (Exception ex)
		{
			GameLog.W($"[百科·快点] 右键赋能群 [ {skillName}#{skillId} ] 失败: {ex.Message}");
		}
	}

	/// <summary>召唤兽技能=赋能当前出征宝宝;师门/召唤兽特性/神器技能 禁止。</summary>
	private static async Task AdminQuickGrantActivePetSkillAsync(string skillName, int skillId, string sourceType)
	{
		try
		{
			if (sourceType is "师门祖技" or "召唤兽特性" or "神器技能"
				|| SkillEncyclopediaFactory.IsMenpaiSkillCategory(SkillEncyclopediaSource.States))
			{
				GameLog.W($"[百科·赋能·禁] 系分 sourceType={sourceType ?? "(目录)"}·师门/特性技能禁止自给赋能· {skillName} · {(string.IsNullOrEmpty(sourceType) ? "目录 id_path 匹配" : "『手·召唤兽特性/神器技能 禁止自增」")}");
				return;
			}

			GameLog.I($"[百科·赋能] 右键·请求.send adminsend item(skillName={skillName}|req_type=add_skill) · {skillName}#{skillId}");
			var ps = ClientStore.Instance;
			// A missing store or pet gives 0, which the checks below treat as having no pet.
			var petId = ps?.Pet?.IdValue ?? 0L;
			if (petId <= 0)
			{
				// Fallback: request the admin list and take the id of the first pet in its
				// payload; any shape mismatch along the way leaves petId at 0.
				var list = await ClientStore.Instance.SendAdminRequestAsync(ClientStore.AdminItemListPath);
				var pl = list?["payload"] as System.Collections.Generic.Dictionary<string, object>;
				if (pl?["pets"] is System.Collections.Generic.IList<object> pets && pets.Count > 0
				                                                               && pets[0] is System.Collections.Generic.Dictionary<string, object> pet0
				                                                               && pet0.TryGetValue("id", out var pidObj))
				{
					// Convert.ToInt64 accepts boxed integers or numeric strings; a non-numeric
					// value throws, and the outer catch logs it.
					petId = System.Convert.ToInt64(pidObj);
				}
			}

			// Still no positive id after the fallback, so stop without sending a grant.
			if (petId <= 0)
			{
				GameLog.W("[百科·赋能] adminpet 无出征宝宝·AdminGivePetSkill 终止");
				return;
			}

			var err = await ClientStore.Instance.SendAdminRequestAsync(ClientStore.AdminItemRequestPath, null, true,
				header => header["req_type"] = "add_skill",
				payload =>
				{
					payload["skillName"] = skillName;
					// Unlike the leader grant, the payload also carries the resolved petId and
					// target=pet.
					payload["petId"] = petId;
					payload["target"] = "pet";
				});
			GameLog.I(string.IsNullOrEmpty(err)
				? $"[百科·赋能] request.send ok(AdminGivePetSkill#912001) pet={petId} · {skillName}"
				: $"[百科·赋能] request.send 拒網回敞: {err} · {skillName}#{skillId}");
		}
		catch (Exception ex)
		{
			GameLog.W($"[百科·赋能] 右键赋能 [ {skillName}#{skillId} ] 失败: {ex.Message}");
		}
	}
}
