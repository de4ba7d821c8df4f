/*
 * Maps static UI lookups to content SHA256 strings: texture usage codes, HUD names, UI sound
 * events and item icon ids. It also lists precompiled audio banks. Every lookup goes through Data,
 * whose first use loads the JSON catalogue under Gate and caches the Tables for the rest of the
 * process. If loading fails partway, the tables keep whatever was read before the exception and
 * later lookups treat the rest as unregistered. GetSha throws for an unregistered texture, while
 * the Try/Has methods return false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

/// <summary>
/// 官服静态 UI 资源登记表：用途码 / HUD 图名 / UI 音效事件 / 道具图标 id → 内容 SHA256，
/// 数据取自 client/data/ui/official_static_ui_assets.json（经 OfficialUiCatalog 只读一次）。
/// 资源本体一律经 OfficialAssetLibrary 按 SHA 定位，不做路径推导。
/// </summary>
public static class OfficialStaticUiAssets
{
    private const string CatalogPath = "res://client/data/ui/official_static_ui_assets.json";

    /// <summary>静态 UI 贴图用途码；清单 ui_tex 段以成员名为键。</summary>
    public enum UiTex
    {
        /// <summary>
        /// Keys in the ui_tex section are the member names from ToString, so renaming a member
        /// changes its lookup key.
        /// </summary>
        BattleArrowLeft, BattleBorderCircle, BattleGlowBlue, BattleGlowRed, BattleSectPill,
        BattleSignboardBlue, BattleSignboardOrange, BattleSkillTipGlow, BattleStatusBuffAtlas, BattleTurnSweep,
        BattleVxAttackEffect1, BattleVxCircle, BattleVxShowPos,
        BattleBackdrop1003, BattleBackdrop1004, BattleBackdrop1007, BattleBackdropClassic, BattleBackdropDiSha,
        BattleBackdropTianGang, BattleBackdropWbFull,
        BattleBarHp, BattleBarMp, BattleBarSp,
        BattleBaseAllyMe, BattleBaseAllyOther, BattleBaseEmpty, BattleBaseEnemy,
        BattleCmdAttack1, BattleCmdAttack2, BattleCmdDefend1, BattleCmdDefend2, BattleCmdProtect,
        BattleCmdSummon1, BattleCmdSummon2, BattleCmdCaptureFallback, BattleCmdItemFallback,
        BattleWstateDodge, BattleWstateEvade, BattleWstateHealBan, BattleWstateImmune, BattleWstateParry,
        BattleWstateReflect, BattleWstateSealResist, BattleWstateSevereWound,
        LoginBtnBack, LoginBtnEnter, LoginCardBg, LoginInputBg, LoginLabelAccount, LoginLabelPassword,
        RegisterBtnClose, RegisterBtnEmailTab, RegisterBtnSubmit, RegisterInputBg, RegisterLabelEmail, RegisterTipsBg,
        Pan03AttachPulseFallback, Pan03EventPulseFallback,
        // 时辰图标：子..亥，按顺序连续
        TimeHour0, TimeHour1, TimeHour2, TimeHour3, TimeHour4, TimeHour5,
        /// <summary>
        /// TimeHour adds the hour to TimeHour0, so these twelve members must stay consecutive and
        /// in order.
        /// </summary>
        TimeHour6, TimeHour7, TimeHour8, TimeHour9, TimeHour10, TimeHour11,
    }

    /// <summary>UI 音效事件：主层 bank + 子音序号，可选循环层；Volume 为线性增益。</summary>
    public sealed record UiSfx(string BankSha256, int SubsoundIndex, string LoopBankSha256, int LoopSubsoundIndex, float Volume);

    /// <summary>预编译 FSB5 音效 bank。</summary>
    public sealed record PrecompiledAudioBank(string BankName, string Sha256, uint EntryId, long Bytes, string PackName);

    /// <summary>
    /// Holds every parsed section. Sound events use a case-insensitive comparer and the other
    /// string tables use ordinal.
    /// </summary>
    private sealed class Tables
    {
        public readonly Dictionary<string, string> UiTex = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Hud = new(StringComparer.Ordinal);
        public readonly Dictionary<string, UiSfx> Sfx = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<int, (string Ico, string Pic532)> ItemIcons = new();
        public readonly List<PrecompiledAudioBank> Banks = new();
    }

    /// <summary>
    /// Null until the first Data access.
    /// </summary>
    private static Tables _tables;
    private static readonly object Gate = new();

    private static Tables Data
    {
        get
        {
            // The lock makes concurrent first calls load only once, and every later access also
            // takes it. A failed load still caches its (possibly empty) tables, so there is no
            // retry.
            lock (Gate) return _tables ??= Load();
        }
    }

    private static Tables Load()
    {
        var t = new Tables();
        try
        {
            // Each section is optional. A missing section leaves its table empty.
            var root = OfficialUiCatalog.Load(CatalogPath).RootElement;
            if (root.TryGetProperty("ui_tex", out var tex))
                foreach (var p in tex.EnumerateObject()) t.UiTex[p.Name] = p.Value.GetString() ?? "";
            if (root.TryGetProperty("hud", out var hud))
                foreach (var p in hud.EnumerateObject()) t.Hud[p.Name] = p.Value.GetString() ?? "";
            // Defaults for missing fields: bank SHAs "", subsound 0, loop subsound -1, volume 1.
            if (root.TryGetProperty("ui_sfx", out var sfx))
                foreach (var p in sfx.EnumerateObject())
                    t.Sfx[p.Name] = new UiSfx(Str(p.Value, "bank_sha256"), Int(p.Value, "subsound_index", 0),
                        Str(p.Value, "loop_bank_sha256"), Int(p.Value, "loop_subsound_index", -1),
                        p.Value.TryGetProperty("volume", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 1f);
            // Keys that do not parse as integers are skipped silently.
            if (root.TryGetProperty("item_icons", out var icons))
                foreach (var p in icons.EnumerateObject())
                    if (int.TryParse(p.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                        t.ItemIcons[id] = (Str(p.Value, "ico_sha256"), Str(p.Value, "pic532_sha256"));
            // entry_id and bytes are required. If either is missing, GetProperty throws and the
            // rest of the load stops in the catch.
            if (root.TryGetProperty("precompiled_ui_banks", out var banks))
                foreach (var b in banks.EnumerateArray())
                    t.Banks.Add(new PrecompiledAudioBank(Str(b, "bank_name"), Str(b, "sha256"),
                        b.GetProperty("entry_id").GetUInt32(), b.GetProperty("bytes").GetInt64(), Str(b, "pack_name")));
            GameLog.I($"[OfficialStaticUiAssets] ui_tex={t.UiTex.Count} hud={t.Hud.Count} sfx={t.Sfx.Count} item_icons={t.ItemIcons.Count} banks={t.Banks.Count}");
        }
        catch (Exception ex)
        {
            // 清单缺失或损坏：按空表处理，各查询返回未登记。
            GameLog.E($"[OfficialStaticUiAssets] 静态 UI 清单加载失败 {CatalogPath}: {ex.Message}");
        }
        // Returned even after an exception, holding the sections parsed before the failure.
        return t;
    }

    /// <summary>
    /// A missing or non-string value gives "".
    /// </summary>
    private static string Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// A missing or non-number value gives the caller's default.
    /// </summary>
    private static int Int(JsonElement e, string key, int missing) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : missing;

    /// <summary>用途码的内容 SHA256；未登记时抛 KeyNotFoundException。</summary>
    public static string GetSha(UiTex tex) =>
        Data.UiTex.TryGetValue(tex.ToString(), out var sha) && sha.Length > 0
            ? sha
            : throw new KeyNotFoundException("静态 UI 贴图未登记：" + tex);

    /// <summary>
    /// Throws KeyNotFoundException through GetSha before reaching the asset library if the code is
    /// unregistered.
    /// </summary>
    public static OfficialAssetLibrary.Asset Describe(UiTex tex) => OfficialAssetLibrary.Describe(GetSha(tex));

    /// <summary>第 hour 个时辰（0 子 .. 11 亥）的图标用途码。</summary>
    public static UiTex TimeHour(int hour) =>
        hour is >= 0 and <= 11 ? UiTex.TimeHour0 + hour : throw new ArgumentOutOfRangeException(nameof(hour));

    public static bool TryGetHudSha(string name, out string sha)
    {
        sha = "";
        // An empty name returns false without touching Data. A registered but empty SHA also
        // returns false.
        return !string.IsNullOrEmpty(name) && Data.Hud.TryGetValue(name, out sha) && sha.Length > 0;
    }

    /// <summary>
    /// Matching is case-insensitive, following the Sfx comparer.
    /// </summary>
    public static bool HasUiSfx(string eventPath) => !string.IsNullOrEmpty(eventPath) && Data.Sfx.ContainsKey(eventPath);

    public static bool TryGetUiSfx(string eventPath, out UiSfx sfx)
    {
        sfx = null;
        return !string.IsNullOrEmpty(eventPath) && Data.Sfx.TryGetValue(eventPath, out sfx);
    }

    /// <summary>
    /// True for any registered id, even when both SHAs are empty.
    /// </summary>
    public static bool HasItemIconSha(int iconId) => Data.ItemIcons.ContainsKey(iconId);

    /// <summary>道具小图（ico）与大图（pic532）的 SHA256；任一可为空串。</summary>
    public static bool TryGetItemIconSha(int iconId, out string icoSha, out string pic532Sha)
    {
        if (Data.ItemIcons.TryGetValue(iconId, out var pair))
        {
            (icoSha, pic532Sha) = pair;
            return true;
        }
        icoSha = pic532Sha = "";
        return false;
    }

    /// <summary>
    /// Hands out the cached list itself.
    /// </summary>
    public static IEnumerable<PrecompiledAudioBank> PrecompiledUiBanks => Data.Banks;
}
