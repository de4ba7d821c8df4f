/*
 * Stores three navigation-path toggles in a user config file, each defaulting to true. The values
 * load lazily on the first property access; every setter loads first and then rewrites all three
 * keys.
 */
using Godot;

/// <summary>
/// 寻路路径选项持久化（游戏设置）· 三选框「飞行符 / 城市旗 / 超级旗」· 默认勾上.
/// user://nav_path_settings.cfg.
/// </summary>
public static class NavPathSettings
{
    private const string Path = "user://nav_path_settings.cfg";
    private const string Sec = "nav";

    private static bool _loaded;
    private static bool _fly = true;

    public static bool AllowFly
    {
        get { Ensure(); return _fly; }
        // Ensure runs before the assignment, so a first-ever set is not overwritten by a load that
        // happens later.
        set { Ensure(); _fly = value; Save(); }
    }
    private static bool _city = true;
    public static bool AllowCityFlag
    {
        get { Ensure(); return _city; }
        set { Ensure(); _city = value; Save(); }
    }
    private static bool _super = true;
    public static bool AllowSuperFlag
    {
        get { Ensure(); return _super; }
        set { Ensure(); _super = value; Save(); }
    }

    private static void Ensure()
    {
        // The loaded flag is set before loading, so a missing or unreadable file is tried only
        // once and the defaults stay.
        if (_loaded) return; _loaded = true;
        var cfg = new ConfigFile();
        if (cfg.Load(Path) == Error.Ok)
        {
            _fly = (bool)cfg.GetValue(Sec, "fly", true);
            _city = (bool)cfg.GetValue(Sec, "city", true);
            _super = (bool)cfg.GetValue(Sec, "super", true);
        }
        GameLog.D($"[NavPathSettings] 载: 飞行符={_fly} 城市旗={_city} 超级旗={_super}");
    }
    private static void Save()
    {
        // A fresh ConfigFile is saved over the path, so the file holds only these three keys.
        var cfg = new ConfigFile();
        cfg.SetValue(Sec, "fly", _fly); cfg.SetValue(Sec, "city", _city); cfg.SetValue(Sec, "super", _super);
        cfg.Save(Path);
        GameLog.D($"[NavPathSettings] 存: 飞行符={_fly} 城市旗={_city} 超级旗={_super}");
    }
}
