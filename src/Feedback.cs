/*
 * Turns a FeedbackEvent plus an optional title, text and sound into a played sound and, depending
 * on the event's channel flags, a toast and a system chat line. Emit first looks the event up in
 * Registry. It then picks a sound in this order: the title's entry in ActionSounds (for Success
 * events only), then the explicit sound, then the event's default. Text appears only when some is
 * given, so Sound, which calls Emit without text, never shows anything. The two battle helpers
 * skip both tables and go straight to ToastManager.
 */
using System.Collections.Generic;

/// <summary>
/// 反馈表现层:统一"音/视觉反馈 + 可见提示(toast/chat)"出口 · 产品不再逐 call-site
/// 手挑音效(避免「反馈不统一 + 提示不可见」)。产品只发 <see cref="FeedbackEvent"/> · 此处按表 → 播音
/// (per-action 覆盖 > 事件默认)+ 按渠道默认出 toast/chat;里程碑事件播升级特效。
/// 可选资源缺失静默降级(SfxManager 空则停)。逐窗体收口靠 <see cref="Emit(FeedbackEvent, string?, string?, string?)"/> 入口。
/// </summary>
public static class Feedback
{
    /// <summary>
    /// Holds an event's default sound, its output channels as combinable flags, and whether Emit
    /// also calls LevelUpFx.Play.
    /// </summary>
    private readonly record struct Cue(string Sound, FeedbackChannel Channels, bool Milestone);

    // per-action 音效覆盖(已在用的产品 call-site 动作名 · 收口优先于事件默认)。
    private static readonly Dictionary<string, string> ActionSounds = new()
    {
        ["升级成功"] = "ui/ui/ui_level_up",
        ["加经验"] = "ui/ui/ui_item_gain",
        ["加点成功"] = "ui/ui/ui_addpoint_check",
        ["改名成功"] = "ui/ui/right_numbers",
        ["打造成功"] = "ui/ui/ui_practice_levelup",
        ["转换"] = "ui/ui/Choose_brand",
        ["学习生活技能"] = "ui_new/ui_new/ui_button_skill_study",
        ["熟练度"] = "ui/ui/ui_practice",
        ["生活技能"] = "ui_new/ui_new/ui_button_skill_study",
        ["鉴定"] = "ui/ui/ui_equip_identify",
        ["鉴定全部"] = "ui/ui/ui_equip_identify",
        ["清理背包"] = "ui/ui/ui_item_throw",
        ["获取装备"] = "ui/ui/ui_item_gain",
        ["发送道具"] = "ui_new/ui_new/ui_interface_item_give",
        ["队伍换位"] = "ui_new/ui_new/ui_common_select",
        ["阵法"] = "ui_new/ui_new/ui_common_select",
        ["存入仓库"] = "ui/ui/Pickup",
        ["取出仓库"] = "ui_new/ui_new/ui_common_item_click",
        ["全部存入"] = "ui/ui/Pickup",
        ["切换参战"] = "ui_new/ui_new/ui_common_click_tick",
        ["扩页成功"] = "ui_new/ui_new/ui_interface_buy_success",
        ["丢弃成功"] = "ui/ui/ui_item_throw",
        ["整理完成"] = "ui_new/ui_new/ui_common_item_click",
        ["字体"] = "ui_new/ui_new/ui_common_select",
        ["驯养"] = "ui/addon/add_hp",
        ["放生"] = "ui/ui/ui_item_throw",
        ["召唤兽"] = "ui/addon/turnout",
        ["炼妖"] = "ui/ui/ui_starlevelup",
        ["穿戴"] = "ui_new/ui_new/ui_equip_on",
        ["卸下"] = "ui_new/ui_new/ui_equip_off",
        ["上架成功"] = "ui/ui/ui_trade",
        ["已下架"] = "ui_new/ui_new/ui_common_item_click",
        ["重新上架成功"] = "ui/ui/ui_trade",
        ["购买成功"] = "ui_new/ui_new/ui_interface_buy_success",
        ["取回"] = "ui/ui/ui_item_gain",
        ["已取回"] = "ui/ui/ui_item_gain",
        ["机器码已复制"] = "ui_new/ui_new/ui_common_click_tick",
        ["装备截图"] = "ui/ui/camera",
    };

