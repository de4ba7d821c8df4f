/*
 * Handles three jobs for the encyclopedia panel: applying an asynchronously loaded status
 * animation preview only while it still matches the current selection, quick-granting a skill to
 * the active summon or to the leader with toast feedback, and opening a summon codex entry in a
 * separate PetPanel window. The codex path first fetches portrait views that are not yet cached.
 * It latches a daily-limit flag when the server reports that limit, and while the flag is set
 * later opens skip the fetch. It then derives level-0 stats from the entry and hands a PetData to
 * the codex window.
 */
using DORSAREN.Net;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Client.Services;
using Lordemex.SharedLogic.Encyclopedia;
using Godot;
using DORSAREN;

public partial class EncyclopediaPanel : BasePanel
{
    /// <summary>
    /// 状态动画预览加载完成后的回调：仅当面板仍有效、序号与选中状态一致时才展示。
    /// </summary>
    private void ApplyStatusPreview(long seq, string statusId, StatusEncyclopediaPreviewViewDto preview)
    {
        // The callback can arrive after the panel is freed or the status codex is closed, so it
        // must not touch nodes then.
        if (!IsInstanceValid(this) || !_statusCodexActive)
            return;
        // Only the response whose sequence equals the current counter is applied, which drops
        // stale responses that finish out of order; Interlocked.Read gives an atomic 64-bit read.
        if (Interlocked.Read(ref _statusPreviewSeq) != seq)
            return;
        if (!string.Equals(_selectedStatusId, statusId, StringComparison.Ordinal))
            return;

        // A null preview, no animation, a missing stage or a false return from ShowPreview all
        // fall through to the failure path below.
        bool shown = preview != null && preview.HasAnimation && _statusStage != null && _statusStage.ShowPreview(preview);
        if (shown)
        {
            if (_statusLoadingLabel != null && IsInstanceValid(_statusLoadingLabel))
                _statusLoadingLabel.Visible = false;
            return;
        }

        GameLog.W("[EncyclopediaPanel] 状态动画预览加载或解码为空 id=" + statusId);
        // On failure the stage is cleared so the previous status animation does not stay on screen
        // under the retry message.
        _statusStage?.ClearStage();
        ShowStatusLoadingMessage("预览资源暂不可用，请重试");
    }

    /// <summary>
    /// 快捷加技：为当前出战召唤兽添加技能，并刷新相关面板。
    /// </summary>
    private static async Task GrantActivePetSkillAsync(string skillName, int skillId, string sourceType)
    {
        try
        {
            await PetOpsClient.ActivePetSkillAsync(0L, skillName, true, 0L, skillId, sourceType);
            ToastManager.Instance?.ShowToast("快捷加技", $"已为当前队长出战召唤兽添加技能「{skillName}」", 2f, 0.4f, true);
            WindowManager windowManager = UIManager.Instance?.GetWindowManager();
            // After the grant, the pet panel, the inventory pet tab and the active pet are
            // refreshed so they show the new skill.
            windowManager?.GetPanel<PetPanel>(PetPanel.WINDOW_ID)?.RefreshOwnedPets();
            windowManager?.GetPanel<InventoryPanel>(InventoryPanel.WINDOW_ID)?.RefreshPetTab();
            UIManager.Instance?.RefreshActivePet();
        }
        catch (Exception ex)
        {
            // Any exception, including one from the refresh calls, becomes a failure toast and is
            // not rethrown, so awaiting callers never see it.
            ToastManager.Instance?.ShowToast("快捷加技 失败", ex.Message, 2f, 0.4f, true);
        }
    }

