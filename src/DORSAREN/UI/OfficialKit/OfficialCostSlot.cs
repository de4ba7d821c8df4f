/*
 * Shows an item cost as an icon slot, with an owned/required count below it and an optional name
 * line under that, and sizes itself to fit. _Ready finds or creates the three child controls, sets
 * _readyDone and lays them out. After that, any exported setter that changes a value re-runs
 * RefreshCostVisual, while _inRefresh stops a refresh from starting inside another. SetCost and
 * SetAmounts clamp amounts to zero or more before assigning them. Clicks and hovers on the inner
 * item slot are re-emitted as this control's signals, and a right-button release inside the slot
 * raises CostSlotRightClicked.
 */
using System;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 所需道具槽＋数量比（拥有/所需），可选显示道具名。
/// </summary>
[GlobalClass]
public partial class OfficialCostSlot : Control
{
    /// <summary>
    /// Relayed from the inner item slot's SlotClicked, because this control itself ignores the
    /// mouse.
    /// </summary>
    [Signal] public delegate void CostSlotClickedEventHandler();
    /// <summary>
    /// Raised by OnSlotGuiInput on a right-button release inside the item slot.
    /// </summary>
    [Signal] public delegate void CostSlotRightClickedEventHandler();

    [Signal] public delegate void CostSlotHoveredEventHandler();
    [Signal] public delegate void CostSlotHoverExitedEventHandler();

    private string _iconSpec = "";
    private long _owned;
    /// <summary>
    /// Defaults to 1, so a fresh slot reads 0/1 rather than 0/0.
    /// </summary>
    private long _required = 1;
    private string _itemName = "";
    private bool _showItemName;
    /// <summary>
    /// Floored to 40 during layout.
    /// </summary>
    private int _slotDimension = 56;
    private int _nameColorRgb = 0x5C3A1E;
    private int _nameEdgeColorRgb = 0x1A120B;
    /// <summary>
    /// Negative values are treated as 0 when applied to the name text.
    /// </summary>
    private int _nameEdgeLen;

    private OfficialItemSlot _itemSlot;
    private OfficialRichText _ratioText;
    private OfficialRichText _nameText;
    /// <summary>
    /// Stays false until _Ready, so setters called before then only store values.
    /// </summary>
    private bool _readyDone;
    /// <summary>
    /// Set for the duration of RefreshCostVisual; setters and nested refresh calls return early
    /// while it is set.
    /// </summary>
    private bool _inRefresh;

    [Export]
    public string IconSpec
    {
        get => _iconSpec;
        set
        {
            var v = value ?? string.Empty;
            // Ordinal comparison; an unchanged value, including null when an empty string is
            // already stored, skips the refresh.
            if (string.Equals(_iconSpec, v, StringComparison.Ordinal)) return;
            _iconSpec = v;
            if (_readyDone && !_inRefresh) RefreshCostVisual();
        }
    }

    [Export]
    public long Owned
    {
        get => _owned;
        set
        {
            if (_owned == value) return;
            _owned = value;
            if (_readyDone && !_inRefresh) RefreshCostVisual();
        }
    }

    [Export]
    public long Required
    {
        get => _required;
        set
        {
            if (_required == value) return;
            _required = value;
            if (_readyDone && !_inRefresh) RefreshCostVisual();
        }
    }

    [Export]
    public string ItemName
    {
        get => _itemName;
        set
        {
            var v = value ?? string.Empty;
            if (string.Equals(_itemName, v, StringComparison.Ordinal)) return;
            _itemName = v;
            if (_readyDone && !_inRefresh) RefreshCostVisual();
        }
    }

    [Export]
    public bool ShowItemName
    {
        get => _showItemName;
        set
        {
            if (_showItemName == value) return;
            _showItemName = value;
            if (_readyDone && !_inRefresh) RefreshCostVisual();
        }
    }

    [Export]
    public int SlotDimension
    {
        get => _slotDimension;
        set
        {
            if (_slotDimension == value) return;
            _slotDimension = value;
            if (_readyDone && !_inRefresh) RefreshCostVisual();
        }
    }

