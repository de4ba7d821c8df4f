/*
 * Builds uniform label-and-value rows inside a Godot VBox from section descriptions and keeps a
 * binding so values can be refreshed without rebuilding. Fill clears the parent and lays out each
 * section either as a custom widget or as one or more columns of fields. It passes each field to
 * BuildField, which adds read-only, stepper, editable or button rows. Only read-only and stepper
 * chips go into the returned TableBinding, whose value and colour callbacks RefreshValues re-reads
 * later. A new Fill replaces the nodes, so chips held by an old binding are skipped once freed.
 */
using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// 统一卡片语言基建 · 同质表格原语。
/// 本组件是所有属性/数值类面板的行语言唯一来源；面板方只描述字段，不自建行。
/// 不依赖任何玩法单例（纯 UI 原语）；字段回调由面板方注入。
/// </summary>
public static class StatTableRenderer
{
    /// <summary>
    /// 渲染表格本体（从顶行起紧贴），返回绑定集（用于 RefreshValues）。
    /// sections: 有序段落；goldLineBetween: 相邻段落间是否插金线分隔。
    /// 每次调用都清空 parent 旧子节点（切页重绘用）。
    /// </summary>
    public static TableBinding Fill(VBoxContainer parent, StatSection[] sections, bool goldLineBetween = true)
    {
        var binding = new TableBinding();
        if (parent == null || sections == null) return binding;

        // 清空旧节点（切页 Fill 重绘）
        foreach (var c in parent.GetChildren())
        {
            // Detaching before QueueFree takes old rows out of the layout at once, since the
            // actual free happens later.
            parent.RemoveChild(c);
            c.QueueFree();
        }

        for (int i = 0; i < sections.Length; i++)
        {
            var sec = sections[i];
            // The gold line goes between sections only, never before the first.
            if (i > 0 && goldLineBetween)
                parent.AddChild(ClassicPanelTemplate.GoldLine());

            // A custom section skips title and fields, and a null widget adds nothing.
            if (sec.CustomWidget != null)
            {
                // 非表格内容（如货币行）：直接嵌 VBox，保持原生观感
                var custom = sec.CustomWidget();
                if (custom != null) parent.AddChild(custom);
                continue;
            }

            // 每段是 parent 下一个子 VBox（经 Section 工厂，带名牌）
            var col = ClassicPanelTemplate.Section(parent, sec.Title ?? "Section");
            // 段标题（如果有）再留一行小标题
            if (!string.IsNullOrEmpty(sec.Title))
            {
                col.AddChild(ClassicText.Label(sec.Title, 16));
            }

            var fields = sec.Fields ?? Array.Empty<StatField>();
            // A Columns value of zero or less counts as one column.
            int cols = Math.Max(1, sec.Columns);
            if (cols == 1)
            {
                foreach (var f in fields) BuildField(col, f, binding);
                continue;
            }

            // 多列模式：HBox 容纳 N 列；字段按顺序分配（列优先）
            var multi = ClassicPanelTemplate.HBox();
            multi.MouseFilter = Control.MouseFilterEnum.Ignore; // 只容纳列容器，不拦截鼠标
            ClassicPanelTemplate.ApplyConstant(multi, "separation", 12);
            col.AddChild(multi);

            var colBoxes = new VBoxContainer[cols];
            for (int cj = 0; cj < cols; cj++)
                colBoxes[cj] = ClassicPanelTemplate.Col(multi, $"Col{cj}");

            // Fields fill columns top to bottom. Example: 7 fields in 3 columns give rowsPer 3, so
            // fields 0–2 go to column 0, 3–5 to column 1 and 6 to column 2; Min clamps the index
            // to the last column.
            int rowsPer = (int)Math.Ceiling(fields.Length / (double)cols);
            for (int j = 0; j < fields.Length; j++)
            {
                int colIdx = Math.Min(j / rowsPer, cols - 1);
                BuildField(colBoxes[colIdx], fields[j], binding);
            }
        }

        return binding;
    }

    /// <summary>
    /// 单行：基础模板的唯一入口。
    /// </summary>
    static HBoxContainer UniformRow(VBoxContainer col)
    {
        HBoxContainer row = ClassicPanelTemplate.Row(col);
        row.CustomMinimumSize = new Vector2(0, 26);
        row.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        return row;
    }

