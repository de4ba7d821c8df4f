/*
 * Builds the tool cards for the director stage panel, stacking them down a host control and
 * returning the next free y so the caller can keep laying out below them. PopulateToolCards picks
 * a card set by sub key: two wheel cards, an atmosphere clear card plus one card per atmosphere
 * preset, or, for any other key, the benchmark, rare-override and narrative toggle cards.
 * BuildStandardCard and BuildBenchmarkTierCard lay out in two phases. BeginLightCard creates the
 * card, background, badge, title and description and returns where content may start; the caller
 * adds its rows, then FinishLightCard resizes the card and background to the final height. The
 * benchmark card reads its level, tier and lineup catalogs from DirectorF2NetClient and keeps the
 * current choices in panel fields, which its buttons set before redrawing the preview.
 */
using System;
using System.Linq;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class DirectorStagePanel : BasePanel
{
    /// <summary>
    /// Each card is placed at the running y, and y then advances by that card's measured height
    /// plus gap. For example, with y = 20, a card 100 tall and gap 8, the next card starts at 128.
    /// The value returned is the y below the last card, gap included.
    /// </summary>
    private float PopulateToolCards(Control host, string subKey, float pad, float y, float gap)
    {
        // Each branch returns on its own, so cards from different sub keys never appear together.
        if (subKey == SubToolsWheel)
        {
            Control wheelPreviewCard = BuildStandardCard(
                host, "WheelPreview16Card", pad, y, _cardInnerW,
                "16格天命大转盘（中空环绕 · 神秘盲盒浮动格）",
                "[本地预览]", 0x187930,
                "立即收起试演台并唤起 5×5 中空顺时针跑马灯 16 格天命大转盘预览：含 3×3 中央天命舞台、真实物品图标与四角神秘盲盒定格揭晓演出。",
                "纯本地演示数据 · 正式锁定 16 格规格 · 每次随机中奖格",
                "预览16格转盘", primaryRed: true,
                onPrimary: () =>
                {
                    // Uses local demo data with 16 slots and sends nothing to the server.
                    TriggerLocalWheelPreview(16);
                });
            y += wheelPreviewCard.Size.Y + gap;

            // The meta text is chosen once, when the card is built, from the connection state at
            // that moment. It only changes when the cards are rebuilt.
            Control formalWheelCard = BuildStandardCard(
                host, "WheelServerB10Card", pad, y, _cardInnerW,
                "服务端 16 格天命大转盘实机抽签",
                "[联机真服]", 0x0000FF,
                "调用服务端十六格天命大转盘实抽演播，直接拉起官服 16 格中空环绕天命大转盘并触发神秘盲盒真实抽签揭晓。",
                DirectorF2NetClient.IsConnected ? "已连接服务端 · 点击直连 16 格真实抽签" : "需登录进入游戏世界后使用",
                "触发真服抽签", primaryRed: false,
                onPrimary: () =>
                {
                    // Looks for a server-provided narrative whose scene key matches, ignoring
                    // case. If none is found, a local DTO with the same key is built, so the
                    // button can still launch.
                    var narrative16W = _narratives.FirstOrDefault(n =>
                        string.Equals(n.SceneKey, "atom_wheel16_destiny_draw", StringComparison.OrdinalIgnoreCase));
                    if (narrative16W == null)
                    {
                        narrative16W = new DirectorF2NarrativeSceneOptionDto
                        {
                            SceneKey = "atom_wheel16_destiny_draw",
                            TitleZh = "官服16格中空环绕天命大转盘 + 神秘盲盒揭晓",
                            Category = "5. 非木桩规则战",
                            Origin = ModuleProject,
                        };
                    }
                    // The call is not awaited, so the click handler returns right away.
                    LaunchNarrativeCapabilityAsync(narrative16W, ModuleTools, SubToolsWheel);
                });
            y += formalWheelCard.Size.Y + gap;
            return y;
        }

        // Adds one clear card, then one card per entry in the preset list, in list order.
        if (subKey == SubToolsAtmosphere)
        {
            Control atmCard = BuildStandardCard(
                host, "AtmosphereResetCard", pad, y, _cardInnerW,
                $"情绪与天候氛围画布实时试看台（A01~A20 · 共 {ContentAtmosphereCanvas.Presets.Count} 套）",
                "[实时画布]", 0xFF0000,
                "点击下方任意一套画布「立即试看」，即刻在底层世界实时叠加官服天候雨雪、神效粒子、屏幕滤镜与环境音；随时可点击还原。",
                "纯客户端视觉层预览 · 零业务状态修改 · 支持实时叠切",
                "一键清除氛围", primaryRed: true,
                onPrimary: () =>
                {
                    // The canvas is fetched through Ensure on every click and is never cached on
                    // the panel.
                    var c = ContentAtmosphereCanvas.Ensure(this);
                    c.ClearPreset();
                    SetStatus("已清除当前氛围画布特效，画面恢复清朗原貌。");
                });
            y += atmCard.Size.Y + gap;

            foreach (var meta in ContentAtmosphereCanvas.Presets)
            {
                // The click lambdas below capture preset, so each card applies and names its own
                // preset.
                var preset = meta;
                // Categories not listed here get the default badge color.
                var badgeColor = preset.Category switch
                {
                    AtmosphereCategory.WeatherSeason => 0x0000FF,
                    AtmosphereCategory.LightDust => 0x187930,
                    AtmosphereCategory.FantasyCrisis => 0xFF0000,
                    _ => 0x121423,
                };

                // Blank weather or aura names are replaced with fixed fallback text, so the meta
                // line never shows an empty field.
                var wName = string.IsNullOrWhiteSpace(preset.OfficialWeatherName) ? "全屏光效滤镜叠加" : preset.OfficialWeatherName;
                var aName = string.IsNullOrWhiteSpace(preset.OfficialAuraName) ? "着色器渲染" : preset.OfficialAuraName;
                var metaStr = $"分类：{preset.CategoryZh} · 气象：{wName} · 动效：{aName}";

                // The node name is built from the preset Id.
                Control card = BuildStandardCard(
                    host, "Atmosphere_" + preset.Id, pad, y, _cardInnerW,
                    $"{preset.Id} · {preset.NameZh}", $"[{preset.CategoryZh}]", badgeColor,
                    preset.DescZh, metaStr,
                    "立即试看", primaryRed: false,
                    onPrimary: () =>
                    {
                        var c = ContentAtmosphereCanvas.Ensure(this);
                        c.ApplyPreset(preset.Id);
                        SetStatus($"正在实景试看 {preset.Id}「{preset.NameZh}」氛围画布（点「还原清朗」可恢复）。");
                    },
                    secondaryBtnText: "还原清朗",
                    onSecondary: () =>
                    {
                        var c = ContentAtmosphereCanvas.Ensure(this);
                        c.ClearPreset();
                        SetStatus("已清除氛围画布，恢复正常天光。");
                    });
                y += card.Size.Y + gap;
            }
            return y;
        }

        {
            // Used for every sub key other than the wheel and atmosphere keys.
            Control benchCard = BuildBenchmarkTierCard(host, pad, y, _cardInnerW);
            y += benchCard.Size.Y + gap;

            Control rareCard = BuildRareOverridesCard(host, pad, y, _cardInnerW);
            y += rareCard.Size.Y + gap;

            Control narrCard = BuildNarrativeTogglesCard(host, pad, y, _cardInnerW);
            y += narrCard.Size.Y + gap;
            return y;
        }
    }

    /// <summary>
    /// Starts a card with a placeholder height of 32 and returns the y below the description, where
    /// the caller's rows begin. With pad 10 and title and description each measuring 26, the y goes
    /// 10, then 10 + 26 + 6 = 42, then 42 + 26 + 8 = 76.
    /// </summary>
    private (Control card, OfficialNineSlice bg, float contentY, float innerW) BeginLightCard(
        Control host,
        string name,
        float x,
        float y,
        float cardW,
        string title,
        string badgeText,
        int badgeColorRgb,
        string descText)
    {
        var pad = 10f;
        var innerW = cardW - pad * 2f;

        // Instantiates a plain Godot Control through ClassDB to serve as the card root.
        var card = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        card.Name = name;
        // With Pass, the card receives mouse events and still lets them continue to its parent.
        card.MouseFilter = Control.MouseFilterEnum.Pass;
        OfficialSkinPresets.ApplyBox(card, x, y, cardW, 32f);
        host.AddChild(card);

        var cardBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
            "CardBg");
        // Ignore keeps the background from taking clicks meant for the buttons.
        cardBg.MouseFilter = Control.MouseFilterEnum.Ignore;
        cardBg.StretchFlag = 3;
        cardBg.PatchMargins = OfficialSkinPresets.LightRowCardPatch;
        cardBg.SetFrames(OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604"));
        // Sized to the placeholder height for now; FinishLightCard later stretches it to the real
        // height.
        OfficialSkinPresets.ApplyBox(cardBg, 0, 0, cardW, 32f);
        card.AddChild(cardBg);

        var cy = pad;

        var badgeW = 190f;
        // The title leaves room for the badge and a 12 gap, but is never narrower than 120. With
        // cardW 600, innerW is 580, so titleW is 580 − 190 − 12 = 378.
        var titleW = MathF.Max(120f, innerW - badgeW - 12f);

        // Badge 与 Title 处于同一行
        var badgeRt = OfficialModalHelper.CreateRichLabel(
            card,
            "Badge",
            cardW - pad - badgeW,
            cy,
            badgeW,
            26f,
            EscapeMarkup(badgeText),
            16,
            2,
            singleLine: true,
            colorRgb: badgeColorRgb);
        badgeRt.MouseFilter = Control.MouseFilterEnum.Ignore;

        var titleRt = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
            "Title");
        OfficialSkinPresets.ApplyBox(titleRt, pad, cy, titleW, 26f);
        titleRt.SingleLine = false;
        titleRt.BoundHeight = 0f;
        titleRt.Interactive = false;
        titleRt.FontSize = 18;
        titleRt.LineSpace = 2;
        titleRt.DefaultColorRgb = 0x121423;
        titleRt.EdgeLen = 0;
        titleRt.MouseFilter = Control.MouseFilterEnum.Ignore;
        card.AddChild(titleRt);
        titleRt.SetContent(EscapeMarkup(title));
        // Takes the largest of 26, the control's size and the rendered content height. When
        // Display is null, the content height counts as 0.
        var titleH = MathF.Max(26f, MathF.Max(titleRt.Size.Y, titleRt.Display?.ContentHeight ?? 0f));

        cy += titleH + 6f;

        var descRt = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
            "Description");
        OfficialSkinPresets.ApplyBox(descRt, pad, cy, innerW, 26f);
        descRt.SingleLine = false;
        descRt.BoundHeight = 0f;
        descRt.Interactive = false;
        descRt.FontSize = 16;
        descRt.LineSpace = 3;
        descRt.DefaultColorRgb = 0x5C3A1E;
        descRt.EdgeLen = 0;
        descRt.MouseFilter = Control.MouseFilterEnum.Ignore;
        card.AddChild(descRt);
        descRt.SetContent(EscapeMarkup(descText));
        var descH = MathF.Max(26f, MathF.Max(descRt.Size.Y, descRt.Display?.ContentHeight ?? 0f));
        // Re-boxes the description to its measured height, so text that wraps is not clipped.
        OfficialSkinPresets.ApplyBox(descRt, pad, cy, innerW, descH);

        cy += descH + 8f;

        return (card, cardBg, cy, innerW);
    }

    /// <summary>
    /// Must run after every row has been added. It sizes the card and background to totalH, then
    /// redraws the nine-slice at the new size.
    /// </summary>
    private static void FinishLightCard(Control card, OfficialNineSlice bg, float x, float y, float cardW, float totalH)
    {
        OfficialSkinPresets.ApplyBox(card, x, y, cardW, totalH);
        OfficialSkinPresets.ApplyBox(bg, 0, 0, cardW, totalH);
        bg.RefreshVisual();
    }

    /// <summary>
    /// The bottom row holds the primary button on the right, an optional secondary button to its
    /// left, and meta text filling the space that remains. The card height follows the tallest item
    /// in that row.
    /// </summary>
    private Control BuildStandardCard(
        Control host,
        string name,
        float x,
        float y,
        float cardW,
        string title,
        string badgeText,
        int badgeColorRgb,
        string descText,
        string metaText,
        string primaryBtnText,
        bool primaryRed,
        Action onPrimary,
        string? secondaryBtnText = null,
        Action? onSecondary = null)
    {
        var (card, bg, contentY, innerW) = BeginLightCard(
            host,
            name,
            x,
            y,
            cardW,
            title,
            badgeText,
            badgeColorRgb,
            descText);

        var pad = 10f;
        // A caption longer than 6 characters gets a 206-wide button; otherwise the button is 120
        // wide. "预览16格转盘" has 7 characters and gets 206, while "立即试看" has 4 and gets 120.
        var btnW = primaryBtnText.Length > 6 ? 206 : 120;
        var btnH = 28f;
        var btnX = cardW - pad - btnW;

        OfficialModalHelper.CreatePresetButton(
            card,
            "ActionBtn",
            primaryBtnText,
            btnX,
            contentY,
            btnW,
            btnH,
            onPrimary,
            primaryRed);

        var rightX = btnX;
        // The secondary button appears only when both its text and its handler are supplied.
        if (!string.IsNullOrWhiteSpace(secondaryBtnText) && onSecondary != null)
        {
            var secW = 120f;
            // Sits 6 to the left of the primary button. With cardW 600 and a 120-wide primary,
            // btnX is 470 and secX is 470 − 6 − 120 = 344.
            var secX = btnX - 6f - secW;
            OfficialModalHelper.CreatePresetButton(
                card,
                "SecondaryBtn",
                secondaryBtnText,
                secX,
                contentY,
                secW,
                btnH,
                onSecondary);
            rightX = secX;
        }

        var rowTallestH = btnH;

        if (!string.IsNullOrWhiteSpace(metaText))
        {
            // The meta text stops 6 short of the leftmost button, with a minimum of 120.
            // Continuing the example, 344 − 10 − 6 gives 328.
            var metaAreaW = MathF.Max(120f, rightX - pad - 6f);
            var metaRt = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
                "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
                "Meta");
            OfficialSkinPresets.ApplyBox(metaRt, pad, contentY, metaAreaW, 26f);
            metaRt.SingleLine = false;
            metaRt.BoundHeight = 0f;
            metaRt.Interactive = false;
            metaRt.FontSize = 16;
            metaRt.LineSpace = 2;
            metaRt.DefaultColorRgb = 0x5C3A1E;
            metaRt.EdgeLen = 0;
            metaRt.MouseFilter = Control.MouseFilterEnum.Ignore;
            card.AddChild(metaRt);
            metaRt.SetContent(EscapeMarkup(metaText));
            var metaH = MathF.Max(26f, MathF.Max(metaRt.Size.Y, metaRt.Display?.ContentHeight ?? 0f));
            OfficialSkinPresets.ApplyBox(metaRt, pad, contentY, metaAreaW, metaH);
            rowTallestH = MathF.Max(rowTallestH, metaH);
        }

        // The content start, plus the taller of the buttons and the meta text, plus the bottom
        // padding.
        var totalH = contentY + rowTallestH + pad;

        FinishLightCard(card, bg, x, y, cardW, totalH);
        return card;
    }

    /// <summary>
    /// Lays out three selection grids for level, tier and lineup, a preview panel and an apply
    /// button. It rebuilds the preview and resizes the card each time a selection changes.
    /// </summary>
    private Control BuildBenchmarkTierCard(Control host, float x, float y, float cardW)
    {
        var (card, bg, localY, innerW) = BeginLightCard(
            host,
            "ToolBenchmarkTierCard",
            x,
            y,
            cardW,
            "8×10×10 三维演武预设矩阵（8大等级 × 10档练度 × 10套PVE流派 = 800套）",
            "[800套整队5人·1~4宠]",
            0x187930,
            "依次选中等级段（39~175）、练度档位与 PVE 流派阵容后，点击「原地换装」可在当前地图立即重构该等级段的完整 5 人队伍与对应 1~4 宠神兽矩阵。");

        var pad = 10f;
        var gap = 6;
        var rowGap = 4;
        var btnH = 28f;
        // Fits four columns with three gaps between them and rounds down. With innerW 580, (580 −
        // 18) / 4 = 140.5, which floors to 140, giving a grid width of 578.
        var cellW = MathF.Floor((innerW - gap * 3) / 4f);
        var gridW = cellW * 4f + gap * 3f;

        OfficialModalHelper.CreateRichLabel(
            card,
            "LevelMatrixHeader",
            pad,
            localY,
            innerW,
            26f,
            "一、8 大等级段矩阵（39 / 69 / 89 / 109 / 134 / 145 / 155 / 175级 · 4×2）：",
            16,
            0,
            singleLine: true,
            colorRgb: 0x121423);
        localY += 26 + rowGap;

        var levels = DirectorF2NetClient.BenchmarkLevels;
        var tiers = DirectorF2NetClient.BenchmarkTiers;
        var lineups = DirectorF2NetClient.BenchmarkLineups;

        // If any catalog is empty, the card shows only a waiting label, is finished at localY + 52
        // + pad, and returns without building any grids.
        if (levels.Count == 0 || tiers.Count == 0 || lineups.Count == 0)
        {
            OfficialModalHelper.CreateRichLabel(
                card,
                "BenchmarkCatalogWaiting",
                pad,
                localY,
                innerW,
                52f,
                "导演演武目录由服务端按管理员权限动态下发；连接服务器并校验管理员身份后将自动同步加载。",
                16,
                0,
                false,
                0x5C3A1E);
            localY += 52f + pad;
            FinishLightCard(card, bg, x, y, cardW, localY);
            return card;
        }

        // Rounds up to whole rows. Eight levels make 2 rows, so the grid is 2 × 28 + 1 × 4 = 60
        // tall.
        var levelRows = (levels.Count + 3) / 4;
        var levelGridH = levelRows * btnH + Math.Max(0, levelRows - 1) * rowGap;
        var levelGrid = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        levelGrid.Name = "BenchmarkLevelGrid";
        levelGrid.MouseFilter = Control.MouseFilterEnum.Pass;
        OfficialSkinPresets.ApplyBox(levelGrid, pad, localY, gridW, levelGridH);
        card.AddChild(levelGrid);
        localY += levelGridH + 8;

        // The tier and lineup grids share five columns. With innerW 580, (580 − 24) / 5 = 111.2,
        // which floors to 111.
        var tierColumns = 5;
        var tierCellW = MathF.Floor((innerW - gap * (tierColumns - 1)) / tierColumns);
        var tierGridW = tierCellW * tierColumns + gap * (tierColumns - 1);
        OfficialModalHelper.CreateRichLabel(
            card,
            "TierMatrixHeader",
            pad,
            localY,
            innerW,
            26f,
            "二、10 档练度矩阵（15分不及格 → 99分理论极限 · 5×2）：",
            16,
            0,
            singleLine: true,
            colorRgb: 0x121423);
        localY += 26 + rowGap;

        // Uses the same round-up rule: ten tiers over five columns give 2 rows.
        var tierRows = (tiers.Count + tierColumns - 1) / tierColumns;
        var tierGridH = tierRows * btnH + Math.Max(0, tierRows - 1) * rowGap;
        var tierGrid = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        tierGrid.Name = "BenchmarkTierGrid";
        tierGrid.MouseFilter = Control.MouseFilterEnum.Pass;
        OfficialSkinPresets.ApplyBox(tierGrid, pad, localY, tierGridW, tierGridH);
        card.AddChild(tierGrid);
        localY += tierGridH + 8;

        OfficialModalHelper.CreateRichLabel(
            card,
            "LineupMatrixHeader",
            pad,
            localY,
            innerW,
            26f,
            "三、10 套 PVE 流派矩阵（五门派互异 · 换装后队长同步变身 · 5×2）：",
            16,
            0,
            singleLine: true,
            colorRgb: 0x121423);
        localY += 26 + rowGap;

        var lineupRows = (lineups.Count + tierColumns - 1) / tierColumns;
        var lineupGridH = lineupRows * btnH + Math.Max(0, lineupRows - 1) * rowGap;
        var lineupGrid = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        lineupGrid.Name = "BenchmarkLineupGrid";
        lineupGrid.MouseFilter = Control.MouseFilterEnum.Pass;
        // The lineup grid reuses the tier grid's cell width and total width.
        OfficialSkinPresets.ApplyBox(lineupGrid, pad, localY, tierGridW, lineupGridH);
        card.AddChild(lineupGrid);
        localY += lineupGridH + 8;

        // The preview inset, the tier hint and the apply button all start at this same y.
        var previewTopY = localY;
        var previewPad = 6f;
        var previewTextW = MathF.Max(120f, innerW - previewPad * 2f);
        // Created 60 tall; UpdatePreview resizes it to fit the text.
        var previewBg = OfficialModalHelper.CreateDarkInset(card, "MatrixPreviewBg", pad, previewTopY, innerW, 60f);

        var previewRt = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
            "MatrixPreviewText");
        previewRt.FontSize = 16;
        previewRt.SingleLine = false;
        previewRt.BoundHeight = 0;
        previewRt.AlignMode = 0;
        previewRt.LineSpace = 3;
        previewRt.DefaultColorRgb = 0xF5EED8;
        previewRt.EdgeColorRgb = 0x1A120B;
        previewRt.EdgeLen = 1;
        previewRt.Interactive = false;
        previewRt.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(previewRt, pad + previewPad, previewTopY + previewPad, previewTextW, 60f);
        card.AddChild(previewRt);

        var applyBtnW = 238f;
        var applyBtnH = 32f;
        var hintW = MathF.Max(120f, innerW - applyBtnW - gap);
        var tierHintRt = OfficialModalHelper.CreateRichLabel(
            card,
            "TierHint",
            pad,
            previewTopY,
            hintW,
            applyBtnH,
            "",
            16,
            0,
            singleLine: true,
            colorRgb: 0x121423);

        // The first caption comes from the stored selections. The click discards the returned task
        // without awaiting it.
        var applyBtn = OfficialModalHelper.CreatePresetButton(
            card,
            "BtnApplyTierNow",
            FormatApplyButtonCaption(_selectedBenchmarkLevel, _selectedBenchmarkTier),
            cardW - pad - applyBtnW,
            previewTopY,
            applyBtnW,
            applyBtnH,
            () => _ = TriggerApplyBenchmarkTierAsync(),
            primaryRed: true);

        // Resolves the stored selections against the catalogs. It falls back to the first level,
        // the third tier entry and the first lineup when a lookup fails. It then rewrites the
        // hint, the preview, the button state and the card height.
        void UpdatePreview()
        {
            var lv = DirectorF2NetClient.FindBenchmarkLevel(_selectedBenchmarkLevel) ?? levels[0];
            var ti = DirectorF2NetClient.FindBenchmarkTier(_selectedBenchmarkTier) ?? tiers[2];
            var ln = DirectorF2NetClient.FindBenchmarkLineup(_selectedLineupKey) ?? lineups[0];

            hintW = MathF.Max(120f, innerW - applyBtnW - gap);
            OfficialSkinPresets.ApplyBox(tierHintRt, pad, previewTopY, hintW, applyBtnH);
            tierHintRt.SetContent(EscapeMarkup(ti.FootprintZh));

            previewTextW = MathF.Max(120f, innerW - previewPad * 2f);
            previewRt.SetContent(BuildMatrixPreviewRichText(lv, ti, ln));
            // Uses the rendered content height, or the control height when Display is null, with a
            // minimum of 60.
            var previewTextH = MathF.Max(60f, previewRt.Display?.ContentHeight ?? previewRt.Size.Y);
            OfficialSkinPresets.ApplyBox(previewRt, pad + previewPad, previewTopY + previewPad, previewTextW, previewTextH);
            OfficialSkinPresets.ApplyBox(previewBg, pad, previewTopY, innerW, previewTextH + previewPad * 2f);

            // Keeps at least 2.6 button heights, which is 83.2. A 60-tall preview gives a
            // background of 72, so 83.2 wins and totalH becomes previewTopY + 83.2 + 10.
            var tallestH = Math.Max(previewBg.Size.Y, applyBtnH * 2.6f);
            applyBtn.CaptionText = FormatApplyButtonCaption(lv.Level, ti.Key);
            applyBtn.Visible = true;
            // The button is disabled when the catalog has no quota cell for the chosen level and
            // tier pair.
            applyBtn.IsDisabled = DirectorF2NetClient.FindBenchmarkQuota(lv.Level, ti.Key) == null;

            var totalH = previewTopY + tallestH + pad;
            // Runs on every selection change, so the card height always follows the current
            // preview.
            FinishLightCard(card, bg, x, y, cardW, totalH);
        }

        // Places buttons four to a row, relative to the level grid. For i = 5, gx is 1 and gy is
        // 1, which puts the button at (cellW + gap, btnH + rowGap).
        for (var i = 0; i < levels.Count; i++)
        {
            var meta = levels[i];
            var gx = i % 4;
            var gy = i / 4;
            var btn = CreateMatrixSelectButton($"LevelMatrixBtn_{i}", meta.ShortCaption, cellW, btnH, "DirectorStageLevelMatrix");
            OfficialSkinPresets.ApplyBox(btn, gx * (cellW + gap), gy * (btnH + rowGap), cellW, btnH);
            // Marks only the button that matches the stored selection at build time.
            btn.SetSelectedState(meta.Level == _selectedBenchmarkLevel);
            // Stores the new level first, then redraws the preview, so UpdatePreview reads the
            // updated field.
            btn.Activated += () => { _selectedBenchmarkLevel = meta.Level; UpdatePreview(); };
            levelGrid.AddChild(btn);
        }

        for (var i = 0; i < tiers.Count; i++)
        {
            var meta = tiers[i];
            var gx = i % tierColumns;
            var gy = i / tierColumns;
            var btn = CreateMatrixSelectButton($"TierMatrixBtn_{i}", meta.ShortCaption, tierCellW, btnH, "DirectorStageTierMatrix");
            OfficialSkinPresets.ApplyBox(btn, gx * (tierCellW + gap), gy * (btnH + rowGap), tierCellW, btnH);
            // Tier keys are compared ignoring case, the same way the lookups by key are done.
            btn.SetSelectedState(string.Equals(meta.Key, _selectedBenchmarkTier, StringComparison.OrdinalIgnoreCase));
            btn.Activated += () => { _selectedBenchmarkTier = meta.Key; UpdatePreview(); };
            tierGrid.AddChild(btn);
        }

        for (var i = 0; i < lineups.Count; i++)
        {
            var meta = lineups[i];
            var gx = i % tierColumns;
            var gy = i / tierColumns;
            var btn = CreateMatrixSelectButton($"LineupMatrixBtn_{i}", meta.ShortCaption, tierCellW, btnH, "DirectorStageLineupMatrix");
            OfficialSkinPresets.ApplyBox(btn, gx * (tierCellW + gap), gy * (btnH + rowGap), tierCellW, btnH);
            btn.SetSelectedState(string.Equals(meta.Key, _selectedLineupKey, StringComparison.OrdinalIgnoreCase));
            btn.Activated += () => { _selectedLineupKey = meta.Key; UpdatePreview(); };
            lineupGrid.AddChild(btn);
        }

        // Without this first call, the card would keep the 32 placeholder height and the preview
        // would stay empty.
        UpdatePreview();

        return card;
    }

    /// <summary>
    /// Every button in one grid gets the same selectionGroup string, along with CheckMode 2 and an
    /// empty click sound event.
    /// </summary>
    private static OfficialButton CreateMatrixSelectButton(
        string name,
        string caption,
        float w,
        float h,
        string selectionGroup)
    {
        var btn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", name);
        OfficialSkinPresets.StylePresetButton(
            btn,
            "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384",
            OfficialSkinPresets.SubHorizTabPatch,
            false);

        btn.FontSize = 16;
        btn.CheckMode = 2;
        btn.SelectionGroup = selectionGroup;
        btn.CaptionText = caption;
        btn.ClipCaption = true;
        btn.ClickSfxEvent = "";
        OfficialSkinPresets.ApplyBox(btn, 0, 0, w, h);
        return btn;
    }

    /// <summary>
    /// 【真源·动态】从服务端目录解析当前选中等级×档位的宠物配额与神兽数摘要。
    /// </summary>
    internal static (int perMember, int totalPets, int shenShouCount, string summaryZh) ResolveDynamicPetAndShenShouSummary(int level, string tierKey)
    {
        // When the catalog has no cell for this pair, it returns zero counts and a waiting text
        // instead of null.
        var cell = DirectorF2NetClient.FindBenchmarkQuota(level, tierKey);
        if (cell != null) return (cell.PetsPerMember, cell.TotalPets, cell.ShenShouCount, cell.SummaryZh);
        return (0, 0, 0, "等待服务端目录同步");
    }

    internal static string FormatApplyButtonCaption(int level, string tierKey)
    {
        // The caption shows TotalPets from the quota cell; when there is no cell, a waiting
        // caption is shown instead.
        var cell = DirectorF2NetClient.FindBenchmarkQuota(level, tierKey);
        if (cell != null) return $"原地换装（整队5人+{cell.TotalPets}宠）";
        return "原地换装（等待服务端目录）";
    }

    /// <summary>
    /// Joins six lines with newlines. Each line starts with a colored label followed by catalog
    /// text, and all catalog text is passed through EscapeMarkup.
    /// </summary>
    private static string BuildMatrixPreviewRichText(
        DirectorF2NetClient.BenchmarkLevelMeta level,
        DirectorF2NetClient.BenchmarkTierMeta tier,
        DirectorF2NetClient.BenchmarkLineupMeta lineup)
    {
        // Only the summary text is used here; the three counts are ignored.
        var quotaSummary = ResolveDynamicPetAndShenShouSummary(level.Level, tier.Key).summaryZh;

        return string.Join("\n",
            $"{OfficialSkinPresets.WrapColor(0xFFD966, "【三维组合】", "#D")}{EscapeMarkup(level.FullLabel)} × {EscapeMarkup(tier.FullLabel)} × {EscapeMarkup(lineup.FullLabel)}",
            $"{OfficialSkinPresets.WrapColor(0xFFD966, "携带宠配额：", "#D")}{EscapeMarkup(quotaSummary)}",
            $"{OfficialSkinPresets.WrapColor(0xFFD966, "等级与上限：", "#D")}{EscapeMarkup(level.RealmAndCapZh)} ｜ {EscapeMarkup(level.GearAndPetSummaryZh)}",
            $"{OfficialSkinPresets.WrapColor(0xFFD966, "练度定位：", "#D")}{EscapeMarkup(tier.PositionSummary)} ｜ {EscapeMarkup(tier.AssetSummary)}",
            $"{OfficialSkinPresets.WrapColor(0xFFD966, "5门派阵容：", "#D")}{EscapeMarkup(lineup.PartyRosterZh)}（换装后队长同步变身「{OfficialSkinPresets.WrapColor(0xFFD966, EscapeMarkup(lineup.LeaderSchool), "#D")}」）",
            $"{OfficialSkinPresets.WrapColor(0xFFD966, "宠位战术定位：", "#D")}{EscapeMarkup(lineup.PetTacticsZh)}");
    }
}
