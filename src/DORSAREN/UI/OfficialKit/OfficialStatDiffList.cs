/*
 * Lays out a two-column list of rows inside this control: each row has a left label and a right
 * value, where the value is either a single value or "current -> target" with an optional delta.
 * Callers hand rows to SetRows or ClearRows, and any exported layout or colour change then calls
 * RefreshStatList. RefreshStatList grows a pool of background, label and value widgets to the row
 * count, places them absolutely row by row, and sizes the control to fit. No refresh runs before
 * _Ready, and the _inRefresh flag stops a refresh from starting inside another one.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace DORSAREN.UI.OfficialKit
{
    /// <summary>
    /// 突破 / 升级等「两列数值 + 横线分隔」列表；行复用池，避免重复 Instantiate。
    /// 右列为当前 → 目标。左列 RichText 可整段高亮（用于末尾常驻行）。
    /// </summary>
    [GlobalClass]
    public partial class OfficialStatDiffList : Control
    {
        /// <summary>
        /// Each exported setter below ignores unchanged values and refreshes only after _Ready and
        /// outside a running refresh, so values set before the node is ready are picked up by the
        /// first refresh in _Ready.
        /// </summary>
        private float _listWidth = 248f;
        [Export] public float ListWidth
        {
            get => _listWidth;
            set
            {
                if (Mathf.IsEqualApprox(_listWidth, value)) return;
                _listWidth = value;
                if (_readyDone && !_inRefresh) RefreshStatList();
            }
        }

        private float _labelColumnWidth = 86f;
        [Export] public float LabelColumnWidth
        {
            get => _labelColumnWidth;
            set
            {
                if (Mathf.IsEqualApprox(_labelColumnWidth, value)) return;
                _labelColumnWidth = value;
                if (_readyDone && !_inRefresh) RefreshStatList();
            }
        }

        private float _rowHeight = 26f;
        [Export] public float RowHeight
        {
            get => _rowHeight;
            set
            {
                if (Mathf.IsEqualApprox(_rowHeight, value)) return;
                _rowHeight = value;
                if (_readyDone && !_inRefresh) RefreshStatList();
            }
        }

        private float _rowGap = 3f;
        [Export] public float RowGap
        {
            get => _rowGap;
            set
            {
                if (Mathf.IsEqualApprox(_rowGap, value)) return;
                _rowGap = value;
                if (_readyDone && !_inRefresh) RefreshStatList();
            }
        }

        private int _fontSize = 16;
        [Export] public int FontSize
        {
            get => _fontSize;
            set
            {
                if (_fontSize == value) return;
                _fontSize = value;
                if (_readyDone && !_inRefresh) RefreshStatList();
            }
        }

        private bool _showZebraStripe = true;
        [Export] public bool ShowZebraStripe
        {
            get => _showZebraStripe;
            set
            {
                if (_showZebraStripe == value) return;
                _showZebraStripe = value;
                if (_readyDone && !_inRefresh) RefreshStatList();
            }
        }

        /// <summary>左列属性正文默认色。</summary>
        private int _labelColorRgb = 0xF5EED8;
        /// <summary>
        /// The colour values are integers handed straight to the rich text nodes' DefaultColorRgb
        /// on the next refresh.
        /// </summary>
        [Export] public int LabelColorRgb
        {
            get => _labelColorRgb;
            set
            {
                if (_labelColorRgb == value) return;
                _labelColorRgb = value;
                if (_readyDone && !_inRefresh) RefreshStatList();
            }
        }

        /// <summary>右列数值默认色。</summary>
        private int _valueColorRgb = 0xFFFFFF;
        [Export] public int ValueColorRgb
        {
            get => _valueColorRgb;
            set
            {
                if (_valueColorRgb == value) return;
                _valueColorRgb = value;
                if (_readyDone && !_inRefresh) RefreshStatList();
            }
        }

        /// <summary>
        /// _readyDone blocks all layout until _Ready has run; _inRefresh is the re-entry guard
        /// checked by RefreshStatList and by every setter.
        /// </summary>
        private bool _readyDone;
        private bool _inRefresh;
        /// <summary>
        /// The pool only grows. Widgets beyond the current row count stay as children and are
        /// hidden rather than freed, so they can be reused later.
        /// </summary>
        private readonly List<StatRowWidgets> _pool = new List<StatRowWidgets>();
        /// <summary>
        /// Holds references to the caller's rows with nulls removed; Rows exposes it read-only.
        /// </summary>
        private readonly List<OfficialStatRowData> _rows = new List<OfficialStatRowData>();

        public IReadOnlyList<OfficialStatRowData> Rows => _rows;

        public override void _Ready()
        {
            // Sets the mouse filter to Ignore, so the list takes no mouse input itself.
            MouseFilter = MouseFilterEnum.Ignore;
            _readyDone = true;
            RefreshStatList();
        }

        /// <summary>
        /// Replaces the whole row set, and a null list simply clears it. Before _Ready the rows are
        /// only stored and are drawn by the refresh in _Ready.
        /// </summary>
        public void SetRows(IReadOnlyList<OfficialStatRowData> rows)
        {
            _rows.Clear();
            if (rows != null)
                for (int i = 0; i < rows.Count; i++)
                    if (rows[i] != null)
                        _rows.Add(rows[i]);
            if (_readyDone) RefreshStatList();
        }

        public void ClearRows()
        {
            _rows.Clear();
            if (_readyDone) RefreshStatList();
        }

        public void RefreshStatList()
        {
            if (!_readyDone || _inRefresh) return;
            _inRefresh = true;
            try
            {
                // The pool must be at least as large as _rows before the loop, because the loop
                // indexes _pool and _rows by the same i.
                EnsureRowPool(_rows.Count);

                float w = Math.Max(140f, ListWidth);
                // The width is at least 140, so the upper bound w - 60 is at least 80 and never
                // falls below 48, which keeps Math.Clamp valid. For example, a ListWidth of 100
                // becomes 140, and the label column is then kept between 48 and 80.
                float labelW = Math.Clamp(LabelColumnWidth, 48f, w - 60f);
                float rh = Math.Max(18f, RowHeight);
                float gap = Math.Max(0f, RowGap);
                for (int i = 0; i < _pool.Count; i++)
                {
                    var wdg = _pool[i];
                    // Slots past the last row stay in the tree but have all three widgets hidden.
                    if (i >= _rows.Count)
                    {
                        wdg.StripeBg.Visible = false;
                        wdg.LabelNode.Visible = false;
                        wdg.ValueNode.Visible = false;
                        continue;
                    }
                    var row = _rows[i];
                    // Row i starts at i times the row height plus the gap; with 26 and 3, row 2
                    // starts at y = 58.
                    float y = i * (rh + gap);
                    // Highlighted rows always get a background, drawn with alpha 225. When
                    // striping is on, even-indexed rows also get one, at alpha 135.
                    bool stripe = row.HighlightRow || (ShowZebraStripe && i % 2 == 0);
                    wdg.StripeBg.Visible = stripe;
                    if (stripe)
                    {
                        wdg.StripeBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
                        wdg.StripeBg.StretchFlag = 3;
                        wdg.StripeBg.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
                        wdg.StripeBg.AlphaByte = row.HighlightRow ? 225 : 135;
                        OfficialSkinPresets.ApplyBox(wdg.StripeBg, 0, y, w, rh);
                        wdg.StripeBg.RefreshVisual();
                    }

                    wdg.LabelNode.Visible = true;
                    wdg.LabelNode.FontSize = FontSize;
                    wdg.LabelNode.SingleLine = true;
                    wdg.LabelNode.AlignMode = 0;
                    wdg.LabelNode.DefaultColorRgb = LabelColorRgb;
                    wdg.LabelNode.EdgeColorRgb = 0x1A120B;
                    wdg.LabelNode.EdgeLen = 1;
                    wdg.LabelNode.BoundHeight = rh;
                    wdg.LabelNode.VerticalBoundAlign = 1;
                    // The label starts 6 px in from the left edge, so its width is the label
                    // column minus 6.
                    OfficialSkinPresets.ApplyBox(wdg.LabelNode, 6, y, labelW - 6, rh);
                    wdg.LabelNode.SetContent(row.Label);

                    float valX = labelW + 4f;
                    // The value column starts 4 px after the label column and leaves 6 px at the
                    // right edge, with a minimum width of 40. With w 248 and labelW 86, this gives
                    // valX 90 and valW 152.
                    float valW = Math.Max(40f, w - valX - 6f);
                    wdg.ValueNode.Visible = true;
                    wdg.ValueNode.FontSize = FontSize;
                    wdg.ValueNode.SingleLine = true;
                    // A value without a target uses align mode 2, while the current-to-target form
                    // uses mode 0, the same mode as the label.
                    wdg.ValueNode.AlignMode = string.IsNullOrEmpty(row.TargetValueMarkup) ? 2 : 0;
                    wdg.ValueNode.DefaultColorRgb = ValueColorRgb;
                    wdg.ValueNode.EdgeColorRgb = 0x1A120B;
                    wdg.ValueNode.EdgeLen = 1;
                    wdg.ValueNode.BoundHeight = rh;
                    wdg.ValueNode.VerticalBoundAlign = 1;
                    OfficialSkinPresets.ApplyBox(wdg.ValueNode, valX, y, valW, rh);
                    wdg.ValueNode.SetContent(FormatRightColumn(row));
                }

                // The height is the row heights plus the gaps between rows, so 3 rows of 26 with a
                // gap of 3 give 84. An empty list still reserves one row height.
                float totalH = _rows.Count > 0 ? _rows.Count * rh + Math.Max(0, _rows.Count - 1) * gap : rh;
                Vector2 min = OfficialSkinPresets.Vec(w, totalH);
                CustomMinimumSize = min;
                // Sets both the minimum size and the actual Size, so the control takes the
                // computed box even without a parent container.
                Size = min;
            }
            finally
            {
                // The flag is reset even when layout throws; otherwise every later refresh and
                // setter would be skipped.
                _inRefresh = false;
            }
        }

        /// <summary>
        /// Each new slot adds three children, named with the slot index, in a fixed order:
        /// background, label, value.
        /// </summary>
        private void EnsureRowPool(int count)
        {
            while (_pool.Count < count)
            {
                int idx = _pool.Count;
                var stripe = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
                    "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
                    $"RowBg_{idx}");
                AddChild(stripe);
                var lab = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
                    "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
                    $"RowLabel_{idx}");
                AddChild(lab);
                var val = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
                    "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
                    $"RowVal_{idx}");
                AddChild(val);
                _pool.Add(new StatRowWidgets { StripeBg = stripe, LabelNode = lab, ValueNode = val });
            }
        }

        /// <summary>
        /// With no target, only the current value is returned and any delta is dropped. Otherwise
        /// the result is "current -&gt; target delta". Given current "100", target "120" and delta
        /// "(+20)", the result is "100 -&gt; #G120#n #G(+20)#n". The parentheses are stripped
        /// first, so "+20" gives the same result.
        /// </summary>
        private static string FormatRightColumn(OfficialStatRowData data)
        {
            if (string.IsNullOrEmpty(data.TargetValueMarkup))
                return data.CurrentValueMarkup ?? "";

            string cur = data.CurrentValueMarkup ?? "";
            // A target that already contains '#' is treated as marked up and used as is; a plain
            // target is wrapped in #G … #n.
            string target = data.TargetValueMarkup.Contains('#')
                ? data.TargetValueMarkup
                : "#G" + data.TargetValueMarkup + "#n";
            string deltaPart = "";
            if (!string.IsNullOrWhiteSpace(data.DeltaMarkup))
            {
                string dm = data.DeltaMarkup.Trim();
                // A delta that already contains '#' is kept as is after trimming, so it is not
                // wrapped again.
                if (dm.Contains('#'))
                    deltaPart = " " + dm;
                else
                {
                    if (dm.Length >= 2 && dm[0] == '(' && dm[^1] == ')')
                        dm = dm[1..^1].Trim();
                    deltaPart = " #G(" + dm + ")#n";
                }
            }

            // The arrow is coloured through WrapColor and is separated by single spaces on both
            // sides.
            string arrow = OfficialSkinPresets.WrapColor(0xFFD966, "->", "#n");
            return cur + " " + arrow + " " + target + deltaPart;
        }

        /// <summary>
        /// One pool slot: the three widgets that together draw a single row.
        /// </summary>
        private sealed class StatRowWidgets
        {
            public OfficialNineSlice StripeBg;
            public OfficialRichText LabelNode;
            public OfficialRichText ValueNode;
        }
    }
}
