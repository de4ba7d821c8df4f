/*
 * Runs a pet-fusion window with three columns. The left column picks a main pet and the right
 * column picks a secondary pet, both from one shared candidate list fetched from the server. The
 * middle column shows the preview the server computes for that pair, and a confirm button sends
 * the fusion request. Refresh calls LoadPetsAsync, which rebuilds _pets and clears both picks. A
 * row picked in either dropdown passes the client-side pairing check before it is stored in _main
 * or _sub, and once both are set RefreshCenterState requests a preview. BindOfficialNodes must run
 * right after the scene host mounts, because every later render method works through the side-pane
 * refs and center nodes it creates and simply returns when they are null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.Autoload;
using DORSAREN.Data;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 官服 WindowId=38「合宠」面板：左列选主宠、右列选副宠（候选池 = 携带中的召唤兽 ∪ 仓库），
/// 中列按服务端 pet_fusion_preview 结果展示造型概率、必带技能、冲突技能与概率保留技能，
/// 确认后由服务端执行炼妖并返回新召唤兽。
/// </summary>
public partial class OfficialPetFusionPanel : DataBoundPanel
{
    /// <summary>
    /// Assigned to WindowId in _Ready.
    /// </summary>
    public const int WINDOW_ID = 38;
    /// <summary>
    /// Panel size used for the panel itself, the host root, the background and the title strip; it
    /// also centers the title head, for example (796 - 184) * 0.5 = 306.
    /// </summary>
    public static int PANEL_W => 796;
    public static int PANEL_H => 516;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    /// <summary>
    /// Store fields this panel declares to its DataBoundPanel base; the panel itself reads
    /// character data from ClientStore when it loads candidates and builds ownership labels.
    /// </summary>
    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Characters, StoreField.PartyOrder, StoreField.PartyMembership, StoreField.PetStorage,
    };

    // ──────────────────────── 三列布局（面板左上角为基准）
    private const float COL_W = 228f;
    /// <summary>
    /// Column geometry works out edge to edge: left column 12..240, divider 246..278, middle
    /// 284..512, divider 518..550, right 556..784, leaving 12 px of margin inside the 796 px panel.
    /// </summary>
    private const float COL_H = 458f;
    /// <summary>
    /// Columns start at 42, below the 31 px title strip.
    /// </summary>
    private const float COL_TOP = 42f;
    private const float LEFT_X = 12f;
    const float DIV1_X = 246f, MID_X = 284f, DIV2_X = 518f, RIGHT_X = 556f;
    private const float DIV_W = 32f;
    private const float DIV_TOP = 48f;
    private const float DIV_H = 446f;

    /// <summary>
    /// Four 40 px columns with 2 px gaps give 4*40 + 3*2 = 166 px, which is the width the side
    /// skill grid is boxed to; three rows give 3*40 + 2*2 = 124 px, its height, so one page of 12
    /// cells fills it exactly.
    /// </summary>
    const int SKILL_CELL_EDGE = 40, SIDE_SKILL_COLS = 4, MID_GUARANTEED_COLS = 5;
    /// <summary>
    /// Cells per skill page, shared by the side grids and the paged grid of probabilistic skills in
    /// the middle column.
    /// </summary>
    const int PER_PAGE = 12;
    /// <summary>
    /// Upper bound on the page count; page math clamps to this even when the skill count or slot
    /// cap would need more pages.
    /// </summary>
    private const int MAX_SKILL_PAGES = 3;

    /// <summary>
    /// Scene mounted by OfficialWholeUiHost in _Ready; BindOfficialNodes looks up its named nodes
    /// afterwards.
    /// </summary>
    private const string OfficialScenePath = "res://client/scenes/ui/official_compiled/whole-ui-59e00ba980e96e88b6fffd9d99f8d597.tscn";

    // 技能格上下翻页箭头：官服原始图集原样透传。
    const string PetSkillArrowUpAsset = "res://client/assets/官服原始/0dbdc017739d1ceaa126eebe05912d349c916b5242e3d75592036eae06c09bf5.tp@官服原始_client0_UI_4b8bc2445dad832c2ef82314e7fb624bd59ff187d08a0ed522753f8321d078c8:0x00000005:1344";
    const string PetSkillArrowDownAsset = "res://client/assets/官服原始/c7889710ac43a7e90161863fe7398b8b6dd956136a128f5bacf1b7416d62cc6f.tp@官服原始_client0_UI_4b8bc2445dad832c2ef82314e7fb624bd59ff187d08a0ed522753f8321d078c8:0x00000031:1332";

    // ──────────────────────── 主⇄副宠配对规则
    private const string FUSE_CAT_PAOPAO = "泡泡灵仙";
    private const string FUSE_CAT_NORMAL = "普通召唤兽";
    /// <summary>
    /// Warning chosen by MatMismatchMsg when the main pet belongs to the premium group.
    /// </summary>
    private const string MAT_MSG_WHITELIST = "副宠只能选：泡泡灵仙、变异普通召唤兽、普通神兽、生肖神兽";
    /// <summary>
    /// Warning chosen by MatMismatchMsg when the main pet is an ordinary one.
    /// </summary>
    private const string MAT_MSG_NORMAL_MAIN = "副宠不能是神兽或泡泡灵仙";

    /// <summary>冲突技能问号按钮的提示文案。</summary>
    private const string CONFLICT_RULES_TIP =
        "炼妖时哪些技能会被保留(从最稳到看运气):\n" +
        "#Y1、必带技能#W：新宠造型自带的，一定保留\n" +
        "#Y2、你锁定的技能#W：你亲手锁在新宠造型上的，保留\n" +
        "#Y3、对方锁定的技能#W：另一只身上锁的，也能带过来\n" +
        "#Y4、珍藏、超级、限定神兽主的技能#W：这种主宠的技能全部保留\n" +
        "#Y5、其他普通技能#W：每个按概率，留不留看运气\n\n" +
        "#G同名一系的技能(比如必杀和高级必杀)最多留1个：#W\n" +
        "属于上面 1 到 4 条的，稳稳保留；\n" +
        "都只是第 5 条普通技能时，随机留 1 个，也可能都没留住。\n" +
        "新宠技能格子不够时，从最普通的开始往下舍弃。";

    /// <summary>
    /// Any non-empty rarity string counts, so every rarity tier is treated the same way in the
    /// premium checks.
    /// </summary>
    private static bool IsShen(PetListItemDto p) => !string.IsNullOrEmpty(p.ShenShouRarity);  // 神兽(任一稀有度)
    private static bool IsPaopaoCat(PetListItemDto p) => p.Category == FUSE_CAT_PAOPAO;        // 全称匹配
    /// <summary>
    /// Both conditions are needed; an ordinary-category pet that is not mutated is not in the
    /// whitelist.
    /// </summary>
    private static bool IsMutatedNormal(PetListItemDto p) => p.Category == FUSE_CAT_NORMAL && p.IsMutated;
    /// <summary>副宠白名单 {泡泡灵仙, 变异普通召唤兽, 普通神兽, 生肖神兽}。</summary>
    private static bool InPremiumWhitelist(PetListItemDto sub) =>
        IsPaopaoCat(sub) || IsMutatedNormal(sub) || sub.ShenShouRarity is "普通" or "生肖";

    /// <summary>客户端预校验配对规则：
    /// 主={泡泡灵仙|神兽}→副必须∈白名单；主=普通召唤兽→副必须不是神兽且非泡泡灵仙。
    /// 主/副任一为空(部分选) → 放行。</summary>
    private static bool LegalPair(PetListItemDto? main, PetListItemDto? sub)
    {
        // A half-finished selection passes, so a secondary pet can be chosen before a main pet;
        // the check then runs again when the other side is filled.
        if (main == null || sub == null) return true;
        // Example: main is a divine beast and the secondary pet is a mutated ordinary pet, so
        // mainPremium is true and InPremiumWhitelist returns true, a legal pair; with a
        // non-mutated ordinary secondary pet it returns false.
        bool mainPremium = IsPaopaoCat(main) || IsShen(main);
        bool subPremium = IsShen(sub) || IsPaopaoCat(sub);
        // For an ordinary main pet only the inverse holds: any divine beast or bubble-category
        // secondary pet makes subPremium true, so the pair is rejected.
        return mainPremium ? InPremiumWhitelist(sub) : !(subPremium);
    }

    /// <summary>不合法配对的文案。</summary>
    private static string MatMismatchMsg(PetListItemDto main)
        => IsPaopaoCat(main) || IsShen(main) ? MAT_MSG_WHITELIST : MAT_MSG_NORMAL_MAIN;

    /// <summary>下拉列表展示标签：名字 + 等级。</summary>
    private string[] BuildDropdownPetCaptions()
    {
        // Captions are index-aligned with _pets; the scroll list filters and reorders display
        // rows, and ResolveSourceIndex maps each row back to this index.
        string[] captions = new string[_pets.Count];
        for (int i = 0; i < _pets.Count; i++)
        {
            PetListItemDto p = _pets[i];
            captions[i] = $"{p.Name}({p.Level}级)";
        }
        return captions;
    }

    /// <summary>
    /// Search predicate handed to the dropdown's search box. An empty keyword keeps every row;
    /// otherwise a row matches when the caption, the model name or the ownership label contains the
    /// keyword, ignoring case.
    /// </summary>
    private bool MatchFusionPetSearch(string caption, int srcIdx, string keyword)
    {
        if (string.IsNullOrEmpty(keyword))
        {
            return true;
        }

        if (caption.Contains(keyword, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The model and ownership checks need the pet itself, so they only run when srcIdx is
        // inside _pets.
        if (srcIdx >= 0 && srcIdx < _pets.Count)
        {
            PetListItemDto pet = _pets[srcIdx];
            if (!string.IsNullOrEmpty(pet.Model) && pet.Model.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Building the ownership label with the current character names lets a search for a
            // carrier's name, or for the storage wording, find the pets held there.
            if (FormatPetOwnershipLabel(pet, BuildCharacterNameMap()).Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private void SyncDropdownSelectionToPicked(SidePaneRefs? side)
    {
        if (side?.DropdownScroll == null)
        {
            return;
        }

        // 高亮当前侧已选中的召唤兽。
        PetListItemDto? picked = side.IsMain ? _main : _sub;
        // Stays -1 when nothing is picked on this side or when the picked pet is not among the
        // currently visible rows, which clears the highlight.
        int hotDisplayIdx = -1;
        if (picked != null)
        {
            // Scans display rows rather than _pets, because the search filter can hide or reorder
            // rows and the highlight has to be set by display index.
            for (int i = 0, cnt = side.DropdownScroll.VirtualItemCount; i < cnt; i++)
            {
                int srcIdx = side.DropdownScroll.ResolveSourceIndex(i);
                // Compared by Id, not by reference, so the match still holds if _pets has been
                // rebuilt with fresh objects.
                if (srcIdx >= 0 && srcIdx < _pets.Count && _pets[srcIdx].Id == picked.Id)
                {
                    hotDisplayIdx = i;
                    break;
                }
            }
        }

        side.DropdownScroll.SetSelectedIndex(hotDisplayIdx);
    }

    private void PopulateDropdownList(SidePaneRefs? side)
    {
        if (side?.DropdownScroll == null)
        {
            return;
        }

        // 重开下拉：清搜索框 + 过滤回全量。
        side.DropdownSearch?.Clear(false);
        // The filter is reset before syncing the highlight, so the display index found afterwards
        // refers to the unfiltered rows that are about to be drawn.
        side.DropdownScroll.RefreshSearchFilter("");
        SyncDropdownSelectionToPicked(side);
        // Redrawing the rows also re-runs the row colour resolver, so the greying reflects the
        // picks as they are now.
        side.DropdownScroll.RefreshVirtualRows();
    }

    // ──────────────────────── 候选池与选择状态
    private List<PetListItemDto> _pets = new();
    /// <summary>
    /// Sent with each preview request; reset to true whenever the candidates reload or a pet is
    /// picked, and forced to true when the server reports full attributes.
    /// </summary>
    private bool _resultIsMain = true;   // 预检的产出造型：主宠造型 / 副宠造型
    /// <summary>玩家选中的「重点保留」副宠技能。</summary>
    private readonly List<string> _chosenSkills = new();

    // ──────────────────────── 状态 ────────────────────────
    private OfficialWholeUiHost? _host;
    private Control? _subpageRoot;
    private SidePaneRefs? _leftSide;
    private SidePaneRefs? _rightSide;
    private Control?       _centerCol;
    private OfficialRichText? _midStatus;        // 中列顶状态文字：请选主宠/请选副宠/合宠算式
    private OfficialRichText? _midEmptyHint;     // 中列空态提示（未选齐时）
    private ScrollContainer? _midScroll;         // 选齐后中列预览滚动区
    private VBoxContainer? _midSkillHost;        // 中列预览内容
    private OfficialButton? _btnHeChong;
    /// <summary>
    /// The picked main and secondary pets. OnPetPicked never lets them share an Id, and the fuse
    /// button is only enabled while both are set.
    /// </summary>
    private PetListItemDto? _main;
    private PetListItemDto? _sub;
    private int _loadSeq;                        // 防异步拉取竞态：仅末次发起的结果可落槽

    public override void _Ready()
    {
        WindowId   = WINDOW_ID;
        Tier       = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        // BindOfficialNodes dereferences _host unconditionally, so the host has to be mounted
        // first.
        _host = OfficialWholeUiHost.Mount(this, OfficialScenePath, "ImageBg");
        BindOfficialNodes();
    }

    public override void _ExitTree()
    {
        // Releases the mounted scene host when the panel leaves the tree; the field is nulled so
        // nothing uses it afterwards.
        _host?.Dispose();
        _host = null;
        base._ExitTree();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // Opening and closing the panel both collapse the dropdowns, so a list left open earlier
        // does not reappear.
        CloseDropdowns();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        CloseDropdowns();
        // Also hides any tooltip left over from hovering a dropdown row or the rules button.
        TooltipManager.Instance?.HideTooltip();
    }

    protected override void Refresh()
    {
        // While the panel is hidden no request is sent; the list is only fetched when it can be
        // seen.
        if (!IsVisibleInTree()) return;
        LoadPetsAsync();
    }

    /// <summary>
    /// Uses the active character, falls back to the first one, and returns 0 when there are no
    /// characters; LoadPetsAsync treats any value up to 0 as having nothing to fetch.
    /// </summary>
    private static long CurCharId()
        => ClientStore.Instance?.Characters is { Count: > 0 } cs
            ? (cs.FirstOrDefault(c => c.IsActive) ?? cs[0]).Id
            : 0;

    // ──────────────────────── 绑官服 .tscn 节点 ────────────────────────

    private void BindOfficialNodes()
    {
        // The scene's tab group is used only to reach the page root of tab 1; the tab bar is then
        // hidden and made to ignore the mouse, so that page is the only content shown.
        var tabs = _host!.Field<OfficialTabGroup>("GroupButtonType");
        if (tabs != null)
        {
            tabs.SelectTab(1);
            _subpageRoot = _host.FindPageRoot(tabs, 1);
            tabs.Visible = false;
            tabs.MouseFilter = MouseFilterEnum.Ignore;
        }

        // The root's StateBinding child is detached first and then queued for freeing.
        Node? strayBinding = _host.Root.GetNodeOrNull("StateBinding");
        if (strayBinding != null)
        {
            _host.Root.RemoveChild(strayBinding);
            strayBinding.QueueFree();
        }
        _host.HideNodes("ButtonQuestionMark",
            "GroupButtonType", "ImageXiLian", "ImageHeChong", "ImageDaShu", "ImageLianHua", "ImageNeiDan");

        // 面板壳 796×516
        OfficialSkinPresets.ApplyBox(this, Position.X, Position.Y, PANEL_W, PANEL_H);
        OfficialSkinPresets.ApplyBox(_host.Root, 0f, 0f, PANEL_W, PANEL_H);

        var main = _host.Field<OfficialNineSlice>("ImageBg");
        if (main != null) { OfficialSkinPresets.ApplyBox(main, 0f, 0f, PANEL_W, PANEL_H); main.RefreshVisual(); }

        var title = _host.Field<OfficialNineSlice>("ImageTitleBg");
        if (title != null) { OfficialSkinPresets.ApplyBox(title, 0f, 0f, PANEL_W, 31f); title.RefreshVisual(); }

        var head = _host.Field<OfficialNineSlice>("ImageTitleHead");
        if (head != null) { OfficialSkinPresets.ApplyBox(head, (PANEL_W - 184f) * 0.5f, 0f, 184f, 27f); head.RefreshVisual(); }

        var titleText = _host.Field<OfficialRichText>("RichLabelTitle");
        if (titleText != null)
        {
            // Title text is centered as (796 - 300) * 0.5 = 248 and drawn white with a dark
            // one-pixel edge.
            OfficialSkinPresets.ApplyBox(titleText, (PANEL_W - 300f) * 0.5f, 6f, 300f, 22f);
            titleText.DefaultColorRgb = 0xFFFFFF;
            titleText.EdgeColorRgb    = 0x1A120B;
            titleText.EdgeLen = 1;
            titleText.SetContent("合宠");
        }
        var close = _host.Field<OfficialButton>("ButtonClose");
        // Close button sits 27 px in from the right edge, at x = 769.
        if (close != null) { OfficialSkinPresets.ApplyBox(close, PANEL_W - 27f, 6f, 18f, 18f); close.RefreshAll(); }

        // Without the subpage root no columns are built; the side refs and center nodes stay null
        // and every later render call returns early.
        if (_subpageRoot == null) return;

        OfficialSkinPresets.ApplyBox(_subpageRoot, 0f, 0f, PANEL_W, PANEL_H);

        // 左右两列
        var left = _subpageRoot.GetNodeOrNull<Control>("PanelLeft");
        var right = _subpageRoot.GetNodeOrNull<Control>("PanelRight");
        if (left != null) OfficialSkinPresets.ApplyBox(left, LEFT_X, COL_TOP, COL_W, COL_H);
        if (right != null) OfficialSkinPresets.ApplyBox(right, RIGHT_X, COL_TOP, COL_W, COL_H);

        // 金花竖分隔条：左条取场景自带，右条按左条样式复制一份
        var divA = _subpageRoot.GetNodeOrNull<OfficialNineSlice>("ImageHuawen2");
        // The right divider is only created when the scene's left divider exists, since it copies
        // that divider's frames, stretch mode, patch margins and tiling.
        if (divA != null)
        {
            OfficialSkinPresets.ApplyBox(divA, DIV1_X, DIV_TOP, DIV_W, DIV_H);
            divA.MouseFilter = MouseFilterEnum.Ignore;
            divA.RefreshVisual();
            var divB = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "ImageHuawenRight");
            OfficialSkinPresets.ApplyBox(divB, DIV2_X, DIV_TOP, DIV_W, DIV_H);
            divB.FramePaths = divA.FramePaths;
            divB.StretchFlag = divA.StretchFlag;
            divB.PatchMargins = divA.PatchMargins;
            divB.TileCenter = divA.TileCenter;
            divB.MouseFilter = MouseFilterEnum.Ignore;
            _subpageRoot.AddChild(divB);
            divB.RefreshVisual();
        }

        // Order matters: both side panes must exist before the empty-state refreshes run, and
        // RefreshCenterState then disables the fuse button and shows the prompt to pick a main
        // pet.
        _leftSide = SetupSidePane(left, isMain: true);
        _rightSide = SetupSidePane(right, isMain: false);
        BuildCenterColumn();
        RefreshSide(_leftSide, null);
        RefreshSide(_rightSide, null);
        RefreshCenterState();
    }

    /// <summary>中列：状态文字 + 分隔线 + 空态提示 + 预览滚动区 + 合宠按钮。</summary>
    private void BuildCenterColumn()
    {
        _centerCol = MakeControl("PanelCenter");
        // The column container lets the mouse pass through; its own children handle input.
        _centerCol.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_centerCol, MID_X, COL_TOP, COL_W, COL_H);
        _subpageRoot!.AddChild(_centerCol);

        _midStatus = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn", "MidStatus");
        OfficialSkinPresets.ApplyBox(_midStatus, 0f, 2f, COL_W, 24f);
        _midStatus.FontSize = 16;
        _midStatus.AlignMode = (int)HorizontalAlignment.Center;
        _midStatus.DefaultColorRgb = 0xF5EED8;
        _midStatus.EdgeColorRgb    = 0x1A120B;
        _midStatus.EdgeLen = 1;
        _midStatus.Interactive = false;
        _centerCol.AddChild(_midStatus);

        var topDivider = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "MidTopDivider");
        OfficialSkinPresets.ApplyBox(topDivider, 0f, 28f, COL_W, 2f);
        topDivider.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
        topDivider.StretchFlag = 1;
        topDivider.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
        topDivider.MouseFilter = MouseFilterEnum.Ignore;
        _centerCol.AddChild(topDivider);

        _midEmptyHint = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn", "MidEmptyHint");
        OfficialSkinPresets.ApplyBox(_midEmptyHint, 0f, 44f, COL_W, 24f);
        _midEmptyHint.FontSize = 16;
        _midEmptyHint.AlignMode = (int)HorizontalAlignment.Center;
        _midEmptyHint.DefaultColorRgb = 0x8A847C;
        _midEmptyHint.EdgeColorRgb = 0x1A120B;
        _midEmptyHint.EdgeLen = 1;
        _midEmptyHint.Interactive = false;
        _midEmptyHint.SetContent("选齐主副宠查看预览");
        _centerCol.AddChild(_midEmptyHint);

        _midScroll = MakeScroll("MidPreviewScroll");
        _midScroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        // The preview area spans y 34..416, leaving room below it for the fuse button at y 424.
        OfficialSkinPresets.ApplyBox(_midScroll, 0f, 34f, COL_W, 382f);
        // Hidden until both pets are picked; RefreshCenterState toggles it together with the empty
        // hint.
        _midScroll.Visible = false;
        _centerCol.AddChild(_midScroll);
        _midSkillHost = MakeVBox(8, "MidSkillHost");
        _midSkillHost.MouseFilter = MouseFilterEnum.Ignore;
        _midSkillHost.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _midScroll.AddChild(_midSkillHost);

        // 合宠按钮：场景自带，挪到中列底部
        _btnHeChong = _subpageRoot.GetNodeOrNull<OfficialButton>("ButtonHeChong");
        if (_btnHeChong != null)
        {
            _btnHeChong.Reparent(_centerCol, false);
            OfficialSkinPresets.ApplyBox(_btnHeChong, 68f, 424f, 92f, 28f);
            OfficialSkinPresets.StylePresetButton(_btnHeChong,
                "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084",
                OfficialSkinPresets.RedButtonPatch, false);
            _btnHeChong.CaptionText = "合 宠";
            // Starts disabled; RefreshCenterState enables it once both picks are set.
            _btnHeChong.IsDisabled = true;
            _btnHeChong.Activated += OnFusePressed;
            _btnHeChong.RefreshAll();
        }
    }

    private SidePaneRefs SetupSidePane(Control? pane, bool isMain)
    {
        // A refs object is returned even when the pane is missing, so callers can pass it around
        // and later methods stop at the null Root.
        var refs = new SidePaneRefs { IsMain = isMain, Root = pane };
        if (pane == null) return refs;

        // The scene's click panel is hidden and made to ignore the mouse.
        if (pane.GetNodeOrNull<Control>("PanelClickPanel") is { } click)
        {
            click.Visible = false;
            click.MouseFilter = MouseFilterEnum.Ignore;
        }

        // 召唤兽模型预览
        if (pane.GetNodeOrNull<Control>("ImageBG") is { } imageBg)
        {
            // Preview fills the ImageBG node and plays automatically; RefreshSide loads the picked
            // pet's model into it.
            refs.ModelPreview = new PetModelPreview { AutoPlay = true };
            refs.ModelPreview.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            refs.ModelPreview.Init(220, 142);
            imageBg.AddChild(refs.ModelPreview);
        }

        StyleSideStaticLabels(pane);
        refs.NameTip = pane.GetNodeOrNull<OfficialRichText>("RichLabelTip");

        // ──────────────────────── 召唤兽下拉列表（搜索框 + 虚拟滚动列表 + 滚动条）
        refs.DropdownBox = pane.GetNodeOrNull<Control>("PanelSummonList");
        if (refs.DropdownBox != null)
        {
            refs.DropdownBox.Visible = false;
            refs.DropdownBox.MoveToFront();
            // The dropdown box is at least 196×224, growing to the scene size when that is larger.
            float boxW = MathF.Max(196f, refs.DropdownBox.Size.X);
            float boxH = MathF.Max(224f, refs.DropdownBox.Size.Y);
            OfficialSkinPresets.ApplyBox(refs.DropdownBox, refs.DropdownBox.Position.X, refs.DropdownBox.Position.Y, boxW, boxH);
            var solidBg = OfficialModalHelper.CreateSolidContainer(refs.DropdownBox, "DropdownSolidBg",
                0f, 0f, boxW, boxH, OfficialSolidContainerStyle.DarkDialog, true);
            // The solid backing is moved to child index 0 so it draws behind the box's other
            // children.
            refs.DropdownBox.MoveChild(solidBg, 0);
            if (refs.DropdownBox.GetNodeOrNull<OfficialNineSlice>("ImageBg") is { } dropBg)
            {
                dropBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248");
                dropBg.StretchFlag = 3;
                dropBg.PatchMargins = OfficialSkinPresets.DarkInsetPanelPatch;
                dropBg.TileCenter = false;
                dropBg.AlphaByte = 255;
                dropBg.BlockInput = false;
                dropBg.MouseFilter = MouseFilterEnum.Ignore;
                OfficialSkinPresets.ApplyBox(dropBg, 0f, 0f, boxW, boxH);
                dropBg.RefreshVisual();
            }

            const float pad = 4f;
            const float searchH = 28f;
            float searchW = boxW - pad * 2f;
            refs.DropdownSearch = OfficialSkinPresets.InstantiateKit<OfficialSearchBox>(
                "res://client/scripts/ui/official_kit/OfficialSearchBox.tscn", "DropdownSearchBox");
            refs.DropdownSearch.BoxWidth = searchW;
            refs.DropdownSearch.BoxHeight = searchH;
            refs.DropdownSearch.PlaceholderText = "搜召唤兽/归属...";
            OfficialSkinPresets.ApplyBox(refs.DropdownSearch, pad, pad, searchW, searchH);
            refs.DropdownBox.AddChild(refs.DropdownSearch);

            // With the minimum 196×224 box: listTop = 4 + 28 + 4 = 36, listH = 224 - 36 - 4 = 184,
            // listW = 196 - 14 - 12 = 170, and the bar sits at x = 178, so list, gap, bar and
            // padding fill the width exactly.
            float listTop = pad + searchH + pad;
            float listH = MathF.Max(60f, boxH - listTop - pad);
            const float barW = 14f;
            float listW = MathF.Max(80f, boxW - barW - pad * 3f);
            if (refs.DropdownBox.GetNodeOrNull<Control>("PanelBar") is { } bar)
            {
                OfficialSkinPresets.ApplyBox(bar, boxW - barW - pad, listTop, barW, listH);
                if (bar.GetNodeOrNull<CanvasItem>("ImageBarBg") is { } barBg)
                    barBg.Visible = false;
            }
            var scrollBar = refs.DropdownBox.GetNodeOrNull<OfficialScrollBar>("PanelBar/VScrollSingleBar");
            if (scrollBar != null)
                OfficialModalHelper.ConfigureVerticalScrollBar(scrollBar, 0f, 0f, listH, barW);

            refs.DropdownScroll = refs.DropdownBox.GetNodeOrNull<OfficialScrollList>("ScrollPanelSummon");
            if (refs.DropdownScroll != null)
            {
                OfficialSkinPresets.ApplyBox(refs.DropdownScroll, pad, listTop, listW, listH);
                // Virtual rows are 30 px tall.
                refs.DropdownScroll.ConfigureStandardDarkVirtualList(listW, 30f, 4f, 1);
                if (scrollBar != null)
                    refs.DropdownScroll.BindScrollBar(scrollBar);

                // 已被另一侧选走或配对不合法的行置灰
                refs.DropdownScroll.RowColorRgbResolver = displayIdx =>
                {
                    int srcIdx = refs.DropdownScroll!.ResolveSourceIndex(displayIdx);
                    // A display row that does not map into _pets is also drawn grey.
                    if (srcIdx < 0 || srcIdx >= _pets.Count) return 0x8A847C;
                    PetListItemDto pet = _pets[srcIdx];
                    bool takenByOther = refs.IsMain
                        ? _sub != null && _sub.Id == pet.Id
                        : _main != null && _main.Id == pet.Id;
                    bool legal = refs.IsMain
                        ? _sub == null || LegalPair(pet, _sub)
                        : _main == null || LegalPair(_main, pet);
                    return !takenByOther && legal ? 0 : 0x8A847C;
                };
                refs.DropdownScroll.RowHovered += (displayIdx, globalRect) =>
                {
                    int srcIdx = refs.DropdownScroll!.ResolveSourceIndex(displayIdx);
                    if (srcIdx < 0 || srcIdx >= _pets.Count) return;
                    TooltipManager.Instance?.Show(BuildPetOwnershipTooltip(_pets[srcIdx], BuildCharacterNameMap()), globalRect);
                };
                refs.DropdownScroll.RowHoverExited += () => TooltipManager.Instance?.HideTooltip();
                // Activation maps the display row back to a _pets index before picking, because
                // filtering makes the two indices differ.
                refs.DropdownScroll.RowActivated += displayIdx =>
                {
                    int srcIdx = refs.DropdownScroll!.ResolveSourceIndex(displayIdx);
                    if (srcIdx >= 0 && srcIdx < _pets.Count)
                        OnPetPicked(refs.IsMain, srcIdx);
                };
                // Wires the search box to the caption builder and to MatchFusionPetSearch, both of
                // which work on _pets indices.
                refs.DropdownScroll.AttachSearchBox(refs.DropdownSearch, BuildDropdownPetCaptions, MatchFusionPetSearch, null, null);
            }
        }

        // 「选择」按钮：开/关本侧下拉
        if (pane.GetNodeOrNull<OfficialButton>("ButtonSelect") is { } btnSelect)
        {
            OfficialSkinPresets.StylePresetButton(btnSelect,
                "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
                OfficialSkinPresets.BlueSecondaryButtonPatch, false);
            btnSelect.CaptionText = "选择";
            btnSelect.RefreshAll();
            btnSelect.Activated += () =>
            {
                if (refs.DropdownBox == null) return;
                // Visibility is read before CloseDropdowns hides both lists, so a second click on
                // the same button closes its list, and opening one side always closes the other.
                bool open = !refs.DropdownBox.Visible;
                CloseDropdowns();
                refs.DropdownBox.Visible = open;
                if (open)
                {
                    refs.DropdownBox.MoveToFront();
                    // Both the box and its pane are raised, so the open list draws above the
                    // neighbouring column.
                    pane.MoveToFront();
                    PopulateDropdownList(refs);
                }
            };
        }

        // ──────────────────────── 技能区：技能格 + 翻页箭头 + 内丹提示
        if (pane.GetNodeOrNull<Control>("PanelSkill") is { } skPanel)
        {
            // Four-column grid with 2 px gaps, boxed to 166×124 so one page of 12 cells fits.
            refs.SkillGrid = MakeGrid(SIDE_SKILL_COLS, 2, 2);
            refs.SkillGrid.MouseFilter = MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(refs.SkillGrid, LEFT_X, 304f, 166f, 124f);
            skPanel.AddChild(refs.SkillGrid);

            refs.BtnSkillUp = CreatePetSkillArrowButton("SideSkillBtnUp", isUp: true, () =>
            {
                // Up does nothing on the first page. Down increments without a bound check;
                // RenderSideSkills clamps the page back into range.
                if (refs.SkillPage <= 0) return;
                refs.SkillPage--;
                RenderSideSkills(refs, refs.IsMain ? _main : _sub);
            });
            OfficialSkinPresets.ApplyBox(refs.BtnSkillUp, 181f, 304f, 15f, 22f);
            refs.BtnSkillUp.Visible = false;
            skPanel.AddChild(refs.BtnSkillUp);
            refs.BtnSkillDown = CreatePetSkillArrowButton("SideSkillBtnDown", isUp: false, () =>
            {
                refs.SkillPage++;
                RenderSideSkills(refs, refs.IsMain ? _main : _sub);
            });
            OfficialSkinPresets.ApplyBox(refs.BtnSkillDown, 181f, 406f, 16f, 22f);
            refs.BtnSkillDown.Visible = false;
            skPanel.AddChild(refs.BtnSkillDown);

            // Shown instead of the skill grid when the second sub-tab is selected.
            refs.NeidanHint = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
                "res://client/scripts/ui/official_kit/OfficialRichText.tscn", "NeidanHint");
            OfficialSkinPresets.ApplyBox(refs.NeidanHint, 16f, 356f, 164f, 48f);
            refs.NeidanHint.FontSize = 16;
            refs.NeidanHint.DefaultColorRgb = 0xF5EED8;
            refs.NeidanHint.EdgeColorRgb = 0x1A120B;
            refs.NeidanHint.EdgeLen = 1;
            refs.NeidanHint.Visible = false;
            skPanel.AddChild(refs.NeidanHint);
        }

        // 技能/内丹 页签
        if (pane.GetNodeOrNull<OfficialTabGroup>("GroupButtonType") is { } grp)
        {
            grp.SelectTab(0);
            grp.TabSelected += idx =>
            {
                // Sub-tab choice is stored per side, and the side re-renders with whichever pet is
                // currently picked on it.
                refs.SubTab = idx;
                RenderSideSkills(refs, refs.IsMain ? _main : _sub);
            };
        }

        return refs;
    }

    private static void StyleSideStaticLabels(Control pane)
    {
        // Panes without an attribute panel keep the scene's label styling.
        if (pane.GetNodeOrNull<Control>("PanelAttribute") is not { } attr) return;

        string[] potentialLabels = { "RichLabelAtk", "RichLabelDef", "RichLabelPhysical", "RichLabelMagic", "RichLabelSpeed", "RichLabelEvade" };
        foreach (string key in potentialLabels)
        {
            if (attr.GetNodeOrNull<OfficialRichText>(key) is { } rt)
            {
                rt.DefaultColorRgb = 0xF5EED8;
                rt.EdgeColorRgb = 0x1A120B;
                rt.EdgeLen = 1;
                rt.SetContent(rt.ContentText);
            }
        }

        string[] highlightLabels = { "RichLabelLife", "RichLabelWuxing", "RichLabelGrowUp" };
        foreach (string key in highlightLabels)
        {
            if (attr.GetNodeOrNull<OfficialRichText>(key) is { } rt)
            {
                // These three labels get a gold fill; the other attribute captions are drawn in
                // cream.
                rt.DefaultColorRgb = 0xFFD966;
                rt.EdgeColorRgb = 0x1A120B;
                rt.EdgeLen = 1;
                rt.SetContent(rt.ContentText);
            }
        }
    }

    // ──────────────────────── 内部交互 ────────────────────────

    /// <summary>收起两侧下拉并关掉悬浮提示。</summary>
    private void CloseDropdowns()
    {
        // Shared by open, close, reload and pick handling, so both lists are always collapsed
        // together and any row tooltip is hidden.
        if (_leftSide?.DropdownBox != null) _leftSide.DropdownBox.Visible = false;
        if (_rightSide?.DropdownBox != null) _rightSide.DropdownBox.Visible = false;
        TooltipManager.Instance?.HideTooltip();
    }

    // ──────────────────────── Refresh 调用入口 ────────────────────────
    private async void LoadPetsAsync()
    {
        // Each call takes a new sequence number; after the await only the call whose number is
        // still current may apply its result.
        int seq = ++_loadSeq;
        long curChar = CurCharId();
        List<PetListItemDto> listed;
        if (curChar <= 0)
        {
            listed = new();
        }
        else
        {
            try
            {
                listed = await PetOpsClient.ListPetsAsync(curChar, true);
            }
            catch (Exception ex)
            {
                // A failed fetch is logged and treated as an empty list, so the panel still resets
                // to an empty selection.
                GameLog.E($"[OfficialPetFusionPanel] 拉列表失败: {ex.Message}");
                listed = new();
            }
        }

        // 防竞态:仅末次发起的请求落槽,过期结果直接丢弃。
        if (!IsInstanceValid(this) || seq != _loadSeq) return;

        // Party order is taken from the order of characters in ClientStore.
        var partyRows = ClientStore.Instance?.Characters.Select(c => c.Id).ToList() ?? new();
        _pets = SortFusionCandidates(listed, curChar, partyRows);
        // Every reload clears both picks, the output mode and the chosen skills, so pets consumed
        // by a fusion cannot stay selected.
        _main = null; _sub = null;
        _resultIsMain = true;
        _chosenSkills.Clear();
        CloseDropdowns();
        RefreshSide(_leftSide, null);
        RefreshSide(_rightSide, null);
        RefreshCenterState();
    }

    /// <summary>供回归测试直接注入候选宠物。</summary>
    internal void SetCandidatesForTest(IReadOnlyList<PetListItemDto> pets)
    {
        // Bumping the sequence makes any pending LoadPetsAsync discard its result, so it cannot
        // overwrite the injected list.
        _loadSeq++;
        long cur = CurCharId();
        var party = ClientStore.Instance?.Characters.Select(c => c.Id).ToList() ?? new();
        _pets = SortFusionCandidates(pets, cur, party);
        _main = null; _sub = null; _resultIsMain = true; _chosenSkills.Clear();
        CloseDropdowns();
        RefreshSide(_leftSide, null);
        RefreshSide(_rightSide, null);
        RefreshCenterState();
    }

    /// <summary>合宠候选排序：本角色携带(出战在前) > 队伍中其他角色携带(按队伍顺序) > 仓库(按页) > 其他。</summary>
    internal static List<PetListItemDto> SortFusionCandidates(
        IReadOnlyList<PetListItemDto> pets, long curCharId, IReadOnlyList<long> partyCharOrder)
    {
        // Sort keys in order: ownership tier, then a rank inside the tier, then the carrier id,
        // then the original index, which keeps equal items in input order. Example: current
        // character 5, party [5, 7, 9], pets A (storage page 2), B (carried by 9), C (carried and
        // active on 5), D (carried by 5, not active), E (carried by 7) sort as C, D, E, B, A.
        if (pets == null || pets.Count == 0) return new();
        var partyRank = new Dictionary<long, int>();
        if (partyCharOrder != null)
            for (int i = 0; i < partyCharOrder.Count; i++)
                partyRank.TryAdd(partyCharOrder[i], i);
        return pets
            .Select((pet, idx) => (pet, idx))
            .OrderBy(item =>
            {
                var p = item.pet;
                if (p.StoragePageIndex == 0 && p.CarriedByCharacterId == curCharId && curCharId > 0)
                    return 0;
                if (p.StoragePageIndex == 0 && p.CarriedByCharacterId > 0) return 1;
                if (p.StoragePageIndex >= 1) return 2;
                // Pets on page 0 with no carrier id, or with a negative page index, land in the
                // last tier.
                return 3;
            })
            .ThenBy(item =>
            {
                var p = item.pet;
                if (p.StoragePageIndex == 0 && p.CarriedByCharacterId == curCharId && curCharId > 0)
                    return p.ActiveByCharacterId == curCharId ? 0 : 1;
                if (p.StoragePageIndex == 0 && p.CarriedByCharacterId > 0
                    && partyRank.TryGetValue(p.CarriedByCharacterId, out int rank))
                    return rank;
                if (p.StoragePageIndex >= 1) return p.StoragePageIndex;
                // Carried pets whose carrier is not in the party get int.MaxValue here, so the
                // carrier-id key that follows groups them by character.
                return int.MaxValue;
            })
            .ThenBy(item =>
            {
                var p = item.pet;
                return p.StoragePageIndex == 0 && p.CarriedByCharacterId > 0
                    ? p.CarriedByCharacterId : 0L;
            })
            .ThenBy(item => item.idx)
            .Select(item => item.pet)
            .ToList();
    }

    /// <summary>下拉列表归属行文案。</summary>
    internal static string FormatPetOwnershipLabel(PetListItemDto pet,
        IReadOnlyDictionary<long, string> charNames)
    {
        if (pet == null) return string.Empty;
        // A storage page of 1 or more takes precedence over any carrier id.
        if (pet.StoragePageIndex >= 1) return $"归属：仓库 第{pet.StoragePageIndex}页";
        // A carrier missing from the map, or with a blank name, is shown by its raw id instead.
        string name = charNames != null
                      && charNames.TryGetValue(pet.CarriedByCharacterId, out string? n)
                      && !string.IsNullOrWhiteSpace(n)
            ? n
            : $"角色#{pet.CarriedByCharacterId}";
        return $"归属：{name}（携带中）";
    }

    /// <summary>下拉行悬浮提示：名字等级 + 归属。</summary>
    internal static ItemTooltipFactory.TooltipContent BuildPetOwnershipTooltip(PetListItemDto pet,
        IReadOnlyDictionary<long, string> charNames)
    {
        // A null pet yields an empty title; FormatPetOwnershipLabel also returns empty text for
        // it.
        string label = pet == null ? string.Empty : $"{pet.Name}（{pet.Level}级）";
        return ItemTooltipFactory.Info(label, FormatPetOwnershipLabel(pet, charNames));
    }

    private static Dictionary<long, string> BuildCharacterNameMap()
    {
        var map = new Dictionary<long, string>();
        var chars = ClientStore.Instance?.Characters;
        if (chars == null) return map;
        foreach (var c in chars)
        {
            // Null entries and ids of 0 or less are skipped; for a repeated id the last entry
            // wins, and a null name is stored as empty, which the label builder then replaces with
            // the id text.
            if (c != null && c.Id > 0) map[c.Id] = c.Name ?? string.Empty;
        }
        return map;
    }

    /// <summary>
    /// Both branches reject a pick by warning, re-highlighting the previous choice and returning
    /// without changing state. A successful pick resets that side's skill page and then runs the
    /// shared tail, which resets the output mode and chosen skills and requests a fresh preview.
    /// </summary>
    private void OnPetPicked(bool isMain, int idx)
    {
        if (idx < 0 || idx >= _pets.Count) return;
        var chosen = _pets[idx];

        if (!isMain)
        {
            if (_main != null && chosen.Id == _main.Id)
            {
                Feedback.Emit(FeedbackEvent.Warning, "炼妖", "主宠和副宠不能是同一只");
                SyncDropdownSelectionToPicked(_rightSide);
                return;
            }

            // With no main pet picked, LegalPair passes, so the pairing is checked later when the
            // main side is chosen.
            if (!LegalPair(_main, chosen))
            {
                Feedback.Emit(FeedbackEvent.Warning, "炼妖", MatMismatchMsg(_main!));
                SyncDropdownSelectionToPicked(_rightSide);
                return;
            }
            // The skill page goes back to 0 so the new pet is shown from its first page.
            _sub = chosen; _rightSide!.SkillPage = 0;
            RefreshSide(_rightSide, _sub);
        }
        else
        {
            if (_sub != null && chosen.Id == _sub.Id)
            {
                Feedback.Emit(FeedbackEvent.Warning, "炼妖", "主宠和副宠不能是同一只");
                SyncDropdownSelectionToPicked(_leftSide);
                return;
            }

            // 换主宠后若与已选副宠不匹配:拦截
            if (_sub != null && !LegalPair(chosen, _sub))
            {
                Feedback.Emit(FeedbackEvent.Warning, "炼妖", MatMismatchMsg(chosen));
                SyncDropdownSelectionToPicked(_leftSide);
                return;
            }
            _main = chosen; _leftSide!.SkillPage = 0;
            RefreshSide(_leftSide, _main);
        }
        // The server's earlier answer described a different pair, so the output mode and the
        // chosen skills go back to their defaults.
        _resultIsMain = true;          // 换主/副 → 预检回到「主宠造型」
        _chosenSkills.Clear();         // 换主/副 → 清已选技能
        CloseDropdowns();
        RefreshCenterState();
    }

    private void RefreshSide(SidePaneRefs? side, PetListItemDto? pet)
    {
        // A null pet draws the empty state: a placeholder name, an empty model and "-" in every
        // attribute.
        if (side?.Root == null) return;

        bool has = pet != null;
        if (side.NameTip != null)
        {
            side.NameTip.DefaultColorRgb = 0x121423;
            side.NameTip.EdgeLen = 0;
            side.NameTip.SetContent(has ? $"{pet!.Name} Lv.{pet.Level}" : "请选择召唤兽");
        }

        if (side.ModelPreview != null)
        {
            // Only a non-empty model name is loaded with the pet's full appearance options;
            // otherwise the preview is cleared with an empty model.
            if (has && pet!.Model is { Length: > 0 })
            {
                side.ModelPreview.Load(pet.Model, pet.IsAdvanced, pet.IsMutated, pet.AuthCode,
                    pet.VariantColorIndex, pet.MengyingThemeId, pet.ChildJinyiShapeId,
                    pet.HasAccessory, pet.AccessoryColorIndex);
            }
            else
            {
                side.ModelPreview.Load("", false);
            }
        }

        SetSideAttr(side.Root, "PanelAttribute/RichLabelAtkValue", has ? pet!.AttackPotential.ToString() : "-");
        SetSideAttr(side.Root, "PanelAttribute/RichLabelDefValue", has ? pet!.DefensePotential.ToString() : "-");
        SetSideAttr(side.Root, "PanelAttribute/RichLabelPhysicalValue", has ? pet!.HpPotential.ToString() : "-");
        SetSideAttr(side.Root, "PanelAttribute/RichLabelLifeValue", has ? pet!.Lifespan.ToString() : "-");
        SetSideAttr(side.Root, "PanelAttribute/RichLabelWuxingValue", has ? (pet!.Element ?? "-") : "-");
        SetSideAttr(side.Root, "PanelAttribute/RichLabelMagicValue", has ? pet!.MpPotential.ToString() : "-");
        SetSideAttr(side.Root, "PanelAttribute/RichLabelSpeedValue", has ? pet!.SpeedPotential.ToString() : "-");
        SetSideAttr(side.Root, "PanelAttribute/RichLabelEvadeValue", has ? pet!.DodgePotential.ToString() : "-");
        // Growth uses three decimals, for example 1.2 becomes "1.200".
        SetSideAttr(side.Root, "PanelAttribute/RichLabelGrowUpValue", has ? pet!.Growth.ToString("0.000") : "-");
        RenderSideSkills(side, pet);
    }

    /// <summary>
    /// Attribute values are re-coloured white with a dark edge each time they are set; a missing
    /// node is skipped.
    /// </summary>
    private static void SetSideAttr(Control? paneRoot, string relPath, string text)
    {
        var rt = paneRoot?.GetNodeOrNull<OfficialRichText>(relPath);
        if (rt == null) return;
        rt.DefaultColorRgb = 0xFFFFFF;
        rt.EdgeColorRgb = 0x1A120B;
        rt.EdgeLen = 1;
        rt.SetContent(text);
    }

    /// <summary>侧列技能格：每页 12 格，已学技能 → 已解锁空格 → 未解锁格；内丹页签时只显示提示。</summary>
    private void RenderSideSkills(SidePaneRefs? side, PetListItemDto? pet)
    {
        // Page math example: slot cap 24, unlocked 14, 10 skills gives shown = 14, which is over
        // 12, so pages = ceil(max(24, 14) / 12) = 2; page 1 then draws cells 12 and 13 as unlocked
        // empties and 14..23 as the remaining cells. With cap 24 but only 8 unlocked, shown = 8,
        // so there is only 1 page.
        if (side?.SkillGrid == null) return;

        bool skillTab = side.SubTab == 0;
        side.SkillGrid.Visible = skillTab;
        if (side.NeidanHint != null)
        {
            side.NeidanHint.Visible = !skillTab;
            side.NeidanHint.SetContent(pet == null ? "请先选择召唤兽" : "内丹随炼妖结果重置");
        }
        if (!skillTab)
        {
            // On the second tab the arrows are hidden as well, and the grid keeps whatever
            // children it had.
            SetSideSkillArrows(side, false, false, false);
            return;
        }

        ClearChildren(side.SkillGrid);
        if (pet == null)
        {
            for (int i = 0; i < PER_PAGE; i++)
                side.SkillGrid.AddChild(SkillCellFactory.Make("", SKILL_CELL_EDGE, 0, false, false, false, null, false, null, true, null));
            SetSideSkillArrows(side, false, false, false);
            return;
        }

        List<string> skills = pet.Skills ?? new List<string>();
        var locked = new HashSet<string>(pet.LockedSkills ?? new List<string>());
        // Must-have skills come from a codex lookup by model; when the model is unknown no cell is
        // marked as must-have.
        HashSet<string>? mustHave = PetCodexSource.Get(pet.Model)?.MustHave;
        // With no slot cap reported, the unlocked count falls back to the number of learned
        // skills, so every cell past them uses the last branch below.
        int unlocked = pet.SkillSlotHardCap > 0 ? pet.UnlockedSlots : skills.Count;
        int shown = Math.Max(skills.Count, unlocked);
        int hardCap = pet.SkillSlotHardCap > 0 ? pet.SkillSlotHardCap : Math.Max(PER_PAGE, shown);
        int pages = shown <= PER_PAGE
            ? 1
            : Math.Clamp(Mathf.CeilToInt(Math.Max(hardCap, shown) / (float)PER_PAGE), 1, MAX_SKILL_PAGES);
        // Clamping here repairs the page after a pet change or after the unbounded down arrow goes
        // past the last page.
        side.SkillPage = Math.Clamp(side.SkillPage, 0, pages - 1);
        int start = side.SkillPage * PER_PAGE;
        for (int k = start; k < start + PER_PAGE; k++)
        {
            if (k < skills.Count)
                side.SkillGrid.AddChild(MakeSkillCell(skills[k], locked, mustHave != null && mustHave.Contains(skills[k])));
            else if (k < unlocked)
                side.SkillGrid.AddChild(SkillCellFactory.Make("", SKILL_CELL_EDGE, 0, false, false, false, null, false, null, true, null));
            else
                side.SkillGrid.AddChild(SkillCellFactory.Make("", SKILL_CELL_EDGE, 0, false, true, false, null, false, null, true, null));
        }
        SetSideSkillArrows(side, pages > 1, side.SkillPage > 0, side.SkillPage < pages - 1);
    }

    /// <summary>官服原图上下箭头按钮。</summary>
    private static OfficialButton CreatePetSkillArrowButton(string name, bool isUp, Action? onClick)
    {
        // The box set here is only a starting size; callers reposition the arrows afterwards.
        var b = OfficialSkinPresets.InstantiateKit<OfficialButton>(
            "res://client/scripts/ui/official_kit/OfficialButton.tscn", name);
        b.FramePaths = OfficialSkinPresets.Frames(isUp ? PetSkillArrowUpAsset : PetSkillArrowDownAsset);
        b.StretchFlag = 0;
        b.TileCenter = false;
        b.CaptionText = string.Empty;
        OfficialSkinPresets.ApplyBox(b, 0f, 0f, isUp ? 15f : 16f, 22f);
        if (onClick != null)
            b.Activated += () => onClick();
        b.RefreshAll();
        return b;
    }

    private static void SetSideSkillArrows(SidePaneRefs side, bool show, bool canUp, bool canDown)
    {
        // Hidden arrows still get their disabled state set, so the state is correct the next time
        // they are shown.
        if (side.BtnSkillUp != null)
        {
            side.BtnSkillUp.Visible = show;
            side.BtnSkillUp.SetDisabledState(!canUp);
        }
        if (side.BtnSkillDown != null)
        {
            side.BtnSkillDown.Visible = show;
            side.BtnSkillDown.SetDisabledState(!canDown);
        }
    }

    /// <summary>
    /// The title falls back to the raw skill name when the display registry has no entry; the cell
    /// is then passed to the icon loader with the same icon key, and that result is returned.
    /// </summary>
    private static ClassicSkillCell MakeSkillCell(string skillName, HashSet<string>? locked, bool mustHave = false)
    {
        string iconKey = SkillEncyclopediaSource.PetIconKey(skillName);
        string title = SkillDisplayRegistry.Get(skillName)?.Title ?? skillName;
        bool isLocked = locked != null && locked.Contains(skillName);
        var cell = SkillCellFactory.Make(title, SKILL_CELL_EDGE, 0, mustHave, false, isLocked, null, false,
            SkillEncyclopediaSource.PetTooltipBody(skillName), true, iconKey);
        return OfficialSkillIconLoader.BindSkillCell(cell, iconKey, false, null);
    }

    // ──────────────────────── 中列预览 ────────────────────────

    private void RefreshCenterState()
    {
        // Runs after every pick and reload. Until both pets are set it disables the fuse button,
        // shows the prompt for whichever side is missing and clears any old preview; once both are
        // set it sends a new preview request.
        bool ready = _main != null && _sub != null;
        if (_btnHeChong != null) _btnHeChong.IsDisabled = !ready;
        if (_midEmptyHint != null) _midEmptyHint.Visible = !ready;
        if (_midScroll != null) _midScroll.Visible = ready;
        if (!ready)
        {
            _midStatus?.SetContent(_main == null ? "请选主宠" : "请选副宠");
            ClearChildren(_midSkillHost);
            return;
        }
        _midStatus?.SetContent("主宠 + 副宠 → 0级新宠");
        RequestPreviewAsync();
    }

    private async void RequestPreviewAsync()
    {
        // Ids and output mode are captured before the await, so the request and the staleness
        // check both use the pair as it was when the request was sent.
        if (_main == null || _sub == null) return;
        long mid = _main.Id;
        long sid = _sub.Id;
        bool resultIsMain = _resultIsMain;
        try
        {
            PetFusionPreviewResponseDto? resp = await PetOpsClient.FusionPreviewAsync(mid, sid, resultIsMain);
            // 等待期间换了主/副宠 → 丢弃旧结果
            if (_main == null || _sub == null || _main.Id != mid || _sub.Id != sid) return;
            if (resp != null && resp.Success)
            {
                RenderPreview(resp);
                return;
            }
            // The server's reason is shown when it gives one; a null response or an empty reason
            // gets the generic message.
            RenderPreviewFallback(string.IsNullOrEmpty(resp?.Reason)
                ? "预检无响应 · 服务端可能未重启(缺 pet_fusion_preview op)"
                : resp!.Reason);
        }
        catch (Exception ex)
        {
            GameLog.E("[OfficialPetFusionPanel] 预检失败: " + ex.Message);
            RenderPreviewFallback("预检请求失败(请确认服务端已重启含 pet_fusion_preview)");
        }
    }

    private void RenderPreviewFallback(string msg)
    {
        // The fallback replaces all preview content with one wrapped gold message.
        if (_midSkillHost == null) return;
        ClearChildren(_midSkillHost);
        _midSkillHost.AddChild(MakeMidRichLabel(msg, 0xFFD966, 222f, true));
    }

    /// <summary>
    /// Sections are rebuilt from scratch in a fixed order: shape odds, output-mode tabs, guaranteed
    /// skills, conflicts, then the probabilistic skills and the keep-priority picker.
    /// </summary>
    private void RenderPreview(PetFusionPreviewResponseDto d)
    {
        if (_midSkillHost == null) return;
        ClearChildren(_midSkillHost);
        _midSkillHost.AddChild(MakeMidRichLabel("造型概率：" + d.ProbText, 0xF5EED8, 222f, true));

        // 产出造型切换（属性已满时固定主宠造型）
        if (!d.MaxAttr)
        {
            var modeRow = MakeHBox();
            modeRow.MouseFilter = MouseFilterEnum.Ignore;
            modeRow.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            // Switching the tab stores the new mode and requests a new preview, which rebuilds
            // this whole section; re-selecting the current mode does nothing.
            OfficialTabGroup modeTabs = OfficialSkinPresets.MakeOfficialTabBar(new[] { "主宠造型", "副宠造型" }, false, idx =>
            {
                bool toMain = idx == 0;
                if (_resultIsMain == toMain) return;
                _resultIsMain = toMain;
                RequestPreviewAsync();
            }, _resultIsMain ? 0 : 1, 88f, 24f, 6).Item1;
            modeRow.AddChild(modeTabs);
            _midSkillHost.AddChild(modeRow);
        }
        else
        {
            // With full attributes the main pet's shape is fixed, so the mode is forced back
            // without sending another request.
            _resultIsMain = true;
        }

        var locked = new HashSet<string>(d.Locked ?? new List<string>());
        var mustHave = new HashSet<string>(d.MustHave ?? new List<string>());

        if (d.Guaranteed != null && d.Guaranteed.Count > 0)
        {
            _midSkillHost.AddChild(MakeMidRichLabel("必带技能", 0xFFD966));
            _midSkillHost.AddChild(BuildMarkedGrid(d.Guaranteed, locked, mustHave, MID_GUARANTEED_COLS));
            // Extra note shown when the server reports more guaranteed skills than the new pet has
            // room for.
            if (d.GuaranteedOverflow)
                _midSkillHost.AddChild(MakeMidRichLabel("超出格数上限，按优先级保留", 0xFFD966, 222f, true));
        }

        if (d.Conflicts != null && d.Conflicts.Count > 0)
        {
            _midSkillHost.AddChild(BuildConflictHeader());
            _midSkillHost.AddChild(BuildConflictPairs(d.Conflicts, locked));
        }

        // Example: a main pet with 8 unlocked slots and 6 skills gives a cap of 2. With full
        // attributes and a cap of 0 only the "full" notice is drawn and the method stops; with
        // full attributes and a cap above 0 the label shows the cap and the picker button appears
        // even if there are no probabilistic skills; without full attributes the section appears
        // only when there are probabilistic skills.
        int chosenCap = ChosenCap();
        bool maxAttr = d.MaxAttr;
        bool noRest = d.Rest == null || d.Rest.Count == 0;
        if (!noRest || (maxAttr && chosenCap > 0))
        {
            if (maxAttr && chosenCap == 0)
            {
                _midSkillHost.AddChild(MakeMidRichLabel("技能格已满，不保留其余技能", 0xFFD966, 222f, true));
                return;
            }
            _midSkillHost.AddChild(MakeMidRichLabel(maxAttr ? $"概率保留（至多{chosenCap}个）" : "概率保留", 0xFFD966));
            if (maxAttr && chosenCap > 0)
            {
                var pickRow = MakeHBox();
                pickRow.MouseFilter = MouseFilterEnum.Ignore;
                pickRow.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
                var btnPick = OfficialSkinPresets.InstantiateKit<OfficialButton>(
                    "res://client/scripts/ui/official_kit/OfficialButton.tscn", "BtnPickKeepSkills");
                OfficialSkinPresets.ApplyBox(btnPick, 0f, 0f, 152f, 24f);
                OfficialSkinPresets.StylePresetButton(btnPick,
                    "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
                    OfficialSkinPresets.BlueSecondaryButtonPatch, false);
                // Shows how many skills are chosen against the cap, for example (1/2); the count
                // is refreshed because a confirmed choice triggers a new preview and this section
                // is rebuilt.
                btnPick.CaptionText = $"重点保留 ({_chosenSkills.Count}/{chosenCap})";
                btnPick.Activated += () => OpenChooseSkills(chosenCap);
                btnPick.RefreshAll();
                pickRow.AddChild(btnPick);
                _midSkillHost.AddChild(pickRow);
            }
            if (!noRest)
                _midSkillHost.AddChild(BuildPagedRestSkillGrid(d.Rest!.ToArray(), locked));
        }
    }

    /// <summary>
    /// Cells follow the server's order; the must-have flag comes from the server's set, not from
    /// the codex lookup the side panes use.
    /// </summary>
    private static Control BuildMarkedGrid(IEnumerable<string> skills, HashSet<string> locked, HashSet<string>? mustHaveSet, int cols)
    {
        var grid = MakeGrid(cols, 2, 2);
        grid.MouseFilter = MouseFilterEnum.Ignore;
        grid.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        foreach (string s in skills)
            grid.AddChild(MakeSkillCell(s, locked, mustHaveSet != null && mustHaveSet.Contains(s)));
        return grid;
    }

    private static Control BuildConflictHeader()
    {
        var header = MakeHBox(4);
        header.MouseFilter = MouseFilterEnum.Ignore;
        header.AddChild(MakeMidRichLabel("技能冲突", 0xFFD966, 60f));

        var helpBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>(
            "res://client/scripts/ui/official_kit/OfficialButton.tscn", "ConflictHelpBtn");
        OfficialSkinPresets.ApplyBox(helpBtn, 0f, 0f, 18f, 18f);
        helpBtn.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/7eaff4c21de12dfa3f787f9d8bb5493ad18ddb781f9221c8b3de64a7cb85903b.tp@官服原始_20261027_7e:0x000010AE:1940");
        helpBtn.StretchFlag = 0;
        helpBtn.CaptionText = string.Empty;

        // The rules tooltip is anchored to the button's on-screen rectangle and opens both on
        // hover and on click, so a click can bring it back.
        void ShowRules() => TooltipManager.Instance?.Show(
            ItemTooltipFactory.Info("炼妖技能保留规则", CONFLICT_RULES_TIP),
            new Rect2(helpBtn.GlobalPosition, helpBtn.Size));

        helpBtn.MouseEntered += ShowRules;
        helpBtn.MouseExited += () => TooltipManager.Instance?.HideTooltip();
        helpBtn.Activated += ShowRules;
        header.AddChild(helpBtn);
        return header;
    }

    /// <summary>
    /// One row per conflict pair: the two skill cells, then the verdict. When the server names a
    /// winner, it is shown as kept and the other skill as dropped; with no winner the row says only
    /// one of the two will be kept.
    /// </summary>
    private static Control BuildConflictPairs(List<ConflictPairDto> pairs, HashSet<string> locked)
    {
        var list = MakeVBox(4);
        list.MouseFilter = MouseFilterEnum.Ignore;
        list.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        foreach (ConflictPairDto pair in pairs)
        {
            var row = MakeHBox(6);
            row.MouseFilter = MouseFilterEnum.Ignore;
            row.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;

            var cells = MakeHBox(0);
            cells.MouseFilter = MouseFilterEnum.Ignore;
            cells.AddChild(MakeSkillCell(pair.A, locked));
            cells.AddChild(MakeSkillCell(pair.B, locked));
            row.AddChild(cells);

            var verdict = MakeVBox(0);
            verdict.MouseFilter = MouseFilterEnum.Ignore;
            verdict.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            const float verdictW = 120f;
            if (!string.IsNullOrEmpty(pair.Winner))
            {
                string loser = pair.Winner == pair.A ? pair.B : pair.A;
                verdict.AddChild(MakeMidRichLabel("留 " + pair.Winner, 0x6DF33A, verdictW, false, 24f));
                verdict.AddChild(MakeMidRichLabel("汰 " + loser, 0xFFD966, verdictW, false, 24f));
            }
            else
            {
                verdict.AddChild(MakeMidRichLabel("二留一", 0x4DA6FF, verdictW, false, 24f));
            }
            row.AddChild(verdict);
            list.AddChild(row);
        }
        return list;
    }

    /// <summary>概率保留技能格：每页 12 格，超过一页时右侧显示上下翻页箭头。</summary>
    private static Control BuildPagedRestSkillGrid(string[] skills, HashSet<string> locked)
    {
        var row = MakeHBox(4);
        row.MouseFilter = MouseFilterEnum.Ignore;
        row.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;

        var grid = MakeGrid(SIDE_SKILL_COLS, 2, 2);
        grid.MouseFilter = MouseFilterEnum.Ignore;
        grid.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        row.AddChild(grid);

        // Example: 20 skills gives ceil(20/12) = 2 pages, and page 1 shows skills 12..19 followed
        // by 4 empty cells; the count is clamped to MAX_SKILL_PAGES.
        int pages = skills.Length <= PER_PAGE
            ? 1
            : Math.Clamp(Mathf.CeilToInt(skills.Length / (float)PER_PAGE), 1, MAX_SKILL_PAGES);
        // The page index lives in this closure, so each rebuilt preview starts again on page 0.
        int page = 0;

        var arrows = MakeVBox();
        arrows.MouseFilter = MouseFilterEnum.Ignore;
        arrows.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        arrows.Visible = pages > 1;

        // Declared before Render so Render can update their disabled state; the first Render call
        // happens after both buttons exist.
        OfficialButton? btnUp = null;
        OfficialButton? btnDown = null;

        void Render()
        {
            ClearChildren(grid);
            int start = page * PER_PAGE;
            for (int i = start; i < start + PER_PAGE; i++)
            {
                if (i < skills.Length)
                    grid.AddChild(MakeSkillCell(skills[i], locked));
                else
                    grid.AddChild(SkillCellFactory.Make("", SKILL_CELL_EDGE, 0, false, false, false, null, false, null, true, null));
            }
            btnUp?.SetDisabledState(page <= 0);
            btnDown?.SetDisabledState(page >= pages - 1);
        }

        btnUp = CreatePetSkillArrowButton("MidRestBtnUp", true, () =>
        {
            if (page <= 0) return;
            page--;
            Render();
        });
        btnDown = CreatePetSkillArrowButton("MidRestBtnDown", false, () =>
        {
            // Unlike the side grid, both arrows here check their bound before changing the page.
            if (page >= pages - 1) return;
            page++;
            Render();
        });
        arrows.AddChild(btnUp);
        arrows.AddChild(MakeSpacer());
        arrows.AddChild(btnDown);
        row.AddChild(arrows);
        Render();
        return row;
    }

    /// <summary>
    /// Single-line labels get a fixed row height and are centered vertically; wrapped labels start
    /// at rowHeight and grow to the height of their text once ready.
    /// </summary>
    private static OfficialRichText MakeMidRichLabel(string text, int colorRgb = 0xF5EED8, float width = 222f,
        bool wrap = false, float rowHeight = 26f)
    {
        var rt = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn", "MidLabel");
        rt.FontSize = 16;
        rt.SingleLine = !wrap;
        rt.AutoWidth = false;
        rt.BoundHeight = wrap ? -1f : rowHeight;
        rt.VerticalBoundAlign = wrap ? 0 : 1;
        rt.AlignMode = 0;
        rt.DefaultColorRgb = colorRgb;
        rt.EdgeColorRgb = 0x1A120B;
        rt.EdgeLen = 1;
        rt.Interactive = false;
        rt.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(rt, 0f, 0f, width, rowHeight);
        rt.SetContent(text ?? string.Empty);
        if (wrap)
        {
            // 换行文本在就绪后按实际内容高度撑开
            rt.Ready += () =>
            {
                // Never shrinks below rowHeight; if no display is available it falls back to the
                // node's current height.
                float h = MathF.Max(rowHeight, rt.Display?.ContentHeight ?? rt.Size.Y);
                OfficialSkinPresets.ApplyBox(rt, 0f, 0f, width, h);
            };
        }
        return rt;
    }

    // ──────────────────────── 节点工厂 ────────────────────────

    private static Control MakeControl(string? name = null)
    {
        var c = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        if (!string.IsNullOrEmpty(name)) c.Name = name;
        return c;
    }

    private static ScrollContainer MakeScroll(string? name = null)
    {
        var s = (ScrollContainer)ClassDB.Instantiate("ScrollContainer").AsGodotObject();
        if (!string.IsNullOrEmpty(name)) s.Name = name;
        return s;
    }

    private static VBoxContainer MakeVBox(int sep = -1, string? name = null)
    {
        var box = (VBoxContainer)ClassDB.Instantiate("VBoxContainer").AsGodotObject();
        if (!string.IsNullOrEmpty(name)) box.Name = name;
        // A negative separation keeps the inherited theme; any other value installs a small Theme
        // on this box that overrides only its separation constant.
        if (sep >= 0)
        {
            var theme = (Theme)ClassDB.Instantiate("Theme").AsGodotObject();
            theme.SetConstant("separation", "VBoxContainer", sep);
            box.Theme = theme;
        }
        return box;
    }

    private static HBoxContainer MakeHBox(int sep = -1, string? name = null)
    {
        var box = (HBoxContainer)ClassDB.Instantiate("HBoxContainer").AsGodotObject();
        if (!string.IsNullOrEmpty(name)) box.Name = name;
        if (sep >= 0)
        {
            var theme = (Theme)ClassDB.Instantiate("Theme").AsGodotObject();
            theme.SetConstant("separation", "HBoxContainer", sep);
            box.Theme = theme;
        }
        return box;
    }

    private static GridContainer MakeGrid(int cols, int hsep, int vsep)
    {
        // The grid always gets its own theme, so both gaps are exactly the values passed in.
        var grid = (GridContainer)ClassDB.Instantiate("GridContainer").AsGodotObject();
        grid.Columns = cols;
        var theme = (Theme)ClassDB.Instantiate("Theme").AsGodotObject();
        theme.SetConstant("h_separation", "GridContainer", hsep);
        theme.SetConstant("v_separation", "GridContainer", vsep);
        grid.Theme = theme;
        return grid;
    }

    private static Control MakeSpacer()
    {
        var spacer = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        spacer.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        spacer.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        spacer.MouseFilter = MouseFilterEnum.Ignore;
        return spacer;
    }

    private static void ClearChildren(Node? parent)
    {
        if (parent == null) return;
        // Children are detached right away so the next build lays out against an empty parent,
        // while freeing them is deferred.
        foreach (Node child in parent.GetChildren())
        {
            parent.RemoveChild(child);
            child.QueueFree();
        }
    }

    // ──────────────────────── 重点保留选择 ────────────────────────

    /// <summary>主宠剩余的空技能格数（可重点保留的上限）。</summary>
    private int ChosenCap()
    {
        // Free slots are unlocked slots minus learned skills, for example 8 - 6 = 2; if there are
        // more skills than unlocked slots the result is 0, and with no main pet it is 0.
        if (_main == null) return 0;
        int free = _main.UnlockedSlots - (_main.Skills?.Count ?? 0);
        return free >= 0 ? free : 0;
    }

    private void OpenChooseSkills(int cap)
    {
        // Builds a modal checklist of the secondary pet's skills on the HUD layer; nothing opens
        // without a HUD, without secondary skills, or when cap is 0 or less.
        if (_sub?.Skills == null || cap <= 0) return;
        HUDLayer? hud = UIManager.Instance?.HudLayer;
        if (hud == null) return;

        const float padX = 24f;
        const float bodyW = 280f;
        float winW = bodyW + padX * 2f;
        const float titleH = 31f;
        const float descH = 24f;
        const float rowH = 30f;
        // The list shows 3 to 8 rows, for example 2 skills give 3*30 + 12 = 102 and 10 skills give
        // 8*30 + 12 = 252.
        float listH = Math.Clamp(_sub.Skills.Count, 3, 8) * rowH + 12f;
        const float btnH = 28f;
        // With listH = 102: btnY = 31 + 8 + 24 + 6 + 102 + 10 = 181 and winH = 181 + 28 + 18 =
        // 227; the window is 280 + 48 = 328 wide.
        float btnY = titleH + 8f + descH + 6f + listH + 10f;
        float winH = btnY + btnH + 18f;

        var overlay = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        overlay.Name = "ChooseSkillsOverlay";
        overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // The full-screen overlay stops mouse input and sits at ZIndex 900, so the game underneath
        // cannot be clicked while the chooser is open.
        overlay.MouseFilter = MouseFilterEnum.Stop;
        overlay.ZIndex = 900;

        var win = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        win.Name = "ChooseSkillsWin";
        float areaW = UIManager.GAME_W - 360;
        // Centered inside a horizontal area 360 px narrower than the game width, and vertically
        // over the full game height.
        OfficialSkinPresets.ApplyBox(win, (areaW - winW) * 0.5f, (UIManager.GAME_H - winH) * 0.5f, winW, winH);
        overlay.AddChild(win);

        void Close()
        {
            // Guarded so a second close, for example a right-click after a button press, does
            // nothing once the overlay is gone.
            if (IsInstanceValid(overlay)) overlay.QueueFree();
        }

        // Working copy; cancel or close discards it, and only the confirm button copies it into
        // _chosenSkills.
        var sel = new HashSet<string>(_chosenSkills);

        OfficialModalHelper.BuildWindowChrome(win, winW, winH, $"保留副宠技能（最多 {cap} 个）", Close,
            out OfficialRichText _, 192f);
        float descY = titleH + 8f;
        OfficialModalHelper.CreateRichLabel(win, "ChooseSkillDesc", padX, descY, bodyW, descH,
            "选中的技能合宠保留概率更高", 16, 1, true, 0xFFD966, 1);
        float listY = descY + descH + 6f;
        OfficialScrollList list = OfficialModalHelper.CreateScrollListWithBar(win, "ChooseSkillList",
            padX, listY, bodyW, listH, rowH, 14f, true).Item1;

        Control content = list.ContentRoot;
        float itemW = MathF.Max(120f, list.Size.X - 12f);
        float rowY = 6f;
        foreach (string skillName in _sub.Skills)
        {
            var cb = OfficialSkinPresets.InstantiateKit<OfficialSelectButton>(
                "res://client/scripts/ui/official_kit/OfficialSelectButton.tscn", null);
            // Rows are stacked every 30 px starting at y = 6, and each is at least 120 px wide.
            OfficialSkinPresets.ApplyBox(cb, 6f, rowY, itemW, 24f);
            cb.IndicatorFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
            cb.FontSize = 16;
            cb.TextColorRgb = 0xF5EED8;
            cb.EdgeColorRgb = 0x1A120B;
            cb.EdgeLen = 1;
            cb.CaptionText = skillName;
            cb.SetSelectedState(sel.Contains(skillName));
            cb.SelectionChanged += on =>
            {
                if (on)
                {
                    // Turning on a skill when the cap is already reached immediately unchecks it
                    // again and shows a warning; the set is left unchanged.
                    if (sel.Count >= cap)
                    {
                        cb.SetSelectedState(false);
                        Feedback.Emit(FeedbackEvent.Warning, "炼妖", $"最多只能选择 {cap} 个技能");
                        return;
                    }
                    sel.Add(skillName);
                    return;
                }
                sel.Remove(skillName);
            };
            content?.AddChild(cb);
            rowY += rowH;
        }
        // The content height is given ahead of time as the last row's end plus 6 px of padding,
        // before the list's scroll metrics are recomputed.
        list.PrecomputedContentHeight = rowY + 6f;
        list.SyncStaticChildrenVisibility();
        list.RefreshScrollMetrics();

        const float btnW = 108f;
        float bothW = btnW * 2f + 16f;
        // The two 108 px buttons and their 16 px gap, 232 px in total, are centered: cancelX =
        // (328 - 232) / 2 = 48.
        float cancelX = (winW - bothW) * 0.5f;
        float okX = cancelX + btnW + 16f;
        OfficialModalHelper.CreatePresetButton(win, "ChooseCancel", "取 消", cancelX, btnY, btnW, btnH, Close, false);
        OfficialModalHelper.CreatePresetButton(win, "ChooseOk", "确 定", okX, btnY, btnW, btnH, () =>
        {
            _chosenSkills.Clear();
            _chosenSkills.AddRange(sel);
            Close();
            // A new preview is requested after confirming, which also redraws the button caption
            // with the new count.
            RequestPreviewAsync();
        }, true);

        // 右键关闭
        void CloseOnRightClick(InputEvent e)
        {
            // A right mouse press on either the overlay or the window closes the chooser and
            // consumes the event.
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
            {
                Close();
                overlay.AcceptEvent();
            }
        }
        overlay.GuiInput += CloseOnRightClick;
        win.GuiInput += CloseOnRightClick;
        hud.AddChild(overlay);
    }

    // ──────────────────────── 合宠确认 ────────────────────────

    private void OnFusePressed()
    {
        // Ids, names, character and chosen skills are copied before the confirm dialog, so the
        // request uses the state at the moment of the click even if picks change while the dialog
        // is open.
        if (_main == null || _sub == null) return;
        long mainId = _main.Id;
        long subId = _sub.Id;
        long charId = CurCharId();
        var chosenSnapshot = new List<string>(_chosenSkills);
        string mainName = _main.Name;
        string subName = _sub.Name;

        async void DoFuse()
        {
            try
            {
                PetFusionResponseDto? res = await PetOpsClient.FusionAsync(mainId, subId, chosenSnapshot, charId);
                if (res != null && res.Success)
                {
                    // A refund note is added only when ReturnDouDou is above 0; the second
                    // currency then adds a fixed "+1" text whenever its amount is positive,
                    // whatever that amount is.
                    string refund = res.ReturnDouDou > 0
                        ? $"，返还 {res.ReturnDouDou} 神兜兜" + (res.ReturnLingDou > 0 ? "+1 灵兜兜" : "")
                        : "";
                    string stored = res.StoragePageIndex >= 1 ? $"（已存入仓库 第{res.StoragePageIndex}页）" : "";
                    Feedback.Emit(FeedbackEvent.Success, "炼妖", $"成功！获得【{res.ResultModel}】{refund}{stored}", "魔法");
                    // Returned inventory and storage are applied first; then the pet and inventory
                    // windows are refreshed, with the pet window selecting the new pet, and the
                    // candidate list is reloaded, which clears both picks.
                    if (res.Inventory != null) StateApplier.ApplyInventory(res.Inventory);
                    if (res.PetStorage != null) StateApplier.ApplyPetStorage(res.PetStorage);
                    WindowManager? wm = UIManager.Instance?.GetWindowManager();
                    wm?.GetPanel<PetPanel>(PetPanel.WINDOW_ID)?.RefreshOwnedPetsAndSelect(res.NewPetId);
                    wm?.GetPanel<InventoryPanel>(InventoryPanel.WINDOW_ID)?.RefreshPetTab();
                    UIManager.Instance?.RefreshActivePet();
                    LoadPetsAsync();
                }
                else
                {
                    // Shows the server's reason when there is one and a default message otherwise;
                    // both picks stay as they were.
                    Feedback.Emit(FeedbackEvent.Fail, "炼妖", res?.Reason ?? "炼妖失败");
                }
            }
            catch (Exception ex)
            {
                Feedback.Emit(FeedbackEvent.Fail, "炼妖", ex.Message);
            }
        }

        OfficialModalHelper.ShowConfirm("确认炼妖",
            $"炼妖将永久消耗主宠【{mainName}】和副宠【{subName}】，产出一只全新的 0 级召唤兽，不可恢复。是否继续？",
            DoFuse, null, "确 定", "取 消", 0, null);
    }

    /// <summary>
    /// One instance per side. IsMain decides whether the handlers read _main or _sub, and SkillPage
    /// and SubTab hold that side's own view state, which pet changes and tab clicks update.
    /// </summary>
    private sealed class SidePaneRefs
    {
        public bool IsMain;
        public Control? Root;
        public PetModelPreview? ModelPreview;
        public OfficialRichText? NameTip;
        public Control? DropdownBox;
        public OfficialSearchBox? DropdownSearch;
        public OfficialScrollList? DropdownScroll;
        public GridContainer? SkillGrid;
        public OfficialButton? BtnSkillUp;
        public OfficialButton? BtnSkillDown;
        public int SkillPage;
        public int SubTab;
        public OfficialRichText? NeidanHint;
    }
}
