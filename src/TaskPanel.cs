/*
 * Drives a draggable quest window with two tabs: a grouped, collapsible list of active quests with
 * their detail text, and a list of completed entries with a summary and a codex button. Data comes
 * from TaskRegistry. Each change event re-clamps the two selection indices and refreshes every
 * binding, and the bindings pull rows through the Read delegates. The active tab index gates every
 * reader and button rule, so only the shown tab yields rows or actions. Page buttons and the
 * completed-page bindings are wired only once their shell pages report ready, and while in battle
 * the panel is read-only.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using static TaskRegistry;

public partial class TaskPanel : BasePanel
{
    public const int WINDOW_ID = 18;

    private const int DEFAULT_CATEGORY_IDX = 0;
    /// <summary>
    /// Index into TaskRegistry.GetAllCategories for the selected active quest. OnRegistryChanged
    /// clamps it when the list shrinks: with 3 categories and index 5 it becomes 2.
    /// </summary>
    private int _currentCategoryIdx = 0;
    /// <summary>
    /// Index into the completed categories. It is -1 whenever that list is empty, and it resets to
    /// 0 when out of range on a registry change.
    /// </summary>
    private int _selectedCompletedIdx = -1;
    /// <summary>
    /// 0 means the current-quest tab and 1 the completed tab. It is set from the tab group and read
    /// by every reader and button rule.
    /// </summary>
    private int _activeTabIdx = 0;

    private OfficialPanelShell _shell;
    private OfficialKitBindings _bindings;
    private OfficialKitListBinding _completedListBinding;
    private OfficialKitListBinding _completedDetailBinding;
    private OfficialButton _btnAbandon;
    private OfficialButton _btnClaimChoice;
    private OfficialButton _btnOpenCodex;
    /// <summary>
    /// True while a cancel request awaits the registry. It blocks a second cancel and keeps the
    /// abandon button disabled.
    /// </summary>
    private bool _cancelling;
    /// <summary>
    /// Holds the CategoryOrder keys whose quests are hidden under a collapsed header. It is
    /// case-insensitive to match the comparison used when grouping.
    /// </summary>
    private readonly HashSet<string> _collapsedGroups =
        new(StringComparer.OrdinalIgnoreCase);

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;
    /// <summary>
    /// Sets the display order and header labels of quest groups. Categories whose key is not listed
    /// are appended after all groups, without a header.
    /// </summary>
    private static readonly (string key, string label)[] CategoryOrder =
    {
        ("main", "主线"),
        ("side", "支线"),
        ("adventure", "奇遇"),
        ("daily", "日常")
        , ("weekly", "周常"),
        ("dungeon", "副本"),
    };

    public override void _Ready()
    {
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        // Window properties are set before base._Ready, so the base panel sees them during its own
        // setup.
        base._Ready();

        _shell = OfficialPanelShell.Mount(this, "quests");

        // The tab group is optional. Without it _activeTabIdx stays 0 and only the current-quest
        // tab ever produces rows.
        var tabs = _shell.Dialog?.GetNodeOrNull<OfficialTabGroup>("GroupButtonType");
        if (tabs != null)
        {
            var tabW = 260f; var tabGap = 8f; var tabH = 30f;
            tabs.Captions = new[] { "当前任务", "已完成任务" };
            tabs.InterGap = (int)tabGap;
            tabs.FontSize = 16;
            tabs.ButtonSize = OfficialSkinPresets.Vec(tabW, tabH);
            // The box width covers both buttons plus one gap: 260*2+8 = 528.
            OfficialSkinPresets.ApplyBox(tabs, 16f, 38f, tabW * 2 + tabGap, tabH);
            OfficialSkinPresets.StyleOfficialTabGroup(
                tabs,
                "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384",
                OfficialSkinPresets.SubHorizTabPatch);
            // Switching tabs refreshes everything, because each reader returns an empty list for
            // the tab that is not active.
            tabs.TabSelected += idx =>
            {
                _activeTabIdx = idx;
                RefreshAllBindings();
            };
        }

        // Main bindings cover two toggles and the two current-tab lists. The stat dictionary is
        // empty because no plain fields are bound. The quest-tracking toggle is disabled when no
        // active quest is selected or in battle.
        _bindings = new OfficialKitBindings(
            _shell,
            "quests",
            new Dictionary<string, StatField>(),
            toggles: new Dictionary<string, OfficialPanelToggle>
            {
                ["追踪任务"] = new(
                    Read: () => IsCurrentTracked(),
                    Write: OnTrackToggled,
                    Enabled: () => CurrentCategory() != null && !BattleReadOnly()),
                ["追踪面板"] = new(
                    Read: () => B1QuestTracker.Instance?.Visible ?? false,
                    Write: on =>
                    {
                        // The tracker instance may be absent. The write is then dropped, and the
                        // Enabled rule already disables the toggle in that case.
                        if (B1QuestTracker.Instance != null)
                            B1QuestTracker.Instance.Visible = on;
                    },
                    Enabled: () => B1QuestTracker.Instance != null && !BattleReadOnly())
            },
            lists: new Dictionary<string, OfficialPanelList>
            {
                ["任务列表"] = new(
                    Read: ReadCategories,
                    Selected: () => CurrentCategory()?.QuestId.ToString(),
                    Select: SelectCategory),
                ["任务详情"] = new(
                    Read: ReadDetails,
                    Present: (_, parts, _) => ConfigureRichContentLink(parts))
            });

        // Page buttons and completed-page bindings are built only once their page exists.
        // BindCompletedPage guards itself against running twice.
        _shell.WhenPageReady(0, 0, BindActivePageActions);
        _shell.WhenPageReady(0, 1, BindCompletedPage);

        // The handler is subscribed before the initial call, so no change between the two is
        // missed. The call also performs the first full refresh.
        TaskRegistry.Instance.TaskRegistryChanged += OnRegistryChanged;
        OnRegistryChanged();

        // Deferred so the shell has settled its size before the panel copies it and centers.
        CallDeferred(MethodName.FitAndCenter);
        GameLog.I("[OfficialFusion] quests entry=compiled_kit source=TaskRegistry list=source-template");
    }

    public override void _ExitTree()
    {
        // The registry may already be gone at exit, so the handler is removed only if it exists.
        // Bindings are disposed before the shell they were built on.
        if (TaskRegistry.Instance != null)
            TaskRegistry.Instance.TaskRegistryChanged -= OnRegistryChanged;
        _completedListBinding?.Dispose();
        _completedDetailBinding?.Dispose();
        _bindings?.Dispose();
        _shell?.Dispose();
        base._ExitTree();
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        // The countdown refresh runs only while the panel is visible on the current-quest tab.
        if (!Visible || _activeTabIdx != 0) return;

        var cur = CurrentCategory();
        // The pattern fails for a null category, a null expiry or an expiry <= 0, so quests
        // without an expiry never cause per-frame refreshes.
        if (cur?.ExpireUnixSec is not > 0) return;

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // This throttles refreshes to one per wall-clock second: later frames in the same second
        // return here.
        if (now == _lastCountdownTickSec) return;

        _lastCountdownTickSec = now;
        _bindings?.Refresh();
    }

    /// <summary>
    /// Last Unix second whose countdown was refreshed. Setting it to -1 forces a refresh on the
    /// next eligible frame.
    /// </summary>
    private long _lastCountdownTickSec = -1L;

    private void BindActivePageActions()
    {
        // If the ButtonCustom field is an OfficialButton, it is captioned and wired. Any other
        // control under that name is hidden because it cannot be wired.
        if (_shell?.TryField(0, 0, "ButtonCustom") is OfficialButton claimButton)
        {
            _btnClaimChoice = claimButton;
            _btnClaimChoice.CaptionText = "领取奖励";
            _btnClaimChoice.Activated += OnClaimChoiceClicked;
        }
        else if (_shell?.TryField(0, 0, "ButtonCustom") is Control genericClaim)
        {
            genericClaim.Visible = false;
        }

        // The abandon action reuses the page's ButtonIgnore slot with a red preset skin.
        if (_shell?.TryField(0, 0, "ButtonIgnore") is OfficialButton abandon)
        {
            _btnAbandon = abandon;
            OfficialSkinPresets.StylePresetButton(
                _btnAbandon,
                "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084",
                OfficialSkinPresets.RedButtonPatch);
            _btnAbandon.CaptionText = "放弃任务";
            _btnAbandon.Activated += OnAbandonClicked;
        }

        // Sets the buttons' visibility for the current selection as soon as they exist.
        UpdateActionButtons();
    }

    private void BindCompletedPage()
    {
        // Runs once: a non-null list binding means the page was already bound.
        if (_shell == null || _completedListBinding != null) return;
        var listNode = _shell.TryField(0, 1, "ScrollPanelTaskList");
        var detailNode = _shell.TryField(0, 1, "ScrollPanelTaskInfo");

        if (listNode != null)
        {
            // One-column selectable list of completed entries. It is keyed by BuildCompletedKey,
            // so the selection is matched again after each refresh.
            _completedListBinding = new OfficialKitListBinding(_shell,
                listNode,
                new OfficialKitListSpec(
                    new OfficialKitTargetSpec("ScrollPanelTaskList", 0, 1, false),
                    "PanelITEM",
                    new[] { new OfficialKitFieldPairSpec("名称", "RichLabelName") },
                    "ImageSelected",
                    "ImageHover",
                    "",
                    "",
                    System.Array.Empty<string>(),
                    Columns: 1,
                    GapY: 0f,
                    StretchHighlight: true),
                new OfficialPanelList(
                    Read: ReadCompletedCategories,
                    Selected: SelectedCompletedKey,
                    Select: SelectCompletedEntry));
        }
        if (detailNode != null)
        {
            // The detail list has no highlight parts. Its single item carries the summary in
            // RichLabelContent, with link handling from ConfigureRichContentLink.
            _completedDetailBinding = new OfficialKitListBinding(_shell,
                detailNode,
                new OfficialKitListSpec(
                    new OfficialKitTargetSpec("ScrollPanelTaskInfo", 0, 1, false),
                    "PanelITEM",
                    new[]
                    {
                        new OfficialKitFieldPairSpec("名称", "RichLabelName"),
                        new OfficialKitFieldPairSpec("正文", "RichLabelContent")
                    },
                    "",
                    "",
                    "RichLabelContent",
                    BottomPart: "ImageButtomLine",
                    HiddenParts: System.Array.Empty<string>(),
                    Columns: 1,
                    GapY: 0f,
                    StretchHighlight: true),
                new OfficialPanelList(
                    Read: ReadCompletedDetails,
                    Present: (_, parts, _) => ConfigureRichContentLink(parts)));
        }

        // On the completed page, ButtonIgnore is repurposed to open the codex entry of the
        // selected item.
        if (_shell.TryField(0, 1, "ButtonIgnore") is OfficialButton openCodex)
        {
            _btnOpenCodex = openCodex;
            OfficialSkinPresets.StylePresetButton(
                _btnOpenCodex,
                "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
                OfficialSkinPresets.BlueSecondaryButtonPatch);
            _btnOpenCodex.CaptionText = "查看《影神图》";
            _btnOpenCodex.Activated += OnOpenCodexClicked;
        }
        // Initial fill. These bindings are also refreshed on every registry change.
        RefreshCompletedBindings();
    }

    /// <summary>
    /// 正文官版 RichLabel 控件自带链接开关；窗口只补全局面板所需的当前场景上下文。
    /// 标题字段完全交由 kit 的纯文本回退处理，避免富文本控件覆盖官版单行样式。
    /// </summary>
    private void ConfigureRichContentLink(IReadOnlyDictionary<string, Control> parts)
    {
        // Items without a content part are left untouched.
        if (!parts.TryGetValue("RichLabelContent", out var content)) return;
        if (content is OfficialRichText rich && rich.Display != null)
        {
            // Passed as a callback rather than a value, so the battle check and scene id are read
            // whenever the display calls it. The result is 0 in battle or when no SceneManager
            // exists.
            rich.Display.SetCurrentSceneForLink(() =>
                BattleReadOnly() ? 0 : SceneManager.Instance?.CurrentSceneId ?? 0);
            // Links are interactive only when the text has one and the player is not in battle.
            // Both the wrapper and its inner display receive the flag.
            bool linkable = rich.Display.HasLink && !BattleReadOnly();
            rich.Interactive = linkable;
            rich.Display.SetInteractive(linkable);
        }
        else if (content is RichTextDisplay display)
        {
            // Fallback for a bare RichTextDisplay part. It follows the same rules but has no
            // wrapper flag to set.
            display.SetCurrentSceneForLink(() =>
                BattleReadOnly() ? 0 : SceneManager.Instance?.CurrentSceneId ?? 0);
            display.SetInteractive(display.HasLink && !BattleReadOnly());
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // Reopening re-clamps both indices and refreshes all bindings.
        OnRegistryChanged();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        GameLog.D("[UI] TaskPanel.OnClosed");
    }

    public override void _GuiInput(InputEvent ev)
    {
        base._GuiInput(ev);
    }

    // ==================== 渲染 ====================

    private void FitAndCenter()
    {
        if (_shell == null) return;
        // The panel takes the shell's size as both its minimum and current size before syncing the
        // background and centering.
        CustomMinimumSize = Size = _shell.Size;
        SyncBackgroundNow();
        CenterOnGameArea();
    }

    /// <summary>
    /// A missing UIManager counts as not in battle.
    /// </summary>
    private bool BattleReadOnly() => UIManager.Instance?.IsInBattleForUi() ?? false;

    private TaskRegistry.TaskCategory CurrentCategory()
    {
        // Returns null outside the current tab. That hides the active-quest buttons and empties
        // ReadDetails.
        if (_activeTabIdx != 0) return null;
        return TaskRegistry.Instance.GetCategory(_currentCategoryIdx);
    }

    private TaskRegistry.TaskCategory CurrentCompletedCategory()
    {
        // Same gating for the completed tab. An index of -1 is passed to the registry as is.
        if (_activeTabIdx != 1) return null;
        return TaskRegistry.Instance.GetCompletedCategory(_selectedCompletedIdx);
    }

    private void OnRegistryChanged()
    {
        var cats = TaskRegistry.Instance.GetAllCategories();
        // Clamps the selection when the list shrank. An empty list leaves index 0.
        if (_currentCategoryIdx >= cats.Count)
            _currentCategoryIdx = Mathf.Max(0, cats.Count - 1);
        var completed = TaskRegistry.Instance.GetCompletedCategories();
        // No completed entries gives -1. Otherwise an out-of-range selection falls back to the
        // first entry, and a valid one is kept.
        if (completed.Count == 0)
            _selectedCompletedIdx = -1;
        else if (_selectedCompletedIdx < 0 || _selectedCompletedIdx >= completed.Count)
            _selectedCompletedIdx = 0;
        // Forces the next countdown-eligible frame to refresh whatever the second.
        _lastCountdownTickSec = -1L;
        RefreshAllBindings();
        GameLog.D($"[OfficialTask] refreshed active={cats.Count} completed={completed.Count} selected={_currentCategoryIdx}");
    }

    private void RefreshAllBindings()
    {
        _bindings?.Refresh();
        RefreshCompletedBindings();
        UpdateActionButtons();
    }

    private void RefreshCompletedBindings()
    {
        _completedListBinding?.Refresh();
        _completedDetailBinding?.Refresh();
    }

    /// <summary>
    /// Each button shows only on its own tab, and only when the selected entry allows the action.
    /// Battle disables a button rather than hiding it.
    /// </summary>
    private void UpdateActionButtons()
    {
        if (_btnClaimChoice != null)
        {
            var cat = CurrentCategory();
            // Claiming needs a pending choice and at least one reward option.
            bool showClaim = cat is { PendingRewardChoice: true } && cat.RewardChoices is { Count: > 0 };
            _btnClaimChoice.Visible = _activeTabIdx == 0 && showClaim;
            _btnClaimChoice.SetDisabledState(BattleReadOnly());
        }
        if (_btnAbandon != null)
        {
            var cat = CurrentCategory();
            // Main quests are never abandonable, whatever CanCancel says.
            bool canAbandon = cat is { CanCancel: true } &&
                !string.Equals(cat.Category, "main", StringComparison.OrdinalIgnoreCase);
            _btnAbandon.Visible = _activeTabIdx == 0 && canAbandon;
            // Stays disabled for the whole time a cancel request is pending.
            _btnAbandon.SetDisabledState(_cancelling || BattleReadOnly());
        }
        if (_btnOpenCodex != null)
        {
            var cat = CurrentCompletedCategory();
            bool canOpen = cat != null && !string.IsNullOrWhiteSpace(cat.ReplayCodexEntryId);
            _btnOpenCodex.Visible = _activeTabIdx == 1 && canOpen;
            _btnOpenCodex.SetDisabledState(BattleReadOnly());
        }
    }

    private void OnClaimChoiceClicked()
    {
        // Rechecks the visibility conditions, because state may have changed since the button was
        // last updated.
        if (BattleReadOnly()) return;
        var cat = CurrentCategory();
        if (cat is not { PendingRewardChoice: true } || cat.RewardChoices is not { Count: > 0 })
            return;
        QuestRewardChoiceNetClient.TryOpenPendingPromptForQuest(cat);
    }

    private IReadOnlyList<OfficialListItem> ReadCategories()
    {
        // Off the current tab the list is empty, so the completed tab never shows active quests.
        if (_activeTabIdx != 0) return Array.Empty<OfficialListItem>();
        var cats = TaskRegistry.Instance.GetAllCategories();
        if (cats.Count == 0) return Array.Empty<OfficialListItem>();
        // If no category has a group key, the list is flat, in registry order, without headers.
        if (!cats.Any(c => !string.IsNullOrWhiteSpace(c.Category)))
        {
            return cats.Select(cat => new OfficialListItem(cat.QuestId.ToString(), new Dictionary<string, StatField>
            {
                ["名称"] = new StatField("名称", () => cat.Name, StatFieldKind.ReadOnly,
                    ValueColor: cat.SpecialColor),
            })).ToArray();
        }

        // In grouped form, each non-empty group emits a header keyed "cat:"+key, then its quests
        // unless collapsed. For example, two side quests and one daily quest give a header with
        // (2), two rows, a header with (1), and one row.
        var items = new List<OfficialListItem>();
        foreach (var (groupKey, groupLabel) in CategoryOrder)
        {
            var groupItems = cats
                .Where(c => string.Equals(c.Category, groupKey, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (groupItems.Count == 0) continue;

            bool collapsed = _collapsedGroups.Contains(groupKey);
            // The marker reflects the collapse state. Clicking the header toggles it through
            // SelectCategory.
            string marker = collapsed ? "▶" : "▼";
            string headerKey = "cat:" + groupKey;
            items.Add(new OfficialListItem(headerKey,
                new Dictionary<string, StatField>
                {
                    ["名称"] = new StatField("名称",
                        () => $"{marker} {groupLabel} ({groupItems.Count})",
                        StatFieldKind.ReadOnly,
                        ValueColor: OfficialKitAssets.Rgb(0x202336)),
                }));

            if (collapsed) continue;
            foreach (var cat in groupItems)
            {
                // Quest rows are indented by two spaces, and any decay badge is appended in
                // brackets.
                string badge = FormatDecayBadge(cat.DecayTierTag);
                string labelText = string.IsNullOrEmpty(badge)
                    ? "  " + cat.Name
                    : $"  {cat.Name}[{badge}]";
                items.Add(new OfficialListItem(cat.QuestId.ToString(), new Dictionary<string, StatField>
                {
                    ["名称"] = new StatField("名称", () => labelText, StatFieldKind.ReadOnly,
                        ValueColor: cat.SpecialColor),
                }));
            }
        }

        // Quests whose category matches no CategoryOrder key follow all groups, unindented and
        // without a header. This includes null or blank categories.
        foreach (var cat in cats.Where(c => !CategoryOrder.Any(o =>
            string.Equals(o.key, c.Category, StringComparison.OrdinalIgnoreCase))))
            items.Add(new OfficialListItem(cat.QuestId.ToString(), new Dictionary<string, StatField>
            {
                ["名称"] = new StatField("名称", () => cat.Name, StatFieldKind.ReadOnly,
                    ValueColor: cat.SpecialColor),
            }));

        return items;
    }

    private IReadOnlyList<OfficialListItem> ReadDetails()
    {
        var cat = CurrentCategory();
        if (cat == null) return Array.Empty<OfficialListItem>();
        // Builds one item per task, keyed by task id. The text is built inside the field
        // delegates, so each refresh recomputes the countdown.
        return cat.Tasks.Select(task => new OfficialListItem(task.Id, new Dictionary<string, StatField>
        {
            ["名称"] = new StatField("名称", () => BuildDetailHeader(cat, task), StatFieldKind.ReadOnly),
            ["正文"] = new StatField("正文", () => BuildDetailBody(cat, task), StatFieldKind.ReadOnly),
        })).ToArray();
    }

    private static string BuildDetailHeader(TaskCategory cat, TaskData task)
    {
        // Falls back to the quest name when the task has no author, producing "[label] name
        // (badge)", with each optional part dropped when empty.
        string author = string.IsNullOrEmpty(task.Author) ? cat.Name : task.Author;
        string prefix = string.IsNullOrEmpty(cat.CategoryLabel) ? string.Empty : $"[{cat.CategoryLabel}] ";
        string badge = FormatDecayBadge(cat.DecayTierTag);
        string suffix = string.IsNullOrEmpty(badge) ? string.Empty : $" ({badge})";
        return prefix + author + suffix;
    }

    private static string BuildDetailBody(TaskCategory cat, TaskData task)
    {
        string body = task.BBCodeText ?? string.Empty;
        // The category description is appended unless it equals the task text after trimming, so
        // the same text is not shown twice.
        if (!string.IsNullOrWhiteSpace(cat.DetailDescription) &&
            !string.Equals(cat.DetailDescription.Trim(), body.Trim(), StringComparison.Ordinal))
        {
            body = string.IsNullOrEmpty(body) ? cat.DetailDescription : body + "\n" + cat.DetailDescription;
        }
        // An absolute expiry takes precedence over the task's minute counter. Negative minutes
        // mean no timer line at all.
        if (cat.ExpireUnixSec is > 0)
        {
            string countdown = TaskRegistry.FormatRemainingCountdown(cat.ExpireUnixSec);
            // An empty countdown string adds no line.
            if (!string.IsNullOrEmpty(countdown))
                body += $"\n剩余时间: #R{countdown}#D";
        }
        else if (task.RemainingMinutes >= 0)
        {
            // Minutes use two decimals: 12.5 is shown as 12.50.
            body += $"\n剩余时间: #R{task.RemainingMinutes:F2}#D分钟";
        }
        // Colour codes are rewritten last, so the #R codes added above are converted too.
        return SanitizeLightBgColors(body);
    }

    private static string SanitizeLightBgColors(string markup)
    {
        if (string.IsNullOrEmpty(markup)) return string.Empty;
        // Replaces short colour codes with explicit #c hex codes. X6 formats 0xA65200 as A65200,
        // giving #cA65200.
        return markup
            .Replace("#Y", $"#c{0xA65200:X6}", StringComparison.Ordinal)
            .Replace("#G", $"#c{0x187930:X6}", StringComparison.Ordinal)
            .Replace("#W", $"#c{0x121423:X6}", StringComparison.Ordinal)
            .Replace("#R", $"#c{0xD92B2B:X6}", StringComparison.Ordinal);
    }

    private void SelectCategory(string key)
    {
        if (string.IsNullOrEmpty(key)) return;

        // A header row toggles its group: HashSet.Add returns false when the group is already
        // collapsed, and it is then removed. Only the main bindings need a refresh.
        if (key.StartsWith("cat:", StringComparison.Ordinal))
        {
            // Strips the four-character "cat:" prefix.
            string group = key[4..];
            if (!_collapsedGroups.Add(group)) _collapsedGroups.Remove(group);
            _bindings?.Refresh();
            return;
        }

        // The key is the quest id string. An unknown key, or reselecting the current quest,
        // changes nothing.
        int idx = TaskRegistry.Instance.GetAllCategories()
            .FindIndex(cat => cat.QuestId.ToString() == key);
        if (idx < 0 || idx == _currentCategoryIdx) return;

        _currentCategoryIdx = idx;
        // A new selection restarts the countdown throttle, and the event bus receives the registry
        // index.
        _lastCountdownTickSec = -1L;
        if (UIEventBus.Instance != null)
            UIEventBus.Instance.EmitSignal(UIEventBus.SignalName.TaskCategorySelected, idx);
        _bindings?.Refresh();
        UpdateActionButtons();
        GameLog.D($"[OfficialTask] selected quest={key} index={idx}");
    }

    private IReadOnlyList<OfficialListItem> ReadCompletedCategories()
    {
        if (_activeTabIdx != 1) return Array.Empty<OfficialListItem>();
        var completed = TaskRegistry.Instance.GetCompletedCategories();
        if (completed.Count == 0) return Array.Empty<OfficialListItem>();
        // Keys include the list index, so two entries with the same quest key stay distinct.
        return completed.Select((cat, idx) => new OfficialListItem(BuildCompletedKey(cat, idx), new Dictionary<string, StatField>
        {
            ["名称"] = new StatField("名称", () => string.IsNullOrEmpty(cat.CategoryLabel)
                ? cat.Name
                : $"[{cat.CategoryLabel}] {cat.Name}", StatFieldKind.ReadOnly),
        })).ToArray();
    }

    private IReadOnlyList<OfficialListItem> ReadCompletedDetails()
    {
        var done = CurrentCompletedCategory();
        if (done == null) return Array.Empty<OfficialListItem>();
        // The summary prefers the description, then the first task's text, then a fixed message.
        string summary = string.IsNullOrWhiteSpace(done.DetailDescription)
            ? done.Tasks.FirstOrDefault()?.BBCodeText ?? "本世已完结该章节/支线事件。"
            : done.DetailDescription;
        if (!string.IsNullOrWhiteSpace(done.ReplayCodexEntryId))
            summary += "\n\n#I已收录《影神图》条目：" + done.ReplayCodexEntryId + "（可点击下方按钮鉴览前尘）#D";
        // Returns a single item. Its header reuses BuildDetailHeader with a throwaway TaskData
        // whose author is empty, so the header shows the quest name.
        return new[]
        {
            new OfficialListItem("done:" + BuildCompletedKey(done, _selectedCompletedIdx),
                new Dictionary<string, StatField>
                {
                    ["名称"] = new StatField("名称",
                        () => BuildDetailHeader(done, new TaskData(done.QuestId.ToString(), "", summary, -1f)),
                        StatFieldKind.ReadOnly),
                    ["正文"] = new StatField("正文", () => summary, StatFieldKind.ReadOnly),
                })
        };
    }

    private string SelectedCompletedKey()
    {
        var done = CurrentCompletedCategory();
        return done == null ? string.Empty : BuildCompletedKey(done, _selectedCompletedIdx);
    }

    /// <summary>
    /// Uses QuestKey when present, otherwise "done:" plus the quest id, then appends the index. Key
    /// q7 at index 2 gives q7:2.
    /// </summary>
    private static string BuildCompletedKey(TaskCategory cat, int idx) =>
        string.IsNullOrWhiteSpace(cat.QuestKey) ? $"done:{cat.QuestId}:{idx}" : $"{cat.QuestKey}:{idx}";

    private void SelectCompletedEntry(string key)
    {
        var completed = TaskRegistry.Instance.GetCompletedCategories();
        // Rebuilds each entry's key from its position and compares it. No match, or the already
        // selected entry, means no change.
        int idx = completed.FindIndex(cat =>
            BuildCompletedKey(cat, completed.IndexOf(cat)) == key);
        if (idx < 0 || idx == _selectedCompletedIdx) return;
        _selectedCompletedIdx = idx;
        RefreshCompletedBindings();
        UpdateActionButtons();
    }

    private void OnAbandonClicked()
    {
        if (_cancelling || BattleReadOnly()) return;
        var cat = CurrentCategory();
        if (cat == null || !cat.CanCancel ||
            string.Equals(cat.Category, "main", StringComparison.OrdinalIgnoreCase)) return;
        // Cancellation runs only after confirmation. The returned task is discarded, and
        // _cancelling guards against re-entry.
        OfficialModalHelper.ShowConfirm(
            "放弃任务",
            $"确定放弃【{cat.Name}】？放弃后将清除当次进度与绑定任务道具。",
            () => _ = ExecuteCancelQuestAsync(cat),
            null,
            "确认放弃",
            "暂不放弃");
    }

    private async Task ExecuteCancelQuestAsync(TaskCategory cat)
    {
        // The flag is set before the await and cleared in finally, so the button re-enables
        // whether the request completes or throws.
        if (_cancelling) return;
        _cancelling = true;
        UpdateActionButtons();
        try
        {
            // Uses the category captured when the abandon button was clicked, even if the
            // selection changed while the dialog was open.
            await TaskRegistry.Instance.CancelQuestAsync(cat.QuestKey, cat.QuestId);
        }
        finally
        {
            _cancelling = false;
            UpdateActionButtons();
        }
    }

    private void OnOpenCodexClicked()
    {
        if (BattleReadOnly()) return;
        var cat = CurrentCompletedCategory();
        if (cat == null || string.IsNullOrWhiteSpace(cat.ReplayCodexEntryId)) return;
        // Opens the codex at the selected completed entry's id. The guards repeat the button's own
        // visibility rule.
        YingShenTuCodexPanel.OpenToEntry(cat.ReplayCodexEntryId);
    }

    private bool IsCurrentTracked()
    {
        var cat = CurrentCategory();
        // A null category counts as untracked, so the toggle reads off when nothing is selected.
        return cat != null && TaskRegistry.Instance.IsTracked(cat.QuestId);
    }

    private void OnTrackToggled(bool nowTracked)
    {
        // In battle the write is refused, and a refresh puts the toggle back to the registry's
        // state.
        if (BattleReadOnly())
        {
            _bindings?.Refresh();
            return;
        }

        var cat = CurrentCategory();
        if (cat == null) return;

        // The event is raised before the registry changes and carries the category index, not the
        // quest id.
        if (UIEventBus.Instance != null)
            UIEventBus.Instance.EmitSignal(UIEventBus.SignalName.TaskTrackToggleRequested, _currentCategoryIdx);

        TaskRegistry.Instance.SetTracked(cat.QuestId, nowTracked);
        GameLog.D($"[OfficialTask] track quest={cat.QuestId} enabled={nowTracked}");
    }
}
