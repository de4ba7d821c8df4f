/*
 * Builds the ten-slot auto-battle roster for the auto-battle screen. It prefers per-member skill
 * lists sent by the server and otherwise falls back to skills derived from local character combat
 * data, pet codex entries and an offline skill catalog. SetServerSkills fills three static caches
 * keyed by pet flag and owner id, then notifies the plan store. GetMembersBySlot reads those
 * caches for each active character and its active pet. Equipment-granted stunts are merged into
 * every character row, deduplicated by id and name. The offline catalog loads lazily on the first
 * passive-skill check and is used to drop passive-only skills from the local fallbacks.
 */
using Godot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// 自动战斗可选技能条目
/// </summary>
public sealed class AutoBattleSkillOption
{
    public string Id { get; set; } = "";           // 技能 id（技能槽）或名称（特技）
    public string Name { get; set; } = "";         // 显示名
    public string Kind { get; set; } = "skill";    // skill | special
    /// <summary>蓝耗（技能行金色文案，如「蓝耗：8」）；0 表示不显示。</summary>
    public int RageCost { get; set; }
    public string TargetSide { get; set; } = ""; // main_target | main_enemy | teammate | auto
}

/// <summary>
/// 自动战斗一个队伍成员的显示数据：头像 + 名字 + 可用技能名列表
/// </summary>
public sealed class AutoBattleMember
{
    public int Slot;                 // 1..5 角色 / 6..10 宠物
    public bool IsPet;
    /// <summary>是否带「灵」标记</summary>
    public bool HasLihun;
    public long CharacterId;         // 角色 Id（用于宠物归属判定）
    public long PetId;               // 宠物 Id
    public Texture2D Avatar;         // 头像（加载失败则为 null）
    public string Name = "";
    public string Model = "";
    public string School = "";
    /// <summary>(id, name) 兼容 UI / 方案持久化。</summary>
    public List<(string id, string name)> Skills = new();
    /// <summary>含 kind/targetSide，供自动战斗技能列表分组。</summary>
    public List<AutoBattleSkillOption> RichSkills = new();
}

/// <summary>
/// 自动战斗队伍成员数据提供者
/// 从客户端存储的角色与出战宠物构建 10 个 Slot 的成员信息，
/// 供自动战斗界面直接调用
/// </summary>
public static class AutoBattleMemberProvider
{
    /// <summary>
    /// Pixel size passed to the pet avatar loader; character avatars come from item icons and do
    /// not use it.
    /// </summary>
    public const int AvatarSize = 40;

    // Server-authoritative skills keyed by "{isPet}:{ownerId}"
    private static readonly Dictionary<string, List<(string, string)>> _serverSkills = new();
    /// <summary>
    /// Same key as _serverSkills; the presence of a key here is what HasServerSkillsFor treats as
    /// "the server sent data for this member", even when its list is empty.
    /// </summary>
    private static readonly Dictionary<string, List<AutoBattleSkillOption>> _serverRichSkills = new();
    /// <summary>
    /// Holds the keys of members the server flagged with the lihun mark; it is rebuilt on each
    /// snapshot.
    /// </summary>
    private static readonly HashSet<string> _serverLihun = new();

