/*
 * Logs a panel's control tree with sizes and positions, then measures the empty space below its
 * lowest visible descendant. Check walks every descendant recursively and tracks the greatest
 * bottom edge measured from the panel's origin. It compares that edge with the panel's rendered
 * height and pushes a warning when the slack exceeds EMPTY_WARN_PX. Enabled turns the whole check
 * off, while Verbose only turns off the per-control lines.
 */
using Godot;
using System.Text;

/// <summary>
/// 布局健全性审计 · CHG-279 · ADR-047 衍生
/// Hug 纪律补充检查器:面板原型应"贴合声明的内容大小"(ADR-047)。
/// CHG-278 已修两处机械空区;本类为书签层兜底——将"面板被内容撑出远超内容的
/// 空区"从肉眼目检变为每次开书签自动报出的机械信号,防止回归。
/// 只检测、不纠正(非沙盒:不伪造内容、不改面板行为)。
/// 版式检查只走书签/截图路径,零 UX/帧开销。生产出货前在此一处关检测。
/// </summary>
public static class LayoutAudit
{
    // ─── CHG-279 · 生产开关 ───
    /// <summary>总开关。生产出货前置 false,关闭全部检测(窗口在场的书签截图路径零开销)。</summary>
    public static bool Enabled = true;
    /// <summary>是否打印逐控件树(书签诊断用,生产可关)。</summary>
    public static bool Verbose = true;

    /// <summary>底部留白告警阈值(px)。真实内容底应紧贴面板底 ±2px。</summary>
    public const int EMPTY_WARN_PX = 24;

    /// <summary>
    /// 审计一个已渲染(含文字 shaping)完成的 Classic 面板。
    /// 递归打印控件树 + 计算"声明高度 vs 内容实际底部"。
    /// 仅在检测到明显空区时 PushWarning;始终把树 + 指标写进日志。
    /// 零热路径开销:只在书签截图路径被调用一次。
    /// </summary>
    public static void Check(Control panel, string tag)
    {
        if (!Enabled || panel == null) return;
        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"[LayoutAudit] {tag} · panel render={panel.Size} decl={panel.CustomMinimumSize}");
        // Starting at zero means a panel with no visible, sized controls reports its full height
        // as slack.
        float maxBottom = 0f;
        Walk(panel, panel, 0, sb, ref maxBottom);

        // A 300px-tall panel with its deepest content bottom at 260 gives 40px of slack, which is
        // above 24, so the warning fires; overflowing children make slack negative.
        float slack = panel.Size.Y - maxBottom;
        sb.Append($"[LayoutAudit] {tag} · 内容底={maxBottom:F0} · panel高={panel.Size.Y:F0} · 底部留白={slack:F0}px");
        GameLog.D(sb.ToString());
        if (slack > EMPTY_WARN_PX)
        {
            GD.PushWarning($"[LayoutAudit] {tag} · 底部留白 {slack:F0}px > {EMPTY_WARN_PX}px · 未贴合内容(沿 ADR-047 Hug 纪律)");
        }
    }

    /// <summary>
    /// 递归遍历子节点;非 Control 节点不计深度、继续向下遍历。
    /// </summary>
    private static void Walk(Control root, Node node, int depth, StringBuilder sb, ref float maxBottom)
    {
        foreach (Node child in node.GetChildren(false))
        {
            if (child is Control c)
            {
                // 相对面板原点(GlobalPosition 为逻辑像素)
                Vector2 off = c.GlobalPosition - root.GlobalPosition;
                // Offsets are global differences, so deeply nested controls are measured against
                // the panel, not their parent.
                float bottom = off.Y + c.Size.Y;
                // 可见控件参与底部计算(隐藏控件排除)
                if (c.Visible && c.Size.Y > 0f) maxBottom = Mathf.Max(maxBottom, bottom);
                if (Verbose)
                {
                    string ind = new string(' ', depth * 2);
                    sb.AppendLine($"  {ind}[{c.GetType().Name}] {c.Name} decl={c.CustomMinimumSize} render={c.Size} pos={off:F0}");
                }
                Walk(root, c, depth + 1, sb, ref maxBottom);
            }
            else
            {
                // Non-Control nodes pass through at the same depth so that their Control children
                // are still measured and indented like siblings.
                Walk(root, child, depth, sb, ref maxBottom);
            }
        }
    }
}
