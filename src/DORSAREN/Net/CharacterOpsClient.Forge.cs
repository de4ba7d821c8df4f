/*
 * Forges an item from a book slot and a material slot, after checking both against the client
 * inventory and any expected uid or item id the caller passes. The book's item id or category
 * picks the path: a fixed-parameter request, a hand-off to ForgeEquip, a 160-level request, or a
 * weapon or armor request whose template is chosen on the client. Each request path captures the
 * session before sending and resolves a request id keyed by a fingerprint of slots, items and
 * parameters. Once a response arrives, the pending id is cleared and then inventory, wallet and
 * life-forge state are applied. Weapon retries share locked static dictionaries so that a repeat
 * reuses the same drawn style and request id.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Save;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Autoload;

namespace DORSAREN.Net;

public static partial class CharacterOpsClient
{
    public static async Task ForgeAsync(
        string bookSlotId,
        string ironSlotId,
        bool enhance,
        long? expectedBookUid = null,
        int? expectedBookItemId = null,
        long? expectedIronUid = null,
        int? expectedIronItemId = null,
        string requestId = null)
    {
        // A missing network client ends the call silently, with no toast.
        var net = Net();
        if (net == null) return;
        // Each slot id must parse into a page and slot index; if either fails, nothing is sent.
        if (!TryParseSlot(bookSlotId, out int bp, out int bs) ||
            !TryParseSlot(ironSlotId, out int ip, out int isn))
        {
            Toast("打造", "请放入制造指南书 + 百炼精铁");
            return;
        }

        // 本地拿制造书定位当前要打造的类型/等级
        var bookDto = ClientStore.Instance?.Inventory?.FirstOrDefault(s => s.PageIndex == bp && s.SlotIndex == bs);
        if (bookDto == null) { Toast("打造", "制造指南书不在背包"); return; }
        var ironDto = ClientStore.Instance?.Inventory?.FirstOrDefault(s => s.PageIndex == ip && s.SlotIndex == isn);
        if (ironDto == null) { Toast("打造", "打造材料不在背包"); return; }
        // Each expected value is compared only when it is supplied, and any mismatch stops the
        // forge before a request is built.
        if ((expectedBookUid.HasValue && bookDto.Uid != expectedBookUid.Value) ||
            (expectedBookItemId.HasValue && bookDto.ItemId != expectedBookItemId.Value) ||
            (expectedIronUid.HasValue && ironDto.Uid != expectedIronUid.Value) ||
            (expectedIronItemId.HasValue && ironDto.ItemId != expectedIronItemId.Value))
        {
            Err("打造失败", "图纸或材料槽位道具已变化，请刷新后重新放入");
            return;
        }
        // Past the check above, each expected value equals the slot's own value, so these are the
        // slot's current identities; they go into both the fingerprint and the request.
        long bookUid = expectedBookUid ?? bookDto.Uid;
        int bookItemId = expectedBookItemId ?? bookDto.ItemId;
        long ironUid = expectedIronUid ?? ironDto.Uid;
        int ironItemId = expectedIronItemId ?? ironDto.ItemId;

        // This path always sends Enhance false, TemplateId 0 and SubClass 0, and builds its
        // fingerprint from the same fixed values.
        if (bookDto.ItemId == ANCIENT_FORGE_ID)
        {
            // The account and token are captured before the await so the response can be tested
            // against the session that sent it.
            var (pendingForgeEquipAcc, pendingForgeEquipTok) = StateApplier.CaptureCurrentSession();
            string pendingAncientForgeRequestFingerprint = BuildForgeEquipPendingKey(bp, bs, bookUid, bookItemId, ip, isn, ironUid, ironItemId, false, 0, 0);
            string pendingAncientForgeRequestId = ResolvePendingForgeEquipRequestId(
                pendingForgeEquipAcc, pendingForgeEquipTok, pendingAncientForgeRequestFingerprint, requestId);
            var fr = await net.SendRequestAsync<ForgeEquipRequestDto, ForgeEquipResponseDto>("forge_equip_request", new ForgeEquipRequestDto
            {
                BookPage = bp,
                BookSlot = bs,
                IronPage = ip,
                IronSlot = isn,
                Enhance = false,
                TemplateId = 0,
                SubClass = 0,
                ExpectedBookUid = bookUid,
                ExpectedBookItemId = bookItemId,
                ExpectedIronUid = ironUid,
                ExpectedIronItemId = ironItemId,
                RequestId = pendingAncientForgeRequestId
            });
            // If the captured session is no longer current, the pending id is cleared and nothing
            // is applied or shown.
            if (!StateApplier.IsCurrentSession(pendingForgeEquipAcc, pendingForgeEquipTok))
            {
                ClearPendingForgeEquipRequestId(pendingForgeEquipAcc, pendingForgeEquipTok, pendingAncientForgeRequestFingerprint, pendingAncientForgeRequestId);
                return;
            }
            // A null response is treated as a timeout; the pending id is not cleared on this path.
            if (fr == null)
            {
                Err("打造失败", "网络请求超时，请稍后重试");
                return;
            }
            // Reached for any non-null response, successful or not, so a failed forge also drops
            // its pending id.
            ClearPendingForgeEquipRequestId(pendingForgeEquipAcc, pendingForgeEquipTok, pendingAncientForgeRequestFingerprint, pendingAncientForgeRequestId);
            if (fr.Success)
            {
                if (fr.Inventory != null) StateApplier.ApplyInventory(fr.Inventory, pendingForgeEquipAcc, pendingForgeEquipTok);
                if (fr.Wallet != null) StateApplier.ApplyWallet(fr.Wallet, pendingForgeEquipAcc, pendingForgeEquipTok);
                // The snapshot version falls back in order: wallet, then inventory, then 0 when
                // neither is returned.
                ApplyForgeLifeForge(
                    fr.LifeForge,
                    fr.Wallet?.SnapshotVersion ?? fr.Inventory?.SnapshotVersion ?? 0,
                    pendingForgeEquipAcc, pendingForgeEquipTok);
                // 打造成功：先播「鉴定」音效，再弹文字 toast。
                SfxManager.Instance?.Play("鉴定");
                Ok("打造成功", "召唤兽装备 入背包", "打造");
            }
            else Err("打造失败", fr.Reason);
            return;
        }

        // This book kind is fully handled by ForgeEquip, which receives the part and level read
        // below along with the caller's requestId.
        if (bookDto.ItemId == LINGSHI_BOOK_ID)
        {
            string partFromBook = "";
            int lvFromBook = 0;
            // Missing or mistyped fields stay "" and 0. They are passed to ForgeEquip as
            // they are.
            if (bookDto.InstanceData is JsonElement idE && idE.ValueKind == JsonValueKind.Object)
            {
                if (idE.TryGetProperty("灵饰部位", out var p) && p.ValueKind == JsonValueKind.String)
                    partFromBook = p.GetString() ?? "";
                // GetInt32 throws if the number does not fit in an int or is not integral.
                if (idE.TryGetProperty("等级", out var l) && l.ValueKind == JsonValueKind.Number)
                    lvFromBook = l.GetInt32();
            }

            await ForgeEquip(
                partFromBook, lvFromBook, bp, bs, bookUid, bookItemId,
                ip, isn, ironUid, ironItemId, requestId);
            return;
        }

        // 族谱秘笈 (cat 204)：打造 160 级装备（未鉴定）。
        bool isClanBook = GameData.Instance != null
            && GameData.Instance.TryGetItemById(bookDto.ItemId, out var bookItem)
            && bookItem.Category == 204u;
        if (isClanBook)
        {
            // 160 级打造要求右格放入【战魄】。
            if (ironItemId != 14048)
            {
                Toast("打造", "160 元身打造需要右侧放入【战魄】");
                return;
            }

            // Missing or mistyped fields leave t160 at 0 and n160 empty; t160 is sent as is and
            // n160 only labels the toast.
            int t160 = 0;
            string n160 = "";
            if (bookDto.InstanceData is JsonElement idE160 && idE160.ValueKind == JsonValueKind.Object)
            {
                if (idE160.TryGetProperty("Target160TemplateId", out var tidE) && tidE.ValueKind == JsonValueKind.Number)
                    t160 = tidE.GetInt32();
                if (idE160.TryGetProperty("Target160Name", out var nmE) && nmE.ValueKind == JsonValueKind.String)
                    n160 = nmE.GetString() ?? "";
            }

            var (forgeEquipAcc160, forgeEquipTok160) = StateApplier.CaptureCurrentSession();
            string pendingForgeEquipRequestFingerprint160 =
                BuildForgeEquipPendingKey(bp, bs, bookUid, bookItemId, ip, isn, ironUid, ironItemId, false, t160, 0);
            string pendingForgeEquipRequestId160 = ResolvePendingForgeEquipRequestId(forgeEquipAcc160, forgeEquipTok160, pendingForgeEquipRequestFingerprint160, requestId);

            var fr = await net.SendRequestAsync<ForgeEquipRequestDto, ForgeEquipResponseDto>("forge_equip_request", new ForgeEquipRequestDto
            {
                BookPage = bp, BookSlot = bs,
                IronPage = ip, IronSlot = isn,
                Enhance = false,
                TemplateId = t160,
                SubClass = 0,
                ExpectedBookUid = bookUid, ExpectedBookItemId = bookItemId,
                ExpectedIronUid = ironUid, ExpectedIronItemId = ironItemId,
                RequestId = pendingForgeEquipRequestId160
            });

            if (!StateApplier.IsCurrentSession(forgeEquipAcc160, forgeEquipTok160))
            {
                ClearPendingForgeEquipRequestId(forgeEquipAcc160, forgeEquipTok160, pendingForgeEquipRequestFingerprint160, pendingForgeEquipRequestId160);
                return;
            }
            // As in the other paths, a timeout returns before the pending id is cleared.
            if (fr == null) { Err("打造失败", "网络请求超时，请稍后重试"); return; }
            ClearPendingForgeEquipRequestId(forgeEquipAcc160, forgeEquipTok160, pendingForgeEquipRequestFingerprint160, pendingForgeEquipRequestId160);
            if (fr.Success)
            {
                if (fr.Inventory != null) StateApplier.ApplyInventory(fr.Inventory, forgeEquipAcc160, forgeEquipTok160);
                if (fr.Wallet != null) StateApplier.ApplyWallet(fr.Wallet, forgeEquipAcc160, forgeEquipTok160);
                ApplyForgeLifeForge(
                    fr.LifeForge,
                    fr.Wallet?.SnapshotVersion ?? fr.Inventory?.SnapshotVersion ?? 0,
                    forgeEquipAcc160, forgeEquipTok160);
                // An empty name falls back to a generic label.
                string label = string.IsNullOrEmpty(n160) ? "160级装备" : n160;
                Ok("打造成功", $"160级【{label}】（未鉴定）入背包", "打造");
            }
            else Err("打造失败", fr.Reason);
            return;
        }

        // 从 InstanceData 里取 type + level
        string type = "";
        int level = 0;
        // Only a string type and a numeric level are read, as in the other InstanceData parsers
        // above.
        if (bookDto.InstanceData is JsonElement ie && ie.ValueKind == JsonValueKind.Object)
        {
            if (ie.TryGetProperty("类型", out var t) && t.ValueKind == JsonValueKind.String) type = t.GetString() ?? "";
            if (ie.TryGetProperty("等级", out var l) && l.ValueKind == JsonValueKind.Number) level = l.GetInt32();
        }
        // Both spellings end up as the same key for the armor lookup and toasts below.
        if (type == "鞋子") type = "鞋";
        // A book with no type or a level of 0 or less never reaches the server.
        if (string.IsNullOrEmpty(type) || level <= 0) { Toast("打造", "制造指南书数据异常"); return; }

        // 会话锚在选造型/发包之前捕获。
        var (forgeEquipAcc, forgeEquipTok) = StateApplier.CaptureCurrentSession();
        // For armor, sub stays 0 and only tpl is set; for weapons, sub is the weapon subclass.
        int tpl = 0, sub = 0;
        // Stays null outside the weapon path; it is passed to the clear calls so a stored weapon
        // style is cleared with its request id.
        string pendingForgeWeaponStyleKey = null;
        string pendingForgeEquipRequestFingerprint;
        string pendingForgeEquipRequestId;

        // 武器：造型在客户端随机抽定，重试时沿用同一造型与请求号。
        int weaponSubClass = WeaponStyleMap.WeaponTypes().FirstOrDefault(w => w.Item2 == type).Item1;
        if (weaponSubClass > 0)
        {
            var pool = WeaponStyleMap.Styles(weaponSubClass, level, "普通打造");
            if (pool.Count == 0) { Toast("打造", $"无 {type} {level}级 造型"); return; }
            // This key leaves out the template, so it names the forge intent before a style is
            // drawn and lets a retry find the style drawn earlier.
            pendingForgeWeaponStyleKey = $"{bp}:{bs}:{bookUid}:{bookItemId}:{ip}:{isn}:{ironUid}:{ironItemId}:{(enhance ? 1 : 0)}:{weaponSubClass}:{level}";
            lock (_forgeEquipRetrySync)
            {
                // When the stored session differs from this one, both dictionaries are emptied so
                // ids and styles never carry over to another session.
                if (_pendingForgeEquipAcc != forgeEquipAcc || !string.Equals(_pendingForgeEquipTok, forgeEquipTok, StringComparison.Ordinal))
                {
                    _pendingForgeEquipAcc = forgeEquipAcc;
                    _pendingForgeEquipTok = forgeEquipTok;
                    _pendingForgeEquipRequestIds.Clear();
                    _pendingForgeWeaponStyles.Clear();
                }
                // On a retry the stored template and subclass are reused. The request id is chosen
                // in this order: the caller's trimmed requestId, then the id stored for the
                // fingerprint, then the id saved with the style, and finally a new GUID.
                if (_pendingForgeWeaponStyles.TryGetValue(pendingForgeWeaponStyleKey, out var pendingStyle))
                {
                    tpl = pendingStyle.tpl;
                    sub = pendingStyle.sub;
                    pendingForgeEquipRequestFingerprint = BuildForgeEquipPendingKey(bp, bs, bookUid, bookItemId, ip, isn, ironUid, ironItemId, enhance, tpl, sub);
                    if (!string.IsNullOrWhiteSpace(requestId)) pendingForgeEquipRequestId = requestId.Trim();
                    else if (_pendingForgeEquipRequestIds.TryGetValue(pendingForgeEquipRequestFingerprint, out var pendingRequestId) && !string.IsNullOrEmpty(pendingRequestId)) pendingForgeEquipRequestId = pendingRequestId;
                    else if (!string.IsNullOrEmpty(pendingStyle.requestId)) pendingForgeEquipRequestId = pendingStyle.requestId;
                    else pendingForgeEquipRequestId = Guid.NewGuid().ToString("N");
                    _pendingForgeEquipRequestIds[pendingForgeEquipRequestFingerprint] = pendingForgeEquipRequestId;
                    _pendingForgeWeaponStyles[pendingForgeWeaponStyleKey] = (tpl, sub, pendingForgeEquipRequestId);
                }
                else
                {
                    // The index is Randi modulo the pool size; for example, with 3 styles and
                    // Randi returning 10, style 1 is chosen.
                    var style = pool[(int)(GD.Randi() % (uint)pool.Count)];
                    tpl = style.Id; sub = weaponSubClass;
                    pendingForgeEquipRequestFingerprint = BuildForgeEquipPendingKey(bp, bs, bookUid, bookItemId, ip, isn, ironUid, ironItemId, enhance, tpl, sub);
                    if (!string.IsNullOrWhiteSpace(requestId)) pendingForgeEquipRequestId = requestId.Trim();
                    else if (_pendingForgeEquipRequestIds.TryGetValue(pendingForgeEquipRequestFingerprint, out var pendingRequestId) && !string.IsNullOrEmpty(pendingRequestId)) pendingForgeEquipRequestId = pendingRequestId;
                    else pendingForgeEquipRequestId = Guid.NewGuid().ToString("N");
                    // Both the id and the drawn style are stored before the request is sent, so a
                    // repeat made while this request is in flight sees the same values.
                    _pendingForgeEquipRequestIds[pendingForgeEquipRequestFingerprint] = pendingForgeEquipRequestId;
                    _pendingForgeWeaponStyles[pendingForgeWeaponStyleKey] = (tpl, sub, pendingForgeEquipRequestId);
                }
            }
        }
        else if (ArmorPartSub.TryGetValue(type, out int pSub))
        {
            // A template of 0 means the armor part has no item at this level.
            tpl = ResolveArmorTemplate(pSub, level);
            if (tpl == 0) { Toast("打造", $"无 {type} {level}级 装备"); return; }
            pendingForgeEquipRequestFingerprint = BuildForgeEquipPendingKey(bp, bs, bookUid, bookItemId, ip, isn, ironUid, ironItemId, enhance, tpl, sub);
            pendingForgeEquipRequestId = ResolvePendingForgeEquipRequestId(forgeEquipAcc, forgeEquipTok, pendingForgeEquipRequestFingerprint, requestId);
        }
        else
        {
            // The type matched neither a weapon subclass nor an armor part.
            Toast("打造", $"制造书类型「{type}」无效 · 需具体武器子类(剑/刀…)或防具部位(头盔/项链/衣服/腰带/鞋)");
            return;
        }

        // 后端校验并生成装备 → 入背包
        var fr2 = await net.SendRequestAsync<ForgeEquipRequestDto, ForgeEquipResponseDto>("forge_equip_request", new ForgeEquipRequestDto
        {
            BookPage = bp, BookSlot = bs,
            IronPage = ip, IronSlot = isn,
            Enhance = enhance,
            TemplateId = tpl,
            SubClass = sub,
            ExpectedBookUid = bookUid, ExpectedBookItemId = bookItemId,
            ExpectedIronUid = ironUid, ExpectedIronItemId = ironItemId,
            RequestId = pendingForgeEquipRequestId
        });
        // Besides the request id, the style key is passed so a stale session also drops its stored
        // weapon style.
        if (!StateApplier.IsCurrentSession(forgeEquipAcc, forgeEquipTok))
        {
            ClearPendingForgeEquipRequestId(forgeEquipAcc, forgeEquipTok, pendingForgeEquipRequestFingerprint, pendingForgeEquipRequestId, pendingForgeWeaponStyleKey);
            return;
        }
        // On timeout, the stored style and request id are kept, so a retry with the same slots
        // takes the reuse branch and resends them unchanged.
        if (fr2 == null) { Err("打造失败", "网络请求超时，请稍后重试"); return; }
        // Cleared only after a real response, so a later forge with the same slots draws a fresh
        // style.
        ClearPendingForgeEquipRequestId(forgeEquipAcc, forgeEquipTok, pendingForgeEquipRequestFingerprint, pendingForgeEquipRequestId, pendingForgeWeaponStyleKey);
        if (fr2.Success)
        {
            if (fr2.Inventory != null) StateApplier.ApplyInventory(fr2.Inventory, forgeEquipAcc, forgeEquipTok);
            if (fr2.Wallet != null) StateApplier.ApplyWallet(fr2.Wallet, forgeEquipAcc, forgeEquipTok);
            ApplyForgeLifeForge(
                fr2.LifeForge,
                fr2.Wallet?.SnapshotVersion ?? fr2.Inventory?.SnapshotVersion ?? 0,
                forgeEquipAcc, forgeEquipTok);
            // The toast repeats the type and level from the book and marks enhanced forges.
            Ok("打造成功", $"{type} {level}级{(enhance ? "(强化)" : "")} 入背包", "打造");
        }
        else Err("打造失败", fr2.Reason);
    }
}