    /// <summary>从服务端快照更新技能列表和灵标记</summary>
    public static void SetServerSkills(IEnumerable<Lordemex.SharedLogic.Network.Dto.Game.AutoBattleMemberSkillsDto> list)
    {
        // All three caches are cleared before rebuilding, so a member missing from the new
        // snapshot loses its server skills and falls back to local data.
        _serverSkills.Clear();
        _serverRichSkills.Clear();
        _serverLihun.Clear();
        if (list == null)
        {
            // Listeners are notified even for a null snapshot, because the caches have just been
            // emptied.
            AutoBattlePlanStore.NotifyChanged();
            return;
        }
        foreach (var m in list)
        {
            if (m == null)
                continue;
            // bool formats as "True"/"False", so a pet with owner id 42 gets the key "True:42" and
            // a character with id 42 gets "False:42".
            var key = $"{m.IsPet}:{m.OwnerId}";
            // The lihun mark is only ever added. If the same key appears twice in the list, the
            // mark stays if either entry set it, while the later entry's skills overwrite the
            // earlier one's.
            if (m.HasLihun)
                _serverLihun.Add(key);
            var skills = new List<(string id, string name)>();
            var rich = new List<AutoBattleSkillOption>();
            foreach (var s in m.Skills ?? new())
            {
                // Entries without an id are dropped, because the id is what later lookups and
                // saved plans match on.
                if (s == null || string.IsNullOrEmpty(s.Id)) continue;
                // A missing name falls back to the id, so the UI always has some text to show.
                var nm = string.IsNullOrEmpty(s.Name) ? s.Id : s.Name;
                skills.Add((s.Id, nm));
                rich.Add(new AutoBattleSkillOption
                {
                    Id = s.Id,
                    Name = nm,
                    Kind = string.IsNullOrEmpty(s.Kind) ? "skill" : s.Kind,
                    RageCost = s.RageCost,
                    TargetSide = s.TargetSide ?? "",
                });
            }
            // Both lists are stored even when empty, which still marks the member as
            // server-provided and suppresses the local fallback.
            _serverSkills[key] = skills;
            _serverRichSkills[key] = rich;
        }
        AutoBattlePlanStore.NotifyChanged();
    }

    public static bool HasServerSkillsFor(bool isPet, long ownerId)
        => _serverRichSkills.ContainsKey($"{isPet}:{ownerId}");

    /// <summary>
    /// Returns a fresh copy, so callers such as GetMembersBySlot can append to the result without
    /// altering the cached server list.
    /// </summary>
    private static List<(string, string)> ServerSkillsFor(bool isPet, long ownerId)
    {
        var key = $"{isPet}:{ownerId}";
        return _serverSkills.TryGetValue(key, out var list)
            ? new List<(string, string)>(list)
            : new();
    }

    /// <summary>
    /// Each option is cloned field by field, so edits to a member's RichSkills never reach the
    /// shared cache.
    /// </summary>
    private static List<AutoBattleSkillOption> ServerRichSkillsFor(bool isPet, long ownerId)
    {
        var key = $"{isPet}:{ownerId}";
        return _serverRichSkills.TryGetValue(key, out var list)
            ? list.Select(x => new AutoBattleSkillOption
            {
                Id = x.Id,
                Name = x.Name,
                Kind = x.Kind,
                RageCost = x.RageCost,
                TargetSide = x.TargetSide,
            }).ToList()
            : new();
    }

    /// <summary>通过技能 id 或名称查找技能对象</summary>
    public static AutoBattleSkillOption FindSkillOption(AutoBattleMember member, string idOrName)
    {
        if (member == null || string.IsNullOrEmpty(idOrName))
            return null;
        // Matches either id or display name, so saved plans that stored a name still resolve; the
        // first match in list order wins.
        return member.RichSkills.FirstOrDefault(s => s.Id == idOrName || s.Name == idOrName);
    }

    /// <summary>
    /// Resolves a display name by trying, in order, server rich options (by id or name), server
    /// tuples (by id only), the skill encyclopedia and then the display registry (both only for
    /// numeric ids). If nothing matches, the input comes back unchanged. Null or empty input is
    /// returned as-is.
    /// </summary>
    public static string SkillNameById(string id)
    {
        if (string.IsNullOrEmpty(id))
            return id;
        // 先查服务端返回的技能选项
        foreach (var kv in _serverRichSkills)
        {
            foreach (var s in kv.Value)
                if (s.Id == id || s.Name == id)
                    return s.Name;
        }
        foreach (var kv in _serverSkills)
        {
            foreach (var tuple in kv.Value)
            {
                var (skillId, skillName) = tuple;
                if (skillId == id) return skillName;
            }
        }
        // Non-numeric ids skip the static tables and fall through to returning the input.
        if (int.TryParse(id, out var sid))
        {
            if (DORSAREN.Data.SkillEncyclopediaSource.TryGetImplementedDisplayById(sid, out var encName, out _))
                return encName;
            var dispInfo = DORSAREN.Data.SkillDisplayRegistry.GetById(sid);
            if (dispInfo != null && !string.IsNullOrEmpty(dispInfo.Name))
                return dispInfo.Name;
        }
        return id;
    }

