using Godot;
using System;
using System.IO;

namespace DORSAREN.Network
{
    /// <summary>
    /// 玩家私有设置 · 主路径由 AssetPaths.ClientData 决定，读写失败时回退 user://client_config.cfg。
    /// </summary>
    public static class ClientConfig
    {
        private const string FallbackConfigPath = "user://client_config.cfg";

        private const string NetSection = "network";
        private const string ServerUrlKey = "server_url";
        /// <summary>
        /// SetServerUrl writes 2 here. GetServerUrl reads it with a default of 0 and passes it to
        /// ClientConfigStorage.ResolveEffectiveServerUrl together with the URL.
        /// </summary>
        private const string ServerUrlSchemaKey = "server_url_schema";

        private const string DisplaySection = "display";
        private const string ResolutionKey = "resolution_index";
        private const string CameraZoomKey = "camera_zoom_pct";
        private const string UiScaleKey = "ui_scale_pct";
        private const string WeatherFxKey = "weather_fx_enabled";

        private const string UiSection = "ui";
        private const string FontFileKey = "font_file";
        // 0.6.7 · 登录问题提示字体回退 migration 标记。
        private const string FontMigrationKey = "font_default_migration";

        private const string AudioSection = "audio";
        private const string MusicVolumeKey = "music_volume";
        private const string SfxVolumeKey = "sfx_volume";
        private const string BackgroundPlayKey = "background_play";

        // §16.45.3 · BV 显示开关 section.
        private const string BattleSection = "battle";
        private const string ShowMpBarKey = "show_mp_bar";
        private const string ShowRageBarKey = "show_rage_bar";
        private const string ShowSpBarKey = "show_sp_bar";
        // 战斗出手序列条尺寸。
        private const string FormationScaleKey = "formation_scale_pct";

        // 战斗 · 行动条位置 (auto/top/bottom).
        private const string ActionBarPositionKey = "action_bar_position";

        /// <summary>
        /// Evaluated on every access. SaveConfig compares it ordinally with the path handed to its
        /// save delegate to tell the primary attempt from the fallback attempt.
        /// </summary>
        private static string ConfigPath => AssetPaths.ClientData("client_config.cfg");

        /// <summary>
        /// Used by callers that only need to know whether anything loaded, not which path it came
        /// from.
        /// </summary>
        private static bool LoadConfig(ConfigFile cfg) => LoadConfig(cfg, out _);

        private static bool LoadConfig(ConfigFile cfg, out bool usedFallback)
        {
            // The load delegate counts a path as loaded only when Godot returns Error.Ok.
            // File.Exists is passed in as the existence check.
            var loadResult = ClientConfigStorage.LoadWithFallback(
                ConfigPath,
                FallbackConfigPath,
                path => cfg.Load(path) == Godot.Error.Ok,
                File.Exists);
            usedFallback = loadResult.UsedFallback;
            return loadResult.Loaded;
        }

        /// <summary>
        /// Each erase is guarded by a Has check, so a file without network keys passes through
        /// unchanged. The section is removed only once it has become empty, so no empty [network]
        /// header is saved.
        /// </summary>
        private static void StripNetworkKeys(ConfigFile cfg)
        {
            if (cfg.HasSectionKey(NetSection, ServerUrlKey))
                cfg.EraseSectionKey(NetSection, ServerUrlKey);
            if (cfg.HasSectionKey(NetSection, ServerUrlSchemaKey))
                cfg.EraseSectionKey(NetSection, ServerUrlSchemaKey);
            if (cfg.HasSection(NetSection) && cfg.GetSectionKeys(NetSection).Length == 0)
                cfg.EraseSection(NetSection);
        }

        /// <summary>
        /// If both loads fail, cfg stays empty, and the setter that follows saves a file holding
        /// only its one key.
        /// </summary>
        private static void LoadConfigForNonNetworkWrite(ConfigFile cfg)
        {
            // Setters for non-network keys reload the file first so other keys survive the save.
            // When the load came from the fallback path, the server URL keys may be stripped
            // before saving, so a non-network write does not move a stale URL from the fallback file
            // into the primary path.
            if (!LoadConfig(cfg, out var usedFallback) ||
                !ClientConfigStorage.ShouldStripServerUrlOnFallbackMigration(usedFallback, savingNonNetworkKey: true))
                return;
            StripNetworkKeys(cfg);
        }

