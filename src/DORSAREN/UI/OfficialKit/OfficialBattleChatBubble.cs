/*
 * Draws an overhead battle chat bubble: a wrapped rich-text label sized to its message, over one
 * of two backgrounds picked by style. Changing an exported property after the node is ready, or
 * calling Configure, SetStyle or SetMessage, runs RefreshBubble. RefreshBubble finds or creates
 * the children, measures the text at the widest allowed width, and narrows the label to fit. It
 * then sizes the visible background and this control. The _inRefresh flag, shared by the setters
 * and RefreshBubble, keeps one refresh from starting another.
 */
using System;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 官方战斗聊天头顶气泡。
/// 默认样式 DarkTranslucent 使用 Godot 等效气泡，NineSlice 使用官方九宫格贴图。
/// </summary>
[GlobalClass]
public partial class OfficialBattleChatBubble : Control
{
    private string _messageMarkup = "休得放肆，看我横扫千军！";
    private BattleChatBubbleStyle _bubbleStyle = BattleChatBubbleStyle.DarkTranslucent;
    private float _maxBubbleWidth = 220f;
    private int _fontSize = 16;

    [Export]
    public BattleChatBubbleStyle BubbleStyle
    {
        get => _bubbleStyle;
        set
        {
            if (_bubbleStyle == value) return;
            _bubbleStyle = value;
            // Before the node is ready only the field changes; _Ready then draws the bubble once
            // with the stored values.
            if (IsNodeReady() && !_inRefresh)
                RefreshBubble();
        }
    }

    [Export(PropertyHint.MultilineText)]
    public string MessageMarkup
    {
        get => _messageMarkup;
        set
        {
            string next = value ?? string.Empty;
            if (string.Equals(_messageMarkup, next, StringComparison.Ordinal)) return;
            _messageMarkup = next;
            if (IsNodeReady() && !_inRefresh)
                RefreshBubble();
        }
    }

    [Export]
    public float MaxBubbleWidth
    {
        get => _maxBubbleWidth;
        set
        {
            // Values under 84 become 84, so the inner text width in RefreshBubble starts from at
            // least 84 minus twice the padding.
            float next = Mathf.Max(84f, value);
            if (Mathf.IsEqualApprox(_maxBubbleWidth, next)) return;
            _maxBubbleWidth = next;
            if (IsNodeReady() && !_inRefresh)
                RefreshBubble();
        }
    }

    [Export]
    public int FontSize
    {
        get => _fontSize;
        set
        {
            // Font size has a floor of 16; a value of 12 is stored as 16.
            int next = Math.Max(16, value);
            if (_fontSize == next) return;
            _fontSize = next;
            if (IsNodeReady() && !_inRefresh)
                RefreshBubble();
        }
    }

