/*
 * Spawns floating battle tips over units on one shared high canvas layer and keeps each unit's
 * live tips stacked. Both spawn methods check the unit and text, get or create the layer under the
 * tree root, find a screen anchor, then create and start the tip. Each tip then joins a static
 * per-unit queue keyed by instance id. The queue caps live tips per unit, frees the oldest when
 * full, and moves older tips upward whenever a tip joins or leaves the tree.
 */
using Godot;
using System;
using System.Collections.Generic;
using DORSAREN.UI.OfficialKit;

public partial class DamageFloatDisplay : Node2D
{
    /// <summary>
    /// Per-unit tips, oldest first, shared by all callers; a unit's entry is dropped once its last
    /// tip leaves the tree.
    /// </summary>
    private static readonly Dictionary<ulong, List<QueuedTip>> UnitTipQueues = new();
    public const int SKILL_TIP_LIFE_TICKS = 60;
    private const int FLOAT_LAYER = 55;
    /// <summary>
    /// Vertical spacing between stacked tips: with three tips the oldest sits at -52, the middle at
    /// -26 and the newest at 0.
    /// </summary>
    private const float PER_UNIT_STACK_STEP_Y = 26f;
    private const int MAX_ACTIVE_TIPS_PER_UNIT = 5;
    /// <summary>
    /// Used only when the unit has no valid FloatAnchor; negative y lifts the tip above the unit's
    /// origin.
    /// </summary>
    private const float FALLBACK_HEAD_OFFSET_Y = -92f;

    /// <summary>
    /// Returns null for a node outside the tree, since GetTree is needed to reach the root. Looking
    /// the layer up by name makes every caller reuse one layer, created on first use.
    /// </summary>
    public static CanvasLayer GetOrCreateFloatLayer(Node anyInTree)
    {
        if (anyInTree == null || !GodotObject.IsInstanceValid(anyInTree) || !anyInTree.IsInsideTree())
        {
            return null;
        }

        Window root = anyInTree.GetTree().Root;
        CanvasLayer existing = root.GetNodeOrNull<CanvasLayer>("DamageFloatLayer");
        if (existing != null && GodotObject.IsInstanceValid(existing))
        {
            return existing;
        }

        var layer = new CanvasLayer
        {
            Name = "DamageFloatLayer",
            Layer = FLOAT_LAYER
        };
        root.AddChild(layer);
        return layer;
    }

    public static Vector2 ResolveUnitScreenAnchor(BattleUnitEntity unit)
    {
        if (unit.FloatAnchor != null && GodotObject.IsInstanceValid(unit.FloatAnchor))
        {
            // The canvas transform gives a screen-space point, which matches the coordinates of
            // the CanvasLayer the tip is added to.
            return unit.FloatAnchor.GetGlobalTransformWithCanvas().Origin;
        }

        return unit.GetGlobalTransformWithCanvas().Origin + new Vector2(0f, FALLBACK_HEAD_OFFSET_Y);
    }

    public static OfficialBattleSkillTip SpawnSkillTip(
        BattleUnitEntity unit,
        string text,
        int lifeTicks = SKILL_TIP_LIFE_TICKS,
        ulong expireAtUsec = 0,
        ulong startUsec = 0,
        float speedMultiplier = 1f)
    {
        if (unit == null || !GodotObject.IsInstanceValid(unit) || !unit.IsInsideTree())
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        CanvasLayer floatLayer = GetOrCreateFloatLayer(unit);
        if (floatLayer == null)
        {
            return null;
        }

        Vector2 anchor = ResolveUnitScreenAnchor(unit);
        // A lifeTicks of zero or less falls back to 60.
        int resolvedLifeTicks = lifeTicks > 0 ? lifeTicks : SKILL_TIP_LIFE_TICKS;
        OfficialBattleSkillTip tip = OfficialSkinPresets.InstantiateKit<OfficialBattleSkillTip>("res://client/scripts/ui/official_kit/OfficialBattleSkillTip.tscn", "OfficialBattleSkillTip");
        tip.Configure(text);
        tip.ZIndex = 1000;
        tip.ZAsRelative = false;
        // ZAsRelative is false, so ZIndex 1000 is absolute; moving the tip to the last child also
        // draws it above earlier siblings.
        floatLayer.AddChild(tip);
        floatLayer.MoveChild(tip, -1);
        tip.StartPlayback(
            anchor,
            resolvedLifeTicks,
            startUsec,
            speedMultiplier,
            true,
            4,
            10,
            18f,
            expireAtUsec);
        // Registered only after the tip is in the tree, so its later TreeExited can remove it from
        // the queue.
        EnqueuePerUnitTip(unit.GetInstanceId(), tip, tip.SetStackOffsetY);
        ClientDiag.V($"[BattleFloat.SKILL_TIP] unit={unit.UnitName} text='{text}' anchor={anchor} life={resolvedLifeTicks}");
        return tip;
    }

