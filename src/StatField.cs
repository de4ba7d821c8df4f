using Godot;

// 属性字段行的描述数据：名称、取值、类型、提交/增减回调、值颜色与宽度。
public sealed record StatField(
    string Label,
    System.Func<string> Value = null,
    StatFieldKind Kind = StatFieldKind.ReadOnly,
    System.Action<string> OnCommit = null,
    System.Action OnInc = null,
    System.Action OnDec = null,
    Color? ValueColor = default,
    System.Func<Color?> ValueColorFn = null,
    int ValueWidth = 80,
    int LabelWidth = 90,
    bool Expand = false);
