/*
 * Waits for typing in a LineEdit to pause, then raises OnSearch with the text; the clear button
 * and Clear() raise it at once with an empty string. OnTextChanged stores the query, resets the
 * timer and turns on per-frame processing. _Process then adds elapsed time, fires once
 * DebounceSeconds is reached, and turns processing off again.
 */
using System;
using Godot;

public partial class ClassicSearchBox : Control
{
    [Export] public string Placeholder { get; set; } = "搜索...";
    [Export] public double DebounceSeconds { get; set; } = 0.3;

    public event Action<string> OnSearch;

    private LineEdit _edit;
    private Button _clearBtn;
    private double _debounceTime;
    private string _pendingQuery;
    private bool _hasPending;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        if (CustomMinimumSize == Vector2.Zero) CustomMinimumSize = new Vector2(250, 28);
        if (Size == Vector2.Zero) Size = CustomMinimumSize;

        _edit = new LineEdit { PlaceholderText = Placeholder, MouseFilter = MouseFilterEnum.Stop };
        _edit.SetAnchorsPreset(LayoutPreset.FullRect);
        _edit.OffsetRight = -28;
        ClassicPanelTemplate.StyleInput(_edit);
        AddChild(_edit);

        _clearBtn = new Button { Text = "×", MouseFilter = MouseFilterEnum.Stop, CustomMinimumSize = new Vector2(24, 24) };
        _clearBtn.SetAnchorsPreset(LayoutPreset.RightWide);
        _clearBtn.OffsetLeft = -28; _clearBtn.OffsetRight = -4;
        _clearBtn.OffsetTop = 2; _clearBtn.OffsetBottom = -2;
        _clearBtn.AddThemeColorOverride("font_color", ClassicColorRules.ACCENT_BD);
        // Dropping the pending flag stops a query typed just before from firing after the empty
        // search. Setting Text in code does not emit TextChanged, so only the direct call
        // searches.
        _clearBtn.Pressed += () => { _hasPending = false; _edit.Text = ""; TriggerSearch(""); };
        AddChild(_clearBtn);

        _edit.TextChanged += OnTextChanged;
        GameLog.D($"[ClassicSearchBox] _Ready · debounce={DebounceSeconds}s");
    }

    private void OnTextChanged(string text)
    {
        _pendingQuery = text;
        _hasPending = true;
        // Each keystroke restarts the count, so the search fires DebounceSeconds after the last
        // edit, not the first.
        _debounceTime = 0;
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        if (!_hasPending) { SetProcess(false); return; }
        _debounceTime += delta;
        if (_debounceTime >= DebounceSeconds)
        {
            _hasPending = false;
            TriggerSearch(_pendingQuery);
            SetProcess(false);
        }
    }

    private void TriggerSearch(string q)
    {
        GameLog.D($"[ClassicSearchBox] Search · '{q}'");
        OnSearch?.Invoke(q);
    }

    public void Clear()
    {
        _edit.Text = "";
        TriggerSearch("");
    }
}
