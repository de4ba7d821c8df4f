/*
 * Builds and runs two cosmetic picker dialogs on the pet panel: one for 梦影 themes and one for
 * child jinyi shapes. Each toggle method hides the other picker and gets its dialog from
 * EnsureCosmeticDialog, which creates it on first use and writes the dialog, scroll list and
 * sub-header back through ref fields. The toggle then rebuilds the rows and shows the dialog. A
 * rebuild clears the list, adds one or two base-form cards and then one card per option through
 * AddCosmeticCardRow, and sets the scroll height from the row count. Clicking a card that is not
 * in use starts an async apply. ApplyMengyingSelectionAsync updates the preview and the cached
 * pet, saves the change for an editable owned pet, and rebuilds the dialog if it is open.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using GodotFileAccess = Godot.FileAccess;

public partial class PetPanel : DataBoundPanel, IPanelView<PetPanelViewModel>
{
    /// <summary>
    /// Returns the cached dialog while it is still a live Godot object; otherwise it builds a new
    /// dialog tree. The tree is a dialog with a title bar, a sub-header, and an inset body that
    /// holds a scroll bar and a scroll list. The three ref fields are assigned together, and only
    /// once the whole tree exists.
    /// </summary>
    private OfficialDialog EnsureCosmeticDialog(ref OfficialDialog? dialogField, ref OfficialScrollList? scrollField,
        ref OfficialRichText? subHeaderField, string nodeName, string windowTitle)
    {
        // IsInstanceValid catches a dialog that was freed elsewhere, since its field would still
        // be non-null; in that case a fresh dialog is built.
        if (dialogField != null && IsInstanceValid(dialogField)) return dialogField;

        const float dlgW = 374f;
        const float dlgH = 360f;
        // Mathf.Max keeps the dialog at least 24 px from the left edge; for example, an
        // OfficialBounds.X of 10 gives an X of 24.
        float dlgX = Mathf.Max(24f, OfficialBounds.X - 24f);
        const float dlgY = 32f;
        const float titleH = 32f;
        const float headW = 190f;
        const float headH = 28f;
        const float closeSz = 22f;
        const float closeInset = 6f;
        const float margin = 12f;
        const float subY = titleH + 6f;
        const float lineH = 24f;
        // Worked layout: subY = 32 + 6 = 38, bodyY = 38 + 24 + 4 = 66, bodyW = 374 - 24 = 350,
        // bodyH = 360 - 66 - 12 = 282.
        const float bodyY = subY + lineH + 4f;
        const float bodyW = dlgW - margin * 2f;
        const float bodyH = dlgH - bodyY - margin;
        const float bodyPad = 6f;
        const float barW = 14f;

        var dlg = OfficialSkinPresets.InstantiateKit<OfficialDialog>("res://client/scripts/ui/official_kit/OfficialDialog.tscn", nodeName);
        OfficialSkinPresets.ApplyBox(dlg, dlgX, dlgY, dlgW, dlgH);
        dlg.WindowSourceId = nodeName;
        dlg.WindowTitle = windowTitle;
        dlg.Draggable = true;
        dlg.DragBarHeight = titleH;
        dlg.RightClickClose = true;
        dlg.ShellBgFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
        dlg.ShellBgStretchFlag = 3;
        dlg.ShellBgMargins = OfficialSkinPresets.DialogShellPatch;
        dlg.TitleBarFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/55a1af19e423ac2a67e5b37d8d55e655589d542607e98f67b573e2addd3a5178.tp@官服原始_20261027_55:0x00000F0A:3504");
        dlg.TitleBarRect = new Rect2(OfficialSkinPresets.Vec(0f, 0f), OfficialSkinPresets.Vec(dlgW, titleH));
        dlg.TitleHeadFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/dddb8fb5d1e5a33af3a4d359f98be09485649968b96afc2b13b3e1123feda877.tp@官服原始_20261027_dd:0x000014FD:3552");
        dlg.TitleHeadRect = new Rect2(OfficialSkinPresets.Vec((dlgW - headW) * 0.5f, 0f), OfficialSkinPresets.Vec(headW, headH));
        dlg.TitleTextRect = new Rect2(OfficialSkinPresets.Vec((dlgW - headW) * 0.5f + margin, 2f), OfficialSkinPresets.Vec(headW - margin * 2f, lineH));
        dlg.TitleFontSize = 16;
        dlg.TitleColorRgb = 0xFFFFFF;
        dlg.BuiltinCloseFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068");
        dlg.BuiltinCloseRect = new Rect2(OfficialSkinPresets.Vec(dlgW - closeSz - closeInset, closeInset), OfficialSkinPresets.Vec(closeSz, closeSz));
        AddChild(dlg);

        var subHeader = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "SubHeader");
        // The sub-header sits in dialog coordinates just below the 32 px title bar, at y 38,
        // across the full body width.
        OfficialSkinPresets.ApplyBox(subHeader, margin, subY, bodyW, lineH);
        subHeader.FontSize = 16;
        subHeader.DefaultColorRgb = 0xFFFFFF;
        subHeader.EdgeLen = 1;
        subHeader.EdgeColorRgb = 0x1A120B;
        subHeader.Interactive = false;
        dlg.AddChild(subHeader);

        var bodyBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "BodyBg");
        OfficialSkinPresets.ApplyBox(bodyBg, margin, bodyY, bodyW, bodyH);
        bodyBg.StretchFlag = 3;
        bodyBg.PatchMargins = OfficialSkinPresets.DarkInsetPanelPatch;
        bodyBg.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248"));
        dlg.AddChild(bodyBg);

        var bar = OfficialSkinPresets.InstantiateKit<OfficialScrollBar>("res://client/scripts/ui/official_kit/OfficialScrollBar.tscn", "CosmeticScrollBar");
        // Coordinates here are relative to bodyBg, not the dialog: x = 350 - 6 - 14 = 330, y = 6,
        // height = 282 - 12 = 270.
        OfficialSkinPresets.ApplyBox(bar, bodyW - bodyPad - barW, bodyPad, barW, bodyH - bodyPad * 2f);
        bar.TrackFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8edc6cb3fac62cab01c81b1d098edf0578feee323629f4ba9725de26480f2888.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000175:1312");
        bar.TrackStretchFlag = 3;
        bar.UpButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128");
        bar.UpButtonSize = OfficialSkinPresets.Vec(barW, 10f);
        bar.DownButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128");
        bar.DownButtonSize = OfficialSkinPresets.Vec(barW, 10f);
        bar.ThumbButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/9412187afdd3ef6fb74c7638d3922c86d43295a901966aab903be7cee13a1117.tp@官服原始_20261027_94:0x000001AE:1796");
        bodyBg.AddChild(bar);

        var list = OfficialSkinPresets.InstantiateKit<OfficialScrollList>("res://client/scripts/ui/official_kit/OfficialScrollList.tscn", "CosmeticScrollList");
        // This relative path only finds the scroll bar because both nodes are children of bodyBg
        // and the bar is named CosmeticScrollBar; renaming or reparenting either one breaks the
        // link.
        list.ScrollBarPath = "../CosmeticScrollBar";
        // List width = 350 - 12 - 14 - 4 = 320, so it ends at x 326 and leaves a 4 px gap before
        // the bar at x 330.
        OfficialSkinPresets.ApplyBox(list, bodyPad, bodyPad, bodyW - bodyPad * 2f - barW - 4f, bodyH - bodyPad * 2f);
        bodyBg.AddChild(list);

        // RefreshShell runs after every shell property is set; the dialog starts hidden so the
        // toggle method decides when it appears.
        dlg.RefreshShell();
        dlg.Hide();
        dialogField = dlg;
        scrollField = list;
        subHeaderField = subHeader;
        return dlg;
    }

    private void ToggleMengyingDialog()
    {
        // There is nothing to show without a base key or with zero 梦影 options, so the dialog is
        // never created or opened in those cases.
        if (string.IsNullOrEmpty(_cosmeticBaseKey)) return;
        if (OfficialSummonCosmetics.GetMengyingOptions(_cosmeticBaseKey).Count == 0) return;
        _childJinyiDialog?.Hide();
        var dlg = EnsureCosmeticDialog(ref _mengyingDialog, ref _mengyingScroll, ref _mengyingSubHeader,
            "OfficialMengyingDialog", "梦 影 绘 卷");
        // A second toggle on an open dialog closes it without rebuilding. Rows are rebuilt on each
        // open so they match the current preview state.
        if (dlg.Visible) { dlg.Hide(); return; }
        RebuildMengyingRows();
        dlg.Show();
        dlg.MoveToFront();
    }

    private void ToggleChildJinyiDialog()
    {
        // Applies only to child pets. Unlike the 梦影 picker, this opens even when no jinyi entries
        // exist, because the base-form cards are still listed.
        if (string.IsNullOrEmpty(_cosmeticBaseKey) || !_cosmeticIsChild) return;
        _mengyingDialog?.Hide();
        var dlg = EnsureCosmeticDialog(ref _childJinyiDialog, ref _childJinyiScroll, ref _childJinyiSubHeader,
            "OfficialChildJinyiDialog", "孩 子 锦 衣");
        if (dlg.Visible) { dlg.Hide(); return; }
        RebuildChildJinyiRows();
        dlg.Show();
        dlg.MoveToFront();
    }

    /// <summary>
    /// Rebuilds the 梦影 list from scratch. Because each card's in-use state is fixed when the card
    /// is built, this runs again after every selection change.
    /// </summary>
    private void RebuildMengyingRows()
    {
        if (_mengyingScroll?.ContentRoot == null || string.IsNullOrEmpty(_cosmeticBaseKey)) return;
        var content = _mengyingScroll.ContentRoot;
        // RemoveChild detaches the old rows right away, while QueueFree only deletes them at frame
        // end. Without the detach, new rows added in the same frame would sit next to the old
        // ones.
        foreach (var c in content.GetChildren(false))
        {
            content.RemoveChild(c);
            c.QueueFree();
        }

        var options = OfficialSummonCosmetics.GetMengyingOptions(_cosmeticBaseKey);
        // Each value is read from the live preview first, then the cached pet, then a default, so
        // an unsaved preview choice wins over stored values. Theme 0 is the base form.
        int curTheme = _modelPreview?.MengyingThemeId ?? _currentPet?.MengyingThemeId ?? 0;
        bool isMutated = _currentPet?.IsMutated ?? false;
        bool advanced = _modelPreview?.IsAdvanced ?? _currentPet?.IsAdvanced ?? false;
        int variant = _modelPreview?.VariantColorIndex ?? _currentPet?.VariantColorIndex ?? -1;
        string authCode = _currentPet?.AuthCode ?? "";

        // Uses the base-form label when the theme is 0 or matches no option. Otherwise it returns
        // Series, plus "·" and VesselName when present; for example, Series A with vessel B gives
        // "A·B".
        string CurName()
        {
            if (curTheme == 0) return "基础造型";
            var cur2 = options.FirstOrDefault(o => o.ThemeId == curTheme);
            return cur2 != null ? (string.IsNullOrEmpty(cur2.VesselName) ? cur2.Series : cur2.Series + "·" + cur2.VesselName) : "基础造型";
        }
        _mengyingSubHeader?.SetContent($"{_cosmeticBaseKey} · 当前：{CurName()}（点击任意项免费切换）");
        const int face = 32;
        // Cards fill the list width minus 2 px, with a 190 px floor; a 320 px list gives 318 px
        // cards.
        float rowW = Mathf.Max(190f, _mengyingScroll.Size.X - 2f);
        const float cardH = 64f;
        // rowStep = 64 + 6 = 70. The same step places each card and sets the content height, so
        // the two must stay in step.
        float rowStep = cardH + 6f;
        int row = 0;
        var baseIconTex = OfficialAvatarLoader.LoadPetAvatar(_cosmeticBaseKey, face, false, isMutated, authCode, variant, 0, 0, advanced);
        // The base card always comes first at row 0. Its click requests theme 0 and is ignored
        // while theme 0 is already in use.
        AddCosmeticCardRow(content, row++, rowW, cardH, rowStep,
            isAvatarSlot: true, iconTex: baseIconTex,
            titleText: "基础造型 · " + _cosmeticBaseKey,
            descText: "还原召唤兽默认造型，随时无条件免费切换",
            tooltipTitle: "基础造型（" + _cosmeticBaseKey + "）",
            tooltipBody: "切换回召唤兽原装造型，保留进阶与官服变异染色表现。",
            selected: curTheme == 0,
            actionCaption: curTheme == 0 ? "使用中" : "还原",
            onActivate: () => _ = ApplyMengyingSelectionAsync(0));
        foreach (var opt in options)
        {
            int capturedTheme = opt.ThemeId;
            // Fallbacks: an empty Series uses Name, and an empty ShortDesc gets a generated
            // sentence. A non-empty StoryDesc is added to the tooltip on a new line.
            string seriesName = string.IsNullOrEmpty(opt.Series) ? opt.Name : opt.Series;
            string cardTitle = string.IsNullOrEmpty(opt.VesselName) ? seriesName : seriesName + "·" + opt.VesselName;
            string cardBody = string.IsNullOrEmpty(opt.ShortDesc) ? ("官服" + seriesName + "系列梦影造型（免费切换）") : opt.ShortDesc;
            string cardTip = string.IsNullOrEmpty(opt.StoryDesc) ? cardBody : (cardBody + "\n" + opt.StoryDesc);
            // Prefers the option's item icon. If there is none, it renders the pet avatar with
            // this theme id. A null result leaves the card's image unset.
            var iconTex = OfficialSummonCosmetics.LoadMengyingItemIcon(opt)
                ?? OfficialAvatarLoader.LoadPetAvatar(_cosmeticBaseKey, face, false, isMutated, authCode, variant, capturedTheme, 0, advanced);
            AddCosmeticCardRow(content, row++, rowW, cardH, rowStep,
                isAvatarSlot: false, iconTex: iconTex,
                titleText: cardTitle,
                descText: cardBody,
                tooltipTitle: cardTitle,
                tooltipBody: cardTip,
                selected: curTheme == capturedTheme,
                actionCaption: curTheme == capturedTheme ? "使用中" : "穿戴",
                onActivate: () => _ = ApplyMengyingSelectionAsync(capturedTheme));
        }
        // Content height = row count × 70; the base card plus three options gives 4 rows = 280 px.
        _mengyingScroll.PrecomputedContentHeight = row * rowStep;
        // Scroll metrics are refreshed after the height is set so the bar range matches the new
        // rows.
        _mengyingScroll.RefreshScrollMetrics();
    }

    private void RebuildChildJinyiRows()
    {
        if (_childJinyiScroll?.ContentRoot == null || string.IsNullOrEmpty(_cosmeticBaseKey)) return;
        var content = _childJinyiScroll.ContentRoot;
        foreach (var c in content.GetChildren(false))
        {
            content.RemoveChild(c);
            c.QueueFree();
        }

        // A key with no child entry gives an empty array, which leaves only the base-form card or
        // cards.
        var jinyi = OfficialSummonCosmetics.TryGetChild(_cosmeticBaseKey, out var child)
            ? child.Jinyi : System.Array.Empty<OfficialSummonCosmetics.ChildJinyiEntry>();
        // Values of 0 or below mean no jinyi is worn; both the label lookup and the base-card
        // selection test use <= 0.
        int curJinyi = _modelPreview?.ChildJinyiShapeId ?? _currentPet?.ChildJinyiShapeId ?? 0;
        bool advanced = _modelPreview?.IsAdvanced ?? _currentPet?.IsAdvanced ?? false;
        string baseForm = advanced ? "进阶本体" : "初阶本体";
        const int face = 32;

        string JinyiName()
        {
            if (curJinyi <= 0) return baseForm;
            // A worn shape that is not in the list falls back to a label built from its number,
            // such as shape 5 giving "锦衣 5".
            return jinyi.FirstOrDefault(o => o.Shape == curJinyi)?.Name ?? $"锦衣 {curJinyi}";
        }
        _childJinyiSubHeader?.SetContent($"{_cosmeticBaseKey} · 当前：{JinyiName()}（左键顺次切 / 点击直选）");
        float rowW = Mathf.Max(190f, _childJinyiScroll.Size.X - 2f);
        const float cardH = 64f;
        float rowStep = cardH + 6f;
        int row = 0;
        // In view mode there are two base cards, 初阶 and 进阶. Their selection depends on both
        // curJinyi and advanced, and clicking one calls OnAdvanceCheckToggled before requesting
        // shape 0. Outside view mode, a single card reflects the current advanced state.
        if (_isViewMode)
        {
            // These view-mode icons pass fixed arguments (no mutation, no auth code, variant -1)
            // rather than the current pet's values.
            var initialTex = OfficialAvatarLoader.LoadPetAvatar(_cosmeticBaseKey, face, false, false, "", -1, 0, 0, false);
            bool initialSelected = curJinyi <= 0 && !advanced;
            AddCosmeticCardRow(content, row++, rowW, cardH, rowStep,
                isAvatarSlot: true, iconTex: initialTex,
                titleText: "本体形态 · " + _cosmeticBaseKey + "（初阶）",
                descText: "切换为孩子初阶本体造型",
                tooltipTitle: "初阶本体（" + _cosmeticBaseKey + "）",
                tooltipBody: "预览孩子初阶本体造型与动作语音。",
                selected: initialSelected,
                actionCaption: initialSelected ? "使用中" : "切换",
                onActivate: () => { OnAdvanceCheckToggled(false); _ = ApplyChildJinyiSelectionAsync(0); });

            var advancedTex = OfficialAvatarLoader.LoadPetAvatar(_cosmeticBaseKey, face, false, false, "", -1, 0, 0, true);
            bool advancedSelected = curJinyi <= 0 && advanced;
            AddCosmeticCardRow(content, row++, rowW, cardH, rowStep,
                isAvatarSlot: true, iconTex: advancedTex,
                titleText: "本体形态 · " + _cosmeticBaseKey + "（进阶）",
                descText: "切换为孩子进阶本体造型",
                tooltipTitle: "进阶本体（" + _cosmeticBaseKey + "）",
                tooltipBody: "预览孩子进阶本体造型与动作语音。",
                selected: advancedSelected,
                actionCaption: advancedSelected ? "使用中" : "切换",
                onActivate: () => { OnAdvanceCheckToggled(true); _ = ApplyChildJinyiSelectionAsync(0); });
        }
        else
        {
            // The single base card renders with the current advanced flag, so its icon and title
            // follow the preview's stage.
            var baseTex = OfficialAvatarLoader.LoadPetAvatar(_cosmeticBaseKey, face, false, false, "", -1, 0, 0, advanced);
            AddCosmeticCardRow(content, row++, rowW, cardH, rowStep,
                isAvatarSlot: true, iconTex: baseTex,
                titleText: $"本体形态 · {_cosmeticBaseKey}（{(advanced ? "进阶" : "初阶")}）",
                descText: "卸下孩子锦衣，恢复当前初阶/进阶本体形态",
                tooltipTitle: "本体形态（" + _cosmeticBaseKey + "）",
                tooltipBody: "恢复孩子本体形态。",
                selected: curJinyi <= 0,
                actionCaption: curJinyi <= 0 ? "使用中" : "本体",
                onActivate: () => _ = ApplyChildJinyiSelectionAsync(0));
        }
        foreach (var opt in jinyi)
        {
            int capturedShape = opt.Shape;
            // The same tip string serves as both the card description and the tooltip body.
            string tip = $"官服孩子锦衣 · 造型 {capturedShape}";
            // Prefers the jinyi item icon, otherwise an avatar rendered with this shape id; it may
            // end up null.
            var iconTex = OfficialSummonCosmetics.LoadChildJinyiItemIcon(opt)
                ?? OfficialAvatarLoader.LoadPetAvatar(_cosmeticBaseKey, face, false, false, "", -1, 0, capturedShape, advanced);
            AddCosmeticCardRow(content, row++, rowW, cardH, rowStep,
                isAvatarSlot: false, iconTex: iconTex,
                titleText: opt.Name,
                descText: tip,
                tooltipTitle: "孩子锦衣 · " + opt.Name,
                tooltipBody: tip,
                selected: curJinyi == capturedShape,
                actionCaption: curJinyi == capturedShape ? "使用中" : "穿戴",
                onActivate: () => _ = ApplyChildJinyiSelectionAsync(capturedShape));
        }
        _childJinyiScroll.PrecomputedContentHeight = row * rowStep;
        _childJinyiScroll.RefreshScrollMetrics();
    }

    /// <summary>
    /// Builds one card as a button at y = rowIndex × rowStep inside parent. The card holds an icon
    /// slot, a title, a description and an action button. Both the card and its button call
    /// onActivate, but only when the card was built unselected; that flag is captured here and does
    /// not change until the list is rebuilt.
    /// </summary>
    private void AddCosmeticCardRow(Control parent, int rowIndex, float rowW, float cardH, float rowStep,
        bool isAvatarSlot, Texture2D? iconTex,
        String titleText, String descText,
        String tooltipTitle, String tooltipBody,
        bool selected, String actionCaption, Action onActivate)
    {
        const float pad = 8f;
        const float slotSz = 52f;
        // Worked geometry for rowW 318: slotY = 6, actX = 318 - 8 - 66 = 244, actY = 18, textX =
        // 68, textW = max(80, 244 - 68 - 6) = 170. At the 190 px floor, actX is 116 and textW
        // clamps from 42 up to 80.
        float slotY = (cardH - slotSz) / 2f;
        const float inner = 4f;
        const float actW = 66f;
        const float actH = 28f;
        float actX = rowW - pad - actW;
        float actY = (cardH - actH) / 2f;
        float textX = pad + slotSz + pad;
        float textW = Mathf.Max(80f, actX - textX - 6f);

        var row = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", $"CosmeticRow{rowIndex}");
        OfficialSkinPresets.ApplyBox(row, 0f, rowIndex * rowStep, rowW, cardH);
        row.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604");
        row.StretchFlag = 3;
        row.PatchMargins = OfficialSkinPresets.LightRowCardPatch;
        row.CheckMode = 0;
        row.CaptionText = string.Empty;
        row.Activated += () =>
        {
            // Clicking the card that is already in use does nothing.
            if (!selected) onActivate?.Invoke();
        };
        AttachTooltip(row, tooltipTitle, tooltipBody);
        parent.AddChild(row);

        var icon = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>("res://client/scripts/ui/official_kit/OfficialItemSlot.tscn", "IconSlot");
        OfficialSkinPresets.ApplyBox(icon, pad, slotY, slotSz, slotSz);
        icon.BkFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860");
        icon.BkStretchFlag = isAvatarSlot ? 1 : 3;
        icon.BkPatchMargins = isAvatarSlot ? OfficialSkinPresets.AvatarSlotPatch : OfficialSkinPresets.ItemSlotNormalPatch;
        icon.SelectedFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432");
        icon.AllowSelect = false;
        row.AddChild(icon);
        // Mouse-ignore on the icon, title and description lets clicks on them pass through to the
        // row button beneath.
        icon.MouseFilter = MouseFilterEnum.Ignore;
        icon.SetSelectedState(selected);

        if (iconTex != null)
        {
            // The image goes into the slot scene's child named "Icon"; if that child is missing,
            // the texture is silently not shown.
            var tr = icon.GetNodeOrNull<TextureRect>("Icon");
            if (tr != null)
            {
                tr.Texture = iconTex;
                // A 4 px inset on every side makes a 44 × 44 image inside the 52 px slot.
                tr.Position = OfficialSkinPresets.Vec(inner, inner);
                tr.Size = OfficialSkinPresets.Vec(slotSz - inner * 2f, slotSz - inner * 2f);
                tr.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                tr.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
                tr.Visible = true;
            }
        }

        var title = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "Title");
        OfficialSkinPresets.ApplyBox(title, textX, pad, textW, 24f);
        title.FontSize = 16;
        // The selected card's title uses BattlingRowRgb; other titles use a fixed brown.
        title.DefaultColorRgb = selected ? BattlingRowRgb : 0x5C3A1E;
        title.EdgeLen = 0;
        title.Interactive = false;
        title.MouseFilter = MouseFilterEnum.Ignore;
        title.SetContent(titleText);
        row.AddChild(title);

        var desc = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "Desc");
        // The description starts at y 32 (8 + 24) and is 64 - 8 - 24 - 4 = 28 px tall.
        OfficialSkinPresets.ApplyBox(desc, textX, pad + 24f, textW, cardH - pad - 24f - 4f);
        desc.FontSize = 16;
        desc.DefaultColorRgb = 0x121423;
        desc.EdgeLen = 0;
        desc.Interactive = false;
        desc.MouseFilter = MouseFilterEnum.Ignore;
        desc.SetContent(descText);
        row.AddChild(desc);

        var btn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", "ActionBtn");
        OfficialSkinPresets.ApplyBox(btn, actX, actY, actW, actH);
        // The in-use card gets a different button frame and patch margins, and its button is also
        // disabled below.
        btn.FramePaths = OfficialSkinPresets.Frames(selected
            ? "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228"
            : "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084");
        btn.StretchFlag = 1;
        btn.PatchMargins = selected ? OfficialSkinPresets.GoldButtonPatch : OfficialSkinPresets.RedButtonPatch;
        btn.CaptionText = actionCaption;
        btn.FontSize = 16;
        btn.ColorRgb = 0xFFFFFF;
        btn.EdgeColorRgb = 0x1A120B;
        btn.EdgeLen = 1;
        // The button is disabled when selected, and its handler also checks the flag, so an in-use
        // card cannot re-apply itself.
        btn.SetDisabledState(selected);
        btn.Activated += () =>
        {
            if (!selected) onActivate?.Invoke();
        };
        row.AddChild(btn);
    }


    /// <summary>
    /// Applies a 梦影 theme selection: updates the preview and the cached pet, then
    /// saves it for an owned, editable pet. themeId 0 restores the base form.
    /// </summary>
    private async Task ApplyMengyingSelectionAsync(int themeId)
    {
        // Only wearing a 梦影 form needs the jinyi permission; themeId 0 stays ungated.
        if (themeId > 0 && CanEditPet() && !AccountPermissionClient.IsEnabled("pet_jinyi"))
        {
            // The denial is reported and the method returns before the preview or cached pet
            // change.
            Feedback.Emit(FeedbackEvent.Fail, "宠物锦衣", AccountPermissionClient.BuildDenyHint("pet_jinyi"));
            return;
        }
        // Preview and cache are updated before any server call, so the choice shows at once. The
        // record `with` expression replaces _currentPet with a modified copy.
        _modelPreview?.SetMengyingTheme(themeId);
        if (_currentPet != null)
            _currentPet = _currentPet with { MengyingThemeId = themeId };

        // The change is saved only for an editable pet with a positive owned id; otherwise it
        // stays local to the preview.
        long petId = CurrentOwnedPetId();
        if (CanEditPet() && petId > 0)
        {
            try
            {
                var apply = await PetOpsClient.SetPetAppearanceAsync(petId, themeId);
                // The server's returned theme and jinyi shape are applied, not the requested
                // themeId, so the server's values settle the owned pet's appearance.
                ApplyUpdatedOwnedPetAppearance(petId, apply.MengyingThemeId, apply.ChildJinyiShapeId);
            }
            catch (Exception ex)
            {
                // On failure only a message is shown; the preview and _currentPet keep the new
                // theme.
                Feedback.Emit(FeedbackEvent.Fail, "梦影切换", ex.Message);
            }
        }

        // Rebuilding moves the in-use marker and the disabled button to the new choice, since both
        // are fixed when cards are built.
        if (_mengyingDialog?.Visible ?? false) RebuildMengyingRows();
        SyncOfficialLeftButtons();
    }
}
