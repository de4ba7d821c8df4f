/*
 * Client-side wrappers for character operations that talk to the game server: equipment repair
 * with an optional pearl, reading a reforge counter from item instance data, resolving armor
 * templates for forging, and listing or switching skill skins, perform effects and meridian state.
 * Most calls that change state capture the current account and session token before awaiting the
 * network and check them again afterwards, so a late reply from an earlier session is dropped.
 * Returned inventory, wallet or character snapshots are applied to the client store through
 * StateApplier, tied to the captured session. Repair also checks the local inventory first and
 * keeps a per-repair request id in a locked static map, so a retry after a timeout reuses the same
 * id.
 */
namespace DORSAREN.Net;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

/// <summary>
/// 铸造 / 强化 / 修理 客户端封装。Godot 版本：注入 <see cref="NetworkAutoload"/> + <see cref="ClientStore"/> 增量更新钱包与背包。
/// </summary>
public static partial class CharacterOpsClient
{
    private static readonly object _swapPartyRetrySync = new();
    private static readonly object _pendingMoveItemSync = new();
    private static readonly Dictionary<string, string> _pendingMoveItemRequestIds =
        new(StringComparer.Ordinal);


    /// <summary>
    /// Maps a retry key that describes one exact repair (slots, uids and item ids) to the request
    /// id sent for it. Access it only under _repairEquipRetrySync. It is cleared whenever the
    /// captured account or token changes.
    /// </summary>
    private static readonly object _repairEquipRetrySync = new();
    private static readonly Dictionary<string, string> _pendingRepairEquipRequestIds =
        new(StringComparer.Ordinal);