    /// <summary>
    /// 快捷加技：为队长添加技能。
    /// </summary>
    private static async Task GrantLeaderSkillAsync(string skillName, int skillId, string sourceType)
    {
        try
        {
            CharSkillResponseDto result = await ServiceLocator.Get<ICharacterService>().CharSkillAsync("add", skillName, 0L, skillId, sourceType);
            // Unlike the pet path, success depends on the response flag; a null result or Success
            // false shows the Reason or a fallback text.
            if (result != null && result.Success)
                ToastManager.Instance?.ShowToast("快捷加技", $"{result.Reason} · 队长[{result.CharName}] 现 {result.LearnedCount} 技能", 2f, 0.4f, true);
            else
                ToastManager.Instance?.ShowToast("快捷加技 失败", result?.Reason ?? "添加队长技能失败", 2f, 0.4f, true);
        }
        catch (Exception ex)
        {
            ToastManager.Instance?.ShowToast("快捷加技 失败", ex.Message, 2f, 0.4f, true);
        }
    }

    /// <summary>
    /// 打开唤兽图鉴资料：先按需拉取立绘视图，再以 0 级数值构造 PetData 交给 PetPanel 展示。
    /// </summary>
    private async Task OpenPetCodexDetailAsync(PetCodexEntry e)
    {
        // When the transport is closed or the daily limit is latched, the fetch is skipped and the
        // entry opens with whatever views are already cached.
        if (ModelBindingClient.IsTransportOpen && !_petCodexDailyLimited)
        {
            var requestedNames = new List<string>();
            var tokens = new List<string>();
            string modelKey = !string.IsNullOrEmpty(e.Model) ? e.Model : e.Name;
            // A key is requested only if its "pet_codex:" view is not cached and the codex source
            // yields a token for it.
            if (!string.IsNullOrEmpty(modelKey)
                && !BaseModelHd.TryGetView("pet_codex:" + modelKey, out _)
                && PetCodexSource.TryGetCodexEntryToken(modelKey, out string modelToken))
            {
                requestedNames.Add(modelKey);
                tokens.Add(modelToken);
            }
            // The name is requested separately only when it differs from modelKey, so the same
            // token is not sent twice.
            if (!string.IsNullOrEmpty(e.Name)
                && !string.Equals(e.Name, modelKey, StringComparison.Ordinal)
                && !BaseModelHd.TryGetView("pet_codex:" + e.Name, out _)
                && PetCodexSource.TryGetCodexEntryToken(e.Name, out string nameToken))
            {
                requestedNames.Add(e.Name);
                tokens.Add(nameToken);
            }

            if (tokens.Count > 0)
            {
                ResolveRuntimeVisualResponseDto response = await ModelBindingClient.ResolveRuntimeVisualAsync(
                    new ResolveRuntimeVisualRequestDto { Kind = "pet_codex_page", Keys = tokens }, 8000);
                Dictionary<string, ModelEntityViewDto> portraits = response != null && response.Success ? response.Portraits : null;
                if (portraits != null && portraits.Count > 0)
                {
                    BaseModelHd.IngestViews(portraits, null, false);
                    // Cached avatar models for the requested names are invalidated so they reload
                    // from the newly ingested views.
                    OfficialAvatarLoader.InvalidatePetModels(requestedNames);
                }
                else if (response != null && string.Equals(response.ErrorCode, "pet_codex_daily_limit", StringComparison.OrdinalIgnoreCase))
                {
                    _petCodexDailyLimited = true;
                    _petCodexNotice = string.IsNullOrWhiteSpace(response.Message) ? "今日图鉴浏览已达上限" : response.Message;
                    TooltipManager.Instance?.Show(ItemTooltipFactory.Info("图鉴浏览提示", _petCodexNotice, null, null), GetGlobalRect());
                }

                // The await may outlast the panel; returning here avoids building and opening data
                // for a freed instance.
                if (!IsInstanceValid(this))
                    return;
            }
        }

        bool isChild = e.Category == "孩子" || OfficialSummonCosmetics.IsChild(e.Name);
        bool isNonSummon = PetCodexSource.IsNonSummonCatalogEntry(e) || PetCodexSource.IsOtherModelCategory(e.Category);
        bool hideGrowth = isNonSummon || e.IsBoss;
        double growth = isNonSummon ? 0d : e.GrowthMax > 0d ? e.GrowthMax : 1d;
        // Children, bosses and non-summons show growth 0, but children and bosses still use the
        // real growth in the stats below.
        double shownGrowth = isChild || hideGrowth ? 0d : growth;
        // Example: base 10, growth 1 gives hp 60, mp 25, attack 10, defense ceil(13.3)=14, spirit
        // ceil(5+4+3+2)=14, magicPower floor(9.8)=9.
        int baseAttr = isNonSummon ? 0 : e.IsShenshou ? 20 : 10;
        int hp = isNonSummon ? 0 : Mathf.CeilToInt(baseAttr * growth * 6d);
        int mp = isNonSummon ? 0 : Mathf.CeilToInt(baseAttr * growth * 2.5);
        int attack = isNonSummon ? 0 : Mathf.CeilToInt(baseAttr * growth);
        int defense = isNonSummon ? 0 : Mathf.CeilToInt(baseAttr * growth * 1.33);
        int spirit = isNonSummon ? 0 : Mathf.CeilToInt(baseAttr * growth * 0.5 + baseAttr * 0.4 + baseAttr * 0.3 + baseAttr * 0.2);
        int magicPower = isNonSummon ? 0 : Mathf.FloorToInt(spirit * 0.7f);
        // Null or shorter aptitude arrays fall back to six zeros, so a non-child summon then gets
        // speed 0.
        int[] apt = !isNonSummon && e.Apt != null && e.Apt.Length >= 6 ? e.Apt : new int[6];
        // Children take baseAttr as speed; others scale by apt[4]/1000, e.g. base 10 and 1200
        // gives 12.
        int speed = isNonSummon ? 0 : isChild ? baseAttr : Mathf.CeilToInt((double)baseAttr * apt[4] / 1000d);
        int loyalty = isNonSummon ? 0 : 100;
        int itemSize = isNonSummon ? 0 : ITEM_SIZE;

        GameLog.D($"[唤兽资料] {e.Name} 0级真算 · 气血{hp} 魔法{mp} 攻{attack} 防{defense} 速{speed} 灵{spirit} 法伤/防{magicPower} · 成长{shownGrowth:F3}");

        // Empty skill arrays become null lists rather than empty ones.
        List<string> skills = !isNonSummon && e.Skills.Length != 0 ? new List<string>(e.Skills) : null;
        List<string> magicSkills = !isNonSummon && e.SkillsMagic.Length != 0 ? new List<string>(e.SkillsMagic) : null;
        string lifespan = isNonSummon ? "0" : e.IsShenshou ? "永久" : "10000";

        var data = new PetPanel.PetData(
            e.Name, 0, "", false,
            hp, hp, mp, mp,
            attack, defense, speed, spirit,
            baseAttr, baseAttr, baseAttr, baseAttr, baseAttr, 0,
            apt[0], apt[1], apt[2], apt[3], apt[4], apt[5],
            lifespan, (float)shownGrowth, "无",
            loyalty, 0, itemSize, 0, 0, 0,
            skills, magicSkills,
            isNonSummon ? null : e.MustHave,
            e.Model, "{}", "{}", 0, 0,
            null,
            isNonSummon ? null : e.MustHaveMagic,
            magicPower, false, false, "", -1, 0, 0, false, 0,
            magicPower, 0, 0, null, 0);

        // The codex uses its own window id, separate from the regular PetPanel.WINDOW_ID window
        // refreshed after a skill grant.
        PetPanel petPanel = UIManager.Instance?.GetWindowManager()?.GetOrCreatePanel<PetPanel>(PetPanel.CODEX_WINDOW_ID);
        if (petPanel != null)
        {
            try
            {
                petPanel.OpenAsCodex(data);
                GameLog.D($"[唤兽众生] 右击 {e.Name} → PetPanel.OpenAsCodex(唤兽图鉴 · 0级 · 装备隐/操作区)");
            }
            catch (Exception ex)
            {
                // Errors from OpenAsCodex are logged with their stack trace and not propagated to
                // the caller.
                GameLog.E($"[唤兽众生] OpenAsCodex 抛异常 · {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            }
            return;
        }

        GameLog.E("[唤兽众生] 取 PetPanel 失败 · 无法打开资料");
    }
}