        private static Godot.Error SaveConfig(ConfigFile cfg)
        {
            // Both codes start as Failed, so a path the save never tried shows up as Failed in the
            // warning below.
            var primaryErr = Godot.Error.Failed;
            var fallbackErr = Godot.Error.Failed;
            var saveResult = ClientConfigStorage.SaveWithFallback(
                ConfigPath,
                FallbackConfigPath,
                path =>
                {
                    var err = cfg.Save(path);
                    // The delegate is only given a path, so it records each Godot error code by
                    // comparing that path with the primary one.
                    if (string.Equals(path, ConfigPath, StringComparison.Ordinal))
                        primaryErr = err;
                    else
                        fallbackErr = err;
                    return err == Godot.Error.Ok;
                },
                message => GameLog.W(message));

            // If the fallback was not used, the primary path's error code is what the caller logs.
            if (!saveResult.UsedFallback)
                return primaryErr;

            // Both codes are logged together only when the fallback save also failed.
            if (!saveResult.Succeeded)
                GameLog.W($"[ClientConfig] 回退保存配置失败({FallbackConfigPath}) · primary_err={primaryErr} · fallback_err={fallbackErr}");

            return fallbackErr;
        }

        public static string GetServerUrl()
        {
            var cfg = new ConfigFile();
            // Null tells the caller to use its own default server. Here neither path loaded.
            if (!LoadConfig(cfg, out var usedFallback))
            {
                GameLog.D($"[ClientConfig] {ConfigPath} 与 {FallbackConfigPath} 均不存在 · server_url 未配置 · 走默认 localhost");
                return null;
            }

            var raw = (string)cfg.GetValue(NetSection, ServerUrlKey, "");
            // A URL that is empty or only whitespace counts as unset, just as if the key were
            // missing.
            if (string.IsNullOrWhiteSpace(raw))
            {
                GameLog.D("[ClientConfig] server_url 空 · 走默认 localhost");
                return null;
            }

            // A missing schema key reads as 0. That differs from the 2 SetServerUrl writes, so the
            // resolver can tell the two kinds of value apart.
            var schema = (int)cfg.GetValue(NetSection, ServerUrlSchemaKey, 0);
            // 本机持久化的历史 server_url 可能已过时 — 当存在内置 server_default.txt 时，
            // 由 ClientConfigStorage.ResolveEffectiveServerUrl 判定是否忽略并改走默认服务器。
            var bundled = GetBundledDefaultServerUrl();
            var bundledServerUrlAvailable = !string.IsNullOrEmpty(bundled);
            var resolution = ClientConfigStorage.ResolveEffectiveServerUrl(
                raw,
                schema,
                usedFallback,
                bundledServerUrlAvailable);
            // A value judged stale returns null rather than the bundled URL. The caller picks the
            // default, and the file itself is left as it is.
            if (resolution.IgnoredStaleValue)
            {
                GameLog.W($"[ClientConfig] 忽略历史/中毒 server_url={raw} (reason={resolution.IgnoreReason}, fallback={usedFallback}, schema={schema}) · 改走默认服务器");
                return null;
            }

            // The resolver's EffectiveUrl is returned, not the raw string read from the file.
            GameLog.D("[ClientConfig] 读到 server_url=" + resolution.EffectiveUrl);
            return resolution.EffectiveUrl;
        }

        /// <summary>§16.8.3 登录暂无合法会话时，从包内 server_default.txt 取默认配区(只读，不写用户 cfg)。</summary>
        public static string GetBundledDefaultServerUrl()
        {
            // 走 AssetPaths.Root 单一入口.
            var bundledConfigPath = AssetPaths.Root + "server_default.txt";
            // Checking first lets a missing file log at debug level and return null, instead of
            // reaching Open.
            if (!Godot.FileAccess.FileExists(bundledConfigPath))
            {
                GameLog.D("[ClientConfig] 无内置默认服务器 · " + bundledConfigPath);
                return null;
            }

            using var file = Godot.FileAccess.Open(bundledConfigPath, Godot.FileAccess.ModeFlags.Read);
            // If Open returns null, the ?. yields null, and that is treated like an empty file.
            // Trim drops surrounding whitespace and newlines, so a file holding only a newline
            // also counts as empty.
            var raw = file?.GetAsText().Trim();
            if (string.IsNullOrEmpty(raw))
            {
                GameLog.D("[ClientConfig] server_default.txt 空");
                return null;
            }

            GameLog.D("[ClientConfig] 内置默认服务器 = " + raw);
            return raw;
        }