    /// <summary>
    /// equipId and pearlId are "page_slot" strings. When an expected uid or item id is given, the
    /// local slot must match it. When it is absent, the value found locally is sent to the server
    /// as the expectation instead.
    /// </summary>
    public static async Task RepairEquipAsync(
        string equipId,
        string pearlId,
        long? expectedEquipUid = null,
        int? expectedEquipItemId = null,
        long? expectedPearlUid = null,
        int? expectedPearlItemId = null,
        string requestId = null)
    {
        var net = Net(); if (net == null) return;
        // TryParseSlot returns false for null or empty text, so an empty equip slot gets a gentle
        // hint rather than an error.
        if (!TryParseSlot(equipId, out int ep, out int es)) { Toast("修理", "先放件装备进来呀。"); return; }
        // 乐观读快照。
        var inv = DORSAREN.Autoload.ClientStore.Instance?.Inventory;
        // If the store or its inventory is null, equip ends up null and the "slot changed" error
        // is shown.
        var equip = inv?.FirstOrDefault(x => x.PageIndex == ep && x.SlotIndex == es);
        if (equip == null || equip.ItemId <= 0
            || (expectedEquipUid.HasValue && equip.Uid != expectedEquipUid.Value)
            || (expectedEquipItemId.HasValue && equip.ItemId != expectedEquipItemId.Value))
        {
            Err("修不了", "装备槽位道具已变化，请刷新后重新放入");
            return;
        }
        var actualEquipUid = expectedEquipUid ?? equip.Uid;
        var actualEquipItemId = expectedEquipItemId ?? equip.ItemId;
        // With no pearl, pp and ps stay -1 and the pearl uid and item id stay null, and these
        // values are sent as they are.
        int pp = -1, ps = -1;
        long? pearlUid = null; int? pearlItemId = null;
        if (!string.IsNullOrWhiteSpace(pearlId))
        {
            // A pearl id that is present but malformed is an error; it is not treated as "no
            // pearl".
            if (!TryParseSlot(pearlId, out pp, out ps)) { Err("修不了", "珍珠槽位无效，请重新放入"); return; }
            var p = inv?.FirstOrDefault(x => x.PageIndex == pp && x.SlotIndex == ps);
            if (p == null || p.ItemId <= 0
                || (expectedPearlUid.HasValue && p.Uid != expectedPearlUid.Value)
                || (expectedPearlItemId.HasValue && p.ItemId != expectedPearlItemId.Value))
            {
                Err("修不了", "珍珠槽位道具已变化，请刷新后重新放入");
                return;
            }
            pearlUid = expectedPearlUid ?? p.Uid;
            pearlItemId = expectedPearlItemId ?? p.ItemId;
        }

        // 记账快照：修理完成前的账户 / 会话防止跨会话回写。
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();

        // For example, an equip at page 0 slot 3 with uid 9001 and item 1200 and no pearl gives
        // "0:3:9001:1200:-1:-1::", because null values format as empty.
        var retryKey = $"{ep}:{es}:{actualEquipUid}:{actualEquipItemId}:{pp}:{ps}:{pearlUid}:{pearlItemId}";
        string resolvedReqId;
        // A session change wipes the map, so ids from another account are never reused. A
        // caller-supplied id wins and is stored trimmed. Otherwise an id stored for the same key
        // is reused. Otherwise a new GUID is created in "N" form, which is 32 hex digits without
        // dashes.
        lock (_repairEquipRetrySync)
        {
            if (_pendingRepairEquipAcc != reqAcc
                || !string.Equals(_pendingRepairEquipTok, reqTok, StringComparison.Ordinal))
            {
                _pendingRepairEquipAcc = reqAcc;
                _pendingRepairEquipTok = reqTok;
                _pendingRepairEquipRequestIds.Clear();
            }

            if (!string.IsNullOrWhiteSpace(requestId))
            {
                resolvedReqId = requestId.Trim();
                _pendingRepairEquipRequestIds[retryKey] = resolvedReqId;
            }
            else if (_pendingRepairEquipRequestIds.TryGetValue(retryKey, out var existingReqId)
                     && !string.IsNullOrEmpty(existingReqId))
            {
                resolvedReqId = existingReqId;
            }
            else
            {
                resolvedReqId = Guid.NewGuid().ToString("N");
                _pendingRepairEquipRequestIds[retryKey] = resolvedReqId;
            }
        }

        var resp = await net.SendRequestAsync<RepairEquipRequestDto, RepairEquipResponseDto>(
            "repair_equip_request",
            new RepairEquipRequestDto
            {
                EquipPage = ep, EquipSlot = es,
                PearlPage = pp, PearlSlot = ps,
                ExpectedEquipUid = actualEquipUid,
                ExpectedEquipItemId = actualEquipItemId,
                ExpectedPearlUid = pearlUid,
                ExpectedPearlItemId = pearlItemId,
                RequestId = resolvedReqId
            });
        // 回包竞态：开请求时的账户不等于当前账户 / 会话，丢弃。
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            // A stale reply is dropped silently, with no toast, and its pending id is cleared.
            ClearPendingRepairEquipRequestId(reqAcc, reqTok, retryKey, resolvedReqId);
            return;
        }
        // On a null reply (timeout) the pending id is kept on purpose, so retrying the same repair
        // sends the same request id.
        if (resp == null) { Err("修不了", "网络请求超时，请稍后重试"); return; }
        // Once any reply arrives, the id is released and the next repair of the same key gets a
        // fresh id.
        ClearPendingRepairEquipRequestId(reqAcc, reqTok, retryKey, resolvedReqId);