    static void BuildField(VBoxContainer col, StatField f, TableBinding binding = null)
    {
        switch (f.Kind)
        {
            case StatFieldKind.ReadOnly:
            {
                var row = UniformRow(col);
                row.AddChild(ClassicText.Label(f.Label, 16, HorizontalAlignment.Left, f.LabelWidth));
                var chip = ClassicPanelTemplate.MakeChip(f.Value?.Invoke() ?? "", f.ValueWidth, f.Expand);
                // ValueColorFn 优先，否则退到恒定 ValueColor
                var colorNow = f.ValueColorFn?.Invoke();
                // A colour from ValueColorFn wins over the fixed ValueColor; with neither, the
                // chip keeps its default colour.
                Color? cr = (colorNow != null) ? colorNow : f.ValueColor;
                if (cr != null) chip.TextColor = cr.Value;
                row.AddChild(chip);
                if (binding != null) binding.Add(chip, f);
                break;
            }
            case StatFieldKind.Stepper:
            {
                var row = UniformRow(col);
                row.AddChild(ClassicText.Label(f.Label, 16, HorizontalAlignment.Left, f.LabelWidth));
                var chip = ClassicPanelTemplate.MakeChip(f.Value?.Invoke() ?? "", f.ValueWidth, f.Expand);
                var colorNow = f.ValueColorFn?.Invoke();
                Color? cr = (colorNow != null) ? colorNow : f.ValueColor;
                if (cr != null) chip.TextColor = cr.Value;
                row.AddChild(chip);
                binding?.Add(chip, f);
                if (f.OnInc != null)
                {
                    var plus = ClassicPanelTemplate.SmallBtn("+");
                    plus.Pressed += () => f.OnInc();
                    row.AddChild(plus);
                }
                if (f.OnDec != null)
                {
                    var minus = ClassicPanelTemplate.SmallBtn("−");
                    minus.Pressed += () => f.OnDec();
                    row.AddChild(minus);
                }
                break;
            }
            // Editable and button rows are not added to the binding, so RefreshValues never
            // updates them.
            case StatFieldKind.Editable:
            {
                var row = UniformRow(col);
                row.AddChild(ClassicText.Label(f.Label, 16, HorizontalAlignment.Left, f.LabelWidth));
                var le = new LineEdit
                {
                    Text = f.Value?.Invoke() ?? "",
                    CustomMinimumSize = new Vector2(f.ValueWidth, 0),
                    SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
                };
                ClassicPanelTemplate.StyleInput(le);
                // Pressing Enter and losing focus both commit, so one edit can reach OnCommit
                // twice.
                le.TextSubmitted += (string t) => f.OnCommit?.Invoke(t);
                le.FocusExited += () => f.OnCommit?.Invoke(le.Text);
                row.AddChild(le);
                break;
            }
            case StatFieldKind.Button:
            {
                var row = UniformRow(col);
                // Buttons reuse OnCommit and pass null as its argument.
                row.AddChild(ClassicPanelTemplate.MainBtn(f.Label, () => f.OnCommit?.Invoke(null)));
                break;
            }
        }
    }

    /// <summary>按绑定集刷新所有数值条目的文本与颜色。</summary>
    public static void RefreshValues(TableBinding binding)
    {
        if (binding == null) return;
        foreach (var (chip, field) in binding.Values)
        {
            // Chips freed by a later Fill are skipped rather than touched.
            if (chip == null || !GodotObject.IsInstanceValid(chip)) continue;
            chip.Text = field.Value?.Invoke() ?? "";
            var cr = field.ValueColorFn?.Invoke() ?? field.ValueColor;
            // Unlike the first build, a missing colour resets the chip to the default attribute
            // colour, which clears a colour set by an earlier refresh.
            chip.TextColor = cr ?? ClassicColorRules.ATTR_DEFAULT; // 允许清色
        }
    }
}

/// <summary>Fill 返回的绑定集：驱动刷新时扫全部数值条目 chip 与其 Field。</summary>
public sealed class TableBinding
{
    internal readonly List<(ValueChip chip, StatField field)> Values = new();

    internal void Add(ValueChip chip, StatField f)
    {
        // Null chips are ignored, so the refresh loop never receives one from here.
        if (chip != null) Values.Add((chip, f));
    }
}
