/*
 * Keeps one process-wide set of battle-unit lookup tables: an attack offset per model or
 * model/weapon pair, melee attack-frame timing per model, and a weapon alias map. TryParse turns
 * three JSON texts into a ParsedConfig without touching the live tables, and ApplyParsed then
 * swaps every table in at once; TryInit and Init chain the two. ResolveAttackOffset and
 * ResolveAttackFrame read the live tables, first splitting a model key at its first '-' and
 * passing the second half through ResolveZlAlias. Until a parse is applied, or after Reset, the
 * built-in defaults (50,25) and frame 2 / delay 1.25 are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using System.Text.Json;

namespace DORSAREN.Client.Battle;

/// <summary>
/// 战斗单位静态配置注册表（攻击挨打距离 + 近战攻击帧配置 · 客户端 · PC 端 1:1 port）。
/// </summary>
public static class BattleUnitConfigRegistry
{
    /// <summary>
    /// Holds the result of a successful TryParse; its init-only members are internal, so only this
    /// assembly can build or read one before handing it to ApplyParsed.
    /// </summary>
    public sealed class ParsedConfig
    {
        internal Vector2 AttackDistanceDefault { get; init; }
        internal List<DistanceGroup> DistanceGroups { get; init; } = new();
        internal AttackFrameDefault FrameDefault { get; init; }
        internal Dictionary<string, ModelFrameConfig> FrameByModel { get; init; } = new();
        internal Dictionary<string, string> ZlAlias { get; init; } = new();
    }

    /// <summary>
    /// One offset group: a model matches it either by appearing in Models or by appearing in
    /// ModelZlPairs together with its resolved weapon part.
    /// </summary>
    internal struct DistanceGroup
    {
        public string Line;
        public Vector2 Offset;
        public HashSet<string> Models;
        public List<ModelZlPair> ModelZlPairs;

        /// <summary>
        /// The parameterless constructor makes `new DistanceGroup()` start with non-null
        /// collections; `default(DistanceGroup)` still leaves Models and ModelZlPairs null.
        /// </summary>
        public DistanceGroup()
        {
            Line = "";
            Offset = Vector2.Zero;
            Models = new HashSet<string>();
            ModelZlPairs = new List<ModelZlPair>();
        }
    }

    /// <summary>
    /// Per-model frame settings; a null field means "keep the value from the default", so only the
    /// fields present in JSON override anything.
    /// </summary>
    internal sealed class ModelFrameConfig
    {
        public int? Frame;
        public float? Delay;
        public int? FinalFrame;
        public bool? Shake;
        public Dictionary<string, FrameOverride> ByZl { get; } = new();
        /// <summary>
        /// Shake overrides per weapon part are kept apart from ByZl because FrameOverride carries
        /// no Shake field.
        /// </summary>
        public Dictionary<string, bool> ByZlShake { get; } = new();
    }

    internal struct AttackFrameDefault
    {
        public int Frame;
        public float Delay;
        public int FinalFrame;
        public bool Shake;
    }

    internal struct FrameOverride
    {
        public int? Frame;
        public float? Delay;
        public int? FinalFrame;
    }

    internal struct ModelZlPair
    {
        public string Model;
        public string Zl;
    }

    /// <summary>
    /// These static fields are the live tables; ApplyParsed replaces them in full and Reset puts
    /// them back to the same defaults as these initializers.
    /// </summary>
    private static Vector2 _attackDistanceDefault = new Vector2(50, 25);
    private static readonly List<DistanceGroup> _distanceGroups = new();
    private static AttackFrameDefault _frameDefault = new AttackFrameDefault { Frame = 2, Delay = 1.25f, FinalFrame = 0, Shake = false };
    private static readonly Dictionary<string, ModelFrameConfig> _frameByModel = new();
    private static readonly Dictionary<string, string> _zlAlias = new();
    private static bool _loaded = false;

    public static void Reset()
    {
        _attackDistanceDefault = new Vector2(50, 25);
        _distanceGroups.Clear();
        _frameDefault = new AttackFrameDefault { Frame = 2, Delay = 1.25f, FinalFrame = 0, Shake = false };
        _frameByModel.Clear();
        _zlAlias.Clear();
        _loaded = false;
    }

    /// <summary>
    /// Runs all three parsers in order and stops at the first failure, leaving parsed null; a null
    /// text is treated as empty, which each parser accepts as "use defaults". Nothing static is
    /// changed, so a failed parse leaves the previous configuration in effect.
    /// </summary>
    public static bool TryParse(string attackDistanceJson, string attackFrameJson, string weaponAliasJson, out ParsedConfig parsed)
    {
        parsed = null;
        if (!TryParseAttackDistance(attackDistanceJson ?? "", out Vector2 dDefault, out List<DistanceGroup> dGroups))
            return false;
        if (!TryParseAttackFrame(attackFrameJson ?? "", out AttackFrameDefault fDefault, out Dictionary<string, ModelFrameConfig> fByModel))
            return false;
        if (!TryParseWeaponAlias(weaponAliasJson ?? "", out Dictionary<string, string> zAlias))
            return false;
        parsed = new ParsedConfig
        {
            AttackDistanceDefault = dDefault,
            DistanceGroups = dGroups,
            FrameDefault = fDefault,
            FrameByModel = fByModel,
            ZlAlias = zAlias,
        };
        return true;
    }

    /// <summary>
    /// Replaces every live table with the parsed contents; the lists and dictionaries are cleared
    /// and refilled rather than reassigned because those fields are readonly. The DistanceGroup
    /// values and ModelFrameConfig objects are added as they are, without rebuilding their inner
    /// collections.
    /// </summary>
    public static void ApplyParsed(ParsedConfig parsed)
    {
        if (parsed == null) throw new ArgumentNullException(nameof(parsed));
        _attackDistanceDefault = parsed.AttackDistanceDefault;
        _distanceGroups.Clear();
        _distanceGroups.AddRange(parsed.DistanceGroups);

        _frameDefault = parsed.FrameDefault;
        _frameByModel.Clear();
        foreach (var kv in parsed.FrameByModel)
            _frameByModel[kv.Key] = kv.Value;

        _zlAlias.Clear();
        foreach (var kv in parsed.ZlAlias)
            _zlAlias[kv.Key] = kv.Value;

        _loaded = true;
        ClientDiag.V($"[BattleUnitConfigRegistry·Init] distance_groups={_distanceGroups.Count} frame_models={_frameByModel.Count} aliases={_zlAlias.Count}(服务端源)");
    }

    /// <summary>
    /// Applies only when all three texts parse; on false the live tables stay as they were.
    /// </summary>
    public static bool TryInit(string attackDistanceJson, string attackFrameJson, string weaponAliasJson)
    {
        if (!TryParse(attackDistanceJson, attackFrameJson, weaponAliasJson, out var parsed) || parsed == null)
            return false;
        ApplyParsed(parsed);
        return true;
    }

    public static void Init(string attackDistanceJson, string attackFrameJson, string weaponAliasJson) => TryInit(attackDistanceJson, attackFrameJson, weaponAliasJson);

    /// <summary>
    /// Walks the groups in list order and returns the first hit; inside a group the model/weapon
    /// pairs are checked before the plain model set, but a plain model hit in an earlier group wins
    /// over a pair in a later one. Example: key "m1-w" with alias w→s and a group pair (m1,s)
    /// returns that group's offset. A key with no '-' gives an empty weapon part, so it only
    /// matches pairs whose zl is "".
    /// </summary>
    public static Vector2 ResolveAttackOffset(string modelKey)
    {
        if (string.IsNullOrEmpty(modelKey))
            return _attackDistanceDefault;
        var (model, zl) = SplitModelKey(modelKey);
        zl = ResolveZlAlias(zl);
        foreach (var g in _distanceGroups)
        {
            foreach (var pair in g.ModelZlPairs)
            {
                if (pair.Model == model && pair.Zl == zl)
                {
                    ClientDiag.V($"[BattleUnitConfigRegistry·ResolveAttackOffset·HIT_PAIR] modelKey='{modelKey}' 模型='{model}' zl='{zl}' → offset=({g.Offset.X:F0},{g.Offset.Y:F0}) · 沿 {g.Line}");
                    return g.Offset;
                }
            }
            if (g.Models.Contains(model))
            {
                ClientDiag.V($"[BattleUnitConfigRegistry·ResolveAttackOffset·HIT_MODEL] modelKey='{modelKey}' 模型='{model}' → offset=({g.Offset.X:F0},{g.Offset.Y:F0}) · 沿 {g.Line}");
                return g.Offset;
            }
        }
        ClientDiag.V($"[BattleUnitConfigRegistry·ResolveAttackOffset·FALLBACK] modelKey='{modelKey}' 模型='{model}' zl='{zl}' 0 命中 → default=({_attackDistanceDefault.X:F0},{_attackDistanceDefault.Y:F0})");
        return _attackDistanceDefault;
    }

    /// <summary>
    /// Builds the result in layers: built-in or parsed default, then the model's own fields, then
    /// the weapon-part ByZl fields, then ByZlShake. Example: default frame 2 / delay 1.25, model
    /// Frame 4, by_zl "s" with Delay 0.8, key "m1-s" gives (4, 0.8, 0, false). A model missing from
    /// the table keeps the default for all four values.
    /// </summary>
    public static (int Frame, float Delay, int FinalFrame, bool Shake) ResolveAttackFrame(string modelKey)
    {
        int frame = _frameDefault.Frame;
        float delay = _frameDefault.Delay;
        int finalFrame = _frameDefault.FinalFrame;
        bool shake = _frameDefault.Shake;

        if (string.IsNullOrEmpty(modelKey))
            return (frame, delay, finalFrame, shake);

        var (model, zl) = SplitModelKey(modelKey);
        zl = ResolveZlAlias(zl);

        if (_frameByModel.TryGetValue(model, out var cfg))
        {
            if (cfg.Frame.HasValue) frame = cfg.Frame.Value;
            if (cfg.Delay.HasValue) delay = cfg.Delay.Value;
            if (cfg.FinalFrame.HasValue) finalFrame = cfg.FinalFrame.Value;
            if (cfg.Shake.HasValue) shake = cfg.Shake.Value;

            // The weapon-part layers are skipped when the key had no '-', so an entry under the
            // empty name is never used.
            if (!string.IsNullOrEmpty(zl) && cfg.ByZl.TryGetValue(zl, out var ov))
            {
                if (ov.Frame.HasValue) frame = ov.Frame.Value;
                if (ov.Delay.HasValue) delay = ov.Delay.Value;
                if (ov.FinalFrame.HasValue) finalFrame = ov.FinalFrame.Value;
            }

            if (!string.IsNullOrEmpty(zl) && cfg.ByZlShake.TryGetValue(zl, out var shakeOverride))
                shake = shakeOverride;

            ClientDiag.V($"[BattleUnitConfigRegistry·ResolveAttackFrame·HIT] modelKey='{modelKey}' 模型='{model}' zl='{zl}' → frame={frame} delay={delay:F2} finalFrame={finalFrame} shake={shake}");
        }
        else
        {
            ClientDiag.V($"[BattleUnitConfigRegistry·ResolveAttackFrame·FALLBACK] modelKey='{modelKey}' 模型='{model}' 0 在 attack_frame.json · default frame={frame} delay={delay:F2}");
        }
        return (frame, delay, finalFrame, shake);
    }

    /// <summary>
    /// Does one lookup only, so aliases are not chained: with a→b and b→c, "a" resolves to "b".
    /// Unknown, null or empty input comes back unchanged.
    /// </summary>
    public static string ResolveZlAlias(string zl)
    {
        if (string.IsNullOrEmpty(zl)) return zl;
        return _zlAlias.TryGetValue(zl, out var mapped) ? mapped : zl;
    }

    // ===== internal parsers =====
    private static bool TryParseAttackDistance(string text, out Vector2 defaultOffset, out List<DistanceGroup> groupsOut)
    {
        // The out values are set before the try so they hold the defaults even if parsing throws
        // partway through.
        defaultOffset = new Vector2(50, 25);
        groupsOut = new List<DistanceGroup>();
        try
        {
            // Blank text counts as success with no groups, so every lookup falls to the default
            // offset.
            if (string.IsNullOrWhiteSpace(text))
            {
                ClientDiag.V("[BattleUnitConfigRegistry·TryParseAttackDistance] 空 text · 使用内置 default(50,25)");
                return true;
            }
            using var appJson = JsonDocument.Parse(text);
            var root = appJson.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("attack_distance 根节点必须为 JSON 对象");
            // If "default" is present it must carry both a finite x and a finite y; a missing one
            // throws through ReadFiniteSingle.
            if (root.TryGetProperty("default", out var defaultEl))
            {
                if (defaultEl.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("attack_distance default 必须为 JSON 对象");
                float dx = ReadFiniteSingle(defaultEl, "x");
                float dy = ReadFiniteSingle(defaultEl, "y");
                defaultOffset = new Vector2(dx, dy);
            }
            if (root.TryGetProperty("groups", out var groupsEl))
            {
                if (groupsEl.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException("attack_distance groups 必须为数组");
                foreach (var gEl in groupsEl.EnumerateArray())
                {
                    if (gEl.ValueKind != JsonValueKind.Object)
                        throw new InvalidDataException("attack_distance group 元素必须为对象");
                    // Every group needs an offset object with finite x and y; any missing or
                    // invalid element makes the whole text fail rather than skipping that group.
                    if (!gEl.TryGetProperty("offset", out var offEl) || offEl.ValueKind != JsonValueKind.Object)
                        throw new InvalidDataException("attack_distance group 缺少合法 offset 对象");
                    string line = "";
                    if (gEl.TryGetProperty("_line", out var lineEl))
                    {
                        if (lineEl.ValueKind != JsonValueKind.String)
                            throw new InvalidDataException("attack_distance _line 必须为字符串");
                        line = lineEl.GetString() ?? "";
                    }
                    float gx = ReadFiniteSingle(offEl, "x");
                    float gy = ReadFiniteSingle(offEl, "y");
                    var g = new DistanceGroup
                    {
                        Line = line,
                        Offset = new Vector2(gx, gy),
                        Models = new HashSet<string>(),
                        ModelZlPairs = new List<ModelZlPair>(),
                    };
                    if (gEl.TryGetProperty("models", out var modelsEl))
                    {
                        if (modelsEl.ValueKind != JsonValueKind.Array)
                            throw new InvalidDataException("attack_distance models 必须为数组");
                        foreach (var m in modelsEl.EnumerateArray())
                        {
                            if (m.ValueKind != JsonValueKind.String)
                                throw new InvalidDataException("attack_distance models 元素必须为字符串");
                            string val = m.GetString();
                            // Empty model names are dropped, and repeated names collapse because
                            // Models is a set.
                            if (!string.IsNullOrEmpty(val))
                                g.Models.Add(val);
                        }
                    }
                    if (gEl.TryGetProperty("model_zl_pairs", out var pairsEl))
                    {
                        if (pairsEl.ValueKind != JsonValueKind.Array)
                            throw new InvalidDataException("attack_distance model_zl_pairs 必须为数组");
                        foreach (var pEl in pairsEl.EnumerateArray())
                        {
                            // Each pair needs both string fields; a pair whose zl is "" is allowed
                            // and matches model keys that contain no '-'.
                            if (pEl.ValueKind != JsonValueKind.Object
                                || !pEl.TryGetProperty("model", out var mEl) || mEl.ValueKind != JsonValueKind.String
                                || !pEl.TryGetProperty("zl", out var zEl) || zEl.ValueKind != JsonValueKind.String)
                                throw new InvalidDataException("attack_distance model_zl_pairs 元素必须包含字符串 model 与 zl");
                            g.ModelZlPairs.Add(new ModelZlPair
                            {
                                Model = mEl.GetString() ?? "",
                                Zl = zEl.GetString() ?? "",
                            });
                        }
                    }
                    groupsOut.Add(g);
                }
            }
            ClientDiag.V($"[BattleUnitConfigRegistry·LoadAttackDistance·OK] 加载 {groupsOut.Count} groups · default=({defaultOffset.X:F0},{defaultOffset.Y:F0})");
            return true;
        }
        catch (Exception e)
        {
            GameLog.E($"[BattleUnitConfigRegistry·LoadAttackDistance·EX] {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    private static bool TryParseAttackFrame(string text, out AttackFrameDefault frameDefault, out Dictionary<string, ModelFrameConfig> frameByModel)
    {
        // Same default values as the static initializer; any field missing from the JSON "default"
        // object keeps the value shown here.
        frameDefault = new AttackFrameDefault { Frame = 2, Delay = 1.25f, FinalFrame = 0, Shake = false };
        frameByModel = new Dictionary<string, ModelFrameConfig>();
        try
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                ClientDiag.V("[BattleUnitConfigRegistry·TryParseAttackFrame] 空 text · 使用内置 default frame=2 delay=1.25");
                return true;
            }
            using var appJson = JsonDocument.Parse(text);
            var root = appJson.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("attack_frame 根节点必须为 JSON 对象");
            if (root.TryGetProperty("default", out var defEl))
            {
                if (defEl.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("attack_frame default 必须为 JSON 对象");
                if (defEl.TryGetProperty("frame", out var fEl)) frameDefault.Frame = ReadInt32Strict(fEl, "default.frame");
                if (defEl.TryGetProperty("delay", out var dEl)) frameDefault.Delay = ReadFiniteSingleValue(dEl, "default.delay");
                if (defEl.TryGetProperty("final_frame", out var ffEl)) frameDefault.FinalFrame = ReadInt32Strict(ffEl, "default.final_frame");
                if (defEl.TryGetProperty("shake", out var sEl)) frameDefault.Shake = ReadBoolStrict(sEl, "default.shake");
            }
            if (root.TryGetProperty("models", out var modelsEl))
            {
                if (modelsEl.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("attack_frame models 必须为 JSON 对象");
                // Models are keyed by JSON property name; if a name repeats, the indexer
                // assignment below keeps the last one.
                foreach (var mEl in modelsEl.EnumerateObject())
                {
                    string modelKey = mEl.Name;
                    var modelVal = mEl.Value;
                    if (modelVal.ValueKind != JsonValueKind.Object)
                        throw new InvalidDataException($"attack_frame model 配置必须为对象: {modelKey}");
                    var cfg = new ModelFrameConfig();
                    // Only fields present in the JSON become non-null, which is what lets
                    // ResolveAttackFrame fall through to the default for the rest.
                    if (modelVal.TryGetProperty("frame", out var fEl)) cfg.Frame = ReadInt32Strict(fEl, $"{modelKey}.frame");
                    if (modelVal.TryGetProperty("delay", out var dEl)) cfg.Delay = ReadFiniteSingleValue(dEl, $"{modelKey}.delay");
                    if (modelVal.TryGetProperty("final_frame", out var ffEl)) cfg.FinalFrame = ReadInt32Strict(ffEl, $"{modelKey}.final_frame");
                    if (modelVal.TryGetProperty("shake", out var sEl)) cfg.Shake = ReadBoolStrict(sEl, $"{modelKey}.shake");
                    if (modelVal.TryGetProperty("by_zl", out var byZlEl))
                    {
                        if (byZlEl.ValueKind != JsonValueKind.Object)
                            throw new InvalidDataException($"attack_frame by_zl 必须为对象: {modelKey}");
                        foreach (var zlEl in byZlEl.EnumerateObject())
                        {
                            if (zlEl.Value.ValueKind != JsonValueKind.Object)
                                throw new InvalidDataException($"attack_frame by_zl 子项必须为对象: {modelKey}.{zlEl.Name}");
                            var ov = new FrameOverride();
                            if (zlEl.Value.TryGetProperty("frame", out var ovF)) ov.Frame = ReadInt32Strict(ovF, $"{modelKey}.by_zl.{zlEl.Name}.frame");
                            if (zlEl.Value.TryGetProperty("delay", out var ovD)) ov.Delay = ReadFiniteSingleValue(ovD, $"{modelKey}.by_zl.{zlEl.Name}.delay");
                            if (zlEl.Value.TryGetProperty("final_frame", out var ovFf)) ov.FinalFrame = ReadInt32Strict(ovFf, $"{modelKey}.by_zl.{zlEl.Name}.final_frame");
                            cfg.ByZl[zlEl.Name] = ov;
                        }
                    }
                    // Every by_zl_shake value must be a JSON true or false; any other kind fails
                    // the whole frame text.
                    if (modelVal.TryGetProperty("by_zl_shake", out var byZlShakeEl))
                    {
                        if (byZlShakeEl.ValueKind != JsonValueKind.Object)
                            throw new InvalidDataException($"attack_frame by_zl_shake 必须为对象: {modelKey}");
                        foreach (var zlShakeEl in byZlShakeEl.EnumerateObject())
                            cfg.ByZlShake[zlShakeEl.Name] = ReadBoolStrict(zlShakeEl.Value, $"{modelKey}.by_zl_shake.{zlShakeEl.Name}");
                    }
                    frameByModel[modelKey] = cfg;
                }
            }
            ClientDiag.V($"[BattleUnitConfigRegistry·LoadAttackFrame·OK] 加载 {frameByModel.Count} 模型 · default frame={frameDefault.Frame} delay={frameDefault.Delay:F2}");
            return true;
        }
        catch (Exception e)
        {
            GameLog.E($"[BattleUnitConfigRegistry·LoadAttackFrame·EX] {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Blank text gives an empty map, so ResolveZlAlias returns every weapon part unchanged.
    /// </summary>
    private static bool TryParseWeaponAlias(string text, out Dictionary<string, string> zlAliasOut)
    {
        zlAliasOut = new Dictionary<string, string>();
        try
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                ClientDiag.V("[BattleUnitConfigRegistry·TryParseWeaponAlias] 空 text · 0 alias 仍 work · 沿原 zl 字面查");
                return true;
            }
            using var appJson = JsonDocument.Parse(text);
            var root = appJson.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("weapon_alias 根节点必须为 JSON 对象");
            if (root.TryGetProperty("aliases", out var aliasesEl))
            {
                if (aliasesEl.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("weapon_alias aliases 必须为 JSON 对象");
                // Each alias value must be a string; a repeated key keeps its last value.
                foreach (var aEl in aliasesEl.EnumerateObject())
                {
                    if (aEl.Value.ValueKind != JsonValueKind.String)
                        throw new InvalidDataException("weapon_alias 值必须为字符串: " + aEl.Name);
                    zlAliasOut[aEl.Name] = aEl.Value.GetString() ?? aEl.Name;
                }
            }
            ClientDiag.V($"[BattleUnitConfigRegistry·LoadWeaponAlias·OK] 加载 {zlAliasOut.Count} 武器 alias");
            return true;
        }
        catch (Exception e)
        {
            GameLog.E("[BattleUnitConfigRegistry·LoadWeaponAlias·EX] " + e.GetType().Name + ": " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Throws when the property is missing, which makes x and y required wherever this is used.
    /// </summary>
    private static float ReadFiniteSingle(JsonElement obj, string propName)
    {
        if (!obj.TryGetProperty(propName, out var el))
            throw new InvalidDataException("缺少数值字段: " + propName);
        return ReadFiniteSingleValue(el, propName);
    }

    /// <summary>
    /// Rejects non-number kinds, numbers that don't read as a float, and NaN or infinite results.
    /// </summary>
    private static float ReadFiniteSingleValue(JsonElement el, string fieldName)
    {
        if (el.ValueKind != JsonValueKind.Number || !el.TryGetSingle(out float v) || !float.IsFinite(v))
            throw new InvalidDataException("数值字段非法: " + fieldName);
        return v;
    }

    /// <summary>
    /// TryGetInt32 fails for fractional numbers such as 2.5 and for values outside the int range,
    /// so those throw instead of being rounded or clipped.
    /// </summary>
    private static int ReadInt32Strict(JsonElement el, string fieldName)
    {
        if (el.ValueKind != JsonValueKind.Number || !el.TryGetInt32(out int v))
            throw new InvalidDataException("整数字段非法: " + fieldName);
        return v;
    }

    /// <summary>
    /// Only the JSON literals true and false pass; strings such as "true" or numbers like 1 throw.
    /// </summary>
    private static bool ReadBoolStrict(JsonElement el, string fieldName)
    {
        if (el.ValueKind != JsonValueKind.True && el.ValueKind != JsonValueKind.False)
            throw new InvalidDataException("布尔字段非法: " + fieldName);
        return el.GetBoolean();
    }

    /// <summary>
    /// Splits at the first '-' only: "m1-s-2" gives ("m1", "s-2"), and "m1" gives ("m1", "").
    /// Callers must pass a non-null key.
    /// </summary>
    private static (string, string) SplitModelKey(string modelKey)
    {
        int idx = modelKey.IndexOf('-');
        if (idx < 0)
            return (modelKey, string.Empty);
        return (modelKey.Substring(0, idx), modelKey.Substring(idx + 1));
    }
}
