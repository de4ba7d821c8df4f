/*
 * Plays UI and battle sound effects by turning Chinese keywords, colon-style keys or slash paths
 * into catalog event paths. It looks each path up in OfficialStaticUiAssets, resolves the event's
 * bank by SHA-256 and loads the subsound through OfficialAudioLoader. Most playback reuses a pool
 * of eight AudioStreamPlayer children built in _Ready, while host playback adds a temporary player
 * under the given node that frees itself when finished. Every playback method reads the shared
 * enabled flag and user volume, and gain is BaseGain × user volume × event or caller scale × a
 * mono correction, clamped and converted to decibels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using DORSAREN.Network;

/// <summary>
/// 全局点击音效 · 官服原版（FMOD、FSB 静态控件音效）
/// </summary>
public partial class SfxManager : Node
{
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still points at this node, so a node
    /// leaving the tree does not clear a newer instance.
    /// </summary>
    public static SfxManager? Instance { get; private set; }

    /// <summary>
    /// Read through the dictionary indexer in several places, so it must remain a key of
    /// ChineseKeyToOfficialEvent or those lookups throw KeyNotFoundException.
    /// </summary>
    public const string Fallback = "轻声";
    private const int PoolSize = 8;
    /// <summary>
    /// Filled in _Ready; GetFreePlayer indexes it, so pooled playback needs _Ready to have run
    /// first.
    /// </summary>
    private readonly List<AudioStreamPlayer> _pool = new();
    /// <summary>
    /// Linear gain from 0 to 1, taken from a 0–100 setting.
    /// </summary>
    private float _userVolume = 1.0f;
    private bool _enabled = true;
    /// <summary>官服原版基础增益；静态 wav/fsb 母带电平偏低，统一补增益后再乘用户音量。</summary>
    private const float BaseGain = 1.35f;

    /// <summary> TIPS。 </summary>
    private const string HintName = "提示";
    private const string HintEventPath = "ui/ui/ui_message";
    /// <summary>specific 音效触发后 200ms 内，屏蔽通用 提示。</summary>
    private const ulong HintSuppressMs = 200;
    /// <summary>
    /// Time of the last non-hint Play call in engine milliseconds; hint calls never update it, they
    /// only compare against it.
    /// </summary>
    private ulong _lastSpecificMs;
    /// <summary>
    /// Static counter shared by all instances so each host player gets a distinct node name.
    /// </summary>
    private static long _hostAudioNodeSeq;

    /// <summary>
    /// Case-insensitive lookup; several keys share one event, such as 拿起, 存入 and 全部存入 all mapping
    /// to ui/ui/Pickup.
    /// </summary>
    private static readonly Dictionary<string, string> ChineseKeyToOfficialEvent = new(StringComparer.OrdinalIgnoreCase)
    {
        // ── UI ──────────────────────────────────────
        ["打开页面"]="ui/ui/open", ["打开背包"]="ui_new/ui_new/ui_common_window_popup",
        ["关闭页面"]="ui/ui/ui_button_close", ["关闭背包"]="ui_new/ui_new/ui_common_close",
        ["按钮"]="ui/ui/ui_button_click", ["轻声"]="ui/ui/ui_click",
        ["勾选"]="ui/ui/ui_check", ["切换"]="ui/ui/ui_tab_change",
        ["字体"]="ui_new/ui_new/ui_common_select",
        ["拿起"]="ui/ui/Pickup", ["放下"]="ui_new/ui_new/ui_common_item_click",
        ["丢弃"]="ui/ui/ui_item_throw",
        ["存入"]="ui/ui/Pickup", ["取出"]="ui_new/ui_new/ui_common_item_click",
        ["全部存入"]="ui/ui/Pickup",
        ["整理"]="ui_new/ui_new/ui_common_item_click",
        ["清理"]="ui/ui/ui_item_throw",
        ["扩页"]="ui_new/ui_new/ui_interface_buy_success",
        ["取回"]="ui/ui/ui_item_gain", ["获取装备"]="ui/ui/ui_item_gain",
        ["礼物"]="ui_new/ui_new/ui_interface_item_give",
        ["灵饰穿戴"]="ui_new/ui_new/ui_equip_on",
        ["穿戴"]="ui_new/ui_new/ui_equip_on",
        ["灵饰脱下"]="ui_new/ui_new/ui_equip_off",
        ["卸下"]="ui_new/ui_new/ui_equip_off",
        ["武器穿戴"]="ui_new/ui_new/ui_weapon_on",
        ["武器脱下"]="ui_new/ui_new/ui_weapon_off",
        ["吃药"]="ui/addon/add_hpmp", ["鉴定"]="ui/ui/ui_equip_identify",
        ["鉴定全"]="ui/ui/ui_equip_identify",
        ["出售"]="ui/ui/ui_trade", ["购买"]="ui_new/ui_new/ui_interface_buy_success",
        ["上架"]="ui/ui/ui_trade", ["下架"]="ui_new/ui_new/ui_common_item_click",
        ["重上架"]="ui/ui/ui_trade",
        ["升级"]="ui/ui/ui_level_up", ["修炼升级"]="ui/ui/ui_practice_levelup",
        ["加经验"]="ui/ui/ui_item_gain",
        ["加点"]="ui/ui/ui_addpoint", ["改名"]="ui/ui/right_numbers",
        ["打造"]="ui/ui/ui_practice_levelup",
        ["转换"]="ui/ui/Choose_brand",
        ["学技能"]="ui_new/ui_new/ui_button_skill_study", ["生活技能"]="ui_new/ui_new/ui_button_skill_study",
        ["熟练度"]="ui/ui/ui_practice",
        ["喂养"]="ui/addon/add_hp", ["放生"]="ui/ui/ui_item_throw",
        ["召唤"]="ui/addon/turnout",
        ["参战"]="ui_new/ui_new/ui_common_click_tick",
        ["炼妖"]="ui/ui/ui_starlevelup",
        ["换位"]="ui_new/ui_new/ui_common_select", ["阵法"]="ui_new/ui_new/ui_common_select",
        ["提示"]="ui/ui/ui_message",
        ["成功"]="ui/ui/right_numbers", ["失败"]="ui/ui/error_numbers",
        ["急促"]="ui_new/ui_new/ui_common_tip_popup",
        ["里程碑"]="ui_new/ui_new/ui_hud_achievement",
        ["复制"]="ui_new/ui_new/ui_common_click_tick",
        ["截图"]="ui/ui/camera",
        // ── 战斗 ────────────────────────────────────
        ["加血"]="ui/addon/add_hp",
        ["击飞"]="ui/addon/turnout",
        ["保护"]="ui/addon/protectflag",
        ["被保护"]="ui/addon/beprotected",
        ["逃跑成功"]="ui/addon/escape_ok",
        ["逃跑失败"]="ui/addon/escape_fail",
        // ── 按钮焦点 ────────────────────────────────
        ["按钮焦点"]="ui/ui/ui_button_click",
    };

    public override void _Ready()
    {
        Instance = this;
        // 暂停菜单/弹窗期间 SceneTree 会 Paused；Autoload 必须保持 Always，否则战斗「跑」等 UI 音效永久静音
        ProcessMode = ProcessModeEnum.Always;
        for (int i = 0; i < PoolSize; i++)
        {
            var p = new AudioStreamPlayer { Name = $"SfxPlayer{i}", Bus = "Master" };
            AddChild(p);
            _pool.Add(p);
        }
        // ClientConfig stores 0–100, so a saved 75 becomes 0.75.
        _userVolume = Mathf.Clamp(ClientConfig.GetSfxVolume() / 100f, 0f, 1f);
        GameLog.D($"[SfxManager] _Ready · 官服 FMOD 原版音频已就绪 · 持久音效音量={_userVolume * 100f:0}");
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Out-of-range input is clamped: 150 gives 1.0, -20 gives 0, which then mutes every play
    /// method.
    /// </summary>
    public void SetVolume(float volume0to100) => _userVolume = Mathf.Clamp(volume0to100 / 100f, 0f, 1f);
    public float GetVolume() => _userVolume * 100f;
    public bool IsEnabled => _enabled;
    public void SetEnabled(bool on) => _enabled = on;
    public void PlayOfficialEvent(string key)
    {
        // Volume at or below 0.0001 counts as muted and nothing is loaded.
        if (!_enabled || _userVolume <= 0.0001f || string.IsNullOrWhiteSpace(key))
            return;
        // Colon keys are tried as catalog paths first; if the catalog has no such event, the
        // unconverted key is handed to the battle sound player.
        if (key.Contains(':'))
        {
            var catalogPath = ConvertColonKeyToCatalogPath(key);
            if (TryPlayCatalogEvent(catalogPath))
                return;
            Lordemex.Client.Battle.Visual.OfficialBattleSound.Play(this, key);
            return;
        }

        // Keys without a colon are used as-is, with no keyword mapping and no fallback sound; a
        // miss is only logged.
        if (!TryPlayCatalogEvent(key))
            GameLog.D("[SfxManager] 官服音频事件未命中: " + key);
    }

    /// <summary>播放 UI 音效关键词；未命中时回退轻声。</summary>
    public void Play(string name)
    {
        if (!_enabled || _userVolume <= 0.0001f) return;
        // Never null: empty or unrecognised names resolve to the fallback path.
        var eventPath = ResolveOfficialEventKey(name);
        // A call counts as a hint either by its name or by resolving to the hint event path, so
        // both spellings are suppressed alike.
        var isHint = string.Equals(name, HintName, StringComparison.Ordinal) ||
                     string.Equals(eventPath, HintEventPath, StringComparison.OrdinalIgnoreCase);
        var now = Time.GetTicksMsec();
        // Example: a specific sound at 1000 ms sets the mark; a hint at 1150 ms gives 150 < 200
        // and is dropped, while one at 1250 ms plays.
        if (isHint) { if (now - _lastSpecificMs < HintSuppressMs) return; }
        else _lastSpecificMs = now;
        // On a miss or a load failure the fallback click plays once, unless the failed path
        // already was the fallback, which would only fail again.
        if (!TryPlayCatalogEvent(eventPath))
        {
            var fallbackPath = ChineseKeyToOfficialEvent[Fallback];
            if (!string.Equals(eventPath, fallbackPath, StringComparison.OrdinalIgnoreCase))
                TryPlayCatalogEvent(fallbackPath);
        }
    }

    /// <summary>可视化编辑器显式绑定音效资源。</summary>
    public bool Play(string resourceRef, int volume, int pitch)
    {
        // Returns false for a blank or unknown resource, but true when sound is disabled or muted,
        // because the binding itself is valid.
        if (string.IsNullOrWhiteSpace(resourceRef))
            return false;
        var eventPath = ResolveOfficialEventKey(resourceRef);
        if (!OfficialStaticUiAssets.HasUiSfx(eventPath))
        {
            GameLog.E($"[ContentAudio] 已绑定官服音效资源缺失: {resourceRef} -> {eventPath}");
            return false;
        }
        if (!_enabled || _userVolume <= 0.0001f)
            return true;
        // Percent arguments become scales: volume 80 gives 0.8 and pitch 50 gives 0.5, with volume
        // floored at 0 and pitch at 0.1.
        return TryPlayCatalogEvent(eventPath, Math.Max(0f, volume / 100f), Math.Max(0.1f, pitch / 100f));
    }

    /// <summary>
    /// 兼容三种写法：
    /// ① 中文键（ChineseKeyToOfficialEvent）
    /// ② "sound/battle/...:name" 冒号格式
    /// ③ "ui/ui/open" 斜杠格式（直接返回）
    /// 未知 → 回退 ui/ui/ui_click。
    /// </summary>
    public static string ResolveOfficialEventKey(string? nameOrEvent)
    {
        if (string.IsNullOrWhiteSpace(nameOrEvent))
            return ChineseKeyToOfficialEvent[Fallback];
        var s = nameOrEvent.Trim();
        // Audio file names shrink to their base name without folder or extension, so "sfx/按钮.wav"
        // becomes "按钮" and can then match the table.
        if (s.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
            s.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ||
            s.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
            s = Path.GetFileNameWithoutExtension(s);
        // Table keys are checked before the colon and slash forms, so a mapped keyword wins.
        if (ChineseKeyToOfficialEvent.TryGetValue(s, out var mapped))
            return mapped;
        if (s.Contains(':'))
            return ConvertColonKeyToCatalogPath(s);
        if (s.Contains('/'))
            return s;
        return ChineseKeyToOfficialEvent[Fallback];
    }

    public static bool HasCatalogEvent(string eventPath)
    {
        return OfficialStaticUiAssets.HasUiSfx(eventPath);
    }

    /// <summary>
    /// The out values start as an empty string and 0 and keep them when the event is unknown.
    /// </summary>
    public static bool TryResolveCatalogSample(string eventPath, out string? bankAssetPath, out int sampleIndex, bool preferLoopLayer = false)
    {
        bankAssetPath = "";
        sampleIndex = 0;
        if (!OfficialStaticUiAssets.TryGetUiSfx(eventPath, out var ev))
            return false;
        // The loop layer is used only when requested and present; otherwise the main bank and
        // subsound apply.
        var bankSha = preferLoopLayer && !string.IsNullOrEmpty(ev.LoopBankSha256)
            ? ev.LoopBankSha256
            : ev.BankSha256;
        sampleIndex = preferLoopLayer && ev.LoopSubsoundIndex >= 0
            ? ev.LoopSubsoundIndex
            : ev.SubsoundIndex;
        bankAssetPath = ResolveBankAssetPathBySha(bankSha);
        // Succeeds only when the bank path resolved and the chosen subsound index is non-negative.
        return !string.IsNullOrEmpty(bankAssetPath) && sampleIndex >= 0;
    }

    private static string ConvertColonKeyToCatalogPath(string colonKey)
    {
        // A missing colon (-1) or a leading colon (0) returns the key unchanged.
        var idx = colonKey.IndexOf(':');
        if (idx <= 0)
            return colonKey;

        var file = colonKey[..idx];
        if (file.StartsWith("sound/", StringComparison.OrdinalIgnoreCase))
            file = file["sound/".Length..];

        // Example: "sound/battle/hit:slash" loses its "sound/" prefix and becomes
        // "battle/hit/slash".
        return file + "/" + colonKey[(idx + 1)..];
    }

    internal static AudioStream? DecodeOfficialBankStream(string bankSha256, int subsoundIndex, bool loop = false)
    {
        return OfficialAudioLoader.DecodeFsbStreamOnceBySha(bankSha256, subsoundIndex, loop);
    }

    public bool PlayOfficialBankSubsound(string bankSha256, int subsoundIndex, float gainScale = 1.0f, float pitchScale = 1.0f)
    {
        if (!_enabled || _userVolume <= 0.0001f || string.IsNullOrWhiteSpace(bankSha256) || subsoundIndex < 0)
            return false;
        try
        {
            // Loads by SHA directly, bypassing the catalog, so no per-event volume enters the
            // gain.
            var stream = OfficialAudioLoader.LoadFsbStreamBySha(bankSha256, subsoundIndex);
            if (stream == null)
                return false;
            var p = GetFreePlayer();
            // Mono streams are scaled by 1/√2 ≈ 0.707.
            var channelGain = stream.Stereo ? 1.0f : 1.0f / Mathf.Sqrt(2f);
            // Example: 1.35 × 0.8 × 1 × 0.707 ≈ 0.764, about -2.3 dB; the clamp keeps the result
            // between -80 dB and roughly +12 dB.
            var volume = Mathf.Clamp(BaseGain * _userVolume * gainScale * channelGain, 0.0001f, 4.0f);
            p.Stream = stream;
            p.PitchScale = pitchScale;
            p.VolumeDb = Mathf.LinearToDb(volume);
            p.Play();
            return true;
        }
        catch (Exception ex)
        {
            GameLog.E($"[SfxManager] 播放官服银行子音失败 sha={bankSha256} idx={subsoundIndex} · {ex.Message}");
            return false;
        }
    }

    /// <summary> 宿主播放官服目录里 绑定 的 音效事件。返回 True 表示成功启动播放。 </summary>
    public bool PlayOfficialEventOnHost(Node host, string key)
    {
        if (!_enabled || _userVolume <= 0.0001f || string.IsNullOrWhiteSpace(key))
            return false;
        // The host must be a live node inside the tree, and a CanvasItem host must also be
        // visible, or nothing plays.
        if (host == null || !GodotObject.IsInstanceValid(host) || !host.IsInsideTree())
            return false;
        if (host is CanvasItem canvasItem && !canvasItem.IsVisibleInTree())
            return false;
        // Only the colon conversion applies here; Chinese keywords are not mapped and a missing
        // event has no battle fallback.
        var eventPath = key.Contains(':') ? ConvertColonKeyToCatalogPath(key) : key;
        if (!OfficialStaticUiAssets.TryGetUiSfx(eventPath, out var ev))
            return false;
        try
        {
            var bankAsset = ResolveBankAssetPathBySha(ev.BankSha256);
            if (string.IsNullOrEmpty(bankAsset))
                return false;
            var stream = OfficialAudioLoader.LoadFsbStream(bankAsset, ev.SubsoundIndex);
            // A new player under the host rather than a pooled one, so it is removed along with
            // the host and does not take a pool slot.
            var p = new AudioStreamPlayer
            {
                Name = $"OfficialAudio_CHAR_{System.Threading.Interlocked.Increment(ref _hostAudioNodeSeq)}",
                Bus = "Master"
            };
            var channelGain = stream.Stereo ? 1.0f : 1.0f / Mathf.Sqrt(2f);
            var volume = Mathf.Clamp(BaseGain * _userVolume * ev.Volume * channelGain, 0.0001f, 4.0f);
            p.Stream = stream;
            p.PitchScale = 1f;
            p.VolumeDb = Mathf.LinearToDb(volume);
            host.AddChild(p);
            p.Finished += () =>
            {
                // Skips freeing when the player is already gone or already queued for deletion.
                if (GodotObject.IsInstanceValid(p) && !p.IsQueuedForDeletion())
                    p.QueueFree();
            };
            p.Play();
            return true;
        }
        catch (Exception ex)
        {
            GameLog.E("[SfxManager] 宿主播放官服音效失败 event=" + eventPath + " · " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Shared by both Play overloads and PlayOfficialEvent; gain also multiplies in the event's own
    /// Volume.
    /// </summary>
    private bool TryPlayCatalogEvent(string eventPath, float gainScale = 1.0f, float pitchScale = 1.0f)
    {
        if (!OfficialStaticUiAssets.TryGetUiSfx(eventPath, out var ev))
            return false;
        try
        {
            var bankAsset = ResolveBankAssetPathBySha(ev.BankSha256);
            if (string.IsNullOrEmpty(bankAsset))
                return false;
            // Any exception from loading or playback is caught below, logged, and reported as
            // false.
            var stream = OfficialAudioLoader.LoadFsbStream(bankAsset, ev.SubsoundIndex);

            var p = GetFreePlayer();
            var channelGain = stream.Stereo ? 1.0f : 1.0f / Mathf.Sqrt(2f);
            var volume = Mathf.Clamp(BaseGain * _userVolume * gainScale * ev.Volume * channelGain, 0.0001f, 4.0f);
            p.Stream = stream;
            p.PitchScale = pitchScale;
            p.VolumeDb = Mathf.LinearToDb(volume);
            p.Play();
            return true;
        }
        catch (Exception ex)
        {
            GameLog.E("[SfxManager] 播放官服音效失败 event=" + eventPath + " · " + ex.Message);
            return false;
        }
    }

    private static string ResolveBankAssetPathBySha(string bankSha256)
    {
        // A null result becomes an empty string, so callers need only check IsNullOrEmpty.
        return OfficialAudioLoader.ResolveBankAssetPathBySha(bankSha256) ?? string.Empty;
    }

    private AudioStreamPlayer GetFreePlayer()
    {
        // Picks the first idle player; when all eight are busy, player 0 is reused and its current
        // sound is cut off.
        foreach (var p in _pool)
            if (!p.Playing) return p;
        return _pool[0];
    }
}
