/*
 * Builds and animates one floating damage display from a TimelineOp. Preload decodes every atlas
 * the op references. Spawn creates a Node2D under the unit's parent with a main panel (digits,
 * plus an optional bracketed "hudun" plate) and one sub-panel per sub_damages entry; each crit
 * sub-panel also gets a burst sprite. Spawn stores the sprites and keyframe tracks in handle
 * lists, and Sample replays them at the tick computed in _Process, setting visibility, position,
 * scale, alpha and digit frames. The node frees itself once the tick reaches life_ticks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Timeline;

/// <summary>
/// 官服主伤害与合体献祭副伤害数组：独立插帧动画图集和模型缩放位移序列共用同一 tick 时间线。
/// 合体偏移、基础数字位置全部来自时间轴参数。
/// </summary>
public partial class TimelinePetFusionNumber : Node2D
{
/// <summary>
/// Every digit sprite, from all panels, with its decoded atlas and its unadjusted base position.
/// Bounce is null for sub-panel digits, so they never move vertically. Critical makes Sample step
/// through the frames from StartTick; otherwise the last frame is shown.
/// </summary>
private readonly List<(Sprite2D Sprite, WasAnimCache.Entry Entry, Vector2 BasePos, JsonElement? Bounce, bool Critical, double StartTick)> _animatedDigits = new();
private readonly List<MainPanelHandle> _mainPanels = [];
private readonly List<SubPanelHandle> _subPanels = [];
private readonly List<CritBurstHandle> _critBursts = [];
/// <summary>
/// Value of Time.GetTicksUsec at which the op's tick zero is measured, in microseconds.
/// </summary>
private ulong _started;
/// <summary>
/// _at is the op's start tick (op.T) and is subtracted from elapsed ticks. The two crit rates are
/// clamped to at least 1 in Spawn, so they never divide by zero.
/// </summary>
private int _at, _lifeTicks, _critDigitImgTick, _critBurstSpeed;

/// <summary>
/// Main panel tracks. Position is fixed at BasePos because this panel has no offset tracks. The
/// JsonElement tracks are read again on every Sample call instead of being copied out.
/// </summary>
private sealed class MainPanelHandle
{
    public required Node2D   Node;
    public required Vector2  BasePos;
    public required JsonElement Visible;
    public required JsonElement ScaleX;
    public required JsonElement ScaleY;
    public required JsonElement Alpha;
}

/// <summary>
/// Sub-panel tracks. Unlike the main panel, OffsetX/OffsetY are added to BasePos each tick.
/// </summary>
private sealed class SubPanelHandle
{
    public required Node2D   Node;
    public required Vector2  BasePos;
    public required JsonElement Visible;
    public required JsonElement ScaleX;
    public required JsonElement ScaleY;
    public required JsonElement OffsetX;
    public required JsonElement OffsetY;
    public required JsonElement Alpha;
}

/// <summary>
/// Crit burst animation under a sub-panel. StartTick is the first tick its visible track turns on,
/// and frames advance from there.
/// </summary>
private sealed class CritBurstHandle
{
    public required Node2D            Node;
    public required Sprite2D          Sprite;
    public required WasAnimCache.Entry Entry;
    public required Vector2           BasePos;
    public required JsonElement       Visible;
    public required JsonElement       OffsetX;
    public required JsonElement       OffsetY;
    public required JsonElement       Alpha;
    public required double            StartTick;
}

/// <summary>渲染前预解码会影响首帧和上限的全部官服图集。</summary>
public static void Preload(TimelineOp op)
{
    // Must decode the same ids that Spawn later requests, so that Spawn's Images calls find them
    // already decoded. A missing key throws KeyNotFoundException before any decoding.
    JsonElement main = op.Fields["zhongshang"];
    foreach (JsonElement digit in main.GetProperty("digits").EnumerateArray())
        Images(digit.GetProperty("asset_id").GetString()!);
    // "hudun" is optional; any value other than a JSON object means no bracketed plate.
    if (op.Fields.TryGetValue("hudun", out JsonElement hudun) && hudun.ValueKind == JsonValueKind.Object)
    {
        Images(hudun.GetProperty("left_asset_id").GetString()!);
        Images(hudun.GetProperty("right_asset_id").GetString()!);
        foreach (JsonElement digit in hudun.GetProperty("digits").EnumerateArray())
            Images(digit.GetProperty("asset_id").GetString()!);
    }
    JsonElement subs = op.Fields["sub_damages"];
    foreach (JsonElement sub in subs.EnumerateArray())
    {
        Images(sub.GetProperty("icon_asset_id").GetString()!);
        foreach (JsonElement digit in sub.GetProperty("digits").EnumerateArray())
            Images(digit.GetProperty("asset_id").GetString()!);
        // The burst atlas is requested once per crit sub entry, and never when no sub is crit.
        if (sub.GetProperty("is_crit").GetBoolean())
            Images(op.Fields["crit_burst_asset_id"].GetString()!);
    }
}

/// <summary>
/// Resolves a "sha256:"-prefixed id to a decoded atlas. id[7..] drops the 7-character prefix before
/// the library lookup. Every failure is rethrown as an InvalidOperationException tagged with the
/// id, including the prefix check and an invalid entry.
/// </summary>
private static WasAnimCache.Entry Images(string id)
{
    try
    {
        if (!id.StartsWith("sha256:", StringComparison.Ordinal))
            throw new InvalidOperationException("融合数字必须引用官服原件");
        WasAnimCache.Entry entry = WasAnimCache.GetOrDecodeSkillFx(OfficialAssetLibrary.Describe(id[7..]).AssetPath, 0, false);
        return entry.IsValid ? entry : throw new InvalidOperationException("官服融合数字解码失败");
    }
    catch (Exception ex) { throw new InvalidOperationException($"[Timeline.ASSET_MISSING] id={id}", ex); }
}

public static TimelinePetFusionNumber Spawn(
    BattleUnitEntity unit,
    TimelineOp op,
    ulong started,
    float standHeight = 0f)
{
    // The node is placed at the unit's position plus offset. standHeight is subtracted from y,
    // which raises the number above the unit.
    JsonElement offset = op.Fields["offset"];
    var node = new TimelinePetFusionNumber
    {
        Name = "TimelinePetFusionNumber",
        Position = unit.Position + new Vector2(
            offset.GetProperty("x").GetSingle(),
            offset.GetProperty("y").GetSingle() - standHeight),
        ZAsRelative = false,
        ZIndex      = 4096,
        _started    = started,
        _at         = op.T,
        _lifeTicks  = op.Fields["life_ticks"].GetInt32(),
        _critDigitImgTick = Math.Max(1, op.Fields["crit_digit_img_tick"].GetInt32()),
        _critBurstSpeed   = Math.Max(1, op.Fields["crit_burst_speed"].GetInt32()),
    };
    // Attached to the unit's parent, not the unit, so the number's node tree is not parented to
    // the unit.
    unit.GetParent().AddChild(node);

    // —— 小爆机（所有合体图共用 asset_id，加载一次）———————————————
    WasAnimCache.Entry burstEntry = null!;
    string burstAssetId = op.Fields["crit_burst_asset_id"].GetString()!;
    // —— 官服副伤害面板：从零解码官方脏块 DIY 图集，步进定位并插帧数字。
    foreach (JsonElement sub in op.Fields["sub_damages"].EnumerateArray())
    {
        JsonElement subTracks = sub.GetProperty("tracks");
        bool isCrit = sub.GetProperty("is_crit").GetBoolean();
        double subStart = FirstVisibleTick(subTracks.GetProperty("visible"));
        // ① 小爆机——暴击时在面板下层。
        if (isCrit)
        {
            // Decoded lazily on the first crit sub and then reused for all later crit subs.
            burstEntry ??= Images(burstAssetId);
            JsonElement burstTracks = subTracks.GetProperty("crit_burst");
            JsonElement burstBase   = burstTracks.GetProperty("base");
            var burstNode   = new Node2D  { Name = "PanelXiaobaoji" };
            // The burst node is added before subNode. Godot draws later siblings on top, so the
            // burst sits beneath the panel.
            node.AddChild(burstNode);
            var burstSprite = new Sprite2D { Centered = true, Position = Vector2.Zero };
            burstNode.AddChild(burstSprite);
            node._critBursts.Add(new CritBurstHandle
            {
                Node     = burstNode,
                Sprite   = burstSprite,
                Entry    = burstEntry,
                BasePos  = new Vector2(burstBase.GetProperty("x").GetSingle(),
                                       burstBase.GetProperty("y").GetSingle()),
                Visible  = burstTracks.GetProperty("visible"),
                OffsetX  = burstTracks.GetProperty("offset_x"),
                OffsetY  = burstTracks.GetProperty("offset_y"),
                Alpha    = burstTracks.GetProperty("alpha"),
                StartTick = FirstVisibleTick(burstTracks.GetProperty("visible")),
            });
        }

        // ② 次级面板：伤害数字 + 右图标。
        JsonElement subBase = subTracks.GetProperty("base");
        var subNode = new Node2D { Name = $"SubPanel_{sub.GetProperty("panel_index").GetInt32()}" };
        node.AddChild(subNode);
        node._subPanels.Add(new SubPanelHandle
        {
            Node    = subNode,
            BasePos = new Vector2(subBase.GetProperty("x").GetSingle(),
                                  subBase.GetProperty("y").GetSingle()),
            Visible = subTracks.GetProperty("visible"),
            ScaleX  = subTracks.GetProperty("scale_x"),
            ScaleY  = subTracks.GetProperty("scale_y"),
            OffsetX = subTracks.GetProperty("offset_x"),
            OffsetY = subTracks.GetProperty("offset_y"),
            Alpha   = subTracks.GetProperty("alpha"),
        });

        // Half the panel width. Subtracting it from x centres the panel horizontally on subNode's
        // origin.
        float panelW = sub.GetProperty("panel_width").GetSingle() * 0.5f;
        const float panelY = -30f;

        // 右侧子图标。
        WasAnimCache.Entry iconEntry = Images(sub.GetProperty("icon_asset_id").GetString()!);
        JsonElement iconPos          = sub.GetProperty("icon_pos");
        // Example: icon_x 60, icon_pos.x 4, panel_width 100 gives 60 + 4 - 50 = 14. The frame's
        // own X/Y is then subtracted, so the frame anchor lands on that point.
        float iconBx = sub.GetProperty("icon_x").GetSingle() + iconPos.GetProperty("x").GetSingle() - panelW;
        float iconBy = panelY + iconPos.GetProperty("y").GetSingle();
        WasReader.FrameData iconFd0 = iconEntry.Frames[0];
        var iconSprite = new Sprite2D
        {
            Centered = false,
            Texture  = iconEntry.Textures[0],
            Position = new Vector2(iconBx - iconFd0.X, iconBy - iconFd0.Y),
        };
        subNode.AddChild(iconSprite);

        // 伤害数字：变长 DIY 序列自身就是脏块合成图，每个数字一张插帧图序列。
        JsonElement digitPos = sub.GetProperty("digit_pos");
        float subDigitBaseY  = panelY + digitPos.GetProperty("y").GetSingle();
        float subDigitStartX = digitPos.GetProperty("x").GetSingle();
        foreach (JsonElement digit in sub.GetProperty("digits").EnumerateArray())
        {
            WasAnimCache.Entry entry = Images(digit.GetProperty("asset_id").GetString()!);
            var sprite = new Sprite2D { Centered = false };
            subNode.AddChild(sprite);
            // Sub digits use a null bounce track and the sub-panel's first visible tick, so crit
            // digits start stepping when their panel appears.
            float bx = digit.GetProperty("x").GetSingle() + subDigitStartX - panelW;
            node._animatedDigits.Add((sprite, entry, new Vector2(bx, subDigitBaseY), null, isCrit, subStart));
        }
    }

    // —— 主伤害（脏块 + 文本数字插帧图）———————————————————————
    JsonElement mainPanel = op.Fields["main_panel"];
    JsonElement mainBase = mainPanel.GetProperty("base");
    double mainStart = FirstVisibleTick(mainPanel.GetProperty("visible"));
    var mainNode = new Node2D { Name = "MainPanelNum" };
    node.AddChild(mainNode);
    // mainNode is added after all sub-panels, so it draws above them.
    node._mainPanels.Add(new MainPanelHandle
    {
        Node = mainNode,
        BasePos = new Vector2(mainBase.GetProperty("x").GetSingle(), mainBase.GetProperty("y").GetSingle()),
        Visible = mainPanel.GetProperty("visible"),
        ScaleX = mainPanel.GetProperty("scale_x"),
        ScaleY = mainPanel.GetProperty("scale_y"),
        Alpha = mainPanel.GetProperty("alpha"),
    });
    JsonElement main = op.Fields["zhongshang"];
    float panelWidth = main.GetProperty("width").GetSingle();
    float panelHeight = main.GetProperty("height").GetSingle();
    float digitBaseY = main.GetProperty("digit_y").GetSingle();
    bool critDisplay = main.GetProperty("is_crit").GetBoolean();
    bool hasHp = op.Fields.TryGetValue("hudun", out JsonElement hp) && hp.ValueKind == JsonValueKind.Object;
    float plateWidth = hasHp ? hp.GetProperty("width").GetSingle() : 0f;
    // Plate and digit row together are centred on zero. Example: plate 40, width 100 gives
    // panelLeft -70, and the digits start at -30.
    float panelLeft = -(plateWidth + panelWidth) * 0.5f;
    float digitStartX = panelLeft + plateWidth;
    if (hasHp)
    {
        float plateTopY = -hp.GetProperty("height").GetSingle() * 0.5f;
        float plateBaseY = hp.GetProperty("digit_y").GetSingle();
        WasAnimCache.Entry left = Images(hp.GetProperty("left_asset_id").GetString()!);
        // 括号直接使用图集最终帧；动态只通过数字插帧替换。
        WasReader.FrameData leftFd = left.Frames[^1];
        JsonElement leftPos = hp.GetProperty("bracket_left_pos");
        var leftSprite = new Sprite2D
        {
            Centered = false,
            Texture = left.Textures[^1],
            Position = new Vector2(panelLeft + hp.GetProperty("left_x").GetSingle()
                + leftPos.GetProperty("x").GetSingle() - leftFd.X,
                plateTopY + leftPos.GetProperty("y").GetSingle() - leftFd.Y),
        };
        mainNode.AddChild(leftSprite);
        foreach (JsonElement d in hp.GetProperty("digits").EnumerateArray())
        {
            WasAnimCache.Entry e = Images(d.GetProperty("asset_id").GetString()!);
            var s = new Sprite2D { Centered = false };
            mainNode.AddChild(s);
            // Plate digits are x-offset from panelLeft, not digitStartX, and are never critical.
            // They share the main panel's start tick.
            node._animatedDigits.Add((s, e, new Vector2(
                panelLeft + d.GetProperty("x").GetSingle(),
                plateTopY + plateBaseY), d.GetProperty("bounce"), false, mainStart));
        }
        WasAnimCache.Entry right = Images(hp.GetProperty("right_asset_id").GetString()!);
        WasReader.FrameData rightFd = right.Frames[^1];
        JsonElement rightPos = hp.GetProperty("bracket_right_pos");
        var rightSprite = new Sprite2D
        {
            Centered = false,
            Texture = right.Textures[^1],
            Position = new Vector2(panelLeft + hp.GetProperty("right_x").GetSingle()
                + rightPos.GetProperty("x").GetSingle() - rightFd.X,
                plateTopY + rightPos.GetProperty("y").GetSingle() - rightFd.Y),
        };
        mainNode.AddChild(rightSprite);
    }

    float primaryTopY = -panelHeight * 0.5f;
    foreach (JsonElement d in main.GetProperty("digits").EnumerateArray())
    {
        WasAnimCache.Entry e = Images(d.GetProperty("asset_id").GetString()!);
        var s = new Sprite2D { Centered = false };
        mainNode.AddChild(s);
        node._animatedDigits.Add((s, e, new Vector2(
            digitStartX + d.GetProperty("x").GetSingle(),
            primaryTopY + digitBaseY), d.GetProperty("bounce"), critDisplay, mainStart));
    }
    node.AddToGroup("timeline_numbers");
    // Applies tick 0 immediately so the first rendered frame already has textures and positions,
    // before _Process runs.
    node.Sample(0d);
    GameLog.I($"[Timeline.PET_FUSION_NUMBER] clip={op.Fields["clip"].GetString()} subs={op.Fields["sub_damages"].GetArrayLength()} life={node._lifeTicks}");
    return node;
}

/// <summary>
/// Converts elapsed microseconds to 60-per-second ticks relative to the op. Example: 0.5 s elapsed
/// and _at 10 gives 30 - 10 = 20. Negative ticks are possible before the op starts.
/// </summary>
public override void _Process(double delta) { Sample((Time.GetTicksUsec() - _started) / 1_000_000d * 60d - _at); }

public void Sample(double tick)
{
    // At or past life_ticks the node hides and queues itself for deletion, and no tracks are
    // evaluated.
    if (tick >= _lifeTicks) { Visible = false; QueueFree(); return; }
    foreach (MainPanelHandle panel in _mainPanels)
    {
        // Visibility is a held track read as on/off with a 0.5 threshold.
        panel.Node.Visible = SampleStep(panel.Visible, tick) > 0.5f;
        panel.Node.Position = panel.BasePos;
        panel.Node.Scale = new Vector2(
            SampleLerp(panel.ScaleX, tick, 1f),
            SampleLerp(panel.ScaleY, tick, 1f));
        Color modulate = panel.Node.Modulate;
        // Alpha defaults to 1 when the track is absent and is clamped into 0..1. Only A is
        // changed, so the rest of Modulate stays as set.
        modulate.A = Mathf.Clamp(SampleLerp(panel.Alpha, tick, 1f), 0f, 1f);
        panel.Node.Modulate = modulate;
    }
    foreach (SubPanelHandle panel in _subPanels)
    {
        panel.Node.Visible = SampleStep(panel.Visible, tick) > 0.5f;
        panel.Node.Position = panel.BasePos + new Vector2(
            SampleLerp(panel.OffsetX, tick),
            SampleLerp(panel.OffsetY, tick));
        panel.Node.Scale = new Vector2(
            SampleLerp(panel.ScaleX, tick, 1f),
            SampleLerp(panel.ScaleY, tick, 1f));
        Color modulate = panel.Node.Modulate;
        modulate.A = Mathf.Clamp(SampleLerp(panel.Alpha, tick, 1f), 0f, 1f);
        panel.Node.Modulate = modulate;
    }
    foreach (CritBurstHandle burst in _critBursts)
    {
        bool visible = SampleStep(burst.Visible, tick) > 0.5f;
        burst.Node.Visible = visible;
        burst.Node.Position = burst.BasePos + new Vector2(
            SampleLerp(burst.OffsetX, tick),
            SampleLerp(burst.OffsetY, tick));
        Color modulate = burst.Node.Modulate;
        modulate.A = Mathf.Clamp(SampleLerp(burst.Alpha, tick, 1f), 0f, 1f);
        burst.Node.Modulate = modulate;
        // Hidden bursts keep their last texture; frames are only advanced while visible.
        if (!visible) continue;
        // Ticks per frame is 4 divided by speed, floored at 1. Speed 1 gives 4, 2 gives 2, 8 gives
        // 0.5 and is raised to 1.
        double frameTicks = Math.Max(1, 4d / _critBurstSpeed);
        // Example: tick 10, StartTick 2, speed 2 gives floor(8 / 2) = 4. Frames outside the atlas
        // hide the sprite, so the burst plays once.
        int frame = (int)Math.Floor((tick - burst.StartTick) / frameTicks);
        if (frame < 0 || frame >= burst.Entry.Frames.Length)
        {
            burst.Sprite.Visible = false;
        }
        else
        {
            burst.Sprite.Visible = true;
            burst.Sprite.Texture = burst.Entry.Textures[frame];
        }
    }
    foreach ((Sprite2D sprite, WasAnimCache.Entry entry, Vector2 basePos, JsonElement? bounce,
        bool critical, double startTick) in _animatedDigits)
    {
        // By default the last frame is shown, which is the settled digit for non-crit digits and
        // for crit digits before their start.
        int last = entry.Frames.Length - 1;
        int frame = last;
        if (critical && tick >= startTick)
        {
            // Example: _critDigitImgTick 3, start 5, tick 12 gives floor(7 / 3) = 2. The result is
            // clamped, so the digit holds its last frame after finishing.
            frame = Math.Clamp((int)Math.Floor((tick - startTick) / _critDigitImgTick), 0, last);
        }

        float yOffset = bounce is JsonElement track && track.ValueKind == JsonValueKind.Array
            ? SampleLerp(track, tick)
            : 0f;
        WasReader.FrameData fd = entry.Frames[frame];
        sprite.Texture = entry.Textures[frame];
        // Subtracting the frame's X/Y aligns each frame's anchor to the same point as the frame
        // index changes.
        sprite.Position = basePos + new Vector2(0f, yOffset) - new Vector2(fd.X, fd.Y);
    }
}

/// <summary>
/// Returns the tick of the first key whose value exceeds 0.5. Returns 0 if no key does or the track
/// is not an array.
/// </summary>
private static double FirstVisibleTick(JsonElement keys)
{
    if (keys.ValueKind != JsonValueKind.Array) return 0;
    foreach (JsonElement key in keys.EnumerateArray())
        if (key.GetProperty("value").GetDouble() > 0.5)
            return key.GetProperty("tick").GetDouble();
    return 0;
}

/// <summary>官方给离散轨的是前值：当前 tick 取最后一个已出现关键帧。</summary>
private static float SampleStep(JsonElement keys, double tick, float fallback = 0f)
{
    // An absent or empty track yields the fallback. Otherwise the first key's value applies even
    // before its own tick.
    if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() == 0) return fallback;
    float value = keys[0].GetProperty("value").GetSingle();
    for (int i = 1; i < keys.GetArrayLength(); i++)
    {
        // Example: keys (0, 0) and (5, 1) give 0 at tick 4.9 and 1 at tick 5.
        if (tick < keys[i].GetProperty("tick").GetDouble()) break;
        value = keys[i].GetProperty("value").GetSingle();
    }
    return value;
}

/// <summary>官服浮游步进轨：按相邻关键帧线性插值；硬切关键帧的下一值立即生效。</summary>
private static float SampleLerp(JsonElement keys, double tick, float fallback = 0f)
{
    // As with SampleStep, an absent or empty track gives the fallback, and ticks up to the first
    // key give its value.
    if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() == 0) return fallback;
    float value = keys[0].GetProperty("value").GetSingle();
    for (int i = 1; i < keys.GetArrayLength(); i++)
    {
        JsonElement previous = keys[i - 1];
        JsonElement current = keys[i];
        double previousTick = previous.GetProperty("tick").GetDouble();
        double currentTick = current.GetProperty("tick").GetDouble();
        // Stops once tick is at or before a segment's start, keeping the value reached so far.
        if (tick <= previousTick) break;
        float from = previous.GetProperty("value").GetSingle();
        float to = current.GetProperty("value").GetSingle();
        // Two keys on the same tick switch to the later value at once. Otherwise interpolate, e.g.
        // keys (0, 0) and (10, 20) give 10 at tick 5.
        value = currentTick <= previousTick
            ? to
            : Mathf.Lerp(from, to, (float)Math.Clamp((tick - previousTick)
                / (currentTick - previousTick), 0d, 1d));
        // Past the final key the loop ends with the last key's value, which is then held.
        if (tick < currentTick) break;
    }
    return value;
}
}