    /// <summary>按出战顺序构建 10 个 AutoBattleMember（1..5 角色，6..10 对应宠物）；
    /// 无角色数据时返回空数组。</summary>
    public static AutoBattleMember[] GetMembersBySlot()
    {
        // Unfilled entries stay null. With no store or no character list, all ten entries come
        // back null rather than an empty array.
        var result = new AutoBattleMember[10];
        var store = DORSAREN.Autoload.ClientStore.Instance;
        var chars = store?.Characters;
        if (chars == null) return result;
        var ui = UIManager.Instance;
        // Characters is indexed up to ActivePartyCount, so the list must hold at least that many
        // entries. Party position i becomes slot i+1, and its pet goes to slot i+6.
        for (int i = 0; i < store.ActivePartyCount; i++)
        {
            var ch = chars[i];
            if (ch == null) continue;
            var slot = i + 1;
            var hasServerCharSkills = HasServerSkillsFor(false, ch.Id);
            var richChar = BuildMergedCharRichSkills(ch);
            var skillsChar = ServerSkillsFor(false, ch.Id);
            // With no server entry and no tuples, the tuple list is built from the merged rich
            // list. Otherwise any rich options whose ids are missing are appended, which brings in
            // equipment stunts and local skills without duplicating server ids.
            if (!hasServerCharSkills && skillsChar.Count == 0 && richChar.Count > 0)
                skillsChar = richChar.Select(r => (r.Id, r.Name)).ToList();
            else
            {
                var seen = new HashSet<string>(skillsChar.Select(x => x.Item1));
                foreach (var s in richChar)
                {
                    if (seen.Add(s.Id))
                        skillsChar.Add((s.Id, s.Name));
                }
            }
            // The mark comes from the server snapshot or from a fixed faction name match; pets
            // never set it.
            var lihun = _serverLihun.Contains($"{false}:{ch.Id}")
                        || string.Equals(ch.Faction, "九黎城", StringComparison.Ordinal);
            result[slot - 1] = new AutoBattleMember
            {
                Slot = slot,
                Name = ch.Name,
                Model = ch.Model,
                School = ch.Faction ?? "",
                IsPet = false,
                HasLihun = lihun,
                CharacterId = ch.Id,
                Avatar = SafeCharAvatar(ch.Model),
                Skills = skillsChar,
                RichSkills = richChar,
            };
            var pet = ui?.GetActivePet(ch.Id);
            // A pet without a model is skipped entirely, because both the avatar and the codex
            // fallback depend on the model.
            if (pet != null && !string.IsNullOrEmpty(pet.Model))
            {
                var petSlot = slot + 5;
                var richPet = ServerRichSkillsFor(true, pet.Id);
                var skillsPet = ServerSkillsFor(true, pet.Id);
                // The local codex fallback is used only when the server sent nothing for this pet.
                // Codex skills use the name as their id and are always typed "skill".
                if (!HasServerSkillsFor(true, pet.Id))
                {
                    var localPet = BuildPetSkills(pet);
                    richPet = localPet.Select(x => new AutoBattleSkillOption { Id = x.Item1, Name = x.Item2, Kind = "skill" }).ToList();
                    skillsPet = localPet;
                }
                result[petSlot - 1] = new AutoBattleMember
                {
                    Slot = petSlot,
                    Name = pet.Name,
                    Model = pet.Model,
                    IsPet = true,
                    CharacterId = ch.Id,
                    PetId = pet.Id,
                    Avatar = SafePetAvatar(pet),
                    Skills = skillsPet,
                    RichSkills = richPet,
                };
            }
        }
        return result;
    }

