/*
 * Builds a checkbox with a text label. Init sizes a toggle Button from the "checkbox" asset
 * schema, puts a body-text Label beside it, and returns the control itself for chaining. The
 * control's own _pressed flag holds the state. A click flips it through ButtonPressed, which
 * copies it onto the inner button and emits Toggled only when the value actually changes.
 * Disabled, Text and SetTextColor pass through to the child nodes and do nothing before Init.
 */
using System.Text.Json;
using Godot;

/// <summary>
/// 仙侠 checkbox - 多选带勾/叉
/// 用 HBoxContainer 包 Button(check box) + Label
/// 用法:
///   var cb = new ClassicCheckBox().Init("自动战斗");
///   cb.Toggled += (b) => ...;
/// </summary>
public partial class ClassicCheckBox : HBoxContainer
{
    [Signal] public delegate void ToggledEventHandler(bool pressed);

    private Button _box;
    private Label _text;
    private bool _pressed;

    public ClassicCheckBox Init(string label)
    {
        // The container ignores the mouse, so clicks are taken only by the box, which is set to
        // Stop below.
        MouseFilter = Control.MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
        AddThemeConstantOverride("separation", 4);
        JsonElement schemaButton = ClassicPanelTemplate.NativeClassicAsset("checkbox");
        int width = schemaButton.GetProperty("width").GetInt32();
        int height = schemaButton.GetProperty("height").GetInt32();

        _box = new Button { Text = "", ToggleMode = true };
        _box.MouseFilter = Control.MouseFilterEnum.Stop;
        _box.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _box.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _box.CustomMinimumSize = new Vector2(width, height);
        _box.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        ClassicPanelTemplate.BindNativeClassicButton(_box, "checkbox");

        _text = ClassicText.Body(label);
        _text.SizeFlagsVertical = SizeFlags.ShrinkCenter;

        AddChild(_box);
        AddChild(_text);

        // The click flips _pressed rather than reading the button's own state, so _pressed stays
        // the one source of truth. For example, if _pressed is false, a click sets it to true and
        // emits Toggled(true).
        _box.Pressed += () =>
        {
            ButtonPressed = !_pressed;
        };
        return this;
    }


    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            // Comparing before the write means that setting the same value again emits nothing.
            bool changed = _pressed != value;
            SetPressedNoSignal(value);
            if (changed) EmitSignal(SignalName.Toggled, value);
        }
    }

    public void SetPressedNoSignal(bool v)
    {
        _pressed = v;
        // Before Init there is no box, so only _pressed is stored.
        if (_box != null) _box.ButtonPressed = v;
    }

    public bool Disabled
    {
        get => _box?.Disabled ?? false;
        set { if (_box != null) _box.Disabled = value; }
    }

    public string Text
    {
        get => _text?.Text ?? "";
        set { if (_text != null) _text.Text = value; }
    }

    public void SetTextColor(Color c) => _text?.AddThemeColorOverride("font_color", c);
}
