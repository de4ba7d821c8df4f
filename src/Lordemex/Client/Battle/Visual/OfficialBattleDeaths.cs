/*
 * Checks the death-related events of one battle event stream against each other and returns, for
 * each dying unit, an official life state. Removals, deaths and lethal damage must match one to
 * one. Any combination outside that throws NotSupportedException.
 */
using System.Globalization;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.BattleProcess.Stream;

namespace Lordemex.Client.Battle.Visual;

public static class OfficialBattleDeaths
{
    /// <summary>
    /// targets are the units hit in this exchange. A death for any other unit, or a second death
    /// for the same unit, is rejected.
    /// </summary>
    public static Dictionary<int, int> Prepare(BattleEventStream stream, int[] targets)
    {
        var result = new Dictionary<int, int>();
        var removedFromField = new HashSet<int>();
        foreach (var ev in stream.Events.Where(ev => ev.Type == "death"))
        {
            var target = Number(ev, "unit_id");
            if (!targets.Contains(target) || result.ContainsKey(target))
                throw new NotSupportedException(
                    "官服死亡尚未接入非本次命中或重复死亡：" + target);
            var definition = OfficialDeathDefinition.Current;
            // death_param is parsed as a double with invariant culture; 1 maps to LifeRemoved, 2
            // to LifeDead, and any other value throws.
            var param = double.Parse(Text(ev, "death_param"), CultureInfo.InvariantCulture);
            var state = param switch { 1 => definition.LifeRemoved, 2 => definition.LifeDead,
                _ => throw new NotSupportedException("官服尚未接入死亡结果：" + param) };
            result.Add(target, state);
            GameLog.I($"[OfficialDeath.ADAPT] unit={target} server_death_param={param} " +
                $"official_life_state={state} source=server_result presentation=official");
        }
        foreach (var ev in stream.Events.Where(ev => ev.Type == "unit_removed"))
        {
            var target = Number(ev, "unit_id");
            // Each removal must have reason knockfly_killed, belong to a unit already mapped to
            // LifeRemoved, and appear once; the HashSet Add fails on a duplicate.
            if (Text(ev, "reason") != "knockfly_killed" ||
                !result.TryGetValue(target, out var state) ||
                state != OfficialDeathDefinition.Current.LifeRemoved ||
                !removedFromField.Add(target))
                throw new NotSupportedException(
                    $"官服尚未接入本次离场结果：{target} {Text(ev, "reason")}");
        }
        // In the other direction, every LifeRemoved death needs its removal event.
        foreach (var death in result.Where(pair =>
            pair.Value == OfficialDeathDefinition.Current.LifeRemoved))
        {
            if (!removedFromField.Contains(death.Key))
                throw new NotSupportedException(
                    "官服死亡缺少服务端离场结果：" + death.Key);
        }
        foreach (var ev in stream.Events.Where(ev => ev.Type == "damage"))
        {
            // Lethal damage (text "true", any case) to a unit with no death event is rejected; a
            // missing is_lethal reads as empty and counts as not lethal.
            if (Text(ev, "is_lethal").Equals("true", StringComparison.OrdinalIgnoreCase) &&
                !result.ContainsKey(Number(ev, "to")))
                throw new NotSupportedException(
                    "官服致死伤害缺少服务端死亡结果：" + Text(ev, "to"));
        }
        return result;
    }

    /// <summary>
    /// A missing key or null value yields an empty string, so Number then throws FormatException
    /// from int.Parse.
    /// </summary>
    private static string Text(BattleEvent ev, string key) =>
        ev.Fields.TryGetValue(key, out var value) ? value?.ToString() ?? "" : "";

    private static int Number(BattleEvent ev, string key) =>
        int.Parse(Text(ev, key), CultureInfo.InvariantCulture);
}
