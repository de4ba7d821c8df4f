/*
 * Loads the bundled font files into a cache keyed by semantic name, then picks one global font
 * from the client config. It installs that font as the engine fallback font and as the default of
 * a theme bound to the root viewport, so all controls inherit it. _Ready runs in a fixed order:
 * fill the cache, run the one-time migration that may blank the stored choice, then resolve the
 * configured file. The settings path copies a chosen .ttf/.otf into the client fonts folder, loads
 * it, stores only its file name, and walks the open scene tree to re-apply it. Static CustomFont
 * and IsCustomUserFontActive carry the current choice to other UI code.
 */
using Godot;
using System.Collections.Generic;
using DORSAREN.UI.OfficialKit;   // 2.0 G3.0:ApplyFontToTree 须认出 OfficialRichText/Button/Input
using DORSAREN.Network;   // ClientConfig —— 默认字体一次性强制迁移读写 version 字段
using FileAccess = Godot.FileAccess;

/// <summary>
/// 游戏全局字体注册表(AutoLoad)
/// </summary>
/// <remarks>
/// <para>设计:6 级语义字体 (title/subtitle/body/caption/micro/special) +
/// 语义化颜色 (按墨色 6 色调色板)。</para>
/// <para>配套文档:<c>docs/client/CLIENT_UI_IMPL.md</c> §9.1。</para>
/// <para>字体来源:res://client/assets/fonts/ 散文件 (官方一致 · 一份两用) →
/// 引擎默认(加载失败时 fallback)。</para>
/// </remarks> 
public partial class FontRegistry : Node
{
	// 语义字号常量——已废弃，全局字号请统一使用 ClassicLayoutSpec.FONT_*(畅玩服 16px 标尺：
	// SMALL=12/BODY=14/TEXT=16/TITLE=18/LARGE=20)。保留仅为编译兼容，禁止新增引用。
	[System.Obsolete("已废弃，请统一使用 ClassicLayoutSpec.FONT_*（畅玩服 16px 标尺）。")]
	public const int SIZE_TITLE = 20;      // ClassicLayoutSpec.FONT_LARGE

	/// <summary>
	/// The size constants are still read by GetSize, and SIZE_BODY seeds the global theme's
	/// DefaultFontSize, so changing their values changes label sizes and the theme size.
	/// </summary>
	[System.Obsolete("已废弃，请统一使用 ClassicLayoutSpec.FONT_*（畅玩服 16px 标尺）。")]

	public const int SIZE_SUBTITLE = 16;   // ClassicLayoutSpec.FONT_TEXT

	[System.Obsolete("已废弃，请统一使用 ClassicLayoutSpec.FONT_*（畅玩服 16px 标尺）。")]
	public const int SIZE_BODY = 14;       // ClassicLayoutSpec.FONT_BODY

	[System.Obsolete("已废弃，请统一使用 ClassicLayoutSpec.FONT_*（畅玩服 16px 标尺）。")]
	public const int SIZE_CAPTION = 12;    // ClassicLayoutSpec.FONT_SMALL

	[System.Obsolete("已废弃，请统一使用 ClassicLayoutSpec.FONT_*（畅玩服 16px 标尺）。")]
	public const int SIZE_MICRO = 10;      // ClassicLayoutSpec.FONT_SMALL

	// 自定义字体复制目标目录(相对客户端资源目录)
	private const string CustomFontDir = "fonts";

	// 默认字体文件名
	private const string DEFAULT_FONT_FILE = "official_client0_hkyt_w5.ttf";

	// 默认字体迁移的目标版本标识
	private const string LATEST_FONT_MIGRATION = "official-hkyt-w5-2026-11-12";

	// 根视口的全局 GUI 主题
	private static Theme _globalTheme;

	// 缓存：语义名 → FontFile
	private readonly Dictionary<string, FontFile> _cache = new();

	// ---------------- 颜色常量(按墨色 6 色调色板) ----------------
	public static readonly Color COLOR_TITLE = ClassicColorRules.ACCENT_BD;       // 强调蓝(标题)
	/// <summary>
	/// MakeSettings picks among these five text colours by semantic name; any name other than
	/// title, subtitle, caption or micro gets COLOR_BODY.
	/// </summary>
	public static readonly Color COLOR_SUBTITLE = ClassicColorRules.TEXT_DIM;     // 暗灰(副标题)
	public static readonly Color COLOR_BODY = ClassicColorRules.WHITE;            // 纯白(正文)
	public static readonly Color COLOR_CAPTION = ClassicColorRules.LABEL;         // 深灰(辅助文本)
	public static readonly Color COLOR_MICRO = ClassicColorRules.LABEL_DIM;       // 中灰(超小说明)