        public static void SetServerUrl(string url)
        {
            var cfg = new ConfigFile();
            // The load result is ignored here, and the plain load is used rather than the
            // non-network one. If nothing loads, the save writes a file holding only the network
            // keys.
            LoadConfig(cfg);
            // Null, "" and whitespace such as "  " all trim to "" and clear the URL. A non-empty
            // value is stored trimmed, for example " host:8080 " becomes "host:8080".
            var trimmed = (url ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                StripNetworkKeys(cfg);
            }
            else
            {
                cfg.SetValue(NetSection, ServerUrlKey, trimmed);
                // The schema is stamped with every URL this setter writes, and the whole section
                // is removed when the URL is cleared.
                cfg.SetValue(NetSection, ServerUrlSchemaKey, 2);
            }
            var err = SaveConfig(cfg);
            GameLog.D($"[ClientConfig] SetServerUrl url={trimmed} · save_err={err}");
        }

        public static int GetResolutionIndex()
        {
            var cfg = new ConfigFile();
            // -1 is returned both when nothing loads and when the key is missing, so callers
            // cannot tell those cases apart.
            if (!LoadConfig(cfg)) return -1;
            var v = (int)cfg.GetValue(DisplaySection, ResolutionKey, -1);
            GameLog.D($"[ClientConfig] 读分辨率档位 index={v}");
            return v;
        }

        public static void SetResolutionIndex(int index)
        {
            var cfg = new ConfigFile();
            // Shared pattern of every non-network setter: reload (possibly dropping network keys
            // that came from the fallback file), set one key, save, and log the error code.
            LoadConfigForNonNetworkWrite(cfg);
            cfg.SetValue(DisplaySection, ResolutionKey, index);
            var err = SaveConfig(cfg);
            GameLog.D($"[ClientConfig] SetResolutionIndex index={index} · save_err={err}");
        }

        /// <summary>§16.3.5+ 镜头缩放比例; 默认 100。</summary>
        public static int GetCameraZoomPercent()
        {
            var cfg = new ConfigFile();
            if (!LoadConfig(cfg)) return 100;
            var v = (int)cfg.GetValue(DisplaySection, CameraZoomKey, 100);
            GameLog.D($"[ClientConfig] 读镜头缩放 pct={v}");
            return v;
        }

        public static void SetCameraZoomPercent(int pct)
        {
            var cfg = new ConfigFile();
            LoadConfigForNonNetworkWrite(cfg);
            cfg.SetValue(DisplaySection, CameraZoomKey, pct);
            var err = SaveConfig(cfg);
            GameLog.D($"[ClientConfig] SetCameraZoomPercent pct={pct} · save_err={err}");
        }

        public static int GetUiScalePercent()
        {
            var cfg = new ConfigFile();
            // The default here is 0 rather than 100, as the other percentage settings use. Callers
            // must handle 0.
            if (!LoadConfig(cfg)) return 0;
            return (int)cfg.GetValue(DisplaySection, UiScaleKey, 0);
        }

        public static void SetUiScalePercent(int pct)
        {
            var cfg = new ConfigFile();
            LoadConfigForNonNetworkWrite(cfg);
            cfg.SetValue(DisplaySection, UiScaleKey, pct);
            var err = SaveConfig(cfg);
            GameLog.D($"[ClientConfig] SetUiScalePercent pct={pct} · save_err={err}");
        }

        public static int GetBattleFormationScalePercent()
        {
            var cfg = new ConfigFile();
            if (!LoadConfig(cfg))
                return 100;
            return (int)cfg.GetValue(BattleSection, FormationScaleKey, 100);
        }

        public static void SetBattleFormationScalePercent(int pct)
        {
            var cfg = new ConfigFile();
            LoadConfigForNonNetworkWrite(cfg);
            cfg.SetValue(BattleSection, FormationScaleKey, pct);
            var err = SaveConfig(cfg);
            GameLog.D($"[ClientConfig] SetBattleFormationScalePercent pct={pct} · save_err={err}");
        }

        /// <summary>§16.37 · 玩家字体. 文件名(不含目录),null = 走默认字体.</summary>
        public static string GetFontFile()
        {
            var cfg = new ConfigFile();
            if (!LoadConfig(cfg)) return null;
            var v = (string)cfg.GetValue(UiSection, FontFileKey, "");
            // An empty string, such as the one SetFontFile(null) stores, reads back as null, so
            // clearing the font round-trips.
            return string.IsNullOrEmpty(v) ? null : v;
        }

        public static void SetFontFile(string fileName)
        {
            var cfg = new ConfigFile();
            LoadConfigForNonNetworkWrite(cfg);
            // Null is stored as "", and GetFontFile maps that back to null.
            cfg.SetValue(UiSection, FontFileKey, fileName ?? "");
            var err = SaveConfig(cfg);
            GameLog.D($"[ClientConfig] SetFontFile name={fileName} · save_err={err}");
        }