    // 事件默认反馈(兜底:未指定 title 或 title 无 per-action 覆盖时用)。
    private static readonly Dictionary<FeedbackEvent, Cue> Registry = new()
    {
        [FeedbackEvent.Success]         = new("ui/ui/right_numbers", FeedbackChannel.Toast, false),
        [FeedbackEvent.Fail]            = new("ui/ui/error_numbers", FeedbackChannel.Toast, false),
        [FeedbackEvent.Warning]         = new("ui_new/ui_new/ui_common_tip_popup", FeedbackChannel.Toast, false),
        [FeedbackEvent.Notify]          = new("ui/ui/ui_message", FeedbackChannel.Toast, false),
        [FeedbackEvent.Info]            = new("ui/ui/ui_message", FeedbackChannel.Toast, false),
        [FeedbackEvent.Milestone]       = new("ui_new/ui_new/ui_hud_achievement", FeedbackChannel.Toast | FeedbackChannel.Chat, false),
        [FeedbackEvent.Loot]            = new("ui/ui/ui_item_gain", FeedbackChannel.Toast, false),
        [FeedbackEvent.Currency]        = new("ui/ui/ui_trade", FeedbackChannel.Toast, false),
        [FeedbackEvent.Consume]         = new("ui/addon/add_hpmp", FeedbackChannel.Toast, false),
        [FeedbackEvent.OpenPanel]       = new("ui/ui/open", FeedbackChannel.None, false),
        [FeedbackEvent.ClosePanel]      = new("", FeedbackChannel.None, false),
        [FeedbackEvent.ButtonClick]     = new("ui/ui/ui_button_click", FeedbackChannel.None, false),
        [FeedbackEvent.Social]          = new("ui/ui/ui_team_invited", FeedbackChannel.Toast, false),
        [FeedbackEvent.QuestUpdate]     = new("ui_new/ui_new/ui_hud_chapter_complete", FeedbackChannel.Toast | FeedbackChannel.Chat, false),
    };

    /// <summary>产品入口:发反馈事件。Success 事件下 title 优先查 <see cref="ActionSounds"/> 覆盖,其次显式 sound;其余事件显式 sound 优先,否则用事件默认音。</summary>
    public static void Emit(FeedbackEvent ev, string? title = null, string? text = null, string? sound = null)
    {
        // An event missing from Registry produces no sound, toast or chat, only an error log.
        if (!Registry.TryGetValue(ev, out var cue))
        {
            GameLog.E($"[Feedback] 未注册事件 {ev} · 跳过(注册表漏配)");
            return;
        }

        // Emit(Success, "升级成功", t, "x") plays "ui/ui/ui_level_up", because the title override
        // beats the explicit sound. Emit(Fail, "升级成功", t, "x") ignores ActionSounds and plays "x".
        // With no sound given, that Fail call falls back to "ui/ui/error_numbers". Title matching
        // is an exact dictionary key lookup.
        var snd = ev == FeedbackEvent.Success
            ? (!string.IsNullOrEmpty(title) && ActionSounds.TryGetValue(title, out var a) ? a
                : (!string.IsNullOrEmpty(sound) ? sound : cue.Sound))
            : (!string.IsNullOrEmpty(sound) ? sound : cue.Sound);
        // A null or empty pick plays nothing, and a missing SfxManager silently skips playback
        // while the rest of Emit continues.
        if (!string.IsNullOrEmpty(snd))
            SfxManager.Instance?.Play(snd);

        // Without text, neither the toast nor the chat branch fires, even when the event's
        // channels include them.
        bool hasText = !string.IsNullOrEmpty(text);

        // A null title is passed as an empty header. The chat branch below sends only the text and
        // never the title.
        if ((cue.Channels & FeedbackChannel.Toast) != 0 && hasText)
            ToastManager.Instance?.ShowToast(title ?? string.Empty, text!, 2.0f, 0.4f, playSfx: true);
        // Milestone and QuestUpdate are the only registered events with the Chat flag. Each also
        // has the Toast flag, so with text they show both outputs.
        if ((cue.Channels & FeedbackChannel.Chat) != 0 && hasText)
            DORSAREN.Autoload.NetworkAutoload.Instance?.PushSystemChat(text!);
        if (cue.Milestone)
            LevelUpFx.Play();

        // Logs the resolved sound and channels, which shows whether an override or the default was
        // used.
        GameLog.D($"[Feedback] ev={ev} sound={snd} ch={cue.Channels} title='{title}' text='{text}'");
    }

    /// <summary>轻重载:仅播音 · 不带文本故不出提示(常用于点击/开关等纯音场景)。</summary>
    public static void Sound(FeedbackEvent ev, string? sound = null) => Emit(ev, sound: sound);

    /// <summary>战斗系统提示（Toast + 音效）。替换 Helper.ShowBattleSystemTip，
    /// 战斗态也能显系统提示，路由 ToastManager。</summary>
    public static void ShowBattleSystemTip(string message)
    {
        // Bypasses Registry and Emit, so there is no event lookup, no sound selection and no log;
        // this method makes no SfxManager call.
        ToastManager.Instance?.ShowToast("系统提示", message, 2.0f, 0.4f, playSfx: true);
    }

    /// <summary>战斗侦查信息反馈（Toast）。替换 Helper.ShowBattleRevealInfo。</summary>
    public static void ShowBattleRevealInfo(string targetName, int hp, int mp, int rage, string? wuxing = null, int? remainingItems = null)
    {
        // ("A", 100, 50, 0, "金", 3) yields "A 当前 气血:100 魔法:50 愤怒:0 五行:金 剩余道具:3". An empty wuxing
        // or a null item count drops that segment.
        var parts = $"{targetName} 当前 气血:{hp} 魔法:{mp} 愤怒:{rage}";
        if (!string.IsNullOrEmpty(wuxing)) parts += " 五行:" + wuxing;
        if (remainingItems.HasValue) parts += $" 剩余道具:{remainingItems.Value}";
        // Uses a 3.0 duration where the other toasts here use 2.0.
        ToastManager.Instance?.ShowToast("侦查成功", parts, 3.0f, 0.4f, playSfx: true);
    }
}
