/*
 * Keeps a per-character client cache of mounts, and turns each mount action into a
 * request/response round trip with the server. It also holds static lookup tables for species,
 * ornaments, ornament realms, skills and dye schemes. Each action method builds a request DTO and
 * sends it through SendAsync. On a null or unsuccessful response it shows a red failure toast and
 * returns a failed result before touching the cache. Most successful actions write the returned
 * mount into the cache through UpsertCache, which raises MountDataUpdated, then may refresh
 * inventory or character data through SyncAfterMutationAsync and show a success toast. A local
 * copy of the auto-feed safety rules builds a feeding preview without any request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;
using DORSAREN.Autoload;
using DORSAREN.Data;

namespace DORSAREN.Net

{
    /// <summary>
    /// 统驭坐骑客户端门面：向服务端发送坐骑请求，并按角色缓存坐骑数据。
    /// </summary>
    public static class MountNetClient
    {
        // ─────────────── 规则常量 ───────────────
        /// <summary>每角色最多拥有坐骑数量。</summary>
        public const int MaxMountsPerCharacter = 10;

        /// <summary>单坐骑最多统御召唤兽数量。</summary>
        public const int MaxControlledPetsPerMount = 4;

        /// <summary>坐骑等级上限。</summary>
        public const int MaxMountLevel = 150;

        /// <summary>坐骑可超越角色等级的上限（等级压制）。</summary>
        public const int MaxCharacterLevelLead = 15;

        /// <summary>坐骑技能点总上限。</summary>
        public const int MaxTotalSkillPoints = 30;

        /// <summary>随坐骑等级获得的基础技能点上限。</summary>
        public const int MaxLevelGrantedSkillPoints = 6;

        /// <summary>通过银两兑换可获得的额外技能点上限。</summary>
        public const int MaxExtraExchangedPoints = 24;

        /// <summary>兑换额外技能点的最低坐骑等级。</summary>
        public const int SkillPointExchangeMinMountLevel = 100;

        /// <summary>每次兑换额外技能点的银两消耗。</summary>
        public const int SkillPointExchangeSilverCost = 1500000;

        /// <summary>每次兑换额外技能点的基础经验消耗，实际按已兑换次数递进。</summary>
        public const long SkillPointExchangeBaseExpCost = 50000L;

        /// <summary>重置统御技能的银两消耗，将全部加点技能返还为技能点。</summary>
        public const int ResetSkillsSilverCost = 500000;

        /// <summary>坐骑好感度上限。</summary>
        public const int MaxGoodwill = 100;

        /// <summary>坐骑饱食度上限。</summary>
        public const int MaxSatiety = 100;

        /// <summary>坐骑装饰最高阶数。</summary>
        public const int MaxOrnamentRealm = 8;

        /// <summary>坐骑装饰耐久度上限。</summary>
        public const int MaxOrnamentDurability = 100;


        /// <summary>颜灵果道具 ID（染色消耗）。</summary>
        public const int DyeFruitItemId = 13034;

        /// <summary>公共坐骑灵珠道具 ID。</summary>
        public const int PublicMountPearlItemId = 13040;
        /// <summary>种族坐骑灵珠道具 ID。</summary>
        public const int RaceMountPearlItemId = 13041;
        /// <summary>特定坐骑令牌道具 ID。</summary>
        public const int SpecialMountTokenItemId = 13042;
        /// <summary>坐骑试炼符道具 ID。</summary>
        public const int MountTrialRuneItemId = 13043;
        /// <summary>玄灵珠·回春道具 ID。</summary>
        public const int RiderStoneHuichunItemId = 13044;
        /// <summary>玄灵珠·破军道具 ID。</summary>
        public const int RiderStonePojunItemId = 13045;


        // ─────────────── 事件 ───────────────
        /// <summary>坐骑数据已更新（角色 ID）。UI 层订阅以刷新展示。</summary>
        public static event Action<long> MountDataUpdated;

        // ─────────────── 本地缓存（按 charId）───────────────
        private static readonly Dictionary<long, List<MountInfoDto>> _mountsByChar = new();
        /// <summary>
        /// Active ride mount id per character. A stored null means not riding, and
        /// GetCachedActiveRideId also returns null for a character with no entry, so callers cannot
        /// tell the two cases apart.
        /// </summary>
        private static readonly Dictionary<long, long?> _activeRideByChar = new();
        /// <summary>
        /// Equipped rider stone item id per character. GetMountsAsync and the mount item and rider
        /// stone responses write it, and 0 is what GetCachedRiderStoneItemId returns when nothing
        /// is stored.
        /// </summary>
        private static readonly Dictionary<long, int> _riderStoneByChar = new();
        /// <summary>
        /// Characters whose full list was fetched successfully. Only GetMountsAsync adds to this
        /// set and nothing in this class removes from it, so after one successful fetch later list
        /// reads come from the cache unless force is passed.
        /// </summary>
        private static readonly HashSet<long> _loadedChars = new();

        /// <summary>
        /// Ids of zero or below mean no character in every cache reader, so they never count as
        /// loaded.
        /// </summary>
        public static bool IsCacheLoaded(long charId) => charId > 0 && _loadedChars.Contains(charId);

        /// <summary>
        /// Returns the cached list itself, so what a caller holds changes as UpsertCache and
        /// ReleaseMountAsync edit that list. An unknown or non-positive id gets the shared empty
        /// array.
        /// </summary>
        public static IReadOnlyList<MountInfoDto> GetCachedMounts(long charId)
        {
            if (charId <= 0 || !_mountsByChar.TryGetValue(charId, out var list))
                return Array.Empty<MountInfoDto>();
            return list;
        }

        /// <summary>
        /// Null covers both not riding and no cached data. After RideMountAsync reports a dismount,
        /// for example, the stored value is null.
        /// </summary>
        public static long? GetCachedActiveRideId(long charId)
        {
            if (charId <= 0 || !_activeRideByChar.TryGetValue(charId, out var id))
                return null;
            return id;
        }

        /// <summary>
        /// Zero stands both for no stone equipped and for no cached data.
        /// </summary>
        public static int GetCachedRiderStoneItemId(long charId)
        {
            if (charId <= 0 || !_riderStoneByChar.TryGetValue(charId, out var id))
                return 0;
            return id;
        }

        /// <summary>
        /// Linear search over the cached list. It returns null when the mount is not cached or the
        /// character id is not positive.
        /// </summary>
        public static MountInfoDto FindCachedMount(long charId, long mountId)
        {
            return GetCachedMounts(charId).FirstOrDefault(m => m.MountId == mountId);
        }

        /// <summary>收集所有统御召唤兽 pet_id → (主坐骑 mount_id, 坐骑名)。</summary>
        public static Dictionary<long, (long mountId, string mountName)> GetControlledPetOwnerMap(long charId)
        {
            // Maps each controlled pet id to the mount that controls it. If one pet id appears
            // under two cached mounts, the mount later in the list overwrites the earlier entry.
            var map = new Dictionary<long, (long, string)>();
            foreach (var m in GetCachedMounts(charId))
            {
                if (m.ControlledPetIds == null) continue;
                // A mount with an empty name is labelled by its species, so an unnamed shape 504
                // mount is recorded as 汗血宝马.
                foreach (var pid in m.ControlledPetIds)
                    map[pid] = (m.MountId, string.IsNullOrEmpty(m.Name) ? GetSpeciesName(m.ShapeId) : m.Name);
            }
            // Empty until mounts are cached for the character, because GetCachedMounts returns no
            // mounts before then.
            return map;
        }

        // ─────────────── 静态图鉴 ───────────────
        /// <summary>坐骑种类编号与名称、种族的映射。</summary>
        public sealed record MountSpeciesMeta(int ShapeId, string Name, string Race);

        /// <summary>
        /// Eleven species with shape ids 500 to 510. GetSpeciesName and GetSpeciesRace scan this
        /// array in order and stop at the first match.
        /// </summary>
        public static readonly MountSpeciesMeta[] AllSpecies =
        {
            new(500, "宝贝葫芦", "公共"), new(501, "神气小龟", "公共"),
            new(502, "闲云野鹤", "仙"), new(503, "云魅仙鹿", "仙"),
            new(504, "汗血宝马", "人"), new(505, "欢喜羊羊", "人"),
            new(506, "披甲战狼", "魔"), new(507, "魔力斗兽", "魔"),
            new(508, "山河画卷", "仙"), new(509, "凌霄飞剑", "人"),
            new(510, "阴司鬼轿", "魔"),
        };

        public static string GetSpeciesName(int shapeId)
        {
            foreach (var s in AllSpecies) if (s.ShapeId == shapeId) return s.Name;
            // An unknown id is not an error: shape 999 returns 坐骑#999.
            return $"坐骑#{shapeId}";
        }

        public static string GetSpeciesRace(int shapeId)
        {
            foreach (var s in AllSpecies) if (s.ShapeId == shapeId) return s.Race;
            // Unknown shape ids fall back to the 公共 race, the race that shapes 500 and 501 have.
            return "公共";
        }

        /// <summary>坐骑种类允许的主属性集合。</summary>
        public static readonly string[] ValidMainAttributes = { "体质", "魔力", "力量", "耐力", "敏捷" };

        // 坐骑装饰
        /// <summary>装饰（OrnamentId）与道具（ItemsJsonId）、所属种类 ID 的映射。</summary>
        public sealed record MountOrnamentMeta(int ItemsJsonId, int OrnamentId, string Name, int MountShapeId, string AliasName = null);

        /// <summary>
        /// Thirty-three ornaments, three per species. Item ids run 13001 to 13033 and ornament ids
        /// 7000 to 7102. The two ranges do not overlap, so TryGetOrnament can accept either kind of
        /// id without ambiguity.
        /// </summary>
        public static readonly MountOrnamentMeta[] AllOrnaments =
        {
            new(13001, 7000, "旗开得胜", 500),
            new(13002, 7001, "霸王雄风", 500),
            new(13003, 7002, "展翅高飞", 500),
            new(13004, 7010, "威武不屈", 501),
            new(13005, 7011, "深藏不露", 501),
            new(13006, 7012, "独眼观天", 501),
            new(13007, 7020, "霓裳魅影", 502),
            new(13008, 7021, "烈焰燃情", 502),
            new(13009, 7022, "披星戴月", 502),
            new(13010, 7030, "天雨流芳", 503),
            new(13011, 7031, "灵光再现", 503),
            new(13012, 7032, "倾国倾城", 503),
            new(13013, 7040, "流星天马", 504),
            new(13014, 7041, "异国浓情", 504, "异域浓情"),
            new(13015, 7042, "威猛将军", 504),
            new(13016, 7050, "如花似玉", 505),
            new(13017, 7051, "知情达意", 505, "知情达理"),
            new(13018, 7052, "气宇轩昂", 505),
            new(13019, 7060, "铁血豪情", 507),
            new(13020, 7061, "唯我独尊", 507),
            new(13021, 7062, "傲视天下", 507),
            new(13022, 7070, "异域风情", 506),
            new(13023, 7071, "叱咤风云", 506),
            new(13024, 7072, "假面勇者", 506),
            new(13025, 7080, "羽化登仙", 508),
            new(13026, 7081, "道法自然", 508),
            new(13027, 7082, "步步生莲", 508),
            new(13028, 7090, "众星拱月", 509),
            new(13029, 7091, "七尺寒霜", 509),
            new(13030, 7092, "剑舞龙蛇", 509),
            new(13031, 7100, "霸气天成", 510),
            new(13032, 7101, "狐媚倾城", 510),
            new(13033, 7102, "牛气冲天", 510),
        };

        /// <summary>装饰按 shapeId 查询列表。</summary>
        public static IReadOnlyList<MountOrnamentMeta> GetOrnamentsForMount(int shapeId)
            => AllOrnaments.Where(o => o.MountShapeId == shapeId).ToArray();

        /// <summary>
        /// Takes either an ItemsJsonId or an OrnamentId and returns the first matching entry. Both
        /// 13013 and 7040 resolve to 流星天马, and an id that matches neither gives null.
        /// </summary>
        public static MountOrnamentMeta TryGetOrnament(int itemOrOrnamentId)
        {
            foreach (var o in AllOrnaments)
                if (o.ItemsJsonId == itemOrOrnamentId || o.OrnamentId == itemOrOrnamentId) return o;
            return null;
        }

        /// <summary>有效装饰属性种类。</summary>
        public static readonly string[] ValidOrnamentStatTypes = { "气血", "伤害", "防御", "速度", "灵力" };

        // 装饰阶数
        public sealed record OrnamentRealmMeta(
            int Realm,
            int RequiredMountLevel,
            long UpgradeExpToNext,
            int Hp,
            int Damage,
            int Defense,
            int Speed,
            int Spirit
        );

        /// <summary>
        /// Realm 1 needs no mount level, and each later realm needs a higher one, up to 120 at
        /// realm 8. Realm 8 is the last row and has an UpgradeExpToNext of 0. The five trailing
        /// columns are the stat bonuses that GetOrnamentStatValue returns.
        /// </summary>
        public static readonly OrnamentRealmMeta[] AllRealms =
        {
            new(1, 0,   200000L,  36, 27, 23, 13, 9),
            new(2, 20,  430000L,  48, 30, 26, 15, 11),
            new(3, 40,  850000L,  60, 33, 29, 17, 13),
            new(4, 60, 1520000L,  72, 36, 32, 19, 15),
            new(5, 80, 2500000L,  84, 39, 35, 21, 17),
            new(6, 100,3850000L,  96, 42, 38, 23, 19),
            new(7, 110,5650000L, 108, 45, 41, 25, 21),
            new(8, 120,0L,        120,48, 44, 27, 23),
        };

        /// <summary>
        /// Returns null for any realm outside 1 to 8, including 0.
        /// </summary>
        public static OrnamentRealmMeta TryGetRealm(int realm)
        {
            foreach (var r in AllRealms) if (r.Realm == realm) return r;
            return null;
        }

        /// <summary>
        /// Returns one stat bonus of a realm, selected by a name from ValidOrnamentStatTypes. The
        /// name is trimmed first, so realm 3 with " 伤害 " gives 33. An unknown realm, a blank name
        /// or an unrecognised name gives 0.
        /// </summary>
        public static int GetOrnamentStatValue(int realm, string statType)
        {
            var meta = TryGetRealm(realm);
            if (meta == null || string.IsNullOrWhiteSpace(statType)) return 0;
            return statType.Trim() switch
            {
                "气血" => meta.Hp,
                "伤害" => meta.Damage,
                "防御" => meta.Defense,
                "速度" => meta.Speed,
                "灵力" => meta.Spirit,
                _ => 0
            };
        }

        // 统御技能
        /// <summary>统御技能元数据（含分支）。</summary>
        public sealed record MountSkillMeta(
            int SkillId,
            int OfficialSkillId,
            string Name,
            string Branch,
            int MaxLevel,
            string IconKey,
            string Brief
        );

        /// <summary>
        /// Thirty skills with SkillIds 13001 to 13030, grouped under the Branch strings listed in
        /// SkillBranchOrder. Every skill caps at level 3 except the five 属性 skills, which cap at
        /// 10. These ids reuse numbers that AllOrnaments uses as item ids: 13005 is a skill here
        /// and an ornament item there.
        /// </summary>
        public static readonly MountSkillMeta[] AllSkills =
        {
            // ── 辅助 ──
            new(13001, 612,  "延年益寿", "辅助", 3, "延年益寿",  "统驭宠食长寿类寿命提升"),
            new(13002, 610,"忠贯日月",  "辅助",  3, "忠贯日月",  "战斗中减缓统驭宠忠诚消耗"),
            new(13003, 611,  "正身清心", "辅助", 3, "正身清心", "提升统驭宠抗封率"),
            // ── 体质 ──
            new(13004, 56235,"鲸波万仞",  "体质",  3, "鲸波万仞",  "增加气血上限"),
            new(13005, 606,"大浪淘沙",  "体质",  3, "大浪淘沙",  "提升连击伤害并减伤"),
            new(13006, 607,"炫火乱舞",  "体质",  3, "炫火乱舞",  "受法术伤害降低"),
            new(13007, 609,"水来土掩",  "体质",  3, "水来土掩",  "气血低时提升法防或回血"),
            // ── 魔力 ──
            new(13008, 56236, "凤鸣朝阳", "魔力", 3, "凤鸣朝阳", "提升法术伤害结果"),
            new(13009, 56240, "山高水长", "魔力", 3, "山高水长", "提升群法伤害结果"),
            new(13010, 56241, "电光石火", "魔力", 3, "电光石火", "提升法术暴击率"),
            new(13011, 56242, "心有灵犀", "魔力", 3, "心有灵犀", "降低消耗蓝耗并增伤"),
            // ── 力量 ──
            new(13012, 56237, "如虎添翼", "力量", 3, "如虎添翼",  "增加物理伤害力"),
            new(13013, 600,"开天辟地",  "力量",  3, "开天辟地",  "提升物理暴击伤害与穿防"),
            new(13014, 601,  "破釜沉舟", "力量", 3, "破釜沉舟·坐骑", "物理暴击率与命中率提高"),
            new(13015, 56244, "狼烟四起", "力量", 3, "狼烟四起", "普通物理攻击额外追击/增伤"),
            // ── 耐力 ──
            new(13016, 56238, "气壮如牛", "耐力", 3, "气壮如牛", "提高物防并减免物理伤害"),
            new(13017, 56245, "太平有象", "耐力", 3, "太平有象", "护盾与反震抗性提升"),
            new(13018, 602,  "金刚护身", "耐力", 3, "金刚护身", "大幅提升物理防御"),
            new(13019, 603,  "偃旗息鼓", "耐力", 3, "偃旗息鼓", "降低被暴击概率与暴伤"),
            // ── 敏捷 ──
            new(13020, 56239, "动如脱兔", "敏捷", 3, "动如脱兔",  "额外提高速度加成"),
            new(13021, 605,"乾坤借速",  "敏捷", 3, "乾坤借速",  "首回合或全程速度增益"),
            new(13022, 56246, "白鹤亮翅", "敏捷", 3, "白鹤亮翅", "提高物法闪避与躲避率"),
            new(13023, 56247, "如鱼得水", "敏捷", 3, "如鱼得水", "提高物法命中与抵抗封印"),
            new(13024, 604,  "飞火流星", "敏捷", 3, "飞火流星",  "速度差增伤与出手增益"),
            new(13025, 608,  "铜墙铁壁", "敏捷", 3, "铜墙铁壁",  "高敏宠防御与免伤补偿"),
            // ── 属性 ──
            new(13026, 56248,"九灵铁骨",  "属性", 10, "九灵铁骨",  "额外增加统驭宠体质属性"),
            new(13027, 56249,"避水通灵",  "属性",  10, "避水通灵",  "额外增加统驭宠魔力属性"),
            new(13028, 56250, "金犼撼山", "属性", 10, "金犼撼山", "额外增加统驭宠力量属性"),
            new(13029, 56251, "玄鼋千载", "属性", 10, "玄鼋千载", "额外增加统驭宠耐力属性"),
            new(13030, 56252, "龙马凌风", "属性", 10, "龙马凌风", "每级均衡增加统驭宠气血/速度"),
        };

        /// <summary>技能图标：优先技能百科来源的图标键，缺失时回退 IconKey。</summary>
        public static string ResolveSkillIconKey(MountSkillMeta skill)
        {
            // The skill encyclopedia is asked first, by id and name. Only a null or empty answer
            // falls back to the table's IconKey, which for 破釜沉舟 differs from the skill name.
            var key = SkillEncyclopediaSource.IconKeyForId(skill.SkillId, skill.Name);
            return string.IsNullOrEmpty(key) ? skill.IconKey : key;
        }

        /// <summary>
        /// The current level line always comes first. For example, curLv 2 on a 3-level skill puts
        /// 当前等级：2/3 above the body.
        /// </summary>
        public static string ResolveSkillTooltip(MountSkillMeta skill, int curLv)
        {
            string body = SkillEncyclopediaSource.TooltipBodyForId(skill.SkillId, skill.Name);
            // Without encyclopedia text, the body is built from the table: branch, a passive
            // marker, the max level and the Brief.
            if (string.IsNullOrWhiteSpace(body))
                body = $"#W【分支】{skill.Branch}（被动 · 最高 {skill.MaxLevel} 级）\n{skill.Brief}";
            return $"#G当前等级：{curLv}/{skill.MaxLevel}\n{body}";
        }

        /// <summary>分支显示顺序。</summary>
        public static readonly string[] SkillBranchOrder =
        {
            "辅助", "体质", "魔力", "力量", "耐力", "敏捷", "属性"
        };

        /// <summary>
        /// The silver cost is flat. The exp cost grows with the points already exchanged: the count
        /// is clamped to 0..23, then one is added. With 0 prior points the exp is 50000 and with 5
        /// it is 300000. Any count of 24 or more is charged as 23, giving 1200000, and a negative
        /// count is charged like 0.
        /// </summary>
        public static (int silver, long exp) GetSkillPointExchangeCost(int currentExtraPoints)
        {
            int charge = Math.Clamp(currentExtraPoints, 0, MaxExtraExchangedPoints - 1);
            // checked makes an overflow throw instead of wrapping, though the clamp above already
            // keeps the product at 1200000 or less.
            return (SkillPointExchangeSilverCost, checked(SkillPointExchangeBaseExpCost * (charge + 1)));
        }

        /// <summary>
        /// Mount level may exceed character level by at most MaxCharacterLevelLead and never passes
        /// MaxMountLevel. Level 50 gives 65 and level 140 gives 150. Level 0 or a negative level is
        /// treated as 1, which gives 16.
        /// </summary>
        public static int GetMountLevelCap(int characterLevel)
        {
            int safeCharacterLevel = Math.Max(1, characterLevel);
            return Math.Clamp(safeCharacterLevel + MaxCharacterLevelLead, 1, MaxMountLevel);
        }

        /// <summary>是否已装备有效翔瑞（读取 official_wardrobe_json 的 mount 字段）。
        /// classic_* 与 500–510 号基础坐骑不算翔瑞。</summary>
        public static bool HasEquippedXiangrui(CharacterDto character)
        {
            // Only a mount value that is non-empty, not "0", not prefixed with classic_ and not a
            // base shape id counts. A missing character, missing JSON, a missing mount key or
            // unparsable JSON returns false.
            if (character == null) return false;
            string json = character.OfficialWardrobeJson;
            if (string.IsNullOrWhiteSpace(json) || json == "{}") return false;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
                if (!doc.RootElement.TryGetProperty("mount", out var mountEl)) return false;
                // A mount value that is not a string, such as the number 505, is converted to its
                // JSON text, so it still reaches the numeric range check below.
                string val = mountEl.ValueKind == JsonValueKind.String
                    ? (mountEl.GetString() ?? "").Trim()
                    : mountEl.ToString().Trim();
                if (string.IsNullOrEmpty(val) || val == "0") return false;
                // The prefix check ignores case, so CLASSIC_x is excluded as well.
                if (val.StartsWith("classic_", StringComparison.OrdinalIgnoreCase)) return false;
                if (int.TryParse(val, out var id) && id >= 500 && id <= 510) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>染色摘要：(角色装饰方案, 坐骑装饰染色方案)，返回 scheme_name 或 "原色"。</summary>
        public static (string characterDecoration, string mountOrnament) ParseDyeSummary(string dyeJson)
        {
            // Both halves start as 原色 and keep that value for empty, "{}", non-object or
            // unparsable input.
            string character = "原色";
            string ornament = "原色";
            if (string.IsNullOrWhiteSpace(dyeJson) || dyeJson == "{}")
                return (character, ornament);
            try
            {
                using var doc = JsonDocument.Parse(dyeJson);
                // An array or scalar at the root is treated the same as no dye data.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return (character, ornament);

                // scheme_name wins over color_index. With only color_index 3 the label is 翠羽青, and
                // an index outside DyeSchemes, such as 9, gives 方案#9.
                if (doc.RootElement.TryGetProperty("scheme_name", out var charName) && charName.ValueKind == JsonValueKind.String)
                    character = charName.GetString() ?? character;
                else if (doc.RootElement.TryGetProperty("color_index", out var charIdx) && charIdx.ValueKind == JsonValueKind.Number)
                    character = FindDyeSchemeLabel(charIdx.GetInt32());

                // Ornament dye is read from a nested ornament_dye object with the same two keys.
                // Without that object the ornament half stays 原色 even when the character half is
                // set.
                if (doc.RootElement.TryGetProperty("ornament_dye", out var ornDye) && ornDye.ValueKind == JsonValueKind.Object)
                {
                    if (ornDye.TryGetProperty("scheme_name", out var o) && o.ValueKind == JsonValueKind.String)
                        ornament = o.GetString() ?? ornament;
                    else if (ornDye.TryGetProperty("color_index", out var oi) && oi.ValueKind == JsonValueKind.Number)
                        ornament = FindDyeSchemeLabel(oi.GetInt32());
                }
            }
            catch { /* ignore */ }
            // If parsing throws part way, for instance on a color_index that does not fit a 32-bit
            // int, any half already assigned keeps its value.
            return (character, ornament);
        }

        // 颜灵果染色方案
        /// <summary>方案名与索引、颜色前缀的映射。</summary>
        public static readonly (string name, int index, string color)[] DyeSchemes =
        {
            ("原色", 0, "#W"), ("赤焰红", 1, "#R"), ("琥珀金", 2, "#Y"),
            ("翠羽青", 3, "#G"), ("玄幽蓝", 4, "#B"), ("紫霄韵", 5, "#M"),
        };

        /// <summary>
        /// Linear lookup by index. An unknown index gives a numbered placeholder label instead of
        /// an error.
        /// </summary>
        private static string FindDyeSchemeLabel(int schemeIdx)
        {
            foreach (var d in DyeSchemes)
                if (d.index == schemeIdx) return d.name;
            return $"方案#{schemeIdx}";
        }

        /// <summary>
        /// Picks an icon in three steps: the given ornament's item icon, then the first ornament of
        /// the species whose icon loads, then the public mount pearl icon. An ornamentItemOrId that
        /// is null, 0 or negative skips the first step.
        /// </summary>
        public static Texture2D LoadMountPreviewIcon(int shapeId, int? ornamentItemOrId)
        {
            if (ornamentItemOrId.HasValue && ornamentItemOrId.Value > 0)
            {
                // TryGetOrnament accepts either id form, so a caller may pass an ornament's item
                // id or its ornament id.
                var item = TryGetOrnament(ornamentItemOrId.Value);
                if (item != null)
                {
                    var itemIcon = ItemIconLoader.LoadItemIcon(item.Name, false);
                    if (itemIcon != null) return itemIcon;
                }
            }

            // For shape 503 with no ornament given, 天雨流芳 is tried first. A shape with no
            // ornaments, such as an unknown id, goes straight to the pearl icon.
            foreach (var o in GetOrnamentsForMount(shapeId))
            {
                var fallbackIcon = ItemIconLoader.LoadItemIcon(o.Name, false);
                if (fallbackIcon != null) return fallbackIcon;
            }

            // Last step for every shape, including shapes whose ornament icons all failed to load.
            return ItemIconLoader.LoadItemIcon("公共坐骑灵珠", false);
        }

        // ─────────────── 解析工具 ───────────────
        /// <summary>读取数字或数字字符串形式的 JSON 整数，失败返回 0。</summary>
        public static int ReadJsonElemInt(JsonElement elem)
        {
            // A number that does not fit an int, including a fraction, fails TryGetInt32 and ends
            // as 0. A string such as "12" parses to 12. Every other kind, including an undefined
            // default element, also gives 0.
            if (elem.ValueKind == JsonValueKind.Number && elem.TryGetInt32(out var v))
                return v;
            if (elem.ValueKind == JsonValueKind.String && int.TryParse(elem.GetString(), out var v2))
                return v2;
            return 0;
        }

        private static bool TryGetInstanceBool(JsonElement inst, string key)
        {
            // Only JSON true counts: the string "true" or the number 1 both read as false.
            return inst.TryGetProperty(key, out var prop) && prop.ValueKind == JsonValueKind.True;
        }

        private static bool TryGetInstanceNonEmptyArray(JsonElement inst, string key)
        {
            // A missing key, a value that is not an array and an empty array all read as false.
            return inst.TryGetProperty(key, out var prop) && prop.ValueKind == JsonValueKind.Array && prop.GetArrayLength() > 0;
        }

        /// <summary>
        /// The fallback applies only when the key is missing. A key that is present but unreadable
        /// still yields 0 through ReadJsonElemInt.
        /// </summary>
        private static int TryGetInstanceInt(JsonElement inst, string key, int fallback = 0)
        {
            if (!inst.TryGetProperty(key, out var prop)) return fallback;
            return ReadJsonElemInt(prop);
        }

        /// <summary>
        /// 自动喂食候选安全判定（客户端镜像）。
        /// skipReason 非 null 时代表不安全（已注明原因）。
        /// </summary>
        public static bool IsSafeAutoFeedCandidate(InventorySlotDto slot, ItemData tpl, out string skipReason)
        {
            // Checks run in a fixed order, and the first one that fails sets skipReason. A locked
            // item in a non-food category is therefore reported as a category skip, not a lock
            // skip. Callers are expected to pass a non-null slot and tpl.
            skipReason = null;
            if (slot.ItemCount <= 0) { skipReason = "空槽或数量不足"; return false; }

            // The range 13001 through RiderStonePojunItemId (13045) covers the ornament items, the
            // dye fruit and every pearl, token and stone constant above. The TryGetOrnament check
            // also protects any item whose id equals an OrnamentId, such as 7000.
            int itemId = slot.ItemId;
            // 坐骑专属道具（装饰/颜灵果/灵珠/令牌/玄灵珠等）绝不自动消耗
            if ((itemId >= 13001 && itemId <= RiderStonePojunItemId) || TryGetOrnament(slot.ItemId) != null)
            { skipReason = "坐骑专属道具受保护"; return false; }

            // 食物/药品白名单
            uint category = tpl.Category;
            // Only template categories 1, 2, 10 and 149 can be fed. Any other category is rejected
            // before the lock and name checks run.
            if (category is not (1 or 2 or 10 or 149)) { skipReason = "非可喂食物品类别"; return false; }

            if (slot.Locked) { skipReason = "道具已上锁"; return false; }
            string name = tpl.Name ?? "";
            // The name checks match substrings ordinally on the template name, so any name
            // containing 特技 or 无级别 is protected.
            if (name.Contains("特技", StringComparison.Ordinal)) { skipReason = "特技道具受保护"; return false; }
            if (name.Contains("无级别", StringComparison.Ordinal)) { skipReason = "无级别道具受保护"; return false; }

            // Both values accept numeric or numeric-string JSON through ReadJsonElemInt, and
            // become 0 when absent or unreadable.
            int grade = ReadJsonElemInt(tpl.Grade);
            int levelLimit = ReadJsonElemInt(tpl.LevelLimit);
            int sortGrade = grade;
            // 不能直接覆盖模板阶品: 装备/药品的品质常在实例 InstanceData["品质"],
            // 否则高阶珍贵装备仍会被判为低品质而被一键喂食误吞.
            if (slot.InstanceData is { } inst && inst.ValueKind == JsonValueKind.Object)
            {
                // Instance flags are checked before any grade, so a treasure or gemmed item is
                // protected whatever its grade.
                if (TryGetInstanceBool(inst, "IsTreasure") || TryGetInstanceBool(inst, "珍品"))
                { skipReason = "珍品道具受保护"; return false; }
                // Any inlaid gem or a StarLevel above 0 protects the item. Chinese and English
                // keys are both checked.
                if (TryGetInstanceNonEmptyArray(inst, "宝石") || TryGetInstanceNonEmptyArray(inst, "InlaidGems") || TryGetInstanceInt(inst, "StarLevel") > 0)
                { skipReason = "宝石/镶嵌道具受保护"; return false; }
                if (TryGetInstanceNonEmptyArray(inst, "特效") || TryGetInstanceNonEmptyArray(inst, "Effects")
                    || TryGetInstanceNonEmptyArray(inst, "特技") || TryGetInstanceNonEmptyArray(inst, "SpecialSkills")
                    || TryGetInstanceBool(inst, "无级别"))
                { skipReason = "特殊词条装备受保护"; return false; }
                // Quality 3 or more under either key protects the item, so an instance 品质 of 3 or
                // higher never reaches the grade override below.
                if (Math.Max(TryGetInstanceInt(inst, "Quality"), TryGetInstanceInt(inst, "品质")) >= 3)
                { skipReason = "高品质道具受保护"; return false; }

                // The largest of 品质, Grade and grade replaces the template grade when it is
                // positive. A template grade of 30 with an instance Grade of 90 gives sortGrade
                // 90, which the check below rejects.
                int instanceSortGrade = Math.Max(
                    TryGetInstanceInt(inst, "品质"),
                    Math.Max(TryGetInstanceInt(inst, "Grade"), TryGetInstanceInt(inst, "grade")));
                if (instanceSortGrade > 0)
                    sortGrade = instanceSortGrade;
            }

            // Grade 80 or more protects an item of any category, but a level limit of 80 or more
            // protects only category 2. A category 1 item with level limit 90 and grade 10 still
            // passes.
            if (sortGrade >= 80 || (tpl.Category == 2 && levelLimit >= 80))
            { skipReason = "高品阶/高等级道具受保护"; return false; }

            // skipReason stays null on success.
            return true;
        }

        /// <summary>构造自动喂食预览摘要（纯本地推算，不发送服务器请求）。</summary>
        public static AutoFeedPreviewSummary BuildAutoFeedPreview(IReadOnlyList<InventorySlotDto> inventory)
        {
            // Applies IsSafeAutoFeedCandidate to the given inventory and sorts the items that pass
            // into a consumption plan, while counting the protected ones.
            var candidates = new List<AutoFeedPreviewCandidate>();
            int skippedProtected = 0;

            // With no inventory, or no GameData instance, the result is an empty summary with both
            // counts at zero.
            if (inventory == null || GameData.Instance == null)
                return new AutoFeedPreviewSummary(candidates, 0, 0);

            // Empty slots are dropped up front and the rest are visited by page, then slot. The
            // final order comes from the sort below.
            foreach (var slot in inventory.Where(s => s.ItemCount > 0).OrderBy(s => s.PageIndex).ThenBy(s => s.SlotIndex))
            {
                // A slot whose item has no template is skipped without being counted as protected.
                if (!GameData.Instance.TryGetItemById(slot.ItemId, out var tpl)) continue;
                // Mount-specific items are skipped before the safety check, so they never add to
                // skippedProtected, although IsSafeAutoFeedCandidate would reject them as well.
                if (slot.ItemId >= 13001 && slot.ItemId <= RiderStonePojunItemId) continue;
                if (TryGetOrnament(slot.ItemId) != null) continue;

                // The reason text is discarded here; only the rejection itself is used.
                if (!IsSafeAutoFeedCandidate(slot, tpl, out var _))
                {
                    uint category = tpl.Category;
                    // Only rejected items from feedable categories count as protected skips. An
                    // item rejected for its category is not counted.
                    if (category is 1 or 2 or 10 or 149) skippedProtected++;
                    continue;
                }

                // The grade is recomputed with the same instance override the safety check used,
                // so each row carries the grade that passed the under-80 check.
                int grade = ReadJsonElemInt(tpl.Grade);
                if (slot.InstanceData is { } inst && inst.ValueKind == JsonValueKind.Object)
                {
                    int instanceSortGrade = Math.Max(
                        TryGetInstanceInt(inst, "品质"),
                        Math.Max(TryGetInstanceInt(inst, "Grade"), TryGetInstanceInt(inst, "grade")));
                    if (instanceSortGrade > 0)
                        grade = instanceSortGrade;
                }
                // SortLevel is the template level limit; unlike the grade, it has no instance
                // override.
                int levelLimit = ReadJsonElemInt(tpl.LevelLimit);
                // Categories 1 and 10 get priority 0 and are consumed first. Categories 2 and 149,
                // the only other categories that can pass, get priority 1.
                int priority = (tpl.Category == 1 || tpl.Category == 10) ? 0 : 1;
                // ShownName is preferred, and an empty one falls back to the template Name.
                string displayName = string.IsNullOrEmpty(tpl.ShownName) ? tpl.Name : tpl.ShownName;
                candidates.Add(new AutoFeedPreviewCandidate(slot, tpl, displayName, priority, levelLimit, grade));
            }

            // Sorts ascending by priority, then level limit, then grade, then page and slot, so
            // lower-level and lower-grade items come first and ties keep inventory order. Two
            // priority-0 rows with level limits 10 and 5 put the level-5 row first.
            candidates.Sort((a, b) =>
            {
                int cmp = a.PriorityOrder.CompareTo(b.PriorityOrder);
                if (cmp != 0) return cmp;
                cmp = a.SortLevel.CompareTo(b.SortLevel);
                if (cmp != 0) return cmp;
                cmp = a.SortGrade.CompareTo(b.SortGrade);
                if (cmp != 0) return cmp;
                cmp = a.Slot.PageIndex.CompareTo(b.Slot.PageIndex);
                return cmp != 0 ? cmp : a.Slot.SlotIndex.CompareTo(b.Slot.SlotIndex);
            });

            // Adds up the item counts of all candidate slots, so stacks of 20 and 5 give 25.
            int total = candidates.Sum(x => x.Slot.ItemCount);
            return new AutoFeedPreviewSummary(candidates, skippedProtected, total);
        }

        /// <summary>自动喂食候选行（消耗计划）。</summary>
        public sealed record AutoFeedPreviewCandidate(
            InventorySlotDto Slot,
            ItemData Template,
            string DisplayName,
            int PriorityOrder,
            int SortLevel,
            int SortGrade);

        /// <summary>自动喂食预览汇总。</summary>
        public sealed record AutoFeedPreviewSummary(
            List<AutoFeedPreviewCandidate> Candidates,
            int SkippedProtectedCount,
            int TotalUnitCount);

        /// <summary>
        /// Passing null as the mount still creates the list; this is how the active ride can be
        /// changed without a mount. Only a full list fetch marks the character as loaded.
        /// </summary>
        private static void UpsertCache(long charId, MountInfoDto mount, long? explicitActiveId = null)
        {
            // A non-positive id is ignored without raising MountDataUpdated.
            if (charId <= 0) return;
            if (!_mountsByChar.TryGetValue(charId, out var list))
            {
                list = new List<MountInfoDto>();
                _mountsByChar[charId] = list;
            }
            if (mount != null)
            {
                // An entry with the same MountId is replaced in place, otherwise the mount is
                // appended, so this path never adds a second entry for one mount id.
                int idx = list.FindIndex(m => m.MountId == mount.MountId);
                if (idx >= 0) list[idx] = mount; else list.Add(mount);
            }
            // An explicit active id overrides the mount's own IsActiveRide. A value of 0 or less
            // stores null, and every cached mount's flag is recomputed against the stored value.
            if (explicitActiveId != null)
            {
                _activeRideByChar[charId] = explicitActiveId.Value <= 0 ? null : explicitActiveId.Value;
                foreach (var m in list) m.IsActiveRide = _activeRideByChar[charId] is { } activeMountId && m.MountId == activeMountId;
            }
            else if (mount is { IsActiveRide: true })
            {
                // Without an explicit id, only a mount flagged as riding changes the active id. A
                // mount flagged false leaves the stored active id and the other flags as they
                // were.
                _activeRideByChar[charId] = mount.MountId;
                foreach (var m in list) m.IsActiveRide = (m.MountId == mount.MountId);
            }
            // Raised on every call with a valid id, even when mount is null and the list did not
            // change.
            MountDataUpdated?.Invoke(charId);
        }

        // ─────────────── 通用发送辅助 ───────────────
        private static async Task<TResp> SendAsync<TReq, TResp>(string type, TReq req, int timeoutMs = 6000)
            where TReq : class where TResp : class
        {
            // Returns null when the network singleton is missing or the connection is not open.
            // Every caller treats a null response as a failure.
            var net = NetworkAutoload.Instance;
            if (net == null || !net.IsOpen) return null;
            // 6000 ms is the default wait, and every call in this class uses 6000.
            return await net.SendRequestAsync<TReq, TResp>(type, req, timeoutMs);
        }

        private static void NotifyFailure(string title, string msg)
        {
            // The failure text gets the #R prefix, the same colour prefix DyeSchemes uses for 赤焰红,
            // and shows for 3.5 seconds.
            ToastManager.Instance?.ShowToast(title, "#R" + msg, 3.5f, 0.4f);
        }

        /// <summary>
        /// The refreshes run one after another, inventory first. Any exception is logged, not
        /// thrown, so a failed refresh cannot turn an already successful mount action into a
        /// failure. The character refresh is skipped for ids of zero or below.
        /// </summary>
        private static async Task SyncAfterMutationAsync(long charId, bool refreshInventory = false, bool refreshCharacter = false)
        {
            try
            {
                if (refreshInventory) await ItemStorageOpsClient.QueryAsync();
                if (refreshCharacter && charId > 0) await CharacterOpsClient.GetCharacterFullAsync(charId);
            }
            catch (Exception ex) { GameLog.W("[MountNetClient] 状态刷新异常: " + ex.Message); }
        }

        /// <summary>
        /// An invalid id, or an exception from the pet list call, gives a new empty list instead of
        /// an error.
        /// </summary>
        public static async Task<List<PetListItemDto>> FetchPetsAsync(long charId)
        {
            if (charId <= 0) return new List<PetListItemDto>();
            try { return await PetOpsClient.ListPetsAsync(charId, false); }
            catch (Exception ex) { GameLog.W("[MountNetClient] 拉取召唤兽失败: " + ex.Message); return new List<PetListItemDto>(); }
        }

        /// <summary>
        /// Serves the cache when it is loaded, unless force is set. On a null or failed response it
        /// returns the current cached data with Success false, so callers can still show the cached
        /// mounts together with the error message.
        /// </summary>
        public static async Task<MountListResult> GetMountsAsync(long charId, bool force = false)
        {
            // A non-positive id fails at once, with no request and an empty list.
            if (charId <= 0) return new MountListResult(false, null, new List<MountInfoDto>(), "角色无效");
            if (!force && IsCacheLoaded(charId))
                return new MountListResult(true, GetCachedActiveRideId(charId), GetCachedMounts(charId).ToList(), "");

            var resp = await SendAsync<GetMountListRequestDto, GetMountListResponseDto>(
                "get_mount_list_request", new GetMountListRequestDto { CharacterId = charId }, 6000);
            // A null response returns the cached data with a connection message.
            if (resp == null)
                return new MountListResult(false, GetCachedActiveRideId(charId), GetCachedMounts(charId).ToList(), "连接异常或请求超时");
            if (!resp.Success)
                return new MountListResult(false, GetCachedActiveRideId(charId), GetCachedMounts(charId).ToList(), resp.Reason ?? "获取坐骑列表失败");

            // A successful response replaces the character's whole cached list, active id and
            // rider stone instead of merging, so mounts missing from the response drop out of the
            // cache.
            var mounts = resp.Mounts ?? new List<MountInfoDto>();
            _mountsByChar[charId] = mounts;
            _activeRideByChar[charId] = resp.ActiveRideMountId;
            _riderStoneByChar[charId] = resp.EquippedRiderStoneItemId;
            // IsActiveRide is recomputed from the response's active id, so the flags agree with
            // _activeRideByChar whatever each mount carried.
            foreach (var m in mounts) m.IsActiveRide = resp.ActiveRideMountId is { } activeMountId && m.MountId == activeMountId;
            // This is the only place a character becomes loaded, and the event fires after all
            // caches are written.
            _loadedChars.Add(charId);
            MountDataUpdated?.Invoke(charId);
            // The cache-hit and failure paths return a fresh list through ToList, but this path
            // returns the list now stored in the cache.
            return new MountListResult(true, resp.ActiveRideMountId, mounts, "");
        }

        /// <summary>
        /// charId is not checked here: an invalid id is sent as is, and UpsertCache then ignores
        /// it. On success only the cache is updated; no inventory or character refresh follows.
        /// </summary>
        public static async Task<MountCallResult> GrantMountAsync(
            long charId, int shapeId, string name = null, string mainAttr = null)
        {
            var resp = await SendAsync<GrantMountRequestDto, GrantMountResponseDto>(
                "grant_mount_request",
                new GrantMountRequestDto
                { CharacterId = charId, ShapeId = shapeId, Name = name, MainAttribute = mainAttr });
            // A null response (no open connection) and a failed one share this path, and only a
            // failed response can supply a Reason.
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "获得坐骑失败";
                NotifyFailure("坐骑", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            return new MountCallResult(true, resp.Mount, "获得坐骑成功");
        }

        /// <summary>
        /// mountId is nullable and sent unchanged. The response's ActiveRideMountId, not the
        /// argument, decides what the cache and the toast show.
        /// </summary>
        public static async Task<MountCallResult> RideMountAsync(long charId, long? mountId)
        {
            var resp = await SendAsync<RideMountRequestDto, RideMountResponseDto>(
                "ride_mount_request",
                new RideMountRequestDto { CharacterId = charId, MountId = mountId });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "乘骑/下马操作失败";
                NotifyFailure("坐骑骑乘", msg);
                return new MountCallResult(false, null, msg);
            }
            // The active id and all flags are updated before UpsertCache, so a response without a
            // mount still updates riding state. When a mount is present, passing the active id or
            // 0 makes UpsertCache store null on a dismount and recompute the flags again.
            _activeRideByChar[charId] = resp.ActiveRideMountId;
            if (_mountsByChar.TryGetValue(charId, out var list))
                foreach (var m in list) m.IsActiveRide = resp.ActiveRideMountId is { } activeMountId && m.MountId == activeMountId;
            if (resp.Mount is not null)
                UpsertCache(charId, resp.Mount, resp.ActiveRideMountId ?? 0);
            else
                MountDataUpdated?.Invoke(charId);
            // Awaited before the toast, so the success toast appears only after the character
            // refresh has finished or been logged as failed.
            await SyncAfterMutationAsync(charId, refreshCharacter: true);
            // A non-null active id means riding. The mount name falls back to 坐骑 when the response
            // carries no mount.
            string text = resp.ActiveRideMountId is { } rideMountId
                ? $"已乘骑【{resp.Mount?.Name ?? "坐骑"}】（仅担任队长骑乘时移速生效）"
                : "已下马";
            ToastManager.Instance?.ShowToast("坐骑", text);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>
        /// mainAttr is not checked against ValidMainAttributes here, and the toast repeats the
        /// requested value instead of reading it back from the response.
        /// </summary>
        public static async Task<MountCallResult> ChangeMainAttrAsync(
            long charId, long mountId, string mainAttr)
        {
            var resp = await SendAsync<ChangeMountMainAttrRequestDto, ChangeMountMainAttrResponseDto>(
                "change_mount_main_attr_request",
                new ChangeMountMainAttrRequestDto
                { CharacterId = charId, MountId = mountId, MainAttribute = mainAttr });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "切换主属性失败";
                NotifyFailure("主属性切换", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshCharacter: true);
            ToastManager.Instance?.ShowToast("主属性已切换", "当前主属性：" + mainAttr);
            return new MountCallResult(true, resp.Mount, "主属性已切换");
        }

        /// <summary>
        /// The toast prefers the name on the returned mount and falls back to the requested name
        /// when the response has no mount.
        /// </summary>
        public static async Task<MountCallResult> RenameMountAsync(
            long charId, long mountId, string newName)
        {
            var resp = await SendAsync<RenameMountRequestDto, RenameMountResponseDto>(
                "rename_mount_request",
                new RenameMountRequestDto
                { CharacterId = charId, MountId = mountId, Name = newName });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "坐骑改名失败";
                NotifyFailure("坐骑改名", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            ToastManager.Instance?.ShowToast("坐骑改名", "坐骑已更名为【" + (resp.Mount?.Name ?? newName) + "】");
            return new MountCallResult(true, resp.Mount, "坐骑改名成功");
        }

        /// <summary>
        /// Only the cache is updated; no inventory or character refresh follows.
        /// </summary>
        public static async Task<MountCallResult> SetWarRideAsync(long charId, long mountId, bool isWarRide)
        {
            var resp = await SendAsync<SetMountWarRideRequestDto, SetMountWarRideResponseDto>(
                "set_mount_war_ride_request",
                new SetMountWarRideRequestDto
                { CharacterId = charId, MountId = mountId, IsBattleWarRide = isWarRide });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "战骑展示设置失败";
                NotifyFailure("战骑展示", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            string text = isWarRide ? "已开启战斗战骑展示" : "已关闭战斗战骑展示";
            ToastManager.Instance?.ShowToast("战骑展示", text);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>
        /// hideOrnament is sent as given, and a character refresh follows the cache update.
        /// </summary>
        public static async Task<MountCallResult> SetOrnamentVisibleAsync(
            long charId, long mountId, bool hideOrnament)
        {
            var resp = await SendAsync<SetMountOrnamentVisibleRequestDto, SetMountOrnamentVisibleResponseDto>(
                "set_mount_ornament_visible_request",
                new SetMountOrnamentVisibleRequestDto
                { CharacterId = charId, MountId = mountId, HideOrnament = hideOrnament });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "坐骑饰品显隐设置失败";
                NotifyFailure("坐骑饰品", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshCharacter: true);
            string text = hideOrnament ? "已隐藏坐骑饰品造型（装饰与属性加成保持不变）" : "已恢复显示坐骑饰品造型";
            ToastManager.Instance?.ShowToast("坐骑饰品", text);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>
        /// Both inventory and character are refreshed before the toast. The toast shows the gain
        /// and the mount's goodwill out of MaxGoodwill, with 0 when the response has no mount.
        /// </summary>
        public static async Task<MountCallResult> FeedGoodwillAsync(
            long charId, long mountId, long itemUid, int count = 1)
        {
            var resp = await SendAsync<FeedMountGoodwillRequestDto, FeedMountGoodwillResponseDto>(
                "feed_mount_goodwill_request",
                new FeedMountGoodwillRequestDto
                { CharacterId = charId, MountId = mountId, ItemUid = itemUid, Count = count });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "提升好感度失败";
                NotifyFailure("喂食好感度", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshInventory: true, refreshCharacter: true);
            string text = $"好感度 +{resp.GoodwillGained}（当前 {resp.Mount?.Goodwill ?? 0}/{MaxGoodwill}）";
            ToastManager.Instance?.ShowToast("好感度提升", text);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>
        /// Same steps as goodwill feeding, except that only the inventory is refreshed.
        /// </summary>
        public static async Task<MountCallResult> FeedSatietyAsync(
            long charId, long mountId, long itemUid, int count = 1)
        {
            var resp = await SendAsync<FeedMountSatietyRequestDto, FeedMountSatietyResponseDto>(
                "feed_mount_satiety_request",
                new FeedMountSatietyRequestDto
                { CharacterId = charId, MountId = mountId, ItemUid = itemUid, Count = count });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "喂食饱食度失败";
                NotifyFailure("喂食饱食度", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshInventory: true);
            string text = $"饱食度 +{resp.SatietyGained}（当前 {resp.Mount?.Satiety ?? 0}/{MaxSatiety}）";
            ToastManager.Instance?.ShowToast("饱食度提升", text);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>一键喂饱：由服务端挑选并消耗可安全喂食的库存道具。</summary>
        public static async Task<MountAutoFeedResult> AutoFeedSatietyAsync(
            long charId, long mountId, int targetSatiety = MaxSatiety)
        {
            var resp = await SendAsync<AutoFeedMountSatietyRequestDto, AutoFeedMountSatietyResponseDto>(
                "auto_feed_mount_satiety_request",
                new AutoFeedMountSatietyRequestDto
                { CharacterId = charId, MountId = mountId, TargetSatiety = targetSatiety });
            // On failure the result still carries any mount and skipped count the response
            // returned, with zero consumed and zero gained.
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "一键喂饱失败";
                NotifyFailure("一键喂饱", msg);
                return new MountAutoFeedResult(false, resp?.Mount, 0, 0, resp?.SkippedProtectedCount ?? 0, msg);
            }
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshInventory: true);
            // When nothing was consumed, the server's Reason or a full-satiety message replaces
            // the counts. Otherwise the toast reports the consumed count, the satiety gained and
            // the skipped protected count, e.g. 3 consumed, +45 and 2 skipped.
            string text = resp.ConsumedCount <= 0
                ? (resp.Reason ?? "当前饱食度已满")
                : $"已安全消耗 {resp.ConsumedCount} 件普通道具，饱食度 +{resp.SatietyGained}" +
                  $"（跳过受保护 {resp.SkippedProtectedCount} 件）";
            ToastManager.Instance?.ShowToast("一键喂饱完成", text, 3.5f);
            return new MountAutoFeedResult(true, resp.Mount, resp.ConsumedCount, resp.SatietyGained,
                resp.SkippedProtectedCount, text);
        }

        /// <summary>
        /// The rider stone id is stored before UpsertCache, so MountDataUpdated listeners see the
        /// new stone together with the mount.
        /// </summary>
        public static async Task<MountCallResult> UseMountItemAsync(
            long charId, long mountId, long itemUid, int count = 1)
        {
            var resp = await SendAsync<UseMountItemRequestDto, UseMountItemResponseDto>(
                "use_mount_item_request",
                new UseMountItemRequestDto
                { CharacterId = charId, MountId = mountId, ItemUid = itemUid, Count = count });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "使用坐骑道具失败";
                NotifyFailure("坐骑培养", msg);
                return new MountCallResult(false, null, msg);
            }
            _riderStoneByChar[charId] = resp.EquippedRiderStoneItemId;
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshInventory: true, refreshCharacter: true);
            // A server Reason is shown as is. Otherwise a level gain takes precedence over a
            // growth change, and the growth delta is signed with up to three decimals: 0.012 shows
            // +0.012 and -0.5 shows -0.5.
            string text = resp.Reason;
            if (text == null)
            {
                if (resp.LevelsGained > 0)
                    text = $"坐骑升了 {resp.LevelsGained} 级（当前 {resp.Mount?.Level ?? 0} 级）";
                else if (resp.GrowthGained != 0)
                    text = $"成长变化 {resp.GrowthGained:+0.###;-0.###;0}（总成长 {resp.Mount?.TotalGrowth:F3}）";
                else
                    text = "培养道具已生效";
            }
            ToastManager.Instance?.ShowToast("坐骑培养", text, 3f);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>
        /// Reuses the mount item request with MountId 0 and an Action string. If the response has
        /// no mount, UpsertCache only makes sure the list exists and raises MountDataUpdated.
        /// </summary>
        public static async Task<MountCallResult> InlayRiderStoneAsync(long charId, long itemUid)
        {
            var resp = await SendAsync<UseMountItemRequestDto, UseMountItemResponseDto>(
                "use_mount_item_request",
                new UseMountItemRequestDto
                    { CharacterId = charId, MountId = 0, ItemUid = itemUid, Count = 1, Action = "inlay_rider_stone" });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "镶嵌玄灵珠失败";
                NotifyFailure("骑乘石槽", msg);
                return new MountCallResult(false, null, msg);
            }
            _riderStoneByChar[charId] = resp.EquippedRiderStoneItemId;
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshInventory: true);
            string text = resp.Reason ?? "玄灵珠镶嵌成功";
            ToastManager.Instance?.ShowToast("骑乘石槽", text, 2.8f);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>
        /// Same request shape as inlaying, with ItemUid 0 and the remove action. The stored stone
        /// id is whatever the response reports.
        /// </summary>
        public static async Task<MountCallResult> RemoveRiderStoneAsync(long charId)
        {
            var resp = await SendAsync<UseMountItemRequestDto, UseMountItemResponseDto>(
                "use_mount_item_request",
                new UseMountItemRequestDto
                    { CharacterId = charId, MountId = 0, ItemUid = 0, Count = 1, Action = "remove_rider_stone" });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "取下玄灵珠失败";
                NotifyFailure("骑乘石槽", msg);
                return new MountCallResult(false, null, msg);
            }
            _riderStoneByChar[charId] = resp.EquippedRiderStoneItemId;
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshInventory: true);
            string text = resp.Reason ?? "玄灵珠已取下并退回背包";
            ToastManager.Instance?.ShowToast("骑乘石槽", text, 2.8f);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>
        /// expAmount is sent unchanged. The toast formats ExpSpent with group separators and shows
        /// LevelsGained and the level of the returned mount.
        /// </summary>
        public static async Task<MountCallResult> TrainExpAsync(long charId, long mountId, long expAmount)
        {
            var resp = await SendAsync<TrainMountExpRequestDto, TrainMountExpResponseDto>(
                "train_mount_exp_request",
                new TrainMountExpRequestDto { CharacterId = charId, MountId = mountId, ExpAmount = expAmount });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "灌注人物经验升级失败";
                NotifyFailure("坐骑升级", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshInventory: false, refreshCharacter: true);
            string text = $"消耗人物经验 {resp.ExpSpent:N0}，提升 {resp.LevelsGained} 级（当前 {resp.Mount?.Level ?? 0} 级）";
            ToastManager.Instance?.ShowToast("坐骑升级", text, 3f);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>
        /// Only the returned mount is merged into the cache. GetControlledPetOwnerMap shows the new
        /// control once this has returned successfully.
        /// </summary>
        public static async Task<MountCallResult> ControlPetAsync(long charId, long mountId, long petId)
        {
            var resp = await SendAsync<ControlPetMountRequestDto, ControlPetMountResponseDto>(
                "control_pet_mount_request",
                new ControlPetMountRequestDto { CharacterId = charId, MountId = mountId, PetId = petId });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "统御召唤兽失败";
                NotifyFailure("统御召唤兽", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            ToastManager.Instance?.ShowToast("统御成功", "已将该召唤兽纳入坐骑统御");
            return new MountCallResult(true, resp.Mount, "统御成功");
        }

        /// <summary>
        /// Like ControlPetAsync, only the returned mount is merged, so the pet drops out of
        /// GetControlledPetOwnerMap when the response's mount no longer lists it.
        /// </summary>
        public static async Task<MountCallResult> UncontrolPetAsync(long charId, long mountId, long petId)
        {
            var resp = await SendAsync<UncontrolPetMountRequestDto, UncontrolPetMountResponseDto>(
                "uncontrol_pet_mount_request",
                new UncontrolPetMountRequestDto { CharacterId = charId, MountId = mountId, PetId = petId });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "解除统御失败";
                NotifyFailure("解除统御", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            ToastManager.Instance?.ShowToast("已解除统御", "召唤兽已恢复未统御状态");
            return new MountCallResult(true, resp.Mount, "已解除统御");
        }
        /// <summary>
        /// The toast names the skill from AllSkills, or #id for an id outside the table, and shows
        /// the new level and remaining points from the response.
        /// </summary>
        public static async Task<MountCallResult> LearnSkillAsync(long charId, long mountId, int skillId)
        {
            var resp = await SendAsync<LearnMountSkillRequestDto, LearnMountSkillResponseDto>(
                "learn_mount_skill_request",
                new LearnMountSkillRequestDto
                { CharacterId = charId, MountId = mountId, SkillId = skillId });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "学习/升级统御技能失败";
                NotifyFailure("统御技能", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            string sk = AllSkills.FirstOrDefault(s => s.SkillId == skillId)?.Name ?? $"#{skillId}";
            string text = $"【{sk}】已升至 {resp.NewLevel} 级，剩余技能点 {resp.RemainingSkillPoints}";
            ToastManager.Instance?.ShowToast("技能提升", text);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>
        /// The toast takes silver and exp spent from the response rather than from
        /// GetSkillPointExchangeCost, and both inventory and character are refreshed first.
        /// </summary>
        public static async Task<MountCallResult> ExchangeSkillPointAsync(long charId, long mountId)
        {
            var resp = await SendAsync<ExchangeMountSkillPointRequestDto, ExchangeMountSkillPointResponseDto>(
                "exchange_mount_skill_point_request",
                new ExchangeMountSkillPointRequestDto { CharacterId = charId, MountId = mountId });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "兑换额外技能点失败";
                NotifyFailure("兑换技能点", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshInventory: true, refreshCharacter: true);
            string text = $"消耗 {ClassicColorRules.MoneyRich(resp.SilverSpent)} 银两" +
                          $" + {resp.ExpSpent:N0} 经验，已兑换 {resp.ExtraExchangedPoints}/{MaxExtraExchangedPoints} 点";
            ToastManager.Instance?.ShowToast("兑换技能点成功", text, 3f);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>
        /// Only the inventory is refreshed. The toast reports the response's RemainingSkillPoints
        /// as the total returned.
        /// </summary>
        public static async Task<MountCallResult> ResetSkillsAsync(long charId, long mountId)
        {
            var resp = await SendAsync<ResetMountSkillsRequestDto, ResetMountSkillsResponseDto>(
                "reset_mount_skills_request",
                new ResetMountSkillsRequestDto { CharacterId = charId, MountId = mountId });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "重置统御技能失败";
                NotifyFailure("重置技能", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshInventory: true);
            string text = $"消耗 {ClassicColorRules.MoneyRich(resp.SilverSpent)} 银两，已返还全部 {resp.RemainingSkillPoints} 点技能点";
            ToastManager.Instance?.ShowToast("技能已重置", text, 3f);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>
        /// itemUid and ornamentItemId are both nullable and sent unchanged, together with statType,
        /// which is not checked against ValidOrnamentStatTypes here.
        /// </summary>
        public static async Task<MountCallResult> EquipOrnamentAsync(
            long charId, long mountId, long? itemUid, int? ornamentItemId, string statType)
        {
            var resp = await SendAsync<EquipMountOrnamentRequestDto, EquipMountOrnamentResponseDto>(
                "equip_mount_ornament_request",
                new EquipMountOrnamentRequestDto
                {
                    CharacterId = charId, MountId = mountId,
                    ItemUid = itemUid, OrnamentItemId = ornamentItemId, StatType = statType,
                });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "穿戴坐骑饰品失败";
                NotifyFailure("坐骑饰品", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshInventory: true);
            ToastManager.Instance?.ShowToast("饰品装配", "已装配坐骑装饰");
            return new MountCallResult(true, resp.Mount, "已装配坐骑装饰");
        }

        /// <summary>
        /// The inventory refresh runs before the toast, which says the ornament went back to the
        /// bag.
        /// </summary>
        public static async Task<MountCallResult> UnequipOrnamentAsync(long charId, long mountId)
        {
            var resp = await SendAsync<UnequipMountOrnamentRequestDto, UnequipMountOrnamentResponseDto>(
                "unequip_mount_ornament_request",
                new UnequipMountOrnamentRequestDto { CharacterId = charId, MountId = mountId });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "卸下坐骑饰品失败";
                NotifyFailure("坐骑饰品", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshInventory: true);
            ToastManager.Instance?.ShowToast("饰品已卸下", "坐骑装饰已返还至背包（满则暂存）");
            return new MountCallResult(true, resp.Mount, "已卸下坐骑装饰");
        }

        /// <summary>
        /// A server Reason replaces the default realm text. With no Reason and NewRealm 4, the
        /// toast reads 饰品当前境界：4 阶.
        /// </summary>
        public static async Task<MountCallResult> UpgradeOrnamentAsync(
            long charId, long mountId, string targetStatType)
        {
            var resp = await SendAsync<UpgradeMountOrnamentRequestDto, UpgradeMountOrnamentResponseDto>(
                "upgrade_mount_ornament_request",
                new UpgradeMountOrnamentRequestDto
                { CharacterId = charId, MountId = mountId, TargetStatType = targetStatType });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "坐骑饰品操作失败";
                NotifyFailure("坐骑饰品", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshInventory: true, refreshCharacter: true);
            string text = resp.Reason ?? $"饰品当前境界：{resp.NewRealm} 阶";
            ToastManager.Instance?.ShowToast("坐骑饰品", text, 2.8f);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>
        /// dyeJson and isOrnamentDye are both sent to the server. Locally the flag only chooses the
        /// toast text.
        /// </summary>
        public static async Task<MountCallResult> DyeMountAsync(
            long charId, long mountId, string dyeJson, bool isOrnamentDye)
        {
            var resp = await SendAsync<DyeMountRequestDto, DyeMountResponseDto>(
                "dye_mount_request",
                new DyeMountRequestDto
                { CharacterId = charId, MountId = mountId, DyeJson = dyeJson, IsOrnamentDye = isOrnamentDye });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "颜灵果染色失败";
                NotifyFailure("坐骑染色", msg);
                return new MountCallResult(false, null, msg);
            }
            UpsertCache(charId, resp.Mount);
            await SyncAfterMutationAsync(charId, refreshInventory: true, refreshCharacter: true);
            string text = isOrnamentDye ? "已消耗 1 个颜灵果为坐骑装饰染色" : "已消耗 1 个颜灵果为坐骑本体染色";
            ToastManager.Instance?.ShowToast("染色成功", text, 2.8f);
            return new MountCallResult(true, resp.Mount, text);
        }

        /// <summary>
        /// Release returns no mount, so the cache is edited directly instead of through
        /// UpsertCache. The mount is removed, and if it was the active ride the active id becomes
        /// null.
        /// </summary>
        public static async Task<MountCallResult> ReleaseMountAsync(long charId, long mountId)
        {
            var resp = await SendAsync<ReleaseMountRequestDto, ReleaseMountResponseDto>(
                "release_mount_request",
                new ReleaseMountRequestDto { CharacterId = charId, MountId = mountId });
            if (resp == null || !resp.Success)
            {
                string msg = resp?.Reason ?? "放生坐骑失败";
                NotifyFailure("放生坐骑", msg);
                return new MountCallResult(false, null, msg);
            }
            // Only an existing cached list is edited. If the character has no list, nothing is
            // removed.
            if (_mountsByChar.TryGetValue(charId, out var list))
                list.RemoveAll(m => m.MountId == mountId);
            if (_activeRideByChar.TryGetValue(charId, out var cur) && cur == mountId)
                _activeRideByChar[charId] = null;
            // The event fires before the refresh is awaited, so listeners see the removal without
            // waiting for inventory and character data.
            MountDataUpdated?.Invoke(charId);
            await SyncAfterMutationAsync(charId, refreshInventory: true, refreshCharacter: true);
            ToastManager.Instance?.ShowToast("已放生坐骑", "若坐骑穿戴有装饰已自动返还背包", 2.8f);
            return new MountCallResult(true, null, "已放生坐骑");
        }

        /// <summary>坐骑操作结果。</summary>
        public sealed record MountCallResult(bool Success, MountInfoDto Mount, string Message);

        /// <summary>坐骑列表结果。</summary>
        public sealed record MountListResult(bool Success, long? ActiveRideMountId, List<MountInfoDto> Mounts, string Message);

        /// <summary>一键喂食操作结果。</summary>
        public sealed record MountAutoFeedResult(bool Success, MountInfoDto Mount, int ConsumedCount, int SatietyGained,
            int SkippedProtectedCount, string Message);
    }
}
