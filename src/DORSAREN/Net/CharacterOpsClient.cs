/*
 * Sends character and party operations to the server through NetworkAutoload and writes the
 * replies into client state. Most methods share one shape: take the first stored character as
 * leader and get an open connection from Net(). They then record the session, await a typed
 * request, drop the reply if the session has changed, apply the returned character through
 * StateApplier and emit feedback. Leader switching and member swapping share an in-flight flag, so
 * only one reorder runs at a time. They also share one pending-swap record per account and token,
 * which is resent before any new reorder request.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Serialization;

namespace DORSAREN.Net
{
    /// <summary>
    /// 角色 / 队伍操作客户端：等级 · 经验 · 点力量 · 队长切换 · 后续队列仙童等同类。
    /// 请求 DTO 都在 Network.Dto.Game；路由 type 字符串与 ServerHost 一致。
    /// </summary>
    public static partial class CharacterOpsClient
    {
        /// <summary>队序换队长 · 换队伍换位 · 串行化；原生单线程采用进程内同步门。</summary>
        private static int _partyOrderOpInFlight;

        /// <summary>
        /// Account and token that own _pendingSwapParty; when a call arrives with a different pair,
        /// the record is reset so a swap from one login is not resent under another.
        /// </summary>
        private static long _pendingSwapPartyAcc;
        private static string _pendingSwapPartyTok;
        /// <summary>
        /// The single unconfirmed swap, or null when none is waiting; it is read and written only
        /// while holding _swapPartyRetrySync.
        /// </summary>
        private static PendingSwapPartyRecord? _pendingSwapParty;

        /// <summary>批量表格换位 / 终极上阵后续易丢包 · 缓冲对列仅允许一笔未确认指令排队(§后续队列)。</summary>

        private static long? _pendingMoveItemAcc;
        private static string _pendingMoveItemTok;

        /// <summary>灵石书固定 templateId · 同 ServerHost.LINGSHI_BOOK_ID(§0 NO-RETROFIT 不 projection 到客)。</summary>
        private const int LINGSHI_BOOK_ID = 14003;

        private const int ANCIENT_FORGE_ID = 14018;
        private static long? _pendingForgeEquipAcc; private static string _pendingForgeEquipTok;
        private static long? _pendingGemSynthAcc; private static string _pendingGemSynthTok;
        private static long? _pendingGemInlayAcc; private static string _pendingGemInlayTok;
        private static long? _pendingYuPoQixiAcc; private static string _pendingYuPoQixiTok;
        private static long? _pendingRepairEquipAcc; private static string _pendingRepairEquipTok;

        /// <summary>
        /// The leader is simply the first entry of ClientStore.Characters; null when the store is
        /// missing or empty, which most callers turn into a "无角色" toast.
        /// </summary>
        private static long? LeaderId()
        {
            var store = ClientStore.Instance;
            if (store?.Characters is { Count: > 0 }) return store.Characters[0].Id;
            return null;
        }

        /// <summary>
        /// All three helpers skip null or empty messages, so Err(title, resp?.Reason) with no
        /// reason emits nothing at all.
        /// </summary>
        private static void Ok(string title, string msg, string sound = null) { if (!string.IsNullOrEmpty(msg)) Feedback.Emit(FeedbackEvent.Success, title, msg, sound); }
        private static void Err(string title, string msg, string sound = null) { if (!string.IsNullOrEmpty(msg)) Feedback.Emit(FeedbackEvent.Fail, title, msg, sound); }
        private static void Toast(string title, string msg) { if (!string.IsNullOrEmpty(msg)) Feedback.Emit(FeedbackEvent.Notify, title, msg, null); }

        /// <summary>
        /// Returns null unless an open connection exists; when the connection is closed, each call
        /// re-triggers EnsureReconnect before toasting, and callers abort before recording a
        /// session.
        /// </summary>
        private static NetworkAutoload Net()
        {
            var net = NetworkAutoload.Instance;
            if (net == null) { Toast("操作失败", "网络未就绪"); return null; }
            if (!net.IsOpen)
            {
                // 维持每次 toast 时重触发重连(防永久停死)。
                net.EnsureReconnect();
                Toast("未连接服务器", "正在自动重连,请稍后再试"); return null;
            }
            return net;
        }

        /// <summary>
        /// Unlike the other leader operations, a missing leader is not rejected here: the id falls
        /// back to 0 and targetAccountId is passed through unchanged.
        /// </summary>
        public static async Task GainExpAsync(long amount, long targetAccountId = 0)
        {
            var leaderId = LeaderId().GetValueOrDefault();
            var net = Net(); if (net == null) return;
            // The session is taken before the await so the reply can be matched against it
            // afterwards.
            var sess = StateApplier.CaptureCurrentSession();
            var resp = await net.SendRequestAsync<GainExpRequestDto, GainExpResponseDto>(
                "gain_exp_request",
                new GainExpRequestDto { CharacterId = leaderId, Amount = amount, TargetAccountId = targetAccountId });
            // 代际已换 → 本次 await 的响应属旧账号,丢弃。
            if (!StateApplier.IsCurrentSession(sess.accountId, sess.sessionToken)) return;
            // A null response and Success=false both end in the same generic toast; with a
            // Character the message reads like "经验 120/300", plus a suffix when CanLevelUp is set.
            if (resp != null && resp.Success)
            {
                // 升级字段整块替换:仅当服务端回包带 Character 时才应用(穷尽同步 SSOT)
                if (resp.Character != null) StateApplier.ApplyCharacter(resp.Character, sess.accountId, sess.sessionToken);
                Ok("加经验", resp.Character == null ? "已发目标账号队长" : $"经验 {resp.CurrentExp}/{resp.MaxExp}{(resp.CanLevelUp ? " · 可升级!" : "")}", "升级");
            }
            else Toast("加经验", "失败(看控制台)");
        }

        public static async Task LevelUpAsync()
        {
            var leaderId = LeaderId();
            if (leaderId == null) { Toast("升级", "无角色"); return; }
            var net = Net(); if (net == null) return;
            var sess = StateApplier.CaptureCurrentSession();
            var resp = await net.SendRequestAsync<LevelUpRequestDto, LevelUpResponseDto>(
                "level_up_request", new LevelUpRequestDto { CharacterId = leaderId.Value });
            if (!StateApplier.IsCurrentSession(sess.accountId, sess.sessionToken)) return;
            // Success is judged by LeveledUp, not a Success flag; otherwise the server's Reason is
            // shown if it has one.
            if (resp != null && resp.LeveledUp)
            {
                StateApplier.ApplyCharacter(resp.Character, sess.accountId, sess.sessionToken);
                LevelUpFx.Play();   // 升级全屏"恭喜升级"特效
                // MaxHp shows 0 when the reply lacks Character or Derived.
                Ok("升级成功", $"Lv{resp.Level} · 最大气血 {resp.Character?.Derived?.MaxHp ?? 0}", "升级");
            }
            else Err("升级", resp?.Reason);
        }

        /// <summary>DEBUG 直升 N 级(services 强管线 · 不扣经验 · 走 add-attr 同款)。</summary>
        public static async Task ForceLevelUpAsync(int levels)
        {
            var leaderId = LeaderId();
            if (leaderId == null) { Toast("升级", "无角色"); return; }
            var net = Net(); if (net == null) return;
            var sess2 = StateApplier.CaptureCurrentSession();
            // Same route and DTO as LevelUpAsync, but with Levels and NoExpCost set; a three-level
            // jump from Lv10 reads "+3级 → Lv13".
            var resp = await net.SendRequestAsync<LevelUpRequestDto, LevelUpResponseDto>(
                "level_up_request",
                new LevelUpRequestDto { CharacterId = leaderId.Value, Levels = levels, NoExpCost = true });
            if (!StateApplier.IsCurrentSession(sess2.accountId, sess2.sessionToken)) return;
            if (resp != null && resp.LeveledUp)
            {
                StateApplier.ApplyCharacter(resp.Character, sess2.accountId, sess2.sessionToken);
                LevelUpFx.Play();   // DEBUG 直升同款全屏特效
                Ok("升级成功", $"+{resp.LeveledCount}级 → Lv{resp.Level} · 最大气血 {resp.Character?.Derived?.MaxHp ?? 0}", "升级");
            }
            else Err("升级", resp?.Reason);
        }

        /// <summary>
        /// All five point deltas default to 0, so callers pass only the attributes they change; the
        /// request goes for the current leader.
        /// </summary>
        public static async Task AddAttrAsync(int con = 0, int mana = 0, int str = 0, int end = 0, int agi = 0)
        {
            var leaderId = LeaderId();
            if (leaderId == null) { Toast("加点", "无角色"); return; }
            var net = Net(); if (net == null) return;
            var sess = StateApplier.CaptureCurrentSession();
            // On success the whole returned character replaces the local one, and FreePoints is
            // shown as the remaining potential.
            var resp = await net.SendRequestAsync<AddAttrPointRequestDto, AddAttrPointResponseDto>(
                "add_attr_point_request",
                new AddAttrPointRequestDto { CharacterId = leaderId.Value, Constitution = con, Mana = mana, Strength = str, Endurance = end, Agility = agi });
            if (!StateApplier.IsCurrentSession(sess.accountId, sess.sessionToken)) return;
            if (resp != null && resp.Success)
            {
                StateApplier.ApplyCharacter(resp.Character, sess.accountId, sess.sessionToken);
                Ok("加点成功", $"体质 {resp.Character?.Stats?.Constitution ?? 0} · 最大气血 {resp.Character?.Derived?.MaxHp ?? 0} · 剩余潜力 {resp.FreePoints}", "加点");
            }
            else Err("加点", resp?.Reason);
        }

        /// <summary>
        /// 加点面板"最终 归拢":
        /// 调服务端只读预览通道(preview_attr_point_request),服务端跑与 AddAttrAsync 一字不差的
        /// 校验+加点+派生链(不扣费/不落库),把"加点后的预期战斗属性"连同 requestSeq 一起回传,
        /// 供 AttrPanelBridge.OnPreviewReplied 覆盖居中 10 行(红绿标"往上涨")。
        /// 本方法本身不抛错：网络失败/未连接一律构造一个 Success=false 且带原 requestSeq 的
        /// 响应返回,由 Bridge.OnPreviewReplied 据此执行"回落静态预览(还原绿框原始值)"。
        /// </summary>
        public static async Task<PreviewCharacterAttrResponseDto> PreviewAttrAsync(long characterId, int con, int mana, int str, int end, int agi, long requestSeq)
        {
            // Checks the connection directly instead of calling Net(), so a preview never toasts
            // or triggers a reconnect; the failure reply echoes requestSeq and characterId so the
            // caller can match it to its latest request.
            var net = NetworkAutoload.Instance;
            if (net == null || !net.IsOpen)
                return new PreviewCharacterAttrResponseDto { Success = false, RequestSeq = requestSeq, CharacterId = characterId, Reason = "未连接服务器" };
            try
            {
                // Whatever SendRequestAsync returns, including null, is handed to the caller
                // unchanged.
                return await net.SendRequestAsync<PreviewCharacterAttrRequestDto, PreviewCharacterAttrResponseDto>(
                    "preview_attr_point_request",
                    new PreviewCharacterAttrRequestDto { CharacterId = characterId, Constitution = con, Mana = mana, Strength = str, Endurance = end, Agility = agi, RequestSeq = requestSeq });
            }
            catch (Exception ex)
            {
                // Exceptions become a failed response carrying the exception message, so this
                // method does not throw from the send.
                return new PreviewCharacterAttrResponseDto { Success = false, RequestSeq = requestSeq, CharacterId = characterId, Reason = ex.Message };
            }
        }

        /// <summary>改名(粘贴建) · 成功返回 true(调用方才 dismiss 面板)。</summary>
        public static async Task<bool> RenameAsync(string newName)
        {
            // Every failure path returns false, including a stale session, so the caller keeps its
            // panel open.
            var leaderId = LeaderId();
            if (leaderId == null) { Toast("改名", "无角色"); return false; }
            var net = Net(); if (net == null) return false;
            var sess3 = StateApplier.CaptureCurrentSession();
            var resp = await net.SendRequestAsync<RenameRequestDto, RenameResponseDto>(
                "rename_request", new RenameRequestDto { CharacterId = leaderId.Value, NewName = newName });
            if (!StateApplier.IsCurrentSession(sess3.accountId, sess3.sessionToken)) return false;
            if (resp != null && resp.Success)
            {
                StateApplier.ApplyCharacter(resp.Character, sess3.accountId, sess3.sessionToken);
                // The displayed name prefers the server's stored name and falls back to the
                // requested one.
                Ok("改名成功", resp.Character?.Name ?? newName, "改名");
                return true;
            }
            Err("改名", resp?.Reason);
            return false;
        }

        /// <summary>开发者快捷(DEBUG):塞测试装备。服务端强管线造一件强神兵(services really run) → 穿上战力真跳变。</summary>
        public static async Task EquipTestItemAsync()
        {
            var leaderId = LeaderId();
            if (leaderId == null) { Toast("塞测试装备", "无角色"); return; }
            var net = Net(); if (net == null) return;
            var sess = StateApplier.CaptureCurrentSession();
            var resp = await net.SendRequestAsync<EquipTestItemRequestDto, EquipTestItemResponseDto>(
                "equip_test_item_request", new EquipTestItemRequestDto { CharacterId = leaderId.Value });
            if (!StateApplier.IsCurrentSession(sess.accountId, sess.sessionToken)) return;
            if (resp != null && resp.Success)
            {
                StateApplier.ApplyCharacter(resp.Character, sess.accountId, sess.sessionToken);
                // Success is reported with a neutral Toast rather than Ok, showing damage and max
                // HP after the item is worn.
                Toast("塞测试装备", $"穿测试神兵 · 伤害 {resp.Character?.Derived?.Damage ?? 0} · 最大气血 {resp.Character?.Derived?.MaxHp ?? 0}(应跳变)");
            }
            else Err("塞测试装备", resp?.Reason);
        }

        /// <summary>队伍换位 / 切换队长进行中 · true 时拖拽回调必须忽略(防重叠覆盖排序)。</summary>
        public static bool IsPartyOrderOpInFlight => Volatile.Read(ref _partyOrderOpInFlight) != 0;

        /// <summary>
        /// Compares ClientStore's current AccountId (null read as 0) and token with ordinal
        /// equality; the reorder methods record their session by the same null-to-0 rule, so the
        /// two stay comparable.
        /// </summary>
        private static bool IsSameAuthSession(long accountId, string sessionToken)
        {
            var store = ClientStore.Instance;
            return store != null
                   && (store.AccountId ?? 0L) == accountId
                   && string.Equals(store.SessionToken, sessionToken, StringComparison.Ordinal);
        }

        /// <summary>队列仙童切换队长(竖箭头收口)· 成功回包仅传权威 <c>orderedCharacterIds</c> · 客就地 <see cref="StateApplier.ReorderCharacters"/> + <see cref="PartyManager.SyncOrderFromCharacterIds"/>。</summary>
        public static async Task SwitchLeaderAsync(long newLeaderId)
        {
            // The connection check comes before the flag is claimed; if another reorder holds the
            // flag, this request is dropped with only a debug log.
            var net = Net();
            if (net == null) return;
            if (Interlocked.CompareExchange(ref _partyOrderOpInFlight, 1, 0) != 0)
            {
                GameLog.D($"[CharacterOpsClient] 切队长忽略重入 newLeader={newLeaderId}");
                return;
            }

            // Session is read straight from ClientStore to match IsSameAuthSession rather than
            // StateApplier's capture.
            var sessAccount = ClientStore.Instance?.AccountId ?? 0L;
            var sessToken = ClientStore.Instance?.SessionToken;
            try
            {
                // Null ignore bounds mean any pending swap is resent first; if that drain times
                // out or the session changes, the leader switch is not sent.
                if (!await DrainPendingSwapPartyAsync(net, sessAccount, sessToken, null, null, "切换队长"))
                    return;

                // Times only the network round trip; it is logged with the apply time at the end.
                var swNet = System.Diagnostics.Stopwatch.StartNew();
                // Raw request with an 8000 ms limit; a null result means no reply arrived in time.
                var gm = await net.SendRequestRawAsync<SwitchLeaderRequestDto>("switch_leader_request",
                    new SwitchLeaderRequestDto { CharacterId = newLeaderId }, 8000);
                swNet.Stop();
                var netMs = swNet.ElapsedMilliseconds;   // 客户端从发送到收包的纯网络往返
                if (!IsSameAuthSession(sessAccount, sessToken)) return;

                if (gm == null)
                {
                    // 超时可能是服务端限流时静默丢包(不回 error 包):连接仍在时原地重发一次同 type 做权威收敛;
                    // 仍无回包则保留当前排序并提示,仅在真正掉线时才触发重连。
                    GameLog.W($"[CharacterOpsClient] 切队长请求超时 newLeader={newLeaderId} netOpen={net.IsOpen}，尝试权威收敛");
                    // At most one resend, and only while the connection is open; a second null
                    // restores the order from the store and reconnects only when the connection is
                    // closed.
                    if (net.IsOpen)
                    {
                        gm = await net.SendRequestRawAsync<SwitchLeaderRequestDto>("switch_leader_request",
                        new SwitchLeaderRequestDto { CharacterId = newLeaderId }, 8000);
                        if (!IsSameAuthSession(sessAccount, sessToken)) return;
                    }
                    if (gm == null)
                    {
                        PartyManager.Instance?.SyncOrderFromStore();
                        if (!net.IsOpen) net.EnsureReconnect();
                        Toast("切换队长", "切换队长超时，已保持当前状态，请稍后重试");
                        return;
                    }
                }

                // An error packet restores the stored order and shows the server message, or a
                // default one when it is empty.
                if (NetworkAutoload.TryParseError(gm, out _, out var errMsg))
                {
                    PartyManager.Instance?.SyncOrderFromStore();
                    Err("切换队长", string.IsNullOrEmpty(errMsg) ? "切换队长失败" : errMsg);
                    return;
                }

                var resp = NetworkSerializer.DeserializePayload<SwitchLeaderResponseDto>(gm.Payload);
                var swApply = System.Diagnostics.Stopwatch.StartNew();   // 只测本机主线程收尾 · 不含网络
                // The server's ordered ids are applied to both StateApplier and PartyManager; no
                // success message is shown, and any failure restores the stored order.
                if (resp != null && resp.Success)
                {
                    var ids = resp.OrderedCharacterIds ?? Array.Empty<long>();
                    GameLog.D($"[CharacterOpsClient] 切队长收包 · newLeader={resp.LeaderCharacterId} · 服务端返回新序=[{string.Join(",", ids)}]");
                    StateApplier.ReorderCharacters(ids);
                    PartyManager.Instance?.SyncOrderFromCharacterIds(ids);
                    // 反馈条一条统一收口 · 成功仅就地换序 · 不再提示成功。
                }
                else
                {
                    PartyManager.Instance?.SyncOrderFromStore();
                    Err("切换队长", resp?.Reason ?? "切换队长失败");
                }
                // Early returns above skip this perf log, so it appears only after a parsed reply.
                swApply.Stop();
                GameLog.D($"[Perf·切队长] 网络往返={netMs}ms(主线程空闲) · 同步扇出={swApply.ElapsedMilliseconds}ms(主线程冻)");
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, so the flag cannot
                // stay set.
                Interlocked.Exchange(ref _partyOrderOpInFlight, 0);
            }
        }

        /// <summary>DEBUG 发任意角色(models.js 预制 · 服务端 buildProject 强管线正常造英雄)· GM 接口。targetAccountId>0 则写目标账号(魔界GM发角色给玩家)。</summary>
        public static async Task GrantCharacterAsync(string model, int level, long targetAccountId = 0)
        {
            // When the reply has no Character, nothing is applied and the toast says the character
            // went to the target account.
            var net = Net(); if (net == null) return;
            var sess = StateApplier.CaptureCurrentSession();
            var resp = await net.SendRequestAsync<GrantCharacterRequestDto, GrantCharacterResponseDto>(
                "grant_character_request",
                new GrantCharacterRequestDto { Model = model, Level = level, TargetAccountId = targetAccountId });
            if (!StateApplier.IsCurrentSession(sess.accountId, sess.sessionToken)) return;
            if (resp != null && resp.Success)
            {
                if (resp.Character != null) StateApplier.ApplyCharacter(resp.Character, sess.accountId, sess.sessionToken);
                Toast("获得角色", resp.Character != null ? $"{model} Lv{level} 已获得" : $"{model} Lv{level} 已发目标账号");
            }   // 资源总线 assign 的角色下发是自己账号队伍变化要 Apply(回放广播同收)
            else Err("获得角色", resp?.Reason);
        }

        /// <summary>
        /// MinCharId and MaxCharId hold the pair in normalized order for matching retries
        /// regardless of argument order; OrigA and OrigB keep the caller's order for the resend;
        /// RequestId is sent again unchanged.
        /// </summary>
        private readonly record struct PendingSwapPartyRecord(
            long MinCharId,
            long MaxCharId,
            long OrigA,
            long OrigB,
            string RequestId);

        /// <summary>
        /// Callers must hold _swapPartyRetrySync. A different account or token takes over ownership
        /// and drops the record; for example, a record made under account 5 is discarded once
        /// account 6 calls.
        /// </summary>
        private static void EnsurePendingSwapPartySessionLocked(long acc, string tok)
        {
            if (_pendingSwapPartyAcc != acc || !string.Equals(_pendingSwapPartyTok, tok, StringComparison.Ordinal))
            {
                _pendingSwapPartyAcc = acc;
                _pendingSwapPartyTok = tok;
                _pendingSwapParty = null;
            }
        }

        /// <summary>
        /// Reading can therefore clear a record left by a previous session.
        /// </summary>
        private static PendingSwapPartyRecord? PeekPendingSwapParty(long acc, string tok)
        {
            lock (_swapPartyRetrySync)
            {
                EnsurePendingSwapPartySessionLocked(acc, tok);
                return _pendingSwapParty;
            }
        }

        /// <summary>
        /// An explicit id, trimmed, overwrites the record. Otherwise the prior id is reused for the
        /// same pair, so swap (7,3) after a timed-out (3,7) gives min 3 and max 7 and the same id.
        /// Any other pair gets a fresh 32-hex-digit GUID that replaces the old record.
        /// </summary>
        private static string ResolvePendingSwapPartyRequestId(long acc, string tok, long idA, long idB, string explicitRequestId)
        {
            var minId = Math.Min(idA, idB);
            var maxId = Math.Max(idA, idB);
            lock (_swapPartyRetrySync)
            {
                EnsurePendingSwapPartySessionLocked(acc, tok);
                if (!string.IsNullOrWhiteSpace(explicitRequestId))
                {
                    var explicitId = explicitRequestId.Trim();
                    _pendingSwapParty = new PendingSwapPartyRecord(minId, maxId, idA, idB, explicitId);
                    return explicitId;
                }
                if (_pendingSwapParty is { } prior
                    && prior.MinCharId == minId
                    && prior.MaxCharId == maxId
                    && !string.IsNullOrEmpty(prior.RequestId))
                    return prior.RequestId;
                var newId = Guid.NewGuid().ToString("N");
                _pendingSwapParty = new PendingSwapPartyRecord(minId, maxId, idA, idB, newId);
                return newId;
            }
        }

        /// <summary>
        /// Clears only when both the session and the request id match, so a reply for an older id
        /// cannot drop a newer pair's record; unlike Peek, a session mismatch leaves the fields
        /// untouched.
        /// </summary>
        private static void ClearPendingSwapPartyRequestId(long acc, string tok, string reqId)
        {
            lock (_swapPartyRetrySync)
            {
                if (_pendingSwapPartyAcc != acc || !string.Equals(_pendingSwapPartyTok, tok, StringComparison.Ordinal))
                    return;
                if (_pendingSwapParty is { } prior && string.Equals(prior.RequestId, reqId, StringComparison.Ordinal))
                    _pendingSwapParty = null;
            }
        }

        /// <summary>
        /// 新指令发出前先补发上一笔未确认交换（缓冲对列语义）。返回 false 表示排空超时/掉线，当前新单不得发送。
        /// </summary>
        private static async Task<bool> DrainPendingSwapPartyAsync(
            NetworkAutoload net,
            long sessionAccountId,
            string sessionToken,
            long? ignoreMinCharId,
            long? ignoreMaxCharId,
            string toastTitle)
        {
            // Nothing pending lets the new request go ahead immediately.
            var pend0 = PeekPendingSwapParty(sessionAccountId, sessionToken);
            if (pend0 is not { } priorSwap)
                return true;
            // If the pending swap is the same pair as the new swap, it is not resent here; the new
            // send reuses its id through ResolvePendingSwapPartyRequestId.
            if (ignoreMinCharId is { } iMin && ignoreMaxCharId is { } iMax
                && priorSwap.MinCharId == iMin && priorSwap.MaxCharId == iMax)
                return true;

            // Resends with the original A/B order and the stored request id.
            var gmPrior = await net.SendRequestRawAsync<SwapPartyMembersRequestDto>(
                "swap_party_members_request",
                new SwapPartyMembersRequestDto
                {
                    CharacterIdA = priorSwap.OrigA,
                    CharacterIdB = priorSwap.OrigB,
                    RequestId = priorSwap.RequestId
                }, 8000);
            // After a session change the record is cleared and the new request is refused.
            if (!IsSameAuthSession(sessionAccountId, sessionToken))
            {
                ClearPendingSwapPartyRequestId(sessionAccountId, sessionToken, priorSwap.RequestId);
                return false;
            }
            // On timeout the record stays, so the next reorder tries it again; the stored order is
            // restored and a reconnect starts only if the connection closed.
            if (gmPrior == null)
            {
                PartyManager.Instance?.SyncOrderFromStore();
                if (!net.IsOpen) net.EnsureReconnect();
                Toast(toastTitle, "上一笔队伍换位超时未确认，请稍后重试");
                return false;
            }
            // Any reply, error or not, counts as confirmation, so the record is cleared before the
            // payload is read.
            ClearPendingSwapPartyRequestId(sessionAccountId, sessionToken, priorSwap.RequestId);

            // Applies the server order on success and the stored order otherwise; both cases
            // return true so the new operation proceeds.
            if (!NetworkAutoload.TryParseError(gmPrior, out _, out _))
            {
                var priFinal = NetworkSerializer.DeserializePayload<SwapPartyMembersResponseDto>(gmPrior.Payload);
                if (priFinal != null && priFinal.Success)
                {
                    var ordFinal = priFinal.OrderedCharacterIds ?? Array.Empty<long>();
                    StateApplier.ReorderCharacters(ordFinal);
                    PartyManager.Instance?.SyncOrderFromCharacterIds(ordFinal);
                }
                else
                    PartyManager.Instance?.SyncOrderFromStore();
            }
            else
                PartyManager.Instance?.SyncOrderFromStore();

            return true;
        }

        /// <summary>队伍换位 · requestId 缺省按 min/max 角色对复用(DEBUG 秒试不返回旧换位排序)。</summary>
        public static async Task SwapPartyMembersAsync(long idA, long idB, string requestId = null)
        {
            // Uses the same in-flight gate as SwitchLeaderAsync, so a swap and a leader switch
            // never overlap.
            var net = Net();
            if (net == null) return;
            if (Interlocked.CompareExchange(ref _partyOrderOpInFlight, 1, 0) != 0)
            {
                GameLog.D($"[CharacterOpsClient] 队伍换位忽略重入 {idA}<->{idB}");
                return;
            }

            var sessAccount = ClientStore.Instance?.AccountId ?? 0L;
            var sessToken = ClientStore.Instance?.SessionToken;
            // The normalized pair is given to the drain so the same pair is not sent twice in a
            // row.
            var minId = Math.Min(idA, idB);
            var maxId = Math.Max(idA, idB);
            try
            {
                if (!await DrainPendingSwapPartyAsync(net, sessAccount, sessToken, minId, maxId, "队伍换位"))
                    return;

                // Resolved after the drain, because the drain may already have cleared an older
                // record.
                var resolvedReqId = ResolvePendingSwapPartyRequestId(sessAccount, sessToken, idA, idB, requestId);
                var gm = await net.SendRequestRawAsync<SwapPartyMembersRequestDto>("swap_party_members_request",
                    new SwapPartyMembersRequestDto
                    {
                        CharacterIdA = idA,
                        CharacterIdB = idB,
                        RequestId = resolvedReqId
                    }, 8000);
                // Session changed: the record is dropped and neither the store nor PartyManager is
                // touched.
                if (!IsSameAuthSession(sessAccount, sessToken))
                {
                    ClearPendingSwapPartyRequestId(sessAccount, sessToken, resolvedReqId);
                    return;
                }
                // The record stays pending after a timeout; a later swap of the same pair reuses
                // its id, and any other reorder resends it first.
                if (gm == null)
                {
                    PartyManager.Instance?.SyncOrderFromStore();
                    if (!net.IsOpen) net.EnsureReconnect();
                    Toast("队伍换位", "队伍换位超时，已保持当前状态，请稍后重试");
                    return;
                }

                // A reply arrived, so the record is cleared before its content is checked.
                ClearPendingSwapPartyRequestId(sessAccount, sessToken, resolvedReqId);

                if (NetworkAutoload.TryParseError(gm, out _, out var errMsg))
                {
                    PartyManager.Instance?.SyncOrderFromStore();
                    Err("队伍换位", string.IsNullOrEmpty(errMsg) ? "队伍换位失败" : errMsg);
                    return;
                }
                var resp = NetworkSerializer.DeserializePayload<SwapPartyMembersResponseDto>(gm.Payload);
                // Unlike a leader switch, a successful swap also shows a success message.
                if (resp != null && resp.Success)
                {
                    var ids = resp.OrderedCharacterIds ?? Array.Empty<long>();
                    StateApplier.ReorderCharacters(ids);
                    PartyManager.Instance?.SyncOrderFromCharacterIds(ids);
                    Ok("队伍换位", "已换位", "切换");
                }
                else
                {
                    PartyManager.Instance?.SyncOrderFromStore();
                    Err("队伍换位", resp?.Reason ?? "队伍换位失败");
                }
            }
            finally
            {
                Interlocked.Exchange(ref _partyOrderOpInFlight, 0);
            }
        }
    }
}
