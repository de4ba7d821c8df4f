/*
 * Builds a fixed-size feedback window where the player picks a category, writes a short
 * description and submits it together with a context snapshot taken from
 * IFeedbackAnnouncementService. The layout is built once in _Ready. Each OnOpened resets the
 * submit state, clears the status row and re-reads the snapshot preview. A submit runs
 * asynchronously and is tagged with a sequence number, so a result that arrives after the panel
 * was closed or a newer submit started is dropped. A separate button asks ClientErrorReporter to
 * upload the full local log, independent of the feedback form.
 */
using System.Linq;

using Godot;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Client.Services;

/// <summary>
/// 问题反馈与现场上报面板：选择分类并填写一句话描述，提交时附带现场快照；
/// 底部保留「仅上报全量日志」（ClientErrorReporter.ReportManualAsync）与主按钮「提交反馈」。
/// </summary>
public partial class PlayerFeedbackPanel : BasePanel
{
    /// <summary>
    /// Assigned in _Ready only when WindowId is still 0, so a value set earlier by whoever opens
    /// the panel is kept.
    /// </summary>
    public const int WINDOW_ID = 67;

    // ========== 视觉口径 ==========
    private const float WIN_W = 518f;
    private const float DESC_INPUT_H = 70f;
    private const float SNAP_CARD_H = 150f;
    private const float HINT_H = 62f;
    private const float STATUS_H = 56f;
    private const float WIN_H = 535f;

    /// <summary>
    /// Used when the service supplies no categories, and also as the fallback result of
    /// GetSelectedCategory when the dropdown has no valid selection.
    /// </summary>
    private static readonly string[] DefaultCategories =
    {
        "战斗卡死/报错",
        "界面显示异常",
        "任务/剧情卡住",
        "数值/技能不符",
        "玩法建议"
    };

    public override Vector2 FixedSize => OfficialSkinPresets.Vec(WIN_W, WIN_H);
    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    private OfficialDropdown _categoryDropdown;
    private OfficialInput _descInput;
    private OfficialRichText _snapshotPreviewLabel;
    private OfficialRichText _statusLabel;
    private OfficialButton _submitBtn;
    private OfficialButton _legacyReportBtn;
    /// <summary>
    /// Blocks repeated clicks while a submit is in flight; cleared when the result is handled and
    /// forced back to false on open and close.
    /// </summary>
    private bool _isSubmitting;
    /// <summary>
    /// Generation counter: each submit takes the incremented value and OnClosed bumps it too, so
    /// SubmitAsync ignores any completion whose captured seq is no longer current.
    /// </summary>
    private int _submitSeq;

    public override void _Ready()
    {
        // All window flags are assigned before base._Ready runs, then the layout is built on top.
        if (WindowId == 0) WindowId = WINDOW_ID;
        HasTitleBar = false;
        Tier = ContainerTier.T2_Functional;
        IsDraggable = true;
        IsCloseable = true;
        CloseOnEsc = true;
        MouseFilter = MouseFilterEnum.Stop;
        base._Ready();
        BuildLayout();
        // 延迟一帧再收口尺寸并居中
        CallDeferred(MethodName.FitAndCenter);
    }

