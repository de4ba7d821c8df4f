/*
 * Builds a friend contact panel on top of a compiled UI scene. _Ready mounts the scene under this
 * panel, and BindOfficialNodes then hides unused nodes, restyles the header, search box, tab group
 * and scroll area, and wires their events. Opening the panel, Refresh, store Changed events,
 * search edits, tab selection and group header clicks all lead to RebuildContactList. That method
 * discards every row and lays the rows out again at absolute y offsets. Only the search text and
 * the set of collapsed group names persist between rebuilds. The store subscription made in _Ready
 * is removed in _ExitTree, which also disposes the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Social;

/// <summary>
/// FriendListPanel — 好友系统联系人列表面板。
/// 使用官服官方 UI 包（whole-ui 编译场景）。
///
/// 功能：
///   - 联系人列表：按分组显示可折叠组头 + 行条目（头像 + 名字 + 等级门派）
///   - 搜索框：EditSearch 实时过滤名字/门派
///   - 默认页签：GroupButtonMenu 选中索引 1
///   - 点击行条目直接打开聊天面板
/// </summary>
public partial class FriendListPanel : DataBoundPanel
{
    public const int WINDOW_ID = 61;
    /// <summary>面板尺寸（逻辑像素）。</summary>
    public static int PANEL_W => 222;
    public static int PANEL_H => 702;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Characters, StoreField.PartyOrder, StoreField.PartyMembership, StoreField.PetStorage
    };

    private const string OfficialScenePath =
        "res://client/scenes/ui/official_compiled/whole-ui-75733ae4765259e75736b49fd6c70be8.tscn";

    private OfficialWholeUiHost? _host;

    private TextureRect? _selfAvatarTex;
    private OfficialInput? _editSearch;
    private OfficialRichText? _lblSearchHint;
    /// <summary>
    /// Trimmed search text. When it is empty, RebuildContactList shows the grouped view; any other
    /// value switches it to a flat, filtered list.
    /// </summary>
    private string _searchText = "";
    /// <summary>
    /// Names of groups whose rows are hidden. Header clicks toggle entries here, and the set lives
    /// on the panel so collapse state survives rebuilds. Lookups use plain string equality on the
    /// group name.
    /// </summary>
    private readonly HashSet<string> _collapsedGroups = new();
    private OfficialTabGroup? _tabMenu;
    private OfficialScrollList? _contactScroll;

    public override void _Ready()
    {
        // These window settings are assigned before base._Ready runs, so they are already in place
        // for the base setup.
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        // The store is initialized before the host is mounted, because BindOfficialNodes ends by
        // reading the self profile and the contact list from it.
        FriendSessionStore.EnsureInitialized();
        FriendSessionStore.Changed += OnFriendStoreChanged;
        // BindOfficialNodes dereferences _host with "!", so it depends on Mount having returned a
        // host here.
        _host = OfficialWholeUiHost.Mount(this, OfficialScenePath, "ImageBg");
        BindOfficialNodes();
    }

    public override void _ExitTree()
    {
        // Changed is a static event. Without this unsubscribe, the store would keep a reference to
        // this panel and call OnFriendStoreChanged after the panel has left the tree.
        FriendSessionStore.Changed -= OnFriendStoreChanged;
        _host?.Dispose();
        _host = null;
        base._ExitTree();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // The summon sync is started but not awaited, so the list built below may not include
        // summons yet. If the store raises Changed when that sync finishes, OnFriendStoreChanged
        // rebuilds the list.
        FriendSessionStore.SyncPartyContacts();
        FriendSessionStore.SyncOwnedSummonsAsync();
        RefreshSelfHeader();
        RebuildContactList();
    }

    protected override void Refresh()
    {
        // While hidden, Refresh does nothing. OnOpened performs the full sync and rebuild when the
        // panel is shown again.
        if (!IsVisibleInTree()) return;
        FriendSessionStore.SyncPartyContacts();
        RefreshSelfHeader();
        RebuildContactList();
    }

    private void OnFriendStoreChanged()
    {
        // Store changes only rebuild the contact list; the self header is left as it is.
        if (!IsInsideTree() || !Visible) return;
        RebuildContactList();
    }

    private void BindOfficialNodes()
    {
        _host!.HideNodes("ButtonZone", "VScrollSingleBar", "PanelExt");
        if (_host.Root != null)
        {
            foreach (Node ch in _host.Root.GetChildren())
            {
                // Every direct child of the scene root whose name starts with the "whole-ui-"
                // prefix (ordinal match) is hidden. The named fields are looked up separately.
                if (ch is Control ctl && ch.Name.ToString().StartsWith("whole-ui-", StringComparison.Ordinal))
                    ctl.Visible = false;
            }
        }
        // The self avatar is a new TextureRect that fills the PanelIcon slot and ignores the
        // mouse. RefreshSelfHeader assigns its texture later.
        Control? iconSlot = _host.Field<Control>("PanelIcon");
        if (iconSlot != null)
        {
            _selfAvatarTex = ClassicPanelTemplate.TexRect();
            _selfAvatarTex.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _selfAvatarTex.ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional;
            _selfAvatarTex.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            _selfAvatarTex.MouseFilter = Control.MouseFilterEnum.Ignore;
            iconSlot.AddChild(_selfAvatarTex);
        }
        OfficialRichText? nameLbl = _host.Field<OfficialRichText>("RichLabelName");
        if (nameLbl != null)
        {
            nameLbl.FontSize = 16; nameLbl.BoundHeight = 22f; nameLbl.SingleLine = true;
            nameLbl.VerticalBoundAlign = 1;
            OfficialSkinPresets.ApplyBox(nameLbl, 49f, 36f, 158f, 22f);
        }
        OfficialRichText? signLbl = _host.Field<OfficialRichText>("RichLabelSign");
        if (signLbl != null)
        {
            signLbl.FontSize = 16; signLbl.BoundHeight = 20f; signLbl.SingleLine = true;
            signLbl.VerticalBoundAlign = 1;
            OfficialSkinPresets.ApplyBox(signLbl, 49f, 56f, 158f, 20f);
        }
        // This label acts as a placeholder. It stays visible only while _searchText is empty.
        _lblSearchHint = _host.Field<OfficialRichText>("RichLabelSearch");
        if (_lblSearchHint != null)
        {
            _lblSearchHint.FontSize = 16; _lblSearchHint.BoundHeight = 20f; _lblSearchHint.SingleLine = true;
            _lblSearchHint.VerticalBoundAlign = 1;
            _lblSearchHint.DefaultColorRgb = 0x45496C;
            _lblSearchHint.EdgeLen = 0;
            OfficialSkinPresets.ApplyBox(_lblSearchHint, 20f, 80f, 182f, 20f);
            _lblSearchHint.SetContent("搜索精灵或同队");
        }
        _editSearch = _host.Field<OfficialInput>("EditSearch");
        if (_editSearch != null)
        {
            _editSearch.IsReadOnly = false;
            _editSearch.FontSize = 16;
            // A null value counts as empty. Trimming means input made only of whitespace leaves
            // the grouped view in place. Every change triggers a full rebuild.
            _editSearch.ValueChanged += (txt) =>
            {
                _searchText = (txt ?? "").Trim();
                if (_lblSearchHint != null)
                    _lblSearchHint.Visible = string.IsNullOrEmpty(_searchText);
                RebuildContactList();
            };
        }
        // 搜索栏上的按钮：有搜索词时清空搜索，否则聚焦输入框
        _host.BindButton("ButtonButton", () =>
        {
            if (!string.IsNullOrEmpty(_searchText))
            {
                _searchText = "";
                // The search state, hint and list are reset directly here rather than relying on
                // the input's change event.
                _editSearch?.SetValue("");
                if (_lblSearchHint != null) _lblSearchHint.Visible = true;
                RebuildContactList();
            }
            else
            {
                _editSearch?.SingleLineEditor?.GrabFocus();
            }
        });
        _tabMenu = _host.Field<OfficialTabGroup>("GroupButtonMenu");
        if (_tabMenu != null)
        {
            // 不实例化官服原版页签内容；仅保留自绘的联系人列表
            _tabMenu.LazyPageScenes = Array.Empty<string>();
            // Clearing LazyPageScenes stops the tab group from loading its own pages, so
            // AssemblyPage0 with the hand-built list is the only content.
            _tabMenu.FontSize = 16;
            // 默认页签（索引1）
            _tabMenu.SelectTab(1);
            // 禁用并隐藏页签（索引0）
            if (_tabMenu.Buttons.Count > 0)
            {
                _tabMenu.Buttons[0].IsDisabled = true;
                _tabMenu.Buttons[0].Visible = false;
                _tabMenu.Buttons[0].MouseFilter = Control.MouseFilterEnum.Ignore;
            }
            // 禁用并隐藏页签（索引2）
            if (_tabMenu.Buttons.Count > 2)
            {
                _tabMenu.Buttons[2].IsDisabled = true;
                _tabMenu.Buttons[2].Visible = false;
                _tabMenu.Buttons[2].MouseFilter = Control.MouseFilterEnum.Ignore;
            }
            // This handler is attached after the initial SelectTab(1), so that first selection
            // does not rebuild from here; BindOfficialNodes builds the list at its end instead.
            _tabMenu.TabSelected += (idx) =>
            {
                // 仅允许索引1页签；选中其他页签时强制跳回
                if (idx != 1) { _tabMenu.SelectTab(1); return; }
                RebuildContactList();
            };
        }
        Control? contentBg = _host.Field<Control>("ImageContentBg");
        if (contentBg != null)
        {
            // The content background and AssemblyPage0 get the same box, so the page sits exactly
            // over the background.
            OfficialSkinPresets.ApplyBox(contentBg, 14f, 141f, 195f, 548f);
        }
        Control? page0 = _host.Field<Control>("AssemblyPage0");
        if (page0 != null)
        {
            OfficialSkinPresets.ApplyBox(page0, 14f, 141f, 195f, 548f);
            page0.Visible = true;
        }
        _contactScroll = _host.Field<OfficialScrollList>("AssemblyPage0/ScrollPanelSearch");
        OfficialScrollBar? scrollBar = _host.Field<OfficialScrollBar>("AssemblyPage0/VScrollSingleBar");
        // Inside the 195x548 page, the list starts at y 6 and is 536 tall. The scrollbar sits at x
        // 185 with width 8. Rows run from x 2 to x 182, which keeps them clear of the bar.
        if (_contactScroll != null)
            OfficialSkinPresets.ApplyBox(_contactScroll, 0f, 6f, 195f, 536f);
        if (scrollBar != null)
            OfficialSkinPresets.ApplyBox(scrollBar, 185f, 6f, 8f, 536f);
        // The scrollbar is bound only when both nodes were found; a missing bar leaves the list
        // unbound.
        if (_contactScroll != null && scrollBar != null)
            _contactScroll.BindScrollBar(scrollBar);
        // The first header and list build happens only after every node above has been configured.
        RefreshSelfHeader();
        RebuildContactList();
    }

    private void RefreshSelfHeader()
    {
        // The fifth element of the profile tuple is ignored. The avatar is always loaded as a
        // character, never as a summon.
        var (name, level, model, sect, _) = FriendSessionStore.GetSelfProfile();
        _host!.SetRichText("RichLabelName", name, 0xFFD966);
        _host.SetRichText("RichLabelSign", $"{sect} · Lv.{level}", 0xF5EED8);
        if (_selfAvatarTex != null)
            _selfAvatarTex.Texture = ResolveContactAvatar(model, false, 30);
    }

    /// <summary>
    /// Clears the scroll content and rebuilds it. In search mode it shows a flat list of matches;
    /// otherwise it shows group headers with their rows. It then reports the total height, which is
    /// computed from the row sizes rather than measured, to FinalizeScroll.
    /// </summary>
    private void RebuildContactList()
    {
        // Nothing is built if the scroll list or its content root was not found.
        if (_contactScroll?.ContentRoot == null) return;
        Control root = _contactScroll.ContentRoot;
        foreach (Node c in root.GetChildren())
        {
            // Old rows are detached before QueueFree. Otherwise they would stay in the tree until
            // the end of the frame, and new siblings reusing the same names ("Contact_{Id}",
            // "Grp_{name}") would be renamed by Godot.
            root.RemoveChild(c);
            c.QueueFree();
        }
        float y = 0f;
        IReadOnlyList<FriendContactEntry> all = FriendSessionStore.GetContacts();

        // 搜索模式：平铺匹配结果，按最近活跃排序
        if (!string.IsNullOrEmpty(_searchText))
        {
            // A contact matches when its name or its sect contains the text, compared
            // case-insensitively. A null sect never matches.
            List<FriendContactEntry> matched = all.Where(c =>
                c.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
                || (c.Sect?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
            if (matched.Count == 0)
            {
                // The empty-result label sits at y 12 with height 24. The 44 px passed below
                // covers that label plus a margin.
                OfficialModalHelper.CreateRichLabel(root, "EmptySearchHint",
                    6f, 12f, 172f, 24f, "未找到匹配联系人", 16, 1, true, 0x5C3A1E, 0).MouseFilter =
                    Control.MouseFilterEnum.Ignore;
                FinalizeScroll(44f);
                return;
            }
            // Matches are ordered newest first by LastActiveTick. Each row takes 48 px plus a 2 px
            // gap, so three matches end at y = 150.
            foreach (FriendContactEntry entry in matched.OrderByDescending(x => x.LastActiveTick))
            {
                root.AddChild(BuildContactRow(entry, y));
                y += 50f;
            }
            FinalizeScroll(y);
            return;
        }

        // 非搜索：按分组排列；组内行可折叠
        foreach (string grp in FriendSessionStore.CategoryNames)
        {
            // Groups follow the order of CategoryNames. A contact whose GroupName is not in that
            // list never shows in the grouped view, though a search can still find it. A group
            // with no contacts gets no header at all.
            List<FriendContactEntry> groupEntries = all.Where(c => c.GroupName == grp).ToList();
            if (groupEntries.Count == 0) continue;
            root.AddChild(BuildGroupHeaderRow(grp, groupEntries.Count, y));
            y += 30f;
            // A collapsed group still shows its 30 px header with the full count. For example, an
            // expanded group of 2 followed by a collapsed group of 3 gives 30 + 100 + 30 = 160.
            if (_collapsedGroups.Contains(grp)) continue;
            foreach (FriendContactEntry entry in groupEntries)
            {
                root.AddChild(BuildContactRow(entry, y));
                y += 50f;
            }
        }

        FinalizeScroll(y);
    }

    /// <summary>同步滚动区静态子节点的可见性，并按内容总高刷新滚动度量。</summary>
    private void FinalizeScroll(float totalHeight)
    {
        // Without a scroll list there is nothing to update; the height passed in comes from the
        // rows that were laid out.
        if (_contactScroll == null) return;
        _contactScroll.SyncStaticChildrenVisibility();
        _contactScroll.PrecomputedContentHeight = totalHeight;
        _contactScroll.RefreshScrollMetrics();
    }

    private Control BuildGroupHeaderRow(string groupName, int count, float y)
    {
        // The arrow shows the state at build time. A click toggles the state and rebuilds, and the
        // rebuild creates a new header with the other arrow.
        bool collapsed = _collapsedGroups.Contains(groupName);
        string prefix = collapsed ? "▶" : "▼";
        OfficialButton headerBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>(
            "res://client/scripts/ui/official_kit/OfficialButton.tscn", "Grp_" + groupName);
        OfficialSkinPresets.ApplyBox(headerBtn, 2f, y, 180f, 28f);
        headerBtn.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/f8c2a7656a94db7f7ec48a9929780fa665161ec8756f45461c5561146387abd2.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000D0:1328");
        headerBtn.StretchFlag = 3;
        headerBtn.PatchMargins = OfficialSkinPresets.LightSilverSlotBarPatch;
        // For example, an expanded group "A" with 3 contacts reads "▼ A (3)".
        headerBtn.CaptionText = $"{prefix} {groupName} ({count})";
        headerBtn.CaptionAlign = 1;
        headerBtn.CaptionOffset = OfficialSkinPresets.Vec(8f, 0f);
        headerBtn.FontSize = 16;
        headerBtn.ColorRgb = 0x121423;
        headerBtn.ColorEnterRgb = 0x5C3A1E;
        headerBtn.EdgeColorRgb = 0x1A120B;
        headerBtn.EdgeLen = 0;
        headerBtn.RefreshAll();
        string captured = groupName;
        headerBtn.Activated += () =>
        {
            // Remove returns false when the name was absent, and in that case it is added, so each
            // click flips the group between collapsed and expanded.
            if (!_collapsedGroups.Remove(captured)) _collapsedGroups.Add(captured);
            RebuildContactList();
        };
        return headerBtn;
    }

    private Control BuildContactRow(FriendContactEntry contact, float y)
    {
        // The row is a plain container holding a full-size button behind an avatar and two labels.
        // Only the button handles clicks, because the children are set to ignore the mouse or to
        // be non-interactive.
        Control row = ClassicPanelTemplate.Node();
        row.Name = $"Contact_{contact.Id}";
        OfficialSkinPresets.ApplyBox(row, 2f, y, 180f, 48f);
        row.MouseFilter = Control.MouseFilterEnum.Stop; // 底图自己接住指针
        OfficialButton rowBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>(
            "res://client/scripts/ui/official_kit/OfficialButton.tscn", "RowBtn");
        OfficialSkinPresets.ApplyBox(rowBtn, 0f, 0f, 180f, 48f);
        rowBtn.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604");
        rowBtn.StretchFlag = 1;
        rowBtn.PatchMargins = OfficialSkinPresets.LightRowCardPatch;
        rowBtn.CaptionText = "";
        // 点击行直接打开该联系人聊天面板
        long captured = contact.Id;
        // The contact id is captured by value, so the handler opens the chat for this row's
        // contact even after later rebuilds.
        rowBtn.Activated += () => FriendChatPanel.OpenWithContact(captured);
        row.AddChild(rowBtn);

        TextureRect avatar = ClassicPanelTemplate.TexRect();
        // The 32 px avatar sits 8 px from the top of a 48 px row, which centres it vertically (8 +
        // 32 + 8).
        OfficialSkinPresets.ApplyBox(avatar, 6f, 8f, 32f, 32f);
        avatar.ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional;
        avatar.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        avatar.MouseFilter = Control.MouseFilterEnum.Ignore; // 头像不抢点击
        avatar.Texture = ResolveContactAvatar(contact.Model, contact.IsSummon, 32);
        row.AddChild(avatar);

        OfficialRichText nameLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn", "Name");
        OfficialSkinPresets.ApplyBox(nameLabel, 44f, 4f, 132f, 22f);
        nameLabel.FontSize = 16;
        nameLabel.SingleLine = true;
        nameLabel.BoundHeight = 22f;
        nameLabel.VerticalBoundAlign = 1;
        // Service contacts get a different name colour from ordinary contacts.
        nameLabel.DefaultColorRgb = contact.IsService
            ? 0xA65200
            : 0x121423;
        nameLabel.EdgeLen = 0;
        nameLabel.Interactive = false; // 不吃指针，让行按钮接住点击
        // Text is fitted to 126 px, a little narrower than the 132 px label.
        nameLabel.SetContent(FitTextToWidth(contact.Name, 126f, 16));
        row.AddChild(nameLabel);

        // Service contacts show only their sect, or nothing when the sect is null. All other
        // contacts show their level followed by the sect.
        string subText = contact.IsService
            ? (contact.Sect ?? "")
            : $"{contact.Level}级 · {contact.Sect}";
        string fittedSubText = FitTextToWidth(subText, 126f, 16);
        OfficialRichText subLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn", "Sub");
        OfficialSkinPresets.ApplyBox(subLabel, 44f, 25f, 132f, 20f);
        subLabel.FontSize = 16;
        subLabel.SingleLine = true;
        subLabel.BoundHeight = 20f;
        subLabel.VerticalBoundAlign = 1;
        subLabel.DefaultColorRgb = 0x5C3A1E;
        subLabel.EdgeLen = 0;
        subLabel.Interactive = false;
        subLabel.SetContent(fittedSubText);
        row.AddChild(subLabel);

        return row;
    }

    /// <summary>
    /// Returns the text unchanged when it fits. Otherwise it tries shorter prefixes with "…"
    /// appended, starting from the longest, and returns the first that fits. If no prefix of at
    /// least one character fits, it returns only "…". Each attempt measures the string with the
    /// font again.
    /// </summary>
    private static string FitTextToWidth(string text, float maxWidthPx, int fontSize)
    {
        if (string.IsNullOrEmpty(text)) return "";
        Font? font = OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
        if (font == null)
        {
            // Without the font, width is ignored. Text longer than 8 characters keeps its first 7
            // characters plus "…", so 10 characters become 8.
            return text.Length > 8 ? text[..7] + "…" : text;
        }
        if (font.GetStringSize(text, fontSize: fontSize).X <= maxWidthPx)
            return text;
        string ellipsis = "…";
        for (int i = text.Length - 1; i >= 1; i--)
        {
            string candidate = text[..i] + ellipsis;
            if (font.GetStringSize(candidate, fontSize: fontSize).X <= maxWidthPx)
                return candidate;
        }
        return ellipsis;
    }

    /// <summary>联系人头像：非召唤兽优先取角色头像；否则取召唤兽头像，失败再回退角色头像。</summary>
    private static Texture2D ResolveContactAvatar(string model, bool isSummon, int size)
    {
        // Non-summons try the character avatar first. Summons, and non-summons whose character
        // load fails, go on to try the pet avatar and then the character avatar.
        if (!isSummon)
        {
            ImageTexture? charAvatar = OfficialAvatarLoader.LoadCharacterAvatar(model, size);
            if (charAvatar != null) return charAvatar;
        }
        return OfficialAvatarLoader.LoadPetAvatar(model, size) ??
               OfficialAvatarLoader.LoadCharacterAvatar(model, size);
    }
}
