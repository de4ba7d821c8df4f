/*
 * Builds rich-text item tooltips for slots in the bag, storage, the first character's worn
 * equipment and the reincarnation vault. Each Resolve* method looks up a slot in ClientStore and
 * returns the caller's fallback when the slot is absent or empty. Otherwise it passes a display
 * name and the slot's instance JSON to ComposeCore. ComposeCore and ComposeBodyCore combine
 * template data from GameData with instance fields into lines prefixed with color tags, picking
 * one layout: gem, the isZls stone, the 160 base, a generic field dump, or a full equipment block.
 * Separate helpers merge bound/locked flags from slot fields and instance JSON, and work out the
 * four-slot set bonus for traits on parts 10-13 from the characters' equipment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using DORSAREN.Autoload;

/// <summary>
/// 背包 / 仓库 / 指定佩戴 / 轮回宝库槽位的完整鉴定弹层。
/// </summary>
public static class ItemInstanceTooltip
{
    /// <summary>槽位来源（背包/仓库 = 页槽 page-storage；Worn = 角色当前身穿；ReincVault = 轮回宝库）。</summary>
    public enum Source { None, Bag, Storage, Worn, ReincVault, Template, MountOrnament, PanelSuit, SlotManageWin, Market, Skill }

    /// <summary>
    /// Only Bag, Storage, Worn and ReincVault are looked up; every other Source value, None
    /// included, returns fallback unchanged. For Worn the slot argument is the equipment part key
    /// and page is ignored.
    /// </summary>
    public static string Resolve(Source src, int page, int slot, string fallback)
    {
        return src switch
        {
            Source.Bag => ResolveBySlot(page, slot, fallback),
            Source.Storage => ResolveStorageSlot(page, slot, fallback),
            Source.Worn => ResolveWornSlot(slot, fallback),
            Source.ReincVault => ResolveReincVaultSlot(page, slot, fallback),
            _ => fallback,
        };
    }

    /// 当前身穿：首个角色的扁平 Part→instanceData 字典。
    public static string ResolveWornSlot(int part, string fallback)
    {
        // Only Characters[0] is consulted, so worn tooltips always describe the first character's
        // equipment.
        var store = ClientStore.Instance;
        if (store?.Characters == null || store.Characters.Count == 0) return fallback;
        var slots = store.Characters[0].EquipmentSlots;
        // A missing part key or any non-object instance (null, string, array) yields the fallback
        // rather than an empty tooltip.
        if (slots == null || !slots.TryGetValue(part, out var inst) || inst.ValueKind != JsonValueKind.Object) return fallback;
        string name = inst.TryGetProperty("Name", out var nEl) && nEl.ValueKind == JsonValueKind.String
            ? (nEl.GetString() ?? "") : "";
        // knownNotWorn is false and part is passed as wornPartHint, which lets
        // TryEvaluateActiveSet read the set bonus straight from the first character when part is
        // 10-13.
        return ComposeCore(name, inst, false, part);
    }

    // 背包/仓库槽位按页索引 + 槽索引查找。
    public static string ResolveBySlot(int page, int slot, string fallback)
    {
        // Returns fallback when there is no store or no inventory list.
        var store = ClientStore.Instance;
        if (store?.Inventory == null) return fallback;
        // FirstOrDefault takes the first entry with matching page and slot; an ItemId of zero or
        // below marks the slot as empty.
        var sl = store.Inventory.FirstOrDefault(x => x.PageIndex == page && x.SlotIndex == slot);
        if (sl == null || sl.ItemId <= 0) return fallback;
        // knownNotWorn is true, so any trait set bonus on this item is always shown as not active.
        return ComposeCore(NameOf(sl), sl.InstanceData, knownNotWorn: true);
    }
    public static string ResolveStorageSlot(int page, int slot, string fallback)
    {
        // Mirrors ResolveBySlot against the Storage list, naming through NameOfStorage.
        var store = ClientStore.Instance;
        if (store?.Storage == null) return fallback;
        var sl = store.Storage.FirstOrDefault(x => x.PageIndex == page && x.SlotIndex == slot);
        if (sl == null || sl.ItemId <= 0) return fallback;
        return ComposeCore(NameOfStorage(sl), sl.InstanceData, knownNotWorn: true);
    }

    /// 轮回宝库槽位鉴定。槽位 InstanceData 为 JSON object 字符串：
    /// 名称取 Name，否则按 itemId 本端回退（GameData.GetItemNameById）。
    public static string ResolveReincVaultSlot(int tab, int slotIndex, string fallback)
    {
        // tab selects the vault list inside ReincVaultSlot; InstanceData is a string here, so it
        // is parsed first, and a malformed string composes as if no instance existed.
        var sl = ReincVaultSlot(tab, slotIndex);
        if (sl == null || sl.ItemId <= 0) return fallback;
        return ComposeCore(NameOfReincVault(sl), ParseInstJson(sl.InstanceData), knownNotWorn: true);
    }

    private static Lordemex.SharedLogic.Network.Dto.Game.ReincarnationVaultSlotDto? ReincVaultSlot(int tab, int slotIndex)
    {
        // Returns null when there is no store or no vault snapshot.
        var rv = ClientStore.Instance?.ReincarnationVault;
        if (rv == null) return null;
        // tab 0 selects RelicSlots and 1 MemorySlots; any other value, negatives included, falls
        // through to HunYuSlots.
        var list = tab == 0 ? rv.RelicSlots : (tab == 1 ? rv.MemorySlots : rv.HunYuSlots);
        // Matches by SlotIndex only; a null list yields null.
        return list?.FirstOrDefault(x => x.SlotIndex == slotIndex);
    }

    public static JsonElement? ParseInstJson(string? instJson)
    {
        // Null or empty input returns null without attempting to parse.
        if (string.IsNullOrEmpty(instJson)) return null;
        // Parse errors are caught and reported as null, the same as empty input.
        try
        {
            // The document is disposed when the block ends, so the root is cloned to keep an
            // element that stays valid for the caller.
            using var doc = JsonDocument.Parse(instJson);
            var root = doc.RootElement.Clone();
            // A valid JSON array, string or number is also turned into null, so callers only ever
            // receive an object.
            return root.ValueKind == JsonValueKind.Object ? root : null;
        }
        catch { return null; }
    }

    /// 宝库槽位名：Name → 模板 Name → #id。
    public static string NameOfReincVault(Lordemex.SharedLogic.Network.Dto.Game.ReincarnationVaultSlotDto slot)
    {
        // The instance string is parsed on every call; an empty Name string falls through to the
        // template name.
        var n = ParseInstJson(slot.InstanceData);
        if (n is { } a && a.TryGetProperty("Name", out var s) && s.ValueKind == JsonValueKind.String
            && !string.IsNullOrEmpty(s.GetString())) return s.GetString();
        // When GameData is not loaded or has no name, the result is "#" plus the id, e.g. ItemId 7
        // gives "#7".
        return GameData.Instance?.GetItemNameById(slot.ItemId) ?? $"#{slot.ItemId}";
    }

    // 宝库槽位显示名：Name → 模板显示名 → #id。
    public static string ShownNameOfReincVault(Lordemex.SharedLogic.Network.Dto.Game.ReincarnationVaultSlotDto slot)
    {
        // Same lookup as NameOfReincVault, but the fallback is GetItemShownNameById; an instance
        // Name still wins over the template's display name.
        var n = ParseInstJson(slot.InstanceData);
        if (n is { } a && a.TryGetProperty("Name", out var s) && s.ValueKind == JsonValueKind.String
            && !string.IsNullOrEmpty(s.GetString())) return s.GetString();
        return GameData.Instance?.GetItemShownNameById(slot.ItemId) ?? $"#{slot.ItemId}";
    }

    /// <summary>
    /// Storage slots already carry InstanceData as a JsonElement, so no parsing is needed; the
    /// object check rejects undefined or non-object values.
    /// </summary>
    public static string NameOfStorage(Lordemex.SharedLogic.Network.Dto.Save.StorageSlotDto slot)
    {
        var n = slot.InstanceData;
        if (n is { } a && a.ValueKind == JsonValueKind.Object && a.TryGetProperty("Name", out var s) && s.ValueKind == JsonValueKind.String)
        { var t = s.GetString(); if (!string.IsNullOrEmpty(t)) return t; }
        return GameData.Instance?.GetItemNameById(slot.ItemId) ?? $"#{slot.ItemId}";
    }

    /// 槽位实例取值（背包/仓库=InstanceData，身穿=扁平 EquipmentSlots，宝库=解析 InstanceData）。
    public static JsonElement? InstanceBySlot(Source src, int page, int slot)
    {
        // Without a store, no source yields an instance.
        var store = ClientStore.Instance;
        if (store == null) return null;
        switch (src)
        {
            case Source.Bag:
                var bsl = store.Inventory?.FirstOrDefault(x => x.PageIndex == page && x.SlotIndex == slot);
                // The property pattern null-checks the slot and requires a positive ItemId, so an
                // empty slot returns null even if it still carries instance data.
                return bsl is { ItemId: > 0 } ? bsl.InstanceData : null;
            case Source.Storage:
                var ssl = store.Storage?.FirstOrDefault(x => x.PageIndex == page && x.SlotIndex == slot);
                return ssl is { ItemId: > 0 } ? ssl.InstanceData : null;
            case Source.Worn:
                // Worn uses slot as the part key on Characters[0]; page is ignored.
                if (store.Characters != null && store.Characters.Count > 0
                    && store.Characters[0].EquipmentSlots != null
                    && store.Characters[0].EquipmentSlots.TryGetValue(slot, out var w)
                    && w.ValueKind == JsonValueKind.Object)
                    return w;
                return null;
            case Source.ReincVault:
                var rsl = ReincVaultSlot(page, slot);
                // Vault instance text is parsed again here, so each call returns a freshly cloned
                // element.
                return rsl is { ItemId: > 0 } ? ParseInstJson(rsl.InstanceData) : null;
            default:
                return null;
        }
    }

    // 绑定/锁定合一：槽位字段 Bound/Locked bool + 实例内 Bound/Locked(或 bound/locked) 字段。
    public static (bool bound, bool locked) ResolveLockFlags(JsonElement? instOpt)
    {
        // Anything other than a JSON object, null included, means neither bound nor locked.
        if (instOpt is not { ValueKind: JsonValueKind.Object } inst) return (false, false);
        // ReadBoolFlag tries the capitalized key first and turns to the lower-case key only when
        // the first is missing or cannot be read as a boolean.
        bool bound = ReadBoolFlag(inst, "Bound", "bound");
        bool locked = ReadBoolFlag(inst, "Locked", "locked");
        return (bound, locked);
    }

    // Overload：按来源槽位解析 bound/locked（背包/仓库 → Inventory/Storage 槽位；装备条 → instOpt 实例）。
    public static (bool bound, bool locked) ResolveLockFlags(Source src, int page, int slot, JsonElement? instOpt = null,
        bool knownBound = false, bool knownLocked = false)
    {
        // Flags only accumulate with OR. A true from the caller's known values, the passed
        // instance, the slot fields or the slot's instance makes the result true, and nothing
        // resets it to false.
        bool bound = knownBound, locked = knownLocked;
        // instOpt is read first and regardless of src, so a caller can pass an instance it already
        // holds.
        var (ib, il) = ResolveLockFlags(instOpt);
        bound |= ib; locked |= il;
        var store = ClientStore.Instance;
        // Without a store, only the caller's flags and instOpt count.
        if (store == null) return (bound, locked);
        switch (src)
        {
            case Source.Bag:
                var bsl = store.Inventory?.FirstOrDefault(x => x.PageIndex == page && x.SlotIndex == slot);
                if (bsl is { ItemId: > 0 })
                {
                    // Bag slots contribute both their slot-level Bound and Locked fields before
                    // their instance JSON is read.
                    bound |= bsl.Bound; locked |= bsl.Locked;
                    var (bb, bl) = ResolveLockFlags(bsl.InstanceData);
                    bound |= bb; locked |= bl;
                }
                break;
            case Source.Storage:
                var ssl = store.Storage?.FirstOrDefault(x => x.PageIndex == page && x.SlotIndex == slot);
                if (ssl is { ItemId: > 0 })
                {
                    // From the storage slot record only Bound is read; the locked state here comes
                    // from the instance JSON and the earlier inputs.
                    bound |= ssl.Bound;
                    var (sb, sl2) = ResolveLockFlags(ssl.InstanceData);
                    bound |= sb; locked |= sl2;
                }
                break;
            case Source.Worn:
                // Worn reads only the first character's instance at the part key; there are no
                // slot-level flags to merge.
                if (store.Characters != null && store.Characters.Count > 0 && store.Characters[0].EquipmentSlots != null
                    && store.Characters[0].EquipmentSlots.TryGetValue(slot, out var w) && w.ValueKind == JsonValueKind.Object)
                {
                    var (wb, wl) = ResolveLockFlags(w);
                    bound |= wb; locked |= wl;
                }
                break;
            case Source.ReincVault:
                var rsl = ReincVaultSlot(page, slot);
                if (rsl is { ItemId: > 0 })
                {
                    // Vault slots contribute their Bound field, and the parsed instance supplies
                    // both flags.
                    bound |= rsl.Bound;
                    var (rb, rl) = ResolveLockFlags(ParseInstJson(rsl.InstanceData));
                    bound |= rb; locked |= rl;
                }
                break;
        }
        return (bound, locked);
    }

    // 实例字段读取（布尔优先，亦接受数字/字符串）。
    private static bool ReadBoolFlag(JsonElement inst, string primary, string fallback)
    {
        // Example: with {"Bound": "yes", "bound": true}, "yes" fails bool.TryParse, so the
        // lower-case key is tried and gives true.
        if (inst.TryGetProperty(primary, out var v) && TryAsBool(v, out var vb)) return vb;
        if (inst.TryGetProperty(fallback, out var v2) && TryAsBool(v2, out var vb2)) return vb2;
        return false;
    }
    /// <summary>
    /// Reports whether the element could be read as a boolean; val is false whenever the method
    /// returns false.
    /// </summary>
    private static bool TryAsBool(JsonElement el, out bool val)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.True: val = true; return true;
            case JsonValueKind.False: val = false; return true;
            // Any integer other than zero counts as true, e.g. 2 or -1; numbers that are not whole
            // or exceed long range fail TryGetInt64 and count as unreadable.
            case JsonValueKind.Number: if (el.TryGetInt64(out var n)) { val = n != 0; return true; } break;
            // bool.TryParse accepts "true"/"false" in any letter case, but not "1" or "0".
            case JsonValueKind.String: if (bool.TryParse(el.GetString(), out var b)) { val = b; return true; } break;
        }
        val = false;
        return false;
    }

    /// 由实例 JSON 组装（仅实例字段，不含模板装备条件行）。
    public static string Build(JsonElement inst, string name) => ComposeCore(name, inst, knownNotWorn: false);

    // 后端已下发权威 JSON 快照 → 本端不再合成。
    public static string ComposeExtended(string name) => "";

    /// <summary>
    /// Entry point for callers that have a name and an optional instance but no slot; knownNotWorn
    /// is false, so a set bonus may be looked up through the characters.
    /// </summary>
    public static string Compose(string name, JsonElement? instOpt = null) => ComposeCore(name, instOpt, knownNotWorn: false);

    // knownNotWorn 区分真身穿（装备条）vs 背包/仓库条目；
    //   wornPartHint 让灵饰路径传部位（10-13）。
    private static string ComposeCore(string name, JsonElement? instOpt, bool knownNotWorn, int wornPartHint = 0)
    {
        // The quest check looks up the template by name, so an item whose name matches no template
        // key is never treated as a quest item.
        bool isQuestItem = GameData.Instance != null
            && GameData.Instance.TryGetItem(name, out var qItem)
            && qItem.IsQuestItem;
        string body = ComposeBodyCore(name, instOpt, knownNotWorn, wornPartHint);
        if (!isQuestItem) return body;
        // 任务物品：追加警告提示
        string warn = ClassicColorRules.Rich(ClassicColorRules.QUAL_T5, "【任务物品】随剧情核销，不可丢弃交易");
        // The warning goes on its own line after the body, or stands alone when the body is empty.
        return string.IsNullOrEmpty(body) ? warn : (body + "\n" + warn);
    }

    /// <summary>
    /// Reads template fields first, then chooses one layout in this order: gem, the isZls stone, no
    /// object instance, unidentified, 160 base, generic field dump, or full equipment. Each earlier
    /// branch returns and skips all later sections, and every exit trims trailing newlines.
    /// </summary>
    private static string ComposeBodyCore(string name, JsonElement? instOpt, bool knownNotWorn, int wornPartHint = 0)
    {
        var sb = new StringBuilder();
        // Template-derived values start empty or zero, so later checks behave as if no template
        // matched when GameData is missing or the name is unknown.
        string tmplDesc = "", tmplActor = "", tmplGender = "";
        int tmplLevelIntSpare = 0;
        bool tmplFound = false;
        int tmplIdSpare = 0;
        int tmplCatSpare = 0;
        int tmplSubSpare = 0;
        bool tmplIsGemSpare = false;
        bool tmplIsAccessory = false;
        string tmplEquipSlot = "";
        string tmplInlayPet = "";
        if (GameData.Instance != null && GameData.Instance.TryGetItem(name, out var tmpl))
        {
            tmplFound = true;
            tmplIdSpare = tmpl.Id;
            tmplCatSpare = (int)tmpl.Category;
            // SubCategory is kept only when Category equals 2; otherwise it is zero, so the later
            // 10-13 part range cannot match other categories.
            tmplSubSpare = tmpl.Category == 2 ? (int)tmpl.SubCategory : 0;
            tmplDesc = tmpl.Desc ?? "";
            tmplActor = tmpl.UseTargetModels();
            tmplGender = tmpl.UseTargetGender();
            // LevelLimit goes through JElemInt, so a non-numeric limit becomes 0 and the template
            // adds no level line.
            tmplLevelIntSpare = JElemInt(tmpl.LevelLimit);
            tmplIsGemSpare = tmpl.Category == 5 && tmpl.SubCategory == 6;
            // The accessory flag later moves Agility from the base list to the extra list and
            // changes the base list's color tag.
            tmplIsAccessory = tmpl.Category == 2 && tmpl.SubCategory is >= 7 and <= 9;
            tmplEquipSlot = tmpl.EquipSlot ?? "";
            tmplInlayPet = tmpl.InlaySlotPet ?? "";
        }

        // The isZls layout is selected by a fixed template id or by the exact literal name, so it
        // still applies when no template was found.
        bool isZls = tmplIdSpare == 14035 || name == "钟灵石";
        string healDesc;
        // healDesc is built only when a template was found; ItemHealDesc.Build may still return
        // empty, and then healSection is empty too.
        if (tmplFound && GameData.Instance.TryGetItem(name, out var shHealItem)) healDesc = ItemHealDesc.Build(shHealItem);
        else healDesc = "";
        string healSection = string.IsNullOrEmpty(healDesc) ? "" : "#G【效果】" + healDesc;
        // 有 healDesc 卡片时去掉 Desc 的 【效果】 段，避免与 healSection 重复展示
        if (!string.IsNullOrEmpty(healDesc))
        {
            // The ordinal search keeps the match exact; everything from the first marker on is
            // cut, e.g. "A【效果】B" becomes "A".
            int diuIdx = tmplDesc.IndexOf("【效果】", StringComparison.Ordinal);
            if (diuIdx >= 0) tmplDesc = tmplDesc[..diuIdx].TrimEnd();
        }
        // "#r" sequences in the template description become real line breaks before the
        // description is written.
        if (tmplDesc.Contains("#r")) tmplDesc = tmplDesc.Replace("#r", "\n");
        if (!string.IsNullOrEmpty(tmplDesc)) sb.Append("#W").Append(tmplDesc).Append('\n');

        // 宝石：可镶部位 + 实例等级与宝石属性
        if (tmplIsGemSpare)
        {
            // Gem layout: the template's slot lists come first, then level and attribute from the
            // instance, shown only when its 等级 is a positive number.
            if (!string.IsNullOrEmpty(tmplEquipSlot)) sb.Append("#W人物装备：").Append(tmplEquipSlot).Append('\n');
            if (!string.IsNullOrEmpty(tmplInlayPet)) sb.Append("#W召唤兽装备：").Append(tmplInlayPet).Append('\n');
            if (instOpt is { } pkA && pkA.ValueKind == JsonValueKind.Object
                && pkA.TryGetProperty("等级", out var pkL) && pkL.ValueKind == JsonValueKind.Number && pkL.GetInt32() > 0)
            {
                sb.Append("#G等级 ").Append(pkL.GetInt32()).Append('\n');
                // The attribute line needs both a string 宝石属性 and a numeric 宝石数值; if either is
                // missing only this line is dropped, not the level.
                if (pkA.TryGetProperty("宝石属性", out var pkT) && pkT.ValueKind == JsonValueKind.String
                    && pkA.TryGetProperty("宝石数值", out var pkV) && pkV.ValueKind == JsonValueKind.Number)
                    sb.Append("#G").Append(pkT.GetString()).Append(' ').Append(pkV.GetInt64()).Append('\n');
            }
            // Gems return here, so healSection, actor, gender and all equipment sections are never
            // shown for them.
            return sb.ToString().TrimEnd('\n');
        }

        // 钟灵石：特性描述（含 单件效果 + 4件套效果 + 合成需求），走独立助手
        if (isZls)
        {
            // The isZls helper writes the whole layout, including the generic text when the
            // instance has no valid trait.
            AppendZhongLingShiTooltip(sb, instOpt);
            return sb.ToString().TrimEnd('\n');
        }

        JsonElement inst;
        // Without an object instance, only the template actor, gender and heal section are shown.
        if (instOpt is not { ValueKind: JsonValueKind.Object } skInst) { if (!string.IsNullOrEmpty(tmplActor)) sb.Append("#W角色 ").Append(tmplActor).Append('\n'); if (!string.IsNullOrEmpty(tmplGender)) sb.Append("#W性别 ").Append(tmplGender).Append('\n'); sb.Append(healSection); return sb.ToString().TrimEnd('\n'); }
        inst = skInst;
        // Only an explicit boolean false marks the item unidentified; a missing key or a
        // non-boolean value lets composition continue. Any template description already written
        // stays above the marker.
        if (inst.TryGetProperty("已鉴定", out var dy) && (dy.ValueKind == JsonValueKind.False || dy.ValueKind == JsonValueKind.True) && dy.GetBoolean() == false) { sb.Append("#Y【未鉴定】"); return sb.ToString().TrimEnd('\n'); }
        // 160 装备元身：打造目标、白字倍率、良胚增幅、重洗次数
        if (tmplCatSpare == 204 || inst.TryGetProperty("Target160TemplateId", out _))
        {
            // This branch is reached through a template category value, or through the bare
            // presence of Target160TemplateId in the instance, whatever its value.
            string targetName = JStr(inst, "Target160Name");
            double whiteRate = JDouble(inst, "白字倍率");
            // Only a literal JSON true turns these flags on; strings or numbers count as false.
            bool capUnlocked = inst.TryGetProperty("满上限解锁", out var capEl) && capEl.ValueKind == JsonValueKind.True;
            bool effectBoost = inst.TryGetProperty("特效增幅", out var effEl) && effEl.ValueKind == JsonValueKind.True;
            bool skillBoost = inst.TryGetProperty("特技增幅", out var skillEl) && skillEl.ValueKind == JsonValueKind.True;
            bool exclusiveBoost = inst.TryGetProperty("专属蓝字增幅", out var exclEl) && exclEl.ValueKind == JsonValueKind.True;
            int rerolls = JInt(inst, "重洗次数");
            sb.Append("#Y【160 装备元身】\n");
            if (!string.IsNullOrEmpty(targetName)) sb.Append("#Y打造目标：160级 ").Append(targetName).Append('\n');
            // 白字倍率 is a fraction shown as a percent with up to two decimals: 0.85 becomes 85%, and
            // 0.9675 becomes 96.75%.
            if (whiteRate > 0)
                sb.Append("#Y白字倍率：").Append((whiteRate * 100).ToString("0.##")).Append('%').Append(capUnlocked ? "（满上限已解锁）" : "（普通97%封顶）").Append('\n');
            var boosts = new List<string>(3);
            if (effectBoost) boosts.Add("特效×1.5");
            if (skillBoost) boosts.Add("特技×1.5");
            if (exclusiveBoost) boosts.Add("160专属×1.8");
            // The boost line is always written, showing 无 when no boosts are set.
            sb.Append("#S良胚增幅：").Append(boosts.Count > 0 ? string.Join(" · ", boosts) : "无").Append('\n');
            sb.Append("#W已重洗次数：").Append(rerolls).Append(" 次").Append('\n');
            return sb.ToString().TrimEnd('\n');
        }
        // HpMax/MpMax 与 Hp/Mp 兼容
        if (!HasAny(inst, "Hit","HitRate","Damage","Defense","Mp","MpMax","LingPower","Hp","HpMax","Speed","Durability","DurabilityMax","Effects","SpecialSkills","HuanHuaAttribute") && string.IsNullOrEmpty(JStr(inst, "部位")))
        {
            // 有 healDesc 则先追加效果段，随后逐字段输出
            sb.Append(healSection);
            // This dump runs when the instance has none of the listed stat keys and no 部位 string.
            // HasAny tests only presence, so even a null Damage value sends the item to the full
            // layout. Properties print in source order.
            foreach (JsonProperty p in inst.EnumerateObject())
            {
                // Identification and lock flags are left out of the dump.
                if (p.Name is "已鉴定" or "Bound" or "bound" or "Locked" or "locked") continue;
                string iv;
                // Numbers keep their raw JSON text, booleans become 是/否, and objects, arrays and
                // nulls map to null and are skipped.
                switch (p.Value.ValueKind) { case JsonValueKind.Number: iv = p.Value.ToString(); break; case JsonValueKind.String: iv = p.Value.GetString() ?? ""; break; case JsonValueKind.True: iv = "是"; break; case JsonValueKind.False: iv = "否"; break; default: iv = null; break; }
                // Whitespace-only values are dropped too, and printed values are trimmed.
                if (string.IsNullOrEmpty(iv?.Trim())) continue;
                // 获取渠道 gets the #W tag; every other field uses #Y.
                string col = p.Name == "获取渠道" ? "#W" : "#Y";
                sb.Append(col).Append(p.Name).Append(' ').Append(iv.Trim()).Append('\n');
            }
            return sb.ToString().TrimEnd('\n');
        }
        // Either key set to JSON true adds the treasure marker.
        if ((inst.TryGetProperty("珍品", out var tp) && tp.ValueKind == JsonValueKind.True) || (inst.TryGetProperty("IsTreasure", out var ti) && ti.ValueKind == JsonValueKind.True)) sb.Append("#Y【珍品】\n");
        string quality = JStr(inst, "品质");
        // A 品质 of 普通 prints nothing.
        if (!string.IsNullOrEmpty(quality) && quality != "普通") sb.Append("#Y【").Append(quality).Append("】\n");
        // The instance LevelRequire wins; when it is missing or zero the template level is used,
        // and 0 from both suppresses every level line.
        int lvReq = JInt(inst, "LevelRequire"); if (lvReq <= 0) lvReq = tmplLevelIntSpare;
        string cond = JStr(inst, "EquipCondition");
        // A non-empty EquipCondition replaces the level-based condition; with no condition and
        // LevelRequire 60, the condition line shows level 60.
        if (!string.IsNullOrEmpty(cond)) sb.Append("#W【装备条件】").Append(cond).Append('\n'); else if (lvReq > 0) sb.Append("#W【装备条件】等级 ").Append(lvReq).Append('\n');
        if (!string.IsNullOrEmpty(tmplActor)) sb.Append("#W【装备角色】").Append(tmplActor).Append('\n');
        // 部位 takes priority over 灵饰部位.
        string part = JStr(inst, "部位"); if (string.IsNullOrEmpty(part)) part = JStr(inst, "灵饰部位");
        string subType = JStr(inst, "类型");
        // Example: part A and type B give "A·B". An equal or missing type gives just the part, and
        // a missing part gives the type alone.
        string equipTypeLine = !string.IsNullOrEmpty(part) && !string.IsNullOrEmpty(subType) && subType != part ? part + "·" + subType : !string.IsNullOrEmpty(part) ? part : subType;
        if (!string.IsNullOrEmpty(tmplGender)) sb.Append("#W【性别】").Append(tmplGender).Append('\n');
        if (!string.IsNullOrEmpty(equipTypeLine)) sb.Append("#W【装备类型】").Append(equipTypeLine).Append('\n');
        // The element is read from WuXing, 五行 and Element in that order, using the first non-empty
        // string.
        string wx = JStr(inst, "WuXing"); if (string.IsNullOrEmpty(wx)) wx = JStr(inst, "五行"); if (string.IsNullOrEmpty(wx)) wx = JStr(inst, "Element");
        // Level and element share one line when both exist; otherwise whichever exists is printed
        // alone.
        if (lvReq > 0 && !string.IsNullOrEmpty(wx)) sb.Append("#Y等级 ").Append(lvReq).Append("  五行 ").Append(wx).Append('\n');
        else if (lvReq > 0) sb.Append("#Y等级 ").Append(lvReq).Append('\n');
        else if (!string.IsNullOrEmpty(wx)) sb.Append("#Y五行 ").Append(wx).Append('\n');
        var baseA = new List<string>();
        // AddB records only non-zero integers, adding "+" for positives and keeping the minus sign
        // for negatives, e.g. Damage -5 gives "伤害 -5".
        void AddB(string ip, string lb)
        { int v = JInt(inst, ip); if (v != 0) baseA.Add($"{lb} {(v >= 0 ? "+" : "")}{v}"); }
        { int v = JInt(inst, "HitRate"); if (v != 0) baseA.Add($"命中率 +{v}%"); }
        // HitRate is handled first in its own block, always with "+" and a percent sign. The other
        // base stats follow in a fixed order, and that order decides how AppendPaired pairs them.
        AddB("Hit", "命中"); AddB("Damage", "伤害"); AddB("Defense", "防御"); AddB("Mp", "魔法"); AddB("MpMax", "魔法上限"); AddB("LingPower", "灵力"); AddB("Hp", "气血"); AddB("HpMax", "气血上限"); AddB("Speed", "速度");
        // 饰品的敏捷归入附加属性（绿字），其余装备归入基础属性
        if (!tmplIsAccessory) AddB("Agility", "敏捷");
        // Base stats print two per line; accessories use #W instead of #Y.
        AppendPaired(sb, baseA, tmplIsAccessory ? "#W" : "#Y");
        // Durability may be fractional, but DurabilityMax must be a positive integer for any
        // durability line to appear.
        double dur = JDouble(inst, "Durability");
        int durMax = JInt(inst, "DurabilityMax");
        if (durMax > 0)
        {
            // Zero or negative durability prints the broken line in #R. A positive fraction below
            // 1, e.g. 0.4, floors to 0 and is then raised to 1, so a working item never shows 0.
            if (dur <= 0) sb.Append("#R耐久度 0/").Append(durMax).Append("(已损坏·修理后恢复)\n");
            else sb.Append("#Y耐久度 ").Append(Math.Max(1, (int)Math.Floor(dur))).Append('/').Append(durMax).Append('\n');
            int fail = JInt(inst, "修理失败");
            // Repair failures are shown out of 3, and a count of 3 or more adds the cannot-repair
            // note.
            if (fail > 0) sb.Append("#W修理失败 ").Append(fail).Append("/3").Append(fail >= 3 ? "(无法再修理)" : "").Append('\n');
        }
        // 五维与绿字附加属性（绿色）
        var extA = new List<string>();
        // AddE uses the same sign rule as AddB but fills the extra list, which prints with #G.
        void AddE(string pb, string pg)
        { int v = JInt(inst, pb); if (v != 0) extA.Add($"{pg} {(v >= 0 ? "+" : "")}{v}"); }
        // Agility is collected here only for accessories, matching its exclusion from the base
        // list.
        AddE("Constitution", "体质"); AddE("Strength", "力量"); AddE("Stamina", "耐力"); AddE("Magic", "魔力"); if (tmplIsAccessory) AddE("Agility", "敏捷");
        // Each 绿字 entry needs a non-empty Type and a non-zero integer Value; non-object entries
        // give empty text and fail that check.
        if (inst.TryGetProperty("绿字", out var lv) && lv.ValueKind == JsonValueKind.Array) foreach (JsonElement e in lv.EnumerateArray()) { string t = JStr(e, "Type"); int v = JInt(e, "Value"); if (!string.IsNullOrEmpty(t) && v != 0) extA.Add($"{t} {(v >= 0 ? "+" : "")}{v}"); }
        AppendPaired(sb, extA, "#G");
        // 幻化属性：基础 + 额外
        if (inst.TryGetProperty("HuanHuaAttribute", out var hh) && hh.ValueKind == JsonValueKind.Object)
        {
            // HuanStr returns null when the entry has no type or its value plus enhancement is
            // zero, and such entries are skipped.
            if (hh.TryGetProperty("Base", out var hb) && hb.ValueKind == JsonValueKind.Object) { string hs = HuanStr(hb); if (hs != null) sb.Append("#G").Append(hs).Append('\n'); }
            if (hh.TryGetProperty("Extra", out var he) && he.ValueKind == JsonValueKind.Array) foreach (JsonElement e in he.EnumerateArray()) { string hs = HuanStr(e); if (hs != null) sb.Append("#G").Append(hs).Append('\n'); }
        }
        // Effects and special skills come before affixes, each on its own #S line.
        AppendStrList(sb, inst, "Effects", "特效"); AppendStrList(sb, inst, "SpecialSkills", "特技"); AppendAffixList(sb, inst);
        // Only non-empty string values in 套装效果 are printed, one line per property name.
        if (inst.TryGetProperty("套装效果", out var sk) && sk.ValueKind == JsonValueKind.Object) foreach (JsonProperty p in sk.EnumerateObject()) if (p.Value.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(p.Value.GetString())) sb.Append("#S套装·").Append(p.Name).Append(' ').Append(p.Value.GetString()).Append('\n');
        // 钟灵石特性（装备灵饰上）：「钟灵石·类型 lv级」+ 所在部位的单件效果与 4 件套效果。
        if (TryReadEquipExtraTrait(inst, out string zlsTt, out int zlsLv))
        {
            // Reaching here requires ExtraTrait with a non-empty normalized Type and a positive
            // Level.
            sb.Append("#S钟灵石·").Append(zlsTt).Append(' ').Append(zlsLv).Append("级\n");
            // The part code comes from the template SubCategory when it is 10-13, else from
            // wornPartHint when that is 10-13, else from the instance's 灵饰部位/部位 text. Details are
            // skipped when none of these gives 10-13.
            int equipSubSpare = tmplSubSpare >= 10 && tmplSubSpare <= 13 ? tmplSubSpare : (wornPartHint >= 10 && wornPartHint <= 13 ? wornPartHint : ResolveLingShiSubFromInst(inst));
            if (equipSubSpare is >= 10 and <= 13)
                AppendLingShiTraitDetails(sb, inst, zlsTt, zlsLv, equipSubSpare, knownNotWorn, wornPartHint);
        }
        // 强化宝石
        if (inst.TryGetProperty("强化宝石", out var qGems) && qGems.ValueKind == JsonValueKind.Array && qGems.GetArrayLength() > 0)
        {
            // The header appears only for a non-empty array; non-string or empty entries are
            // skipped, so the header can stand alone.
            sb.Append("#Y强化宝石:\n");
            foreach (JsonElement g in qGems.EnumerateArray())
                if (g.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(g.GetString()))
                    sb.Append("#Y  ").Append(g.GetString()).Append('\n');
        }
        // 镶嵌宝石：JSON「镶嵌宝石」数组（名称/属性/等级/数值）
        if (inst.TryGetProperty("镶嵌宝石", out var insGems) && insGems.ValueKind == JsonValueKind.Array)
            foreach (JsonElement g in insGems.EnumerateArray())
                if (g.ValueKind == JsonValueKind.Object)
                {
                    // Each object needs a non-empty 名称 to print; a missing 等级 or 数值 prints as 0.
                    string gn = JStr(g, "名称"); string gp = JStr(g, "属性"); int gl = JInt(g, "等级");
                    long gv = g.TryGetProperty("数值", out var gvEl) && gvEl.ValueKind == JsonValueKind.Number ? gvEl.GetInt64() : 0;
                    if (!string.IsNullOrEmpty(gn)) sb.Append("#Y【").Append(gn).Append(' ').Append(gl).Append("级 ").Append(gp).Append('+').Append(gv).Append("】\n");
                }
        // StarLevel must be a positive integer to print.
        int star = JInt(inst, "StarLevel"); if (star > 0) sb.Append("#Y【星辉石 ").Append(star).Append("锻】\n");
        string creator = JStr(inst, "制造者"); if (!string.IsNullOrEmpty(creator)) sb.Append("#W制造者 ").Append(creator).Append('\n');
        // 获取渠道 is trimmed and skipped when blank.
        string srcCh = JStr(inst, "获取渠道"); if (!string.IsNullOrWhiteSpace(srcCh)) sb.Append("#W获取途径 ").Append(srcCh.Trim()).Append('\n');
        if (inst.TryGetProperty("装备评分", out var sc) && sc.ValueKind == JsonValueKind.Number)
        {
            // A missing color code defaults to W; any other string is used verbatim as the tag
            // after '#'.
            int scv = sc.GetInt32(); string scol = JStr(inst, "评分色码"); if (string.IsNullOrEmpty(scol)) scol = "W";
            if (scol == "Colorful" || scol == "Rainbow")
            {
                // Colorful/Rainbow 色码后追加 #D 复位
                sb.Append('#').Append(scol).Append("【装备评分】").Append(scv).Append("#D\n");
            }
            else
            {
                sb.Append('#').Append(scol).Append("【装备评分】").Append(scv).Append('\n');
            }
        }
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Example: five cells give three lines holding cells 0-1, 2-3 and 4 alone; each cell carries
    /// its own color tag, and pairs are separated by three spaces. An empty list writes nothing.
    /// </summary>
    private static void AppendPaired(StringBuilder sb, List<string> cells, string color)
    { for (int i = 0; i < cells.Count; i += 2) { sb.Append(color).Append(cells[i]); if (i + 1 < cells.Count) sb.Append("   ").Append(color).Append(cells[i + 1]); sb.Append('\n'); } }

    /// <summary>
    /// Example: Value 10 and Enhancement 5 give "type +15"; a sum of zero returns null even when
    /// both parts are non-zero, e.g. 5 and -5.
    /// </summary>
    private static string HuanStr(JsonElement e)
    { string t = JStr(e, "Type"); int v = JInt(e, "Value") + JInt(e, "Enhancement"); return string.IsNullOrEmpty(t) || v == 0 ? null : $"{t} {(v >= 0 ? "+" : "")}{v}"; }

    /// <summary>
    /// Presence only: a key whose value is null or zero still counts.
    /// </summary>
    private static bool HasAny(JsonElement o, params string[] keys)
    { foreach (string k in keys) if (o.TryGetProperty(k, out _)) return true; return false; }

    // 数值型 JsonElement 取 int，其余为 0。
    private static int JElemInt(JsonElement e) => e.ValueKind != JsonValueKind.Number || !e.TryGetInt32(out var v) ? 0 : v;

    // 背包槽位名：Name → 模板 Name → #id。
    public static string NameOf(Lordemex.SharedLogic.Network.Dto.Save.InventorySlotDto slot)
    {
        // Reads the inventory slot's own JsonElement; an empty Name falls through to the template
        // lookup.
        if (slot.InstanceData is { ValueKind: JsonValueKind.Object } n && n.TryGetProperty("Name", out var v) && v.ValueKind == JsonValueKind.String)
        { var s = v.GetString(); if (!string.IsNullOrEmpty(s)) return s; }
        return GameData.Instance?.GetItemNameById(slot.ItemId) ?? $"#{slot.ItemId}";
    }

    // 背包槽位显示名：Name → 模板显示名 → #id。
    public static string ShownNameOf(Lordemex.SharedLogic.Network.Dto.Save.InventorySlotDto slot)
    {
        // Same as NameOf, but the template fallback is the display name from GetItemShownNameById.
        if (slot.InstanceData is { ValueKind: JsonValueKind.Object } n && n.TryGetProperty("Name", out var v) && v.ValueKind == JsonValueKind.String)
        { var s = v.GetString(); if (!string.IsNullOrEmpty(s)) return s; }
        return GameData.Instance?.GetItemShownNameById(slot.ItemId) ?? $"#{slot.ItemId}";
    }

    // 单值属性行：非零时输出「标签 +值」。
    private static void AppendEqAttr(StringBuilder sb, JsonElement inst, string key, string label, string color)
    { int v = JInt(inst, key); if (v != 0) sb.Append(color).Append(label).Append(" +").Append(v).Append('\n'); }
    // 幻化条目（基础 / 额外）
    private static void AppendHuanEntry(StringBuilder sb, JsonElement e, string color)
    { string t = JStr(e, "Type"); int v = JInt(e, "Value") + JInt(e, "Enhancement"); if (!string.IsNullOrEmpty(t) && v != 0) sb.Append(color).Append(t).Append(" +").Append(v).Append('\n'); }
    // 单字符串数组字段（特效/特技）
    private static void AppendStrList(StringBuilder sb, JsonElement inst, string key, string label)
    {
        // A missing key or a non-array value writes nothing; non-string and empty entries are
        // skipped.
        if (!inst.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array) return;
        foreach (JsonElement e in arr.EnumerateArray())
            if (e.ValueKind == JsonValueKind.String) { string? s = e.GetString(); if (!string.IsNullOrEmpty(s)) sb.Append("#S").Append(label).Append(' ').Append(s).Append('\n'); }
    }

    // 词缀块：Affixes 数组 {Type,Value,Level}；Level 1-4 附档位标签。
    private static void AppendAffixList(StringBuilder sb, JsonElement inst)
    {
        if (!inst.TryGetProperty("Affixes", out var arr) || arr.ValueKind != JsonValueKind.Array) return;
        foreach (JsonElement e in arr.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            string ty = JStr(e, "Type"); if (string.IsNullOrEmpty(ty)) continue;
            int vv = JInt(e, "Value");
            int ll = JInt(e, "Level");
            string fmt = FormatAffixValue(ty, vv);
            // Levels outside 1-4, including 0 for a missing level, get no tier tag.
            string tierTag = (ll >= 1 && ll <= 4) ? $"（{ll}档）" : "";
            sb.Append("#S").Append(ty).Append(' ').Append(fmt).Append(tierTag).Append('\n');
        }
    }

    /// <summary>
    /// Example: "治疗能力" with 30 gives "+30"; any other type with 250 gives "+2.50%", and with -150
    /// gives "-1.50%".
    /// </summary>
    public static string FormatAffixValue(string type, int value)
    {
        // 这几类以原始整数展示，其余按万分比转百分数
        bool isRaw = type == "格挡物理伤害" || type == "治疗能力" || type == "坚固无痕" || type == "坚如磐石";
        // Negative raw values keep their own minus sign.
        if (isRaw) return $"{(value < 0 ? "" : "+")}{value}";
        double pct = value / 100.0;
        string sign = pct >= 0 ? "+" : "";
        return $"{sign}{pct:0.00}%";
    }

    // 读取装备第一条有效词缀 {Type,Value,Level}。
    public static bool TryReadFirstQixiAffix(JsonElement? instOpt, out string type, out int value, out int tier)
    {
        // Outputs are reset first, so they read as empty or zero whenever false is returned.
        type = ""; value = 0; tier = 0;
        if (instOpt is not { ValueKind: JsonValueKind.Object } inst) return false;
        if (!inst.TryGetProperty("Affixes", out var arr) || arr.ValueKind != JsonValueKind.Array) return false;
        foreach (JsonElement e in arr.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            string ty = JStr(e, "Type"); if (string.IsNullOrEmpty(ty)) continue;
            // Returns at the first object with a non-empty Type; later affixes are never read.
            type = ty; value = JInt(e, "Value"); tier = JInt(e, "Level");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Missing keys, non-numbers, and numbers that are not whole or do not fit in an Int32 all read
    /// as 0.
    /// </summary>
    private static int JInt(JsonElement o, string key) => !o.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n) ? 0 : n;
    private static double JDouble(JsonElement o, string key) => !o.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var n) ? 0 : n;
    /// <summary>
    /// Missing or non-string values read as "", which callers test with string.IsNullOrEmpty.
    /// </summary>
    private static string JStr(JsonElement o, string key) => !o.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String ? "" : v.GetString() ?? "";
    // 字段既可是字符串也可是字符串数组；数组统一拼 "/" 分隔
    private static string JElemText(JsonElement e) => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ValueKind == JsonValueKind.Array ? string.Join("/", e.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString())) : "";

    // ═════════════════════════════ 钟灵石（装备特性）辅助 ═════════════════════════════
    // 1-7 级升级所需同特性同级钟灵石数
    public static readonly int[] ZlsSynthCostByLevel = { 3, 3, 4, 3, 4, 4, 5 };
    /// <summary>该 level 升级所需 同特性同 level 钟灵石数（level 从 1 起）。</summary>
    public static int ZlsSynthRequiredCount(int level)
    {
        // Level 1 maps to index 0; level 3 reads the third entry, 4. Zero, negatives, or levels
        // past the array length return 0, which AppendZhongLingShiTooltip prints as no
        // requirement.
        if (level < 1 || level > ZlsSynthCostByLevel.Length) return 0;
        return ZlsSynthCostByLevel[level - 1];
    }

    // 特性类型归一化：去首尾空白并纠正窜字。
    public static string NormalizeZlsTraitType(string? raw)
    {
        // Null becomes "" and stays "", which TryReadZlsTrait treats as no trait.
        string t = raw?.Trim() ?? "";
        // Two alternate spellings map onto keys in ZlsTraitSpecs so lookups by trait name succeed;
        // all other text passes through trimmed.
        return t switch
        {
            "血气方刚" => "气血方刚",
            "回若金汤" => "固若金汤",
            _ => t,
        };
    }

    // 从钟灵石实例读取 {Type, Level}。
    public static bool TryReadZlsTrait(JsonElement? instOpt, out string normType, out int level)
    {
        // Reads Type and Level at the top level of a stone instance; success needs both a
        // non-empty normalized type and a positive level.
        normType = ""; level = 0;
        if (instOpt is not { ValueKind: JsonValueKind.Object } inst) return false;
        normType = NormalizeZlsTraitType(JStr(inst, "Type"));
        level = JInt(inst, "Level");
        return !string.IsNullOrEmpty(normType) && level > 0;
    }

    // 从装备/灵饰实例的顶层「ExtraTrait」对象读取 {Type, Level}。
    public static bool TryReadEquipExtraTrait(JsonElement? instOpt, out string normType, out int level)
    {
        // Unlike TryReadZlsTrait, the trait sits in a nested ExtraTrait object on the equipment
        // instance; success follows the same rule.
        normType = ""; level = 0;
        if (instOpt is not { ValueKind: JsonValueKind.Object } inst) return false;
        if (!inst.TryGetProperty("ExtraTrait", out var et) || et.ValueKind != JsonValueKind.Object) return false;
        normType = NormalizeZlsTraitType(JStr(et, "Type"));
        level = JInt(et, "Level");
        return !string.IsNullOrEmpty(normType) && level > 0;
    }

    /// <summary>
    /// The single effect depends on level and part code; an unknown trait yields "", and the caller
    /// then prints nothing.
    /// </summary>
    private static string DescribeZlsSingleEffect(string normType, int level, int subCategory)
    {
        // ZlsTraitSpecs maps each normalized trait name to a set-effect template with one {0}
        // placeholder, five tier values, and a builder taking (level, part code). Part code 0
        // makes some builders return multi-line text covering every part, e.g. 气血方刚 at level 3
        // gives "气血 +21".
        var spec = ZlsTraitSpecs.TryGetValue(normType, out var v) ? v : null!;
        if (spec == null) return "";
        return spec.SingleEffectBuilder(level, subCategory);
    }

    /// <summary>
    /// An unknown trait returns its own name as the effect text.
    /// </summary>
    private static string DescribeZlsSetTierEffect(string normType, int tier)
    {
        var spec = ZlsTraitSpecs.TryGetValue(normType, out var v) ? v : null!;
        if (spec == null) return normType;
        // The tier is clamped to the available values, so tier 0 or 9 still reads the first or
        // last entry. Example: tier 3 for 气血方刚 reads 168 and formats "气血 +168".
        int ti = Math.Clamp(tier - 1, 0, spec.Tiers.Length - 1);
        return string.Format(spec.SetEffectTemplate, spec.Tiers[ti]);
    }

    /// <summary>
    /// Maps the summed levels of the four slots to tiers 1-5. Example: levels 4, 4, 4 and 5 sum to
    /// 17 and give tier 3; 28 gives 4; 29 or more gives 5.
    /// </summary>
    private static int TierOfZlsSum(int sumLevel)
    {
        if (sumLevel <= 8) return 1;
        if (sumLevel <= 16) return 2;
        if (sumLevel <= 24) return 3;
        if (sumLevel <= 28) return 4;
        return 5; // 29-32
    }

    // 钟灵石本体：特性 + 单件效果 + 4件套效果 + 合成需求；无特性时给出通用说明。
    private static void AppendZhongLingShiTooltip(StringBuilder sb, JsonElement? instOpt)
    {
        // Without a valid Type and a positive Level, only the generic hint lines are written.
        if (!TryReadZlsTrait(instOpt, out var ty, out var lv))
        {
            sb.Append("#Y可镶嵌至已鉴定灵饰，凑齐4件相同特性可触发套装效果\n");
            sb.Append("#W最高可合成至8级（1-8级消耗：3/3/4/3/4/4/5颗同特性同级钟灵石）\n");
            return;
        }
        sb.Append("#Y特性：").Append(ty).Append('（').Append(lv).Append("级）\n");
        if (ZlsTraitSpecs.TryGetValue(ty, out var spec))
        {
            // Part code 0 is passed because a loose stone sits in no slot, so part-dependent
            // builders return their combined text.
            string sg = spec.SingleEffectBuilder(lv, 0);
            if (!string.IsNullOrEmpty(sg))
            {
                // A single-line result gets the all-parts prefix; a multi-line result is split and
                // each non-empty line is printed with #S.
                if (!sg.Contains('\n')) sb.Append("#S单件效果（4部位通用）：").Append(sg).Append('\n');
                else foreach (string rl in sg.Split('\n')) if (!string.IsNullOrEmpty(rl)) sb.Append("#S").Append(rl).Append('\n');
            }
            // All five tier values are joined into the placeholder, e.g. the 气血方刚 template becomes
            // "气血 +56/112/168/196/224".
            string setTemplate = spec.SetEffectTemplate.Replace("{0}", string.Join("/", spec.Tiers));
            sb.Append("#G【4件套效果（5档总和：4-8 / 9-16 / 17-24 / 25-28 / 29-32级）】\n");
            sb.Append("#G  ").Append(setTemplate).Append('\n');
        }
        int req = ZlsSynthRequiredCount(lv);
        // The level-8 check comes first. Otherwise a positive cost prints the next level and the
        // count: level 3 needs 4 stones of level 3 to reach 4.
        if (lv >= 8) sb.Append("#Y已达最高8级，不可再合成\n");
        else if (req > 0) sb.Append("#W最高可合成至8级 · 升至").Append(lv + 1).Append("级需同特性").Append(lv).Append("级钟灵石×").Append(req).Append('\n');
    }

    // 特性表：套装效果模板、5 档数值、单件效果生成器（lv, 部位）。
    private static readonly Dictionary<string, ZlsTraitSpec> ZlsTraitSpecs = new()
    {
        ["金石之坚"]    = new("五行克木目标伤害结果 +{0}%", new int[]{2,4,6,7,9},     (lv, _)  => $"速度 +{lv}"),
        ["参天古木"]    = new("五行克土目标伤害结果 +{0}%", new int[]{2,4,6,7,9},     (lv, _)  => $"速度 +{lv}"),
        ["波浪滔天"]    = new("五行克火目标伤害结果 +{0}%", new int[]{2,4,6,7,9},     (lv, _)  => $"速度 +{lv}"),
        ["烈火燎原"]    = new("五行克金目标伤害结果 +{0}%", new int[]{2,4,6,7,9},     (lv, _)  => $"速度 +{lv}"),
        ["水来土掩"]    = new("五行克水目标伤害结果 +{0}%", new int[]{2,4,6,7,9},     (lv, _)  => $"速度 +{lv}"),
        ["气血方刚"]    = new("气血 +{0}",                  new int[]{56,112,168,196,224},   (lv, _)  => $"气血 +{lv*7}"),
        ["通真达灵"]    = new("法术防御 +{0}",              new int[]{8,16,24,28,32},   (lv, _)  => $"法术防御 +{lv*2}"),
        ["心无旁骛"]    = new("抵抗封印等级 +{0}",          new int[]{24,48,72,84,96},  (lv, _)  => $"抵抗封印等级 +{lv*2}"),
        ["健步如飞"]    = new("速度 +{0}",                  new int[]{7,14,21,24,28},  (lv, _)  => $"速度 +{lv}"),
        ["回春之术"]    = new("治疗能力 +{0}",              new int[]{12,24,36,42,48},  (lv, _)  => $"治疗能力 +{lv}"),
        ["风雨不动"]    = new("抗法术暴击等级 +{0}",       new int[]{24,48,72,84,96},  (lv, _)  => $"抗法术暴击等级 +{lv*2}"),
        ["固若金汤"]    = new("抗物理暴击等级 +{0}",       new int[]{24,48,72,84,96},  (lv, _)  => $"抗物理暴击等级 +{lv*2}"),
        ["气壮山河"]    = new("气血回复效果 +{0}",          new int[]{12,24,36,42,48},  (lv, _)  => $"气血回复效果 +{lv}"),
        ["锐不可当"]    = new("固定伤害 +{0}",              new int[]{12,24,36,42,48},  (lv, _)  => $"固定伤害 +{lv}"),
        ["法术吸收"]    = new("气血较低时四系法术吸收 +{0}%", new int[]{6,12,18,21,24},   (lv, sub) => sub switch
                          {
                              10 or 12 => $"雷系法术吸收 +{lv}%",
                              11 or 13 => $"水系法术吸收 +{lv}%",
                              _ => $"前排(戒指/耳饰)：雷系法术吸收 +{lv}%\n后排(佩饰/手镯)：水系法术吸收 +{lv}%",
                          }),
        ["心狠手辣"]    = new("对孩子忽略防御/法防 +{0}%", new int[]{2,5,7,8,10},   (lv, _)  => $"对孩子忽略防御/法防 +{lv}"),
        // 心源/163/御兽/无懈/对酒 五类
        ["心源"]        = new("回合前几率提升输出 {0}% 且抗封 +48%",new int[]{24,48,72,84,96},(_, _)  => "万法之源（凑齐4件触发套装效果）"),
        ["163"]         = new("PVP倒地有 {0}% 几率保留163气血复活", new int[]{20,40,60,70,80},(lv, _) => $"气血为163时伤害/法伤 +{lv}%"),
        ["御兽之道"]    = new("召唤兽被击飞时主人获得愤怒 +{0}",      new int[]{8,16,24,28,32},   (lv, sub) => sub switch
                          {
                              12 => $"召唤兽入场气血 +{lv*7}",
                              10 => $"召唤兽入场防御 +{lv*2}",
                              11 => $"召唤兽入场法防 +{lv*2}",
                              13 => $"召唤兽入场魔法 +{lv*7}",
                              _  => $"戒指：召唤兽入场气血 +{lv*7}  耳饰：防御 +{lv*2}\n佩饰：召唤兽入场法防 +{lv*2}  手镯：魔法 +{lv*7}",
                          }),
        ["无懈可击"]    = new("防御时受到法术伤害降低 {0}%",          new int[]{3,6,9,10,12},   (lv, _)  => $"防御回复气血 +{lv*7}、魔法 +{lv*7}"),
        ["对酒当歌"]    = new("第10次行动起大特技速度 +{0}",          new int[]{24,48,72,84,96},(lv, _)  => $"酒类负面效果降低 +{lv * 0.8:0.#}%"),
    };

    // 灵饰上钟灵石：单件效果（按部位）+ 套装效果（已生效按档位，未生效灰显底档）。
    private static void AppendLingShiTraitDetails(StringBuilder sb, JsonElement inst, string traitType, int traitLv,
        int equipSub, bool knownNotWorn, int wornPartHint)
    {
        // Part codes 10-13 name the slot; any other code leaves the label empty.
        string slotName;
        switch (equipSub) { case 10: slotName = "耳饰"; break; case 11: slotName = "佩饰"; break; case 12: slotName = "戒指"; break; case 13: slotName = "手镯"; break; default: slotName = ""; break; }
        string singleEff = DescribeZlsSingleEffect(traitType, traitLv, equipSub);
        if (!string.IsNullOrEmpty(singleEff)) sb.Append("#S  单件（").Append(slotName).Append("）：").Append(singleEff).Append('\n');
        // The set bonus is judged against the character wearing the item; if that check fails for
        // any reason, the tier-1 text is shown as not active.
        if (TryEvaluateActiveSet(inst, traitType, equipSub, knownNotWorn, wornPartHint, out int tier, out int sumLv))
        {
            string setEff = DescribeZlsSetTierEffect(traitType, tier);
            sb.Append("#G【套装效果（已生效 · ").Append(tier).Append("档 · ").Append(sumLv).Append("级）】")
              .Append(setEff).Append('\n');
        }
        else
        {
            // 未生效：灰显 1 档效果
            string setEff = DescribeZlsSetTierEffect(traitType, 1);
            sb.Append(ClassicColorRules.Rich(ClassicColorRules.QUAL_T1, "【套装效果（未生效 · 需4件同特性）】" + setEff))
              .Append('\n');
        }
    }

    // 套装生效判定：4 个灵饰槽（10-13）均有实例、耐久 > 0 且特性一致 → 按 4 件等级和定 5 档之一。
    //   knownNotWorn（背包/仓库条目）恒 false；wornPartHint(10-13) 时直接取首个角色，否则按 raw JSON 文本反查所属角色。
    private static bool TryEvaluateActiveSet(JsonElement inst, string traitType, int equipSub, bool knownNotWorn,
        int wornPartHint, out int tier, out int sumLv)
    {
        // Outputs stay zero whenever false is returned.
        tier = 0; sumLv = 0;
        // Bag, storage and vault items never show an active set.
        if (knownNotWorn) return false;
        var characters = ClientStore.Instance?.Characters;
        if (characters == null || characters.Count == 0) return false;
        Dictionary<int, JsonElement>? slots = null;
        if (wornPartHint >= 10 && wornPartHint <= 13)
        {
            // With a part hint, the first character's equipment is used directly, with no raw-text
            // match.
            slots = characters[0].EquipmentSlots;
        }
        else
        {
            // 按 raw 文本等价反查佩戴该件的角色
            string sig = inst.GetRawText();
            // Otherwise the wearer is found by comparing raw JSON text at the same part code. Any
            // difference in formatting or field order fails the match, and the first matching
            // character wins.
            foreach (var ch in characters)
            {
                if (ch.EquipmentSlots == null) continue;
                if (ch.EquipmentSlots.TryGetValue(equipSub, out var self) && self.ValueKind == JsonValueKind.Object && self.GetRawText() == sig)
                { slots = ch.EquipmentSlots; break; }
            }
        }
        if (slots == null) return false;
        int sum = 0;
        // All four parts 10-13 must hold object instances; one missing slot ends the check with
        // false.
        for (int p = 10; p <= 13; p++)
        {
            if (!slots.TryGetValue(p, out var slot) || slot.ValueKind != JsonValueKind.Object) return false;
            // A numeric durability at or below zero breaks the set; a missing or non-numeric
            // durability does not.
            if (slot.TryGetProperty("Durability", out var dur) && dur.ValueKind == JsonValueKind.Number && dur.GetDouble() <= 0) return false;
            if (!TryReadEquipExtraTrait(slot, out var st, out var sl)) return false;
            // Every slot's normalized trait must equal traitType, which also comes normalized from
            // TryReadEquipExtraTrait.
            if (st != traitType) return false;
            // Levels add up across the four slots; four level-8 traits give 32, the top of tier 5.
            sum += sl;
        }
        sumLv = sum;
        tier = TierOfZlsSum(sumLv);
        return true;
    }

    // 「灵饰部位」/「部位」字段 → subCategory 槽映射（10-13 = 耳饰/佩饰/戒指/手镯）
    private static int ResolveLingShiSubFromInst(JsonElement inst)
    {
        // 灵饰部位 is preferred; any text other than the four part names returns 0, which the caller
        // treats as no part.
        string part = JStr(inst, "灵饰部位");
        if (string.IsNullOrEmpty(part)) part = JStr(inst, "部位");
        switch (part)
        {
            case "耳饰": return 10; case "佩饰": return 11; case "戒指": return 12; case "手镯": return 13;
            default: return 0;
        }
    }

    /// <summary>
    /// Tiers is indexed by tier minus one in DescribeZlsSetTierEffect and joined whole in
    /// AppendZhongLingShiTooltip.
    /// </summary>
    private sealed record ZlsTraitSpec(string SetEffectTemplate, int[] Tiers, Func<int, int, string> SingleEffectBuilder);
}
