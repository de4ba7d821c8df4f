/*
 * Checks forge-panel slot ids before a forge operation is sent, then hands the request to
 * HandleForgeCraftExPinnedOpAsync. Each handler parses slot ids into container and position
 * coordinates, then resolves the uid and item id pinned to those slots. On any failure it emits a
 * warning and returns without reaching the service. Slots that are not used are passed as -1
 * coordinates with null identity.
 */
using Godot;
using Lordemex.SharedLogic.Network.Dto.Save;
using DORSAREN.Client.Services;

public partial class UIManager
{
    /// <summary>
    /// Handles operations that need both a target slot and a material slot. Both slots must parse
    /// and resolve, or nothing is sent.
    /// </summary>
    private async System.Threading.Tasks.Task HandleForgeCraftExSlotOpAsync(
        DORSAREN.Client.Services.ICharacterService svc,
        string op,
        string targetSlotId,
        string matSlotId)
    {
        if (!TryParseForgeSlotCoords(targetSlotId, out int targetContainer, out int targetPos)
            || !TryParseForgeSlotCoords(matSlotId, out int matContainer, out int matPos))
        {
            Feedback.Emit(FeedbackEvent.Warning, "打造", "请先放入目标道具与陨铁", null);
            return;
        }

        // The uid and item id captured here travel with the request, so the later operation is
        // tied to these exact items rather than to whatever now sits in the slots.
        if (!TryResolvePinnedForgeSlotIdentity(targetContainer, targetPos, out long targetUid, out int targetItemId)
            || !TryResolvePinnedForgeSlotIdentity(matContainer, matPos, out long matUid, out int matItemId))
        {
            Feedback.Emit(FeedbackEvent.Warning, "打造", "目标或材料槽位道具已变化，请刷新后重新放入", null);
            return;
        }

        int? expectedReforgeCount = null;
        // The op name is compared case-insensitively.
        if (string.Equals(op, "reforge_yuanshen", System.StringComparison.OrdinalIgnoreCase))
        {
            // Re-reads the target slot and requires its uid and item id to match the pinned
            // identity, so the count read below belongs to the same item being sent.
            if (!TryResolveForgeSlot(targetSlotId, out var yuanShenTargetSlot)
                || yuanShenTargetSlot.Uid != targetUid
                || yuanShenTargetSlot.ItemId != targetItemId
                || !TryReadYuanShenReforgeCount(yuanShenTargetSlot, out int reforgeCountNow))
            {
                Feedback.Emit(FeedbackEvent.Warning, "元身重洗", "元身重洗次数数据异常或槽位已变化，请刷新后重新放入", null);
                // Only this failure also asks the forge panel to refresh from external state. The
                // earlier failures just warn.
                windowManager?.GetPanel<OfficialForgePanel>(OfficialForgePanel.WINDOW_ID)?.RefreshFromExternalOp();
                return;
            }

            // Sent as the expected current count; for every other op this stays null.
            expectedReforgeCount = reforgeCountNow;
        }

        await HandleForgeCraftExPinnedOpAsync(
            svc,
            op,
            targetContainer,
            targetPos,
            targetUid,
            targetItemId,
            matContainer,
            matPos,
            matUid,
            matItemId,
            false,
            expectedReforgeCount);
    }

    /// <summary>
    /// Reads the count stored under the key "重洗次数" in the slot's JSON instance data. A null slot or
    /// non-object data gives false. A missing key counts as zero and succeeds. A non-number, a
    /// value outside Int32, or a negative value gives false. Example: {"重洗次数":3} gives 3 and true,
    /// {} gives 0 and true, and -1 gives false.
    /// </summary>
    private static bool TryReadYuanShenReforgeCount(InventorySlotDto? slot, out int reforgeCount)
    {
        reforgeCount = 0;
        if (slot?.InstanceData is not { ValueKind: System.Text.Json.JsonValueKind.Object } data)
            return false;
        if (!data.TryGetProperty("重洗次数", out var countJson))
            return true;
        if (countJson.ValueKind != System.Text.Json.JsonValueKind.Number
            || !countJson.TryGetInt32(out int n)
            || n < 0)
        {
            return false;
        }

        reforgeCount = n;
        return true;
    }

    /// <summary>
    /// Always sends the fixed op "reroll_yupo_qixi"; the material slot is optional.
    /// </summary>
    private async System.Threading.Tasks.Task HandleForgeCraftExYupoRerollAsync(
        ICharacterService svc,
        string targetSlotId,
        string matSlotId)
    {
        if (!TryParseForgeSlotCoords(targetSlotId, out int targetContainer, out int targetPos))
        {
            Feedback.Emit(FeedbackEvent.Warning, "玉魄洗炼", "请先放入上古玉魄", null);
            return;
        }

        if (!TryResolvePinnedForgeSlotIdentity(targetContainer, targetPos, out long targetUid, out int targetItemId))
        {
            Feedback.Emit(FeedbackEvent.Warning, "玉魄洗炼", "目标槽位玉魄已变化，请刷新后重新放入", null);
            return;
        }

        int matContainer = -1;
        int matPos = -1;
        long? matUid = null;
        int? matItemId = null;
        // A null, empty or whitespace-only id means no material: the -1 coordinates and null
        // identity are kept, and the omit flag is passed as true.
        bool omitMaterialSlot = string.IsNullOrWhiteSpace(matSlotId);
        if (!omitMaterialSlot)
        {
            if (!TryParseForgeSlotCoords(matSlotId, out matContainer, out matPos))
            {
                Feedback.Emit(FeedbackEvent.Warning, "玉魄洗炼", "女娲材料槽位无效", null);
                return;
            }

            if (!TryResolvePinnedForgeSlotIdentity(matContainer, matPos, out long resolvedMatUid, out int resolvedMatItemId))
            {
                Feedback.Emit(FeedbackEvent.Warning, "玉魄洗炼", "女娲材料槽位道具已变化，请刷新后重新放入", null);
                return;
            }

            matUid = resolvedMatUid;
            matItemId = resolvedMatItemId;
        }

        await HandleForgeCraftExPinnedOpAsync(
            svc,
            "reroll_yupo_qixi",
            targetContainer,
            targetPos,
            targetUid,
            targetItemId,
            matContainer,
            matPos,
            matUid,
            matItemId,
            omitMaterialSlot,
            null);
    }

    /// <summary>
    /// Needs only a target slot. The material arguments are -1, -1 and null, and the omit flag is
    /// false, unlike the reroll path.
    /// </summary>
    private async System.Threading.Tasks.Task HandleForgeCraftExDecomposeAsync(
        ICharacterService svc,
        string op,
        string targetSlotId)
    {
        if (!TryParseForgeSlotCoords(targetSlotId, out int targetContainer, out int targetPos))
        {
            Feedback.Emit(FeedbackEvent.Warning, "分解", "请先放入要分解的装备或玉魄", null);
            return;
        }

        if (!TryResolvePinnedForgeSlotIdentity(targetContainer, targetPos, out long targetUid, out int targetItemId))
        {
            Feedback.Emit(FeedbackEvent.Warning, "分解", "目标槽位道具已变化，请刷新后重新放入", null);
            return;
        }

        await HandleForgeCraftExPinnedOpAsync(svc, op, targetContainer, targetPos, targetUid, targetItemId, -1, -1, null, null, false, null);
    }
}
