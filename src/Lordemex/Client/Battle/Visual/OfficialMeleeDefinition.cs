/*
 * Holds the melee attack rules (skill-to-role map, action names, rush ratio, destination offset,
 * direction formula constants and hit effect) as one process-wide instance. The instance is built
 * from the melee rule JSON in BattleVisualCache.Common, or from built-in values when there is
 * none. Static entry points all go through GetOrCreate. Instance methods turn actor and target
 * positions into a stop point and a 32-step action direction, then map that to a sprite's image
 * index.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;

namespace Lordemex.Client.Battle.Visual;

/// <summary>
/// 普通攻击的原生规则。动作名、帧数、方向公式与命中特效都来自解包的规则 JSON。
/// </summary>
public sealed class OfficialMeleeDefinition
{
    /// <summary>
    /// Holds the instance built from rule JSON once it exists; the built-in fallback is never
    /// stored here.
    /// </summary>
    private static OfficialMeleeDefinition? _current;

    private readonly System.Collections.Generic.Dictionary<string, string> _skills;
    /// <summary>
    /// Direction formula constants read by ActionDirection, taken from the JSON "direction" object
    /// or from the built-in values.
    /// </summary>
    private readonly int _atanScale, _bias, _modulus, _step, _mask;

    /// <summary>已缓存的原生规则；没有规则 JSON 时返回内置兜底定义。</summary>
    public static OfficialMeleeDefinition Native => GetOrCreate();

    /// <summary>
    /// Returns the stored instance if there is one. Otherwise it reads BattleVisualCache.Common on
    /// this call. Without rule JSON it builds a fresh fallback each call, so later calls check the
    /// cache again.
    /// </summary>
    private static OfficialMeleeDefinition GetOrCreate()
    {
        if (_current != null)
            return _current;

        var common = BattleVisualCache.Common;
        if (!string.IsNullOrWhiteSpace(common?.MeleeRuleJson))
        {
            _current = new OfficialMeleeDefinition(common.MeleeRuleJson);
            return _current;
        }

        return new OfficialMeleeDefinition(null);
    }

    public int AxisFps { get; }
    public string Attack { get; }
    public string Approach { get; }
    public string Return { get; }
    /// <summary>攻击前移帧比例 RushNumerator / RushDenominator，缺省 3 / 2。</summary>
    public int RushNumerator { get; }
    public int RushDenominator { get; }
    /// <summary>目标点参考偏移，缺省 (100, 50)，不是图片宽度。</summary>
    public Vector2 DestinationReference { get; }
    public float SkipMoveAxisDistance { get; }
    /// <summary>命中特效的帧等待数。</summary>
    public int HitFrameWait { get; }
    public int RandomOffsetMin { get; }
    public int RandomOffsetMax { get; }
    /// <summary>命中特效的相对路径，来自资产库或官服原始资产目录。</summary>
    public string HitPath { get; }
    public WasAnimCache.Entry HitImages { get; }

    /// <summary>
    /// Returns the shared definition only when the skill maps to "melee_attack", and null for
    /// unknown skills or other roles, so callers use a null check to choose this code path.
    /// </summary>
    public static OfficialMeleeDefinition? ForSkill(string skill)
    {
        var definition = GetOrCreate();
        return definition._skills.GetValueOrDefault(skill) == "melee_attack" ? definition : null;
    }

    public bool IsReturn(string skill) => _skills.GetValueOrDefault(skill) == "return";

    public static bool IsReturnSkill(string skill) => GetOrCreate().IsReturn(skill);

    /// <summary>
    /// The JSON path uses GetProperty for most keys, so a missing required key throws rather than
    /// falling back. Only sequence.skip_move_axis_distance, hit sha256 and hit format have
    /// defaults.
    /// </summary>
    private OfficialMeleeDefinition(string? json)
    {
        // 没有解包规则时使用内置兜底值。
        if (string.IsNullOrWhiteSpace(json))
        {
            _skills = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                ["普攻"] = "melee_attack",
                ["10001"] = "melee_attack",
                ["普攻归位"] = "return",
            };
            AxisFps = 30;
            Attack = "attack";
            Approach = "rusha";
            Return = "rushb";
            RushNumerator = 3;
            RushDenominator = 2;
            DestinationReference = new Vector2(100, 50);
            SkipMoveAxisDistance = 2;
            _atanScale = 10000; _bias = 9813; _modulus = 62800; _step = 1962; _mask = 31;
            HitFrameWait = 2;
            RandomOffsetMin = -4;
            RandomOffsetMax = 4;
            HitPath = "";
            HitImages = new WasAnimCache.Entry();
            return;
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        _skills = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(root.GetProperty("skills"))!;
        AxisFps = root.GetProperty("axis_fps").GetInt32();
        Attack = root.GetProperty("attack_action").GetString()!;
        Approach = root.GetProperty("approach_action").GetString()!;
        Return = root.GetProperty("return_action").GetString()!;
        RushNumerator = root.GetProperty("rush_frame_ratio")[0].GetInt32();
        RushDenominator = root.GetProperty("rush_frame_ratio")[1].GetInt32();
        var reference = root.GetProperty("destination_reference");
        DestinationReference = new Vector2(reference[0].GetSingle(), reference[1].GetSingle());
        SkipMoveAxisDistance = root.TryGetProperty("sequence", out var sequence) &&
            sequence.TryGetProperty("skip_move_axis_distance", out var skip) ? skip.GetSingle() : 2;
        var direction = root.GetProperty("direction");
        _atanScale = direction.GetProperty("atan_scale").GetInt32();
        _bias = direction.GetProperty("bias").GetInt32();
        _modulus = direction.GetProperty("modulus").GetInt32();
        _step = direction.GetProperty("step").GetInt32();
        _mask = direction.GetProperty("mask").GetInt32();
        var hit = root.GetProperty("hit_effect");
        var sha = hit.TryGetProperty("sha256", out var shaElement) ? shaElement.GetString() ?? "" : "";
        var format = hit.TryGetProperty("format", out var formatElement) ? formatElement.GetString() ?? "sp" : "sp";
        // With no sha the path stays empty. Otherwise the asset library path wins when it is
        // non-empty, else the path is built from the raw asset folder plus sha and format.
        HitPath = string.IsNullOrEmpty(sha)
            ? ""
            : OfficialAssetLibrary.Describe(sha).AssetPath is { Length: > 0 } assetPath
                ? assetPath
                : $"client/assets/官服原始/{sha}.{format}";
        HitFrameWait = hit.GetProperty("frame_wait").GetInt32();
        RandomOffsetMin = hit.GetProperty("random_offset")[0].GetInt32();
        RandomOffsetMax = hit.GetProperty("random_offset")[1].GetInt32();
        HitImages = !string.IsNullOrEmpty(HitPath)
            ? WasAnimCache.GetOrDecodeSkillFx(HitPath, 0)
            : new WasAnimCache.Entry();
        // Loading fails hard whenever the decoded hit effect reports itself invalid.
        if (!HitImages.IsValid)
            throw new InvalidDataException($"官服普通命中特效不可读取：{HitPath}");
        GameLog.I($"[OfficialMelee.LOAD] fps={AxisFps} approach={Approach} return={Return} hit={HitPath}");
    }

    /// <summary>官服三角关系 dest = target + actorSign(dest_ref) - attackSpace 沿 target 方向的位置。</summary>
    public Vector2 Destination(Vector2 actor, Vector2 target, int attackSpace)
    {
        // Each axis of the reference offset takes the actor's side of the target. For example,
        // actor (300,200), target (100,100) and reference (100,50) give better = (200,150).
        var reference = new Vector2(actor.X > target.X ? DestinationReference.X : -DestinationReference.X,
            actor.Y > target.Y ? DestinationReference.Y : -DestinationReference.Y);
        var better = target + reference;
        var distance = (int)better.DistanceTo(target);
        // Guards the division below when the reference offset is zero.
        if (distance == 0) distance = 1;
        // Moves from better toward target by (distance − attackSpace) of distance. In the example,
        // distance 111 and attackSpace 40 give (136.04,118.02), truncated to (136,118), about 40
        // units short of the target.
        var result = better + (target - better) * ((float)(distance - attackSpace) / distance);
        return new Vector2((int)result.X, (int)result.Y);
    }

    /// <summary>
    /// 由位移求官服角色行为方向。
    /// </summary>
    public int ActionDirection(Vector2 delta)
    {
        // Atan2 gets X first, so the angle is measured from the +Y axis. It is scaled to an
        // integer before the modular step.
        var angle = (int)(System.Math.Atan2(delta.X, delta.Y) * _atanScale);
        // The double modulo keeps the value non-negative, because C# % can return negatives.
        // Division binds tighter than &, so the quotient by step is masked.
        return ((_bias - angle) % _modulus + _modulus) % _modulus / _step & _mask;
    }

    /// <summary>由位移求行为方向，再映射为图像方向。</summary>
    public int ImageDirection(Vector2 delta, int count) => ImageDirection(ActionDirection(delta), count);

    /// <summary>把 32 方向的行为方向映射为 count 方向的图像索引。</summary>
    public int ImageDirection(int action, int count) =>
        count == 8
            ? (action + 1) % 32 / 8 + 4 * (((action + 1) % 8) / 4)
            : (action + 31 + 16 / count) % 32 / (32 / count);
}