	// 资源色(招牌资源色独立于墨色 6 色调色板)
	public static readonly Color COLOR_HP = ClassicColorRules.VITAL_HP;
	public static readonly Color COLOR_MP = ClassicColorRules.VITAL_MP;
	public static readonly Color COLOR_EXP = ClassicColorRules.VITAL_EXP;

	// 战斗怒气(暗红系)
	public static readonly Color COLOR_RAGE = ClassicColorRules.VITAL_RAGE;

	// 半透背景黑(仅血条/状态条底 · 非可见字色)
	public static readonly Color COLOR_BAR_BG = ClassicColorRules.With(ClassicColorRules.BLACK, 0.6f);

	// ---------------- 生命周期 ----------------
	public static FontRegistry Instance { get; private set; }

	// 用户自定义全局字体;为空表示用内置兜底字体
	public static FontFile CustomFont { get; private set; }

	// 是否为“用户显式选择”的自定义字体(非默认 official_client0_hkyt_w5.ttf)
	public static bool IsCustomUserFontActive { get; private set; }

	// 使用同目录 official_client0_hkyt_w5.ttf / official_client0_hkyt.ttf。
	private static readonly string FONT_BODY = "res://client/assets/fonts/official_client0_hkyt_w5.ttf";
	/// <summary>
	/// Several keys name the same file, but Load creates a separate FontFile for each key, so the
	/// cache holds six distinct objects.
	/// </summary>
	private static readonly string FONT_TITLE = "res://client/assets/fonts/official_client0_hkyt.ttf";
	private static readonly string FONT_CAPTION = "res://client/assets/fonts/official_client0_hkyt_w5.ttf";
	private static readonly string FONT_SPECIAL = "res://client/assets/fonts/official_client0_hkyt.ttf";
	/// <summary>
	/// Stored config names are matched against this set ignoring case; a match is wiped from the
	/// config at startup and replaced by the default file.
	/// </summary>
	private static readonly HashSet<string> LegacyNonOfficialFonts = new(System.StringComparer.OrdinalIgnoreCase)
	{
		"GenShinGothic-Heavy-2.ttf",
		"hkyt.ttf",
		"hkyt1.ttf",
		"mhss_demo_hkyt_w5.ttf",
		"mhss_demo_simsun.ttc",
	};

	// 根 Theme 上需显式设 font 的控件类型
	private static readonly string[] _fontTypes =
	{
		"Label", "Button", "LineEdit", "TextEdit", "OptionButton", "CheckBox", "CheckButton",
		"MenuButton", "TabBar", "TabContainer", "ItemList", "Tree", "SpinBox", "ProgressBar",
		"PopupMenu", "Label3D", "LinkButton", "GraphNode",
	};

	public override void _Ready()
	{
		// Instance is set before anything else, so MakeSettings calls made during the loads below
		// already see this registry.
		Instance = this;
		Load("body", FONT_BODY);
		Load("title", FONT_TITLE);
		Load("subtitle", FONT_TITLE);
		Load("caption", FONT_CAPTION);
		Load("micro", FONT_CAPTION);
		Load("special", FONT_SPECIAL);
		// Migration must run before the config is read, because on a version mismatch it blanks
		// the stored file name, which then resolves to the default below.
		MigrateDefaultFontOnce();
		// This runs after the cache is filled because LoadAndSetFallback chains the cached body
		// font as a glyph fallback and would find nothing earlier.
		ApplyConfiguredOrDefaultFont();
		// The count is six whenever the cache started empty, since Load stores a blank placeholder
		// on failure as well as on success.
		GameLog.D($"[UI] FontRegistry Ready, 已加载 {_cache.Count} 个字体");
	}

	/// <summary>
	/// 加载内置字体并设为 ThemeDB.FallbackFont(全局兜底字体),同时清除自定义字体状态并注入根 Theme。
	/// </summary>
	private void SetFallbackFont(string path)
	{
		var disk = AssetPaths.FromRes(path);
		if (FileAccess.FileExists(disk))
		{
			var f = new FontFile();
			if (f.LoadDynamicFont(disk) == Error.Ok)
			{
				ThemeDB.FallbackFont = f;      // 全局 fallback 字体
				// Clearing CustomFont makes SetOrClear remove per-control overrides, so open
				// controls fall back to this theme font; if loading fails, the previous fallback
				// and state stay as they were.
				CustomFont = null;
				IsCustomUserFontActive = false;
				ApplyGlobalThemeFont(f);
				GameLog.D("[FontRegistry] 全局兜底字体(FallbackFont)已设: " + disk);
			}
			else GameLog.E("[FontRegistry] FallbackFont LoadDynamicFont 失败: " + disk);
		}
		else GameLog.E($"[FontRegistry] FallbackFont 字体文件不存在: {disk}(原 {path})");
	}

