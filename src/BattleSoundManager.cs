/*
 * Routes battle audio (unit action sounds, status and common cues, raw hashes and paths) to
 * catalog events played through SfxManager, falling back to summon action clips or a small local
 * player pool. Action playback first resolves the action name through an alias table and tries the
 * cached actor clip's sound keys. If that fails, it maps the model key to candidate shape numbers
 * and probes catalog event names built from suffix templates. IngestLegacySounds fills the
 * per-battle hash tables and ClearBattleScoped empties them; these tables serve lookups only, not
 * playback. _Ready must run first because it fills the player pool that PlayPath draws from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;

// 官服型 战斗音频：动作、状态与公共音统一路由到官服 FMOD 事件；
// 技能音效包缺失时才退回本地音效或 player 池播放。
public partial class BattleSoundManager : Node
{
    /// <summary>
    /// Assigned in _Ready, so the most recently readied node becomes the instance.
    /// </summary>
    public static BattleSoundManager? Instance { get; private set; }
    // hash → 官服 FMOD 事件
    private static readonly Dictionary<uint, string> HashToOfficialEvent = new()
    {
        [67470579] = "common_impact/common_impact/common_magic_thunder",
    };

    /// <summary>
    /// Filled once in _Ready and used only by PlayPath to play streams loaded from the skill sound
    /// pack.
    /// </summary>
    private readonly List<AudioStreamPlayer> _playerPool = new();
    private const int POOL_SIZE = 8;

    // hashes[modelKey][actionCn]
    private readonly Dictionary<string, Dictionary<string, uint>> _battleActionHashes
        = new(StringComparer.Ordinal);
    // 状态音效名 → hash
    private readonly Dictionary<string, uint> _battleStatusSoundHashes
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Consulted by TryGetSoundHash only after the battle-scoped table, so entries ingested for a
    /// battle take precedence over these.
    /// </summary>
    private static readonly Dictionary<string, uint> _statusSoundHash = new()
    {
        ["修罗咒"] = 443017497,
        ["极度疯狂"] = 1768016642,
        ["魔王回首"] = 3980911984,
        ["幻镜术"] = 609427880,
    };

    // 动作别名（兼容早期英文 action key）
    private static readonly Dictionary<string, string> _actionAlias = new(StringComparer.OrdinalIgnoreCase)
    {
        ["attack"]  = "攻击",
        ["attacka"] = "攻击2",
        ["attack2"] = "攻击2",
        ["攻击二"]  = "攻击2",
        ["attackb"] = "attackb",
        ["attack3"] = "attackb",
        ["攻击三"]  = "attackb",
        ["攻击3"]   = "attackb",
        ["attackc"] = "attackc",
        ["attack4"] = "attackc",
        ["攻击四"]  = "attackc",
        ["攻击4"]   = "attackc",
        ["attackd"] = "attackd",
        ["attack5"] = "attackd",
        ["攻击五"]  = "attackd",
        ["攻击5"]   = "attackd",
        ["attacke"] = "attacke",
        ["attackf"] = "attackf",
        ["hit"]     = "挨打",
        ["defend"]  = "防御",
        ["death"]   = "死亡",
        ["cast"]    = "施法",
        ["escape"]  = "逃跑",
    };

    /// <summary>
    /// These are the alias targets that fall back to the plain attack cue when no variant-specific
    /// sound exists.
    /// </summary>
    private static bool IsAttackVariantActionCn(string actionCn)
        => actionCn is "攻击2" or "attackb" or "attackc" or "attackd" or "attacke" or "attackf";

    // action(中文) → FMOD 事件后缀候选（依次试，首个命中事件目录的生效）
    private static readonly Dictionary<string, string[]> _actionEventSuffixes = new()
    {
        ["攻击"]  = new[] { "{s4}_attack", "attack", "{s4}_attack_1", "{s4}_attack1", "attack1", "{s4}_wand_attack" },
        ["攻击2"] = new[] { "{s4}_attacka", "attacka", "{s4}_attack2", "attack2", "{s4}_bangji", "bangji" },
        ["attackb"] = new[] { "{s4}_attackb", "attackb", "{s4}_attack3", "attack3" },
        ["attackc"] = new[] { "{s4}_attackc", "attackc", "{s4}_attack4", "attack4" },
        ["attackd"] = new[] { "{s4}_attackd", "attackd", "{s4}_attack5", "attack5" },
        ["attacke"] = new[] { "{s4}_attacke", "attacke" },
        ["attackf"] = new[] { "{s4}_attackf", "attackf" },
        ["挨打"]  = new[] { "{s4}_hit", "hit", "{s2}_hit", "{s4}_hit_vo", "hit_vo", "{s4}_impact", "impact", "{s4}_wand_impact" },
        ["防御"]  = new[] { "{s4}_defend", "defend", "{s4}_defend_1", "defend_1" },
        ["施法"]  = new[] { "{s4}_magic", "magic", "{s4}_magic_1", "magic_1", "{s4}_wand_magic", "{s4}_magic_vo" },
        ["死亡"]  = new[] { "{s4}_die", "die", "{s4}_die_vo", "die_vo", "{s4}_wand_die", "{s4}_die02", "die02" },
        ["逃跑"]  = new[] { "{s4}_escape", "escape" },
    };

    /// <summary>
    /// Source of a random borrowed character when a fallback model resolves to no shapes at all.
    /// </summary>
    private static readonly string[] CharacterRoster =
    {
        "飞燕女", "英女侠", "巫蛮儿", "逍遥生", "剑侠客", "狐美人", "骨精灵",
        "杀破狼", "巨魔王", "虎头怪", "舞天姬", "玄彩娥", "羽灵神", "神天兵",
        "龙太子", "桃夭夭", "偃无师", "鬼潇潇", "影精灵",
    };

    /// <summary>
    /// Models listed here borrow a random roster character's shapes when they have none of their
    /// own.
    /// </summary>
    private static readonly HashSet<string> CharacterFallbackModels = new()
    {
        "扫地僧",
    };
    /// <summary>
    /// One generator per instance, so the same fallback model can pick a different roster character
    /// on each call.
    /// </summary>
    private readonly Random _fallbackRng = new();

    public override void _Ready()
    {
        Instance = this;
        // Always mode keeps this node and its child players processing while the scene tree is
        // paused.
        ProcessMode = ProcessModeEnum.Always;
        for (var i = 0; i < POOL_SIZE; i++)
        {
            var p = new AudioStreamPlayer { Name = $"SfxPlayer{i}", Bus = "Master" };
            AddChild(p);
            _playerPool.Add(p);
        }
        ClientDiag.V($"[BattleSoundManager·_Ready·OK] 官服 FMOD 路由 + player 池({POOL_SIZE}) 已就绪");
    }

    public void Init(string soundsJson)
    {
        // The JSON is ignored apart from logging its length, which is 0 when it is null.
        ClientDiag.V($"[BattleSoundManager·Init] 忽略旧 sounds.json({soundsJson?.Length ?? 0}B)，全面使用官服 FMOD");
    }

    public void PlayHeal()
    {
        SfxManager.Instance?.PlayOfficialEvent("ui/addon/add_hpmp");
    }

    /// <summary>玩家设置「音效」（0-100）以 dB 叠加到 SFX 播放电平（官服战斗音轨同一路由）。
    /// 音效为 0 直接静默（返回 false）。</summary>
    private static bool TryApplyUserSfxVolume(float baseDb, out float finalDb)
    {
        // Without an SfxManager the setting counts as full volume, 100. With u = 50, lin = 0.5 and
        // LinearToDb gives about -6 dB, so a base of 0 becomes roughly -6. With u = 0 the method
        // returns false and finalDb stays at the base.
        var u = SfxManager.Instance?.GetVolume() ?? 100f;
        var lin = u / 100f;
        finalDb = baseDb;
        if (lin <= 0.0001f) return false;
        finalDb = baseDb + Mathf.LinearToDb(lin);
        return true;
    }

    public void PlayHash(uint hash, float volumeDb = 0f)
    {
        if (hash == 0) return;
        // Only hashes present in the static map produce sound; every other nonzero hash is logged
        // and dropped.
        if (HashToOfficialEvent.TryGetValue(hash, out var officialEvent))
        {
            SfxManager.Instance?.PlayOfficialEvent(officialEvent);
            return;
        }
        ClientDiag.V($"[BattleSoundManager·PlayHash·SKIP] 未映射官服事件 hash=0x{hash:X8}");
    }

    public void PlayPath(string relativePath, float volumeDb = 0f)
    {
        if (string.IsNullOrEmpty(relativePath)) return;
        // The user volume check comes first, so a muted setting skips every branch below,
        // including catalog events.
        if (!TryApplyUserSfxVolume(volumeDb, out volumeDb)) return;
        // Backslashes become forward slashes so that Windows-style paths match the prefix checks
        // and catalog names.
        var normalized = relativePath.Trim().Replace('\\', '/');
        // A string containing a colon, or one that names a catalog event, is played directly as an
        // event.
        if (normalized.Contains(':', StringComparison.Ordinal)
            || SfxManager.HasCatalogEvent(normalized))
        {
            SfxManager.Instance?.PlayOfficialEvent(normalized);
            return;
        }

        // Paths under the local audio folders go to SfxManager's local playback instead of the
        // skill pack.
        if (normalized.StartsWith("client/assets/audio/", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("client/assets/音效/", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("音效/", StringComparison.OrdinalIgnoreCase))
        {
            SfxManager.Instance?.Play(normalized);
            return;
        }

        // attempted reports whether the loader treated the path as a skill-pack path; the stream
        // is only used on success.
        if (!OfficialAudioLoader.TryLoadSkillSfxStream(normalized, out var attempted,
            out var skillSfxStream))
        {
            // 非技能目录的本地路径 → 交给本地音效播放
            if (!attempted && !normalized.StartsWith("client/assets/技能/", StringComparison.OrdinalIgnoreCase))
            {
                SfxManager.Instance?.Play(normalized);
                return;
            }
            // The set limits the missing-pack error to one log entry per distinct normalized path.
            if (!attempted && _loggedMissingSkillSfx.Add(normalized))
                GameLog.E($"[BattleSoundManager·PlayPath·MISS] 技能音效包缺失 · {normalized}");
            return;
        }
        if (skillSfxStream == null) return;
        // GetFreePlayer can return a player that is still busy, in which case its current sound is
        // replaced.
        var player = GetFreePlayer();
        if (player == null) return;
        player.Stream = skillSfxStream;
        player.VolumeDb = volumeDb;
        player.Play();
    }

    public void ClearBattleScoped()
    {
        // Call between battles so that hashes ingested for an earlier battle's models stop
        // resolving.
        _battleActionHashes.Clear();
        _battleStatusSoundHashes.Clear();
    }

    public void IngestLegacySounds(
        IEnumerable<UnitActionSoundSliceDto>? unitSounds,
        IReadOnlyDictionary<string, uint>? statusSounds)
    {
        if (unitSounds != null)
        {
            foreach (var item in unitSounds)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.ModelKey) || item.ActionHashes == null) continue;
                // Each model's map is replaced as a whole with an ordinal copy, so a later slice
                // with the same ModelKey wins.
                _battleActionHashes[item.ModelKey] = new Dictionary<string, uint>(item.ActionHashes, StringComparer.Ordinal);
            }
        }

        if (statusSounds != null)
        {
            foreach (var kv in statusSounds)
            {
                // Blank names and zero hashes are skipped because zero means no sound elsewhere in
                // this class.
                if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == 0) continue;
                _battleStatusSoundHashes[kv.Key] = kv.Value;
            }
        }
    }

    public bool TryGetBattleActionHash(string modelKey, string action, out uint hash)
    {
        hash = 0;
        if (string.IsNullOrEmpty(modelKey) || string.IsNullOrEmpty(action)) return false;
        // Alias lookup ignores case and unknown names pass through unchanged, e.g. "Attack3"
        // becomes "attackb" and "攻击" stays "攻击".
        if (!_actionAlias.TryGetValue(action, out var actionCn)) actionCn = action;

        if (_battleActionHashes.TryGetValue(modelKey, out var map)
            && map.TryGetValue(actionCn, out hash))
        {
            // A stored zero counts as a miss and ends the search here; the normalized key below is
            // not tried.
            return hash != 0;
        }

        // Second chance with hyphens turned into underscores, so "a-b" also finds a map stored
        // under "a_b".
        var normalizedModel = modelKey.Replace('-', '_');
        if (_battleActionHashes.TryGetValue(normalizedModel, out map)
            && map.TryGetValue(actionCn, out hash))
        {
            return hash != 0;
        }

        return false;
    }

    public bool TryGetSoundHash(string name, out uint hash)
    {
        hash = 0;
        if (string.IsNullOrEmpty(name)) return false;
        if (_battleStatusSoundHashes.TryGetValue(name, out hash)) return true;
        return _statusSoundHash.TryGetValue(name, out hash);
    }

    public void PlayActionSound(string modelKey, string action)
    {
        // The logged action is the alias-resolved name, not the raw argument.
        if (!TryDispatchActionSound(modelKey, action, null, out var actionCn))
            ClientDiag.V($"[BattleSoundManager·PlayActionSound·MISS] '{modelKey}'.'{actionCn}' 未命中官服 fx/char 或 summon_voices");
    }

    public void PlayPreviewActionSound(Node host, string modelKey, string action)
    {
        // Preview sounds play only for a live host that, when it is a CanvasItem, is visible in
        // the tree.
        if (host == null || !GodotObject.IsInstanceValid(host) || string.IsNullOrEmpty(modelKey)) return;
        if (host is CanvasItem item && !item.IsVisibleInTree()) return;
        TryDispatchActionSound(modelKey, action, host, out _);
    }

    /// <summary>
    /// Order of attempts: the cached clip cue, then catalog or summon cues for the exact action,
    /// then the plain attack cue for attack variants.
    /// </summary>
    private bool TryDispatchActionSound(string modelKey, string action, Node? host, out string actionCn)
    {
        actionCn = "";
        if (string.IsNullOrEmpty(modelKey)) return false;
        if (!_actionAlias.TryGetValue(action, out actionCn)) actionCn = action;

        if (TryPlayActorClipSound(modelKey, actionCn, host))
            return true;

        var shapes = ResolveActionSoundCandidates(modelKey, action, out actionCn);
        if (TryPlayExactActionCue(shapes, actionCn, host)) return true;
        if (IsAttackVariantActionCn(actionCn) && TryPlayExactActionCue(shapes, "攻击", host))
            return true;
        return false;
    }

    private bool TryPlayActorClipSound(string modelKey, string actionCn, Node? host)
    {
        // The clip is looked up by model key alone; a missing clip or a clip without actions means
        // no sound from this path.
        if (!BattleVisualCache.TryGetActorClip(0, null, modelKey, out var cachedClip)
            || cachedClip.Actions == null)
        {
            return false;
        }

        // Translates the resolved action back into the clip's lowercase action names; any
        // unrecognized action maps to null and returns false.
        var clipAction = actionCn switch
        {
            "攻击" => "attack",
            "攻击2" => "attacka",
            "attackb" or "attackc" or "attackd" or "attacke" or "attackf" => actionCn,
            "挨打" => "hit",
            "防御" => "defend",
            "施法" => "magic",
            "死亡" => "die",
            "逃跑" => "escape",
            _ => null,
        };
        if (clipAction == null) return false;
        // A missing attack-variant entry falls back to the clip's "attack" entry.
        if (!cachedClip.Actions.TryGetValue(clipAction, out var clipItem)
            && IsAttackVariantActionCn(actionCn))
        {
            cachedClip.Actions.TryGetValue("attack", out clipItem);
        }
        if (clipItem?.Sounds == null || clipItem.Sounds.Count == 0) return false;
        var playHost = host ?? this;
        // Only the first non-blank SoundKey is played; the remaining cues are ignored.
        foreach (var cue in clipItem.Sounds)
        {
            if (string.IsNullOrWhiteSpace(cue.SoundKey)) continue;
            OfficialBattleSound.Play(playHost, cue.SoundKey);
            return true;
        }
        return false;
    }

    /// <summary>官端同款「角色 + 动作」：逐个形象先探测精确 `fx/char/<shape>/` 事件，
    /// 未命中再试召唤兽动作音效；都没有则不播。</summary>
    private bool TryPlayExactActionCue(List<int> shapes, string actionCn, Node? host)
    {
        // Shapes are tried in candidate order, and for each shape the catalog event is checked
        // before the summon sound, so the first shape with either one wins.
        foreach (var tryShape in shapes)
        {
            var probed = ProbeActionEvent(tryShape, actionCn);
            if (probed != null)
            {
                // With a host, the event is played on that node; otherwise it is played globally.
                if (host != null) SfxManager.Instance?.PlayOfficialEventOnHost(host, probed);
                else SfxManager.Instance?.PlayOfficialEvent(probed);
                return true;
            }
            if (OfficialSummonVoices.HasActionSfx(tryShape, actionCn))
            {
                OfficialSummonVoices.PlayActionSfx(host ?? this, tryShape, actionCn);
                return true;
            }
        }
        return false;
    }

    /// <summary>解析候选形象；没有候选且模型属于兜底名单时，随机借用一个角色的形象。</summary>
    private List<int> ResolveActionSoundCandidates(
        string modelKey, string action, out string actionCn)
    {
        if (!_actionAlias.TryGetValue(action, out actionCn)) actionCn = action;
        var shapes = ResolveCandidateShapes(modelKey);
        // The roster fallback applies only when no shapes resolved, and it matches either the
        // stripped name or the raw key.
        if (shapes.Count == 0)
        {
            var baseKey = StripModelDecorations(modelKey, out _);
            if (CharacterFallbackModels.Contains(baseKey) || CharacterFallbackModels.Contains(modelKey))
                shapes = ResolveCandidateShapes(CharacterRoster[_fallbackRng.Next(CharacterRoster.Length)]);
        }
        return shapes;
    }

    public void PlayFlyAwaySound()
    {
        SfxManager.Instance?.PlayOfficialEvent("ui/addon/turnout");
    }

    public void PlayCommonSound(string name)
    {
        switch (name)
        {
            case "保护":    PlayProtectSound(); break;
            case "击飞":    PlayFlyAwaySound(); break;
            case "被保护":  SfxManager.Instance?.PlayOfficialEvent("ui/addon/beprotected"); break;
            case "加血":    PlayHeal(); break;
            case "逃跑成功": SfxManager.Instance?.PlayOfficialEvent("ui/addon/escape_ok"); break;
            case "逃跑失败": SfxManager.Instance?.PlayOfficialEvent("ui/addon/escape_fail"); break;
            default:
                if (SfxManager.HasCatalogEvent(name))
                {
                    SfxManager.Instance?.PlayOfficialEvent(name);
                }
                else
                {
                    ClientDiag.V($"[BattleSoundManager·PlayCommonSound·SKIP] 未识别公共音 '{name}'");
                }
                break;
        }
    }

    public void PlayProtectSound()
    {
        SfxManager.Instance?.PlayOfficialEvent("ui/addon/protectflag");
    }

    private readonly HashSet<string> _loggedMissingSkillSfx = new(StringComparer.Ordinal);

    /// <summary>解析候选模型键 -> 角色形象号：原键 / 剥离装饰后的名 / 词根，
    /// 依次查召唤兽形象与 HD 模型缓存，去重。</summary>
    private static List<int> ResolveCandidateShapes(string modelKey)
    {
        var result = new List<int>(4);
        // Only positive shape numbers are kept, and duplicates are dropped while first-seen order
        // is preserved.
        void AddShape(int s) { if (s > 0 && !result.Contains(s)) result.Add(s); }
        var name = StripModelDecorations(modelKey, out var isAdvanced);
        // The root is the text before the first '-' or '_'. For "a-b_c" it is "a". A separator at
        // index 0 leaves the whole name as the root.
        var c = name.IndexOfAny(new[] { '-', '_' });
        var root = c > 0 ? name.Substring(0, c) : name;
        // Three keys are tried in order (trimmed raw key, stripped name, root), and each is
        // checked against both sources, giving at most six shapes before deduplication.
        foreach (var key in new[] { modelKey.Trim(), name, root })
        {
            if (string.IsNullOrEmpty(key)) continue;
            if (OfficialSummonVoices.TryResolveShape(key, isAdvanced, out var spawnShape)) AddShape(spawnShape);
            if (BaseModelHd.TryGetCachedShape(key, out var cached)) AddShape(cached);
        }
        return result;
    }

    /// <summary>脚本/战报多用装饰/别称（进阶/泡泡灵仙·/觉醒/兽形/人形 等），
    /// HD 模型键只有基名。</summary>
    private static string StripModelDecorations(string modelKey, out bool isAdvanced)
    {
        var name = modelKey.Trim();
        isAdvanced = false;
        // The "进阶" prefix marks the model as advanced, which is passed on to the summon shape
        // lookup.
        if (name.StartsWith("进阶", StringComparison.Ordinal)) { isAdvanced = true; name = name[2..]; }
        // At most one prefix from this list is removed, and only when something remains after it.
        foreach (var p in new[] { "泡泡灵仙·", "泡泡仙灵·", "觉醒", "新", "迭代", "锦衣" })
        {
            if (name.StartsWith(p, StringComparison.Ordinal) && name.Length > p.Length)
            {
                name = name[p.Length..];
                break;
            }
        }
        // A bare form suffix is wrapped in parentheses: "X兽形" becomes "X(兽形)"; an already wrapped
        // suffix is left unchanged.
        if (name.EndsWith("兽形", StringComparison.Ordinal) && !name.EndsWith("(兽形)", StringComparison.Ordinal))
            name = name[..^2] + "(兽形)";
        else if (name.EndsWith("人形", StringComparison.Ordinal) && !name.EndsWith("(人形)", StringComparison.Ordinal))
            name = name[..^2] + "(人形)";
        return name;
    }

    /// <summary>探针：事件目录里的 <c>fx/char/&lt;shape&gt;/</c> 事件名。
    /// 返回命中的官服 FMOD 事件名或 null。</summary>
    private static string? ProbeActionEvent(int shape, string actionCn)
    {
        // Actions without a suffix list, including raw names that were not aliased, can never
        // match here.
        if (!_actionEventSuffixes.TryGetValue(actionCn, out var suffixes)) return null;
        // Shape 7 gives s4 "0007" and s2 "07", so the first attack candidate is
        // "fx/char/0007/0007_attack". Shape 123 gives s2 "123". The directory always uses s4.
        var s4 = shape.ToString("D4");
        var s2 = shape.ToString("D2");
        foreach (var s in suffixes)
        {
            var expanded = s.Replace("{s4}", s4, StringComparison.Ordinal)
                            .Replace("{s2}", s2, StringComparison.Ordinal);
            var fullEvent = $"fx/char/{s4}/{expanded}";
            if (SfxManager.HasCatalogEvent(fullEvent)) return fullEvent;
        }
        return null;
    }
    /// <summary>WAV 字节解码，交由 OfficialAudioLoader 处理。</summary>
    internal static AudioStream? ParseWavBytes(byte[] data)
        => OfficialAudioLoader.DecodeWavBytes(data);

    private AudioStreamPlayer? GetFreePlayer()
    {
        // Returns the first idle player; if all are busy the first player is reused, and before
        // _Ready the empty pool yields null.
        foreach (var p in _playerPool)
        {
            if (!p.Playing) return p;
        }

        return _playerPool.Count > 0 ? _playerPool[0] : null;
    }
}