        // Success means the server accepted the request, while Repaired reports whether the repair
        // itself worked. Inventory and wallet are applied in both outcomes.
        if (resp.Success)
        {
            // 修理后回写背包与钱包
            if (resp.Inventory != null) StateApplier.ApplyInventory(resp.Inventory, reqAcc, reqTok);
            if (resp.Wallet != null)    StateApplier.ApplyWallet(resp.Wallet, reqAcc, reqTok);
            if (resp.Repaired)
            {
                SfxManager.Instance?.Play("鉴定");
                Ok("修理成功", resp.Message ?? "叮叮当当——修好啦！", "修理");
            }
            else Err("修理失败", resp.Message ?? "手一滑没修利索…");
        }
        else
        {
            Err("修不了", resp.Message);
        }
    }

    /// <summary>读取道具实例数据里的「重洗次数」；无该字段视为 0，字段非法返回 false。</summary>
    private static bool TryReadYuanShenReforgeCount(InventorySlotDto slot, out int reforgeCount)
    {
        reforgeCount = 0;
        // Returns false when InstanceData is missing or is not a JSON object. An object without
        // the field is valid and counts as 0.
        if (slot?.InstanceData is not { ValueKind: JsonValueKind.Object } data) return false;
        if (!data.TryGetProperty("重洗次数", out var countEl)) return true;
        // Rejects a non-number, a value that does not fit an Int32 (for example 2.5) and any
        // negative count.
        if (countEl.ValueKind != JsonValueKind.Number || !countEl.TryGetInt32(out var count) || count < 0)
            return false;
        reforgeCount = count;
        return true;
    }

    private static readonly object _forgeEquipRetrySync = new();
    private static readonly Dictionary<string, string> _pendingForgeEquipRequestIds =
        new(StringComparer.Ordinal);
    private static readonly Dictionary<string, (int tpl, int sub, string requestId)> _pendingForgeWeaponStyles =
        new(StringComparer.Ordinal);

    // ---- Gem synthesize / inlay ----
    private static readonly object _gemSynthRetrySync = new();
    private static readonly Dictionary<string, string> _pendingGemSynthRequestIds =
        new(StringComparer.Ordinal);

    private static readonly object _gemInlayRetrySync = new();
    private static readonly Dictionary<string, string> _pendingGemInlayRequestIds =
        new(StringComparer.Ordinal);

    // ---- 余婆祈禧请求 ----
    private static readonly object _yuPoQixiRetrySync = new();
    private static readonly Dictionary<string, string> _pendingYuPoQixiRequestIds =
        new(StringComparer.Ordinal);

    /// <summary>按 partSub 与等级反查装备模板 Id，用于锻造同款。</summary>
    private static int ResolveArmorTemplate(int partSub, int level)
    {
        // Returns 0 when GameData is not loaded or when no item matches. Otherwise it returns the
        // first match in the enumeration order of Items.
        var gd = GameData.Instance;
        if (gd == null) return 0;
        foreach (var kv in gd.Items)
        {
            var it = kv.Value;
            if (it.Category != 2) continue;                 // 装备类
            if ((int)it.SubCategory != partSub) continue;
            // Items whose LevelLimit is not a JSON number are skipped rather than treated as level
            // 0.
            if (it.LevelLimit.ValueKind != JsonValueKind.Number
                || it.LevelLimit.GetInt32() != level) continue;
            return it.Id;                                   // 第一个匹配
        }
        return 0;
    }

    /// <summary>
    /// Both "鞋" and "鞋子" map to sub 6, so either spelling resolves to the same part.
    /// </summary>
    private static readonly Dictionary<string, int> ArmorPartSub = new()
    {
        ["头盔"] = 1, ["项链"] = 2, ["衣服"] = 4, ["腰带"] = 5, ["鞋"] = 6, ["鞋子"] = 6,
    };
    /// <summary>
    /// Sub values 10 to 13 are kept apart from the armor subs above.
    /// </summary>
    private static readonly Dictionary<string, int> LingShiPartSub = new()
    {
        ["耳饰"] = 10, ["佩饰"] = 11, ["戒指"] = 12, ["手镯"] = 13,
    };

    /// <summary>应用锻造响应里的人生系统快照。</summary>
    private static void ApplyForgeLifeForge(
        LifeForgeDto lifeForge,
        long snapshotVersion,
        long? expectedAccountId,
        string expectedSessionToken)
    {
        // A null snapshot is ignored. Otherwise the version and the captured session are passed
        // through to the store.
        if (lifeForge == null) return;
        StateApplier.ApplyLifeForge(lifeForge, snapshotVersion, expectedAccountId, expectedSessionToken);
    }

    private static bool TryParseSlot(string id, out int page, out int slot)
    {
        // For example, "2_15" gives page 2 and slot 15, while "2_15_1", "abc" and null return
        // false. On false, int.TryParse may already have overwritten page with 0, so callers must
        // ignore the outputs.
        page = slot = -1;
        var parts = (id ?? "").Split('_');
        return parts.Length == 2 && int.TryParse(parts[0], out page) && int.TryParse(parts[1], out slot);
    }

    /// <summary>查询角色「技能皮肤/特效」目录（get_skill_skin_catalog_request）。失败返回 null。</summary>
    public static async Task<GetSkillSkinCatalogResponseDto> GetSkillSkinCatalogAsync(long characterId)
    {
        // Returns null when there is no network, without a toast, and does not check the session.
        var net = Net(); if (net == null) return null;
        return await net.SendRequestAsync<GetSkillSkinCatalogRequestDto, GetSkillSkinCatalogResponseDto>(
            "get_skill_skin_catalog_request",
            new GetSkillSkinCatalogRequestDto { CharacterId = characterId });
    }

    /// <summary>切换某技能当前套用的「特效」（set_skill_skin_equip_request）。Character 快照刷新入库。</summary>
    public static async Task<SetSkillSkinEquipResponseDto> SetSkillSkinEquipAsync(long characterId, string skillId, string setId)
    {
        var net = Net(); if (net == null) { Err("技能特效", "网络未连接"); return null; }
        // 记账快照：确保 Character 回写归属当前会话。
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var resp = await net.SendRequestAsync<SetSkillSkinEquipRequestDto, SetSkillSkinEquipResponseDto>(
            "set_skill_skin_equip_request",
            new SetSkillSkinEquipRequestDto { CharacterId = characterId, SkillId = skillId, SetId = setId });
        // A reply that arrives after the session changed returns null with no toast, even if the
        // server succeeded.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return null;
        if (resp != null && resp.Success)
        {
            if (resp.Character != null) StateApplier.ApplyCharacter(resp.Character, reqAcc, reqTok);
        }
        else
            Err("技能特效", resp?.Reason ?? "切换技能特效失败");
        return resp;
    }

    /// <summary>查询施法动作 / 角色攻击的「特效」目录（get_perform_effect_catalog_request）。失败返回 null。</summary>
    public static async Task<GetPerformEffectCatalogResponseDto> GetPerformEffectCatalogAsync(long characterId)
    {
        var net = Net(); if (net == null) return null;
        return await net.SendRequestAsync<GetPerformEffectCatalogRequestDto, GetPerformEffectCatalogResponseDto>(
            "get_perform_effect_catalog_request",
            new GetPerformEffectCatalogRequestDto { CharacterId = characterId });
    }

    /// <summary>切换施法动作 / 角色攻击的「特效」（set_perform_effect_equip_request）。
    /// <paramref name="hue"/>/<paramref name="hsIndex"/> 随 sid 一起下发。Character 快照刷新入库。</summary>
    public static async Task<SetPerformEffectEquipResponseDto> SetPerformEffectEquipAsync(
        long characterId, string slot, int? sid, int hue = 0, int hsIndex = 0)
    {
        // Unlike SetSkillSkinEquipAsync, this captures no session. ApplyCharacter is called
        // without an account or token, and a null slot is sent as an empty string.
        var net = Net(); if (net == null) { Err("技能特效", "网络未连接"); return null; }
        var resp = await net.SendRequestAsync<SetPerformEffectEquipRequestDto, SetPerformEffectEquipResponseDto>(
            "set_perform_effect_equip_request",
            new SetPerformEffectEquipRequestDto { CharacterId = characterId, Slot = slot ?? "", Sid = sid, Hue = hue, HsIndex = hsIndex });
        // A null reply also reaches the error branch and shows the default text.
        if (resp != null && resp.Success)
        {
            if (resp.Character != null) StateApplier.ApplyCharacter(resp.Character);
        }
        else
            Err("技能特效", resp?.Reason ?? "切换施法/攻击特效失败");
        return resp;
    }

    /// <summary>查询当前角色「奇经八脉」状态（meridian_query_request）。失败返回 null。</summary>
    public static async Task<MeridianStateDto> GetMeridianStateAsync(long characterId)
    {
        // Returns null when there is no network, without a toast.
        var net = Net(); if (net == null) return null;
        return await net.SendRequestAsync<MeridianQueryRequestDto, MeridianStateDto>(
            "meridian_query_request",
            new MeridianQueryRequestDto { CharacterId = characterId });
    }

    /// <summary>执行一次「奇经八脉」操作（meridian_op_request）。
    /// 成功后应用回包中的角色快照与钱包；失败给 toast 文案。</summary>
    public static async Task<MeridianOpResponseDto> ExecuteMeridianOpAsync(MeridianOpRequestDto req)
    {
        var net = Net(); if (net == null) { Err("奇经八脉", "网络未连接"); return null; }
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession(); // 记账快照：跨会话回写
        var resp = await net.SendRequestAsync<MeridianOpRequestDto, MeridianOpResponseDto>(
            "meridian_op_request", req);
        // A stale reply returns null before any toast, so the user sees neither success nor
        // failure.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return null;
        if (resp != null && resp.Success)
        {
            if (resp.Character != null) StateApplier.ApplyCharacter(resp.Character, reqAcc, reqTok);
            if (resp.Wallet != null) StateApplier.ApplyWallet(resp.Wallet, reqAcc, reqTok);
            // The success toast shows only after the character and wallet snapshots have been
            // applied.
            Ok("奇经八脉", "操作成功");
        }
        else
            Err("奇经八脉", resp?.Reason ?? "奇经八脉操作失败");
        return resp;
    }
}
