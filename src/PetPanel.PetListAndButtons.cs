/*
 * Builds the official-skin pet list and binds the attribute-view buttons and +/- point strips. It
 * also recomputes stats when the codex preview switches star stage. Point edits collect in
 * _petPend, capped by PetFreeRemain, and each edit schedules an attribute preview and refills the
 * attribute table. List rows read from CurrentOfficialPetListSource, and an optional expand row
 * sits at index source.Count, so the row callbacks check that index first. SetupOfficialPetList
 * and SetupOfficialButtons dereference _officialHost, so it must be set first.
 * RebuildOfficialPetListRows and RefreshOfficialPetRowsSelectionOnly do nothing until
 * SetupOfficialPetList has created the scroll list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Common;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class PetPanel : DataBoundPanel, IPanelView<PetPanelViewModel>
{
    /// <summary>
    /// Switches the codex preview to a star level. It reloads the model and keeps the advanced flag
    /// and color index. If the codex defines that stage, it rebuilds _viewModePet from formula
    /// stats. Finally it redraws the tables, skill slots and cosmetic controls. It returns early
    /// outside codex mode, without a view pet or base key, or when that star can't be selected.
    /// </summary>
    private void ApplyCodexStarStage(int starLevel)
    {
        if (!_codexMode || _viewModePet == null || string.IsNullOrEmpty(_cosmeticBaseKey))
            return;
        if (!CanSelectCodexStar(starLevel))
            return;

        // Read before LoadOfficial so both settings can be reapplied to the newly loaded
        // appearance.
        var advanced = _modelPreview?.IsAdvanced == true;
        var colorIndex = _appearanceColorIndex;
        _codexStarLevel = starLevel;
        if (_modelPreview != null
            && OfficialSummonAppearances.TryGetStar(_cosmeticBaseKey, starLevel, out var starEntry)
            && OfficialSummonAppearances.CanRender(starEntry))
        {
            _modelPreview.LoadOfficial(starEntry, _cosmeticBaseKey);
            // ColorCount is floored at 1 so the clamp range is never empty. For example, index 3
            // on a two-color appearance becomes 1. Index 0 needs no SetOfficialColor call.
            var cc = Mathf.Max(1, _modelPreview.ColorCount);
            var ci = Mathf.Clamp(colorIndex, 0, cc - 1);
            _appearanceColorIndex = ci;
            if (ci > 0)
                _modelPreview.SetOfficialColor(ci);
            if (advanced)
                _modelPreview.SetAdvanced(true);
        }

        var def = PetCodexSource.Get(_cosmeticBaseKey);
        if (PetCodexSource.TryGetStarStage(_cosmeticBaseKey, starLevel, out var stage))
        {
            // Catalog-only, non-summon and other-model entries count as config entries: their
            // stats, aptitudes, skills and progress fields are all zeroed below.
            var isConfig = def != null
                           && (def.CatalogOnly || PetCodexSource.IsNonSummonCatalogEntry(def) ||
                               PetCodexSource.IsOtherModelCategory(def.Category));
            // At least six values are required because indices 0 to 5 feed AtkApt through DodgeApt
            // below. Shorter arrays fall back to all zeros.
            var apts = !isConfig && stage.Apt is { Length: >= 6 } a ? a : new[] { 0, 0, 0, 0, 0, 0 };
            var growthMax = 0.0;
            if (!isConfig && stage.Growth != null)
                foreach (var g in stage.Growth)
                    if (g > growthMax) growthMax = g;
            // Growth precedence is the largest stage growth value, then the definition's
            // GrowthMax, then 1.3. Non-positive stage values never win because growthMax starts at
            // 0.
            var growth = isConfig ? 0.0
                : growthMax > 0 ? growthMax
                : (def != null && def.GrowthMax > 0 ? def.GrowthMax : 1.3);
            var isBase = isConfig || (def?.IsBoss ?? false);
            // Only the displayed Growth is zeroed for children and bosses; hp, mp and the other
            // stats still use the real growth.
            var displayGrowth = _cosmeticIsChild || isBase ? 0.0 : growth;
            // levelBase is used as a level multiplier and also as each of the five base attributes
            // below.
            var levelBase = isConfig ? 0
                : (def?.IsShenshou == true || _cosmeticIsShenshou)
                    ? DefaultCarryLimitLevelStep
                    : 10;
            // Example with levelBase 10 and growth 1.3: hp ceil(78)=78, mp ceil(32.5)=33, atk 13,
            // def ceil(17.29)=18, sp ceil(6.5+4+3+2)=16, and the magic stat floor(16*0.7)=11.
            var hp = isConfig ? 0 : Mathf.CeilToInt(levelBase * growth * 6);
            var mp = isConfig ? 0 : Mathf.CeilToInt(levelBase * growth * 2.5);
            var atk = isConfig ? 0 : Mathf.CeilToInt(levelBase * growth);
            var def2 = isConfig ? 0 : Mathf.CeilToInt(levelBase * growth * 1.33);
            var sp = isConfig ? 0 : Mathf.CeilToInt(levelBase * growth * 0.5 + levelBase * 0.4 + levelBase * 0.3 + levelBase * 0.2);
            var mdef = isConfig ? 0 : Mathf.FloorToInt(sp * 0.7f);
            // Children get speed equal to levelBase. Others get levelBase times speed aptitude
            // over 1000, e.g. 10*1200/1000=12.
            var spd = isConfig ? 0 : (_cosmeticIsChild ? levelBase : Mathf.CeilToInt((double)levelBase * apts[4] / 1000.0));
            // 技能仅取图鉴当前星级专用字段；不并入 All/[一级]-[六级] 等全表（否则刷不存在的阶位名）
            var stageSkills = !isConfig && stage.Skills is { Length: > 0 } ss
                ? new List<string>(ss)
                : null;
            var stageMagic = !isConfig && stage.SkillsMagic is { Length: > 0 } ss2
                ? new List<string>(ss2)
                : null;
            // The record copy keeps identity fields such as Name and replaces the stats.
            // MagicDamage and MagicDefense share the same sp-derived value. Level, Pot, Lifespan,
            // Loyalty and experience survive unless this is a config entry.
            _viewModePet = _viewModePet with
            {
                Level = isConfig ? 0 : _viewModePet.Level,
                HpCur = hp,
                HpMax = hp,
                MpCur = mp,
                MpMax = mp,
                Atk = atk,
                Def = def2,
                Spd = spd,
                SP = sp,
                MagicDamage = mdef,
                MagicDefense = mdef,
                Vit = levelBase,
                Mag = levelBase,
                Str = levelBase,
                End = levelBase,
                Agi = levelBase,
                Pot = isConfig ? 0 : _viewModePet.Pot,
                AtkApt = apts[0], DefApt = apts[1], VitApt = apts[2],
                MagApt = apts[3], SpdApt = apts[4], DodgeApt = apts[5],
                Lifespan = isConfig ? "0" : _viewModePet.Lifespan,
                Growth = (float)displayGrowth,
                Loyalty = isConfig ? 0 : _viewModePet.Loyalty,
                ExpCur = isConfig ? 0 : _viewModePet.ExpCur,
                ExpMax = isConfig ? 0 : _viewModePet.ExpMax,
                Skills = stageSkills,
                SkillsMagic = stageMagic,
                MustHaveSkills = isConfig ? null : stage.MustHave,
                MustHaveSkillsMagic = isConfig ? null : stage.MustHaveMagic,
            };
            // _currentPet points to the same rebuilt record, so both fields hold the stage stats
            // before the redraw below.
            _currentPet = _viewModePet;
        }

        // This redraw also runs when no stage matched, so a model-only change is still reflected.
        // The non-official path refills just the attribute table before the shared refreshes.
        if (UsesOfficialView)
            RefreshOfficialPet(false);
        else
            FillAttrTable();
        FillAptTable();
        FillMiscTable();
        RebuildSkillSlots();
        SyncOfficialCosmeticControls(_cosmeticBaseKey, _cosmeticIsChild);
    }

    private void SetupOfficialPetList()
    {
        // Without both the list view and its background, no scroll list is created and later row
        // rebuilds become no-ops.
        var listView = _officialHost.Field<Control>("PanelListView");
        var listBg = _officialHost.Field<Control>("PanelListView/ImageBg");
        if (listView == null || listBg == null)
            return;

        // Only a nine-slice background is reskinned; any other control keeps its current look.
        if (listBg is OfficialNineSlice frame)
        {
            frame.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248");
            frame.StretchFlag = 3;
            frame.PatchMargins = OfficialSkinPresets.DarkInsetPanelPatch;
            frame.TileCenter = false;
            frame.RefreshVisual();
        }

        _officialPetScroll = OfficialSkinPresets.InstantiateKit<OfficialScrollList>("res://client/scripts/ui/official_kit/OfficialScrollList.tscn", "OfficialPetScroll");
        _officialPetScroll.ScrollBarPath = "../VScrollSingleBar";
        const float inset = 4f;
        // The list sits 4 px inside the background on each side. Width is floored at 44 and height
        // at 28, so a 40-wide background still yields 44-wide rows.
        var rowWidth = Mathf.Max(44f, listBg.Size.X - inset * 2f);
        var listH = Mathf.Max(28f, listBg.Size.Y - inset * 2f);
        OfficialSkinPresets.ApplyBox(_officialPetScroll,
            listBg.Position.X + inset, listBg.Position.Y + inset, rowWidth, listH);
        _officialPetScroll.ConfigureStandardDarkVirtualList(rowWidth, 30f, 4f, 1);
        // The row resolvers and handlers receive the row index, which can be source.Count for the
        // expand row. The drag and drop callbacks instead bound the index by _ownedPets.
        _officialPetScroll.RowColorRgbResolver = ResolveOfficialPetRowColorRgb;
        _officialPetScroll.RowDisabledResolver = ResolveOfficialPetRowDisabled;
        _officialPetScroll.RowDragDataProvider = ResolveOfficialPetRowDragData;
        _officialPetScroll.RowCanDropResolver = ResolveOfficialPetRowCanDrop;
        _officialPetScroll.RowDropHandler = HandleOfficialPetRowDrop;
        _officialPetScroll.RowActivated += OnOfficialPetListRowActivated;
        _officialPetScroll.RowHovered += OnOfficialPetListRowHovered;
        // Leaving a row hides any tooltip, including the expand-row tooltip shown by
        // OnOfficialPetListRowHovered.
        _officialPetScroll.RowHoverExited += () => TooltipManager.Instance?.HideTooltip();
        listView.AddChild(_officialPetScroll);
    }

    private void SetupOfficialButtons()
    {
        var helpBtn = _officialHost.BindButton("ButtonQuestionMark", () =>
            Feedback.Emit(FeedbackEvent.Warning, "召唤兽说明",
                "左键点击模型或【观看】可切换动作与场景语音；按住 Alt 或 Shift 左击加减号可一次分配 5 点潜力，Alt+右击一次分配 50 点。"));
        if (helpBtn != null)
        {
            helpBtn.MouseEntered += () =>
                TooltipManager.Instance?.Show(
                    ItemTooltipFactory.Info("召唤兽属性说明",
                        "左键点击模型切换动作与语音；Alt/Shift+左击加减点一次调整5点，Alt+右击一次调整50点；右侧伴随窗可查看资质、技能与内丹。"),
                    new Rect2(helpBtn.GlobalPosition, helpBtn.Size));
            helpBtn.MouseExited += () => TooltipManager.Instance?.HideTooltip();
        }

        // Most handlers check CanEditPet at click time rather than at binding time. The auto-point
        // handler does its own check.
        _officialCanZhanBtn = _officialHost.BindButton("PanelModelView/ButtonCanZhan", () =>
        {
            if (CanEditPet())
                OnBattleBtnPressed();
        });
        _officialRenameBtn = _officialHost.BindButton("PanelAttributeView/PanelRight/ButtonReName", () =>
        {
            if (CanEditPet())
                ShowPetRenameDialog();
        });
        _officialConfirmPointBtn = _officialHost.BindButton("PanelAttributeView/PanelRight/ButtonPointConfirm", () =>
        {
            if (CanEditPet())
                _ = ConfirmPetAllocationAsync();
        });
        _officialAutoPointBtn = _officialHost.BindButton("PanelAttributeView/PanelRight/ButtonAutoPoint", OnOfficialAutoPointPressed);
        _officialTrainBtn = _officialHost.BindButton("PanelAttributeView/ButtonXunYang", () =>
        {
            if (CanEditPet())
                OnTrainPressed();
        });
        _officialReleaseBtn = _officialHost.BindButton("PanelAttributeView/ButtonFangSheng", () =>
        {
            if (CanEditPet())
                OnReleasePressed();
        });
        // Watching only needs a current pet, not edit rights; it advances the action and restarts
        // the action timer.
        _officialWatchBtn = _officialHost.BindButton("PanelAttributeView/ButtonGuanKan", () =>
        {
            if (_currentPet == null)
                return;
            CycleAction(false);
            _actionTimer?.Start();
        });
        _officialAppraiseBtn = _officialHost.BindButton("PanelAttributeView/ButtonJianDing", () =>
        {
            if (CanEditPet())
                OnAppraisePressed();
        });

        var detailView = _officialHost.Field<Control>("PanelAttributeView");
        if (detailView != null)
        {
            if (_officialTrainBtn != null)
            {
                // The four buttons share y 233, width 51 and height 26, spaced 54 px apart at x
                // 113, 167, 221 and 275. The fusion button continues the row at 329.
                OfficialSkinPresets.ApplyBox(_officialTrainBtn, 113f, 233f, 51f, 26f);
                _officialTrainBtn.RefreshAll();
            }
            if (_officialReleaseBtn != null)
            {
                OfficialSkinPresets.ApplyBox(_officialReleaseBtn, 167f, 233f, 51f, 26f);
                _officialReleaseBtn.RefreshAll();
            }
            if (_officialWatchBtn != null)
            {
                OfficialSkinPresets.ApplyBox(_officialWatchBtn, 221f, 233f, 51f, 26f);
                _officialWatchBtn.RefreshAll();
            }
            if (_officialAppraiseBtn != null)
            {
                OfficialSkinPresets.ApplyBox(_officialAppraiseBtn, 275f, 233f, 51f, 26f);
                _officialAppraiseBtn.RefreshAll();
            }

            // The fusion button is created in code rather than bound from the host, and it is only
            // added when the attribute view exists.
            _officialFusionBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", "ButtonLianYao");
            OfficialSkinPresets.ApplyBox(_officialFusionBtn, 329f, 233f, 51f, 26f);
            // The fusion button copies every style field from the appraise button so the row looks
            // uniform. Without that button, a preset style is used instead.
            if (_officialAppraiseBtn != null)
            {
                _officialFusionBtn.FramePaths = _officialAppraiseBtn.FramePaths;
                _officialFusionBtn.StretchFlag = _officialAppraiseBtn.StretchFlag;
                _officialFusionBtn.PatchMargins = _officialAppraiseBtn.PatchMargins;
                _officialFusionBtn.TileCenter = _officialAppraiseBtn.TileCenter;
                _officialFusionBtn.FontPath = _officialAppraiseBtn.FontPath;
                _officialFusionBtn.FontSize = _officialAppraiseBtn.FontSize;
                _officialFusionBtn.ColorRgb = _officialAppraiseBtn.ColorRgb;
                _officialFusionBtn.ColorEnterRgb = _officialAppraiseBtn.ColorEnterRgb;
                _officialFusionBtn.ColorCheckRgb = _officialAppraiseBtn.ColorCheckRgb;
                _officialFusionBtn.ColorDisableRgb = _officialAppraiseBtn.ColorDisableRgb;
                _officialFusionBtn.EdgeColorRgb = _officialAppraiseBtn.EdgeColorRgb;
                _officialFusionBtn.EdgeColorCheckRgb = _officialAppraiseBtn.EdgeColorCheckRgb;
                _officialFusionBtn.EdgeLen = _officialAppraiseBtn.EdgeLen;
            }
            else
            {
                OfficialSkinPresets.StylePresetButton(_officialFusionBtn,
                    "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
                    OfficialSkinPresets.BlueSecondaryButtonPatch);
            }
            _officialFusionBtn.CaptionText = "炼妖";
            // Toggles window id 38 through WindowManager and does nothing else.
            _officialFusionBtn.Activated += () => WindowManager.Instance?.ToggleWindow(38);
            detailView.AddChild(_officialFusionBtn);
            _officialFusionBtn.RefreshAll();
        }

        // Acts as a toggle: hides the quality panel when it is visible, otherwise opens it.
        _officialHost.BindButton("PanelAttributeView/ButtonChaKanZiZhi", () =>
        {
            if (_qual != null && _qual.Visible)
                _qual.Visible = false;
            else
                OpenQual();
        });

        // The strip icons are set to ignore the mouse so they don't capture clicks meant for the
        // stat buttons.
        for (var stat = 1; stat <= 5; stat++)
        {
            var add = _officialHost.Field<Control>($"PanelAttributeView/PanelRight/ImageIconAdd{stat}");
            if (add != null) add.MouseFilter = Control.MouseFilterEnum.Ignore;
            var red = _officialHost.Field<Control>($"PanelAttributeView/PanelRight/ImageIconRed{stat}");
            if (red != null) red.MouseFilter = Control.MouseFilterEnum.Ignore;
        }
        // 属性数值列：三位数会贴到 +/-，加宽
        string[] numPaths =
        {
            "PanelAttributeView/PanelRight/RichLabelCurCor",
            "PanelAttributeView/PanelRight/RichLabelCurMag",
            "PanelAttributeView/PanelRight/RichLabelCurStr",
            "PanelAttributeView/PanelRight/RichLabelCurRes",
            "PanelAttributeView/PanelRight/RichLabelCurSpe",
        };
        // Each value column ends 102 px after its left edge; the free-point label gets 64 px.
        for (var i = 0; i < numPaths.Length; i++)
        {
            var num = _officialHost.Field<OfficialRichText>(numPaths[i]);
            if (num != null) num.OffsetRight = num.OffsetLeft + 102f;
        }
        var pointNum = _officialHost.Field<OfficialRichText>("PanelAttributeView/PanelRight/RichLabelCurPoint");
        if (pointNum != null) pointNum.OffsetRight = pointNum.OffsetLeft + 64f;

        var statStripPaths = new[]
        {
            ("PanelAttributeView/PanelRight/ButtonCorAdd", "PanelAttributeView/PanelRight/ButtonCorRed"),
            ("PanelAttributeView/PanelRight/ButtonMagAdd", "PanelAttributeView/PanelRight/ButtonMagRed"),
            ("PanelAttributeView/PanelRight/ButtonStrAdd", "PanelAttributeView/PanelRight/ButtonStrRed"),
            ("PanelAttributeView/PanelRight/ButtonResAdd", "PanelAttributeView/PanelRight/ButtonResRed"),
            ("PanelAttributeView/PanelRight/ButtonSpeAdd", "PanelAttributeView/PanelRight/ButtonSpeRed"),
        };
        // The strip order Cor, Mag, Str, Res, Spe defines the _petPend index for each stat.
        // Auto-point's indices 1 and 2 are therefore Mag and Str.
        for (var stat = 0; stat < statStripPaths.Length; stat++)
        {
            var statIdx = stat;
            // Bound with no click handler because BindPetStatButton attaches the input and
            // Activated handlers itself.
            _officialAddBtns[stat] = _officialHost.BindButton(statStripPaths[stat].Item1, null);
            _officialSubBtns[stat] = _officialHost.BindButton(statStripPaths[stat].Item2, null);
            BindPetStatButton(_officialAddBtns[stat], statIdx, 1);
            BindPetStatButton(_officialSubBtns[stat], statIdx, -1);
        }
    }

    /// <summary>加/减按钮绑定：左键点击加减 1 点；
    /// Alt / Shift + 左键 = 一次 5 点；Alt + 右键 = 一次 50 点。</summary>
    private void BindPetStatButton(OfficialButton btn, int statIdx, int dir)
    {
        if (btn == null) return;
        // Per-button captured flag. The left-button input handler stores whether Alt or Shift was
        // down, and the Activated handler reads it and clears it. It is set on both press and
        // release, because Pressed is not checked for the left button.
        bool lastLeftMod5 = false;
        btn.GuiInput += ev =>
        {
            // Disabled buttons and non-editable pets ignore all mouse input, including the
            // 50-point shortcut.
            if (btn.IsDisabled || !CanEditPet())
                return;
            if (ev is not InputEventMouseButton mb)
                return;
            if (mb.ButtonIndex == MouseButton.Left)
            {
                lastLeftMod5 = mb.AltPressed || mb.ShiftPressed ||
                               Input.IsKeyPressed(Key.Alt) || Input.IsKeyPressed(Key.Shift);
            }
            else if (mb.Pressed && mb.ButtonIndex == MouseButton.Right &&
                     (mb.AltPressed || Input.IsKeyPressed(Key.Alt)))
            {
                AdjustOfficialPetPoint(statIdx, dir, 50);
                btn.AcceptEvent();
            }
        };
        btn.Activated += () =>
        {
            // Clearing the flag keeps one modified click from making the next plain click a
            // 5-point step.
            var keyMod = lastLeftMod5 || Input.IsKeyPressed(Key.Alt) || Input.IsKeyPressed(Key.Shift);
            lastLeftMod5 = false;
            AdjustOfficialPetPoint(statIdx, dir, keyMod ? 5 : 1);
        };
    }

    /// <summary>
    /// Puts all remaining free points into one stat. It chooses index 1 when MagApt exceeds AtkApt
    /// by more than 600, otherwise index 2. Example: Mag 1800 and Atk 1200 gives 1800 &gt; 1800,
    /// which is false, so index 2. Without a current pet it also uses 2.
    /// </summary>
    private void OnOfficialAutoPointPressed()
    {
        if (!CanEditPet())
            return;
        var rem = PetFreeRemain();
        if (rem <= 0)
        {
            Feedback.Emit(FeedbackEvent.Warning, "自动加点", "当前没有可分配的潜力点");
            return;
        }

        // 法力资质比攻击资质高 600 以上时全加魔力，否则全加力量
        var p = _currentPet;
        var pend = p != null && p.MagApt > p.AtkApt + 600 ? 1 : 2;
        _petPend[pend] += rem;
        SchedulePetAttrPreview();
        FillAttrTable();
    }

    /// <summary>
    /// Adding is capped by PetFreeRemain and removing by the stat's pending points, so pending
    /// never goes below zero. Example: a step of 5 with 3 free adds 3. A step of 50 with 7 pending
    /// removes 7. A zero result returns without refreshing.
    /// </summary>
    private void AdjustOfficialPetPoint(int statIdx, int dir, int? stepOverride = null)
    {
        if (!CanEditPet())
            return;
        // Without an override, the step comes from the live Alt or Shift state.
        var step = stepOverride ?? (Input.IsKeyPressed(Key.Alt) || Input.IsKeyPressed(Key.Shift) ? 5 : 1);
        if (dir > 0)
        {
            var add = Mathf.Min(step, PetFreeRemain());
            if (add <= 0)
                return;
            _petPend[statIdx] += add;
        }
        else
        {
            var sub = Mathf.Min(step, _petPend[statIdx]);
            if (sub <= 0)
                return;
            _petPend[statIdx] -= sub;
        }

        SchedulePetAttrPreview();
        FillAttrTable();
    }

    private void SyncOfficialViewMode()
    {
        if (_officialHost == null) return;
        // The title is fixed outside codex mode. In codex mode, a selected star appends the star
        // label to the name. A view pet whose codex entry has a star level shows its plain name;
        // otherwise the generic codex title is shown.
        var title = !_codexMode ? "召唤兽属性"
            : _codexStarLevel > 0 && _viewModePet != null ? _viewModePet.Name + "（" + StarLevelLabel(_codexStarLevel) + "）"
            : _viewModePet != null && PetCodexSource.Get(_viewModePet.Name)?.StarLevel > 0 ? _viewModePet.Name : "唤 兽 图 鉴";
        _officialHost.SetRichText("RichLabelTitle", title, 0xFFFFFF, 1, 0xFFFFFF);
        // 装备/内丹区在 PetQualPanel 中，需显示以便查看装备与内丹
        if (_qual?.UsesOfficialView == true)
        {
            if (_qual.OfficialEquipSection != null)
                _qual.OfficialEquipSection.Visible = true;
            // 图鉴模式且有底部操作区时隐藏内丹光效
            if (_qual.OfficialNeidanVisuals != null)
                _qual.OfficialNeidanVisuals.Visible = !_codexMode || _opBoxNode == null;
        }
        // The experience nodes are made visible on every sync, whatever the mode.
        foreach (var expPath in new[]
        {
            "PanelAttributeView/RichLabelExp",
            "PanelAttributeView/ImageExpBg",
            "PanelAttributeView/ProgressExpProgress",
            "PanelAttributeView/RichLabelExpValue",
        })
        {
            var expNode = _officialHost.Field<CanvasItem>(expPath);
            if (expNode != null) expNode.Visible = true;
        }
    }

    /// <summary>
    /// View mode lists only the single view pet; otherwise _displayPets. The expand row, when
    /// present, takes the index just past this list.
    /// </summary>
    private IReadOnlyList<PetData> CurrentOfficialPetListSource() =>
        _isViewMode && _viewModePet != null ? new[] { _viewModePet } : _displayPets;

    /// 列表行分色：已出战 = 绿色、扩充行 = 金色（已满为灰褐色）。
    private int ResolveOfficialPetRowColorRgb(int idx)
    {
        var source = CurrentOfficialPetListSource();
        if (_officialListHasExpandRow && idx == source.Count)
            return _officialListExpandMaxed
                ? 0x8A847C
                : 0xFFD966;
        if (idx >= 0 && idx < source.Count && source[idx].Battling)
            return 0x6DF33A;
        return 0;
    }

    /// <summary>
    /// Only the expand row can be disabled, while the limit is maxed or while
    /// _carryExpandSubmitting is set.
    /// </summary>
    private bool ResolveOfficialPetRowDisabled(int idx)
    {
        var source = CurrentOfficialPetListSource();
        return _officialListHasExpandRow && idx == source.Count &&
               (_officialListExpandMaxed || _carryExpandSubmitting);
    }

    private Variant ResolveOfficialPetRowDragData(int idx)
    {
        // Invalid rows or a non-editable pet return an empty Variant; otherwise the payload is the
        // row index as an int.
        if (!CanEditPet() || idx < 0 || idx >= _ownedPets.Count)
            return default;
        return Variant.From(idx);
    }

    private bool ResolveOfficialPetRowCanDrop(int idx, Variant data) =>
        CanEditPet() && idx >= 0 && idx < _ownedPets.Count && data.VariantType == Variant.Type.Int;

    /// <summary>
    /// The dragged id is removed and reinserted at the target, so dragging index 0 onto 2 in
    /// [A,B,C] gives [B,C,A].
    /// </summary>
    private void HandleOfficialPetRowDrop(int targetIdx, Variant data)
    {
        var fromIdx = data.AsInt32();
        if (fromIdx < 0 || fromIdx >= _ownedPets.Count || targetIdx < 0 || targetIdx >= _ownedPets.Count || fromIdx == targetIdx)
            return;

        // The selected pet's id is captured first, using a clamped index, and looked up again
        // after OnPetReordered. If it isn't found, selection falls back to 0.
        var selectedId = _ownedPets[Mathf.Clamp(_selectedIdx, 0, _ownedPets.Count - 1)].Id;
        var ids = _ownedPets.Select(x => x.Id).ToList();
        var moved = ids[fromIdx];
        ids.RemoveAt(fromIdx);
        ids.Insert(targetIdx, moved);
        OnPetReordered(ids);
        _selectedIdx = Math.Max(0, _ownedPets.FindIndex(x => x.Id == selectedId));
        RefreshAll(true);
    }

    private void OnOfficialPetListRowActivated(int idx)
    {
        var source = CurrentOfficialPetListSource();
        if (_officialListHasExpandRow && idx == source.Count)
        {
            // Resets the list highlight to the selected pet, or to none, before the expand dialog
            // opens.
            _officialPetScroll?.SetSelectedIndex(_selectedIdx >= 0 && _selectedIdx < source.Count ? _selectedIdx : -1);
            OpenPetCarryExpandConfirmDialog();
            return;
        }

        // Pet rows change selection only outside view mode.
        if (!_isViewMode && idx >= 0 && idx < source.Count)
            OnPetSelectionChanged(idx);
    }

    private void OnOfficialPetListRowHovered(int idx, Rect2 globalRect)
    {
        var source = CurrentOfficialPetListSource();
        if (!_officialListHasExpandRow || idx != source.Count)
            return;
        // Expandable means the current limit is below the maximum; the tooltip text and title
        // switch on that.
        var (cur, _, max, price) = ResolveCurrentCharacterCarryState();
        var expandable = cur < max;
        var title = expandable ? "扩充召唤兽携带栏" : "召唤兽携带上限";
        var priceText = OfficialSkinPresets.FormatXyqCurrency(price);
        var body = expandable
            ? $"当前上限 {cur}/{max} 格（每升 20 级自动 +1 格）。点击消耗 {priceText} 银两立即扩充 1 格，封顶 {max} 格。"
            : $"当前角色携带上限已达封顶（{cur}/{max} 格），无法继续扩充。";
        TooltipManager.Instance?.Show(ItemTooltipFactory.Info(title, body), globalRect);
    }

    private void RebuildOfficialPetListRows()
    {
        if (_officialPetScroll == null)
            return;

        var source = CurrentOfficialPetListSource();
        // The expand row is hidden in view, codex and battle read-only modes.
        var showExpand = !_isViewMode && !_codexMode && !_battleReadOnly;
        var carryMaxed = false;
        var maxForLabel = DefaultMaxCarryLimit;
        if (showExpand)
        {
            // 确保已查询携带上限，以便判定扩充行状态
            EnsurePetStorageQueriedForCarryLimit();
            var (cur, _, max, _) = ResolveCurrentCharacterCarryState();
            maxForLabel = max;
            carryMaxed = cur >= max;
        }
        // Stored so the color, disable, activate and hover callbacks agree with the labels built
        // here.
        _officialListHasExpandRow = showExpand;
        _officialListExpandMaxed = carryMaxed;
        var labels = new string[source.Count + (showExpand ? 1 : 0)];
        for (var i = 0; i < source.Count; i++)
        {
            var p = source[i];
            // 非图鉴模式下，有星级的召唤兽名称附带星级
            var nameStar = !_codexMode && p.StarLevel > 0 ? FormatPetStarDisplayName(p.Name, p.StarLevel) : p.Name;
            // Each label is the name, with stars outside codex mode, followed by the level in
            // parentheses.
            labels[i] = $"{nameStar}({p.Level}级)";
        }

        if (showExpand)
            labels[source.Count] = carryMaxed ? $"已满 {maxForLabel} 格" : "+ 扩充携带上限";
        // View mode selects row 0 when a pet exists; otherwise an out-of-range _selectedIdx
        // becomes -1, meaning no selection.
        var selectedIndex = _isViewMode
            ? (source.Count > 0 ? 0 : -1)
            : (_selectedIdx >= 0 && _selectedIdx < source.Count ? _selectedIdx : -1);
        _officialPetScroll.SetVirtualOptions(labels, OfficialSkinPresets.Frames("res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724"), selectedIndex);
    }

    /// <summary>
    /// Updates only the highlight and redraws rows. Labels and expand-row flags stay as the last
    /// rebuild left them.
    /// </summary>
    private void RefreshOfficialPetRowsSelectionOnly()
    {
        if (_officialPetScroll == null)
            return;

        var source = CurrentOfficialPetListSource();
        var selectedIndex = _isViewMode
            ? (source.Count > 0 ? 0 : -1)
            : (_selectedIdx >= 0 && _selectedIdx < source.Count ? _selectedIdx : -1);
        _officialPetScroll.SetSelectedIndex(selectedIndex);
        _officialPetScroll.RefreshVirtualRows();
    }
}
