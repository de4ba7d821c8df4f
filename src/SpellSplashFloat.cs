using System;
using Godot;

/// <summary>
/// 【法术打击目标飘字】
///
/// 目标受击时用数字纹理拼出伤害数值，从目标头顶弹出。
/// sideIndex 决定飘字落到目标两侧的哪个位置。
///
/// 阶段式飘动：
///   0.15s 弹出（从头顶上方落到锚点）/
///   0.25s 横向移到侧位（easeOutBack 微回弹）/
///   静止悬停 /
///   0.10s 淡出后销毁
/// </summary>
public partial class SpellSplashFloat : Node2D
{
    /// <summary>数字纹理高度收缩的像素值。</summary>
    private const float SHRINK_PX = 2f;

    /// <summary>侧位首档 X 偏移 px。</summary>
    private const float BASE_OFFSET_X = 55f;

    /// <summary>每多一档侧位递增的 X 偏移 px。</summary>
    private const float STEP_OFFSET_X = 30f;

    /// <summary>侧位 Y 偏移 px。</summary>
    private const float OFFSET_Y = 30f;

    /// <summary>飘字 Y 锚点 = unit.GlobalPosition + (0, ANCHOR_Y)。</summary>
    private const float ANCHOR_Y = -35f;

    /// <summary>静态 spawn 入口：
    /// unit 目标节点 / amount 飘字数值 / sideIndex 侧位序号 /
    /// mainAmount 主数值（仅用于日志）/ isCrit 是否暴击（暴击用暴击数字纹理、寿命更长）。</summary>
    public static void Spawn(BattleUnitEntity unit, int amount, int sideIndex, int mainAmount = 0, bool isCrit = false)
    {
        if (unit == null || !GodotObject.IsInstanceValid(unit))
        {
            GameLog.D("[SpellSplashFloat] unit null/invalid 早 return");
            return;
        }

        // 数字纹理：暴击用暴击数字表，非暴击用普通伤害数字表
        ImageTexture[] texs = isCrit ? DamageFloatDisplay.GetCritDigitTextures() : DamageFloatDisplay.GetDamageDigitTextures();
        // Needs ten entries, one per digit 0-9; slot 0 is also the size reference for every digit
        // below.
        if (texs == null || texs.Length < 10 || texs[0] == null)
        {
            GameLog.D($"[SpellSplashFloat] 数字纹理未加载(isCrit={isCrit}) → 降级不显小字 · amount={amount}");
            return;
        }

        Node2D parent = unit.GetParent() as Node2D;
        if (parent == null)
        {
            GameLog.D($"[SpellSplashFloat] unit.GetParent 非 Node2D 早 return · unit={unit.UnitName}");
            return;
        }

        var fly = new SpellSplashFloat();

        // 缩放：纹理高度收缩 SHRINK_PX 像素后的比例，各数字居中排开
        ImageTexture t18 = texs[0];
        float damageTexH = t18.GetHeight();
        // Shrinks glyph height by SHRINK_PX; a 20px texture scales by 18/20 = 0.9. Textures no
        // taller than 2px keep scale 1 so the factor never reaches zero or goes negative.
        float scale = damageTexH > SHRINK_PX ? (damageTexH - SHRINK_PX) / damageTexH : 1f;
        // Zero and negative amounts show as "1", so a minus sign never reaches the digit lookup.
        string numStr = Math.Max(1, amount).ToString();
        float digitW = t18.GetWidth() * scale;
        float totalW = numStr.Length * digitW;
        for (int ci = 0; ci < numStr.Length; ci++)
        {
            int d = numStr[ci] - '0';
            // Skips characters outside 0-9 and missing digit textures, but keeps their slot, so
            // the remaining digits stay in place.
            if (d < 0 || d > 9 || texs[d] == null) continue;
            var spr = new Sprite2D
            {
                Texture = texs[d],
                Scale = new Vector2(scale, scale),
                Centered = true,
                Position = new Vector2(ci * digitW - totalW / 2f + digitW / 2f, 0),
            };
            fly.AddChild(spr);
        }

        // 锚点在 unit 头顶，使用绝对 ZIndex=1001 显示在上层
        Vector2 basePos = unit.GlobalPosition + new Vector2(0, ANCHOR_Y);
        fly.Position = basePos;
        fly.ZIndex = 1001;
        // Absolute Z so the number draws at 1001 whatever the parent's Z is.
        fly.ZAsRelative = false;

        parent.AddChild(fly);
        // Last child draws after its siblings at the same Z.
        parent.MoveChild(fly, -1);

        // 寿命（秒）：暴击 65/60，普通 60/60
        float lifetime = (isCrit ? 65f : 60f) / 60f;

        // Animation starts only after the node is in the tree, because the tween is created from
        // this node.
        fly.Animate(basePos, sideIndex, lifetime);

        GameLog.D($"[SpellSplashFloat] spawn unit={unit.UnitName} amount={amount} mainAmount={mainAmount} isCrit={isCrit} sideIndex={sideIndex} 寿命={lifetime:F2}s(主红字恒1.0s)");
    }

    private void Animate(Vector2 basePos, int sideIndex, float lifetime)
    {
        // 阶段 A（0.15s easeOutCubic）：从头顶上方弹到锚点
        // 阶段 B（0.25s easeOutBack）：横移到侧位 + 微回弹
        // 阶段 C：静止悬停（寿命减去其余阶段，至少 0.05s）
        // 阶段 D（0.10s）：淡出销毁
        //
        // 侧位：sideIndex % 4 决定方向（0/3 向左、1/2 向右；0/1 向上、2/3 向下），
        //       sideIndex / 4 决定 X 偏移档位
        int quir = sideIndex / 4;
        // Worked example: sideIndex 5 gives tier 1, sub 1, so it moves right and up with X offset
        // 55+30 = 85. Negative indices give negative remainders, which fall into the right/down
        // branches.
        int sub = sideIndex % 4;
        float sideX = (sub == 0 || sub == 3) ? -1f : 1f;
        float finalY = (sub == 0 || sub == 1) ? -1f : 1f;

        float offsetMagX = BASE_OFFSET_X + quir * STEP_OFFSET_X;
        Vector2 finalPos = basePos + new Vector2(sideX * offsetMagX, finalY * OFFSET_Y);

        float phaseAIn = 0.15f;   // 弹出时间 0.15s
        float phaseBIn = 0.25f;   // 横移时间 0.25s
        // Hover time fills the rest of the lifetime after the 0.15+0.25+0.10 fixed phases: normal
        // 1.0s leaves 0.50s, crit ~1.083s leaves ~0.58s. It never drops below 0.05s.
        float stayWindow = Math.Max(0.05f, lifetime - phaseAIn - phaseBIn - 0.10f);

        var t = CreateTween();
        // 初始位置 = basePos 向上偏 18 像素
        Position = basePos + new Vector2(0, -18);

        // 阶段 A：弹出动画（位置 Y 从 -18 → basePos Y · easeOutCubic · 快速上升减速）
        t.TweenProperty(this, "position", basePos, phaseAIn)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);

        // 阶段 B：横移到最终位置 + 微回弹（easeOutBack）
        t.TweenProperty(this, "position", finalPos, phaseBIn)
            .SetTrans(Tween.TransitionType.Back)
            .SetEase(Tween.EaseType.Out);

        // 阶段 C：静止悬停
        t.TweenInterval(stayWindow);

        // 阶段 D：淡出销毁
        t.TweenProperty(this, "modulate:a", 0.0, 0.10);

        // Freed only after the fade, so the node never disappears while still visible.
        t.TweenCallback(Callable.From(QueueFree));
    }
}
