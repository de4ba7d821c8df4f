/*
 * Static lookup tables for HUD skin assets. Each one links a function name to an archive entry
 * (archive name plus hash) and to a hover sound path. Unknown names get a fallback sound, or
 * TryGet returns false. Also holds frame indices and hash constants for the time, map, status bar
 * and portrait graphics.
 */
using System.Collections.Generic;

public static class HudSkinAtlas
{
    public const string WDF_CLASSIC = "登陆资源.wdf";

    public const uint HASH_BG = 1_025_483_337u;

    /// <summary>
    /// These are frame indices for the button states.
    /// </summary>
    public const int FRAME_NORMAL = 0;
    public const int FRAME_PRESSED = 1;
    public const int FRAME_HOVER = 2;
    public const int FRAME_DISABLED = 3;

    public readonly struct IconRef
    {
        public readonly string Wdf;
        public readonly uint Hash;
        public IconRef(string wdf, uint hash) { Wdf = wdf; Hash = hash; }
    }

    /// <summary>
    /// It uses the same thirteen keys as FuncHash.
    /// </summary>
    private static readonly Dictionary<string, string> HoverSfx = new Dictionary<string, string>
    {
        { "攻击", "ui/ui/ui_menu01" },
        { "道具", "ui/ui/ui_menu02" },
        { "给予", "ui/ui/ui_menu03" },
        { "交易", "ui/ui/ui_menu04" },
        { "队伍", "ui/ui/ui_menu05" },
        { "宠物", "ui/ui/ui_menu06" },
        { "任务", "ui/ui/ui_menu07" },
        { "帮派", "ui/ui/ui_menu08" },
        { "快捷", "ui/ui/ui_menu09" },
        { "好友", "ui/ui/ui_menu12" },
        { "成就", "ui/ui/ui_menu11" },
        { "动作", "ui/ui/ui_menu13" },
        { "系统", "ui/ui/ui_menu14" },
    };

    public const string SFX_FALLBACK = "ui/ui/ui_button_click";

    public static string GetHoverSfx(string funcName)
    {
        // Null is checked first, because Dictionary.TryGetValue throws on a null key.
        return funcName != null && HoverSfx.TryGetValue(funcName, out var st) ? st : SFX_FALLBACK;
    }

    private static readonly Dictionary<string, uint> FuncHash = new Dictionary<string, uint>
    {
        { "攻击", 1_807_500_026u },
        { "道具", 240_383_749u },
        { "给予", 2_119_033_822u },
        { "交易", 3_400_579_252u },
        { "队伍", 222_208_523u },
        { "宠物", 410_697_672u },
        { "任务", 2_706_543_282u },
        { "帮派", 3_277_532_867u },
        { "快捷", 3_144_573_054u },
        { "好友", 2_088_395_993u },
        { "成就", 2_335_878_618u },
        { "动作", 1_417_762_464u },
        { "系统", 1_360_459_743u },
    };

    public static string FrameWdf() => WDF_CLASSIC;
    /// <summary>
    /// Always succeeds, because the background comes from fixed constants.
    /// </summary>
    public static bool TryGetBg(out IconRef bg) { bg = new IconRef(WDF_CLASSIC, HASH_BG); return true; }

    public static bool TryGet(string funcName, out IconRef icon)
    {
        // On failure the caller receives a default IconRef, with a null Wdf and a Hash of 0.
        icon = default;
        if (string.IsNullOrEmpty(funcName)) return false;
        if (!FuncHash.TryGetValue(funcName, out var h)) return false;
        icon = new IconRef(WDF_CLASSIC, h);
        return true;
    }

    /// <summary>
    /// These constants are not used by any method in this class.
    /// </summary>
    public const string WDF_SHICHEN = "时辰图标.wdf";
    public const uint HASH_TIME_BG = 3_728_689_335u;
    public const uint HASH_TIME_DAY = 2_650_201_788u;
    public const uint HASH_TIME_NIGHT = 2_574_487_372u;
    public const uint HASH_WALKER = 3_351_166_789u;
    public const uint HASH_LANTERN = 3_136_727_389u;
    public const uint HASH_MAP_MARK = 960_055_275u;
    public const uint HASH_MAP_END = 3_739_578_962u;
    public const uint HASH_MAP_TELE = 1_435_015_167u;
    public const uint HASH_FRAME_BG = 780_622_062u;
    public const uint HASH_HP = 2_866_038_147u;
    public const uint HASH_MP = 3_461_168_173u;
    public const uint HASH_EXP = 2_067_532_004u;
    public const uint HASH_ANGER = 3_136_815_263u;
    public const uint HASH_HP_BG = 9_184_785u;
    public const uint HASH_PORTRAIT_CHAR = 906_724_211u;
    public const uint HASH_PORTRAIT_PET = 909_815_579u;
}