	public override void _ExitTree()
	{
		// The check keeps a newer registry that has already replaced Instance from being nulled
		// when an older one leaves the tree.
		if (Instance == this) Instance = null;
	}

	// ---------------- 全局字体:默认 + 用户自定义 ----------------

	/// <summary>默认字体文件名(official_client0_hkyt_w5.ttf)。</summary>
	public static string DefaultFontFile => DEFAULT_FONT_FILE;

	/// <summary>
	/// 默认字体一次性强制迁移检测。
	/// 触发条件:
	///   <list type="number">
	///     <item>version == "official-hkyt-w5-2026-11-12" → 已迁移完成 · 跳过强制</item>
	///     <item>version 为其他任何值(含空 / 旧版本标识) → 强制迁移到目标版本</item>
	///   </list>
	/// </summary>
	/// <remarks>
	/// 任何不匹配目标版本的标识都强制重迁,避免老配置停留在旧字体上。
	/// </remarks>
	private void MigrateDefaultFontOnce()
	{
		string version = ClientConfig.GetFontDefaultMigration();
		// The comparison is exact and case-sensitive, so an empty value or any other marker forces
		// the reset.
		if (version == LATEST_FONT_MIGRATION)
		{
			GameLog.D($"[FONT_DIAG] 默认字体迁移已完成 version=\"{version}\" · 跳过强制 · 用玩家当前配置(记住玩家选择)");
			return;
		}

		// 强制覆盖:清玩家自定义回默认官方 · 记录 version = 目标版本(下次跳过)
		ClientConfig.SetFontFile("");
		// The version is written only after the font name is cleared, so later starts skip the
		// reset and keep the player's later choice.
		ClientConfig.SetFontDefaultMigration(LATEST_FONT_MIGRATION);
		GameLog.D($"[FONT_DIAG] ⚡默认字体一次性强制迁移: 旧version=\"{version}\" → \"{LATEST_FONT_MIGRATION}\" · 已清玩家自定义回默认 {DEFAULT_FONT_FILE}");
	}

	/// <summary>启动时读客户端配置,有自定义字体则应用,否则用默认字体。</summary>
	private void ApplyConfiguredOrDefaultFont()
	{
		string file = ClientConfig.GetFontFile();
		// 迁走所有非官方字体 · 旧配置项(GenShinGothic-Heavy-2/hkyt/hkyt1/mhss_demo_hkyt_w5/mhss_demo_simsun)
		// 自动清回默认 official_client0_hkyt_w5(其他不存在的文件靠下面 disk 不存在的 fallback 兜底)
		if (!string.IsNullOrEmpty(file) && LegacyNonOfficialFonts.Contains(file))
		{
			ClientConfig.SetFontFile("");
			// The config is cleared while the local name becomes the default, so
			// explicitUserCustom below comes out false.
			file = DEFAULT_FONT_FILE;
		}
		// This is true only for a non-empty name that differs from the default ignoring case, e.g.
		// "MyFont.ttf" gives true and an empty name gives false.
		bool explicitUserCustom = !string.IsNullOrEmpty(file)
			&& !System.StringComparer.OrdinalIgnoreCase.Equals(file, DEFAULT_FONT_FILE);
		if (string.IsNullOrEmpty(file)) file = DEFAULT_FONT_FILE;

		// 启动诊断
		GameLog.D($"[FONT_DIAG·build 2026-11-12] 启动读字体配置 生效字体=\"{file}\"(默认={DEFAULT_FONT_FILE})");

		// The config stores a bare file name, so the path is always rebuilt under the client fonts
		// folder.
		var disk = AssetPaths.ClientAsset("fonts/" + file);
		bool diskExists = FileAccess.FileExists(disk);
		GameLog.D($"[FONT_DIAG] 全局字体 disk={disk} 存在={diskExists}");

		// Short-circuiting means LoadAndSetFallback runs only when the file exists; either failure
		// falls through to the bundled body font.
		if (diskExists && LoadAndSetFallback(disk))
		{
			// The flag is set only after a successful load; the else branch resets it to false
			// through SetFallbackFont.
			IsCustomUserFontActive = explicitUserCustom;
			GameLog.D($"[FONT_DIAG] ✅ 已启用全局字体 \"{file}\" · CustomFont set={CustomFont != null} · isCustom={IsCustomUserFontActive} · FallbackFont 已换");
		}
		else
		{
			GameLog.D($"[FONT_DIAG] ❌ 字体 \"{file}\" 加载失败 · 回退内置 body(official_client0_hkyt_w5)");
			SetFallbackFont(FONT_BODY);
		}
	}

