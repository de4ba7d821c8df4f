/*
 * Keeps a child button named "Indicator" and a child rich-text node named "Caption" in step with
 * the exported properties, so the pair behaves as one checkbox or radio option. _Ready finds both
 * children, subscribes to the indicator's Activated event and calls RefreshAll. RefreshAll copies
 * state to the indicator, lays the caption out to its right and enlarges this control's Size. Once
 * the node is ready, the setters of IndicatorFrames, IsSelected, IsDisabled and CaptionText also
 * call RefreshAll. A left-button release inside the control clicks the indicator, and its
 * Activated event leads to SetSelectedState, which clears grouped siblings and emits
 * SelectionChanged.
 */
using Godot;
using System;

namespace DORSAREN.UI.OfficialKit
{
    /// <summary>
    /// 官方选择组控件：由单选框 + 可选说明文字组成。
    /// 单选框本身仍负责外观状态，文本说明放在一段控制节点内，二者内容相邻。
    /// </summary>
    [GlobalClass]
    public partial class OfficialSelectButton : Control, IOfficialInteractiveControl
    {
        /// <summary>
        /// Raised by SetSelectedState with the new value; a sibling deselected by grouping raises
        /// its own SelectionChanged(false).
        /// </summary>
        [Signal]
        public delegate void SelectionChangedEventHandler(bool selected);

        /// <summary>单选框的状态图标，通常为「未选择 / 已选择」两帧。</summary>
        private string[] _indicatorFrames = Array.Empty<string>();
        [Export]
        public string[] IndicatorFrames
        {
            get => _indicatorFrames;
            set
            {
                // Null becomes an empty array, so SetFrames never receives null from this
                // property.
                _indicatorFrames = value ?? Array.Empty<string>();
                // Before the node is ready the children have not been looked up; _Ready's own
                // RefreshAll applies the stored value instead.
                if (IsNodeReady() && !_inRefresh) RefreshAll();
            }
        }

        /// <summary>单选框尺寸（像素）。</summary>
        [Export]
        public Vector2 IndicatorSize { get; set; } = new Vector2(20, 20);

        /// <summary>单选框区域宽度（与单选框按钮左侧宽度是同一含义）。0 则跟 IndicatorSize.X 走。</summary>
        [Export]
        public int BtnLeftWidth { get; set; } = 0;

        /// <summary>单选框内容和描述文字之间的横向距离。</summary>
        [Export]
        public int LabelGap { get; set; } = 4;

        /// <summary>说明文字在 Y 轴的像素偏移，0 垂直居中，正数下移，负数上移。</summary>
        [Export]
        public int VGap { get; set; } = 0;

        /// <summary>互斥选择组名称。相同组名称的单选框同一时刻最多一个选中；空白则为复选按钮。</summary>
        [Export]
        public string SelectionGroup { get; set; } = "";

