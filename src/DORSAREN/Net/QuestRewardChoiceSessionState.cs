/*
 * Keeps per-session bookkeeping for quest reward-choice prompts: quest ids the player dismissed,
 * quest ids whose claim is in flight, and at most one prompt held back during battle.
 * PickNextPendingSyncPrompt builds prompts from quest views while skipping dismissed quests.
 * TryBeginClaim and EndClaim bracket a claim, and DeferPromptIfInBattle and TakeDeferredPrompt
 * hold and release the battle prompt. ClearSessionState empties all three.
 */
using System.Collections.Generic;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Quest;

namespace DORSAREN.Net;

/// <summary>
/// 单局内奖励选择面板「已关 / 已请求 / 战后待弹」集合。
/// </summary>
public sealed class QuestRewardChoiceSessionState
{
    private readonly HashSet<int> _dismissedInSession = new();
    private readonly HashSet<int> _inFlightQuests = new();
    private QuestRewardChoicePromptDto? _deferredPrompt;

    public IReadOnlyCollection<int> DismissedQuestIds => _dismissedInSession;
    public IReadOnlyCollection<int> InFlightQuestIds => _inFlightQuests;
    public QuestRewardChoicePromptDto? DeferredPrompt => _deferredPrompt;

    /// <summary>
    /// Returns a prompt for the first quest in list order that has a pending choice, at least one
    /// choice and no dismissal; in-flight claims are not checked here. A null or empty list, or no
    /// match, gives null.
    /// </summary>
    public QuestRewardChoicePromptDto? PickNextPendingSyncPrompt(
        IReadOnlyList<QuestViewDto>? quests)
    {
        if (quests == null || quests.Count == 0)
        {
            return null;
        }

        foreach (QuestViewDto quest in quests)
        {
            if (quest == null || !quest.PendingRewardChoice || quest.RewardChoices == null || quest.RewardChoices.Count == 0)
            {
                continue;
            }

            if (_dismissedInSession.Contains(quest.QuestId))
            {
                continue;
            }

            QuestRewardChoicePromptDto prompt = new()
            {
                QuestId = quest.QuestId,
                QuestKey = quest.QuestKey ?? string.Empty,
                QuestName = quest.Name ?? string.Empty,
                Choices = quest.RewardChoices,
            };

            return prompt;
        }

        return null;
    }

    public void MarkDismissedInSession(int questId)
    {
        if (questId > 0)
        {
            _dismissedInSession.Add(questId);
        }
    }

    public void UnmarkDismissedInSession(int questId)
    {
        if (questId > 0)
        {
            _dismissedInSession.Remove(questId);
        }
    }

    public void ClearSessionState()
    {
        _dismissedInSession.Clear();
        _deferredPrompt = null;
        _inFlightQuests.Clear();
        // The panel's deferred callback is cleared later at idle time through CallDeferred, not
        // during this call; if the window manager or panel is absent, nothing happens.
        Callable.From(() =>
            {
                QuestRewardChoicePanel? panel = WindowManager.Instance?.GetPanel<QuestRewardChoicePanel>(QuestRewardChoicePanel.WINDOW_ID);
                if (panel == null) return;
                panel.ClearDeferredCallback();
            })
            .CallDeferred();
    }

    /// <summary>
    /// Ids of 0 or below are always allowed and never tracked. Otherwise HashSet.Add rejects a
    /// duplicate: TryBeginClaim(7) gives true and a second call gives false until EndClaim(7, …)
    /// removes it.
    /// </summary>
    public bool TryBeginClaim(int questId) => questId <= 0 || _inFlightQuests.Add(questId);

    public void EndClaim(int questId, bool clearDismissed)
    {
        if (questId <= 0)
        {
            return;
        }

        _inFlightQuests.Remove(questId);
        if (clearDismissed)
        {
            _dismissedInSession.Remove(questId);
        }
    }

    public bool DeferPromptIfInBattle(
        QuestRewardChoicePromptDto? dto,
        bool isInBattle)
    {
        if (dto == null)
        {
            return false;
        }

        // The dismissal is lifted before the battle check, so an incoming prompt clears it whether
        // or not it is deferred.
        UnmarkDismissedInSession(dto.QuestId);
        if (!isInBattle)
        {
            return false;
        }

        // Only one prompt is kept; a second one during battle replaces the first.
        _deferredPrompt = dto;
        return true;
    }

    public QuestRewardChoicePromptDto? TakeDeferredPrompt()
    {
        QuestRewardChoicePromptDto? p = _deferredPrompt;
        _deferredPrompt = null;
        return p;
    }
}