	private bool LoadAndSetFallback(string disk)
	{
		var f = new FontFile();
		var err = f.LoadDynamicFont(disk);
		GameLog.D($"[FONT_DIAG] LoadDynamicFont({disk}) → {err}");
		// On failure nothing global has changed yet, so callers can fall back cleanly.
		if (err != Error.Ok) return false;

		// 即便是用户主动选非官方字体,也挂上官方 body 字体作缺字兜底。
		if (_cache.TryGetValue("body", out var fb) && fb != null) // body=hkyt_w5 官方兜底
			f.Fallbacks = new Godot.Collections.Array<Font> { fb };
		// The new font chains the cached body font, so glyphs missing from a user font render from
		// body; a blank placeholder body would also be chained because it is non-null.
		ThemeDB.FallbackFont = f;      // 全局默认 fallback
		// CustomFont is non-null after any successful disk load, default file included;
		// IsCustomUserFontActive is what tells a user choice apart.
		CustomFont = f;                // 供各面板 RefreshCustomFont 显式覆盖
		ApplyGlobalThemeFont(f);       // 根 Theme DefaultFont → 各控件继承
		return true;
	}

	/// <summary>
	/// 把字体显式设到根视口的 GUI 主题(DefaultFont + 常用控件的 font 槽 + RichTextLabel 的 normal_font)上,
	/// 由根视口向下继承到所有控件。
	/// </summary>
	private void ApplyGlobalThemeFont(Font font)
	{
		if (_globalTheme == null)
			_globalTheme = new Theme { DefaultFontSize = SIZE_BODY };
		_globalTheme.DefaultFont = font;
		// 显式给所有常用控件类型设 font
		foreach (string t in _fontTypes)
		{
			// Per-type entries are set besides DefaultFont so the listed control types get this
			// font directly from the root theme.
			if (font != null) _globalTheme.SetFont("font", t, font);
			else if (_globalTheme.HasFont("font", t)) _globalTheme.ClearFont("font", t);
		}
		// RichTextLabel 用 normal_font
		if (font != null) _globalTheme.SetFont("normal_font", "RichTextLabel", font);
		else if (_globalTheme.HasFont("normal_font", "RichTextLabel")) _globalTheme.ClearFont("normal_font", "RichTextLabel");
		// 绑到根视口的 Theme · 控件继承 · 不必遇一个改一个
		var root = GetTree()?.Root;
		// Reassigning only on change avoids re-setting the root theme on every font switch; with
		// no tree the theme is updated but not bound.
		if (root != null && root.Theme != _globalTheme)
			root.Theme = _globalTheme;
		GameLog.D($"[FONT_DIAG] 全局 Theme 已注入根视口 · root={root != null} · font={(font != null ? "custom/body" : "null")}");
	}