        private bool _isSelected;
        [Export]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // An unchanged value returns without refreshing.
                if (_isSelected == value) return;
                _isSelected = value;
                if (IsNodeReady() && !_inRefresh) RefreshAll();
            }
        }

        private bool _isDisabled;
        [Export]
        public bool IsDisabled
        {
            get => _isDisabled;
            set
            {
                if (_isDisabled == value) return;
                _isDisabled = value;
                if (IsNodeReady() && !_inRefresh) RefreshAll();
            }
        }

        /// <summary>说明文字前缀。</summary>
        [Export]
        public string PreText { get; set; } = "";

        private string _captionText = "";
        [Export]
        public string CaptionText
        {
            get => _captionText;
            set
            {
                var newValue = value ?? "";
                // Null is stored as "", so setting null after "" counts as no change.
                if (string.Equals(_captionText, newValue, StringComparison.Ordinal)) return;
                _captionText = newValue;
                if (IsNodeReady() && !_inRefresh) RefreshAll();
            }
        }

        [Export]
        public string FontPath { get; set; } = "res://client/assets/fonts/official_client0_hkyt_w5.ttf";

        [Export]
        public int FontSize { get; set; } = 16;

        [Export]
        public int TextColorRgb { get; set; } = 0xFFFFFF;

        [Export]
        public int EdgeColorRgb { get; set; } = 0;

        [Export]
        public int EdgeLen { get; set; } = 0;

        public bool BlocksRightClickClose => true;

        private OfficialButton? _indicator;
        private OfficialRichText? _label;
        /// <summary>
        /// Set while RefreshAll runs, so setters reached during a refresh do not start another one.
        /// </summary>
        private bool _inRefresh;

        public override void _Ready()
        {
            _indicator = GetNodeOrNull<OfficialButton>("Indicator");
            _label = GetNodeOrNull<OfficialRichText>("Caption");
            // Stop lets _GuiInput receive clicks on the whole rectangle, not only on the
            // indicator.
            MouseFilter = MouseFilterEnum.Stop;
            if (_indicator != null)
                _indicator.Activated += OnIndicatorActivated;

            // Applies exported values that were assigned before the node was ready.
            RefreshAll();
        }

        public void SetDisabledState(bool disabled)
        {
            IsDisabled = disabled;
            _indicator?.SetDisabledState(disabled);
        }

        public void SetSelectedState(bool selected)
        {
            // This early return ends the recursion: a sibling that is already unselected returns
            // at once and emits nothing.
            if (IsSelected == selected) return;
            IsSelected = selected;
            _indicator?.SetSelectedState(selected);
            // Only direct siblings under the same parent are compared, so the same group name
            // under another parent is not made exclusive.
            if (selected && !string.IsNullOrEmpty(SelectionGroup) && GetParent() != null)
            {
                foreach (var child in GetParent().GetChildren())
                {
                    if (child is OfficialSelectButton other && other != this
                        && other.SelectionGroup == SelectionGroup)
                    {
                        other.SetSelectedState(false);
                    }
                }
            }
            // Emitted after the grouped siblings have been cleared.
            EmitSignal(SignalName.SelectionChanged, IsSelected);
        }

        public void RefreshAll()
        {
            if (_inRefresh) return;
            _inRefresh = true;
            try
            {
                var hasGroup = !string.IsNullOrEmpty(SelectionGroup);
                if (_indicator != null)
                {
                    _indicator.Position = Vector2.Zero;
                    _indicator.Size = IndicatorSize;
                    // A non-empty group gives radio behaviour; a blank group gives an independent
                    // check button.
                    _indicator.CheckMode = hasGroup ? OfficialButton.OfficialCheckMode.RadioButton : OfficialButton.OfficialCheckMode.CheckButton;
                    _indicator.ClickSfxEvent = "ui/ui/ui_check";
                    _indicator.IsSelected = IsSelected;
                    _indicator.IsDisabled = IsDisabled;
                    _indicator.SetFrames(IndicatorFrames);
                }

                if (_label != null)
                {
                    // With BtnLeftWidth 0, IndicatorSize 20×20 and LabelGap 4, the caption starts
                    // at x = 24; with BtnLeftWidth 30 it starts at x = 34.
                    var labelX = (BtnLeftWidth != 0 ? BtnLeftWidth : IndicatorSize.X) + LabelGap;
                    _label.AutoWidth = true;
                    _label.SingleLine = true;
                    _label.PreText = PreText;
                    _label.ContentText = CaptionText;
                    _label.FontPath = FontPath;
                    _label.FontSize = FontSize;
                    _label.DefaultColorRgb = TextColorRgb;
                    _label.EdgeColorRgb = EdgeColorRgb;
                    _label.EdgeLen = EdgeLen;
                    // The text is rebuilt before Size is read, because AutoWidth sizes the label
                    // from its content.
                    _label.RefreshText();
                    var labelH = _label.Size.Y;
                    var labelW = _label.Size.X;
                    // Centres the caption on the indicator: a 16-pixel label beside a 20-pixel
                    // indicator gives y = 2 + VGap.
                    _label.Position = new Vector2(labelX, (IndicatorSize.Y - labelH) * 0.5f + VGap);
                    // Size only grows here and is never reduced; a zero-width caption leaves it
                    // unchanged.
                    if (labelW > 0)
                        Size = new Vector2(Math.Max(Size.X, labelX + labelW), Math.Max(Size.Y, IndicatorSize.Y));
                }
            }
            finally { _inRefresh = false; }
        }

        private void OnIndicatorActivated()
        {
            if (_indicator == null) return;
            // Reads the indicator's state after its click has been processed and takes it as this
            // control's selection.
            SetSelectedState(_indicator.IsSelected);
        }

        public override void _GuiInput(InputEvent @event)
        {
            if (IsDisabled || _indicator == null) return;
            // Reacts on release, not on press.
            if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && !mb.Pressed)
            {
                // The test rectangle uses local coordinates starting at zero, the same space as
                // mb.Position in _GuiInput.
                var rect = new Rect2(Vector2.Zero, Size);
                if (rect.HasPoint(mb.Position))
                {
                    // A selected radio option plays no sound here, because clicking it again does
                    // not change the group.
                    if (string.IsNullOrEmpty(SelectionGroup) || !IsSelected)
                        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_check");
                    // The selection is not set here; it changes only through the indicator's
                    // Activated handler.
                    _indicator.TriggerClick();
                    // Marks the click as handled so that it is not passed on to other controls.
                    AcceptEvent();
                }
            }
        }
    }
}
