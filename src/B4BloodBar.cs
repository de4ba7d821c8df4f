/*
 * Draws a tiny floating battle bar centred horizontally on the node origin. The HP row is always
 * drawn first, and the MP, rage and SP rows follow only when enabled, each preceded by a 1 px
 * divider line. A white outline is drawn one pixel outside the stacked content. SetValues turns
 * raw values into 0..1 ratios and queues a redraw. Row visibility is read from BattleBarSettings
 * and ShowRage each time the bar is drawn, so ContentHeight and the drawn layout stay in step.
 */
using Godot;

/// 战斗超小浮动血条：与旧版一致，每个可见属性占一等高彩条；按需叠加仅内容扩大的白描边（不追加 +2 px 分隔槽）
public partial class B4BloodBar : Node2D
{
    // 颜色 - 战斗浮动的完整血/蓝/怒/体币视觉，避免把伤害 HP 条压成单格箭头
    private static readonly Color COLOR_HP = ClassicColorRules.VITAL_HP;
    private static readonly Color COLOR_MP = ClassicColorRules.VITAL_MP;
    private static readonly Color COLOR_RAGE = ClassicColorRules.VITAL_RAGE;
    private static readonly Color COLOR_SP = ClassicColorRules.TITLE;
    private static readonly Color COLOR_BG = ClassicColorRules.With(ClassicColorRules.BLACK, 0.85f);
    private static readonly Color COLOR_HP_CAP_GRAY = ClassicColorRules.HP_SEG_RECOVER;
    private static readonly Color COLOR_HP_MAX_GRAY = ClassicColorRules.HP_SEG_LOST;
    private static readonly Color COLOR_DIV = ClassicColorRules.With(ClassicColorRules.WHITE, 0.7f);
    private static readonly Color COLOR_OUTLINE = ClassicColorRules.With(ClassicColorRules.WHITE, 0.9f);

    // 尺寸
    private const int BAR_W = 40;
    private const int BAR_H = 4; // 每属性 4px 实体 + 1px 分隔(在分隔行绘制)
    private const int DIV_H = 1;

    public float HpRatio { get; set; } = 1f;
    public float HpCapRatio { get; set; } = 1f;
    public float MpRatio { get; set; } = 1f;
    public float RageRatio { get; set; }

    public float SpRatio { get; set; }
    public bool ShowRage { get; set; } = true;
    public bool EnemyMode { get; set; }

    public void SetValues(int hp, int maxHp, int mp, int maxMp, int rage, int maxRage, int sp, int maxSp,
        int hpCap = -1)
    {
        // A maxHp of zero or less gives an empty bar rather than dividing by zero, and the ratio
        // is clamped to 0..1.
        HpRatio = maxHp > 0 ? Mathf.Clamp(hp / (float)maxHp, 0f, 1f) : 0f;
        // The default hpCap of -1 means no cap, so the cap ratio becomes 1 and the lost-HP gray
        // stays hidden.
        int effectiveCap = hpCap < 0 ? maxHp : hpCap;
        HpCapRatio = maxHp > 0
            ? Mathf.Clamp(effectiveCap / (float)maxHp, 0f, 1f)
            : 0f;
        // Raising the cap to at least the HP ratio means the HP fill never extends past the
        // recoverable gray. For example, hp 30, maxHp 100 and hpCap 60 give red 0..12 px, recover
        // gray 12..24 px and lost gray 24..40 px.
        if (HpCapRatio < HpRatio)
            HpCapRatio = HpRatio;
        MpRatio = maxMp > 0 ? Mathf.Clamp(mp / (float)maxMp, 0f, 1f) : 0f;
        RageRatio = maxRage > 0 ? Mathf.Clamp(rage / (float)maxRage, 0f, 1f) : 0f;
        SpRatio = maxSp > 0 ? Mathf.Clamp(sp / (float)maxSp, 0f, 1f) : 0f;
        QueueRedraw();
    }

    bool MpVisible => BattleBarSettings.ShowMpBar;
    bool RageVisible => ShowRage && BattleBarSettings.ShowRageBar;
    bool SpVisible => BattleBarSettings.ShowSpBar;

    int VisibleRows
    {
        get
        {
            // HP always occupies one row, so the result is between 1 and 4.
            return 1 + (MpVisible ? 1 : 0) + (RageVisible ? 1 : 0) + (SpVisible ? 1 : 0);
        }
    }

    public float ContentHeight
    {
        get
        {
            // Rows stack with one divider pixel between them. With all four rows visible that is
            // 4*4+3 = 19 px. In EnemyMode the height is 4 px, or 0 when SP is hidden.
            return EnemyMode ? (SpVisible ? BAR_H : 0) : VisibleRows * BAR_H + (VisibleRows - 1);
        }
    }

    public override void _Draw()
    {
        // Enemy bars show only the SP row, with its own outline.
        if (EnemyMode)
        {
            if (!SpVisible)
                return;
            float ex = -(BAR_W / 2f);
            DrawBar(ex, 0, SpRatio, COLOR_SP);
            DrawRect(new Rect2(ex - 1, -1, BAR_W + 2, BAR_H + 2), COLOR_OUTLINE, false, 1f);
            return;
        }

        // Half of the 40 px width is -20, which centres the bar on the node position.
        float x = -(BAR_W / 2f);
        float y = 0f;
        DrawHpBar(x, y);
        y += BAR_H;
        if (MpVisible)
        {
            DrawDivider(x, y);
            y += 1;
            DrawBar(x, y, MpRatio, COLOR_MP);
            y += BAR_H;
        }

        if (RageVisible)
        {
            DrawDivider(x, y);
            y += 1;
            DrawBar(x, y, RageRatio, COLOR_RAGE);
            y += BAR_H;
        }

        if (SpVisible)
        {
            DrawDivider(x, y);
            y += 1;
            DrawBar(x, y, SpRatio, COLOR_SP);
            y += BAR_H;
        }

        float contentH = ContentHeight;
        // The outline is unfilled, spans y = -1 to contentH + 1, and is 1 px wider on each side
        // than the bars.
        DrawRect(new Rect2(x - 1, -1, BAR_W + 2, contentH + 2), COLOR_OUTLINE, false, 1f);
    }

    void DrawBar(float x, float y, float ratio, Color fill)
    {
        DrawRect(new Rect2(x, y, BAR_W, BAR_H), COLOR_BG);
        if (ratio > 0)
            DrawRect(new Rect2(x, y, BAR_W * ratio, BAR_H), fill);
    }

    /// <summary>
    /// The three layers are painted in order (lost gray, recover gray, HP colour), each drawn over
    /// the one before.
    /// </summary>
    void DrawHpBar(float x, float y)
    {
        DrawRect(new Rect2(x, y, BAR_W, BAR_H), COLOR_HP_MAX_GRAY);
        if (HpCapRatio > 0)
            DrawRect(new Rect2(x, y, BAR_W * HpCapRatio, BAR_H), COLOR_HP_CAP_GRAY);
        if (HpRatio > 0)
            DrawRect(new Rect2(x, y, BAR_W * HpRatio, BAR_H), COLOR_HP);
    }

    void DrawDivider(float x, float y)
    {
        DrawRect(new Rect2(x, y, BAR_W, 1), COLOR_DIV);
    }
}
