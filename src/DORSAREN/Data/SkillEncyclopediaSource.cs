/*
 * Holds a static skill catalog that Init builds from two JSON documents. The skills document is
 * indexed by id, by name and in source order. The families document maps each member name to its
 * family name. Several lookups fall back from id to name, and display text prefers title over name
 * and tooltip_body over desc. Until Init runs, EnsureLoaded logs an error and installs an empty id
 * index, so lookups find nothing. The pet section uses tier and family to pair super bless slots
 * with carried low or high tier skills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DORSAREN.Data
{
    /// <summary>
    /// 法术目录(服务端 skills + families)：按 id/名称查显示名、描述、图标键、施法类型，
    /// 召唤兽技能按阶(低级/高级/超级)与技能族计算超级赐福的匹配与进化。
    /// </summary>
    public static class SkillEncyclopediaSource
    {
        /// <summary>
        /// String fields start as empty strings, so a property missing from the JSON leaves ""
        /// rather than null.
        /// </summary>
        public sealed class Entry
        {
            public int Id;
            public string Name = "", Title = "", Desc = "", TooltipBody = "", CastType = "", SourceType = "",
                DevelopmentStatus = "", IconKey = "", Tier = "", Family = "", Group = "", Category = "",
                LevelLabel = "", UnlockTier = "";
            public int Level;
            public bool Implemented, IconVerified, HasLiupai;
        }

        /// <summary>一个超级赐福槽位的评估：携带同族低/高级技能(SourceSkill)时匹配，进战可进化为 EvolvedSkill。</summary>
        public sealed record BlessSlotEvaluation(string BlessSkill, bool IsMatched, string SourceSkill, string EvolvedSkill);

        /// <summary>
        /// Also the loaded flag: null means neither Init nor EnsureLoaded has run yet.
        /// </summary>
        private static Dictionary<int, Entry>? _byId;
        private static Dictionary<string, Entry> _byName = new(StringComparer.Ordinal);
        private static List<Entry> _ordered = new();
        /// <summary>技能名 → 技能族名。</summary>
        private static Dictionary<string, string> _familyOf = new(StringComparer.Ordinal);
        private static Dictionary<string, List<string>> _families = new(StringComparer.Ordinal);
        /// <summary>
        /// Matches 【…】 spans, […] spans, and a # followed by one ASCII letter.
        /// </summary>
        private static readonly Regex TitleTags = new(@"【[^】]*】|\[[^\]]*\]|#[A-Za-z]", RegexOptions.CultureInvariant);

        /// <summary>目录中出现的技能来源分类(source_type)。</summary>
        public static IReadOnlyList<string> States { get; private set; } = Array.Empty<string>();

        public static void Init(string skillsJson, string familiesJson)
        {
            // The new indexes are built in locals and assigned together at the end, so the
            // previous catalog stays in place until parsing is done.
            var byId = new Dictionary<int, Entry>();
            var byName = new Dictionary<string, Entry>(StringComparer.Ordinal);
            var ordered = new List<Entry>();
            var families = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var familyOf = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (!string.IsNullOrWhiteSpace(skillsJson))
                {
                    using var doc = JsonDocument.Parse(skillsJson);
                    if (doc.RootElement.TryGetProperty("skills", out var arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (var s in arr.EnumerateArray())
                        {
                            var e = new Entry
                            {
                                Id = Int(s, "skill_id"), Name = Str(s, "name"), Title = Str(s, "title"), Desc = Str(s, "desc"),
                                TooltipBody = Str(s, "tooltip_body"), CastType = Str(s, "cast_type"),
                                SourceType = Str(s, "source_type"), DevelopmentStatus = Str(s, "development_status"),
                                IconKey = Str(s, "icon_key"), Tier = Str(s, "tier"), Family = Str(s, "family"),
                                Group = Str(s, "group"), Category = Str(s, "category"), Level = Int(s, "level"),
                                LevelLabel = Str(s, "level_label"), UnlockTier = Str(s, "unlock_tier"),
                                Implemented = Bool(s, "implemented"), IconVerified = Bool(s, "icon_verified"),
                                HasLiupai = Bool(s, "has_liupai"),
                            };
                            // Rows with no name are skipped entirely, even when they have a valid
                            // id.
                            if (string.IsNullOrEmpty(e.Name)) continue;
                            ordered.Add(e);
                            // For a duplicate name or id, the later row replaces the earlier one
                            // in the indexes, while ordered keeps both.
                            byName[e.Name] = e;
                            if (e.Id > 0) byId[e.Id] = e;
                            if (!string.IsNullOrEmpty(e.Family)) familyOf[e.Name] = e.Family;
                        }
                }
                if (!string.IsNullOrWhiteSpace(familiesJson))
                {
                    using var doc = JsonDocument.Parse(familiesJson);
                    if (doc.RootElement.TryGetProperty("families", out var arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (var f in arr.EnumerateArray())
                        {
                            var name = Str(f, "name");
                            if (string.IsNullOrEmpty(name) || !f.TryGetProperty("members", out var members)) continue;
                            // A family name listed twice merges its members into one list.
                            var list = families.TryGetValue(name, out var existing) ? existing : families[name] = new List<string>();
                            // A members value that is not an array makes EnumerateArray throw, and
                            // the catch below then empties the whole catalog.
                            foreach (var m in members.EnumerateArray())
                                if (m.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(m.GetString()))
                                {
                                    list.Add(m.GetString()!);
                                    // The families document runs after the skills, so its mapping
                                    // overrides a family given in a skill row.
                                    familyOf[m.GetString()!] = name;
                                }
                        }
                }
            }
            catch (Exception ex)
            {
                // A malformed document drops the whole catalog, as the other encyclopedia sources do.
                GameLog.E($"[SkillEncy] 解析失败: {ex.Message}");
                byId.Clear(); byName.Clear(); ordered.Clear(); families.Clear(); familyOf.Clear();
            }
            // Adds members known only from a skill row's family field to their family's list,
            // without duplicating names already listed.
            foreach (var (member, family) in familyOf)
            {
                var list = families.TryGetValue(family, out var existing) ? existing : families[family] = new List<string>();
                if (!list.Contains(member)) list.Add(member);
            }
            // Also runs after a parse failure, which replaces any previous catalog with empty
            // indexes.
            _byId = byId; _byName = byName; _ordered = ordered; _families = families; _familyOf = familyOf;
            // Distinct non-empty source types, taken from the rows in catalog order.
            States = ordered.Select(e => e.SourceType).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToArray();
            GameLog.D($"[SkillEncy] Init · 技能={ordered.Count} 技能族={families.Count}");
        }

        private static string Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        /// <summary>
        /// GetInt32 throws for fractional or out-of-range numbers, and Init's catch then drops the
        /// catalog.
        /// </summary>
        private static int Int(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
        /// <summary>
        /// Only a JSON true counts; "true" as a string or 1 reads as false.
        /// </summary>
        private static bool Bool(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

        private static void EnsureLoaded()
        {
            // The empty index marks the catalog as loaded, so the error is logged once and later
            // lookups miss quietly until Init runs.
            if (_byId != null) return;
            GameLog.E("[SkillEncy] 法术目录未注入(等 StaticDataClient 拉取)· 暂返空");
            _byId = new();
        }

        private static Entry? ByName(string? name)
        {
            EnsureLoaded();
            return !string.IsNullOrEmpty(name) && _byName.TryGetValue(name, out var e) ? e : null;
        }

        private static Entry? ById(int id)
        {
            EnsureLoaded();
            // Ids of zero or less never match; such rows are never indexed by id in any case.
            return id > 0 && _byId!.TryGetValue(id, out var e) ? e : null;
        }

        // ── 显示 ──

        public static bool TryGetImplementedDisplay(string name, out string title, out string desc, out int id)
        {
            var e = ByName(name);
            // An unknown or unimplemented skill returns false and sets every output to empty or 0.
            bool ok = e is { Implemented: true };
            title = ok ? (string.IsNullOrEmpty(e!.Title) ? e.Name : e.Title) : "";
            desc = ok ? e!.Desc : "";
            id = ok ? e!.Id : 0;
            return ok;
        }

        public static bool TryGetImplementedDisplayById(int id, out string name, out string desc)
        {
            var e = ById(id);
            bool ok = e is { Implemented: true };
            name = ok ? e!.Name : "";
            desc = ok ? e!.Desc : "";
            return ok;
        }

        /// <summary>已知图标键；目录没有该技能或没有图标键时为 null。</summary>
        public static string? ResolveKnownIconKey(int skillId, string name)
        {
            // The id lookup wins; the name is tried only when that misses, which includes id 0.
            var e = ById(skillId) ?? ByName(name);
            return e != null && !string.IsNullOrEmpty(e.IconKey) ? e.IconKey : null;
        }

        /// <summary>图标键：目录登记的键，否则技能名。</summary>
        public static string IconKeyForId(int skillId, string name) => ResolveKnownIconKey(skillId, name) ?? name ?? "";

        public static string IconKeyForId(string skillId, string name)
            => IconKeyForId(int.TryParse(skillId, out var id) ? id : 0, name);

        public static string PetIconKey(string name) => IconKeyForId(0, name);

        /// <summary>技能详细描述：tooltip_body，否则 desc；未知技能为空串。</summary>
        public static string ResolveTooltipBody(string name)
        {
            var e = ByName(name);
            return e == null ? "" : FormatOfficialSkillBody(string.IsNullOrEmpty(e.TooltipBody) ? e.Desc : e.TooltipBody);
        }

        public static string PetTooltipBody(string name) => ResolveTooltipBody(name);

        public static string TooltipBodyForId(int skillId, string name)
        {
            var e = ById(skillId);
            // An id miss falls back to the name lookup, which returns "" for an unknown name.
            return e == null ? ResolveTooltipBody(name)
                : FormatOfficialSkillBody(string.IsNullOrEmpty(e.TooltipBody) ? e.Desc : e.TooltipBody);
        }

        /// <summary>"主动技能"/"被动技能"，目录没有施法类型时为空串。</summary>
        public static string ResolveCastTypeLabel(int skillId, string name)
        {
            var e = ById(skillId) ?? ByName(name);
            // Accepts both the short and the long form. Anything else, including null for an
            // unknown skill, gives "".
            return e?.CastType switch
            {
                "主动" or "主动技能" => "主动技能",
                "被动" or "被动技能" => "被动技能",
                _ => "",
            };
        }

        /// <summary>官方描述文本统一换行：字面 "\n" 与 CRLF 都变成换行，并去掉首尾空白。</summary>
        public static string FormatOfficialSkillBody(string desc)
            => string.IsNullOrEmpty(desc) ? "" : desc.Replace("\\n", "\n").Replace("\r\n", "\n").Replace('\r', '\n').Trim();

        /// <summary>去掉技能名上的【…】/[…] 标题标记与 #X 颜色码。</summary>
        public static string StripSkillTitleTags(string rawName)
            => string.IsNullOrEmpty(rawName) ? "" : TitleTags.Replace(rawName, "").Trim();

        public static EncyclopediaItem? ItemById(int skillId)
        {
            var e = ById(skillId);
            return e == null ? null : ToItem(e);
        }

        private static EncyclopediaItem ToItem(Entry e) => new()
        {
            Id = e.Id.ToString(),
            Name = string.IsNullOrEmpty(e.Title) ? e.Name : e.Title,
            SourceName = e.Name,
            DevelopmentStatus = e.DevelopmentStatus,
            SourceType = e.SourceType,
            CastType = e.CastType,
            IconKey = string.IsNullOrEmpty(e.IconKey) ? e.Name : e.IconKey,
            Level = e.Level,
            LevelLabel = e.LevelLabel,
            Tooltip = e.Desc,
            TooltipBody = FormatOfficialSkillBody(string.IsNullOrEmpty(e.TooltipBody) ? e.Desc : e.TooltipBody),
            SkillKind = "skill",
            IconKind = "image",
            UnlockTier = e.UnlockTier,
            HasLiupai = e.HasLiupai,
            IconVerified = e.IconVerified,
        };

        /// <summary>法术 Tab：按 group(缺省 source_type) 分组，组内按 category 分类，保持目录顺序。</summary>
        public static List<EncyclopediaGroup> BuildGroups()
        {
            EnsureLoaded();
            var groups = new List<EncyclopediaGroup>();
            // The group key is group, or else source_type. GroupBy keeps the order in which keys
            // and items first appear.
            foreach (var byGroup in _ordered.GroupBy(e => string.IsNullOrEmpty(e.Group) ? e.SourceType : e.Group))
            {
                var group = new EncyclopediaGroup { GroupName = byGroup.Key };
                // A row with no category goes into a category named after its group.
                foreach (var byCategory in byGroup.GroupBy(e => string.IsNullOrEmpty(e.Category) ? byGroup.Key : e.Category))
                    group.Categories.Add(new EncyclopediaCategory
                    {
                        Id = "skill_" + byGroup.Key + "_" + byCategory.Key,
                        Name = byCategory.Key,
                        Items = byCategory.Select(ToItem).ToList(),
                    });
                groups.Add(group);
            }
            return groups;
        }

        // ── 召唤兽技能阶与超级赐福 ──

        public static IEnumerable<string> PetSkillNamesByTier(string tier)
        {
            EnsureLoaded();
            // Exact tier match, returned as a list built at call time.
            return _ordered.Where(e => e.Tier == tier).Select(e => e.Name).ToList();
        }

        private static bool IsEvolvable(string skill)
            => ByName(skill)?.Tier is "低级" or "高级" && _familyOf.ContainsKey(skill);

        private static bool SameFamily(string a, string b)
            => _familyOf.TryGetValue(a, out var fa) && _familyOf.TryGetValue(b, out var fb) && fa == fb;

        /// <summary>
        /// 逐槽评估超级赐福：槽位技能与携带的同族低/高级技能配对(每个携带技能只配一个槽)，
        /// 空槽照样占位，返回与槽位同序。
        /// </summary>
        public static List<BlessSlotEvaluation> EvaluateBlessSlots(IReadOnlyList<string>? blessSlots, IReadOnlyList<string>? carriedSkills)
        {
            EnsureLoaded();
            var result = new List<BlessSlotEvaluation>();
            // Null slots give an empty list. Null carried skills leave every slot unmatched but
            // still listed.
            if (blessSlots == null) return result;
            var used = new HashSet<string>(StringComparer.Ordinal);
            // For slots [X, "", Y] and carried [x, y], where x is low or high tier in X's family
            // and y likewise for Y, the result is X matched by x, an empty unmatched entry, and Y
            // matched by y. Two slots of one family with a single carried skill match only the
            // first slot.
            foreach (var slot in blessSlots)
            {
                var bless = slot ?? "";
                string source = "";
                // An empty slot skips the search.
                if (bless.Length > 0 && carriedSkills != null)
                    source = carriedSkills.FirstOrDefault(s => !string.IsNullOrEmpty(s) && !used.Contains(s)
                        && IsEvolvable(s) && SameFamily(s, bless)) ?? "";
                if (source.Length > 0) used.Add(source);
                // When matched, the evolved skill is the bless slot's own skill.
                result.Add(new BlessSlotEvaluation(bless, source.Length > 0, source, source.Length > 0 ? bless : ""));
            }
            return result;
        }

        /// <summary>携带技能 skillName 是否匹配某个超级赐福槽；匹配时给出进化后的技能。</summary>
        public static bool TryMatchCarriedBless(string skillName, IReadOnlyList<string>? blessSlots, IReadOnlyList<string>? carriedSkills, out string evolveTarget)
        {
            // Uses the full evaluation so the one-carried-skill-per-slot pairing is exactly what
            // EvaluateBlessSlots reports.
            var hit = EvaluateBlessSlots(blessSlots, carriedSkills)
                .FirstOrDefault(e => e.IsMatched && e.SourceSkill == skillName);
            evolveTarget = hit?.EvolvedSkill ?? "";
            return hit != null;
        }

        /// <summary>可进化的低/高级技能在赐福池里对应的同族超级技能。</summary>
        public static bool TryResolveBlessEvolution(string skillName, IReadOnlyList<string> poolSuperSkills, out string superSkillName)
        {
            superSkillName = "";
            if (string.IsNullOrEmpty(skillName) || poolSuperSkills == null || !IsEvolvable(skillName)) return false;
            // Returns the first pool entry of the same family in pool order; the tier of the pool
            // entries is not checked.
            superSkillName = poolSuperSkills.FirstOrDefault(s => !string.IsNullOrEmpty(s) && SameFamily(s, skillName)) ?? "";
            return superSkillName.Length > 0;
        }
    }
}
