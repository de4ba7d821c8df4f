/*
 * Builds UIManager's window table by registering each panel with windowManager under a numeric
 * window ID. Nearly every entry is a factory that runs only when its window is first requested.
 * The factory creates the panel hidden, names it, positions it and parents it under hudLayer, or
 * under a top layer for one panel. The dialogue panel is the exception: it is built, laid out and
 * registered as a ready instance during setup, so windowManager and hudLayer must be non-null as
 * soon as this method runs. The method also hooks two UIEventBus events behind a _globalSubsWired
 * check. The forge handler is the main logic here: it reads the tab index and the items in two
 * slots, then routes to an ICharacterService call or a HandleForge helper.
 */
using Godot;
using System.Linq;
using Lordemex.Contracts;
using DORSAREN.Client.Services;
using DORSAREN;

/// <summary>
/// UIManager - 界面管理器
/// 管理所有UI面板的显示和隐藏，处理用户交互
/// </summary>
public partial class UIManager : Node
{
    /// <summary>
    /// 注册各个窗口 Factory
    ///
    /// 窗口懒构建——按需首次打开才实例化；对话面板为常驻实例。
    /// 注册时用 RegisterFactory(id, () => new XxxPanel()) 捕获构造逻辑，首次 Get 时执行。
    /// </summary>
    private void SetupWindows()
    {
        // ===== 角色属性窗口（懒建，ID 5）=====
        windowManager.RegisterFactory(5, () =>
        {
            // Each factory creates its panel with Visible set to false, so building a window on
            // first request and showing it stay separate steps.
            var p = new CharacterStatusPanel();
            p.Name = "CharacterStatusPanel";
            p.Visible = false;
            // Zeroing all four anchors pins the control to the parent's top-left corner, so
            // OffsetLeft and OffsetTop act as plain pixel coordinates inside hudLayer.
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            // Subtracting 310 and then 10 from GAME_W right-aligns a 310-pixel span with a
            // 10-pixel gap: with GAME_W at 1280 the left edge is 960 and the right edge lands at
            // 1270.
            p.OffsetLeft = GAME_W - 310 - 10;
            p.OffsetTop = 85;
            // Parenting happens inside the factory, so the node enters the scene tree only on
            // first open, not while SetupWindows runs.
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: CharacterStatusPanel ID=5 懒注册(首开才建)");

        // ===== 修改称谓窗口（懒建，ID 11）=====
        windowManager.RegisterFactory(11, () =>
        {
            var p = new TitleChangePanel();
            p.Name = "TitleChangePanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            // (GAME_W - 372) / 2 splits the spare width evenly to center the panel; with GAME_W at
            // 1280 this gives 454 pixels on each side of a 372-pixel span. The centered entries
            // below follow the same formula with their own widths.
            p.OffsetLeft = (GAME_W - 372) / 2;
            p.OffsetTop = 100;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: TitleChangePanel ID=11 懒注册(首开才建)");

        // 改名窗口（懒建，ID 43）
        windowManager.RegisterFactory(43, () =>
        {
            var p = new RenamePanel();
            p.Name = "RenamePanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 328) / 2;
            p.OffsetTop = 100;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: RenamePanel ID=43 懒注册");

        // ===== 更多能力窗口（懒建，ID 12）=====
        windowManager.RegisterFactory(12, () =>
        {
            var p = new MoreStatsPanel();
            p.Name = "MoreStatsPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 340) / 2;
            p.OffsetTop = 100;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: MoreStatsPanel ID=12 懒注册(首开才建)");

        // ===== 阵型窗口（懒建，ID 32）=====
        windowManager.RegisterFactory(32, () =>
        {
            var p = new FormationSelectPanel();
            p.Name = "FormationSelectPanel";
            p.Visible = false;  
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 580) / 2;
            p.OffsetTop = 100;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: FormationSelectPanel ID=32 懒注册(首开才建)");

        // ===== 冰封意志：技能选择窗口（懒建，ID 40）=====
        windowManager.RegisterFactory(FreezeSkillSelectPanel.WINDOW_ID, () =>
        {
            var p = new FreezeSkillSelectPanel();
            p.Name = "FreezeSkillSelectPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 280) / 2;
            p.OffsetTop = 160;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: FreezeSkillSelectPanel ID=40 懒注册(首开才建)");

        // ===== 设置窗口（懒建，ID 13）=====
        windowManager.RegisterFactory(13, () =>
        {
            var p = new SettingsPanel();
            p.Name = "SettingsPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 480) / 2;
            p.OffsetTop = 160;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: SettingsPanel ID=13 懒注册(首开才建)");

        // ===== 轮回宝库窗口（懒建，ID 42）=====
        windowManager.RegisterFactory(42, () =>
        {
            // No anchors or offsets are set here, nor for windows 31, 39 and 41 below, so these
            // panels take their position from whatever defaults their own types apply.
            var p = new ReincarnationVaultPanel();
            p.Name = "ReincarnationVaultPanel";
            p.Visible = false;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: ReincarnationVaultPanel ID=42 懒注册(首开才建)");

        //飞行地图窗口（懒建，ID 31，右键飞行符临时开）
        windowManager.RegisterFactory(31, () =>
        {
            var p = new FlyMapPanel();
            p.Name = "FlyMapPanel";
            p.Visible = false;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: FlyMapPanel ID=31 懒注册(右键飞行符开)");
        // Windows 39 and 41 repeat the bare pattern of window 31: they are created hidden, named
        // and parented, with no placement of their own.
        windowManager.RegisterFactory(39, () =>
        {
            var p = new CityFlagPanel();
            p.Name = "CityFlagPanel";
            p.Visible = false;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: CityFlagPanel ID=39 懒注册(右键城市旗开)");
        windowManager.RegisterFactory(41, () =>
        {
            var p = new SuperFlagPanel();
            p.Name = "SuperFlagPanel";
            p.Visible = false;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: SuperFlagPanel ID=41 懒注册(右键超级合成旗开)");

        // ===== 队伍窗口面板（懒建，ID 14）=====
        windowManager.RegisterFactory(14, () =>
        {
            var p = new PartyPanel();
            p.Name = "PartyPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 736) / 2;
            p.OffsetTop = 160;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: PartyPanel ID=14 懒注册(首开才建)");

        // ===== 技能窗口面板（懒建，ID 15）=====
        windowManager.RegisterFactory(15, () =>
        {
            var p = new SkillPanel();
            p.Name = "SkillPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 580) / 2;
            p.OffsetTop = 160;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: SkillPanel ID=15 懒注册(首开才建)");

        // ===== 经脉窗口（懒建，ID 80）=====
        windowManager.RegisterFactory(MeridianPanel.WINDOW_ID, () =>
        {
            var p = new MeridianPanel();
            p.Name = "MeridianPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 616) / 2;
            p.OffsetTop = 160;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: MeridianPanel ID=80 懒注册(首开才建)");

        // ===== 宠物详情 / 图鉴窗口（懒建，ID 16/27 · 36/37）=====
        windowManager.RegisterFactory(16, () =>
        {
            // Window 16's factory hands its companion ID 27 and both node names to CreatePetPanelPair, so 16 and
            // 27 come up together. Whichever of the two is opened first, both end up built.
            return CreatePetPanelPair(27, "PetPanel", "PetQualPanel");
        });
        // Opening window 27 first goes through the PetPanel: GetOrCreatePanel obtains the detail
        // panel for PetPanel.WINDOW_ID before GetPanel fetches the qual panel. That order means
        // the qual panel is looked up only after its partner's creation path has run.
        windowManager.RegisterFactory(27, () =>
        {
            windowManager.GetOrCreatePanel<PetPanel>(PetPanel.WINDOW_ID);
            return windowManager.GetPanel<PetQualPanel>(PetQualPanel.WINDOW_ID);
        });
        windowManager.RegisterFactory(36, () =>
        {
            // The codex pair mirrors the detail pair: 36 builds itself together with companion 37
            // under separate node names, so both pairs can exist side by side under hudLayer.
            return CreatePetPanelPair(37, "PetCodexPanel", "PetCodexQualPanel");
        });
        windowManager.RegisterFactory(37, () =>
        {
            // This has the same order as window 27, but uses the CODEX_WINDOW_ID constants so that
            // it resolves the codex pair instead of the detail pair.
            windowManager.GetOrCreatePanel<PetPanel>(PetPanel.CODEX_WINDOW_ID);
            return windowManager.GetPanel<PetQualPanel>(PetQualPanel.CODEX_WINDOW_ID);
        });
        GameLog.D("[UI] SetupWindows: PetPanel 详情 ID=16(+qual27)· 图鉴 ID=36(+qual37)懒注册");

        // ===== 官方宠物合体（懒建，ID 38）=====
        windowManager.RegisterFactory(38, () =>
        {
            // The object initializer sets the same properties as the statement form above.
            // Centering uses the panel's PANEL_W constant, so a change to that width moves the
            // window with it.
            var p = new OfficialPetFusionPanel
            {
                Name = "OfficialPetFusionPanel",
                Visible = false,
                AnchorLeft = 0, AnchorTop = 0, AnchorRight = 0, AnchorBottom = 0,
                OffsetLeft = (GAME_W - OfficialPetFusionPanel.PANEL_W) / 2,
                OffsetTop = 80,
            };
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: OfficialPetFusionPanel ID=38 懒注册(首开才建)");

        // ===== 骑宠合体（懒建，ID 70）=====
        windowManager.RegisterFactory(70, () =>
        {
            // This factory centers with the literal 335 rather than a constant, so the offset must
            // be kept in step by hand if the panel's width changes.
            var p = new CutePetPanel
            {
                Name = "CutePetPanel",
                Visible = false,
                AnchorLeft = 0, AnchorTop = 0, AnchorRight = 0, AnchorBottom = 0,
                OffsetLeft = (GAME_W - 335) / 2,
                OffsetTop = 160,
            };
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D($"[UI] SetupWindows: CutePetPanel ID=70 懒注册(首开才建)");

        // ===== 背包窗口面板（懒建，ID 17）=====
        windowManager.RegisterFactory(17, () =>
        {
            var p = new InventoryPanel();
            p.Name = "InventoryPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 700) / 2;
            p.OffsetTop = 160;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: InventoryPanel ID=17 懒注册(首开才建)");

        // ===== 任务/计划窗口面板（懒建，ID 18）=====
        windowManager.RegisterFactory(18, () =>
        {
            var p = new TaskPanel();
            p.Name = "TaskPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 540) / 2;
            p.OffsetTop = 160;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: TaskPanel ID=18 懒注册(首开才建)");

        // ===== 商城窗口面板（懒建，ID 19）=====
        windowManager.RegisterFactory(19, () =>
        {
            var p = new ShopPanel();
            p.Name = "ShopPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 400) / 2;
            p.OffsetTop = 160;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: ShopPanel ID=19 懒注册(首开才建)");

        // ===== 官方合成/宝石/逆转窗口面板（懒建，ID 20）=====
        windowManager.RegisterFactory(20, () =>
        {
            // The forge window is built lazily like the others, but the forge handler subscribed
            // below exists from setup onward, whether or not this panel has been created.
            var p = new OfficialForgePanel
            {
                Name = "OfficialForgePanel",
                Visible = false,
                AnchorLeft = 0, AnchorTop = 0, AnchorRight = 0, AnchorBottom = 0,
                OffsetLeft = (GAME_W - OfficialForgePanel.PANEL_W) / 2,
                OffsetTop = 160,
            };
            hudLayer.AddChild(p);
            return p;
        });

        // 订阅 ForgeConfirmRequested，按 tabIdx 分发到对应的服务调用
        // 重复订阅防护：只在全局订阅尚未挂接时订阅
        if (!_globalSubsWired)
        {
        // Subscribes one lambda that dispatches on tabIdx. The subscription is skipped when
        // _globalSubsWired is true, and this method only reads that flag, so a repeat SetupWindows
        // call adds no second handler only if the flag became true in between.
        UIEventBus.Instance.ForgeConfirmRequested += (int tabIdx, string slot1Id, string slot2Id, bool enhance) =>
        {
            // The character service is looked up on every confirm rather than once at setup, so
            // the handler uses whichever ICharacterService the locator holds at the moment the
            // event fires.
            var csvc = DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.ICharacterService>();
            if (tabIdx == 0) // 装备打造
            {
                // 月神祈愿（14011）：元神 → reforge_yuanshen；150 主装备 → huanhua。
                if (TryResolveForgeSlot(slot2Id, out var yueDto) && yueDto.ItemId == 14011
                    && TryResolveForgeSlot(slot1Id, out var vesselDto))
                {
                    // This branch needs both resolves to succeed and slot2's ItemId to equal
                    // 14011. If the slot1 item passes neither the YuanShen check nor the 150
                    // main-equip check, control leaves the block and continues into the ordinary
                    // forge path below instead of returning.
                    if (IsYuanShenInventorySlot(vesselDto))
                    {
                        // The operation name is passed as a string together with the raw slot IDs.
                        // The helper is called without await, so the event handler returns at
                        // once.
                        HandleForgeCraftExSlotOpAsync(csvc, "reforge_yuanshen", slot1Id, slot2Id);
                        return;
                    }
                    if (Is150MainEquipInventorySlot(vesselDto))
                    {
                        HandleForgeCraftExSlotOpAsync(csvc, "huanhua", slot1Id, slot2Id);
                        return;
                    }
                }
                // The ordinary forge needs both slots parsed into bag and slot coordinates, and
                // each slot pinned to an instance ID and item ID. Because || short-circuits, the
                // first failing check skips the rest and goes straight to the warning.
                if (!TryParseForgeSlotCoords(slot1Id, out var vBag, out var vSlot)
                    || !TryParseForgeSlotCoords(slot2Id, out var mBag, out var mSlot)
                    || !TryResolvePinnedForgeSlotIdentity(vBag, vSlot, out var vInstId, out var vItemId)
                    || !TryResolvePinnedForgeSlotIdentity(mBag, mSlot, out var mInstId, out var mItemId))
                {
                    // On any failed lookup the player is warned and the forge panel is asked to
                    // refresh. Because of the null-conditionals, nothing refreshes if window 20
                    // has not been built yet.
                    Feedback.Emit(FeedbackEvent.Warning, "打造", "图纸或材料槽位道具已变化，请刷新后重新放入");
                    windowManager?.GetPanel<OfficialForgePanel>(OfficialForgePanel.WINDOW_ID)?.RefreshFromExternalOp();
                    return;
                }
                // Assigning the call to the discard drops the returned task, so the handler does
                // not wait for the forge result. The pinned instance and item IDs travel with the
                // slot IDs.
                _ = csvc.ForgeEquipAsync(slot1Id, slot2Id, enhance, vInstId, vItemId, mInstId, mItemId);
                return;
            }
            if (tabIdx == 1) // 宝石镶嵌
            {
                // slot1 为 15580/15581 → yupo 重铸。
                bool yupoFromSlot1 = TryResolveForgeSlotItemId(slot1Id, out var ypStoneA)
                    && ypStoneA is 15580 or 15581;
                if (yupoFromSlot1)
                {
                    // The reroll check comes before the trait check, so when slot1 matches,
                    // slot2's item is never inspected.
                    HandleForgeCraftExYupoRerollAsync(csvc, slot1Id, slot2Id);
                    return;
                }
                // slot2 为 14033 / 14034 / 14035 → 点化 / 洗练 / 镶嵌。
                bool traitFromSlot2 = TryResolveForgeSlotItemId(slot2Id, out var traitStoneDto)
                    && traitStoneDto is 14033 or 14034 or 14035;
                if (traitFromSlot2)
                {
                    // Only the three IDs admitted by traitFromSlot2 reach this switch. 14034 has
                    // no arm of its own and falls to the default, yielding "quench".
                    string traitMode = traitStoneDto switch
                    {
                        14033 => "dianhua",
                        14035 => "inlay",
                        _ => "quench",
                    };
                    HandleForgeLingShiTraitOpAsync(csvc, traitMode, slot1Id, slot2Id);
                    return;
                }
                // A plain gem inlay pins both slots the same way as forging, with slot1 as the
                // source and slot2 as the destination passed to GemInlayAsync.
                if (!TryParseForgeSlotCoords(slot1Id, out var srcBag, out var srcSlotId)
                    || !TryParseForgeSlotCoords(slot2Id, out var dstBag, out var dstSlotId)
                    || !TryResolvePinnedForgeSlotIdentity(srcBag, srcSlotId, out var srcIid, out var srcTid)
                    || !TryResolvePinnedForgeSlotIdentity(dstBag, dstSlotId, out var dstIid, out var dstTid))
                {
                    Feedback.Emit(FeedbackEvent.Warning, "宝石镶嵌", "装备或宝石槽位道具已变化，请刷新后重新放入");
                    windowManager?.GetPanel<OfficialForgePanel>(OfficialForgePanel.WINDOW_ID)?.RefreshFromExternalOp();
                    return;
                }
                _ = csvc.GemInlayAsync(slot1Id, slot2Id, srcIid, srcTid, dstIid, dstTid);
                return;
            }
            if (tabIdx == 3) // 宝石合成
            {
                // Gem synthesis pins only slot1; slot2Id is forwarded to GemSynthesizeAsync as it
                // stands, with no parsing or identity check.
                if (!TryParseForgeSlotCoords(slot1Id, out var bagA, out var slotA)
                    || !TryResolvePinnedForgeSlotIdentity(bagA, slotA, out var srcIid, out var srcTid))
                {
                    Feedback.Emit(FeedbackEvent.Warning, "合成", "合成槽位材料已变化，请刷新后重新放入");
                    windowManager?.GetPanel<OfficialForgePanel>(OfficialForgePanel.WINDOW_ID)?.RefreshFromExternalOp();
                    return;
                }
                _ = csvc.GemSynthesizeAsync(slot1Id, slot2Id, srcIid, srcTid);
                return;
            }
            if (tabIdx == 4) // 宝石分离
            {
                // Decomposition passes slot2Id as the first argument and slot1Id as the second,
                // the reverse of the order the other branches use. No pinning is done before the
                // call.
                HandleForgeCraftExDecomposeAsync(csvc, slot2Id, slot1Id);
                return;
            }
            if (tabIdx == 5) // 修理：slot1=装备，slot2=珍珠（可空）
            {
                // For a repair only the equipment slot is required, and it must parse and pin
                // before anything else is checked.
                if (!TryParseForgeSlotCoords(slot1Id, out var repBag, out var repSlotId)
                    || !TryResolvePinnedForgeSlotIdentity(repBag, repSlotId, out var repIid, out var repTid))
                {
                    Feedback.Emit(FeedbackEvent.Warning, "修理", "装备槽位道具已变化，请刷新后重新放入");
                    windowManager?.GetPanel<OfficialForgePanel>(OfficialForgePanel.WINDOW_ID)?.RefreshFromExternalOp();
                    return;
                }
                // Null pearl values mean no pearl. They stay null when slot2Id is null, empty or
                // whitespace, and the repair then goes ahead with the equipment alone.
                long? pInst = null; int? pTid = null;
                if (!string.IsNullOrWhiteSpace(slot2Id))
                {
                    // A non-blank slot2 must parse and pin like the equipment slot. If it fails,
                    // the whole repair is aborted rather than carried out without the pearl.
                    if (!TryParseForgeSlotCoords(slot2Id, out var pBag, out var pId)
                        || !TryResolvePinnedForgeSlotIdentity(pBag, pId, out var pInstVal, out var pTidVal))
                    {
                        Feedback.Emit(FeedbackEvent.Warning, "修理", "珍珠槽位道具已变化，请刷新后重新放入");
                        windowManager?.GetPanel<OfficialForgePanel>(OfficialForgePanel.WINDOW_ID)?.RefreshFromExternalOp();
                        return;
                    }
                    pInst = pInstVal;
                    pTid = pTidVal;
                }
                _ = csvc.RepairEquipAsync(slot1Id, slot2Id, repIid, repTid, pInst, pTid);
                return;
            }
            // Any tabIdx not matched above, such as 2 or a negative value, ends here with a "not
            // yet open" warning and no service call.
            Feedback.Emit(FeedbackEvent.Warning, "打造", "该功能暂未开放");
        };
        } // end _globalSubsWired guard
        // This log line sits outside the guard, so it is written on every SetupWindows call, even
        // when the subscription was skipped.
        GameLog.D("[UI] SetupWindows: OfficialForgePanel ID=20 懒注册(首开才建)");

        // ===== 官方商城窗口面板（懒建，ID 55）=====
        windowManager.RegisterFactory(55, () =>
        {
            var p = new OfficialMallPanel
            {
                Name = "OfficialMallPanel",
                Visible = false,
            };
            hudLayer.AddChild(p);
            return p;
        });
        // ===== Emoji 选择器弹窗（懒建，ID 54）=====
        windowManager.RegisterFactory(54, () =>
        {
            var p = new EmojiPickerPopup
            {
                Name = "EmojiPickerPopup",
                Visible = false,
            };
            hudLayer.AddChild(p);
            return p;
        });

        // ===== 赏金窗口面板（懒建，ID 21）=====
        windowManager.RegisterFactory(21, () =>
        {
            var p = new BountyPanel();
            p.Name = "BountyPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 600) / 2;
            p.OffsetTop = 160;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: BountyPanel ID=21 懒注册(首开才建)");

        // ===== 成就窗口面板（懒建，ID 22）=====
        windowManager.RegisterFactory(22, () =>
        {
            var p = new AchievementPanel();
            p.Name = "AchievementPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 740) / 2;
            p.OffsetTop = 160;
            hudLayer.AddChild(p);
            return p;
        });

        // ===== 全局订阅 AchievementUnlocked（记录日志）=====
        if (!_globalSubsWired)
        {
        // The AchievementUnlocked handler only writes a debug line with the ID and name. It uses
        // the same _globalSubsWired check as the forge handler.
        UIEventBus.Instance.AchievementUnlocked += (id, name) =>
        {
            GameLog.D($"[AchievementUnlocked] id={id} name={name}");
        };
        } // end _globalSubsWired guard
        GameLog.D("[UI] SetupWindows: AchievementPanel ID=22 懒注册(首开才建)");

        // ===== 留言板窗口面板（懒建，ID 33）=====
        windowManager.RegisterFactory(33, () =>
        {
            var p = new MessageBoardPanel();
            p.Name = "MessageBoardPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 720) / 2;
            p.OffsetTop = 80;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: MessageBoardPanel ID=33 懒注册(首开才建)");

        // ===== 图鉴窗口面板（懒建，ID 23）=====
        windowManager.RegisterFactory(23, () =>
        {
            var p = new EncyclopediaPanel();
            p.Name = "EncyclopediaPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 850) / 2;
            p.OffsetTop = 160;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: EncyclopediaPanel ID=23 懒注册(首开才建)");

        // ===== 角色仓库窗口（懒建，ID 24）=====
        windowManager.RegisterFactory(StoragePanel.WINDOW_ID, () =>
        {
            // The same StoragePanel type backs two windows. WindowId 24 is the character storage
            // view, and ID 50 below sets OfficialView for the general storage view. Each instance
            // carries its own ID.
            var p = new StoragePanel { WindowId = StoragePanel.WINDOW_ID };
            p.Name = "StoragePanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            // The panel is parented before CenterOnGameArea is called, so the centering runs with
            // the node already under hudLayer. The anchors are zeroed, but no offsets are set
            // beforehand.
            hudLayer.AddChild(p);
            // 居中到游戏区
            p.CenterOnGameArea();
            return p;
        });
        GameLog.D("[UI] SetupWindows: StoragePanel ID=24 懒注册(首开才建)");

        // ===== 装备方案（懒建，ID 52）=====
        windowManager.RegisterFactory(52, () =>
        {
            // The node name EquipmentSchemesPanel differs from the type EquipmentRackPanel, so any
            // lookup by node path must use the node name.
            var p = new EquipmentRackPanel
            {
                Name = "EquipmentSchemesPanel",
                Visible = false,
            };
            hudLayer.AddChild(p);
            return p;
        });

        // ===== 通用仓库窗口（官方视图，ID 50）=====
        windowManager.RegisterFactory(StoragePanel.OFFICIAL_WINDOW_ID, () =>
        {
            // This is a second StoragePanel, told apart from ID 24 by OfficialView and its own
            // WindowId. Its node name also differs so both can sit under hudLayer together.
            var p = new StoragePanel
            {
                Name = "OfficialStoragePanel",
                OfficialView = true,
                WindowId = StoragePanel.OFFICIAL_WINDOW_ID,
                Visible = false,
            };
            // Window 50 gets no anchors, offsets or centering call, unlike window 24, even though
            // both use the same panel type.
            hudLayer.AddChild(p);
            return p;
        });

        // ===== 宠物仓库懒建（WinId 28）=====
        windowManager.RegisterFactory(28, () =>
        {
            var p = new PetStoragePanel();
            p.Name = "PetStoragePanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            // This uses the same centering formula as the settings window, with 480 as the span.
            p.OffsetLeft = (GAME_W - 480) / 2;
            p.OffsetTop = 160;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: PetStoragePanel ID=28 懒注册(首开才建)");

        // ===== 对话面板单例 - NPC 对话（ID 25）=====
        var dialoguePanel = new DialoguePanel();
        // Unlike the factories, the dialogue panel is built immediately during setup and handed
        // over with RegisterInstance. Window 25 therefore exists from the start and is never
        // created lazily.
        dialoguePanel.Name = "DialoguePanel";
        dialoguePanel.Visible = false;
        hudLayer.AddChild(dialoguePanel);
        // Relayout runs after AddChild, once the panel has a parent in the tree, and before the
        // instance is registered.
        dialoguePanel.Relayout();
        windowManager.RegisterInstance(25, dialoguePanel);
        GameLog.D("[UI] SetupWindows: DialoguePanel ID=25 注册完成");

        // ===== 真宝阁窗口面板（懒建，ID 26）=====
        windowManager.RegisterFactory(26, () =>
        {
            var p = new OfficialZhenbaogePanel
            {
                Name = "OfficialZhenbaogePanel",
                Visible = false,
                AnchorLeft = 0, AnchorTop = 0, AnchorRight = 0, AnchorBottom = 0,
                OffsetLeft = (GAME_W - OfficialZhenbaogePanel.PANEL_W) / 2,
                OffsetTop = Mathf.Max(0, (GAME_H - OfficialZhenbaogePanel.PANEL_H) / 2),
            };
            hudLayer.AddChild(p);
            p.CenterOnGameArea();
            return p;
        });
        GameLog.D("[UI] SetupWindows: OfficialZhenbaogePanel ID=26 懒注册(首开才建)");

        // ===== 测试入口面板（懒建，ID 29）=====
        windowManager.RegisterFactory(29, () =>
        {
            var p = new TestEntryPanel();
            p.Name = "TestEntryPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            // Test windows 29 and 30 use identical placement: a 640-pixel span centered
            // horizontally, with its top at 80.
            p.OffsetLeft = (GAME_W - 640) / 2;
            p.OffsetTop = 80;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: TestEntryPanel ID=29 懒注册(首开才建)");

        // ===== DirectorStage 面板（懒建，ID 69）=====
        windowManager.RegisterFactory(69, () =>
        {
            var p = new DirectorStagePanel();
            p.Name = "DirectorStagePanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            // Dividing by 2f gives a float result, so an odd leftover width keeps its half pixel;
            // for example, a leftover of 635 gives 317.5.
            p.OffsetLeft = (GAME_W - DirectorStagePanel.PANEL_W) / 2f;
            p.OffsetTop = 80;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: DirectorStagePanel ID=69 懒注册(首开才建)");

        // 战斗沙盘（懒建，ID 77）：优先挂到顶层 _autoTopLayer，否则挂 hudLayer
        windowManager.RegisterFactory(77, () =>
        {
            var p = new BattleSandboxPanel();
            p.Name = "BattleSandboxPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - BattleSandboxPanel.PANEL_W) / 2f;
            p.OffsetTop = 80;
            (_autoTopLayer ?? hudLayer).AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: BattleSandboxPanel ID=77 懒注册(顶层 Layer=12)");

        // 瞬移测试面板（懒建，ID 30）
        windowManager.RegisterFactory(30, () =>
        {
            var p = new TeleportTestPanel();
            p.Name = "TeleportTestPanel";
            p.Visible = false;
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            p.OffsetLeft = (GAME_W - 640) / 2;
            p.OffsetTop = 80;
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: TeleportTestPanel ID=30 懒注册(首开才建)");

        // ===== 好友面板（ID 61 好友列表 / 62 好友聊天）=====
        windowManager.RegisterFactory(61, () =>
        {
            var p = new FriendListPanel { Name = "FriendListPanel", Visible = false };
            // 靠右，右边距 8px
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            // Right-aligns with an 8-pixel margin: with GAME_W at 1280 and a PANEL_W of 300,
            // OffsetLeft is 972 and the right edge sits at 1272.
            p.OffsetLeft = GAME_W - FriendListPanel.PANEL_W - 8;
            p.OffsetTop = 80;
            hudLayer.AddChild(p);
            return p;
        });
        windowManager.RegisterFactory(62, () =>
        {
            var p = new FriendChatPanel { Name = "FriendChatPanel", Visible = false };
            p.AnchorLeft = 0; p.AnchorTop = 0; p.AnchorRight = 0; p.AnchorBottom = 0;
            // The chat window is centered using its own PANEL_W, independent of the friend list's
            // position at the right edge.
            p.OffsetLeft = (GAME_W - FriendChatPanel.PANEL_W) / 2;
            p.OffsetTop = 160;
            hudLayer.AddChild(p);
            return p;
        });

        // ===== 诱神图鉴（懒建，ID 63）=====
        windowManager.RegisterFactory(63, () =>
        {
            // This factory and the ones after it, through ID 78, set only Name and Visible before
            // parenting; none of them sets anchors or offsets.
            var p = new YingShenTuCodexPanel { Name = "YingShenTuCodexPanel", Visible = false };
            hudLayer.AddChild(p);
            return p;
        });

        // ===== 登录公告（懒建，ID 66）=====
        windowManager.RegisterFactory(66, () =>
        {
            var p = new LoginAnnouncementPanel { Name = "LoginAnnouncementPanel", Visible = false };
            hudLayer.AddChild(p);
            return p;
        });

        // ===== 玩家反馈（懒建，ID 67）=====
        windowManager.RegisterFactory(67, () =>
        {
            var p = new PlayerFeedbackPanel { Name = "PlayerFeedbackPanel", Visible = false };
            hudLayer.AddChild(p);
            return p;
        });

        // ===== 奖励选择弹窗（懒建，ID 72）=====
        windowManager.RegisterFactory(72, () =>
        {
            var p = new QuestRewardChoicePanel { Name = "QuestRewardChoicePanel", Visible = false };
            hudLayer.AddChild(p);
            return p;
        });

        // ===== 邮件面板（懒建，ID 73）=====
        windowManager.RegisterFactory(73, () =>
        {
            var p = new MailPanel { Name = "MailPanel", Visible = false };
            hudLayer.AddChild(p);
            return p;
        });

        // ===== ESC 系统菜单（懒建，ID 74）=====
        windowManager.RegisterFactory(74, () =>
        {
            var p = new EscSystemMenuPanel { Name = "EscSystemMenuPanel", Visible = false };
            hudLayer.AddChild(p);
            return p;
        });

        // ===== 战斗结算面板（懒建，ID 76）=====
        windowManager.RegisterFactory(76, () =>
        {
            // The settlement panel is also created lazily, so it does not exist until the first
            // time window 76 is requested.
            var p = new BattleSettlementPanel { Name = "BattleSettlementPanel", Visible = false };
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: BattleSettlementPanel ID=76 懒注册(首开才建)");

        // ===== 法宝管理（懒建，ID 75）=====
        windowManager.RegisterFactory(75, () =>
        {
            var p = new FaBaoManagePanel { Name = "FaBaoManagePanel", Visible = false };
            hudLayer.AddChild(p);
            return p;
        });

        // ===== 宠牌合成（懒建，ID 79）=====
        windowManager.RegisterFactory(79, () =>
        {
            var p = new PetSuperBlessPanel { Name = "PetSuperBlessPanel", Visible = false };
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: PetSuperBlessPanel ID=79 懒注册(首开才建)");

        // ===== 灵戒附魔（懒建，ID 78）=====
        windowManager.RegisterFactory(78, () =>
        {
            // Window 78 is registered after 79; order does not matter for factories, since each is
            // keyed only by its ID.
            var p = new PetDewCraftPanel { Name = "PetDewCraftPanel", Visible = false };
            hudLayer.AddChild(p);
            return p;
        });
        GameLog.D("[UI] SetupWindows: PetDewCraftPanel ID=78 懒注册(首开才建)");
    }
}
