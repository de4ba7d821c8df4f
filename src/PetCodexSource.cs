/*
 * Builds and caches a pet codex from two JSON texts passed to Init: a summon-model table keyed by
 * name, and a pets table holding per-name skill lists, aptitude caps, growth tiers and star
 * blessings. All parses lazily on first use. It loads the pets-table lookups into static fields,
 * creates one PetCodexEntry per summon model, and then rewrites stats and flags for non-summon,
 * boss and child entries. Get, Filter, CodexList and TryGetStarStage each call All first, so
 * callers only need to call Init beforehand; Init clears every cache so the next call rebuilds.
 * Separately, a lock-guarded token map and the skill-name helpers map low-tier skills to their 高级
 * and 超级 forms, so carried skills can be matched against cifu pools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN;

public static class PetCodexSource
{
	/// <summary>
	/// Raw summon-model JSON from Init. When it is empty, All logs an error and returns an empty
	/// list.
	/// </summary>
	private static string _summonText;

	/// <summary>
	/// Raw pets JSON from Init. LoadPetSkills, LoadPetMagicSkills, LoadStarBlessings, LoadPetApt
	/// and LoadPetGrowth each parse it again on their own.
	/// </summary>
	private static string _petsText;

	/// <summary>
	/// Per-name aptitude arrays from LoadPetApt. They are kept after All so TryGetStarStage can
	/// look up star-stage names that have no codex entry.
	/// </summary>
	private static Dictionary<string, int[]> _petApt;

	private static Dictionary<string, double[]> _petGrowth;

	private static Dictionary<string, string[]> _petSkills;

	private static Dictionary<string, string[]> _petMagic;

	/// <summary>
	/// Per-name joined skill text for the 物理 (silver) and 法术 (magic) blessing branches.
	/// </summary>
	private static Dictionary<string, (string silver, string magic)> _starBlessings;

	/// <summary>
	/// The same two branches as slot entries, which keep the official id and description.
	/// </summary>
	private static Dictionary<string, (PetCifuSkillEntry[] silver, PetCifuSkillEntry[] magic)> _starCifuMap;

	/// <summary>
	/// Null means the codex has not been built yet. Init resets it to null, and All sets it before
	/// parsing, so a failed parse still leaves an empty list.
	/// </summary>
	private static List<PetCodexEntry> _all;

	private static Dictionary<string, PetCodexEntry> _byName;

	/// <summary>
	/// Filled only as a side effect of LoadPetSkills; _petMustHaveMagic is filled the same way by
	/// LoadPetMagicSkills. Both must have run before All resolves MustHave.
	/// </summary>
	private static Dictionary<string, HashSet<string>> _petMustHave;

	private static Dictionary<string, HashSet<string>> _petMustHaveMagic;

	/// <summary>
	/// Guards _codexEntryTokens: SetCodexEntryTokens swaps the whole dictionary under it, and Merge
	/// and TryGet read or write it under it.
	/// </summary>
	private static readonly object _tokenGate = new object();

	private static Dictionary<string, string> _codexEntryTokens = new Dictionary<string, string>(StringComparer.Ordinal);

	/// <summary>
	/// Maps each unprefixed low-tier skill name to its 高级 form. Neither the 高级 nor the 超级 names are
	/// keys.
	/// </summary>
	private static readonly Dictionary<string, string> ZishuLowToHigh = new Dictionary<string, string>
	{
		["夜战"] = "高级夜战",
		["反击"] = "高级反击",
		["反震"] = "高级反震",
		["吸血"] = "高级吸血",
		["连击"] = "高级连击",
		["飞行"] = "高级飞行",
		["隐身"] = "高级隐身",
		["感知"] = "高级感知",
		["再生"] = "高级再生",
		["冥思"] = "高级冥思",
		["驱鬼"] = "高级驱鬼",
		["毒"] = "高级毒",
		["慧根"] = "高级慧根",
		["必杀"] = "高级必杀",
		["幸运"] = "高级幸运",
		["精神集中"] = "高级精神集中",
		["神迹"] = "高级神迹",
		["招架"] = "高级招架",
		["永恒"] = "高级永恒",
		["敏捷"] = "高级敏捷",
		["否定信仰"] = "高级否定信仰",
		["魔之心"] = "高级魔之心",
		["偷袭"] = "高级偷袭",
		["奔雷咒"] = "高级奔雷咒",
		["泰山压顶"] = "高级泰山压顶",
		["水漫金山"] = "高级水漫金山",
		["地狱烈火"] = "高级地狱烈火",
		["雷属性吸收"] = "高级雷属性吸收",
		["土属性吸收"] = "高级土属性吸收",
		["水属性吸收"] = "高级水属性吸收",
		["火属性吸收"] = "高级火属性吸收",
		["强力"] = "高级强力",
		["防御"] = "高级防御",
		["进击必杀"] = "高级进击必杀",
		["进击法暴"] = "高级进击法暴",
		["遗志"] = "高级遗志",
		["法术连击"] = "高级法术连击",
		["法术暴击"] = "高级法术暴击",
		["法术波动"] = "高级法术波动",
		["壁垒击破"] = "高级壁垒击破",
		["法术抵抗"] = "高级法术抵抗",
		["盾气"] = "高级盾气",
		["合纵"] = "高级合纵",
		["金蝉蜕壳"] = "高级金蝉蜕壳",
		["烈火精通"] = "高级烈火精通",
		["雷击精通"] = "高级雷击精通",
		["水攻精通"] = "高级水攻精通",
		["落岩精通"] = "高级落岩精通"
	};

	/// <summary>
	/// Every 高级 name. It is used to recognise names that are already high-tier and to validate
	/// 超级-to-高级 conversions.
	/// </summary>
	private static readonly HashSet<string> ZishuHighSet = new HashSet<string>(ZishuLowToHigh.Values);

	/// <summary>
	/// Replaces the token map with a private ordinal copy, so later changes to the caller's
	/// dictionary are not seen. Null clears the map. Unlike Merge, blank keys or values are not
	/// filtered out.
	/// </summary>
	public static void SetCodexEntryTokens(IReadOnlyDictionary<string, string> tokens)
	{
		lock (_tokenGate)
		{
			_codexEntryTokens = ((tokens != null) ? new Dictionary<string, string>(tokens, StringComparer.Ordinal) : new Dictionary<string, string>(StringComparer.Ordinal));
		}
	}

	/// <summary>
	/// Adds or overwrites tokens key by key and skips any pair whose key or value is blank. Null or
	/// empty input returns without taking the lock.
	/// </summary>
	public static void MergeCodexEntryTokens(IReadOnlyDictionary<string, string> tokens)
	{
		if (tokens == null || tokens.Count == 0)
		{
			return;
		}
		lock (_tokenGate)
		{
			foreach (KeyValuePair<string, string> token in tokens)
			{
				if (!string.IsNullOrWhiteSpace(token.Key) && !string.IsNullOrWhiteSpace(token.Value))
				{
					_codexEntryTokens[token.Key] = token.Value;
				}
			}
		}
	}

	public static bool TryGetCodexEntryToken(string modelOrName, out string token)
	{
		token = string.Empty;
		if (string.IsNullOrWhiteSpace(modelOrName))
		{
			return false;
		}
		// Only the lookup key is trimmed, so " X " finds a token stored under "X". A stored empty
		// value is treated as missing.
		string key = modelOrName.Trim();
		lock (_tokenGate)
		{
			if (_codexEntryTokens.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value))
			{
				token = value;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Example: "连击" becomes "高级连击" through the table. "超级连击" becomes "高级连击" because that name is
	/// in ZishuHighSet. "高级连击" is not a key, so it falls through unchanged, and so does an unknown
	/// "超级" name. Null or empty gives "".
	/// </summary>
	public static string NormalizeHighSkillName(string skillName)
	{
		if (string.IsNullOrEmpty(skillName))
		{
			return "";
		}
		if (ZishuLowToHigh.TryGetValue(skillName, out var value))
		{
			return value;
		}
		if (skillName.StartsWith("超级", StringComparison.Ordinal))
		{
			string text = "高级" + skillName.Substring(2);
			if (ZishuHighSet.Contains(text))
			{
				return text;
			}
		}
		return skillName;
	}

	/// <summary>
	/// Normalizes first, so "连击", "高级连击" and "超级连击" all give "超级连击". A name outside the table, such
	/// as "ABC", simply gets the prefix and becomes "超级ABC".
	/// </summary>
	public static string ToSuperSkillName(string skillName)
	{
		if (string.IsNullOrEmpty(skillName))
		{
			return "";
		}
		string text = NormalizeHighSkillName(skillName);
		if (!text.StartsWith("高级", StringComparison.Ordinal))
		{
			return "超级" + text;
		}
		return "超级" + text.Substring(2);
	}

	/// <summary>
	/// A pool item matches on the exact name, or, when the carried skill belongs to a tier family,
	/// on the same normalized name. Carried "连击" therefore matches a pool item named "高级连击" or
	/// "超级连击". The returned name is the 超级 form of the carried skill, not of the pool item.
	/// </summary>
	public static bool TryMatchCarriedCifu(string carriedSkill, IReadOnlyList<PetCifuSkillEntry> cifuPool, out string superSkillName)
	{
		superSkillName = "";
		if (string.IsNullOrEmpty(carriedSkill) || cifuPool == null || cifuPool.Count == 0)
		{
			return false;
		}
		string normalized = NormalizeHighSkillName(carriedSkill);
		// Tiered is true when the carried name is a low-tier key or when it normalizes to a known
		// 高级 name.
		bool tiered = ZishuLowToHigh.ContainsKey(carriedSkill) || ZishuHighSet.Contains(normalized);
		foreach (PetCifuSkillEntry item in cifuPool)
		{
			// Null items, OfficialId 56230, empty names and "未明之赐" are skipped, so placeholder
			// slots never match.
			if (!(item == null) && item.OfficialId != 56230 && !string.IsNullOrEmpty(item.Name) && !string.Equals(item.Name, "未明之赐", StringComparison.Ordinal) && (item.Name == carriedSkill || (tiered && NormalizeHighSkillName(item.Name) == normalized)))
			{
				superSkillName = ToSuperSkillName(carriedSkill);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Mirrors TryMatchCarriedCifu from the cifu side: the tier family is worked out from the cifu
	/// name, and any single carried skill in that family, or with the same exact name, unlocks it.
	/// A null or empty carried list returns false.
	/// </summary>
	public static bool IsCifuUnlocked(PetCifuSkillEntry cifu, IReadOnlyList<string> carriedSkills)
	{
		if (cifu == null || cifu.OfficialId == 56230 || string.IsNullOrEmpty(cifu.Name) || string.Equals(cifu.Name, "未明之赐", StringComparison.Ordinal) || carriedSkills == null)
		{
			return false;
		}
		string normalized = NormalizeHighSkillName(cifu.Name);
		bool tiered = ZishuLowToHigh.ContainsKey(cifu.Name) || ZishuHighSet.Contains(normalized);
		foreach (string carriedSkill in carriedSkills)
		{
			if (!string.IsNullOrEmpty(carriedSkill) && (carriedSkill == cifu.Name || (tiered && NormalizeHighSkillName(carriedSkill) == normalized)))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Resets every parsed cache so the next All reparses the new texts. The token map is left
	/// untouched. The log reports the two text lengths and shows 0 for null.
	/// </summary>
	public static void Init(string summonModelsJson, string petsJson)
	{
		_summonText = summonModelsJson;
		_petsText = petsJson;
		_all = null;
		_byName = null;
		_petApt = null;
		_petGrowth = null;
		_petSkills = null;
		_petMagic = null;
		_starBlessings = null;
		_starCifuMap = null;
		_petMustHave = null;
		_petMustHaveMagic = null;
		GameLog.D($"[PetCodexSource] Init 注入 · summon={summonModelsJson?.Length ?? 0}B codex={petsJson?.Length ?? 0}B");
	}

	/// <summary>
	/// Returns the cached list when it exists. Otherwise the pets-table lookups are loaded first,
	/// and each property of the summon JSON root becomes one entry, in JSON order.
	/// </summary>
	public static IReadOnlyList<PetCodexEntry> All()
	{
		if (_all != null)
		{
			return _all;
		}
		// Both caches are assigned before parsing. Any failure therefore still leaves non-null,
		// possibly partial caches, and later calls return them until Init is called again.
		_all = new List<PetCodexEntry>();
		_byName = new Dictionary<string, PetCodexEntry>();
		if (string.IsNullOrEmpty(_summonText))
		{
			GameLog.E("[PetCodexSource] 未注入 summon_models(须登录后 StaticDataClient.PullPetCatalog → Init)· 返空");
			return _all;
		}
		try
		{
			using JsonDocument jsonDocument = JsonDocument.Parse(_summonText);
			// These loaders also fill _petMustHave and _petMustHaveMagic, which the loop reads
			// through ResolveByName, so this order has to stay.
			Dictionary<string, string[]> petSkills = LoadPetSkills();
			Dictionary<string, double[]> petGrowth = LoadPetGrowth();
			Dictionary<string, string[]> petMagic = LoadPetMagicSkills();
			// LoadStarBlessings has no catch of its own. If it throws, control jumps to the catch
			// below before the fields are assigned or any entry is added.
			var (starBlessings, starCifuMap) = LoadStarBlessings();
			Dictionary<string, int[]> petApt = LoadPetApt();
			_petSkills = petSkills;
			_petGrowth = petGrowth;
			_petMagic = petMagic;
			_starBlessings = starBlessings;
			_starCifuMap = starCifuMap;
			_petApt = petApt;
			foreach (JsonProperty item in jsonDocument.RootElement.EnumerateObject())
			{
				// Apt read here from the summon JSON is only a fallback. ResolveByName replaces it
				// whenever the pets table has aptitudes for this name.
				PetCodexEntry petCodexEntry = new PetCodexEntry
				{
					Name = item.Name,
					Model = GetStr(item.Value, "模型") ?? item.Name,
					DisplayName = item.Name,
					Desc = GetStr(item.Value, "描述") ?? "",
					Category = GetStr(item.Value, "类别") ?? "其他",
					DataPending = GetBool(item.Value, "数据待补"),
					NoResource = GetBool(item.Value, "资源缺失"),
					CatalogOnly = GetBool(item.Value, "仅图鉴"),
					StarLevel = GetInt(item.Value, "星级"),
					AliasName = GetStr(item.Value, "_原名"),
					ReqLevel = GetInt(item.Value, "参战等级"),
					Index = _all.Count,
					Apt = new int[6]
					{
						GetInt(item.Value, "攻击资质"),
						GetInt(item.Value, "防御资质"),
						GetInt(item.Value, "体力资质"),
						GetInt(item.Value, "法力资质"),
						GetInt(item.Value, "速度资质"),
						GetInt(item.Value, "躲闪资质")
					}
				};
				// An "_原名" value redirects every pets-table lookup. Without one, an entry named
				// "进阶X" looks up "进阶X" and then, through ResolveByName, "X".
				string tableKey = petCodexEntry.AliasName ?? item.Name;
				petCodexEntry.Apt = ResolveByName(petApt, tableKey, petCodexEntry.Apt);
				petCodexEntry.Growth = ResolveByName(petGrowth, tableKey, Array.Empty<double>());
				petCodexEntry.Skills = ResolveByName(petSkills, tableKey, Array.Empty<string>());
				petCodexEntry.SkillsMagic = ResolveByName(petMagic, tableKey, Array.Empty<string>());
				// Each entry gets a fresh empty set as its fallback, so entries never share one
				// mutable set.
				petCodexEntry.MustHave = ResolveByName(_petMustHave, tableKey, new HashSet<string>());
				petCodexEntry.MustHaveMagic = ResolveByName(_petMustHaveMagic, tableKey, new HashSet<string>());
				if (starBlessings.TryGetValue(tableKey, out var blessing))
				{
					petCodexEntry.StarBlessing = blessing.silver;
					petCodexEntry.StarBlessingMagic = blessing.magic;
				}
				if (starCifuMap.TryGetValue(tableKey, out var cifu))
				{
					petCodexEntry.StarCifu = cifu.silver;
					petCodexEntry.StarCifuMagic = cifu.magic;
				}
				// IsNpc copies NoResource before the non-summon branch may clear it.
				petCodexEntry.IsNpc = petCodexEntry.NoResource;
				petCodexEntry.IsShenshou = petCodexEntry.Category.Contains("神兽");
				// Non-summon entries are marked as bosses and have all stats, skills and flags
				// wiped. Star blessings are not wiped.
				bool nonSummon = IsNonSummonCatalogEntry(petCodexEntry);
				petCodexEntry.IsBoss = petCodexEntry.Category == "其他" || nonSummon;
				if (nonSummon)
				{
					petCodexEntry.NoResource = false;
					petCodexEntry.IsNpc = false;
					petCodexEntry.DataPending = false;
					petCodexEntry.Apt = new int[6];
					petCodexEntry.Growth = Array.Empty<double>();
					petCodexEntry.ReqLevel = 0;
					petCodexEntry.Skills = Array.Empty<string>();
					petCodexEntry.SkillsMagic = Array.Empty<string>();
					petCodexEntry.MustHave = new HashSet<string>();
					petCodexEntry.MustHaveMagic = new HashSet<string>();
				}
				else if (petCodexEntry.IsBoss && !InRoster(petGrowth, item.Name) && !InRoster(petGrowth, tableKey))
				{
					petCodexEntry.Apt = new int[6];
					petCodexEntry.Growth = Array.Empty<double>();
					petCodexEntry.ReqLevel = 0;
				}
				// NoAvatar can only be true while NoResource is still set. HasAvatarResource's
				// last check sees only entries already added to _byName.
				petCodexEntry.NoAvatar = petCodexEntry.NoResource && !HasAvatarResource(petCodexEntry.Model);
				if (petCodexEntry.NoAvatar && petCodexEntry.Category == "普通召唤兽")
				{
					petCodexEntry.Category = "其他";
				}
				// The child override runs last, so it wins over every earlier category and flag
				// decision.
				if (petCodexEntry.Category == "孩子" || OfficialSummonCosmetics.IsChild(petCodexEntry.Name))
				{
					petCodexEntry.Category = "孩子";
					petCodexEntry.Apt = new int[6];
					petCodexEntry.Growth = Array.Empty<double>();
					petCodexEntry.Skills = Array.Empty<string>();
					petCodexEntry.SkillsMagic = Array.Empty<string>();
					petCodexEntry.MustHave = new HashSet<string>();
					petCodexEntry.MustHaveMagic = new HashSet<string>();
					petCodexEntry.IsShenshou = false;
					petCodexEntry.IsBoss = false;
					petCodexEntry.DataPending = false;
					petCodexEntry.NoResource = false;
					petCodexEntry.IsNpc = false;
					petCodexEntry.NoAvatar = false;
				}
				_all.Add(petCodexEntry);
				// A name seen twice keeps both entries in _all, while _byName holds the later one.
				_byName[petCodexEntry.Name] = petCodexEntry;
			}
		}
		catch (Exception ex)
		{
			GameLog.E("[PetCodexSource] 解析失败: " + ex.Message);
		}
		// These counts are only used for the log. They run after the catch, so a partial list is
		// counted as well.
		int shenshouCount = _all.FindAll((PetCodexEntry e) => e.IsShenshou).Count;
		int pendingCount = _all.FindAll((PetCodexEntry e) => e.DataPending).Count;
		int noResourceCount = _all.FindAll((PetCodexEntry e) => e.NoResource).Count;
		int noAvatarCount = _all.FindAll((PetCodexEntry e) => e.NoAvatar).Count;
		GameLog.D($"[PetCodexSource] 载 summon_models {_all.Count} 模型 · 神兽 {shenshouCount} · 待补数据 {pendingCount} · 无资源 {noResourceCount} · 头像全缺 {noAvatarCount}(排末尾)");
		return _all;
	}

	/// <summary>
	/// Exact-name lookup with no 进阶 fallback. It builds the codex on first use.
	/// </summary>
	public static PetCodexEntry Get(string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return null;
		}
		All();
		if (_byName == null || !_byName.TryGetValue(name, out var value))
		{
			return null;
		}
		return value;
	}

	/// <summary>
	/// Stars 0 to 3 are accepted. Star 0 with a known entry returns that entry's own data.
	/// Otherwise the name is looked up with a suffix: for example ("X", 2) looks up "X（二星）", and
	/// star 0 with no entry looks up "X" itself.
	/// </summary>
	public static bool TryGetStarStage(string baseName, int starLevel, out PetStarStageData stage)
	{
		stage = null;
		if (string.IsNullOrEmpty(baseName) || starLevel < 0 || starLevel > 3)
		{
			return false;
		}
		All();
		// These stay null if All failed before assigning them, for example when LoadStarBlessings
		// threw.
		if (_petApt == null || _petGrowth == null || _petSkills == null)
		{
			return false;
		}
		PetCodexEntry value;
		PetCodexEntry e = ((_byName != null && _byName.TryGetValue(baseName, out value)) ? value : null);
		if (starLevel == 0 && e != null)
		{
			stage = new PetStarStageData(e.Apt ?? new int[6], e.Growth ?? Array.Empty<double>(), e.Skills ?? Array.Empty<string>(), e.SkillsMagic ?? Array.Empty<string>(), e.MustHave ?? new HashSet<string>(), e.MustHaveMagic ?? new HashSet<string>(), e.StarBlessing ?? "", e.StarBlessingMagic ?? "", e.StarCifu ?? Array.Empty<PetCifuSkillEntry>(), e.StarCifuMagic ?? Array.Empty<PetCifuSkillEntry>());
			return true;
		}
		string starSuffix = starLevel switch
		{
			1 => "（一星）", 
			2 => "（二星）", 
			3 => "（三星）", 
			_ => "", 
		};
		string stageName = baseName + starSuffix;
		bool hasApt = _petApt.TryGetValue(stageName, out var stageApt);
		bool hasGrowth = _petGrowth.TryGetValue(stageName, out var stageGrowth);
		bool hasSkills = _petSkills.TryGetValue(stageName, out var stageSkills);
		string[] stageMagic = null;
		bool hasMagic = _petMagic != null && _petMagic.TryGetValue(stageName, out stageMagic);
		(string silver, string magic) stageBlessing = default;
		bool hasBlessing = _starBlessings != null && _starBlessings.TryGetValue(stageName, out stageBlessing);
		(PetCifuSkillEntry[] silver, PetCifuSkillEntry[] magic) stageCifu = default;
		bool hasCifu = _starCifuMap != null && _starCifuMap.TryGetValue(stageName, out stageCifu);
		// A stage exists as soon as any one table has the suffixed name; with no hit in any table,
		// the method returns false.
		if (!hasApt && !hasGrowth && !hasSkills && !hasMagic && !hasBlessing && !hasCifu)
		{
			return false;
		}
		// Must-have sets come from the stage's own set first. If the stage has its own skill list
		// but no set, the result is empty. Only when the stage has no skill list does it inherit
		// the base entry's set. The magic set follows the same rule.
		HashSet<string> mustHave = (_petMustHave != null && _petMustHave.TryGetValue(stageName, out var stageMustHave)) ? stageMustHave : ((!hasSkills) ? (((e != null) ? e.MustHave : null) ?? new HashSet<string>()) : new HashSet<string>());
		HashSet<string> mustHaveMagic = (_petMustHaveMagic != null && _petMustHaveMagic.TryGetValue(stageName, out var stageMustHaveMagic)) ? stageMustHaveMagic : ((!hasMagic) ? (((e != null) ? e.MustHaveMagic : null) ?? new HashSet<string>()) : new HashSet<string>());
		// Apt, growth, skills and magic fall back to the base entry when the stage lacks them, and
		// to empty arrays when there is no base entry. Blessings and cifu slots never inherit from
		// the base entry; they become empty instead.
		stage = new PetStarStageData(hasApt ? stageApt : ((e != null) ? e.Apt : null) ?? new int[6], hasGrowth ? stageGrowth : ((e != null) ? e.Growth : null) ?? Array.Empty<double>(), hasSkills ? stageSkills : ((e != null) ? e.Skills : null) ?? Array.Empty<string>(), hasMagic ? stageMagic : ((e != null) ? e.SkillsMagic : null) ?? Array.Empty<string>(), mustHave, mustHaveMagic, hasBlessing ? stageBlessing.silver : "", hasBlessing ? stageBlessing.magic : "", hasCifu ? stageCifu.silver : Array.Empty<PetCifuSkillEntry>(), hasCifu ? stageCifu.magic : Array.Empty<PetCifuSkillEntry>());
		return true;
	}

	/// <summary>
	/// Always returns a new list, so callers can change it. Empty or "全部" returns every entry; any
	/// other value must equal Category exactly.
	/// </summary>
	public static List<PetCodexEntry> Filter(string filter)
	{
		IReadOnlyList<PetCodexEntry> all = All();
		if (string.IsNullOrEmpty(filter) || filter == "全部")
		{
			return new List<PetCodexEntry>(all);
		}
		return new List<PetCodexEntry>(all.Where((PetCodexEntry e) => e.Category == filter));
	}

	/// <summary>
	/// True only for the four literal other-model categories.
	/// </summary>
	public static bool IsOtherModelCategory(string category)
	{
		if (!(category == "其他战斗单位") && !(category == "其他NPC单位") && !(category == "其他地图资源"))
		{
			return category == "其他模型";
		}
		return true;
	}

	/// <summary>
	/// Other-model categories always count as non-summon. Plain "其他" counts only when the entry is
	/// catalog-only. Null returns false.
	/// </summary>
	public static bool IsNonSummonCatalogEntry(PetCodexEntry e)
	{
		if (e != null)
		{
			if (!IsOtherModelCategory(e.Category))
			{
				if (e.Category == "其他")
				{
					return e.CatalogOnly;
				}
				return false;
			}
			return true;
		}
		return false;
	}

	public static List<PetCodexEntry> CodexList(string filter)
	{
		return CodexList(filter, includeOtherModels: false);
	}

	/// <summary>
	/// Non-summon entries are removed only when the filter is exactly "全部" and includeOtherModels
	/// is false. A specific category filter keeps them.
	/// </summary>
	public static List<PetCodexEntry> CodexList(string filter, bool includeOtherModels)
	{
		List<PetCodexEntry> list = CodexListCore(filter);
		if (!includeOtherModels && filter == "全部")
		{
			list.RemoveAll(IsNonSummonCatalogEntry);
		}
		return list;
	}

	/// <summary>
	/// "进阶X" is hidden whenever "X" also exists. The rest is sorted by SortGroup, then by ReqLevel,
	/// then by original JSON Index, which keeps ties stable.
	/// </summary>
	private static List<PetCodexEntry> CodexListCore(string filter)
	{
		All();
		List<PetCodexEntry> list = new List<PetCodexEntry>();
		foreach (PetCodexEntry item in Filter(filter))
		{
			if (item.Name.StartsWith("进阶") && item.Name.Length > 2 && _byName.ContainsKey(item.Name.Substring(2)))
			{
				continue;
			}
			list.Add(item);
		}
		list.Sort(delegate(PetCodexEntry a, PetCodexEntry b)
		{
			int groupA = SortGroup(a);
			int groupB = SortGroup(b);
			if (groupA != groupB)
			{
				return groupA.CompareTo(groupB);
			}
			return (a.ReqLevel != b.ReqLevel) ? a.ReqLevel.CompareTo(b.ReqLevel) : a.Index.CompareTo(b.Index);
		});
		return list;
	}

	/// <summary>
	/// Checks run in order: a non-summon entry gives 4 or 5; a missing resource or avatar gives 3;
	/// otherwise a shenshou gives 1, and a plain entry gives 0, or 2 when its data is pending. So a
	/// shenshou with NoResource lands in 3, not 1.
	/// </summary>
	private static int SortGroup(PetCodexEntry e)
	{
		if (IsNonSummonCatalogEntry(e))
		{
			return e.NoAvatar ? 5 : 4;
		}
		if (e.NoResource || e.NoAvatar)
		{
			return 3;
		}
		if (!e.IsShenshou)
		{
			return e.DataPending ? 2 : 0;
		}
		return 1;
	}

	/// <summary>
	/// Tries avatar sources in turn and returns true at the first hit. Children always pass. The
	/// last fallback accepts any already-built entry with the same name that does not have
	/// NoResource set.
	/// </summary>
	public static bool HasAvatarResource(string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return false;
		}
		if (OfficialSummonCosmetics.IsChild(name))
		{
			return true;
		}
		if (OfficialAvatarLoader.TryResolveShape(name, advanced: false, out var shape) && OfficialAvatarLoader.HasAvatarResource(shape, OfficialAvatarTier.Small))
		{
			return true;
		}
		ModelEntityViewDto dto;
		OfficialSummonAppearances.Entry outfit;
		PetCodexEntry pet;
		if (BaseModelHd.GetCachedAvailableActions(name).Length != 0 || (BaseModelHd.TryGetView(name, out dto) && ((dto.CosmeticSummary?.HasAvatar ?? false) || dto.ShapeId > 0)) || OfficialSummonAppearances.TryGet(name, out outfit) || OfficialSummonVoices.TryResolveShape(name, advanced: false, out var _) || (_byName.TryGetValue(name, out pet) && !pet.NoResource))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// A missing or non-number value gives 0. GetInt32 throws for values such as 1.5, and inside
	/// All that reaches the catch and stops the build.
	/// </summary>
	private static int GetInt(JsonElement v, string key)
	{
		if (!v.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Number)
		{
			return 0;
		}
		return value.GetInt32();
	}

	/// <summary>
	/// Only a JSON true counts; a string such as "true" gives false.
	/// </summary>
	private static bool GetBool(JsonElement v, string key)
	{
		if (v.TryGetProperty(key, out var value))
		{
			return value.ValueKind == JsonValueKind.True;
		}
		return false;
	}

	/// <summary>
	/// Anything that is not a string gives null, so callers can use ?? defaults.
	/// </summary>
	private static string GetStr(JsonElement v, string key)
	{
		if (!v.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String)
		{
			return null;
		}
		return value.GetString();
	}

	/// <summary>
	/// Non-string items are dropped, and a missing or non-array value gives an empty array.
	/// </summary>
	private static string[] GetStrArr(JsonElement v, string key)
	{
		if (!v.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array)
		{
			return Array.Empty<string>();
		}
		List<string> list = new List<string>();
		foreach (JsonElement item in value.EnumerateArray())
		{
			if (item.ValueKind == JsonValueKind.String)
			{
				list.Add(item.GetString());
			}
		}
		return list.ToArray();
	}

	/// <summary>
	/// Tries the exact name, then the name without a leading "进阶". For example, "进阶X" resolves to
	/// d["X"] when "进阶X" itself is absent.
	/// </summary>
	private static T ResolveByName<T>(Dictionary<string, T> d, string name, T fallback)
	{
		if (d.TryGetValue(name, out var value))
		{
			return value;
		}
		if (name.StartsWith("进阶") && name.Length > 2 && d.TryGetValue(name.Substring(2), out var value2))
		{
			return value2;
		}
		return fallback;
	}

	private static bool InRoster<T>(Dictionary<string, T> roster, string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return false;
		}
		foreach (string item in NameCandidates(name))
		{
			if (roster.ContainsKey(item))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// For "进阶X（一星）" this yields "进阶X（一星）", "X（一星）", "进阶X" and "X" in that order. The regex removes
	/// one trailing parenthetical in full-width or half-width brackets, and the brackets may be
	/// mixed.
	/// </summary>
	private static IEnumerable<string> NameCandidates(string n)
	{
		yield return n;
		if (n.StartsWith("进阶") && n.Length > 2)
		{
			yield return n.Substring(2);
		}
		string text = System.Text.RegularExpressions.Regex.Replace(n, "[（(][^）)]*[）)]\\s*$", "").Trim();
		if (text.Length > 0 && text != n)
		{
			yield return text;
			if (text.StartsWith("进阶") && text.Length > 2)
			{
				yield return text.Substring(2);
			}
		}
	}

	/// <summary>
	/// Each list item can be an object with "技能", optionally flagged "必带": true, or a plain string.
	/// Plain strings can never be must-have. A name with no usable skills is left out, so
	/// ResolveByName falls back. _petMustHave is recreated first, so a failure leaves it empty
	/// rather than null, and names handled before the error are kept.
	/// </summary>
	private static Dictionary<string, string[]> LoadPetSkills()
	{
		Dictionary<string, string[]> dictionary = new Dictionary<string, string[]>();
		_petMustHave = new Dictionary<string, HashSet<string>>();
		if (string.IsNullOrEmpty(_petsText))
		{
			GameLog.E("[PetCodexSource] 百科资料 codex 未注入(Init)· 技能空");
			return dictionary;
		}
		try
		{
			using JsonDocument jsonDocument = JsonDocument.Parse(_petsText);
			foreach (JsonProperty item in jsonDocument.RootElement.EnumerateObject())
			{
				if (!item.Value.TryGetProperty("携带技能表", out var value) || value.ValueKind != JsonValueKind.Array)
				{
					continue;
				}
				List<string> list = new List<string>();
				HashSet<string> hashSet = new HashSet<string>();
				foreach (JsonElement item2 in value.EnumerateArray())
				{
					if (item2.ValueKind == JsonValueKind.Object && item2.TryGetProperty("技能", out var value2) && value2.ValueKind == JsonValueKind.String)
					{
						list.Add(value2.GetString());
						if (item2.TryGetProperty("必带", out var value3) && value3.ValueKind == JsonValueKind.True)
						{
							hashSet.Add(value2.GetString());
						}
					}
					else if (item2.ValueKind == JsonValueKind.String)
					{
						list.Add(item2.GetString());
					}
				}
				if (list.Count > 0)
				{
					dictionary[item.Name] = list.ToArray();
				}
				if (hashSet.Count > 0)
				{
					_petMustHave[item.Name] = hashSet;
				}
			}
		}
		catch (Exception ex)
		{
			GameLog.E("[PetCodexSource] LoadPetSkills 失败: " + ex.Message);
		}
		GameLog.D($"[PetCodexSource] 载 pets.json 技能 {dictionary.Count} 造型 · 含必带 {_petMustHave.Count} 造型");
		return dictionary;
	}

	/// <summary>
	/// Every pet with a "星级赐福" object gets an entry, even when both branches are empty. Only the
	/// "物理" and "法术" branches are used. Slots with no skill name stay in the slot arrays but are
	/// left out of the "、"-joined text. A missing or non-int32 "官服编号" becomes 0.
	/// </summary>
	private static (Dictionary<string, (string silver, string magic)> blessings, Dictionary<string, (PetCifuSkillEntry[] silver, PetCifuSkillEntry[] magic)> cifuMap) LoadStarBlessings()
	{
		Dictionary<string, (string, string)> blessings = new Dictionary<string, (string, string)>();
		Dictionary<string, (PetCifuSkillEntry[], PetCifuSkillEntry[])> cifuMap = new Dictionary<string, (PetCifuSkillEntry[], PetCifuSkillEntry[])>();
		if (string.IsNullOrEmpty(_petsText))
		{
			return (blessings: blessings, cifuMap: cifuMap);
		}
		using JsonDocument jsonDocument = JsonDocument.Parse(_petsText);
		foreach (JsonProperty pet in jsonDocument.RootElement.EnumerateObject())
		{
			if (!pet.Value.TryGetProperty("星级赐福", out var blessingObj) || blessingObj.ValueKind != JsonValueKind.Object)
			{
				continue;
			}
			string silverText = "";
			string magicText = "";
			PetCifuSkillEntry[] silverSlots = Array.Empty<PetCifuSkillEntry>();
			PetCifuSkillEntry[] magicSlots = Array.Empty<PetCifuSkillEntry>();
			foreach (JsonProperty branch in blessingObj.EnumerateObject())
			{
				if (branch.Value.ValueKind != JsonValueKind.Array)
				{
					continue;
				}
				List<string> names = new List<string>();
				List<PetCifuSkillEntry> slots = new List<PetCifuSkillEntry>();
				foreach (JsonElement slot in branch.Value.EnumerateArray())
				{
					if (slot.ValueKind != JsonValueKind.Object)
					{
						continue;
					}
					string skillName = (slot.TryGetProperty("技能", out var skillEl) && skillEl.ValueKind == JsonValueKind.String) ? (skillEl.GetString() ?? "") : "";
					int officialId = ((slot.TryGetProperty("官服编号", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt32(out var id)) ? id : 0);
					string desc = ((slot.TryGetProperty("说明", out var descEl) && descEl.ValueKind == JsonValueKind.String) ? (descEl.GetString() ?? "") : "");
					if (!string.IsNullOrEmpty(skillName))
					{
						names.Add(skillName);
					}
					slots.Add(new PetCifuSkillEntry(officialId, skillName, desc));
				}
				if (branch.Name == "物理")
				{
					silverText = string.Join("、", names);
					silverSlots = slots.ToArray();
				}
				else if (branch.Name == "法术")
				{
					magicText = string.Join("、", names);
					magicSlots = slots.ToArray();
				}
			}
			blessings[pet.Name] = (silver: silverText, magic: magicText);
			cifuMap[pet.Name] = (silver: silverSlots, magic: magicSlots);
		}
		return (blessings: blessings, cifuMap: cifuMap);
	}

	/// <summary>
	/// Works the same way as LoadPetSkills, but reads "携带技能表_法术" and fills _petMustHaveMagic.
	/// </summary>
	private static Dictionary<string, string[]> LoadPetMagicSkills()
	{
		Dictionary<string, string[]> dictionary = new Dictionary<string, string[]>();
		_petMustHaveMagic = new Dictionary<string, HashSet<string>>();
		if (string.IsNullOrEmpty(_petsText))
		{
			return dictionary;
		}
		try
		{
			using JsonDocument jsonDocument = JsonDocument.Parse(_petsText);
			foreach (JsonProperty item in jsonDocument.RootElement.EnumerateObject())
			{
				if (!item.Value.TryGetProperty("携带技能表_法术", out var value) || value.ValueKind != JsonValueKind.Array)
				{
					continue;
				}
				List<string> list = new List<string>();
				HashSet<string> hashSet = new HashSet<string>();
				foreach (JsonElement item2 in value.EnumerateArray())
				{
					if (item2.ValueKind == JsonValueKind.Object && item2.TryGetProperty("技能", out var value2) && value2.ValueKind == JsonValueKind.String)
					{
						list.Add(value2.GetString());
						if (item2.TryGetProperty("必带", out var value3) && value3.ValueKind == JsonValueKind.True)
						{
							hashSet.Add(value2.GetString());
						}
					}
					else if (item2.ValueKind == JsonValueKind.String)
					{
						list.Add(item2.GetString());
					}
				}
				if (list.Count > 0)
				{
					dictionary[item.Name] = list.ToArray();
				}
				if (hashSet.Count > 0)
				{
					_petMustHaveMagic[item.Name] = hashSet;
				}
			}
		}
		catch (Exception ex)
		{
			GameLog.E("[PetCodexSource] LoadPetMagicSkills 失败: " + ex.Message);
		}
		return dictionary;
	}

	/// <summary>
	/// Each of the six aptitudes, in the same order as All's Apt array, takes the larger of its cap
	/// and plain value: cap 1500 and plain 1200 give 1500. A name whose six values are all 0 is
	/// left out, so All keeps the summon-JSON aptitudes.
	/// </summary>
	private static Dictionary<string, int[]> LoadPetApt()
	{
		Dictionary<string, int[]> dictionary = new Dictionary<string, int[]>();
		if (string.IsNullOrEmpty(_petsText))
		{
			return dictionary;
		}
		string[] aptKeys = new string[6] { "攻击资质", "防御资质", "体力资质", "法力资质", "速度资质", "躲闪资质" };
		string[] aptCapKeys = new string[6] { "攻击资质上限", "防御资质上限", "体力资质上限", "法力资质上限", "速度资质上限", "躲闪资质上限" };
		try
		{
			using JsonDocument jsonDocument = JsonDocument.Parse(_petsText);
			foreach (JsonProperty item in jsonDocument.RootElement.EnumerateObject())
			{
				JsonElement value = item.Value;
				int[] apt = new int[6];
				bool anyPositive = false;
				for (int i = 0; i < 6; i++)
				{
					int cap = ((value.TryGetProperty(aptCapKeys[i], out var capEl) && capEl.ValueKind == JsonValueKind.Number) ? capEl.GetInt32() : 0);
					int plain = ((value.TryGetProperty(aptKeys[i], out var plainEl) && plainEl.ValueKind == JsonValueKind.Number) ? plainEl.GetInt32() : 0);
					apt[i] = ((cap > plain) ? cap : plain);
					if (apt[i] > 0)
					{
						anyPositive = true;
					}
				}
				if (anyPositive)
				{
					dictionary[item.Name] = apt;
				}
			}
		}
		catch (Exception ex)
		{
			GameLog.E("[PetCodexSource] LoadPetApt 失败: " + ex.Message);
		}
		GameLog.D($"[PetCodexSource] 载 pets.json 资质上限 {dictionary.Count} 造型");
		return dictionary;
	}

	/// <summary>
	/// Only numeric items of "成长档分布" are kept, and a name with none is left out so lookups fall
	/// back.
	/// </summary>
	private static Dictionary<string, double[]> LoadPetGrowth()
	{
		Dictionary<string, double[]> dictionary = new Dictionary<string, double[]>();
		if (string.IsNullOrEmpty(_petsText))
		{
			return dictionary;
		}
		try
		{
			using JsonDocument jsonDocument = JsonDocument.Parse(_petsText);
			foreach (JsonProperty item in jsonDocument.RootElement.EnumerateObject())
			{
				if (!item.Value.TryGetProperty("成长档分布", out var value) || value.ValueKind != JsonValueKind.Array)
				{
					continue;
				}
				List<double> list = new List<double>();
				foreach (JsonElement item2 in value.EnumerateArray())
				{
					if (item2.ValueKind == JsonValueKind.Number)
					{
						list.Add(item2.GetDouble());
					}
				}
				if (list.Count > 0)
				{
					dictionary[item.Name] = list.ToArray();
				}
			}
		}
		catch (Exception ex)
		{
			GameLog.E("[PetCodexSource] LoadPetGrowth 失败: " + ex.Message);
		}
		GameLog.D($"[PetCodexSource] 载 pets.json 成长档 {dictionary.Count} 造型");
		return dictionary;
	}
}
