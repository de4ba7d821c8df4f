/*
 * Holds fixed particle tables for movies: frame particles keyed by type number, Samiller aliases
 * that borrow another particle's resources, and full-screen shader effects keyed separately.
 * TryGet looks up only the frame-particle list through a dictionary built from it at type
 * initialization, so shader ids such as 60001 are never found by TryGet. Display names may repeat
 * across types, for example the same rain name at 10029 and 10054, but type numbers must be
 * unique.
 */
namespace Lordemex.SharedLogic.MovieScript;

/// <summary>官方电影粒子目录：帧序粒子（含随行粒子）、Samiller 别名与全屏光影着色器（60001..60006）。</summary>
public static class OfficialParticleCatalog
{
    /// <summary>
    /// IsFollow marks particles that follow an actor; in this list only 50000 to 50004 set it.
    /// </summary>
    public sealed record ParticleSet(int ParType, string ZhName, bool IsFollow);

    public sealed record ShaderParticle(string ZhName);

    /// <summary>
    /// Each ParType must be unique, because ByParType is built with ToDictionary, and a duplicate
    /// would throw while the type initializes.
    /// </summary>
    public static readonly IReadOnlyList<ParticleSet> OfficialTcpParticleSets = new ParticleSet[]
    {
        new(10001, "细雨", false), new(10002, "大雨", false), new(10003, "小雪", false), new(10004, "暴雪", false),
        new(10005, "闪电", false), new(10006, "乌云", false), new(10007, "薄雾", false), new(10008, "妖气", false),
        new(10009, "彩虹", false), new(10010, "萤火虫", false), new(10011, "沙尘暴", false), new(10012, "花瓣", false),
        new(10013, "黑雾", false), new(10014, "桃花瓣飞舞", false), new(10015, "云卷上", false), new(10016, "云卷下", false),
        new(10017, "旋涡流光", false), new(10018, "冲击波", false), new(10019, "火球余烬", false), new(10020, "鬼火弱", false),
        new(10021, "鬼火强", false), new(10022, "叶子弱", false), new(10023, "叶子强", false), new(10024, "沙暴弱", false),
        new(10025, "沙暴强", false), new(10026, "雪弱", false), new(10027, "雪强", false), new(10028, "雨弱", false),
        new(10029, "雨强", false), new(10030, "飞行云雾", false), new(10031, "飞行花瓣", false), new(10032, "飞行黑云", false),
        new(10033, "飞行白云1", false), new(10034, "飞行白云2", false), new(10035, "飞行白云3", false), new(10036, "飞行萤火", false),
        new(10037, "飞行细雨", false), new(10038, "飞行暴雨", false), new(10039, "飞行沙暴", false), new(10040, "飞行小雪", false),
        new(10041, "飞行暴雪", false), new(10042, "长生强", false), new(10043, "长生弱", false), new(10044, "云雾强", false),
        new(10045, "云雾弱", false), new(10046, "底部火焰", false), new(10047, "左部火焰", false), new(10048, "右部火焰", false),
        new(10049, "上部火焰", false), new(10050, "底部魔焰", false), new(10051, "左部魔焰", false), new(10052, "右部魔焰", false),
        new(10053, "顶部魔焰", false), new(10054, "雨强", false), new(10055, "雨中", false), new(10056, "雨弱", false),
        new(10057, "飞沙强", false), new(10058, "飞沙弱", false), new(10059, "雪强", false), new(10060, "雪弱", false),
        new(10061, "雷强", false), new(10062, "雷中", false), new(10063, "雷弱", false), new(10064, "瘴气强", false),
        new(10065, "瘴气中", false), new(10066, "瘴气弱", false), new(10067, "灵光微尘", false), new(10068, "金辉星屑", false),
        new(10069, "寒霜冰晶", false), new(10070, "灰烬余烟", false), new(10071, "幽蓝磷火", false), new(10072, "赤红煞雾", false),
        new(10073, "竹叶清风", false), new(10074, "仙气祥云", false), new(50000, "脚印", true), new(50001, "火焰焚身", true),
        new(50002, "黑烟", true), new(50003, "红烟", true), new(50004, "白烟", true), new(70001, "浓雾", false),
        new(70002, "暗域", false), new(70003, "细雨", false), new(70004, "薄雾", false),
    };

    /// <summary>Samiller 别名 → 借用资源的基础粒子编号。</summary>
    public static readonly IReadOnlyDictionary<int, int> SamillerResMap = new Dictionary<int, int>
    {
        [10050] = 10046, [10051] = 10047, [10052] = 10048, [10053] = 10049,
    };

    /// <summary>
    /// Shader effects are kept apart from the frame-particle list and are not reachable through
    /// TryGet.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, ShaderParticle> ShaderParticles = new Dictionary<int, ShaderParticle>
    {
        [60001] = new("夜晚"),
        [60002] = new("柔光"),
        [60003] = new("失色"),
        [60004] = new("变暗"),
        [60005] = new("黄昏"),
        [60006] = new("稍暗"),
    };

    /// <summary>
    /// Static initializers run in textual order, so this field must stay below
    /// OfficialTcpParticleSets, which would otherwise still be null here. Alias numbers 10050 to
    /// 10053 are in the list, so TryGet finds them directly, and SamillerResMap gives their base,
    /// for example 10050 to 10046.
    /// </summary>
    private static readonly Dictionary<int, ParticleSet> ByParType = OfficialTcpParticleSets.ToDictionary(p => p.ParType);

    /// <summary>按粒子编号取帧序粒子；Samiller 别名本身也登记在目录中。</summary>
    public static bool TryGet(int parType, out ParticleSet spec) => ByParType.TryGetValue(parType, out spec!);
}
