/*
 * Holds the in-memory quest list for the quest tracker and answers lookups by quest id. The node
 * publishes itself through a static Instance in _Ready, seeds nine hard-coded entries, and clears
 * Instance when it leaves the tree. Callers read entries with GetQuestById or GetTrackedQuests and
 * toggle tracking with SetTracked. SetTracked also reorders the shared list so that the most
 * recently tracked quest comes first. Every lookup is a linear scan that stops at the first
 * matching id.
 */
using System.Collections.Generic;
using Godot;

public partial class QuestManager : Node
{
    /// <summary>
    /// These are the quest ids used as keys in every lookup. LoadTestData assigns each of them to
    /// exactly one entry.
    /// </summary>
    public const int QID_FATIGUE = 101;
    public const int QID_MAINLINE = 102;
    public const int QID_INCENSE = 103;
    public const int QID_DIVINE = 104;
    public const int QID_ADVENTURE = 105;
    public const int QID_DEMON_SEAL = 106;
    public const int QID_RELIC = 107;
    public const int QID_BEAST_DUNG = 108;
    public const int QID_TIANGANG = 109;

    /// <summary>
    /// Holds the last node that ran _Ready and stays null until then, so callers have to check it
    /// before use.
    /// </summary>
    public static QuestManager Instance { get; private set; }

    /// <summary>
    /// Order matters here: GetTrackedQuests returns entries in this order, and SetTracked moves a
    /// newly tracked quest to index 0.
    /// </summary>
    private List<QuestEntry> _quests = new List<QuestEntry>();

    public override void _Ready()
    {
        Instance = this;
        LoadTestData();
    }