    /// <summary>离线技能目录中主动/被动技能的名称与 id。</summary>
    private static readonly HashSet<string> _catalogActiveNames = new(StringComparer.Ordinal);
    private static readonly HashSet<int> _catalogActiveIds = new();
    private static readonly HashSet<string> _catalogPassiveNames = new(StringComparer.Ordinal);
    private static readonly HashSet<int> _catalogPassiveIds = new();
    private static bool _catalogFilterInitialized;

    /// <summary>
    /// Starts from a copy of the server rich options. Local combat skills are added only when the
    /// server has no entry for this character, and equipment stunts are added in every case. The
    /// ids and names sets keep one option per id and per name.
    /// </summary>
    private static List<AutoBattleSkillOption> BuildMergedCharRichSkills(Lordemex.SharedLogic.Network.Dto.Game.CharacterDto ch)
    {
        var rich = ServerRichSkillsFor(false, ch.Id);
        var ids = new HashSet<string>(rich.Select(s => s.Id), StringComparer.Ordinal);
        var names = new HashSet<string>(rich.Select(s => s.Name), StringComparer.Ordinal);

        // 人物技能：服务端有则只用服务端；否则本地补全
        if (!HasServerSkillsFor(false, ch.Id) && ch.Combat != null)
        {
            foreach (var local in BuildCharSkills(ch))
            {
                var (lid, lname) = local;
                // Local skills are deduplicated by id only; their names are recorded so later
                // equipment stunts with the same name are skipped.
                if (ids.Add(lid))
                {
                    names.Add(lname);
                    rich.Add(new AutoBattleSkillOption { Id = lid, Name = lname, Kind = "skill" });
                }
            }
        }

        // 角色身上装备的增加技能（装备 special_skills），合并到人物可选技能里
        foreach (var eq in ReadClientEquipSpecials(ch))
        {
            // A stunt is dropped if its id or its name already exists, so a stunt that shares a
            // name with a character skill does not show up twice.
            if (!ids.Add(eq.Id)) continue;
            if (!names.Add(eq.Name)) continue;
            rich.Add(eq);
        }
        return rich;
    }

    private static List<AutoBattleSkillOption> ReadClientEquipSpecials(Lordemex.SharedLogic.Network.Dto.Game.CharacterDto ch)
    {
        var rich = new List<AutoBattleSkillOption>();
        if (ch?.EquipmentSlots == null || ch.EquipmentSlots.Count == 0)
            return rich;

        var raw = new List<string>();
        foreach (var kv in ch.EquipmentSlots)
        {
            // Only equipment slot keys 1 through 6 are read; other keys are ignored.
            if (kv.Key < 1 || kv.Key > 6)
                continue;
            var eq = kv.Value;
            if (eq.ValueKind != JsonValueKind.Object)
                continue;
            // Both PascalCase and snake_case field names are read, along with two scalar fields,
            // so stunts are found whatever naming the equipment JSON uses.
            CollectStuntStrings(eq, "SpecialSkills", raw);
            CollectStuntStrings(eq, "special_skills", raw);
            CollectStuntScalar(eq, "StuntId", raw);
            CollectStuntScalar(eq, "teji", raw);
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in raw)
        {
            if (string.IsNullOrWhiteSpace(r))
                continue;
            var idPart = r.Trim();
            var displayName = idPart;
            var stuntId = idPart;
            // Numeric entries keep their number as the id and take a name from the encyclopedia or
            // registry. Text entries are looked up by name and switch to the encyclopedia id when
            // it is positive. Example: "123" and the number 123 both become id "123" and collapse
            // into one option.
            if (int.TryParse(idPart, out var numId) && numId > 0)
            {
                if (DORSAREN.Data.SkillEncyclopediaSource.TryGetImplementedDisplayById(numId, out var encNameById, out _))
                    displayName = encNameById;
                else
                {
                    var info = DORSAREN.Data.SkillDisplayRegistry.GetById(numId);
                    if (info != null && !string.IsNullOrEmpty(info.Name))
                        displayName = info.Name;
                }
                stuntId = numId.ToString();
            }
            else if (DORSAREN.Data.SkillEncyclopediaSource.TryGetImplementedDisplay(idPart, out var encNameByName, out _, out var encId))
            {
                displayName = string.IsNullOrEmpty(encNameByName) ? idPart : encNameByName;
                if (encId > 0)
                    stuntId = encId.ToString();
            }

            // Deduplication uses the resolved id, so a stunt written by name in one slot and by
            // number in another is listed once, provided the encyclopedia maps the name to that
            // number.
            if (!seen.Add(stuntId))
                continue;

            rich.Add(new AutoBattleSkillOption
            {
                Id = stuntId,
                Name = displayName,
                Kind = "special",
            });
        }
        return rich;
    }

