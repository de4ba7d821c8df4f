/*
 * Holds the death and turnout settings used in battle visuals. The values are parsed once from the
 * shared JSON rule in BattleVisualCache, or taken from built-in defaults when no rule is present.
 * Building an instance also preloads the turnout sound through OfficialBattleSound. Callers reach
 * the settings only through Current.
 */
namespace Lordemex.Client.Battle.Visual;

public sealed class OfficialDeathDefinition
{
    /// <summary>
    /// Holds only an instance parsed from JSON; default instances are never stored here.
    /// </summary>
    private static OfficialDeathDefinition _current;
    public static OfficialDeathDefinition Current
    {
        get
        {
            // Unsynchronized lazy cache, so concurrent first reads may each parse the JSON, and
            // the last assignment wins.
            if (_current != null) return _current;
            var json = BattleVisualCache.Common?.DeathRuleJson;
            if (!string.IsNullOrWhiteSpace(json)) return _current = new OfficialDeathDefinition(json);
            // With no rule available, each access builds and returns a fresh default instance,
            // preloading the sound again, so a later access can still pick up the JSON once it
            // appears.
            return new OfficialDeathDefinition(null);
        }
    }
    public int LifeDead { get; }
    public int LifeRemoved { get; }
    public int NormalDeadType { get; }
    public string DieAction { get; }
    public int HitCutoffRows { get; }
    public double Speed { get; }
    public double ReferenceWidth { get; }
    public double Precision { get; }
    public int Collisions { get; }
    public int DirectionStep { get; }
    public int DirectionCount { get; }
    public string TurnoutSound { get; }
    private OfficialDeathDefinition(string json)
    {
        // The default branch writes no load log line, unlike the JSON branch.
        if (string.IsNullOrWhiteSpace(json))
        {
            LifeDead = 2;
            LifeRemoved = 3;
            NormalDeadType = 0;
            DieAction = "die";
            HitCutoffRows = 8;
            Speed = 30;
            ReferenceWidth = 800;
            Precision = 10000;
            Collisions = 3;
            DirectionStep = 8;
            DirectionCount = 32;
            TurnoutSound = "sound/ui:addon/turnout";
            OfficialBattleSound.Preload(TurnoutSound);
            return;
        }
        // GetProperty throws KeyNotFoundException for any missing key, and the typed getters throw
        // InvalidOperationException on a wrong JSON kind, so a partial rule fails construction
        // instead of mixing in defaults.
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var root = document.RootElement;
        LifeDead = root.GetProperty("life_dead").GetInt32();
        LifeRemoved = root.GetProperty("life_removed").GetInt32();
        NormalDeadType = root.GetProperty("dead_normal").GetInt32();
        DieAction = root.GetProperty("die_action").GetString();
        HitCutoffRows = root.GetProperty("hit_cutoff_rows").GetInt32();
        // Every setting from speed through sound must sit inside the nested "turnout" object.
        var turnout = root.GetProperty("turnout");
        Speed = turnout.GetProperty("speed").GetDouble();
        ReferenceWidth = turnout.GetProperty("reference_width").GetDouble();
        Precision = turnout.GetProperty("precision").GetDouble();
        Collisions = turnout.GetProperty("collisions").GetInt32();
        DirectionStep = turnout.GetProperty("direction_step").GetInt32();
        DirectionCount = turnout.GetProperty("direction_count").GetInt32();
        TurnoutSound = turnout.GetProperty("sound").GetString();
        OfficialBattleSound.Preload(TurnoutSound);
        GameLog.I($"[OfficialDeath.LOAD] dead={LifeDead} removed={LifeRemoved} type={NormalDeadType} collisions={Collisions}");
    }
}
