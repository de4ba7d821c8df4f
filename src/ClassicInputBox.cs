/*
 * Wraps a full-rect LineEdit styled by ClassicPanelTemplate. The exported MaxLength, Placeholder
 * and Text are copied into it once in _Ready, and Text is kept mirrored from user edits. The
 * edit's change and submit signals are forwarded as events.
 */
using System;
using Godot;

/// <summary>
/// 经典输入框。复用 ClassicPanelTemplate 的面板底色 + 圆角输入框样式。
/// </summary>
public partial class ClassicInputBox : Control
{
    [Export] public int MaxLength { get; set; } = 120;
    [Export] public string Placeholder { get; set; } = "";
    [Export] public string Text { get; set; } = "";

    LineEdit _edit;

    public event Action<string> OnTextChanged;
    public event Action<string> OnSubmit;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        _edit = new LineEdit
        {
            MaxLength = MaxLength,
            PlaceholderText = Placeholder,
            Text = Text,
            MouseFilter = MouseFilterEnum.Stop,
        };
        _edit.SetAnchorsPreset(LayoutPreset.FullRect);
        ClassicPanelTemplate.StyleInput(_edit);
        AddChild(_edit);

        // Text only follows the edit; assigning Text after _Ready does not update the field.
        _edit.TextChanged += (t) => { Text = t; OnTextChanged?.Invoke(t); };
        _edit.TextSubmitted += (t) => OnSubmit?.Invoke(t);

        GameLog.D($"[ClassicInputBox] _Ready · maxLen={MaxLength}");
    }

    public void Clear()
    {
        // Must run after _Ready. Setting LineEdit text in code does not emit TextChanged, so Text
        // is reset by hand.
        _edit.Text = "";
        Text = "";
    }
}