    private OfficialDefaultChatBubbleBg? _darkBg;
    private OfficialNineSlice? _nineSliceBg;
    private OfficialRichText? _contentLabel;
    private bool _inRefresh;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        EnsureChildren();
        RefreshBubble();
    }

    /// <summary>
    /// Sets the fields directly, skipping the setters' equality checks, so it refreshes once
    /// instead of up to three times; FontSize is left unchanged.
    /// </summary>
    public void Configure(string messageMarkup, BattleChatBubbleStyle style = BattleChatBubbleStyle.DarkTranslucent, float maxWidth = 220f)
    {
        _messageMarkup = messageMarkup ?? string.Empty;
        _bubbleStyle = style;
        _maxBubbleWidth = Math.Max(84f, maxWidth);
        if (IsNodeReady())
            RefreshBubble();
    }

    public void SetStyle(BattleChatBubbleStyle style)
    {
        _bubbleStyle = style;
        if (IsNodeReady())
            RefreshBubble();
    }

    public void SetMessage(string messageMarkup)
    {
        _messageMarkup = messageMarkup ?? string.Empty;
        if (IsNodeReady())
            RefreshBubble();
    }

    public void RefreshBubble()
    {
        // Setters that fire while a refresh runs come back here and return instead of nesting.
        if (_inRefresh)
            return;

        _inRefresh = true;
        try
        {
            EnsureChildren();

            bool useNineSlice = _bubbleStyle == BattleChatBubbleStyle.NineSlice;
            float pad = useNineSlice ? 12f : 8f;
            float tail = useNineSlice ? 8f : 6f;
            // Example: width 220 in dark style gives 220 - 16 = 204, and in nine-slice style gives
            // 196; the floor of 48 matters only for very small widths.
            float innerMax = Math.Max(48f, _maxBubbleWidth - pad * 2f);

            _contentLabel!.FontSize = _fontSize;
            _contentLabel.DefaultColorRgb = useNineSlice ? 0xF5EED8 : 0xFFFFFF;
            _contentLabel.EdgeColorRgb = 0x1A120B;
            _contentLabel.EdgeLen = 1;
            _contentLabel.SingleLine = false;
            _contentLabel.AutoWidth = false;
            _contentLabel.BoundHeight = 0f;
            _contentLabel.AlignMode = 0;
            // This first layout uses the widest allowed box so the label wraps and reports its
            // natural content size.
            OfficialSkinPresets.ApplyBox(_contentLabel, pad, tail, innerMax, 24f);
            _contentLabel.SetContent(_messageMarkup);

            // Sizes of 1 or less count as unmeasured and fall back to the full inner width or 24
            // px. Example: text 100 wide in dark style gives contentW 102 and bubbleW ceil(102 +
            // 16) = 118.
            float contentW = _contentLabel.Display is { ContentWidth: > 1f }
                ? Mathf.Min(innerMax, _contentLabel.Display.ContentWidth + 2f)
                : innerMax;
            float contentH = _contentLabel.Display is { ContentHeight: > 1f }
                ? _contentLabel.Display.ContentHeight
                : 24f;
            float minWidth = useNineSlice ? 96f : 72f;
            float minHeight = useNineSlice ? 44f : 32f;
            float bubbleW = Mathf.Max(minWidth, Mathf.Ceil(contentW + pad * 2f));
            float bubbleH = Mathf.Max(minHeight, Mathf.Ceil(contentH + tail * 2f));

            // This second layout narrows the label to the final bubble width.
            OfficialSkinPresets.ApplyBox(_contentLabel, pad, tail, bubbleW - pad * 2f, Mathf.Max(24f, contentH));

            _darkBg!.Visible = !useNineSlice;
            _nineSliceBg!.Visible = useNineSlice;
            if (useNineSlice)
            {
                OfficialSkinPresets.ApplyBox(_nineSliceBg, 0f, 0f, bubbleW, bubbleH);
                _nineSliceBg.RefreshVisual();
            }
            else
            {
                _darkBg.SetBubbleRect(0f, 0f, bubbleW, bubbleH);
            }

            var size = OfficialSkinPresets.Vec(bubbleW, bubbleH);
            CustomMinimumSize = size;
            Size = size;
        }
        finally
        {
            // Clears the flag even if a child call throws, so later refreshes still run.
            _inRefresh = false;
        }
    }

    private void EnsureChildren()
    {
        if (_darkBg is null)
        {
            // Reuses an existing DarkBg child, otherwise creates one, so repeated calls add no
            // duplicates.
            _darkBg = GetNodeOrNull<OfficialDefaultChatBubbleBg>("DarkBg");
            if (_darkBg is null)
            {
                _darkBg = new OfficialDefaultChatBubbleBg { Name = "DarkBg" };
                AddChild(_darkBg);
            }

            _darkBg.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (_nineSliceBg is null)
        {
            // The nine-slice child is set up only when first resolved; later calls keep its
            // settings.
            _nineSliceBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                this, "NineSliceBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _nineSliceBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/4d7c4d7c30fb76f75041389a0da8bfb825f798dde2dba5df90fb85e2959ccbda.rp@官服原始_20261027_4d:0x00000C07:1010");
            _nineSliceBg.StretchFlag = 3;
            _nineSliceBg.PatchMargins = OfficialSkinPresets.SpeechBubblePatch;
            _nineSliceBg.TileCenter = false;
            _nineSliceBg.AlphaByte = 255;
            _nineSliceBg.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (_contentLabel is null)
        {
            _contentLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(
                this, "ContentLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
            _contentLabel.Interactive = false;
            _contentLabel.MouseFilter = MouseFilterEnum.Ignore;
        }
    }
}