	/// <summary>
	/// 设置面板「自定义字体」调:采纳玩家选择的 .ttf/.otf → 复制到客户端 fonts 目录 → 立刻生效 + 持久化。
	/// 返回 (成功, 错误信息)。
	/// </summary>
	public (bool ok, string error) ApplyCustomFontFromFile(string srcDiskPath)
	{
		if (string.IsNullOrEmpty(srcDiskPath) || !FileAccess.FileExists(srcDiskPath))
			return (false, "字体文件不存在");
		// The extension is lowercased first, so ".TTF" and ".OTF" are accepted.
		string ext = System.IO.Path.GetExtension(srcDiskPath).ToLowerInvariant();
		if (ext != ".ttf" && ext != ".otf")
			return (false, "仅支持 .ttf / .otf 字体文件");

		// The original file name is kept, so a same-named file already in the fonts folder is
		// overwritten by the copy.
		string fileName = System.IO.Path.GetFileName(srcDiskPath);
		string dir = AssetPaths.ClientAsset(CustomFontDir);                  // 绝对盘路径(生产 clientdir / 建设树 res)
		string dest = AssetPaths.ClientAsset("fonts/" + fileName);            // 绝对盘路径
		try
		{
			System.IO.Directory.CreateDirectory(dir);
			// Picking a file that already lives in the fonts folder skips the copy, which would
			// otherwise copy the file onto itself.
			if (System.IO.Path.GetFullPath(srcDiskPath) != System.IO.Path.GetFullPath(dest))
				System.IO.File.Copy(srcDiskPath, dest, true);
		}
		catch (System.Exception ex) { return (false, "复制字体失败: " + ex.Message); }

		// If loading fails, the copied file stays on disk but the config and the active font are
		// left unchanged.
		if (!LoadAndSetFallback(dest))
			return (false, "字体加载失败(文件可能损坏)");

		// Choosing a file named like the default counts as not custom, matching the startup rule.
		IsCustomUserFontActive = !System.StringComparer.OrdinalIgnoreCase.Equals(fileName, DEFAULT_FONT_FILE);
		ClientConfig.SetFontFile(fileName);                 // 只存文件名 · 迁目录重启依然解析
		RefreshOpenUiFonts();                               // 实时刷新当前已开启的面板
		GameLog.D($"[FontRegistry] 应用自定义全局字体: {dest}");
		return (true, "");
	}

	/// <summary>「恢复默认字体」· 清配置 · 回到默认字体。</summary>
	public void ResetToDefaultFont()
	{
		ClientConfig.SetFontFile("");
		IsCustomUserFontActive = false;
		// 恢复到 official_client0_hkyt_w5.ttf 文件(磁盘存在且加载成功就用 · 否则落回 body 字体)
		string backTo = AssetPaths.ClientAsset("fonts/" + DEFAULT_FONT_FILE);
		if (!FileAccess.FileExists(backTo) || !LoadAndSetFallback(backTo))
			SetFallbackFont(FONT_BODY);
		RefreshOpenUiFonts();                               // 恢复默认时一起实时刷新
		GameLog.D($"[FontRegistry] 恢复默认字体 {DEFAULT_FONT_FILE}");
	}

	/// <summary>当前自定义字体文件名(只存文件名 · 字体解析走客户端 fonts 目录)。</summary>
	public string CurrentCustomFontName()
	{
		// An empty value, as written by reset and migration, means the default font.
		return ClientConfig.GetFontFile();
	}

	/// <summary>
	/// 实时刷新:把当前字体立刻应用到根视口下已开启的所有控件。
	/// </summary>
	public void RefreshOpenUiFonts()
	{
		// 清 OfficialKitAssets 的 SpacedFontCache → 下次使用时按新字体重建
		OfficialKitAssets.ClearSpacedFontCache();
		var root = GetTree()?.Root;
		if (root != null) ApplyFontToTree(root);
		GameLog.D($"[FONT_DIAG] 实时刷新 UI 字体 · custom={CustomFont != null} · userCustom={IsCustomUserFontActive}");
	}

	/// <summary>递归刷新：把有字号/颜色的显示控件重设为当前UI字体，兼容版本各个 UI 控件。</summary>
	/// <param name="node">要执行这项操作的游戏画面构件。</param>
	public void ApplyFontToTree(Node node)
	{
		// Kit controls refresh themselves and return early, so their children are not visited by
		// this walk.
		switch (node)
		{
			// 2.0 G3.0:官方富文本自行刷新 —— 优先于通用 RichTextLabel 分支
			case OfficialRichText orx: { orx.RefreshText(); return; }
			// 2.0 G1.5:官方按钮自行刷新字体
			case OfficialButton ob: { ob.RefreshFont(); return; }
			// 官方输入框自行刷新外观
			case OfficialInput oi: { oi.RefreshVisual(); return; }
		}
		// RichTextDisplay refreshes itself but, unlike the kit types, its children are still
		// walked below.
		if (node is RichTextDisplay rtd)
		{
			rtd.RefreshFont();
		}
		else if (node is Label l && l.LabelSettings != null)
		{
			// A null CustomFont here lets the label settings fall back to the theme; labels
			// without LabelSettings take the Control branch and get an override instead.
			l.LabelSettings.Font = CustomFont;          // 含自定义字体:让已开面板实时换字体
		}
		else if (node is RichTextLabel rtl)
		{
			// All five RichTextLabel font slots are set so bold, italic and mono text switch
			// together with normal text.
			SetOrClear(rtl, "normal_font");
			SetOrClear(rtl, "bold_font");
			SetOrClear(rtl, "italics_font");
			SetOrClear(rtl, "bold_italics_font");
			SetOrClear(rtl, "mono_font");
		}
		else if (node is Control c)
		{
			SetOrClear(c, "font");
		}
		// The walk is depth-first over every child, so the cost grows with the size of the open UI
		// tree.
		foreach (Node child in node.GetChildren()) ApplyFontToTree(child);
	}