    public static OfficialBattleGraphicFontTip SpawnGraphicFontTip(
        BattleUnitEntity unit,
        string text,
        BattleGraphicTipTone tone = BattleGraphicTipTone.Neutral,
        int lifeTicks = SKILL_TIP_LIFE_TICKS,
        ulong expireAtUsec = 0,
        ulong startUsec = 0,
        float speedMultiplier = 1f)
    {
        if (unit == null || !GodotObject.IsInstanceValid(unit) || !unit.IsInsideTree())
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        CanvasLayer floatLayer = GetOrCreateFloatLayer(unit);
        if (floatLayer == null)
        {
            return null;
        }

        Vector2 anchor = ResolveUnitScreenAnchor(unit);
        int resolvedLifeTicks = lifeTicks > 0 ? lifeTicks : SKILL_TIP_LIFE_TICKS;
        OfficialBattleGraphicFontTip tip = OfficialSkinPresets.InstantiateKit<OfficialBattleGraphicFontTip>("res://client/scripts/ui/official_kit/OfficialBattleGraphicFontTip.tscn", "OfficialBattleGraphicFontTip");
        tip.Configure(text, tone);
        // 1002 puts graphic-font tips above skill tips at 1000.
        tip.ZIndex = 1002;
        tip.ZAsRelative = false;
        floatLayer.AddChild(tip);
        floatLayer.MoveChild(tip, -1);
        tip.StartPlayback(
            anchor,
            resolvedLifeTicks,
            startUsec,
            speedMultiplier,
            true,
            8,
            10,
            30f,
            expireAtUsec);
        EnqueuePerUnitTip(unit.GetInstanceId(), tip, tip.SetStackOffsetY);
        ClientDiag.V($"[BattleFloat.GRAPHIC_TIP] unit={unit.UnitName} text='{text}' tone={tone} anchor={anchor} life={resolvedLifeTicks}");
        return tip;
    }

    public static OfficialRichText MakeSkillTipRich(string text, int outlineSize = 2, float outlineAlpha = 1f)
    {
        int safeOutline = Math.Max(0, outlineSize);
        // Alpha is clamped, then scaled to a byte: 0.2 gives 51, and 1.5 clamps to 1, giving 255.
        int alphaByte = Mathf.RoundToInt(Mathf.Clamp(outlineAlpha, 0f, 1f) * 255f);
        var label = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "SkillTipRich");
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        label.Interactive = false;
        label.SingleLine = true;
        label.AutoWidth = true;
        label.FontPath = OfficialBattleSkillTip.ResolveSkillTipFontPath();
        label.FontSize = 18;
        label.DefaultColorRgb = 0xFFFFFF;
        label.EdgeColorRgb = 0x184A;
        label.EdgeLen = safeOutline;
        label.ContentText = text ?? string.Empty;
        // Only a translucent outline needs the Ready handler; it reapplies the outline through
        // Display with the alpha byte, and the null-conditional skips it when Display is null.
        if (alphaByte < 255)
        {
            label.Ready += () =>
            {
                label.Display?.SetOutline(OfficialKitAssets.Rgb(0x184A, alphaByte), safeOutline);
            };
        }

        return label;
    }

    private static void EnqueuePerUnitTip(ulong unitKey, Control node, Action<float> applyStackOffsetY)
    {
        if (!UnitTipQueues.TryGetValue(unitKey, out List<QueuedTip> queue))
        {
            queue = [];
            UnitTipQueues[unitKey] = queue;
        }

        // Pruning first keeps freed or pending-deletion tips from counting toward the cap of five.
        PruneQueue(queue);
        // Evicts from the front until there is room, so a sixth tip frees the oldest; that node's
        // own TreeExited handler later finds nothing left to remove.
        while (queue.Count >= MAX_ACTIVE_TIPS_PER_UNIT)
        {
            QueuedTip oldest = queue[0];
            queue.RemoveAt(0);
            if (GodotObject.IsInstanceValid(oldest.Node) && !oldest.Node.IsQueuedForDeletion())
            {
                oldest.Node.QueueFree();
            }
        }

        queue.Add(new QueuedTip(node, applyStackOffsetY));
        RelayoutUnitQueue(queue);
        // The handler looks the queue up again by key instead of using the captured list, because
        // the entry may have been removed and recreated in the meantime. It also drops entries
        // that are no longer valid.
        node.TreeExited += () =>
        {
            if (!UnitTipQueues.TryGetValue(unitKey, out List<QueuedTip> q))
            {
                return;
            }

            q.RemoveAll(item => item.Node == node || !GodotObject.IsInstanceValid(item.Node));
            if (q.Count == 0)
            {
                UnitTipQueues.Remove(unitKey);
            }
            else
            {
                RelayoutUnitQueue(q);
            }
        };
    }

    private static void PruneQueue(List<QueuedTip> queue)
    {
        // Walking backwards keeps RemoveAt from shifting entries that are still to be checked.
        for (int i = queue.Count - 1; i >= 0; i--)
        {
            Control node = queue[i].Node;
            if (node == null || !GodotObject.IsInstanceValid(node) || node.IsQueuedForDeletion())
            {
                queue.RemoveAt(i);
            }
        }
    }

    private static void RelayoutUnitQueue(List<QueuedTip> queue)
    {
        int count = queue.Count;
        for (int i = 0; i < count; i++)
        {
            // The newest tip, last in the list, gets index 0 and stays at the anchor; each older
            // tip moves one step up.
            int stackIndexFromNewest = count - 1 - i;
            queue[i].ApplyStackOffsetY(-PER_UNIT_STACK_STEP_Y * stackIndexFromNewest);
        }
    }

    /// <summary>
    /// Pairs a tip with its own offset setter so one queue can hold both tip types.
    /// </summary>
    private sealed record QueuedTip(Control Node, Action<float> ApplyStackOffsetY);
}
