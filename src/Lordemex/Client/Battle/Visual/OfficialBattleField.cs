/*
 * Works out where a whole-field spell is anchored on the battle canvas. Place first checks that
 * there are targets, that they all share one side, and that the formation name for that side is
 * listed in the rule table. The callback given at construction supplies that name. Place then
 * chooses an origin by canvas size, mirroring the offset through the centre for enemies. The JSON
 * rules are read once into a static field shared by every instance.
 */
using Godot;
using DORSAREN.Network;
using System;
using System.Linq;
using System.Text.Json;

namespace Lordemex.Client.Battle.Visual;

/// <summary>
/// 官服战斗法术场地几何解释器。
/// 800×600 与 640×480 画布按规则表中的中心偏移定位，其他尺寸按 800:600 公式
/// 乘以阵型缩放映射；友敌按中心对称，阵型须在共享规则表中登记。
/// </summary>
public sealed class OfficialBattleField
{
    /// <summary>从运行时数据缓存加载的场地几何规则，缺失时使用默认值。</summary>
    static readonly JsonElement Rules = Load();

    static JsonElement Load()
    {
        // A missing or empty cached file falls through to the built-in defaults; Clone keeps the
        // root alive after the document is disposed.
        if (DORSAREN.Net.RuntimeDataStore.TryReadText("official_battle/field.json", out var text) && !string.IsNullOrEmpty(text))
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.Clone();
        }

        GameLog.W("[OfficialBattleField] field.json 尚未缓存，启用默认场地几何规则");
        using var fallback = JsonDocument.Parse("{\"center_offset\":[135,105],\"width_overrides\":{\"640\":[108,84]},\"formations\":{\"普通阵法\":3,\"天覆阵\":4,\"地载阵\":5,\"风扬阵\":6,\"云垂阵\":7,\"龙飞阵\":8,\"虎翼阵\":9,\"鸟翔阵\":10,\"蛇蟠阵\":11,\"鹰啸阵\":12,\"雷绝阵\":13,\"普通\":3}}");
        return fallback.RootElement.Clone();
    }

    public Godot.Node2D Root { get; }
    public Godot.Vector2 Size { get; }

    /// <summary>
    /// Maps the targets' side, true for enemies, to a formation name.
    /// </summary>
    readonly Func<bool, string> _formation;

    public OfficialBattleField(Godot.Node2D root, Godot.Vector2 size, Func<bool, string> formation)
    {
        Root = root;
        Size = size;
        _formation = formation;
    }

    public (Node2D Root, Vector2 Origin) Place(BattleUnitEntity actor, BattleUnitEntity[] targets)
    {
        if (targets.Length == 0)
            throw new NotSupportedException("官服全场法术缺少服务端目标");
        var enemy = targets[0].IsEnemy;
        // Mixed sides are rejected because one origin is chosen per side.
        if (targets.Any(target => target.IsEnemy != enemy))
            throw new NotSupportedException("官服全场法术的跨阵营目标编排尚未接入");
        var formation = _formation(enemy);
        // Only the key's presence is checked; its number is not used here.
        if (!Rules.GetProperty("formations").TryGetProperty(formation, out _))
            throw new NotSupportedException("官服全场法术阵型未接入：" + formation);
        // A configured 150 percent gives 1.5; zero or below falls back to 1. The scale only
        // affects the last size branch.
        var unitScale = ClientConfig.GetBattleFormationScalePercent() / 100f;
        if (unitScale <= 0f)
            unitScale = 1f;
        Godot.Vector2 origin;
        if (Mathf.IsEqualApprox(Size.X, 800f) && Mathf.IsEqualApprox(Size.Y, 600f))
        {
            var center = Size / 2f;
            var offset = Rules.GetProperty("center_offset");
            // With the defaults, a friendly origin is (535,405) and an enemy origin is (265,195).
            origin = center + new Godot.Vector2(offset[0].GetSingle(), offset[1].GetSingle()) * (enemy ? -1 : 1);
        }
        else if (Mathf.IsEqualApprox(Size.X, 640f) && Mathf.IsEqualApprox(Size.Y, 480f))
        {
            var center = Rules.GetProperty("width_overrides").GetProperty("640");
            var full = Size / 2f;
            // Centre (320,240) plus the 640 offset (108,84) gives a friendly origin of (428,324)
            // and an enemy origin of (212,156).
            origin = full + new Godot.Vector2(center[0].GetSingle(), center[1].GetSingle()) * (enemy ? -1 : 1);
        }
        else
        {
            // Other sizes start from the 800×600 point and scale it by 1.6 times the formation
            // scale. Enemies are measured from the top-left corner and friends from the
            // bottom-right.
            var fullCenter = new Godot.Vector2(400f, 300f);
            var offset = Rules.GetProperty("center_offset");
            var fullPoint = fullCenter + new Godot.Vector2(offset[0].GetSingle(), offset[1].GetSingle()) * (enemy ? -1f : 1f);
            // At 1280×960 with scale 1, the enemy origin is (424,312). The friendly origin is 1280
            // − (800 − 535) × 1.6 = 856 and 960 − (600 − 405) × 1.6 = 648, so both sides sit
            // equally far from their corners.
            origin = enemy
                ? new Godot.Vector2(fullPoint.X * 1.6f, fullPoint.Y * 1.6f) * unitScale
                : new Godot.Vector2(Size.X - (800f - fullPoint.X) * 1.6f * unitScale, Size.Y - (600f - fullPoint.Y) * 1.6f * unitScale);
        }

        GameLog.I($"[OfficialField.PLACE] actor={actor.UnitNumber} enemy={enemy} formation={formation} size={Size} origin={origin} scale={unitScale}");
        return (Root, origin);
    }
}
