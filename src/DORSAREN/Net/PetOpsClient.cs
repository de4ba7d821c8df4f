/*
 * Sends pet-related requests to the server. Each method builds a request DTO and sends it through
 * the open NetworkAutoload connection with a 5000 ms timeout. Depending on the method, it then
 * returns the response, returns a failure value, or throws with the server's Reason or a fixed
 * fallback message. Responses that carry model views or bindings are passed to BaseModelHd before
 * returning. Release and acquire capture the session before sending and discard the outcome if the
 * session changed while awaiting. Acquire also keeps a per-session table of request ids, so
 * repeating the same acquire reuses its id until a response arrives.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

namespace DORSAREN.Net;

/// <summary>跟宠相关请求</summary>
public static class PetOpsClient
{
    /// <summary>
    /// Returns the singleton connection, or throws if it is missing or not open. The receiver is
    /// evaluated before the arguments, so callers of the form Net().SendRequestAsync(...) fail
    /// before the request DTO is even built.
    /// </summary>
    private static DORSAREN.Autoload.NetworkAutoload Net()
    {
        var net = DORSAREN.Autoload.NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
            throw new Exception("未连接服务器(先登录)");
        return net;
    }

    public static async Task<long> GrantPetAsync(string model, long characterId, string kind,
        bool maxApt, bool maxSkill, bool maxGrowth, bool magicBuild, bool setActive,
        bool advanced = false)
    {
        var res = await Net().SendRequestAsync<GrantPetRequestDto, GrantPetResponseDto>("grant_pet_request",
            new GrantPetRequestDto { Model = model, CharacterId = characterId, Kind = kind, MaxApt = maxApt, MaxSkill = maxSkill, MaxGrowth = maxGrowth, MagicBuild = magicBuild, Advanced = advanced, SetActive = setActive },
            timeoutMs: 5000);
        // Only a non-null response with Success yields the pet id. A null response, or a failure
        // with a null Reason, throws the fixed fallback message instead.
        if (res != null && res.Success)
            return res.PetId;
        throw new Exception(res?.Reason ?? "获取失败");
    }

    /// <summary>取宠物列表。includeStorage=true 时会把仓库宠物(Storage=true)一并返回。未连接时抛异常。</summary>
    public static async Task<List<PetListItemDto>> ListPetsAsync(long characterId, bool includeStorage = false)
    {
        // Passes throwWhenDisconnected=true, so a missing connection throws. A null response still
        // comes back as an empty list, because the Success flag is dropped here.
        return (await TryListPetsAsync(characterId, includeStorage, true)).Pets;
    }

    /// <summary>安全取宠物列表：(Success, Pets)。未连接/返回 null 都算失败，UI 应保留旧缓存。</summary>
    public static async Task<(bool Success, List<PetListItemDto> Pets)> TryListPetsAsync(long characterId, bool includeStorage = false, bool throwWhenDisconnected = false)
    {
        // Reads the instance directly instead of calling Net(), so that a disconnect can become a
        // (false, empty) result rather than an exception.
        var net = DORSAREN.Autoload.NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            if (throwWhenDisconnected) throw new Exception("未连接服务器(先登录)");
            return (false, new List<PetListItemDto>());
        }
        var res = await net.SendRequestAsync<ListPetsRequestDto, ListPetsResponseDto>("list_pets_request",
            new ListPetsRequestDto { CharacterId = characterId, IncludeStorage = includeStorage },
            timeoutMs: 5000);
        // A null response skips all model ingestion and returns a new empty list, never null.
        if (res == null) return (false, new List<PetListItemDto>());
        // Response-wide bindings are ingested first; then each pet's view is ingested and its list
        // Model is registered as an alias of that view.
        BaseModelHd.Ingest(res.ModelBindings);
        if (res.Pets != null) foreach (var p in res.Pets)
        {
            BaseModelHd.IngestView(p.ModelView);
            BaseModelHd.RegisterEntityAlias(p.Model, p.ModelView);   // 宠按 list 型号显示，补槽位型号 key
        }
        // A successful response with null Pets still reports Success=true, with zero pets.
        return (true, res.Pets ?? new List<PetListItemDto>());
    }

    public static async Task SetActivePetAsync(long petId, long characterId, bool active)
    {
        var res = await Net().SendRequestAsync<SetActivePetRequestDto, SetActivePetResponseDto>("set_active_pet_request",
            new SetActivePetRequestDto { PetId = petId, CharacterId = characterId, SetActive = active }, timeoutMs: 5000);
        // Returns nothing on success; a null response or Success=false throws.
        if (res == null || !res.Success) throw new Exception(res?.Reason ?? "出战失败");
    }

    /// <summary>训练升级。targetAccountId==0 升自己当前跟宠；>0=牧他人 → 服务端校验授权</summary>
    public static async Task<int> LevelUpActivePetAsync(long characterId, int levels, long targetAccountId = 0)
    {
        var res = await Net().SendRequestAsync<LevelUpPetRequestDto, LevelUpPetResponseDto>("levelup_pet_request",
            new LevelUpPetRequestDto { CharacterId = characterId, Levels = levels, TargetAccountId = targetAccountId }, timeoutMs: 5000);
        // The returned value is the Level from the response; the requested number of levels is not
        // echoed back.
        if (res != null && res.Success)
            return res.Level;
        throw new Exception(res?.Reason ?? "升级失败");
    }

    /// <summary>加点。返回剩余潜力点数。</summary>
    public static async Task<int> AllocateAttrAsync(long petId, int con, int mag, int str, int sta, int agi)
    {
        var res = await Net().SendRequestAsync<PetAllocateAttrRequestDto, PetAllocateAttrResponseDto>(
            "pet_allocate_attr_request",
            new PetAllocateAttrRequestDto
            {
                PetId = petId,
                Constitution = con,
                Magic = mag,
                Strength = str,
                Stamina = sta,
                Agility = agi,
            }, timeoutMs: 5000);
        // Returns the remaining potential points from the response; any failure throws.
        if (res != null && res.Success) return res.Potential;
        throw new Exception(res?.Reason ?? "加点失败");
    }

    /// <summary>
    /// 只读加点预览：把尚未提交的 5 维加点发给服务端计算后返回。
    /// 未连接或请求异常时返回 Success=false 的结果，不抛异常。
    /// </summary>
    public static async Task<PreviewPetAttrResponseDto> PreviewAttrAsync(long petId, int con, int mag, int str, int sta, int agi, long requestSeq)
    {
        // Never throws. A disconnect or any exception from the send becomes a Success=false
        // response that echoes RequestSeq and PetId, so the caller can match it to the preview it
        // belongs to. A null response from the send is returned unchanged as null.
        var net = DORSAREN.Autoload.NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
            return new PreviewPetAttrResponseDto { Success = false, RequestSeq = requestSeq, PetId = petId, Reason = "未连接服务器" };
        try
        {
            return await net.SendRequestAsync<PreviewPetAttrRequestDto, PreviewPetAttrResponseDto>("preview_pet_attr_request",
                new PreviewPetAttrRequestDto { PetId = petId, Constitution = con, Magic = mag, Strength = str, Stamina = sta, Agility = agi, RequestSeq = requestSeq },
                timeoutMs: 5000);
        }
        catch (Exception e)
        {
            return new PreviewPetAttrResponseDto { Success = false, RequestSeq = requestSeq, PetId = petId, Reason = e.Message };
        }
    }

    /// <summary>启用/禁用跟宠技能（pet_skill_request / pet_skill_response）。可传 SkillId + SourceType；targetAccountId>0=牧他人（服务端校验）</summary>
    public static async Task ActivePetSkillAsync(long characterId, string skillName, bool add, long targetAccountId = 0, int skillId = 0, string sourceType = null)
    {
        var res = await Net().SendRequestAsync<PetSkillRequestDto, PetSkillResponseDto>("pet_skill_request",
            new PetSkillRequestDto { CharacterId = characterId, SkillName = skillName, Add = add, TargetAccountId = targetAccountId, SkillId = skillId, SourceType = sourceType }, timeoutMs: 5000);
        // A null response or Success=false throws with the server Reason or the fallback message.
        if (res == null || !res.Success) throw new Exception(res?.Reason ?? "技能操作失败");
    }

    /// <summary>放生宠物（release_pet_request / release_pet_response）</summary>
    public static async Task ReleasePetAsync(long petId)
    {
        // Captures the account and token before the await so the reply can be checked against the
        // session that sent it.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var res = await Net().SendRequestAsync<ReleasePetRequestDto, ReleasePetResponseDto>("release_pet_request",
            new ReleasePetRequestDto { PetId = petId }, timeoutMs: 5000);
        // If the session changed during the await, returns silently: no exception, even on
        // failure, and no inventory update.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;   // ack 期间切号 → 旧 UI/inventory 上下文
        if (res == null || !res.Success) throw new Exception(res?.Reason ?? "放生失败");
        // The inventory is applied with the captured session, and only when the response carries
        // one.
        if (res.Inventory != null) StateApplier.ApplyInventory(res.Inventory, reqAcc, reqTok);
    }

    /// <summary>对宠物使用道具（pet_use_item_request / pet_use_item_response）</summary>
    public static async Task<PetUseItemResponseDto> UseItemOnPetAsync(long petId, int itemPage, int itemSlot, string designatedReplace = null, List<string> targetSkills = null, bool confirmConflict = false, long? expectedUid = null, int? expectedItemId = null, string requestId = null)
    {
        // Without an expected uid or item id, nothing is sent and null is returned.
        if (!expectedUid.HasValue && !expectedItemId.HasValue)
            return null;
        // A caller-supplied id is trimmed and reused as is; otherwise a fresh 32-hex-digit Guid is
        // generated for each call.
        var reqId = string.IsNullOrWhiteSpace(requestId) ? Guid.NewGuid().ToString("N") : requestId.Trim();
        return await Net().SendRequestAsync<PetUseItemRequestDto, PetUseItemResponseDto>("pet_use_item_request",
            new PetUseItemRequestDto { PetId = petId, ItemPage = itemPage, ItemSlot = itemSlot,
                ExpectedUid = expectedUid, ExpectedItemId = expectedItemId, DesignatedReplace = designatedReplace,
                TargetSkills = targetSkills, ConfirmConflict = confirmConflict, RequestId = reqId }, timeoutMs: 5000);
    }

    /// <summary>查看宠物详情（pet_appraise_request / pet_appraise_response）</summary>
    public static async Task<PetAppraiseResponseDto> AppraiseAsync(long petId)
    {
        // Returns the response unchanged, including null. There is no Success check and no model
        // ingestion.
        return await Net().SendRequestAsync<PetAppraiseRequestDto, PetAppraiseResponseDto>("pet_appraise_request",
            new PetAppraiseRequestDto { PetId = petId }, timeoutMs: 5000);
    }

    /// <summary>驯服宠物（pet_tame_request / pet_tame_response），由服务端校验。</summary>
    public static async Task<PetTameResponseDto> TameAsync(long petId)
    {
        // Same passthrough shape as AppraiseAsync; any outcome checks are left to the caller.
        return await Net().SendRequestAsync<PetTameRequestDto, PetTameResponseDto>("pet_tame_request",
            new PetTameRequestDto { PetId = petId }, timeoutMs: 5000);
    }

    /// <summary>宠物外观切换：魔影换主题；金翼切造型。</summary>
    public static async Task<SetPetAppearanceResponseDto> SetPetAppearanceAsync(long petId, int? mengyingThemeId = null, int? childJinyiShapeId = null)
    {
        var res = await Net().SendRequestAsync<SetPetAppearanceRequestDto, SetPetAppearanceResponseDto>("pet_set_appearance_request",
            new SetPetAppearanceRequestDto { PetId = petId, MengyingThemeId = mengyingThemeId, ChildJinyiShapeId = childJinyiShapeId }, timeoutMs: 5000);
        // Only a successful response updates the model cache, with both view and bindings, before
        // it is returned.
        if (res != null && res.Success)
        {
            BaseModelHd.IngestView(res.ModelView, res.ModelBindings);
            return res;
        }
        throw new Exception(res?.Reason ?? "外观切换失败");
    }

    /// <summary>扩展跟宠栏位，转交 PetStorageOpsClient。</summary>
    public static Task<ExpandPetCarryResponseDto> ExpandPetCarryAsync(long characterId)
        => PetStorageOpsClient.ExpandPetCarryAsync(characterId);

    /// <summary>跟宠融合。chosenSkills：用户手动选择要保留的技能名；null/空 = 自动模式。</summary>
    public static async Task<PetFusionResponseDto> FusionAsync(long mainPetId, long subPetId, List<string> chosenSkills = null, long characterId = 0)
    {
        // A null chosenSkills is sent as an empty list, which selects automatic mode.
        var res = await Net().SendRequestAsync<PetFusionRequestDto, PetFusionResponseDto>("pet_fusion_request",
            new PetFusionRequestDto { MainPetId = mainPetId, SubPetId = subPetId, ChosenSkills = chosenSkills ?? new List<string>(), CharacterId = characterId }, timeoutMs: 5000);
        // Views are ingested for any non-null response, whether or not it succeeded, and the
        // response is returned without checking Success.
        if (res != null) BaseModelHd.IngestView(res.ModelView, res.ModelBindings);   // ② 真龙→魔影 型号变（否则短 ID / 历史型号会把灵兽轮廓错套成旧真龙图）
        return res;
    }

    /// <summary>融合前的只读预览。resultIsMain = 以主宠作为合成品预览。</summary>
    public static async Task<PetFusionPreviewResponseDto> FusionPreviewAsync(long mainPetId, long subPetId, bool resultIsMain)
    {
        // Read-only preview, returned unchanged.
        return await Net().SendRequestAsync<PetFusionPreviewRequestDto, PetFusionPreviewResponseDto>("pet_fusion_preview_request",
            new PetFusionPreviewRequestDto { MainPetId = mainPetId, SubPetId = subPetId, ResultIsMain = resultIsMain }, timeoutMs: 5000);
    }

    /// <summary>宠进阶度：delta=+1 培养 / -1 放回。targetAccountId>0=牧他人（服务端校验）</summary>
    public static async Task<PetAdvanceProgressResponseDto> AdvanceProgressActivePetAsync(long characterId, int delta, long targetAccountId = 0)
    {
        // Returned unchanged. delta is sent as given, with no range check here.
        return await Net().SendRequestAsync<PetAdvanceProgressRequestDto, PetAdvanceProgressResponseDto>("pet_advance_progress_request",
            new PetAdvanceProgressRequestDto { CharacterId = characterId, Delta = delta, TargetAccountId = targetAccountId }, timeoutMs: 5000);
    }

    /// <summary>
    /// Guards the request-id table and its owning session below; every read and write happens under
    /// this lock.
    /// </summary>
    private static readonly object _pendingAcquireSync = new();
    /// <summary>
    /// Maps an acquire key (see BuildPendingAcquireKey) to the request id currently in flight or
    /// awaiting retry.
    /// </summary>
    private static readonly Dictionary<string, string> _pendingAcquireRequestIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Account and token that the table belongs to. A different session empties the table on the
    /// next resolve.
    /// </summary>
    private static long? _pendingAcquireAcc;
    private static string _pendingAcquireTok;

    /// <summary>
    /// Null parts become empty and strings are trimmed. For example, page 1, slot 3, model " M1 ",
    /// null build, uid 42 and null item id give "1:3:M1::42:".
    /// </summary>
    private static string BuildPendingAcquireKey(int bagPage, int bagSlot, string chosenModel, string build, long? expectedUid, int? expectedItemId)
        => $"{bagPage}:{bagSlot}:{chosenModel?.Trim() ?? ""}:{build?.Trim() ?? ""}:{expectedUid}:{expectedItemId}";

    /// <summary>
    /// Picks the request id for an acquire. A session change first clears the table. An explicit id
    /// is trimmed, stored and always wins. Otherwise a stored id for the key is reused, or a new
    /// Guid is stored. Two calls with the same key and session and no clear in between get the same
    /// id.
    /// </summary>
    private static string ResolvePendingAcquireRequestId(long? acc, string tok, string acquireKey, string explicitRequestId)
    {
        lock (_pendingAcquireSync)
        {
            if (_pendingAcquireAcc != acc || !string.Equals(_pendingAcquireTok, tok, StringComparison.Ordinal))
            {
                _pendingAcquireAcc = acc;
                _pendingAcquireTok = tok;
                _pendingAcquireRequestIds.Clear();
            }
            if (!string.IsNullOrWhiteSpace(explicitRequestId))
            {
                var normalized = explicitRequestId.Trim();
                _pendingAcquireRequestIds[acquireKey] = normalized;
                return normalized;
            }
            if (!_pendingAcquireRequestIds.TryGetValue(acquireKey, out var rid) || string.IsNullOrEmpty(rid))
            {
                rid = Guid.NewGuid().ToString("N");
                _pendingAcquireRequestIds[acquireKey] = rid;
            }
            return rid;
        }
    }

    /// <summary>
    /// Removes the entry only if the session still matches and the stored id equals reqId. A newer
    /// id stored for the same key by a later call is left in place.
    /// </summary>
    private static void ClearPendingAcquireRequestId(long? acc, string tok, string acquireKey, string reqId)
    {
        lock (_pendingAcquireSync)
        {
            if (_pendingAcquireAcc == acc && string.Equals(_pendingAcquireTok, tok, StringComparison.Ordinal) &&
                _pendingAcquireRequestIds.TryGetValue(acquireKey, out var currentRid) &&
                string.Equals(currentRid, reqId, StringComparison.Ordinal))
            {
                _pendingAcquireRequestIds.Remove(acquireKey);
            }
        }
    }

    /// <summary>用背包物品捉宠/获得宠物。可按 ChosenModel 明确指定型号。</summary>
    public static async Task<PetAcquireResponseDto> AcquireAsync(int bagPage, int bagSlot, string chosenModel = null, string build = null, long? expectedUid = null, int? expectedItemId = null, string requestId = null)
    {
        // Same precondition as UseItemOnPetAsync: without an expected uid or item id, the method
        // returns null without sending.
        if (!expectedUid.HasValue && !expectedItemId.HasValue)
            return null;
        // The session is captured before resolving the id so the table and the post-await check
        // use the same account and token.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var acquireKey = BuildPendingAcquireKey(bagPage, bagSlot, chosenModel, build, expectedUid, expectedItemId);
        var resolvedRequestId = ResolvePendingAcquireRequestId(reqAcc, reqTok, acquireKey, requestId);
        var res = await Net().SendRequestAsync<PetAcquireRequestDto, PetAcquireResponseDto>("pet_acquire_request",
            new PetAcquireRequestDto { BagPage = bagPage, BagSlot = bagSlot, ChosenModel = chosenModel, Build = build, ExpectedUid = expectedUid, ExpectedItemId = expectedItemId, RequestId = resolvedRequestId }, timeoutMs: 5000);
        // When the session switched during the await, the entry is cleared if it still matches and
        // null is returned. The response is not applied to the new session.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            ClearPendingAcquireRequestId(reqAcc, reqTok, acquireKey, resolvedRequestId);
            return null;   // ack 期间切号
        }
        // A null response keeps the stored id, so retrying the same acquire sends the same request
        // id again.
        if (res == null) return null;
        // Any non-null response, successful or not, releases the id for this key.
        ClearPendingAcquireRequestId(reqAcc, reqTok, acquireKey, resolvedRequestId);
        // The server's view is ingested because the model may have changed.
        BaseModelHd.IngestView(res.ModelView, res.ModelBindings);   // 型号可能变化 → server ModelView 是权威
        return res;
    }

    /// <summary>装备宠物装备。未给全 ExpectedUid/ExpectedItemId 时从背包当前格子补齐。</summary>
    public static async Task<PetEquipResponseDto> EquipPetAsync(long petId, int bagPage, int bagSlot, long? expectedUid = null, int? expectedItemId = null)
    {
        // Only missing expected values are filled from the client's inventory slot with the same
        // page and slot. For example, uid 7 with a null item id keeps 7 and takes the item id from
        // the slot.
        if (!expectedUid.HasValue || !expectedItemId.HasValue)
        {
            var items = ClientStore.Instance?.Inventory;
            // With no store or no inventory, nothing is sent and null is returned.
            if (items == null) return null;
            InventorySlotDto found = null;
            foreach (var it in items) { if (it.PageIndex == bagPage && it.SlotIndex == bagSlot) { found = it; break; } }
            // With no item in that page and slot, nothing is sent and null is returned.
            if (found == null) return null;
            expectedUid ??= found.Uid;
            expectedItemId ??= found.ItemId;
        }
        return await Net().SendRequestAsync<PetEquipRequestDto, PetEquipResponseDto>("pet_equip_request",
            new PetEquipRequestDto { PetId = petId, BagPage = bagPage, BagSlot = bagSlot, ExpectedUid = expectedUid, ExpectedItemId = expectedItemId }, timeoutMs: 5000);
    }

    /// <summary>卸下宠物装备</summary>
    public static async Task<PetUnequipResponseDto> UnequipPetAsync(long petId, int slotNo, long? expectedUid = null, int? expectedItemId = null)
    {
        // Expected values are sent as given, nulls included, and the response is returned
        // unchanged.
        return await Net().SendRequestAsync<PetUnequipRequestDto, PetUnequipResponseDto>("pet_unequip_request",
            new PetUnequipRequestDto { PetId = petId, SlotNo = slotNo, ExpectedUid = expectedUid, ExpectedItemId = expectedItemId }, timeoutMs: 5000);
    }

    /// <summary>给宠改名（pet_rename_request→pet_rename_response）。返回采用的新名（服务端返回优先；缺则用传入名）。</summary>
    public static async Task<string> RenamePetAsync(long petId, string newName)
    {
        var res = await Net().SendRequestAsync<PetRenameRequestDto, PetRenameResponseDto>(
            "pet_rename_request", new PetRenameRequestDto { PetId = petId, NewName = newName }, timeoutMs: 5000);
        // The name in the response is preferred; if it is null, the requested name is returned.
        if (res != null && res.Success) return res.Name ?? newName;
        throw new Exception(res?.Reason ?? "改名失败");
    }
}