    private void BuildLayout()
    {
        OfficialModalHelper.BuildWindowChrome(this, WIN_W, WIN_H, "问题反馈与现场上报", OnCloseRequested, out _, 218f);

        CustomMinimumSize = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        Size = OfficialSkinPresets.Vec(WIN_W, WIN_H);

        // 内容内边距：x=24
        const float padX = 24f;
        // Content width is 518 - 2*24 = 470.
        float conW = WIN_W - padX * 2f;

        // 第 1 行：左侧分类标签，右侧下拉
        float currentY = 119f - 70f;
        // Rows are placed by a running y that starts at 49 (119 - 70) and only grows; each block
        // below adds a fixed step.
        OfficialModalHelper.CreateRichLabel(this, "CategoryLabel",
            padX, currentY, 90, 28,
            "问题分类", 16, 0, true, 0xF5EED8);

        // The dropdown sits right of the 90px label plus a 4px gap: x = 24 + 94 = 118, width = 470
        // - 94 = 376.
        float ddX = padX + 90 + 4f;
        float ddWidth = conW - 90 - 4f;
        _categoryDropdown = CreateCategoryDropdown(this, "CategoryDropdown",
            ddX, currentY, ddWidth,
            ResolveCategories());

        // Next row at y = 49 + 38 = 87.
        currentY += 38f;

        // 描述标签 + 多行输入
        OfficialModalHelper.CreateRichLabel(this, "DescLabel",
            padX, currentY, conW, 26,
            "一句话描述问题", 16, 0, true, 0xF5EED8);

        // The input starts at 87 + 30 = 117 and is 70px tall, so the hint below it starts at 117 +
        // 74 = 191.
        currentY += 30f;
        _descInput = OfficialSkinPresets.InstantiateKit<OfficialInput>(
            "res://client/scripts/ui/official_kit/OfficialInput.tscn", "DescInput");
        _descInput.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        _descInput.BgStretchFlag = 3;
        _descInput.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        _descInput.Multiline = true;
        _descInput.PlaceholderText = "例如：第2回合放横扫千军卡住 / 某按钮点不动 / 技能伤害与描述不符";
        _descInput.MaxLength = 2000;
        _descInput.FontSize = 16;
        _descInput.ColorRgb = 0xF5EED8;
        // MaxLength caps the description at 2000 characters before it reaches the submit call.
        OfficialSkinPresets.ApplyBox(_descInput, padX, currentY, conW, DESC_INPUT_H);
        AddChild(_descInput);

        // 反馈提示
        currentY += 74f;
        OfficialModalHelper.CreateRichLabel(this, "DescHint",
            padX, currentY, conW, HINT_H,
            "提示：尽量写明“在哪张地图或第几回合 + 做了什么操作 + 出现什么异常”，无需手抄日志。",
            16, 0, false, 0xB8C6E0);

        // The snapshot card starts at 191 + 68 = 259 and is 150px tall.
        currentY += 68f;

        // 暗色现场快照卡
        var snapCard = OfficialModalHelper.CreateDarkInset(this, "SnapshotCard",
            padX, currentY, conW, SNAP_CARD_H);
        float cardPad = 10f;
        float cardWidth = conW - cardPad * 2f;
        OfficialModalHelper.CreateRichLabel(snapCard, "SnapshotTitle",
            cardPad, cardPad, cardWidth, 26,
            "自动附带现场快照（提交时实时采集，只读不改游戏数据）", 16, 0, true,
            0xFFD966);

        // Inside the card: the preview sits below the 26px title at y = 10 + 26 + 4 = 40, with
        // height 150 - 40 - 10 = 100 and width 470 - 20 = 450.
        float previewY = cardPad + 26 + 4;
        float previewH = SNAP_CARD_H - previewY - cardPad;
        _snapshotPreviewLabel = OfficialModalHelper.CreateRichLabel(snapCard, "SnapshotPreview",
            cardPad, previewY, cardWidth, previewH,
            "正在读取当前角色、地图、战斗与最近 80 条异常日志...", 16, 0, false,
            0xF5EED8);

        // 提交状态行（仅在非空时显示）
        currentY += 156f;
        // Status row at y = 259 + 156 = 415; it stays hidden until SetStatus or SetStatusInfo
        // gives it non-empty text.
        _statusLabel = OfficialModalHelper.CreateRichLabel(this, "StatusLabel",
            padX, currentY, conW, STATUS_H, string.Empty, 16, 0, false,
            0x4DA6FF);
        _statusLabel.Visible = false;

        // 分隔线
        currentY += HINT_H;
        // The divider is placed at 415 + HINT_H = 477, and the buttons at 477 + 12 = 489, so their
        // 28px height ends at 517, inside the 535px window.
        var divider = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "FooterDivider");
        divider.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
        divider.StretchFlag = 1;
        divider.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
        divider.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(divider, padX, currentY, conW, 2f);
        AddChild(divider);
        divider.RefreshVisual();

        // 底部按钮区：按钮高 28px
        currentY += 12f;

