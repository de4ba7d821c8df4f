/*
 * A draggable, closable window with an emoji grid that passes the chosen id to a caller's callback
 * and then closes. Open gets or creates the single panel for WINDOW_ID, replaces its callback and
 * makes it visible. _Ready sizes the window from the grid constants and fills a scroll list with
 * EmojiCells for ids 0 to 190.
 */
using System;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
/// 对齐 EmojiPop：WINDOW_ID=54 → WindowId=54
/// T2 HUD / 可拖拽 / 可关闭 / ToggleWindow
/// v2.30.1：主弹窗采用公共官服 Kit 底层组件；动态表情继续安装在 Kit 固定框内。
/// </summary>
public partial class EmojiPickerPopup : BasePanel
{
    public const int WINDOW_ID = 54;

    private Action<int> onPick;

    private static int Cols => 12;
    private static float CellEdge => 36f;
    private static float CellGap => 2f;
    private static float BarWidth => 14f;
    private static float ListHeight => 408f;

    protected override bool ShowTierBorder { get { return false; } }
    protected override bool ShowTierBackground { get { return false; } }

    public static void Open(Action<int> onPick)
    {
        var wm = UIManager.Instance?.GetWindowManager();
        if (wm == null)
        {
            GameLog.E("[EmojiPickerPopup] WindowManager 未就绪 · 跳过");
            return;
        }

        var panel = wm.GetOrCreatePanel<EmojiPickerPopup>(WINDOW_ID);
        // This replaces any earlier callback. The cell handlers read the field at click time, so
        // they always call the latest callback.
        panel.onPick = onPick;

        // Toggling is done only while hidden, because toggling a visible window would close it.
        if (!wm.IsWindowVisible(WINDOW_ID))
            wm.ToggleWindow(WINDOW_ID);
        wm.FocusWindow(WINDOW_ID);
    }

    public override void _Ready()
    {
        // These are set before base._Ready, which presumably reads them.
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T2_Functional;
        IsCloseable = true;
        IsDraggable = true;

        base._Ready();

        float cell = CellEdge;
        float gap = CellGap;
        int cols = Cols;
        const float listPad = 6f;
        // 12 × (36 + 2) + 6 × 2 + 14 = 482. With the margins this gives a panel width of 506, and
        // the height is 39 + 408 + 9 = 456.
        float contentW = cols * (cell + gap) + listPad * 2f + BarWidth;
        float contentH = ListHeight;

        const float margin = 12f;
        const float anchorY = 39f;
        float panelW = contentW + margin * 2f;
        float panelH = anchorY + contentH + 9f;
        OfficialSkinPresets.ApplyBox(this, 0f, 0f, panelW, panelH);

        OfficialRichText _;
        OfficialModalHelper.BuildWindowChrome(
            this, panelW, panelH,
            "选择表情", OnCloseRequested, out _, 192f);

        OfficialScrollList list = OfficialModalHelper.CreateScrollListWithBar(
            this, "EmojiList",
            margin, anchorY, contentW, contentH, cell + gap, BarWidth, true).Item1;

        const int emojiStartId = 0;
        const int emojiEndId = 190;

        var grid = list.ContentRoot;
        if (grid != null)
        {
            for (int id = emojiStartId; id <= emojiEndId; id++)
            {
                // A cell's position comes from its id: id 13 goes to column 1, row 1, at (44, 44).
                int col = id % cols;
                int row = id / cols;

                var cell2 = EmojiCell.Make(id, (int)cell);
                OfficialSkinPresets.ApplyBox(cell2,
                    listPad + col * (cell + gap),
                    listPad + row * (cell + gap),
                    cell, cell);

                cell2.OnPicked += (picked) =>
                {
                    TooltipManager.Instance?.HideTooltip();
                    onPick?.Invoke(picked);
                    OnCloseRequested();
                };

                grid.AddChild(cell2);
            }

            // This is a ceiling division: (191 + 11) / 12 = 16 rows, so the content height is 12 +
            // 16 × 38 = 620.
            int totalRows = (emojiEndId - emojiStartId + 1 + cols - 1) / cols;
            list.PrecomputedContentHeight = listPad * 2f + totalRows * (cell + gap);
            list.SyncStaticChildrenVisibility();
            list.RefreshScrollMetrics();
        }

        CenterOnGameArea();
        GameLog.I($"[EmojiPickerPopup] window={WINDOW_ID} close=BasePanel skin=official_kit emoji={emojiStartId}-{emojiEndId}");
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // The window is centred again on each open, not only when it is first built.
        CenterOnGameArea();
    }
}