    public override void _ExitTree()
    {
        // The static reference is cleared only if it still points at this node, so a newer
        // instance that has already replaced it is not wiped when the older one exits.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Appends to the list rather than replacing it. A second call would add duplicate ids, and
    /// every lookup would then only ever reach the first copy.
    /// </summary>
    private void LoadTestData()
    {
        // Only this entry starts tracked, so GetTrackedQuests at first returns just this quest.
        _quests.Add(new QuestEntry
        {
            Id = QID_ADVENTURE,
            Name = "江湖奇遇",
            IsTracked = true,
            Objectives = new[]
            {
                new QuestObjective
                {
                    Description = "笑点低: 婉子山 仙丹×45",
                    Type = QuestObjectiveType.ReachLocation,
                    HasNpcLink = true,
                    NpcWorldPos = new Vector2(12f, 54f),
                    NpcName = "婉子山(12,54)"
                },
                new QuestObjective
                {
                    Description = "糊涂毛: 盘丝岭 仙丹×45",
                    Type = QuestObjectiveType.ReachLocation,
                    HasNpcLink = true,
                    NpcWorldPos = new Vector2(187f, 43f),
                    NpcName = "盘丝岭(187,43)"
                }
            }
        });

        // Objectives that set only a Description leave Type, the NPC link and the counters at
        // their defaults.
        _quests.Add(new QuestEntry
        {
            Id = QID_FATIGUE,
            Name = "疲劳值提醒",
            IsTracked = false,
            Objectives = new[]
            {
                new QuestObjective { Description = "当前疲劳值 12000/15000，可继续修炼" }
            }
        });

        _quests.Add(new QuestEntry
        {
            Id = QID_MAINLINE,
            Name = "主线任务",
            IsTracked = false,
            Objectives = new[]
            {
                new QuestObjective
                {
                    Description = "前往长安城寻找师父",
                    Type = QuestObjectiveType.TalkToNpc,
                    HasNpcLink = true,
                    NpcWorldPos = new Vector2(170f, 80f),
                    NpcName = "长安城(170,80)"
                }
            }
        });

        _quests.Add(new QuestEntry
        {
            Id = QID_INCENSE,
            Name = "摄妖香",
            IsTracked = false,
            Objectives = new[]
            {
                new QuestObjective
                {
                    // Current and Total hold the kill progress, here 7 of 20.
                    Description = "击杀妖怪",
                    Type = QuestObjectiveType.KillMonster,
                    Current = 7,
                    Total = 20
                }
            }
        });

        // IsSpecial entries carry a SpecialColor from ClassicColorRules. This entry and the
        // QID_TIANGANG entry are the only two that set it.
        _quests.Add(new QuestEntry
        {
            Id = QID_DIVINE,
            Name = "神兽降临",
            IsSpecial = true,
            SpecialColor = ClassicColorRules.SPECIAL,
            IsTracked = false,
            Objectives = new[]
            {
                new QuestObjective
                {
                    Description = "前往化生寺迎接神兽",
                    Type = QuestObjectiveType.ReachLocation,
                    HasNpcLink = true,
                    NpcWorldPos = new Vector2(245f, 178f),
                    NpcName = "化生寺(245,178)"
                }
            }
        });

        _quests.Add(new QuestEntry
        {
            Id = QID_DEMON_SEAL,
            Name = "封妖任务",
            IsTracked = false,
            Objectives = new[]
            {
                new QuestObjective
                {
                    // This quest has two objectives: a kill count at 3 of 5, and a return step
                    // whose IsCompleted is set to false explicitly.
                    Description = "击杀大唐境内夜叉",
                    Type = QuestObjectiveType.KillMonster,
                    Current = 3,
                    Total = 5
                },
                new QuestObjective
                {
                    Description = "回村提交任务",
                    Type = QuestObjectiveType.TalkToNpc,
                    HasNpcLink = true,
                    NpcWorldPos = new Vector2(50f, 60f),
                    NpcName = "大唐境内(50,60)",
                    IsCompleted = false
                }
            }
        });

        _quests.Add(new QuestEntry
        {
            Id = QID_RELIC,
            Name = "精魄灵石副本",
            IsTracked = false,
            Objectives = new[]
            {
                new QuestObjective { Description = "今日剩余次数 2/3" }
            }
        });

        _quests.Add(new QuestEntry
        {
            Id = QID_BEAST_DUNG,
            Name = "灵兽副本",
            IsTracked = false,
            Objectives = new[]
            {
                new QuestObjective { Description = "今日剩余次数 1/2" }
            }
        });

        _quests.Add(new QuestEntry
        {
            Id = QID_TIANGANG,
            Name = "天罡地煞",
            IsSpecial = true,
            SpecialColor = ClassicColorRules.DANGER,
            IsTracked = false,
            Objectives = new[]
            {
                new QuestObjective
                {
                    Description = "击杀天罡星·武曲",
                    Type = QuestObjectiveType.KillMonster,
                    HasNpcLink = true,
                    NpcWorldPos = new Vector2(320f, 215f),
                    NpcName = "傲来国(320,215)"
                }
            }
        });
    }

    /// <summary>
    /// Builds a new list on each call, so callers can keep or change it without touching the stored
    /// order. It returns an empty list when nothing is tracked.
    /// </summary>
    public IReadOnlyList<QuestEntry> GetTrackedQuests()
    {
        var result = new List<QuestEntry>();
        foreach (var quest in _quests)
        {
            if (quest.IsTracked)
            {
                result.Add(quest);
            }
        }
        return result;
    }

    /// <summary>
    /// Unknown ids are ignored. Tracking a quest moves its entry to the front, while untracking
    /// leaves it where it is. Example: with the order 105,101,102,…, calling SetTracked(104,true)
    /// gives 104,105,101,…, and GetTrackedQuests then returns 104 and then 105.
    /// </summary>
    public void SetTracked(int questId, bool tracked)
    {
        for (int i = 0; i < _quests.Count; i++)
        {
            if (_quests[i].Id == questId)
            {
                var quest = _quests[i];
                // QuestEntry is a reference type (GetQuestById can return null), so this change is
                // seen by every holder of the entry.
                quest.IsTracked = tracked;
                if (tracked)
                {
                    _quests.RemoveAt(i);
                    _quests.Insert(0, quest);
                }
                // Returning right after the move stops the loop from running over a list whose
                // indices have just shifted.
                return;
            }
        }
    }

    /// <summary>
    /// Returns false both for an untracked quest and for an id that is not in the list.
    /// </summary>
    public bool IsTracked(int questId)
    {
        foreach (var quest in _quests)
        {
            if (quest.Id == questId)
            {
                return quest.IsTracked;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the stored entry itself, or null when no entry has this id.
    /// </summary>
    public QuestEntry GetQuestById(int questId)
    {
        foreach (var quest in _quests)
        {
            if (quest.Id == questId)
            {
                return quest;
            }
        }
        return null;
    }
}
