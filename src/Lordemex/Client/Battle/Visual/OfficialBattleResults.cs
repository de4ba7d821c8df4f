/*
 * Turns official battle stream events into client-side visuals and unit state. A scene supplies a
 * unit resolver and callbacks. Apply switches on the event type and reads fields through the Text,
 * Number and Map helpers. Each case then acts on the resolved unit, calls a static effect or HUD
 * helper, or forwards to a callback. Events that finish their case fall through to one log line,
 * while a fixed set of tip and banner types returns early without logging. ApplyBatch feeds events
 * to Apply one by one, so later events see the state left by earlier ones.
 */
using Lordemex.Client.Battle;
using Lordemex.SharedLogic.BattleProcess.Stream;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Lordemex.Client.Battle.Visual;

/// <summary>官方战斗事件的可见投影。</summary>
public sealed class OfficialBattleResults
{
    /// <summary>
    /// Maps an event's unit id to the scene's unit; every unit-targeted case calls it with the
    /// parsed id.
    /// </summary>
    private readonly Func<int, BattleUnitEntity> _resolve;
    /// <summary>
    /// Receives the ATB progress map, the action-count map and the optional crossed breakpoint and
    /// unit; when null, snapshot events are dropped.
    /// </summary>
    private readonly Action<Dictionary<int, float>, Dictionary<int, int>, float?, int?> _snapshot;
    private readonly Action<string> _battleEnd;
    /// <summary>
    /// These three bindings are optional, but they differ: unit_presence and unit_message events
    /// throw when theirs is null, while a null removal callback just skips unit_removed.
    /// </summary>
    private readonly Action<int> _unitRemoved;
    private readonly Action<int, bool> _unitPresence;
    private readonly Action<int, string, string> _unitMessage;

    public OfficialBattleResults(Func<int, BattleUnitEntity> resolve, Action<Dictionary<int, float>, Dictionary<int, int>, float?, int?> snapshot, Action<string> battleEnd, Action<int> unitRemoved = null, Action<int, bool> unitPresence = null, Action<int, string, string> unitMessage = null) { _resolve = resolve; _snapshot = snapshot; _battleEnd = battleEnd; _unitRemoved = unitRemoved; _unitPresence = unitPresence; _unitMessage = unitMessage; }

    /// <summary>
    /// A missing key and a null value both yield the empty string, so callers can test Length == 0
    /// to detect absence.
    /// </summary>
    private static string Text(BattleEvent ev, string key) => ev.Fields.TryGetValue(key, out var value) ? value?.ToString() ?? "" : "";
    /// <summary>
    /// A missing or empty field makes int.Parse throw FormatException, so each Number call marks a
    /// field the event must carry.
    /// </summary>
    private static int Number(BattleEvent ev, string key) => int.Parse(Text(ev, key), CultureInfo.InvariantCulture);
    private static Dictionary<int, T> Map<T>(BattleEvent ev, string key)
    {
        if (!ev.Fields.TryGetValue(key, out var value)) return new Dictionary<int, T>();
        // Field values arrive as untyped objects; a JSON round trip reshapes them into an
        // int-keyed dictionary of T, and a missing key gives an empty map rather than null.
        return JsonSerializer.Deserialize<Dictionary<int, T>>(JsonSerializer.Serialize(value));
    }

    /// <summary>
    /// Recognizes results of the enemy full-recovery content: the source must match first, then
    /// some types need one more check, such as a revive also needing the same source_buff and an
    /// effect needing the float-down key.
    /// </summary>
    private static bool IsContentRecoveryResult(BattleEvent ev)
    {
        if (Text(ev, "source") != "content.enemy.recover_all") return false;
        return ev.Type switch
        {
            "hp_changed" or "mp_changed" or "status_removed" => true,
            "revive" => Text(ev, "source_buff") == "content.enemy.recover_all",
            "fx_play" => Text(ev, "fx_key") == "unit_float_down",
            _ => false,
        };
    }

