/*
 * Handles right-clicks on inventory bag slots: equipping and identifying character gear,
 * dispatching item use (eggs, summon tokens, flight and flag panels, generic use), and the three
 * lingshi trait items, plus a tutorial slot lookup and the shared bag page tab bar. Two views of
 * the bag are read: StorageData.Bags, indexed by a 0-based bag index, and the ClientStore
 * inventory via GetSharedBagSlot, which every call here gives a 1-based page. Before any dialog or
 * request, the slot's Uid and ItemId are pinned. They are checked again when the player confirms,
 * and passed along with the request. After most operations PopulateItemGrid redraws the grid from
 * the current inventory.
 */
using System;
using System.Linq;
using Godot;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Client;
using DORSAREN.Client.Services;
using DORSAREN.Autoload;
using DORSAREN;
using Lordemex.SharedLogic.Character.Data;

public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel>
{
    #region 装备穿戴（右击格）
    /// <summary>
    /// Returns false when the slot is not treated as character equipment: not logged in, an empty
    /// slot, or instance data lacking every equipment key. The caller can then try something else.
    /// Returns true once it has warned, opened the identify dialog or handed the equip to the view
    /// model.
    /// </summary>
    private bool TryEquipFromBag(int page, int slot)
    {
        // 权威背包（ClientStore）：右击装备格穿到角色
        ClientStore cs = ClientStore.Instance;
        if (cs == null || !cs.IsLoggedIn)
            return false;

        var inv = cs.Inventory;
        // Matches on page and slot in the ClientStore inventory; a missing record and an ItemId of
        // 0 or less both count as empty.
        var slotRec = inv?.FirstOrDefault(x => x.PageIndex == page && x.SlotIndex == slot);
        if (slotRec == null || slotRec.ItemId <= 0)
        {
            return false;
        }
        // 召唤兽装备（装备大类 2，子类 7-9）不能穿到角色身上，提示切到召唤兽页
        if (GameData.Instance != null
            && GameData.Instance.TryGetItemById(slotRec.ItemId, out var __usItem)
            && __usItem.Category == 2u
            && (__usItem.SubCategory == 7 || __usItem.SubCategory == 8 || __usItem.SubCategory == 9))
        {
            // Returning true marks the right-click as handled even though nothing is equipped.
            Feedback.Emit(FeedbackEvent.Warning, "穿戴", "这件是召唤兽装备呀，人物穿不了哦~ 切到【召唤兽】背包页，右键就能给宝宝戴上啦！", null);
            return true;
        }
        // 实例数据带耐久/伤害/防御/幻化属性才视为装备
        bool __isEquipDto = slotRec.InstanceData is JsonElement __veEquip
            && __veEquip.ValueKind == JsonValueKind.Object
            && (__veEquip.TryGetProperty("DurabilityMax", out _)
                || __veEquip.TryGetProperty("Durability", out _)
                || __veEquip.TryGetProperty("Damage", out _)
                || __veEquip.TryGetProperty("Defense", out _)
                || __veEquip.TryGetProperty("HuanHuaAttribute", out _));

        // Equipment is recognised only from instance data: a JSON object with at least one of the
        // five keys above. A plain item without such data leaves here with false.
        if (!__isEquipDto)
            return false;

        // 未鉴定装备：弹「鉴定」确认
        if (slotRec.InstanceData is JsonElement __veArmor
            && __veArmor.ValueKind == JsonValueKind.Object
            && __veArmor.TryGetProperty("已鉴定", out var __identEl) && __identEl.ValueKind == JsonValueKind.False)
        {
            // The identify cost is the item's LevelRequire, or 0 when the key is absent or not a
            // number; a LevelRequire of 60 gives a prompt costing 60. This branch runs only when
            // 已鉴定 is explicitly false; a missing key falls through to equipping.
            int __reqLvl = __veArmor.TryGetProperty("LevelRequire", out var __reqEl) && __reqEl.ValueKind == JsonValueKind.Number
                ? __reqEl.GetInt32()
                : 0;
            ShowIdentifyDialog(page, slot, slotRec.Uid, slotRec.ItemId, __reqLvl);
            return true;
        }

        // 发起方角色 id 取第一个角色（无角色时 0）
        var firstCharDto = cs.Characters;
        // Only the first character's Id is read. It is used for this guard and the log line below;
        // the equip itself goes through _vm.TryEquip.
        long playerCharacterIdDto = firstCharDto != null && firstCharDto.Count > 0
            ? cs.Characters[0].Id
            : 0L;
        if (playerCharacterIdDto <= 0)
        {
            Feedback.Emit(FeedbackEvent.Warning, "穿戴", "无角色", null);
            return true;
        }

        GameLog.D($"[InventoryPanel] 右击穿戴 · leader={playerCharacterIdDto} · page={page} slot={slot} itemId={slotRec.ItemId} · 沿 VM.TryEquip");
        // A failure with an empty reason shows no message.
        var (ok, failReason) = _vm.TryEquip(page, slot);
        if (!ok && !string.IsNullOrEmpty(failReason))
            Feedback.Emit(FeedbackEvent.Fail, "穿戴", failReason, null);
        return true;
    }

    /// <summary>未鉴定装备：弹「鉴定」确认；确认时先核对格内 Uid/ItemId 未变，再带上 expectedUid/itemId 发起鉴定。</summary>
    private void ShowIdentifyDialog(int page, int slot, long expectedUid, int expectedItemId, int cost)
    {
        GameLog.D($"[InventoryPanel] 鉴定弹窗 · page={page} slot={slot} uid={expectedUid} itemId={expectedItemId} 耗活力={cost}");
        OfficialModalHelper.ShowConfirm("鉴定装备", $"是否鉴定？消耗 {cost} 点活力。",
            onConfirm: () =>
            {
                // 点确认时读最新 inventory 比对；若格内容已变，提示刷新
                var __nowSlot = GetSharedBagSlot(page + 1, slot);
                // page arrives 0-based, hence page + 1. If the slot was emptied, or now holds
                // another instance or item while the dialog was open, nothing is sent.
                if (__nowSlot == null || __nowSlot.Uid != expectedUid || __nowSlot.ItemId != expectedItemId)
                {
                    Feedback.Emit(FeedbackEvent.Fail, "鉴定", "该格装备已变化，请刷新后重新选择");
                    return;
                }
                GameLog.D($"[InventoryPanel] 鉴定确认 · page={page} slot={slot} uid={expectedUid} itemId={expectedItemId} cost={cost}");
                // The same expected Uid and ItemId captured when the dialog opened travel with the
                // request.
                ServiceLocator.Get<ICharacterService>().IdentifyItemAsync(page, slot, expectedUid, expectedItemId, cost);
            }, onCancel: null, confirmText: "鉴 定", cancelText: "取 消", countdownSec: 0, hostOverride: null);
    }
    #endregion
    
    #region 背包道具使用
    /// <summary>背包格道具右击分发器</summary>
    private async void TryUseItemFromBag(int slotIdx, bool ctrl)
    {
        // _currentBag is 1-based, so bag 1 maps to index 0. An out-of-range bag or slot, or a slot
        // that is not an item, returns silently.
        int bagIdx = _currentBag - 1; // 转0-based
        if (bagIdx < 0 || bagIdx >= StorageData.Bags.Count) return;
        var bag = StorageData.Bags[bagIdx];
        if (slotIdx < 0 || slotIdx >= bag.Count) return;
        var data = bag[slotIdx];
        if (data.Type != StorageSlotType.Item) return;

        // 召唤兽页签：道具交给召唤兽使用流程
        if (_currentTab == 1)
        {
            // Tab 1 is the pet page; every branch below runs only on other tabs.
            UseBagItemOnSelectedPet(bagIdx, slotIdx, data);
            return;
        }

        // 查道具元数据
        Lordemex.SharedLogic.Character.Data.ItemData itemData = default;
        // When the lookup fails, itemData stays default, so each later branch checks hasItem
        // before reading it.
        bool hasItem = GameData.Instance != null
            && GameData.Instance.TryGetItem(data.ItemKey, out itemData);
        // 从权威 inventory 找这一格的 itemId 做灵饰特性道具判断
        var __traitSrcItem = GetSharedBagSlot(_currentBag, slotIdx);
        // Prefers the ClientStore slot's ItemId, then the metadata Id, then 0. Ids 14033 to 14035
        // are the three trait items; the handler receives the 0-based bag index.
        int usedTraitItemId = __traitSrcItem?.ItemId ?? (hasItem ? itemData.Id : 0);
        if (usedTraitItemId >= 14033 && usedTraitItemId <= 14035)
        {
            HandleLingShiTraitItemUse(bagIdx, slotIdx, usedTraitItemId);
            return;
        }
        // 装备(category=2 stackable=false) 右击不走道具使用链
        if (hasItem && itemData.Category == 2u && !itemData.Stackable)
        {
            // Category 2 non-stackable items end here with only a log line; no message and no use
            // request.
            GameLog.D("[UseItem] " + data.Name + " 是装备类(category=2 stackable=false) · 右击无响应");
            return;
        }
        // 召唤兽饰品不在人物页穿
        if (hasItem && itemData.Category == 149u)
        {
            Feedback.Emit(FeedbackEvent.Warning, "穿戴", "召唤兽饰品请在「召唤兽」页签下选中召唤兽后穿戴哦~", null);
            return;
        }

        // 按道具首次使用效果分发（开蛋 / 召唤神兽 / 飞行符 / 合成旗）
        if (hasItem)
        {
            // Five first-use types are dispatched below; any other value, or no metadata at all,
            // falls through to the generic use request.
            string firstUseType = itemData.FirstUseEffectType();
            if (firstUseType == "开蛋")
            {
                // 钉住该格蛋的 uid + itemId，避免开到别的道具
                var __eggPin = __traitSrcItem;
                // __traitSrcItem is the ClientStore slot read above; without it the egg cannot be
                // pinned, so no request is made.
                if (__eggPin == null)
                {
                    Feedback.Emit(FeedbackEvent.Warning, "召唤兽", "背包该格蛋已变化，请刷新后重试");
                    return;
                }
                long __pinEggUid = __eggPin.Uid;
                int __pinEggItemId = __eggPin.ItemId;
                // For the 神兽 tier the model comes from the StorageData slot's instance JSON. The
                // form picker appears only when the codex entry has both non-empty Skills and
                // SkillsMagic. An empty model, no entry or a single skill group falls through to a
                // hatch with build null.
                if (itemData.FirstUseEffectArg("档") == "神兽")
                {
                    // 神兽蛋：兼有物理与法术技能组时先选形态再开蛋
                    string __eggModel = EggModelOf(data.InstanceData);
                    var __eggSrc = string.IsNullOrEmpty(__eggModel) ? null : PetCodexSource.Get(__eggModel);
                    if (__eggSrc != null && __eggSrc.Skills != null && __eggSrc.Skills.Length > 0
                        && __eggSrc.SkillsMagic != null && __eggSrc.SkillsMagic.Length > 0)
                    {
                        // The pick becomes the build argument; the pin captured before the picker
                        // opened is checked again in DoPetAcquire.
                        FreezeSkillSelectPanel.Open(
                            new System.Collections.Generic.List<string> { "物理", "法术" }, new System.Collections.Generic.List<string>(),
                            1,
                            (picks) => {
                                if (picks == null || picks.Count == 0)
                                { Feedback.Emit(FeedbackEvent.Warning, "神兽蛋", "选物理或法术形态再开蛋哦~"); return; }
                                DoPetAcquire(bagIdx, slotIdx, null, picks[0], __pinEggUid, __pinEggItemId);
                            },
                            $"选择 {__eggModel} 的形态(物理 / 法术)", "神兽蛋");
                        return;
                    }
                }
                DoPetAcquire(bagIdx, slotIdx, null, null, __pinEggUid, __pinEggItemId);
                return;
            }
            if (firstUseType == "召唤神兽")
            {
                // 信物同样钉住 Uid + ItemId 交给服务端校验
                var __xinwuPin = __traitSrcItem;
                if (__xinwuPin == null)
                { Feedback.Emit(FeedbackEvent.Warning, "信物", "背包该格信物已变化，请刷新后重试"); return; }
                long __pinUid = __xinwuPin.Uid;
                int __pinItemId = __xinwuPin.ItemId;
                string __dang = itemData.FirstUseEffectArg("档");
                // The 限定 tier is acquired directly with no model; every other tier opens the model
                // picker.
                if (__dang == "限定") { DoPetAcquire(bagIdx, slotIdx, null, null, __pinUid, __pinItemId); return; }
                OpenXinwuSelect(__dang, bagIdx, slotIdx, __pinUid, __pinItemId);
                return;
            }
            if (firstUseType == "飞行符传送")
            {
                // The flight, city flag and super flag panels each receive the 0-based bag index
                // and the slot index.
                global::FlyMapPanel.Open(bagIdx, slotIdx);
                return;
            }
            if (firstUseType == "城市合成旗")
            {
                global::CityFlagPanel.Open(bagIdx, slotIdx);
                return;
            }
            if (firstUseType == "超级合成旗")
            {
                global::SuperFlagPanel.Open(bagIdx, slotIdx);
                return;
            }
        }

        // 其余道具走通用使用接口
        var usedRef = new Lordemex.SharedLogic.Network.Dto.Game.ItemSlotRefDto { Kind = Lordemex.SharedLogic.Network.Dto.Game.ItemLocKind.Inventory, PageOrBagIndex = bagIdx, SlotIndex = slotIdx };
        // Generic use addresses the slot by kind Inventory and the 0-based bag index. A null
        // response is tolerated, and the grid is repopulated whatever the outcome.
        var r = await DORSAREN.Net.ItemStorageOpsClient.UseAsync(usedRef);
        // 服务端回了 Heal → 播补药音
        if (r?.Heal != null) UIManager.Instance?.PlayHealSfx();
        // 使用后刷新网格，跟随权威背包
        PopulateItemGrid();
    }

    /// <summary>开蛋/信物召唤：核对格内道具未变后请求领取，仍在同一会话时回放背包并刷新界面。</summary>
    private async Task DoPetAcquire(int bagIdx, int slotIdx, string chosenModel, string build = null,
        long? expectedUid = null, int? expectedItemId = null)
    {
        // bagIdx + 1 gives the 1-based page. A null expected value skips that comparison, leaving
        // only the check that the slot exists.
        var __doAqSlot = GetSharedBagSlot(bagIdx + 1, slotIdx);
        if (__doAqSlot == null || (expectedUid.HasValue && __doAqSlot.Uid != expectedUid.Value)
            || (expectedItemId.HasValue && __doAqSlot.ItemId != expectedItemId.Value))
        {
            Feedback.Emit(FeedbackEvent.Warning, "召唤兽", "背包该格蛋/信物已变化，请刷新后重试");
            PopulateItemGrid();
            return;
        }
        // 记录发起时的会话；等待期间会话变化则丢弃结果
        var session = DORSAREN.Net.StateApplier.CaptureCurrentSession();
        // The session pair is captured before the await so the reply can be matched to the session
        // that sent it.
        long? reqAcc = session.Item1;
        string reqTok = session.Item2;
        var acq = await DORSAREN.Net.PetOpsClient.AcquireAsync(bagIdx, slotIdx, chosenModel, build,
            expectedUid ?? __doAqSlot.Uid, expectedItemId ?? __doAqSlot.ItemId);
        // If the session changed while waiting, the reply is dropped with no message, no inventory
        // update and no refresh.
        if (!DORSAREN.Net.StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        if (acq == null) return;
        // The reason is shown as a success message even when acq.Success is false.
        if (!string.IsNullOrEmpty(acq.Reason))
            Feedback.Emit(FeedbackEvent.Success, "召唤兽", acq.Reason, "魔法");
        if (acq.Success)
        {
            // The returned inventory is applied with the captured session values. The grid and the
            // pet panel and HUD refresh only on success.
            if (acq.Inventory != null) DORSAREN.Net.StateApplier.ApplyInventory(acq.Inventory, reqAcc, reqTok);
            PopulateItemGrid();
            RefreshPetPanelAndHud();
            GameLog.D($"[InventoryPanel·开蛋] ok model={acq.Model} pet={acq.PetId} · {acq.Reason}");
        }
    }

    /// <summary>从神兽蛋实例数据读「造型」；为空或解析失败时返回空串。</summary>
    private static string EggModelOf(string instanceJson)
    {
        // A null or empty input, a parse error (any exception is caught) and a missing or
        // non-string 造型 all return an empty string. The JsonDocument is disposed on every path.
        if (string.IsNullOrEmpty(instanceJson)) return "";
        try
        {
            using var __doc = System.Text.Json.JsonDocument.Parse(instanceJson);
            return __doc.RootElement.TryGetProperty("造型", out var __m) && __m.ValueKind == JsonValueKind.String
                ? __m.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>按信物档位(门派/珍藏/超级)列出可选神兽，选中后带 chosenModel 领取。</summary>
    private void OpenXinwuSelect(string dang, int bagIdx, int slotIdx, long expectedUid, int expectedItemId)
    {
        // 门派 maps to three codex categories, 珍藏 to one, and every other tier value, 超级 included,
        // to 超级神兽.
        string[] cats = dang == "门派" ? new[] { "门派神兽", "孩子神兽", "祖师神兽" }
                      : dang == "珍藏" ? new[] { "珍藏神兽" } : new[] { "超级神兽" };
        // Skips catalog-only and non-summon entries and labels each by Model, or Name when Model
        // is empty. Labels starting with 进阶 are dropped, and Distinct keeps one choice when two
        // entries share a model.
        var cand = PetCodexSource.All()
            .Where(e => !e.CatalogOnly && !PetCodexSource.IsNonSummonCatalogEntry(e) && System.Array.IndexOf(cats, e.Category) >= 0)
            .Select(e => string.IsNullOrEmpty(e.Model) ? e.Name : e.Model)
            .Where(m => !string.IsNullOrEmpty(m) && !m.StartsWith("进阶"))
            .Distinct().ToList();
        // An empty candidate list warns and opens no picker.
        if (cand.Count == 0) { Feedback.Emit(FeedbackEvent.Warning, "信物", dang + "档暂无可选神兽~"); return; }
        FreezeSkillSelectPanel.Open(
            cand, new System.Collections.Generic.List<string>(), 1,
            (picks) => {
                if (picks == null || picks.Count == 0) { Feedback.Emit(FeedbackEvent.Warning, "信物", "还没挑神兽呢,选一个再召唤吧~"); return; }
                // The picked label is sent as chosenModel, with the pin captured before the picker
                // opened.
                DoPetAcquire(bagIdx, slotIdx, picks[0], null, expectedUid, expectedItemId);
            },
            "选择要召唤的" + dang + "神兽(只能挑一个哦~)", "信物");
    }
    #endregion

    #region 打造合成入口
    /// <summary>打开打造面板的合成页签，并带入材料格。</summary>
    private static void OpenForgeSynthesizeWithZls(int matPage, int matSlot)
    {
        // Without a window manager nothing opens. The forge panel is created if needed, set to tab
        // 3 with the material page and slot, then shown.
        var __wm = UIManager.Instance?.GetWindowManager();
        if (__wm == null) return;
        __wm.GetOrCreatePanel<OfficialForgePanel>(OfficialForgePanel.WINDOW_ID)?.OpenAtTab(3, matPage, matSlot);
        __wm.ShowWindow(OfficialForgePanel.WINDOW_ID);
    }
    #endregion
    #region 灵饰特性道具（点化/吸取/镶嵌）
    /// <summary>右击灵饰特性道具 → 弹出灵饰目标列表 → 调用灵饰特性操作。
    /// 14033 点化 / 14034 吸取（目标须带特性）/ 14035 镶嵌，另提供「合成钟灵石」入口。</summary>
    private void HandleLingShiTraitItemUse(int matPage, int matSlot, int itemId)
    {
        // The first check compares only ItemId with the dispatched id; the Uid read here is then
        // pinned for the check at confirm time.
        var __ltPin = GetSharedBagSlot(matPage + 1, matSlot);
        if (__ltPin == null || __ltPin.ItemId != itemId)
        {
            Feedback.Emit(FeedbackEvent.Fail, "灵饰特性", "材料格道具已变化，请刷新后重试");
            PopulateItemGrid();
            return;
        }
        long __pinMatUid = __ltPin.Uid;
        int __pinMatItemId = __ltPin.ItemId;

        // 14033 maps to dianhua and 14035 to inlay; any other id, which here means 14034, maps to
        // quench.
        string op = itemId switch { 14033 => "dianhua", 14035 => "inlay", _ => "quench" };
        var choices = new System.Collections.Generic.List<string>();
        int offset = 0;
        // For 14035 a synthesis entry is put first, so targets shift by one; choice 2 then maps to
        // targets[1].
        if (itemId == 14035) { choices.Add("[打开打造·合成钟灵石]"); offset = 1; }

        // Quench lists only targets that already carry a trait.
        var targets = CollectLingShiTargets(op == "quench");
        // For 14035 an empty target list still opens the dialog, holding only the synthesis entry.
        if (itemId != 14035 && targets.Count == 0)
        {
            string msgNoTarget = op == "quench"
                ? "暂无可吸取特性的灵饰（需已穿戴或背包中附带钟灵石特性的灵饰）"
                : "暂无可用的已鉴定灵饰（请先准备已鉴定的戒指/耳饰/佩饰/手镯）";
            Feedback.Emit(FeedbackEvent.Warning, "灵饰特性", msgNoTarget);
            return;
        }

        foreach (var t in targets) choices.Add(t.Label);

        string title = itemId switch
        {
            14033 => "选择要点化的灵饰",
            14034 => "选择要吸取特性的灵饰",
            _ => targets.Count > 0 ? "选择要镶嵌的灵饰或合成钟灵石" : "钟灵石操作（暂无可用灵饰）"
        };
        DORSAREN.UI.OfficialKit.OfficialModalHelper.ShowSelect(title, choices,
            (idx) => {
                // Re-reads the material slot when a choice is made; a changed Uid or ItemId
                // cancels and redraws the grid.
                var __ltPin2 = GetSharedBagSlot(matPage + 1, matSlot);
                if (__ltPin2 == null || __ltPin2.Uid != __pinMatUid || __ltPin2.ItemId != __pinMatItemId)
                {
                    Feedback.Emit(FeedbackEvent.Fail, "灵饰特性", "材料格道具已变化，请刷新后重试");
                    PopulateItemGrid();
                    return;
                }
                if (itemId == 14035 && idx == 0)
                {
                    OpenForgeSynthesizeWithZls(matPage, matSlot);
                    return;
                }
                int targetIdx = idx - offset;
                // An index outside the target list sends nothing.
                if (targetIdx < 0 || targetIdx >= targets.Count) return;
                var t = targets[targetIdx];
                // Equipped targets carry page and slot -1 plus their slot key; bag targets carry
                // page and slot plus key 0.
                DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.ICharacterService>()
                    .LingShiTraitOpAsync(op, t.EquipSource, t.EquipPage, t.EquipSlot, t.EquippedSlotKey, matPage, matSlot, false, t.TargetUid, t.TargetItemId, __pinMatUid);
            },
            null);
    }

    /// <summary>
    /// One immutable entry per candidate: the label shown in the dialog and the address of the
    /// lingshi it targets.
    /// </summary>
    private readonly struct LingShiTargetOption
    {
        public string Label { get; }
        public string EquipSource { get; }
        public int EquipPage { get; }
        public int EquipSlot { get; }
        public int EquippedSlotKey { get; }
        public long TargetUid { get; }
        public int? TargetItemId { get; }

        public LingShiTargetOption(string label, string source, int page, int slot, int eqKey, long targetUid, int? targetItemId)
        {
            Label = label;
            EquipSource = source;
            EquipPage = page;
            EquipSlot = slot;
            EquippedSlotKey = eqKey;
            TargetUid = targetUid;
            TargetItemId = targetItemId;
        }
    }

    /// <summary>灵饰列表：已穿戴(slot10-13，未标记未鉴定) + 背包(已鉴定；装备子类 10=耳饰/11=佩饰/12=戒指/13=手镯)</summary>
    private static System.Collections.Generic.List<LingShiTargetOption> CollectLingShiTargets(bool requireTrait)
    {
        // Returns an empty list when ClientStore is missing; only the first character's equipped
        // items are read.
        var result = new System.Collections.Generic.List<LingShiTargetOption>();
        var cs = DORSAREN.Autoload.ClientStore.Instance;
        if (cs == null) return result;
        var dto = cs.Characters is { Count: > 0 } ? cs.Characters[0] : null;

        // 已穿戴
        if (dto?.EquipmentSlots != null)
        {
            // Each entry pairs an equipment slot key with a short label, used in the option label
            // and as the name fallback.
            foreach (var (slot, abbr) in LINGSHI_PARTS)
            {
                if (!dto.EquipmentSlots.TryGetValue(slot, out var je) || je.ValueKind != JsonValueKind.Object) continue;
                // An equipped item is skipped only when 已鉴定 is explicitly false, so a missing key
                // counts as identified; bag items below need an explicit true.
                if (je.TryGetProperty("已鉴定", out var idEl) && idEl.ValueKind == JsonValueKind.False) continue; // 未鉴定排除
                bool hasT = ItemInstanceTooltip.TryReadEquipExtraTrait(je, out var __traitName, out var __traitLv);
                if (requireTrait && !hasT) continue;
                long targetUid = 0;
                // The target Uid stays 0 when the slot has no entry in EquipmentSlotUids.
                if (dto.EquipmentSlotUids != null && dto.EquipmentSlotUids.TryGetValue(slot, out var uidv)) targetUid = uidv;
                // ItemId 依次取 ItemId / item_id，缺省时按 Name 反查
                int? bDtoItemTid = null;
                // ItemId is read from ItemId, then item_id, then by looking up Name; an id must be
                // positive, and none found leaves null.
                if (je.TryGetProperty("ItemId", out var bDtoIdEl) && bDtoIdEl.TryGetInt32(out var bDtoIdVal) && bDtoIdVal > 0)
                    bDtoItemTid = bDtoIdVal;
                else if (je.TryGetProperty("item_id", out var bDtoIdEl2) && bDtoIdEl2.TryGetInt32(out var bDtoIdVal2) && bDtoIdVal2 > 0)
                    bDtoItemTid = bDtoIdVal2;
                else if (je.TryGetProperty("Name", out var bDtoNameEl) && bDtoNameEl.ValueKind == JsonValueKind.String
                         && GameData.Instance != null
                         && GameData.Instance.TryGetItem(bDtoNameEl.GetString() ?? "", out var __bDtoItem) && __bDtoItem.Id > 0)
                    bDtoItemTid = __bDtoItem.Id;
                var eqNameEl = je.TryGetProperty("Name", out var e1) && e1.ValueKind == JsonValueKind.String ? (e1.GetString() ?? abbr) : abbr;
                int eqReqLevel = je.TryGetProperty("LevelRequire", out var e2) && e2.ValueKind == JsonValueKind.Number ? e2.GetInt32() : 0;
                string reqStr = eqReqLevel > 0 ? $"{eqReqLevel}级 " : "";
                string traitDesc = hasT ? $"{__traitName} {__traitLv}级" : "无特性";
                // A label reads like "[已穿戴·abbr] name (60级 无特性)"; the 级 prefix is omitted when
                // LevelRequire is 0 or absent.
                result.Add(new LingShiTargetOption($"[已穿戴·{abbr}] {eqNameEl} ({reqStr}{traitDesc})", "equipped", -1, -1, slot, targetUid, bDtoItemTid));
            }
        }

        // 背包
        if (cs.Inventory != null && GameData.Instance != null)
        {
            // Only non-empty records, ordered by page then slot so the list follows bag order;
            // this part needs GameData as well.
            foreach (var slotRec in cs.Inventory.Where(x => x.ItemId > 0).OrderBy(x => x.PageIndex).ThenBy(x => x.SlotIndex))
            {
                // 灵饰 = 装备大类 2 且子类 10-13；按 ItemId 反查
                if (!GameData.Instance.TryGetItemById(slotRec.ItemId, out var __ltItem)
                    || __ltItem.Category != 2u || __ltItem.SubCategory < 10 || __ltItem.SubCategory > 13) continue;
                // 实例须已鉴定
                if (!(slotRec.InstanceData is JsonElement __ltVe) || __ltVe.ValueKind != JsonValueKind.Object
                    || !__ltVe.TryGetProperty("已鉴定", out var __ltId) || __ltId.ValueKind != JsonValueKind.True) continue;
                bool hasT = ItemInstanceTooltip.TryReadEquipExtraTrait(__ltVe, out var __ltName, out var __ltLv);
                if (requireTrait && !hasT) continue;
                string kindDto = __ltItem.SubCategory == 10 ? "耳饰" : __ltItem.SubCategory == 11 ? "佩饰"
                               : __ltItem.SubCategory == 12 ? "戒指" : __ltItem.SubCategory == 13 ? "手镯" : "灵饰";
                string eqName = ItemInstanceTooltip.NameOf(slotRec);
                int eqReqLevelDto = __ltVe.TryGetProperty("LevelRequire", out var r2Dto) && r2Dto.ValueKind == JsonValueKind.Number ? r2Dto.GetInt32() : 0;
                string reqStrDto = eqReqLevelDto > 0 ? $"{eqReqLevelDto}级 " : "";
                string traitDescDto = hasT ? $"{__ltName} {__ltLv}级" : "无特性";
                // The label shows 1-based positions: page 0 slot 4 appears as 背包1-5.
                result.Add(new LingShiTargetOption($"[背包{slotRec.PageIndex + 1}-{slotRec.SlotIndex + 1}·{kindDto}] {eqName} ({reqStrDto}{traitDescDto})", "bag", slotRec.PageIndex, slotRec.SlotIndex, 0, slotRec.Uid, slotRec.ItemId));
            }
        }
        return result;
    }
    #endregion
    
    #region 官方布局模式切换
    
    /// <summary>固定为官方布局（保留属性以兼容调用方）</summary>
    public bool IsOfficialHorizontalMode => true;
    
    /// <summary>官方布局边界；无宿主时取面板尺寸</summary>
    public Vector2 OfficialBounds => _officialHost?.Bounds ?? Size;
    
    /// <summary>
    /// Always true; official layout is the only mode.
    /// </summary>
    private bool UsesOfficialView => true;

    /// <summary>
    /// Finds the first visible official bag slot in the current bag whose ClientStore item matches
    /// and returns its global rect. A targetItemId of 0 or less matches items of category 2,
    /// subcategory 3. The array index is used as the slot index.
    /// </summary>
    public bool TryGetTutorialBagItemRect(int targetItemId, out Rect2 rect)
    {
        rect = default;
        // A hidden panel, one outside the tree or one without slots yields false with a default
        // rect.
        if (!Visible || !IsInsideTree() || _officialBagSlots == null) return false;
        for (int i = 0; i < _officialBagSlots.Length; i++)
        {
            var slot = _officialBagSlots[i];
            if (slot == null || !GodotObject.IsInstanceValid(slot) || !slot.Visible || !slot.IsInsideTree()) continue;
            var entry = GetSharedBagSlot(_currentBag, i);
            if (entry == null || entry.ItemId <= 0) continue;
            // targetItemId ≤ 0 时匹配第一件装备大类 2、子类 3 的道具
            if (targetItemId <= 0
                ? (GameData.Instance != null && GameData.Instance.TryGetItemById(entry.ItemId, out var itemData) && itemData.Category == 2u && itemData.SubCategory == 3u)
                : entry.ItemId == targetItemId)
            {
                rect = slot.GetGlobalRect();
                // Only the first match counts: a rect of 1 pixel or less returns false instead of
                // searching further.
                return rect.Size.X > 1f && rect.Size.Y > 1f;
            }
        }
        return false;
    }

    /// <summary>占位保留以兼容调用方；空操作</summary>
    public void SetOfficialHorizontalMode(bool enable) { }
    
    /// <summary>官方不支持布局切换；空操作</summary>
    public void ToggleOfficialLayoutMode() { }
    
    #endregion

    #region 共享「背包页签」页签条

    /// <summary>
    /// 创建共享「背包页签」页签条（1..BAG_COUNT）。
    /// Returns （页签条，按 1 基背包号同步选中项的方法）
    /// </summary>
    public static (OfficialTabGroup Bar, System.Action<int> SyncBag) CreateSharedBagPageTabBar(int initialBag1Based, System.Action<int> onBagChanged1Based,
        float targetSpanW = 254f)
    {
        // Builds one caption per bag, "1" to BAG_COUNT.
        var tg = OfficialSkinPresets.InstantiateKit<OfficialTabGroup>(
            "res://client/scripts/ui/official_kit/OfficialTabGroup.tscn", "SharedBagPageTabs");
        tg.Captions = System.Linq.Enumerable.Range(1, BAG_COUNT).Select(n => n.ToString()).ToArray();
        // Clamps to the valid range, so 0 selects the first tab and BAG_COUNT + 1 the last.
        tg.SelectedIndex = Math.Clamp(initialBag1Based - 1, 0, BAG_COUNT - 1);
        OfficialSkinPresets.StyleBagPageTabGroup(tg, targetSpanW, gap: 2, btnH: 22f);
        if (onBagChanged1Based != null)
            tg.TabSelected += idx => onBagChanged1Based(idx + 1);
        // The returned sync action clamps the same way, so a bag number out of range selects the
        // nearest tab.
        return (tg, bag1Based => tg.SelectedIndex = Math.Clamp(bag1Based - 1, 0, BAG_COUNT - 1));
    }
    #endregion
}