        const float legacyW = 144f;
        const float submitW = 120f;
        const float primaryGap = 12f;
        // Buttons are right-aligned: the right edge is 24 + 470 = 494, submit starts at 494 - 120
        // = 374, and the log button at 374 - 12 - 144 = 218.
        float primaryRight = padX + conW;
        float submitX = primaryRight - submitW;
        float legacyX = submitX - primaryGap - legacyW;
        _legacyReportBtn = OfficialModalHelper.CreatePresetButton(this, "LegacyReportBtn",
            "仅上报全量日志", legacyX, currentY, legacyW, 28f, OnLegacyLogReportClicked);

        _submitBtn = OfficialModalHelper.CreatePresetButton(this, "SubmitFeedbackBtn",
            "提交反馈", submitX, currentY, submitW, 28f, OnSubmitClicked, primaryRed: true);
    }

    /// <summary>
    /// Any exception from the service lookup is swallowed; a null service or an empty list also
    /// falls through to the defaults. A non-empty service list is copied into a new array.
    /// </summary>
    private static string[] ResolveCategories()
    {
        try
        {
            var svc = ServiceLocator.Get<DORSAREN.Client.Services.IFeedbackAnnouncementService>();
            if (svc?.FeedbackCategories != null && svc.FeedbackCategories.Count > 0)
                return svc.FeedbackCategories.ToArray();
        }
        catch { /* 服务不可用时回退默认 */ }
        return DefaultCategories;
    }

    /// <summary>装配官方 OfficialDropdown ⇧ 标题框 + 清单（向下弹出，按需滚动）。</summary>
    private static OfficialDropdown CreateCategoryDropdown(Node parent, string name, float x, float y, float w, string[] labels)
    {
        // All rects are relative to the dropdown's own box, which ApplyBox sizes to width w and
        // one 28px row. For w = 376 the arrow button is at x = 350 and the selected label is 338px
        // wide.
        var dd = OfficialSkinPresets.InstantiateKit<OfficialDropdown>(
            "res://client/scripts/ui/official_kit/OfficialDropdown.tscn", name);
        // Raised so the popup, which opens downward over the description rows, draws above
        // siblings added after it.
        dd.ZIndex = 20;
        dd.HeaderFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/d4d9570970f9eb3cf82a67d6e354b6f7899f9983719de40732863f5e7ff83ba1.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000001D:1284");
        dd.HeaderStretchFlag = 1;
        dd.HeaderPatchMargins = new Vector4I(10, 6, 10, 6);
        dd.HeaderBgRect = new Rect2(0f, 1f, w, 25f);
        dd.ArrowButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/4dda7030aad008052598519154ab70d39798882bb384b9e58abbbdd8be2005f6.tp@官服原始_20261027_4d:0x000014F5:2788");
        dd.ArrowButtonRect = new Rect2(w - 26f, 0f, 26f, 26f);
        dd.ArrowButtonStretchFlag = 1;
        dd.ArrowButtonPatchMargins = new Vector4I(8, 8, 8, 8);
        dd.ArrowUpFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128");
        dd.ArrowUpRect = new Rect2(w - 12f - 6f, 10f, 12f, 6f);
        dd.ArrowDownFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128");
        dd.ArrowDownRect = new Rect2(w - 12f - 6f, 10f, 12f, 6f);
        dd.SelectedLabelRect = new Rect2(8f, 2f, w - 26f - 12f, 22f);
        dd.FontSize = 16;
        dd.TextColorRgb = 0x121423;
        dd.PopupTextColorRgb = 0xF5EED8;
        dd.PopupFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/94a7312589c13152908392cdfca26a27425882de59ffeb1fb73581c5274a592c.sp@官服原始_20261027_94:0x00000FDE:2408");
        dd.PopupStretchFlag = 3;
        dd.PopupPatchMargins = OfficialSkinPresets.TooltipCardPatch;

        const float rowH = 28f;
        // Up to six rows are shown before scrolling: 5 default labels give 5*28 + 16 = 156; 10
        // labels give 6*28 + 16 = 184; zero labels fall to the 60px floor.
        float popupH = System.MathF.Max(60f, System.Math.Min(labels.Length, 6) * rowH + 16f);
        dd.PopupRect = new Rect2(0f, 28f, w, popupH);
        dd.ListRect = new Rect2(4f, 32f, w - 8f, popupH - 8f);
        dd.ScrollBarRect = new Rect2(w - 12f - 2f, 32f, 10f, popupH - 8f);
        dd.OptionRowHeight = rowH;
        dd.OptionRowFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724");
        dd.OptionLabels = labels;
        // An empty label list leaves nothing selected (-1), which GetSelectedCategory then maps to
        // the first default category.
        dd.SelectedIndex = labels.Length > 0 ? 0 : -1;

        OfficialSkinPresets.ApplyBox(dd, x, y, w, rowH);
        parent.AddChild(dd);

        return dd;
    }

    /// <summary>
    /// Reapplies the fixed size before syncing the background and centering, so both work from the
    /// 518x535 window. Runs deferred after _Ready and again on every open.
    /// </summary>
    private void FitAndCenter()
    {
        CustomMinimumSize = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        Size = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        SyncBackgroundNow();
        CenterOnGameArea();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // A submit still pending from an earlier opening was already invalidated by OnClosed
        // bumping _submitSeq, so unlocking here cannot be undone by a stale result.
        _isSubmitting = false;
        if (GodotObject.IsInstanceValid(_submitBtn)) _submitBtn.SetDisabledState(false);
        ClearStatusBox();
        RefreshSnapshotPreview();
        FitAndCenter();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        if (GodotObject.IsInstanceValid(_categoryDropdown)) _categoryDropdown.SetExpanded(false);
        // Invalidates any in-flight submit so its completion does not touch the status row or
        // button of a closed panel.
        _submitSeq++;
        _isSubmitting = false;
    }

    private void RefreshSnapshotPreview()
    {
        // Any failure while capturing the snapshot is shown in the preview label as text instead
        // of propagating.
        if (!GodotObject.IsInstanceValid(_snapshotPreviewLabel)) return;
        try
        {
            var snap = ServiceLocator.Get<IFeedbackAnnouncementService>().CaptureContextSnapshot();
            _snapshotPreviewLabel.SetContent(snap.ToPreviewText());
        }
        catch (System.Exception ex)
        {
            _snapshotPreviewLabel.SetContent("现场快照采集失败：" + ex.Message);
        }
    }

    private void OnSubmitClicked()
    {
        // Ignores clicks while a previous submit has not finished.
        if (_isSubmitting) return;
        string category = GetSelectedCategory();
        // Only the trimmed text is checked and sent; whitespace-only input is rejected before any
        // service call.
        string desc = (_descInput.GetText() ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(desc))
        {
            SetStatus(false, "请先用一句话描述遇到的问题或建议。");
            Feedback.Emit(FeedbackEvent.Fail, "问题反馈", "请先填写一句话问题描述");
            return;
        }

        _isSubmitting = true;
        // The button is disabled and the preview refreshed before the request starts, so the
        // player sees what context is being sent.
        int seq = ++_submitSeq;
        _submitBtn.SetDisabledState(true);
        RefreshSnapshotPreview();
        SetStatusInfo("正在提交反馈与四层现场快照...");

        // The task is discarded on purpose; SubmitAsync catches its own exceptions and updates the
        // UI itself.
        _ = SubmitAsync(seq, category, desc);
    }

    private async System.Threading.Tasks.Task SubmitAsync(int seq, string category, string desc)
    {
        try
        {
            var svc = ServiceLocator.Get<IFeedbackAnnouncementService>();
            var result = await svc.SubmitPlayerFeedbackAsync(category, desc);
            // After the await the panel may already be freed or queued for deletion; touching its
            // children then would fail.
            if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion()) return;
            // A mismatch means the panel was closed, or a newer submit started, while this one was
            // pending.
            if (seq != _submitSeq) return;

            _isSubmitting = false;
            _submitBtn.SetDisabledState(false);

            if (result.Ok)
            {
                // Empty server fields are replaced with display defaults so the success message
                // always has an id and a status.
                string ticket = string.IsNullOrWhiteSpace(result.FeedbackId) ? "已受理" : result.FeedbackId;
                string status = string.IsNullOrWhiteSpace(result.Status) ? "待AI复现" : result.Status;
                // The description is cleared only on success; on failure the text stays so the
                // player can retry.
                _descInput.SetText(string.Empty);
                SetStatus(true, $"提交成功！工单号：{ticket}（当前状态：{status}）。感谢您的反馈！");
                Feedback.Emit(FeedbackEvent.Success, "问题反馈", $"已提交反馈 {ticket} · 感谢反馈", "反馈");
                GameLog.I($"[PlayerFeedbackPanel] 反馈提交成功 ticket={ticket} status={status} category={category}");
                return;
            }

            string err = string.IsNullOrWhiteSpace(result.Error) ? "提交失败，请稍后重试" : result.Error;
            SetStatus(false, "提交失败：" + err);
            Feedback.Emit(FeedbackEvent.Fail, "问题反馈", err);
            GameLog.W("[PlayerFeedbackPanel] 反馈提交失败: " + err);
        }
        catch (System.Exception ex)
        {
            // Same validity and sequence checks as the success path; this path only unlocks the
            // button and shows the exception message.
            if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion()) return;
            if (seq != _submitSeq) return;
            _isSubmitting = false;
            _submitBtn.SetDisabledState(false);
            SetStatus(false, "提交异常：" + ex.Message);
        }
    }

    private void OnLegacyLogReportClicked()
    {
        // Independent of _isSubmitting, so it can run while a feedback submit is in flight.
        var reporter = ClientErrorReporter.Instance;
        if (reporter == null)
        {
            SetStatus(false, "日志上报组件尚未就绪，请稍后再试。");
            Feedback.Emit(FeedbackEvent.Fail, "问题反馈", "上报组件未就绪 · 稍后再试");
            GameLog.E("[PlayerFeedbackPanel] ClientErrorReporter.Instance null · 0 上报");
            return;
        }
        // The returned task is not awaited, so the success message and log line below are set as
        // soon as the call returns.
        reporter.ReportManualAsync("玩家手动全量日志");
        SetStatus(true, "已将本机全量运行日志打包上传至诊断服务器，感谢配合！");
        Feedback.Emit(FeedbackEvent.Success, "问题反馈", "全量日志已上报 · 感谢反馈", "上报");
        GameLog.I("[PlayerFeedbackPanel] 玩家手动上报全量日志 → 云服");
    }

    private string GetSelectedCategory()
    {
        var labels = _categoryDropdown.OptionLabels;
        int idx = _categoryDropdown.SelectedIndex;
        // Guards against a null label list or an out-of-range index by falling back to the first
        // built-in category.
        if (labels == null || idx < 0 || idx >= labels.Length) return DefaultCategories[0];
        return labels[idx];
    }

    private void SetStatus(bool ok, string text)
    {
        if (!GodotObject.IsInstanceValid(_statusLabel)) return;
        if (string.IsNullOrWhiteSpace(text))
        {
            ClearStatusBox();
            return;
        }

        // Only the colour differs between the success and failure cases; empty text hides the row
        // instead.
        _statusLabel.DefaultColorRgb = ok
            ? 0x6DF33A
            : 0xFFD966;
        _statusLabel.SetContent(text);
        _statusLabel.Visible = true;
    }

    /// <summary>
    /// Same as SetStatus but with the fixed in-progress colour, used while a submit is pending.
    /// </summary>
    private void SetStatusInfo(string text)
    {
        if (!GodotObject.IsInstanceValid(_statusLabel)) return;
        if (string.IsNullOrWhiteSpace(text))
        {
            ClearStatusBox();
            return;
        }
        _statusLabel.DefaultColorRgb = 0x4DA6FF;
        _statusLabel.SetContent(text);
        _statusLabel.Visible = true;
    }

    private void ClearStatusBox()
    {
        if (!GodotObject.IsInstanceValid(_statusLabel)) return;
        _statusLabel.SetContent(string.Empty);
        // Hiding the label keeps an empty status row from taking space or showing a stale message.
        _statusLabel.Visible = false;
    }
}
