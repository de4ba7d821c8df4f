/*
 * Builds a search box from a background bar, a magnifier icon, a text input and a clear button,
 * plus a dropdown of suggestion rows filtered by the current text. _Ready fetches the children,
 * then RefreshSearchBox lays them out from BoxWidth and BoxHeight; the setters re-run layout only
 * after ready and outside a refresh. Typing moves from the input's ValueChanged into _text and
 * SearchChanged, and rebuilds the popup when suggestions exist. Submitting or picking a row closes
 * the popup and emits its own signal. While open, the popup is top-level, follows the box each
 * frame in _Process, and _Input closes it on Escape or an outside click.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 搜索框：背景 + 放大镜 + 输入 + 清除 + 建议下拉。
/// </summary>
[GlobalClass]
public partial class OfficialSearchBox : Control, IOfficialInteractiveControl
{
    [Signal]
    public delegate void SearchChangedEventHandler(string text);

    [Signal]
    public delegate void SearchSubmittedEventHandler(string text);

    /// <summary>
    /// The index is the entry's position in the stored suggestion list, which has blank entries
    /// removed. It is not the row's position in the popup.
    /// </summary>
    [Signal]
    public delegate void SuggestionSelectedEventHandler(int index, string text);

    private OfficialNineSlice _bgBar;
    private OfficialNineSlice _searchIcon;
    private OfficialInput _input;
    private OfficialButton _clearBtn;
    private OfficialNineSlice _popupPanel;
    private readonly List<string> _allSuggestions = new();
    /// <summary>
    /// Pairs each shown entry with its position in _allSuggestions, so row i of the popup maps back
    /// to that stored index.
    /// </summary>
    private readonly List<(int Index, string Text)> _filteredSuggestions = new();
    /// <summary>
    /// Rows are created on demand and never freed. Rows beyond the current match count are only
    /// hidden.
    /// </summary>
    private readonly List<OfficialButton> _rowPool = new();

    /// <summary>
    /// Set while this class writes _text into the input, so OnInputValueChanged ignores that echo
    /// and emits no SearchChanged.
    /// </summary>
    private bool _syncingInput;
    private bool _readyDone;
    /// <summary>
    /// Keeps RefreshSearchBox from re-entering itself.
    /// </summary>
    private bool _inRefresh;

    public bool BlocksRightClickClose => true;

    private string _text = "";
    [Export] public string Text
    {
        get => _text;
        // Assigning Text never emits SearchChanged; call SetText with emitChanged for that.
        set => SetText(value, emitChanged: false);
    }

    private string _placeholderText = "输入关键字搜索...";
    [Export] public string PlaceholderText
    {
        get => _placeholderText;
        set
        {
            // Null is stored as empty, and an unchanged value returns early so no relayout
            // happens.
            var v = value ?? "";
            if (_placeholderText == v)
            {
                return;
            }

            _placeholderText = v;
            if (_readyDone && !_inRefresh)
            {
                RefreshSearchBox();
            }
        }
    }

    private float _boxWidth = 228f;
    [Export] public float BoxWidth
    {
        get => _boxWidth;
        set
        {
            // An approximate comparison, so tiny float differences do not trigger a relayout.
            if (Mathf.IsEqualApprox(_boxWidth, value))
            {
                return;
            }

            _boxWidth = value;
            if (_readyDone && !_inRefresh)
            {
                RefreshSearchBox();
            }
        }
    }

    private float _boxHeight = 28f;
    [Export] public float BoxHeight
    {
        get => _boxHeight;
        set
        {
            if (Mathf.IsEqualApprox(_boxHeight, value))
            {
                return;
            }

            _boxHeight = value;
            if (_readyDone && !_inRefresh)
            {
                RefreshSearchBox();
            }
        }
    }

    private bool _autoFilterSuggestions = true;
    [Export] public bool AutoFilterSuggestions
    {
        get => _autoFilterSuggestions;
        // No refresh here; the new mode applies on the next popup rebuild.
        set => _autoFilterSuggestions = value;
    }

    private int _maxVisibleSuggestions = 5;
    [Export] public int MaxVisibleSuggestions
    {
        get => _maxVisibleSuggestions;
        // Clamped to at least 1, so 0 or -3 is stored as 1.
        set => _maxVisibleSuggestions = Math.Max(1, value);
    }

    public bool IsPopupOpen => _popupPanel != null && _popupPanel.Visible;
    public OfficialInput InputControl => _input;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        EnsureChildren();
        // Must be set before RefreshSearchBox, which returns at once while this flag is false.
        _readyDone = true;
        RefreshSearchBox();
    }

    public override void _Input(InputEvent @event)
    {
        if (_popupPanel == null || !_popupPanel.Visible)
        {
            return;
        }

        if (@event is InputEventKey key && key.Pressed && key.Keycode == Key.Escape)
        {
            CloseSuggestions();
            return;
        }

        if (@event is InputEventMouseButton mb && mb.Pressed)
        {
            // Both rectangles are in global coordinates because the open popup is top-level. A
            // press inside either one keeps the popup open, so row buttons still get their clicks.
            var searchRect = new Rect2(GlobalPosition, Size);
            var popupRect = new Rect2(_popupPanel.GlobalPosition, _popupPanel.Size);
            if (!searchRect.HasPoint(mb.GlobalPosition) && !popupRect.HasPoint(mb.GlobalPosition))
            {
                CloseSuggestions();
            }
        }
    }

    public void SetSuggestions(string[] suggestions)
    {
        // A null array arrives as a null list, which clears every stored suggestion.
        SetSuggestions(suggestions as IReadOnlyList<string>);
    }

    public void SetSuggestions(IReadOnlyList<string>? suggestions)
    {
        _allSuggestions.Clear();
        if (suggestions != null)
        {
            for (var i = 0; i < suggestions.Count; i++)
            {
                // Null, empty and whitespace entries are dropped. For example, ["a", "  ", "b"]
                // stores ["a", "b"], and picking "b" reports index 1.
                if (string.IsNullOrWhiteSpace(suggestions[i]))
                {
                    continue;
                }

                _allSuggestions.Add(suggestions[i]);
            }
        }

        // An open popup is refiltered at once; a closed one waits for focus, typing or
        // OpenSuggestions.
        if (_readyDone && IsPopupOpen)
        {
            RebuildFilteredPopup();
        }
    }

    public void SetText(string? text, bool emitChanged = false)
    {
        var next = text ?? "";
        // The comparison is ordinal, so a change only in letter case still counts as a change.
        var changed = !string.Equals(_text, next, StringComparison.Ordinal);
        _text = next;
        // Before ready, only _text is stored; RefreshSearchBox pushes it into the input later.
        if (_readyDone)
        {
            _syncingInput = true;
            _input.SetValue(_text);
            _syncingInput = false;
            _clearBtn.Visible = !string.IsNullOrEmpty(_text);
        }

        if (changed && emitChanged)
        {
            EmitSignal(SignalName.SearchChanged, _text);
        }
    }

    /// <summary>
    /// Unlike the Text setter, this emits SearchChanged by default, though only if the text was not
    /// already empty.
    /// </summary>
    public void Clear(bool emitChanged = true)
    {
        SetText("", emitChanged);
        CloseSuggestions();
    }

    public void OpenSuggestions()
    {
        // Filtering may still find no match, in which case RebuildFilteredPopup closes the popup.
        if (!_readyDone || _allSuggestions.Count == 0)
        {
            return;
        }

        RebuildFilteredPopup();
    }

    public void CloseSuggestions()
    {
        if (_popupPanel != null)
        {
            _popupPanel.Visible = false;
            // Restores the non-top-level state. Turning processing off stops the per-frame
            // repositioning.
            _popupPanel.TopLevel = false;
            _popupPanel.ZIndex = 0;
        }

        SetProcess(false);
    }

    public override void _Process(double delta)
    {
        if (_popupPanel == null || !_popupPanel.Visible)
        {
            SetProcess(false);
            return;
        }

        // The top-level popup does not follow its parent's visibility, so it is closed when the
        // box is hidden.
        if (!IsVisibleInTree())
        {
            CloseSuggestions();
            return;
        }

        // Uses the same offset as RebuildFilteredPopup: max(24, BoxHeight) + 2. A height of 28
        // places the popup 30 pixels below the box.
        _popupPanel.GlobalPosition = GlobalPosition + OfficialSkinPresets.Vec(0f, Math.Max(24f, _boxHeight) + 2f);
    }

    public override void _ExitTree()
    {
        CloseSuggestions();
        base._ExitTree();
    }

    private void EnsureChildren()
    {
        _bgBar = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "SearchBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _searchIcon = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "SearchIcon", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _input = OfficialSkinPresets.EnsureKitChild<OfficialInput>(this, "SearchInput", "res://client/scripts/ui/official_kit/OfficialInput.tscn");
        _clearBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "ClearBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        _popupPanel = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "SuggestionPopup", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _popupPanel.Visible = false;
        _popupPanel.ZIndex = 0;
        _popupPanel.BlockInput = true;

        _input.ValueChanged += OnInputValueChanged;
        _input.Submitted += OnInputSubmitted;
        // Without a single-line editor, focus does not open suggestions; only typing or
        // OpenSuggestions does.
        if (_input.SingleLineEditor != null)
        {
            _input.SingleLineEditor.FocusEntered += OnEditorFocusEntered;
        }

        _clearBtn.Activated += () => Clear();
    }

    public void RefreshSearchBox()
    {
        if (!_readyDone || _inRefresh)
        {
            return;
        }

        _inRefresh = true;

        // Sizes are floored at 132 by 24. For example, a BoxWidth of 100 still lays out 132 wide.
        var totalW = Math.Max(132f, _boxWidth);
        var totalH = Math.Max(24f, _boxHeight);

        _bgBar.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        _bgBar.StretchFlag = 3;
        _bgBar.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        OfficialSkinPresets.ApplyBox(_bgBar, 0f, 0f, totalW, totalH);
        _bgBar.RefreshVisual();

        const float iconW = 14f;
        const float iconH = 15f;
        _searchIcon.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/cef68ebca8e7441bd07ec04473043ffcb71239e5a0f22131cfbba6293f082725.sp@官服原始_20261027_ce:0x000016D6:860");
        _searchIcon.StretchFlag = 0;
        // Centers the icon vertically: with height 28, y = (28 - 15) / 2 = 6.5.
        OfficialSkinPresets.ApplyBox(_searchIcon, 8f, (totalH - iconH) * 0.5f, iconW, iconH);
        _searchIcon.RefreshVisual();

        const float clearSize = 20f;
        _clearBtn.StretchFlag = 0;
        // Right-aligns the button 4 pixels from the edge. At width 228 it sits at x = 204, y = 4.
        OfficialSkinPresets.ApplyBox(_clearBtn, totalW - clearSize - 4f, (totalH - clearSize) * 0.5f, clearSize, clearSize);
        _clearBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/f33a90d5d153868ddc96e2177016030fa9d7225bb7b0739ff2740056cfe43b73.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003B0:1708"));
        _clearBtn.Visible = !string.IsNullOrEmpty(_text);

        const float inputLeft = 26f;
        // The input starts past the icon and stops before the clear button with an 8-pixel gap. At
        // width 228 that is 228 - 26 - 20 - 8 = 174 pixels, floored at 48.
        var inputW = Math.Max(48f, totalW - inputLeft - clearSize - 8f);
        _input.BgFramePaths = Array.Empty<string>();
        _input.PlaceholderText = _placeholderText;
        _input.FontSize = 16;
        _input.ColorRgb = 0xF5EED8;
        OfficialSkinPresets.ApplyBox(_input, inputLeft, 0f, inputW, totalH);
        _syncingInput = true;
        _input.SetValue(_text);
        _syncingInput = false;
        _input.RefreshVisual();

        var baseSize = OfficialSkinPresets.Vec(totalW, totalH);
        // Setting both minimum size and size keeps containers from shrinking the box below its
        // laid-out area.
        CustomMinimumSize = baseSize;
        Size = baseSize;
        _inRefresh = false;
    }

    private void OnEditorFocusEntered()
    {
        if (_allSuggestions.Count > 0)
        {
            RebuildFilteredPopup();
        }
    }

    private void OnInputValueChanged(string nextText)
    {
        // Ignores values this class wrote itself during SetText or a refresh.
        if (_syncingInput)
        {
            return;
        }

        _text = nextText ?? "";
        _clearBtn.Visible = !string.IsNullOrEmpty(_text);
        EmitSignal(SignalName.SearchChanged, _text);
        if (_allSuggestions.Count > 0)
        {
            RebuildFilteredPopup();
        }
    }

    private void OnInputSubmitted(string submittedText)
    {
        // The submitted value replaces _text without comparison, and SearchSubmitted fires even
        // when the text is unchanged.
        _text = submittedText ?? "";
        CloseSuggestions();
        EmitSignal(SignalName.SearchSubmitted, _text);
    }

    private void RebuildFilteredPopup()
    {
        _filteredSuggestions.Clear();
        // Matching is a case-insensitive substring test on the trimmed text. For example, " sw "
        // matches "Sword" and "Longsword".
        var keyword = _text?.Trim() ?? "";
        for (var i = 0; i < _allSuggestions.Count; i++)
        {
            var item = _allSuggestions[i];
            // With filtering off or an empty keyword, entries are taken in order until the cap.
            if (_autoFilterSuggestions && !string.IsNullOrEmpty(keyword) && !item.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _filteredSuggestions.Add((i, item));
            // Stops at MaxVisibleSuggestions matches, which is 5 by default.
            if (_filteredSuggestions.Count >= Math.Max(1, _maxVisibleSuggestions))
            {
                break;
            }
        }

        // With no match, the popup closes instead of showing an empty panel.
        if (_filteredSuggestions.Count == 0)
        {
            CloseSuggestions();
            return;
        }

        EnsureRowPool(_filteredSuggestions.Count);

        const float rowH = 28f;
        const float padX = 6f;
        const float padY = 6f;
        var popupW = Math.Max(132f, _boxWidth);
        // Height is count * 28 + 12, so three rows give 96.
        var popupH = _filteredSuggestions.Count * rowH + padY * 2f;

        // As a top-level node the popup is placed in global coordinates, which is why ApplyBox
        // below receives GlobalPosition. ZIndex 500 and MoveToFront draw it above siblings.
        _popupPanel.TopLevel = true;
        _popupPanel.ZIndex = 500;
        _popupPanel.Visible = true;
        _popupPanel.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248");
        _popupPanel.StretchFlag = 3;
        _popupPanel.PatchMargins = OfficialSkinPresets.DarkInsetPanelPatch;
        OfficialSkinPresets.ApplyBox(_popupPanel, GlobalPosition.X, GlobalPosition.Y + Math.Max(24f, _boxHeight) + 2f, popupW, popupH);
        _popupPanel.RefreshVisual();
        _popupPanel.MoveToFront();
        // Turns on _Process so the popup keeps following the box while it is open.
        SetProcess(true);

        for (var i = 0; i < _rowPool.Count; i++)
        {
            var row = _rowPool[i];
            if (i >= _filteredSuggestions.Count)
            {
                row.Visible = false;
                continue;
            }

            row.Visible = true;
            row.StretchFlag = 3;
            row.PatchMargins = OfficialSkinPresets.BlueSecondaryButtonPatch;
            row.FontSize = 16;
            row.ColorRgb = 0xF5EED8;
            row.ColorEnterRgb = 0xFFD966;
            row.EdgeColorRgb = 0x1A120B;
            row.EdgeLen = 1;
            row.CaptionText = _filteredSuggestions[i].Text;
            // Row i sits at y = 6 + i * 28, spans popupW - 12, and is 26 pixels tall, leaving a
            // 2-pixel gap between rows.
            OfficialSkinPresets.ApplyBox(row, padX, padY + i * rowH, popupW - padX * 2f, rowH - 2f);
            row.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040"));
        }
    }

    private void EnsureRowPool(int targetCount)
    {
        while (_rowPool.Count < targetCount)
        {
            // Copied into a per-iteration local so each handler keeps its own slot number rather
            // than the final pool count.
            var capturedSlot = _rowPool.Count;
            var btn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", $"SuggestRow_{capturedSlot}");
            _popupPanel.AddChild(btn);
            btn.Activated += () => OnSuggestionRowActivated(capturedSlot);
            _rowPool.Add(btn);
        }
    }

    private void OnSuggestionRowActivated(int poolIndex)
    {
        // Ignores a row that no longer maps to a current match.
        if (poolIndex < 0 || poolIndex >= _filteredSuggestions.Count)
        {
            return;
        }

        var picked = _filteredSuggestions[poolIndex];
        // SetText emits SearchChanged only if the picked text differs from the current text.
        // SuggestionSelected is emitted after the popup closes.
        SetText(picked.Text, emitChanged: true);
        CloseSuggestions();
        EmitSignal(SignalName.SuggestionSelected, picked.Index, picked.Text);
    }
}