    public void Apply(BattleEvent ev)
    {
        switch (ev.Type)
        {
            // Content animations are matched before recovery effects, and a spawn that returns
            // null throws instead of being skipped.
            case "fx_play" when Text(ev, "source") == "content.enemy.animation":
                if (BattleEffectPlayer.SpawnContentEnemyAnimation(_resolve(Number(ev, "at")), Text(ev, "fx_key"), float.Parse(Text(ev, "fps"), CultureInfo.InvariantCulture)) == null) throw new NotSupportedException("已登记战斗动画资源无法加载：" + Text(ev, "fx_key"));
                break;
            case "fx_play" when IsContentRecoveryResult(ev):
                _resolve(Number(ev, "at")).开启浮空落地(double.Parse(Text(ev, "duration_sec"), CultureInfo.InvariantCulture));
                break;
            // Status removals and revives from any other source match no case and only reach the
            // log line.
            case "status_removed" when IsContentRecoveryResult(ev):
                _resolve(Number(ev, "target_id")).取消状态(Text(ev, "status_id"));
                break;
            case "revive" when IsContentRecoveryResult(ev):
                _resolve(Number(ev, "unit_id")).鬼魂复活(0);
                break;
            case "damage": OfficialDamageNumber.Spawn(_resolve(Number(ev, "to")), Number(ev, "amount")); break;
            case "hp_changed":
                {
                    var unit = _resolve(Number(ev, "unit_id"));
                    // Without old_hp, the unit's current value stands in. Example: old 0, new 40
                    // resets the unit; old 30, new 40 resets it only if it is flagged IsDownDead.
                    var oldHp = ev.Fields.ContainsKey("old_hp") ? Number(ev, "old_hp") : unit.气血;
                    var newHp = Number(ev, "new_hp");
                    unit.同步气血(newHp);
                    if (newHp > 0 && (oldHp <= 0 || unit.IsDownDead)) unit.复活重置();
                    break;
                }
            case "max_hp_changed": _resolve(Number(ev, "unit_id")).设置气血上限(Number(ev, "new_max_hp")); break;
            case "mp_changed":
                {
                    var unit = _resolve(Number(ev, "unit_id"));
                    // A max_mp field marks an initialising event that sets both current and
                    // maximum; otherwise only the current value is synced. Rage below follows the
                    // same rule.
                    if (ev.Fields.ContainsKey("max_mp")) unit.设置初始魔法(Number(ev, "new_mp"), Number(ev, "max_mp"));
                    else unit.同步魔法(Number(ev, "new_mp"));
                    break;
                }
            case "rage_changed":
                {
                    var unit = _resolve(Number(ev, "unit_id"));
                    if (ev.Fields.ContainsKey("max_rage")) unit.设置初始愤怒(Number(ev, "new_rage"), Number(ev, "max_rage"));
                    else unit.同步愤怒(Number(ev, "new_rage"));
                    break;
                }
            case "atb_snapshot":
                var breakpoint = Text(ev, "crossed_breakpoint");
                var crossedUnit = Text(ev, "crossed_unit_id");
                // Empty breakpoint or crossed-unit text becomes null, so the callback can tell a
                // plain tick from one that crossed a breakpoint.
                _snapshot?.Invoke(Map<float>(ev, "all_units_progress"), Map<int>(ev, "all_units_action_count"), breakpoint.Length == 0 ? null : float.Parse(breakpoint, CultureInfo.InvariantCulture), crossedUnit.Length == 0 ? null : int.Parse(crossedUnit, CultureInfo.InvariantCulture));
                break;
            case "unit_message":
                (_unitMessage ?? throw new InvalidOperationException("单位台词缺少场景绑定")).Invoke(Number(ev, "unit_id"), Text(ev, "text"), Text(ev, "log_text"));
                break;
            case "battle_drama_beat":
                // hold_ms defaults to 2600 when the field is absent.
                Lordemex.Client.Battle.UI.BattleNarrativeRuleBannerHud.HandleDramaBeat(Text(ev, "speaker"), Text(ev, "text"), Text(ev, "portrait_model"), Text(ev, "atmosphere_preset"), Text(ev, "emotion_style"), Text(ev, "red_annotation"), ev.Fields.ContainsKey("hold_ms") ? Number(ev, "hold_ms") : 2600);
                break;
            case "unit_presence":
                (_unitPresence ?? throw new InvalidOperationException("单位显隐缺少场景绑定")).Invoke(Number(ev, "unit_id"), bool.Parse(Text(ev, "is_hidden")));
                break;
            case "unit_removed": _unitRemoved?.Invoke(Number(ev, "unit_id")); break;
            case "battle_end":
                GameLog.I("[OfficialResult.BATTLE_END] winner=" + Text(ev, "winner") + " performance_complete=true");
                _battleEnd(Text(ev, "winner"));
                break;
            // These presentation-only types return before the log line and leave no trace; unknown
            // types do nothing but log.
            case "system_tip": case "skill_banner": case "floating_text": case "trigger_fired": case "skill_tip": return;
        }
        GameLog.I($"[OfficialResult] type={ev.Type} unit={Text(ev, "unit_id")} target={Text(ev, "to")}");
    }
    public void ApplyBatch(IEnumerable<BattleEvent> events) { foreach (var ev in events) Apply(ev); }
}