    [Export]
    public int NameColorRgb
    {
        get => _nameColorRgb;
        set
        {
            if (_nameColorRgb == value) return;
            _nameColorRgb = value;
            if (_readyDone && !_inRefresh) RefreshCostVisual();
        }
    }

    [Export]
    public int NameEdgeColorRgb
    {
        get => _nameEdgeColorRgb;
        set
        {
            if (_nameEdgeColorRgb == value) return;
            _nameEdgeColorRgb = value;
            if (_readyDone && !_inRefresh) RefreshCostVisual();
        }
    }

    [Export]
    public int NameEdgeLen
    {
        get => _nameEdgeLen;
        set
        {
            if (_nameEdgeLen == value) return;
            _nameEdgeLen = value;
            if (_readyDone && !_inRefresh) RefreshCostVisual();
        }
    }

    /// <summary>当前拥有是否满足所需。</summary>
    public bool IsSufficient => Owned >= Required;

    /// <summary>内部道具槽。</summary>
    public OfficialItemSlot ItemSlot => _itemSlot;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;   // 点击交给内部 ItemSlot
        EnsureChildren();
        // Must be set before the refresh call, which returns early otherwise.
        _readyDone = true;
        RefreshCostVisual();
    }

    /// <summary>
    /// A null iconSpec becomes empty. A null itemName leaves the name fields untouched, while any
    /// non-null name also sets ShowItemName to whether it has visible characters.
    /// </summary>
    public void SetCost(string iconSpec, long owned, long required, string itemName = null)
    {
        IconSpec = iconSpec ?? "";
        Owned = Math.Max(0, owned);
        Required = Math.Max(0, required);
        if (itemName != null)
        {
            ItemName = itemName;
            ShowItemName = !string.IsNullOrWhiteSpace(itemName);
        }

        // The setters already refresh when a value changes; this call lays out again even when
        // nothing changed.
        if (_readyDone) RefreshCostVisual();
    }

    public void SetAmounts(long owned, long required)
    {
        Owned = Math.Max(0, owned);
        Required = Math.Max(0, required);
        // Rewrites the ratio text even when the setters saw no change and so did not refresh.
        if (_readyDone && _ratioText != null) _ratioText.SetContent(BuildRatioMarkup());
    }

    /// <summary>
    /// Reuses or creates the three named children, then relays the item slot's click and hover
    /// signals and hooks its raw input for right clicks.
    /// </summary>
    private void EnsureChildren()
    {
        _itemSlot = OfficialSkinPresets.EnsureKitChild<OfficialItemSlot>(this, "CostItemSlot",
            "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn");
        _ratioText = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "RatioText",
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _nameText = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "NameText",
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _itemSlot.SlotClicked += () => EmitSignal(SignalName.CostSlotClicked);
        _itemSlot.SlotHovered += () => EmitSignal(SignalName.CostSlotHovered);
        _itemSlot.SlotHoverExited += () => EmitSignal(SignalName.CostSlotHoverExited);
        _itemSlot.GuiInput += OnSlotGuiInput;
    }

    public void RefreshCostVisual()
    {
        if (!_readyDone || _inRefresh) return;
        _inRefresh = true;
        try
        {
            // With SlotDimension 56: slot is 56, totalW is max(72, 76) = 76, and offX is 10, which
            // centres the slot. With 30, the slot is floored to 40 and offX becomes 18.
            var slot = Math.Max(40f, SlotDimension);
            var totalW = Math.Max(slot + 16f, 76f);
            var offX = (totalW - slot) * 0.5f;

            _itemSlot.AllowSelect = false;
            _itemSlot.BkFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860");
            _itemSlot.BkStretchFlag = 3;
            _itemSlot.BkPatchMargins = OfficialSkinPresets.ItemSlotNormalPatch;
            _itemSlot.BkSize = OfficialSkinPresets.Vec(slot, slot);
            _itemSlot.OverlaySize = OfficialSkinPresets.Vec(slot, slot);
            _itemSlot.HoverFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320");
            _itemSlot.SelectedFramePaths = Array.Empty<string>();

            // For slot 56 the inset is 4, so the icon is 48×48 at (4, 4); slots of 60 or more use
            // inset 5. The icon side is never smaller than 8.
            var ctxInset = slot >= 60f ? 5f : 4f;
            var cost = Math.Max(8f, slot - ctxInset * 2f);
            _itemSlot.IconOffset = OfficialSkinPresets.Vec(ctxInset, ctxInset);
            _itemSlot.IconSize = OfficialSkinPresets.Vec(cost, cost);
            _itemSlot.IconFramePaths = OfficialSkinPresets.Frames(IconSpec);
            OfficialSkinPresets.ApplyBox(_itemSlot, offX, 0, slot, slot);
            _itemSlot.RefreshVisual();

            // The ratio line sits 3 below the slot and spans the full width; with slot 56 it
            // starts at 59 and nameTop becomes 81.
            var ratioY = slot + 3f;
            const float ratioH = 22;
            _ratioText.FontSize = 16;
            _ratioText.SingleLine = true;
            _ratioText.AlignMode = 1;
            _ratioText.BoundHeight = ratioH;
            _ratioText.VerticalBoundAlign = 1;
            _ratioText.EdgeColorRgb = 0x1A120B;
            _ratioText.EdgeLen = 1;
            OfficialSkinPresets.ApplyBox(_ratioText, 0, ratioY, totalW, ratioH);
            _ratioText.SetContent(BuildRatioMarkup());
            var nameTop = ratioY + ratioH;

            // ShowItemName alone is not enough; a blank name hides the line.
            var showNm = ShowItemName && !string.IsNullOrWhiteSpace(ItemName);
            _nameText.Visible = showNm;
            if (showNm)
            {
                var nameY = nameTop + 2f;
                const float nameH = 22;
                _nameText.FontSize = 16;
                _nameText.SingleLine = true;
                _nameText.AlignMode = 1;
                _nameText.DefaultColorRgb = NameColorRgb;
                _nameText.EdgeColorRgb = NameEdgeColorRgb;
                _nameText.EdgeLen = Math.Max(0, NameEdgeLen);
                _nameText.BoundHeight = nameH;
                _nameText.VerticalBoundAlign = 1;
                OfficialSkinPresets.ApplyBox(_nameText, 0, nameY, totalW, nameH);
                _nameText.SetContent(ItemName);
                // With slot 56 and a name, the name row starts at 83 and the total height becomes
                // 105.
                nameTop = nameY + nameH;
            }

            // Both the minimum and the actual size follow the computed content, for example 76×81
            // without a name.
            var total = OfficialSkinPresets.Vec(totalW, nameTop);
            CustomMinimumSize = total;
            Size = total;
        }
        finally
        {
            // Cleared in finally so that an exception during layout does not block later
            // refreshes.
            _inRefresh = false;
        }
    }

    /// <summary>
    /// Uses invariant-culture digits. For example, owned 3 and required 5 give "#R3/5#n", while
    /// owned 5 gives the #G tag; Owned 0 and Required 0 count as sufficient.
    /// </summary>
    private string BuildRatioMarkup()
    {
        var owned = Owned.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var req = Required.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var tag = Owned >= Required ? "#G" : "#R";
        return $"{tag}{owned}/{req}#n";
    }

    private void OnSlotGuiInput(InputEvent @event)
    {
        // Acts only on the right-button release; presses and other buttons pass through.
        if (@event is not InputEventMouseButton mb || mb.ButtonIndex != MouseButton.Right || mb.Pressed) return;
        // The event position is local to the item slot, so the test rectangle starts at the
        // origin.
        var r = new Rect2(Vector2.Zero, _itemSlot.Size);
        if (!r.HasPoint(mb.Position)) return;
        EmitSignal(SignalName.CostSlotRightClicked);
        // Marks the event as handled so it does not propagate further.
        _itemSlot.AcceptEvent();
    }
}