	/// <summary>有自定义字体就设实时 font 不然清除(回退 Theme)。</summary>
	private static void SetOrClear(Control c, string item)
	{
		// CustomFont is null only after SetFallbackFont, so removing the override hands the
		// control back to the root theme font.
		if (CustomFont != null) c.AddThemeFontOverride(item, CustomFont);
		else c.RemoveThemeFontOverride(item);
	}

	// ---------------- API ----------------

	/// <summary>按语义名获取字体。未知名打 log 返 null。</summary>
	/// <param name="semanticName">字体语义名，如 title/body/caption。</param>
	public FontFile GetFont(string semanticName)
	{
		// A known key whose file failed to load returns the blank placeholder, not null; only
		// unregistered names return null.
		if (_cache.TryGetValue(semanticName, out var f))
			return f;
		GameLog.E("[FontRegistry] 语义名 '" + semanticName + "' 未注册");
		return null;
	}

	/// <summary>按语义名获取字号整数。</summary>
	/// <param name="semanticName">字体语义名，如 title/body/caption。</param>
	public int GetSize(string semanticName)
	{
		// "special" has no case and falls to the default, e.g. GetSize("special") returns 14, as
		// does any unknown name.
		switch (semanticName)
		{
			case "title": return SIZE_TITLE;
			case "subtitle": return SIZE_SUBTITLE;
			case "body": return SIZE_BODY;
			case "caption": return SIZE_CAPTION;
			case "micro": return SIZE_MICRO;
			default: return SIZE_BODY;
		}
	}

	/// <summary>一键构造 LabelSettings:字体+字号+颜色,均按语义名默认或显式 override。</summary>
	/// <param name="semanticName">字体语义名，如 title/body/caption。</param>
	/// <param name="colorOverride">可选的文字颜色覆盖值；为 null 时使用语义名默认颜色。</param>
	public static LabelSettings MakeSettings(string semanticName, Color? colorOverride = null)
	{
		var fr = Instance;
		var ls = new LabelSettings();
		// Without an Instance, before _Ready or after exit, the settings keep engine default font
		// and size but still get a colour.
		if (fr != null)
		{
			ls.Font = fr.GetFont(semanticName);
			ls.FontSize = fr.GetSize(semanticName);
		}
		// An override always wins; otherwise e.g. MakeSettings("micro") gives size 10 with
		// COLOR_MICRO, and "special" gets COLOR_BODY.
		ls.FontColor = colorOverride ?? semanticName switch
		{
			"title" => COLOR_TITLE,
			"subtitle" => COLOR_SUBTITLE,
			"caption" => COLOR_CAPTION,
			"micro" => COLOR_MICRO,
			_ => COLOR_BODY,
		};
		return ls;
	}

	// ---------------- 内部:字体文件加载 ----------------
	/// <summary>散文件为来源 · res:// → 真实目录 → FontFile.LoadDynamicFont。</summary>
	private void Load(string key, string path)
	{
		// The first load for a key wins; repeated calls keep the cached font.
		if (_cache.ContainsKey(key)) return;
		var disk = AssetPaths.FromRes(path);
		if (FileAccess.FileExists(disk))
		{
			var f = new FontFile();
			var err = f.LoadDynamicFont(disk);
			if (err == Error.Ok) { _cache[key] = f; GameLog.D("[FontRegistry] 散文件字体加载 " + key + ": " + disk); return; }
			GameLog.E($"[FontRegistry] LoadDynamicFont 失败 err={err}: {disk}");
		}
		else GameLog.E($"[FontRegistry] 字体文件不存在: {disk}(原 {path})");
		GameLog.E("[FontRegistry] " + key + " 将使用引擎默认字体");
		// Storing the placeholder keeps the key registered, so GetFont logs no error for it and
		// returns a non-null font.
		_cache[key] = new FontFile(); // 占位:字体加载失败时由 Godot 引擎默认字体兜底
	}

	// 走法:LoadDynamicFont (盘 → 字体) + ThemeDB.FallbackFont + 根视口 Theme → 全 Godot UI 控件继承
}