        /// <summary>0.6.7 · 登录问题提示字体回退 migration 标记. 空 = 未做.</summary>
        public static string GetFontDefaultMigration()
        {
            var cfg = new ConfigFile();
            // "" means the migration has not been recorded. That holds both when nothing loads and
            // when the key is missing.
            if (!LoadConfig(cfg)) return "";
            return (string)cfg.GetValue(UiSection, FontMigrationKey, "");
        }

        public static void SetFontDefaultMigration(string version)
        {
            var cfg = new ConfigFile();
            LoadConfigForNonNetworkWrite(cfg);
            cfg.SetValue(UiSection, FontMigrationKey, version ?? "");
            var err = SaveConfig(cfg);
            GameLog.D($"[ClientConfig] SetFontDefaultMigration version={version} · save_err={err}");
        }

        // ---- §16.42.2 音频三设置 ----
        private static Variant GetVal(string section, string key, Variant def)
        {
            var cfg = new ConfigFile();
            if (!LoadConfig(cfg))
                return def;
            return cfg.GetValue(section, key, def);
        }

        /// <summary>
        /// Same reload, set and save sequence as the named setters, including the possible
        /// stripping of network keys.
        /// </summary>
        private static void SetVal(string section, string key, Variant val)
        {
            var cfg = new ConfigFile();
            LoadConfigForNonNetworkWrite(cfg);
            cfg.SetValue(section, key, val);
            var err = SaveConfig(cfg);
            GameLog.D($"[ClientConfig] Set {section}.{key}={val} · save_err={err}");
        }

        /// <summary>
        /// Both volumes default to 100 and background play defaults to false when nothing is
        /// stored.
        /// </summary>
        public static int GetMusicVolume() => (int)GetVal(AudioSection, MusicVolumeKey, 100);
        public static void SetMusicVolume(int v) => SetVal(AudioSection, MusicVolumeKey, v);
        public static int GetSfxVolume() => (int)GetVal(AudioSection, SfxVolumeKey, 100);
        public static void SetSfxVolume(int v) => SetVal(AudioSection, SfxVolumeKey, v);
        public static bool GetBackgroundPlay() => (bool)GetVal(AudioSection, BackgroundPlayKey, false);
        public static void SetBackgroundPlay(bool v) => SetVal(AudioSection, BackgroundPlayKey, v);

        public static bool GetWeatherFxEnabled() => (bool)GetVal(DisplaySection, WeatherFxKey, true);
        public static void SetWeatherFxEnabled(bool v) => SetVal(DisplaySection, WeatherFxKey, v);

        /// <summary>
        /// These keys are written as inline literals rather than constants. Both default to 2.
        /// </summary>
        public static int GetGarmentViewScope() => (int)GetVal(DisplaySection, "garment_view_scope", 2);
        public static int GetMountViewScope() => (int)GetVal(DisplaySection, "mount_view_scope", 2);
        public static void SetGarmentViewScope(int value) => SetVal(DisplaySection, "garment_view_scope", value);
        public static void SetMountViewScope(int value) => SetVal(DisplaySection, "mount_view_scope", value);

        // ---- §16.45.3 BV 显示三独立开关 ----
        public static bool GetShowMpBar() => (bool)GetVal(BattleSection, ShowMpBarKey, true);
        public static void SetShowMpBar(bool v) => SetVal(BattleSection, ShowMpBarKey, v);
        public static bool GetShowRageBar() => (bool)GetVal(BattleSection, ShowRageBarKey, true);
        public static void SetShowRageBar(bool v) => SetVal(BattleSection, ShowRageBarKey, v);
        public static bool GetShowSpBar() => (bool)GetVal(BattleSection, ShowSpBarKey, true);
        public static void SetShowSpBar(bool v) => SetVal(BattleSection, ShowSpBarKey, v);
        /// <summary>
        /// The getter returns whatever string is stored, without normalizing it. Only the setter
        /// normalizes.
        /// </summary>
        public static string GetActionBarPosition() => (string)GetVal(BattleSection, ActionBarPositionKey, "top");
        /// <summary>
        /// The position is normalized before storing: null or blank becomes "top", and " Bottom "
        /// becomes "bottom". Other values are stored lowercased without checking them against a
        /// list.
        /// </summary>
        public static void SetActionBarPosition(string pos) => SetVal(BattleSection, ActionBarPositionKey, string.IsNullOrWhiteSpace(pos) ? "top" : pos.Trim().ToLowerInvariant());
    }
}