    /// <summary>
    /// 从角色装备槽的 <c>SpecialSkills</c> / <c>special_skills</c> 数组字段提取装备增加技能（特技），
    /// 加到人物行自动战斗技能列表里。
    /// </summary>
    private static void CollectStuntStrings(JsonElement obj, string propName, List<string> output)
    {
        // Missing fields and non-array values are ignored. Within the array, non-blank strings and
        // positive integers are kept, and every other element is skipped.
        if (!obj.TryGetProperty(propName, out var prop) || prop.ValueKind != JsonValueKind.Array)
            return;
        foreach (var item in prop.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var name = item.GetString();
                if (!string.IsNullOrWhiteSpace(name))
                    output.Add(name);
                continue;
            }
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var stuntId) && stuntId > 0)
                output.Add(stuntId.ToString());
        }
    }

    /// <summary>
    /// Reads a single string or number field. A blank string falls through to the number check,
    /// which fails for strings, so nothing is added. Zero and negative numbers are also ignored.
    /// </summary>
    private static void CollectStuntScalar(JsonElement obj, string propName, List<string> output)
    {
        if (!obj.TryGetProperty(propName, out var prop))
            return;
        if (prop.ValueKind == JsonValueKind.String)
        {
            var str = prop.GetString();
            if (!string.IsNullOrWhiteSpace(str))
            {
                output.Add(str);
                return;
            }
        }
        if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var id) && id > 0)
            output.Add(id.ToString());
    }

    private static void EnsureOfflineCatalogFilter()
    {
        if (_catalogFilterInitialized)
            return;
        // The flag is set before loading, so a missing blob or a parse exception is not retried.
        // In that case the catalog sets stay empty and every passive check returns false.
        _catalogFilterInitialized = true;
        try
        {
            var blob = DORSAREN.Net.StaticBlobCache.Load("skill")?.Blob("skills");
            if (string.IsNullOrEmpty(blob))
                return;
            using var doc = JsonDocument.Parse(blob, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
            });
            if (!doc.RootElement.TryGetProperty("skills", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return;
            foreach (var row in arr.EnumerateArray())
            {
                var st = row.TryGetProperty("source_type", out var s1) && s1.ValueKind == JsonValueKind.String
                    ? s1.GetString() ?? ""
                    : "";
                // Rows whose source type matches either of the two equipment-set categories are
                // skipped, so set-bonus skills never enter the active or passive sets.
                if (st is "人物装备套装" or "召唤兽装备套装")
                    continue;
                var name = row.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String
                    ? nm.GetString() ?? ""
                    : "";
                var cast = row.TryGetProperty("cast_type", out var ct) && ct.ValueKind == JsonValueKind.String
                    ? ct.GetString() ?? ""
                    : "";
                var skillId = row.TryGetProperty("skill_id", out var sid) && sid.ValueKind == JsonValueKind.Number && sid.TryGetInt32(out var idv)
                    ? idv
                    : 0;
                // Rows with any other cast type go into neither set, which leaves them treated as
                // usable.
                if (cast == "主动")
                {
                    if (!string.IsNullOrEmpty(name))
                        _catalogActiveNames.Add(name);
                    if (skillId > 0)
                        _catalogActiveIds.Add(skillId);
                }
                else if (cast == "被动")
                {
                    if (!string.IsNullOrEmpty(name))
                        _catalogPassiveNames.Add(name);
                    if (skillId > 0)
                        _catalogPassiveIds.Add(skillId);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// 是否为当前离线配置中的被动技能。
    /// </summary>
    public static bool IsOfflinePassiveOnlySkill(string name, int skillId = 0)
    {
        EnsureOfflineCatalogFilter();
        // The id is checked before the name, and active wins over passive at each step. Example:
        // an id in both sets returns false; an unknown id with a name only in the passive set
        // returns true.
        if (skillId > 0)
        {
            if (_catalogActiveIds.Contains(skillId))
                return false;
            if (_catalogPassiveIds.Contains(skillId))
                return true;
        }
        if (!string.IsNullOrEmpty(name))
        {
            if (_catalogActiveNames.Contains(name))
                return false;
            if (_catalogPassiveNames.Contains(name))
                return true;
        }
        // Unknown skills are treated as usable, so an empty catalog filters nothing out.
        return false;
    }

    private static List<(string id, string name)> BuildCharSkills(Lordemex.SharedLogic.Network.Dto.Game.CharacterDto ch)
    {
        var list = new List<(string id, string name)>();
        if (ch.Combat == null) return list;
        foreach (var skill in ch.Combat)
        {
            if (skill == null) continue;
            // Null entries and non-positive ids are skipped. The display name falls back to the
            // numeric id string when the registry has no name.
            if (skill.SkillId <= 0) continue;
            var info = DORSAREN.Data.SkillDisplayRegistry.GetById(skill.SkillId);
            var displayName = info != null && !string.IsNullOrEmpty(info.Name) ? info.Name : skill.SkillId.ToString();
            if (IsOfflinePassiveOnlySkill(displayName, skill.SkillId))
                continue;
            list.Add((skill.SkillId.ToString(), displayName));
        }
        return list;
    }

    /// <summary>
    /// Looks up the pet's codex entry by model and lists its regular skills and then its magic
    /// skills. Names serve as both id and name; duplicates across the two lists are kept once, and
    /// passive-only names are dropped.
    /// </summary>
    private static List<(string id, string name)> BuildPetSkills(Lordemex.SharedLogic.Network.Dto.Game.PetListItemDto pet)
    {
        var list = new List<(string id, string name)>();
        var entry = PetCodexSource.Get(pet.Model);
        if (entry == null) return list;
        var seen = new HashSet<string>();
        foreach (var s in entry.Skills ?? Array.Empty<string>())
        {
            if (!string.IsNullOrEmpty(s) && !IsOfflinePassiveOnlySkill(s, 0) && seen.Add(s)) list.Add((s, s));
        }
        foreach (var s in entry.SkillsMagic ?? Array.Empty<string>())
        {
            if (!string.IsNullOrEmpty(s) && !IsOfflinePassiveOnlySkill(s, 0) && seen.Add(s)) list.Add((s, s));
        }
        return list;
    }

    // 以信物图标作为角色头像，加载失败返回 null
    private static Godot.Texture2D SafeCharAvatar(string model)
    {
        // The icon is looked up by the model prefixed with a fixed item-name prefix. Any exception
        // from the loader yields null, which the member stores as a missing avatar.
        try { return string.IsNullOrEmpty(model) ? null : ItemIconLoader.LoadItemIcon("信物-" + model, false); }
        catch { return null; }
    }

    // 加载宠物头像，加载失败返回 null
    private static Godot.Texture2D SafePetAvatar(Lordemex.SharedLogic.Network.Dto.Game.PetListItemDto pet)
    {
        // Passes the pet's mutation flag and auth code (null becomes empty) to the loader. Any
        // exception yields null.
        try { return OfficialAvatarLoader.LoadPetAvatar(pet.Model, AvatarSize, true, pet.IsMutated, pet.AuthCode ?? "", -1, 0, 0, false); }
        catch { return null; }
    }
}
