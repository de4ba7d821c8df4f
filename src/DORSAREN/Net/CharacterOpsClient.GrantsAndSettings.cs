/*
 * Each method sends one character, wallet, inventory, life-skill or settings write to the server
 * through the client returned by Net(), then applies the reply to local state. Most methods
 * capture the current account and token before sending and check them again after the await. If
 * the session changed in the meantime, the reply is dropped, and the captured pair is passed into
 * every StateApplier call. On success, results go to StateApplier or ClientStore and a toast is
 * shown through Ok or Toast; on failure, Err shows the server's Reason. DescribeItemAsync and
 * GetGrantableItemIdsAsync skip the session check and hand the raw response back to the caller.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

namespace DORSAREN.Net;

/// <summary>
/// 角色 / 钱包 / 背包的写操作 RPC + 应用——生活技能 / 阵法 / 资源 / 重置 / 穿戴 …
///
/// 每个写操作都是
///   1. SendRequestAsync
///   2. 会话仍有效时应用服务端返回（StateApplier.Apply*）
///   3. Toast / 错误提示
/// 三步组合；业务方写 1 行调用就好。
/// </summary>
public static partial class CharacterOpsClient
{
    /// <summary>
    /// get_character_full_request：按 characterId 拉单角色全量并应用到本地；失败只记日志。
    /// </summary>
    public static async Task GetCharacterFullAsync(long id)
    {
        // When Net() yields null, the method returns at once with no log or toast, so callers
        // cannot tell this apart from a dropped reply.
        var NET = Net();
        if (NET == null) return;
        // The pair is captured before the await so the later check compares against the session
        // that actually issued the request, not whatever is current when the reply arrives.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<GetCharacterFullRequestDto, GetCharacterFullResponseDto>(
            "get_character_full_request",
            new GetCharacterFullRequestDto { CharacterId = id });
        // A reply that arrives after the account or token has changed is discarded silently. This
        // keeps one session's character from being written into another session's cache.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        if (r != null && r.Success)
        {
            // The captured account and token are passed on so the applier receives the same
            // session identity that was checked above.
            StateApplier.ApplyCharacter(r.Character, reqAcc, reqTok);
            return;
        }
        // This covers both a null response and Success false. When r is null, r?.Reason makes the
        // reason part of the log empty.
        GameLog.D($"[CharacterOpsClient] 拉角色全量失败 cid={id} · {r?.Reason}");
    }

    /// <summary>get_character_full_request：只取回成功的响应、不应用；调用方核会话后自行应用。</summary>
    private static async Task<GetCharacterFullResponseDto?> RequestCharacterContextAsync(long characterId)
    {
        // There is no session capture here. A caller that applies the result must capture and
        // check the session itself, around this await.
        var net = Net();
        if (net == null) return null;
        var r = await net.SendRequestAsync<GetCharacterFullRequestDto, GetCharacterFullResponseDto>(
            "get_character_full_request",
            new GetCharacterFullRequestDto { CharacterId = characterId });
        // Only a successful response is returned. A missing client, a null reply and Success false
        // all come back as null, so the caller cannot tell which one happened.
        if (r != null && r.Success) return r;
        GameLog.D($"[CharacterOpsClient] 拉角色上下文失败 cid={characterId} · {r?.Reason}");
        return null;
    }

    /// <summary>
    /// save_official_wardrobe_request：服务端持久化锦衣穿搭（覆盖式）。
    /// 服务端返回的 character 覆写本地 ApplyCharacter。
    /// 返回 true == 服务端确认成功；false == 出错提示已发。
    /// </summary>
    public static Task<bool> SaveOfficialWardrobeAsync(long characterId, string selectionJson)
        => SaveOfficialWardrobeAsync(characterId, selectionJson, mergeFields: false);

    /// <summary>
    /// 锦衣穿搭 merge 版 —— mergeFields=true 时请求服务端合并 selectionJson 中的字段；false 时覆盖式。
    /// selectionJson 为 null 时发送 "{}"。
    /// </summary>
    public static async Task<bool> SaveOfficialWardrobeAsync(long characterId, string selectionJson, bool mergeFields)
    {
        // This overload does the work; the two-argument form forwards here with mergeFields false,
        // which means overwrite.
        var NET = Net();
        if (NET == null) return false;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<SaveOfficialWardrobeRequestDto, SaveOfficialWardrobeResponseDto>(
            "save_official_wardrobe_request",
            new SaveOfficialWardrobeRequestDto
            {
                CharacterId = characterId,
                SelectionJson = selectionJson ?? "{}",
                MergeFields = mergeFields
            });
        // A changed session returns false with no error toast, so false here does not always mean
        // an error message was shown.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return false;
        if (r != null && r.Success)
        {
            // The character returned by the server replaces the local copy before the success
            // toast and the true result.
            StateApplier.ApplyCharacter(r.Character, reqAcc, reqTok);
            Ok("锦衣祥瑞", "穿搭已保存", "切换");
            return true;
        }
        // When r is null, Err receives a null reason; what it then shows is decided inside Err.
        Err("锦衣祥瑞", r?.Reason, null);
        return false;
    }

    /// <summary>
    /// reset_character_request：重置角色。targetAccountId=0 为自重置；其他值重置目标账号队长。
    /// 服务端返回角色时应用到本地，否则只提示目标账号已重置。
    /// </summary>
    public static async Task ResetCharacterAsync(long targetAccountId = 0)
    {
        // With the default targetAccountId of 0 the request targets the caller's own character;
        // any other value is sent unchanged for the server to resolve.
        var NET = Net();
        if (NET == null) return;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<ResetCharacterRequestDto, ResetCharacterResponseDto>(
            "reset_character_request",
            new ResetCharacterRequestDto { TargetAccountId = targetAccountId });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        if (r != null && r.Success)
        {
            // A returned Character is the only sign that local state should change. Without one,
            // the reset is taken to have hit another account and nothing local is applied.
            if (r.Character != null)
                StateApplier.ApplyCharacter(r.Character, reqAcc, reqTok);
            // The message follows the same test. For example, a returned character named A
            // produces "A 已重置为 0 级初始(全清)", while a null character produces the target-account
            // text.
            Toast("重置角色", r.Character != null
                ? r.Character.Name + " 已重置为 0 级初始(全清)"
                : "目标账号队长已重置");
            return;
        }
        Err("重置角色", r?.Reason, null);
    }

    /// <summary>
    /// grant_equipment_request — 道具调试弹窗「获取装备」单按钮 RPC。
    /// 送 templateId/level/channel/count/targetAccountId/durabilityMax/durabilityCurrent；
    /// 响应带 Inventory 时走 StateApplier.ApplyInventory（发给自己），否则视为发往目标账号。
    /// </summary>
    public static async Task GrantEquipmentAsync(int templateId, int level, string channel, int count, long targetAccountId = 0, int durabilityMax = 0, int durabilityCurrent = -1)
    {
        // durabilityMax 0 and durabilityCurrent -1 are the defaults and are sent unchanged. Their
        // meaning is decided by the server, not here.
        var NET = Net();
        if (NET == null) return;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<GrantEquipmentRequestDto, GrantEquipmentResponseDto>(
            "grant_equipment_request",
            new GrantEquipmentRequestDto {
                TemplateId = templateId,
                Level = level,
                Channel = channel,
                Count = count,
                TargetAccountId = targetAccountId,
                DurabilityMax = durabilityMax,
                DurabilityCurrent = durabilityCurrent
            });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        if (r != null && r.Success)
        {
            // Whether Inventory is present is the only thing that decides between self and target.
            // The toast suffix uses the same test, so GrantedCount 3 with an inventory reads "获得 3
            // 件 → 背包".
            if (r.Inventory != null)
                StateApplier.ApplyInventory(r.Inventory, reqAcc, reqTok);
            Ok("获取装备", $"获得 {r.GrantedCount} 件" + (r.Inventory != null ? " → 背包" : " → 目标账号"), "拿起");
        }
        else
        {
            Err("获取装备", r?.Reason, null);
        }
    }

    /// <summary>
    /// describe_item_request — 调试台「道具信息」弹窗：按 itemId 向服务端取道具详情。
    /// </summary>
    public static async Task<DescribeItemResponseDto?> DescribeItemAsync(int itemId)
    {
        var NET = Net();
        if (NET == null) return null;
        // There is no session check or toast. A null response or one with Success false is
        // returned as is, so the caller must inspect Success itself.
        return await NET.SendRequestAsync<DescribeItemRequestDto, DescribeItemResponseDto>(
            "describe_item_request",
            new DescribeItemRequestDto { ItemId = itemId });
    }

    /// <summary>grantable_item_ids_request — 「发送道具」按钮用：向服务端取可发放的道具 ID 列表。</summary>
    public static async Task<GrantableItemIdsResponseDto?> GetGrantableItemIdsAsync()
    {
        var NET = Net();
        if (NET == null) return null;
        // Like DescribeItemAsync, the response is returned unchecked and may be null, so the
        // caller is responsible for Success and session validity.
        return await NET.SendRequestAsync<GrantableItemIdsRequestDto, GrantableItemIdsResponseDto>(
            "grantable_item_ids_request",
            new GrantableItemIdsRequestDto());
    }

    /// <summary>grant_raw_item_request — 道具调试弹窗「发送道具」单按钮 RPC。
    /// 响应带 Inventory 时应用到本地背包（发给自己），否则视为发往目标账号。</summary>
    public static async Task GrantRawItemAsync(long targetAccountId, int itemId, int count, string instanceJson)
    {
        var NET = Net();
        if (NET == null) return;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        // instanceJson is passed through unchanged. Unlike the wardrobe save, a null here is not
        // replaced with "{}".
        var r = await NET.SendRequestAsync<GrantRawItemRequestDto, GrantRawItemResponseDto>(
            "grant_raw_item_request",
            new GrantRawItemRequestDto
            {
                TargetAccountId = targetAccountId,
                ItemId = itemId,
                Count = count,
                InstanceJson = instanceJson
            });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        if (r != null && r.Success)
        {
            if (r.Inventory != null)
                StateApplier.ApplyInventory(r.Inventory, reqAcc, reqTok);
            // The message reports the server's GrantedCount rather than the requested count, so it
            // can differ from what was asked for.
            Ok("发送道具", $"发出 {r.GrantedCount} 个" + (r.Inventory != null ? " → 背包" : " → 目标账号"), "礼物");
        }
        else
        {
            Err("发送道具", r?.Reason, null);
        }
    }

    /// <summary>clear_bag_request — 道具调试弹窗「清理背包」单按钮 RPC。
    /// 成功后用返回的 Inventory 走 StateApplier.ApplyInventory。</summary>
    public static async Task ClearBagAsync()
    {
        var NET = Net();
        if (NET == null) return;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<ClearBagRequestDto, ClearBagResponseDto>(
            "clear_bag_request",
            new ClearBagRequestDto { });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        if (r != null && r.Success)
        {
            // The success toast appears even when no Inventory comes back. In that case the local
            // bag cache is left as it was while the message still reports ClearedCount.
            if (r.Inventory != null)
                StateApplier.ApplyInventory(r.Inventory, reqAcc, reqTok);
            Ok("清理背包", $"已销毁 {r.ClearedCount} 格道具", "丢弃");
        }
        else
        {
            Err("清理背包", r?.Reason, null);
        }
    }

    /// <summary>identify_all_request — 鉴定面板「鉴定全部」单按钮 RPC。
    /// 成功后用返回的 Inventory 走 StateApplier.ApplyInventory 覆盖本地背包缓存。</summary>
    public static async Task IdentifyAllAsync()
    {
        var NET = Net();
        if (NET == null) return;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<IdentifyAllRequestDto, IdentifyAllResponseDto>(
            "identify_all_request",
            new IdentifyAllRequestDto { });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        if (r != null && r.Success)
        {
            if (r.Inventory != null)
                StateApplier.ApplyInventory(r.Inventory, reqAcc, reqTok);
            // The text is chosen by count: IdentifiedCount 0 shows the "no unidentified gear"
            // message, and 4 shows "已鉴定 4 件(不耗活力)".
            Ok("鉴定全部", r.IdentifiedCount > 0 ? $"已鉴定 {r.IdentifiedCount} 件(不耗活力)" : "背包无未鉴定装备", "鉴定");
        }
        else
        {
            Err("鉴定全部", r?.Reason, null);
        }
    }

    /// <summary>grant_resource_request — 资源单按钮 RPC（kind/amount/targetAccountId）。
    /// 响应带 Wallet 时走 StateApplier.ApplyWallet（发给自己），否则视为发往目标账号。
    /// kind ∈ {silver,xianyu,stamina,vitality,contribution}。</summary>
    public static async Task GrantResourceAsync(long targetAccountId, string kind, long amount)
    {
        var NET = Net();
        if (NET == null) return;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<GrantResourceRequestDto, GrantResourceResponseDto>(
            "grant_resource_request",
            new GrantResourceRequestDto { TargetAccountId = targetAccountId, Kind = kind, Amount = amount });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        if (r != null && r.Success)
        {
            if (r.Wallet != null)
                StateApplier.ApplyWallet(r.Wallet, reqAcc, reqTok);
            // The amount shown is the requested amount, formatted with N0 under the current
            // culture, for example 1234567 as "1,234,567". The " → 目标账号" suffix is added only when
            // no Wallet came back.
            Ok("获得资源", $"{KindLabel(kind)} +{amount:N0}" + (r.Wallet != null ? "" : " → 目标账号"), ResourceSfx(kind));
        }
        else
        {
            Err("获得资源", r?.Reason, null);
        }
    }
    /// <summary>
    /// An unrecognised kind falls back to the raw string, so a new kind still produces a readable
    /// toast without changes here.
    /// </summary>
    private static string KindLabel(string k) => k switch { "silver" => "银两", "xianyu" => "仙玉", "stamina" => "体力", "vitality" => "活力", "contribution" => "帮贡", _ => k };
    /// <summary>
    /// This supplies the third argument to Ok. An unrecognised kind falls back to "成功" instead of
    /// echoing the raw kind.
    /// </summary>
    private static string ResourceSfx(string k) => k switch { "silver" => "银两", "xianyu" => "仙玉", "stamina" => "体力", "vitality" => "活力", "contribution" => "帮贡", _ => "成功" };

    /// <summary>life_forge_sync_request：拉一次 LifeForge 快照。失败或会话已变返 null；
    /// 成功时走 <see cref="StateApplier.TryAcceptLifeForge"/>，未被接受也返 null。</summary>
    public static async Task<LifeForgeDto?> LifeForgeSyncAsync()
    {
        var NET = Net();
        if (NET == null) return null;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<LifeForgeSyncRequestDto, LifeForgeSyncResponseDto>(
            "life_forge_sync_request",
            new LifeForgeSyncRequestDto());
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return null;
        // Every failure shape collapses to null here with no toast. The only user-visible failure
        // in this method is the lack of a result.
        if (r == null || !r.Success || r.LifeForge == null) return null;
        // The snapshot's own SnapshotVersion is offered to the cache. If the applier refuses it,
        // null is returned so the caller never holds a snapshot the cache rejected.
        if (!StateApplier.TryAcceptLifeForge(r.LifeForge, r.LifeForge.SnapshotVersion, reqAcc, reqTok))
            return null;
        return r.LifeForge;
    }

    /// <summary>learn_life_skill_request：学习生活技能单步。成功后按服务端返的
    /// Wallet / Characters / LifeForge 顺序 ApplyWallet → ApplyCharacter（每个队员）→ ApplyForgeLifeForge。</summary>
    public static async Task<LearnLifeSkillResponseDto?> LearnLifeSkillAsync(string skill, int? expectedCurrentLevel = null)
    {
        var NET = Net();
        if (NET == null) return null;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<LearnLifeSkillRequestDto, LearnLifeSkillResponseDto>(
            "learn_life_skill_request",
            new LearnLifeSkillRequestDto { Skill = skill, ExpectedCurrentLevel = expectedCurrentLevel });
        // Null is returned rather than r, so a caller cannot act on a reply from a session that
        // has since ended.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return null;
        if (r != null && r.Success)
        {
            // The order is wallet, then each returned character, then the forge snapshot. A
            // response missing any one of these simply skips that step.
            if (r.Wallet != null) StateApplier.ApplyWallet(r.Wallet, reqAcc, reqTok);
            if (r.Characters != null)
                foreach (var c in r.Characters) StateApplier.ApplyCharacter(c, reqAcc, reqTok);
            if (r.LifeForge != null)
                ApplyForgeLifeForge(r.LifeForge, r.Wallet?.SnapshotVersion ?? 0L, reqAcc, reqTok);
            Ok("学习生活技能", $"{skill} → {r.NewLevel} 级 · 耗银 {r.CostSilver:N0} 帮贡 {r.CostContribution}", "学习");
        }
        else
        {
            Err("学习生活技能", r?.Reason, null);
        }
        // The response is returned on both success and failure (possibly null), so the caller can
        // read NewLevel, costs or Reason directly.
        return r;
    }

    /// <summary>grant_proficiency_request：给指定技能加熟练度 amount。
    /// 成功后用返回的 LifeForge 走 StateApplier.TryAcceptLifeForge。</summary>
    public static async Task<LifeForgeDto?> GrantProficiencyAsync(string skill, int amount)
    {
        var NET = Net();
        if (NET == null) return null;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<GrantProficiencyRequestDto, GrantProficiencyResponseDto>(
            "grant_proficiency_request",
            new GrantProficiencyRequestDto { Skill = skill, Amount = amount });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return null;
        if (r != null && r.Success)
        {
            // The toast is shown before the snapshot is checked. A rejected or missing LifeForge
            // therefore still shows "+amount" while the method returns null.
            Ok("熟练度", $"{skill} +{amount}", "学习");
            // 客户端缓存必须接收服务端返回的 LifeForge，与 LifeForgeSyncAsync 同样走 TryAcceptLifeForge。
            if (r.LifeForge == null || !StateApplier.TryAcceptLifeForge(r.LifeForge, r.LifeForge.SnapshotVersion, reqAcc, reqTok))
                return null;
            return r.LifeForge;
        }
        // Only a failed or null reply reaches this point; a successful one always returns inside
        // the block above.
        Err("熟练度", r?.Reason, null);
        return null;
    }

    /// <summary>set_life_skill_request：调试 modal「应用」按钮 RPC，把目标账号角色的生活技能设到指定 level。
    /// 成功后应用服务端返的 Wallet / Characters / LifeForge。</summary>
    public static async Task SetLifeSkillAsync(long targetAccountId, string skillName, int level)
    {
        var NET = Net();
        if (NET == null) return;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<SetLifeSkillRequestDto, SetLifeSkillResponseDto>(
            "set_life_skill_request",
            new SetLifeSkillRequestDto { TargetAccountId = targetAccountId, SkillName = skillName, Level = level });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        if (r != null && r.Success)
        {
            // The apply steps and their wallet-version rule for the forge mirror
            // LearnLifeSkillAsync.
            if (r.Wallet != null) StateApplier.ApplyWallet(r.Wallet, reqAcc, reqTok);
            if (r.Characters != null)
                foreach (var c in r.Characters) StateApplier.ApplyCharacter(c, reqAcc, reqTok);
            // 成功路径同步 LifeForge 快照。
            if (r.LifeForge != null)
                ApplyForgeLifeForge(r.LifeForge, r.Wallet?.SnapshotVersion ?? 0L, reqAcc, reqTok);
            // 强身术/冥想 上限 140 / 强壮/神速 上限 40 / 其他 100；超过上限时提示已钳制。
            int serverCap;
            // These caps are used only to word the toast. The level sent to the server is the
            // unclamped value the caller passed.
            if (skillName == "强身术" || skillName == "冥想") serverCap = 140;
            else if (skillName == "强壮" || skillName == "神速") serverCap = 40;
            else serverCap = 100;
            // For example, 冥想 at level 150 displays "140 级（已按上限 140 钳制）", 强壮 at 50 displays the 40
            // cap, and any other skill at 80 displays "80 级".
            var lvlDisplay = level > serverCap
                ? $"{serverCap} 级（已按上限 {serverCap} 钳制）" : $"{level} 级";
            // A missing Wallet is taken as a sign that the target was another account, which adds
            // the " → 目标账号" suffix.
            Ok("生活技能", skillName + " → " + lvlDisplay + (r.Wallet != null ? "" : " → 目标账号"), "学习");
        }
        else
        {
            Err("生活技能", r?.Reason, null);
        }
    }

    /// <summary>set_formation_request：切换阵法。成功后更新本地队伍阵法；
    /// 响应带 LearnedFormations 时一并回填已学阵法与阵法等级。失败返回 false 并提示原因。</summary>
    public static async Task<bool> SetFormationAsync(string formation)
    {
        var NET = Net();
        if (NET == null) return false;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<SetFormationRequestDto, SetFormationResponseDto>(
            "set_formation_request",
            new SetFormationRequestDto { Formation = formation });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return false;
        if (r != null && r.Success)
        {
            // The formation written to the store and shown in the toast is the one in the
            // response, not the requested string.
            DORSAREN.Autoload.ClientStore.Instance?.UpdatePartyFormation(r.Formation);
            // 用响应里的已学阵法回填本地缓存。
            if (r.LearnedFormations != null)
                DORSAREN.Autoload.ClientStore.Instance?.UpdateLearnedFormations(r.LearnedFormations, r.FormationLevel);
            // The formation level is handed to the store together with the learned list only when
            // that list is present.
            Ok("阵法", "已设为 " + r.Formation, "切换");
            return true;
        }
        Err("阵法", r?.Reason, null);
        return false;
    }

    /// <summary>set_follow_teammates_request：队伍管理「跟随队友」开关 RPC。
    /// 返回 true == 服务端确认。</summary>
    public static async Task<bool> SetFollowTeammatesAsync(bool follow)
    {
        var NET = Net();
        if (NET == null) return false;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<SetFollowTeammatesRequestDto, SetFollowTeammatesResponseDto>(
            "set_follow_teammates_request",
            new SetFollowTeammatesRequestDto { Follow = follow });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return false;
        if (r != null && r.Success)
        {
            // The store is updated with the server's Follow value rather than the requested flag.
            DORSAREN.Autoload.ClientStore.Instance?.UpdateFollowTeammates(r.Follow);
            return true;
        }
        // Failure here returns false with no Err toast, unlike most methods in this class.
        return false;
    }

    /// <summary>set_hud_skin_request：界面皮肤选择 RPC。返回 true == 服务端确认（客户端
    /// 经 <see cref="DORSAREN.Autoload.ClientStore.UpdateHudSkin"/> 刷新缓存）。</summary>
    public static async Task<bool> SetHudSkinAsync(string? skin)
    {
        var NET = Net();
        if (NET == null) return false;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        // A null skin is sent as is; how the server treats null is not decided on the client.
        var r = await NET.SendRequestAsync<SetHudSkinRequestDto, SetHudSkinResponseDto>(
            "set_hud_skin_request",
            new SetHudSkinRequestDto { HudSkin = skin });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return false;
        if (r != null && r.Success)
        {
            DORSAREN.Autoload.ClientStore.Instance?.UpdateHudSkin(r.HudSkin);
            // The confirmation is only logged; no toast is shown for a successful skin change.
            GameLog.D("[CharacterOpsClient] SetHudSkin · 服务端确认 " + r.HudSkin);
            return true;
        }
        Err("界面皮肤", r?.Reason, null);
        return false;
    }

    /// <summary>equip_item_request 穿戴。expectedUid/expectedItemId 为可选核验参数，
    /// 都不传时从本地背包缓存取该格的 Uid/ItemId 填入。</summary>
    public static async Task EquipItemAsync(long charId, int pageIndex, int slotIndex,
        long? expectedUid = null, int? expectedItemId = null)
    {
        var NET = Net();
        if (NET == null) return;
        // 调用方未传核验参数时，从缓存找到该格的物品身份兜底填值；找不到则不核验。
        if (expectedUid == null && expectedItemId == null)
        {
            // The cache lookup runs only when both identity values are null. A caller that passes
            // one of them keeps the other exactly as passed.
            var inv = DORSAREN.Autoload.ClientStore.Instance?.Inventory;
            if (inv != null)
                for (int i = 0; i < inv.Count; i++)
                {
                    var s = inv[i];
                    // The first entry matching both page and slot with ItemId above 0 is used. An
                    // empty slot leaves both values null, so the request goes out without identity
                    // checks.
                    if (s.PageIndex == pageIndex && s.SlotIndex == slotIndex && s.ItemId > 0)
                    { expectedUid = s.Uid; expectedItemId = s.ItemId; break; }
                }
        }
        // The session is captured after the cache lookup, so only the network await sits between
        // capture and check.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await NET.SendRequestAsync<EquipItemRequestDto, EquipItemResponseDto>(
            "equip_item_request",
            new EquipItemRequestDto {
                CharacterId = charId, PageIndex = pageIndex, SlotIndex = slotIndex,
                ExpectedUid = expectedUid, ExpectedItemId = expectedItemId
            });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        if (r != null && r.Success)
        {
            // Character and inventory are both replaced, because equipping moves an item between
            // the bag and the character.
            StateApplier.ApplyCharacter(r.Character, reqAcc, reqTok);
            StateApplier.ApplyInventory(r.Inventory, reqAcc, reqTok);
            // 装备变化 → 刷队员武器显示
            SceneManager.Instance?.RefreshPartyMemberWeapons();
            // The sound key comes from the server's response rather than being fixed on the
            // client.
            SfxManager.Instance?.Play(r.Sfx);
            Toast("穿戴", "已穿戴");
        }
        else
        {
            Err("穿戴失败", r?.Reason, null);
        }
    }

    /// <summary>unequip_item_request 卸下（targetPage/targetSlot 默认 -1）。expectedUid/expectedItemId
    /// 为可选核验参数（不传则原样发送 null）。</summary>
    public static async Task UnequipItemAsync(long charId, int equipSlot, int targetPage = -1, int targetSlot = -1,
        long? expectedUid = null, int? expectedItemId = null)
    {
        // There is no cache fallback here: null identity values and the -1 target defaults are
        // sent exactly as given.
        var NET = Net();
        if (NET == null) return;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        // The reply uses the same EquipItemResponseDto as equipping, so the success path below
        // matches EquipItemAsync step for step.
        var r = await NET.SendRequestAsync<UnequipItemRequestDto, EquipItemResponseDto>(
            "unequip_item_request",
            new UnequipItemRequestDto {
                CharacterId = charId, EquipSlot = equipSlot, TargetPage = targetPage, TargetSlot = targetSlot,
                ExpectedUid = expectedUid, ExpectedItemId = expectedItemId
            });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        if (r != null && r.Success)
        {
            StateApplier.ApplyCharacter(r.Character, reqAcc, reqTok);
            StateApplier.ApplyInventory(r.Inventory, reqAcc, reqTok);
            // 装备变化 → 刷队员武器显示
            SceneManager.Instance?.RefreshPartyMemberWeapons();
            // As in EquipItemAsync, the played sound is the one named in the response, after the
            // weapon refresh and before the toast.
            SfxManager.Instance?.Play(r.Sfx);
            Toast("卸下", "已卸下");
        }
        else
        {
            Err("卸下失败", r?.Reason, null);
        }
    }
}
