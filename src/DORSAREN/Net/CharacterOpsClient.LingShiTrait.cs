/*
 * Runs one lingshi trait operation ("dianhua", "inlay" or "quench") against the server, after
 * checking locally that the target item and the material slot still hold what the caller expects.
 * Any expected Uid or ItemId the caller left null is filled from the local inventory or worn slot,
 * so the request always carries the identity seen on screen. The session is captured before the
 * request and checked again after it. If the server answers OverwriteRequired, a confirm dialog
 * opens. On confirm, the method calls itself with confirmOverwrite=true and the server's snapshot
 * values. The dialog outcome decides the bool this call returns.
 */
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

namespace DORSAREN.Net;

/// <summary>
/// 灵饰镶嵌 / 点化 / 特性吸取 客户端。
/// P2：特性替换需二次确认 — 先发 confirmOverwrite=false，服务端返回 overwriteRequired + 现有特性；
/// 玩家确认替换后，带 confirmOverwrite=true 重试。
/// </summary>
public static partial class CharacterOpsClient
{
    /// <returns>true 操作成功</returns>
    public static async Task<bool> LingShiTraitOpAsync(string op, int equipPage, int equipSlot,
        int matPage, int matSlot, string equipSource = "bag", int equippedSlotKey = 0,
        long? expectedTargetUid = null, int? expectedTargetItemId = null, long? expectedMatUid = null,
        bool confirmOverwrite = false, string? expectedExistingTraitType = null, int? expectedExistingTraitLevel = null)
    {
        // When Net() yields no client, the call fails at once and sends no request.
        var net = Net();
        if (net == null)
            return false;
        // A null op becomes an empty string, so both the request and the confirm retry carry a
        // non-null value.
        var safeOp = op ?? "";

        // 先就地解析当前选中灵饰 + 吸取材料的 Uid
        var src = string.IsNullOrWhiteSpace(equipSource) ? "bag" : equipSource.Trim().ToLowerInvariant();
        // The source is trimmed and lower-cased, and blank falls back to "bag", so " Bag " is
        // handled as "bag". Any other value skips the target lookup and is sent as given.
        if (src == "bag")
        {
            // 背包模式：按 equipPage/equipSlot 定位目标灵饰
            var target = ClientStore.Instance?.Inventory?.FirstOrDefault(s => s.ItemStorageId == equipPage && s.SlotNumber == equipSlot);
            // Expected values are compared only when the caller supplied them. For example,
            // expectedTargetUid=100 fails if the slot now holds Uid 101, while a null expected
            // value accepts whatever item is there.
            if (target == null || (expectedTargetUid.HasValue && target.Uid != expectedTargetUid.Value) ||
                (expectedTargetItemId.HasValue && target.ItemId != expectedTargetItemId.Value))
            {
                Err("灵饰特性", "目标灵饰或材料格道具已变化，请刷新后重试");
                return false;
            }
            // `??=` keeps caller-supplied values and fills only the missing ones from the slot
            // found.
            expectedTargetUid ??= target.Uid;
            expectedTargetItemId ??= target.ItemId;
        }
        else if (src == "equipped")
        {
            // 已穿戴灵饰：按 equippedSlotKey 查找，仍要校验「就是这一件」（Uid/ItemId 对比 expected）。
            if (!TryLookupLeaderWornLingShi(equippedSlotKey, out var wuid, out var wiid)
                || (expectedTargetUid.HasValue && wuid.HasValue && wuid.Value != expectedTargetUid.Value)
                || (expectedTargetItemId.HasValue && wiid.HasValue && wiid.Value != expectedTargetItemId.Value))
            {
                Err("灵饰特性", "目标灵饰或材料格道具已变化，请刷新后重试");
                return false;
            }
            // The worn lookup may return null Uid or ItemId, so the checks above compare only when
            // both sides have a value.
            expectedTargetUid ??= wuid;
            expectedTargetItemId ??= wiid;

            // 无有效 Uid 时至少需要 ItemId
            if (!expectedTargetUid.HasValue || expectedTargetUid.Value <= 0)
            {
                if (!expectedTargetItemId.HasValue)
                {
                    Err("灵饰特性", "目标灵饰或材料格道具已变化，请刷新后重试");
                    return false;
                }
            }
        }
        // The material is always looked up in the bag by matPage/matSlot, even for worn targets,
        // and only its Uid is compared, not its ItemId.
        var mat = ClientStore.Instance?.Inventory?.FirstOrDefault(s => s.ItemStorageId == matPage && s.SlotNumber == matSlot);
        if (mat == null || (expectedMatUid.HasValue && mat.Uid != expectedMatUid.Value))
        {
            Err("灵饰特性", "目标灵饰或材料格道具已变化，请刷新后重试");
            return false;
        }
        expectedMatUid ??= mat.Uid;
        // The account and token are captured before the await. They are used for the session check
        // after the reply, inside the dialog callback, and by each Apply call.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();

        var req = new LingShiTraitOpRequestDto
        {
            Op = safeOp,
            EquipSource = src,
            EquipPage = equipPage,
            EquipSlot = equipSlot,
            EquippedSlotKey = equippedSlotKey,
            MatPage = matPage,
            MatSlot = matSlot,
            ConfirmOverwrite = confirmOverwrite,
            ExpectedTargetUid = expectedTargetUid,
            ExpectedTargetItemId = expectedTargetItemId,
            ExpectedExistingTraitType = expectedExistingTraitType,
            ExpectedExistingTraitLevel = expectedExistingTraitLevel,
            ExpectedMatUid = expectedMatUid
        };

        var resp = await net.SendRequestAsync<LingShiTraitOpRequestDto, LingShiTraitOpResponseDto>(
            "lingshi_trait_op_request", req, 5000);
        // A session change drops the reply quietly, without any Err message.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
            return false;  // 跨角色串台：响应可能残留上个登录号本地 Dict，丢
        if (resp == null)
        {
            Err("灵饰特性", "网络请求超时，请稍后再试");
            return false;
        }

        // P2：服务端要求确认 → 弹窗问玩家（新/旧特性对比）；镶嵌覆盖旧特性「不返还 钟灵石」
        if (resp.OverwriteRequired)
        {
            // Any op other than "dianhua", including "quench", is labelled as inlay in the dialog
            // text.
            var opName = req.Op == "dianhua" ? "点化" : "镶嵌";
            // 类型映射回显示名
            var existType = ItemInstanceTooltip.NormalizeZlsTraitType(resp.ExistingTraitType ?? "");
            // A non-blank server Reason replaces the built comparison message entirely.
            var msg = !string.IsNullOrWhiteSpace(resp.Reason)
                ? resp.Reason
                : $"{opName}将覆盖现有【{existType} {resp.ExistingTraitLevel}级】特性且不返还钟灵石，是否继续？";

            // The TaskCompletionSource links the dialog callbacks to this awaiting call. This call
            // finishes only after confirm, cancel, or a failed dialog.
            var tcs = new TaskCompletionSource<bool>();
            // The retry uses what the server reported in this reply, not the caller's original
            // expected values, and copies them into locals for the closure.
            var snapTargetUid = resp.TargetUid;
            var snapTargetItemId = resp.TargetItemId;
            var snapExistType = resp.ExistingTraitType ?? "";
            var snapExistLv = resp.ExistingTraitLevel;
            var snapMatUid = resp.MatUid;
            var dlg = UI.OfficialKit.OfficialModalHelper.ShowConfirm("覆盖确认", msg,
                async () =>
                {
                    // The login may change while the dialog is open, so confirming after that
                    // retries nothing and returns false.
                    if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
                    {
                        tcs.TrySetResult(false);
                        return;
                    }
                    // 玩家确认了 → 确认覆盖重试；带本次回传快照，防确认期间换装把 expected 判为过期
                    var retried = await LingShiTraitOpAsync(safeOp, equipPage, equipSlot, matPage, matSlot,
                        equipSource, equippedSlotKey,
                        snapTargetUid, snapTargetItemId, snapMatUid,
                        confirmOverwrite: true,
                        expectedExistingTraitType: snapExistType, expectedExistingTraitLevel: snapExistLv);
                    // The retry's bool becomes the result of this outer call.
                    tcs.TrySetResult(retried);
                },
                () => tcs.TrySetResult(false));
            if (dlg == null) tcs.TrySetResult(false);
            return await tcs.Task;
        }

        if (resp.Success)
        {
            // Each part is applied only when the reply includes it, tied to the captured session.
            if (resp.Inventory != null) StateApplier.ApplyInventory(resp.Inventory, reqAcc, reqTok);
            if (resp.Wallet != null) StateApplier.ApplyWallet(resp.Wallet, reqAcc, reqTok);
            if (resp.Character != null) StateApplier.ApplyCharacter(resp.Character, reqAcc, reqTok);

            var resultTrait = ItemInstanceTooltip.NormalizeZlsTraitType(resp.ResultTraitType ?? "");
            // The trait text falls back to the plain word when the normalized type is empty or the
            // level is 0 or less. A non-empty type with level 3 gives the bracketed "3级" form.
            var traitText = !string.IsNullOrEmpty(resultTrait) && resp.ResultTraitLevel > 0
                ? $"【{resultTrait} {resp.ResultTraitLevel}级】"
                : "特性";
            // The cost suffix appears if either silver or stamina is above zero, and shows both
            // values.
            var costText = resp.CostSilver > 0 || resp.CostStamina > 0
                ? $"（消耗银两 {ClassicColorRules.MoneyText(resp.CostSilver)}、体力 {resp.CostStamina}）"
                : "";
            // This switch uses the raw op, so a null op takes the default branch.
            var opTitle = op switch { "dianhua" => "点化成功", "inlay" => "镶嵌成功", "quench" => "吸取成功", _ => "操作成功" };
            var opMsg = op switch
            {
                "dianhua" => $"点化成功，获得{traitText}{costText}",
                "inlay" => $"已成功镶嵌{traitText}{costText}",
                "quench" => $"吸取成功，获得{traitText}钟灵石{costText}",
                _ => $"操作成功{costText}"
            };
            Ok(opTitle, opMsg, op == "inlay" ? "灵饰穿戴" : "鉴定");
            return true;
        }

        // Without a server Reason, a generic failure text is shown.
        Err("灵饰特性", resp.Reason ?? "操作失败");
        return false;
    }

}
