/*
 * Keeps the per-unit state behind HP feedback during battle playback and returns CueRecord values
 * that tell the caller which tip to spawn or recolour. TriggerHitFlash starts a hit flash and
 * TickHitFlashes fades it. Resource changes make a cue only when a value drops. Boss bars are
 * created by style, phase-step or snapshot calls, then follow the unit's HP, its downing and its
 * revival. Within a timeline session, cues and floating-text ops are matched by unit, tick and
 * text, so whichever comes second recolours the first instead of showing a duplicate.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public enum CueTone
{
    Neutral,
    MpCost,
    MaxHpWound,
    Alert,
}

public enum HpBarVisualStyle
{
    Normal,
    Entering,
    Segmented,
    RawHp,
}

/// <summary>A graphic-font tip to show over a unit, or (ShouldUpgradeToneOnly) to recolour the last one.</summary>
public readonly record struct CueRecord(
    int UnitId, string Category, CueTone Tone, string Text, bool ShouldSpawnNewTip, bool ShouldUpgradeToneOnly);

public sealed class WoundCapState
{
    /// <summary>
    /// Only ever raised: RecordHpCapChange keeps the largest of the stored value, the reported max
    /// and both caps.
    /// </summary>
    public int TrueMaxHp { get; set; }
    public int HpCap { get; set; }
    /// <summary>HP cap as a share of the true max (1 = unwounded).</summary>
    public float HpCapRatio => TrueMaxHp > 0 ? Math.Clamp((float)HpCap / TrueMaxHp, 0f, 1f) : 1f;
}

public readonly record struct MpState(int Mp, int MaxMp)
{
    /// <summary>
    /// A max of 0 or less gives 0 here, while HpCapRatio gives 1 for an unknown max.
    /// </summary>
    public float MpRatio => MaxMp > 0 ? Math.Clamp((float)Mp / MaxMp, 0f, 1f) : 0f;
}

public readonly record struct SpState(int Sp, int MaxSp)
{
    public float SpRatio => MaxSp > 0 ? Math.Clamp((float)Sp / MaxSp, 0f, 1f) : 0f;
}

/// <summary>Top-of-screen boss HP bar of one unit: bars (segments), the current bar's fill, and the content phase.</summary>
public sealed class BossBarState
{
    public int Unit { get; init; }
    public HpBarVisualStyle Style { get; set; }
    public string? BossName { get; set; }
    public int TotalBars { get; set; } = 1;
    public int CurrentBar { get; set; } = 1;
    public float CurrentBarRatio { get; set; } = 1f;
    public int PhaseIndex { get; set; }
    public int PhaseCount { get; set; }
    public string? PhaseName { get; set; }
    public bool Visible { get; set; } = true;
    public bool Downed { get; set; }

    /// <summary>
    /// A bar is mounted only while visible and not downed, and only if it looks like a boss bar:
    /// segmented or raw-HP style, more than one bar, or any phases; a Normal single bar with no
    /// phases stays hidden.
    /// </summary>
    public bool ShouldMountBossBar =>
        Visible && !Downed && (Style is HpBarVisualStyle.Segmented or HpBarVisualStyle.RawHp || TotalBars > 1 || PhaseCount > 0);

    public string FormatPhaseTitle()
    {
        // Example: PhaseIndex 0, PhaseCount 3 and no name give "阶段 1/3", since the index is raised
        // to at least 1; a name with no count gives just the name.
        if (PhaseCount <= 0 && string.IsNullOrWhiteSpace(PhaseName)) return string.Empty;
        var name = string.IsNullOrWhiteSpace(PhaseName) ? "阶段" : PhaseName!.Trim();
        return PhaseCount > 0 ? $"{name} {Math.Max(1, PhaseIndex)}/{PhaseCount}" : name;
    }

    /// <summary>Spreads an overall HP ratio over the bars: 0.55 of 4 bars is bar 3 at 0.2 full.</summary>
    internal void SetOverallRatio(float ratio)
    {
        ratio = float.IsFinite(ratio) ? Math.Clamp(ratio, 0f, 1f) : 0f;
        int bars = Math.Max(1, TotalBars);
        float scaled = ratio * bars;
        int current = Math.Clamp((int)Math.Ceiling(scaled), 1, bars);
        CurrentBar = current;
        // At zero HP the first bar is empty; at exactly 0.5 of 4 bars, scaled is 2, so bar 2 reads
        // full rather than bar 3 empty.
        CurrentBarRatio = ratio <= 0f ? 0f : Math.Clamp(scaled - (current - 1), 0f, 1f);
    }
}

/// <summary>
/// Engine-free HP feedback of a battle: hit flashes, wound caps, MP/SP change cues, floating-text
/// tone upgrades and boss bars. Ticks are 60 per second.
/// </summary>
public sealed class HpFeedbackState
{
    /// <summary>
    /// Used when no positive mask alpha is given and the style is not "heavy"; heavy peaks at 0.85.
    /// </summary>
    private const float DefaultFlashAlpha = 0.6f;
    private const double DefaultFlashSeconds = 0.15d;

    /// <summary>
    /// StartTick and Started let a flash's first tick use an elapsed time computed by the caller
    /// instead of the frame delta.
    /// </summary>
    private sealed class HitFlash
    {
        public float PeakAlpha;
        public double Duration;
        public double Elapsed;
        public int StartTick;
        public bool Started;
    }

    private readonly Dictionary<int, HitFlash> _flashes = new();
    private readonly Dictionary<int, WoundCapState> _wounds = new();
    private readonly Dictionary<int, BossBarState> _bossBars = new();
    // Cues already produced in this session, by (unit, tick, text), so a floating text of the
    // same change recolours the tip instead of adding a second one.
    private readonly Dictionary<(int Unit, int Tick, string Text), CueTone> _recentCues = new();
    /// <summary>
    /// Floating texts seen this session, so a later cue with the same key is marked as already
    /// shown.
    /// </summary>
    private readonly HashSet<(int Unit, int Tick, string Text)> _shownFloatTexts = new();

    /// <summary>
    /// Returns a copied list, so callers can clear units while they iterate.
    /// </summary>
    public IEnumerable<int> TrackedFlashUnits => _flashes.Keys.ToList();
    public IEnumerable<int> TrackedBossUnits => _bossBars.Keys.ToList();
    public bool HasAnyMountedBossBar => _bossBars.Values.Any(b => b.ShouldMountBossBar);
    /// <summary>
    /// The flash count includes flashes that have not been ticked yet.
    /// </summary>
    public bool HasAnyActiveVisual => _flashes.Count > 0 || HasAnyMountedBossBar;

    public static HpBarVisualStyle ParseHpBarStyle(string? style) =>
        (style ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "entering" or "enter" => HpBarVisualStyle.Entering,
            "segmented" or "boss" or "boss_segmented" => HpBarVisualStyle.Segmented,
            "raw_hp" or "rawhp" or "boss_raw_hp" => HpBarVisualStyle.RawHp,
            _ => HpBarVisualStyle.Normal,
        };

    /// <summary>
    /// The timeline argument is not read; the call only resets the two cue-matching sets.
    /// </summary>
    public void BeginTimelineSession(ActionTimeline? timeline)
    {
        _recentCues.Clear();
        _shownFloatTexts.Clear();
    }

    public void EndTimelineSession()
    {
        _recentCues.Clear();
        _shownFloatTexts.Clear();
    }

    // ---- hit flash ----

    public void TriggerHitFlash(int unit, string? style, float? maskAlpha, double? durationOverrideSeconds, int tick)
    {
        // Unit 0 is ignored; a new flash on a unit replaces any running flash and starts again
        // from zero.
        if (unit == 0) return;
        // Example: a mask alpha of 1.4 clamps to 1; a null, zero, negative or NaN alpha falls back
        // to 0.85 for style "heavy" (trimmed, any case) or to 0.6 otherwise.
        float peak = maskAlpha is float a && float.IsFinite(a) && a > 0f
            ? Math.Clamp(a, 0f, 1f)
            : string.Equals(style?.Trim(), "heavy", StringComparison.OrdinalIgnoreCase) ? 0.85f : DefaultFlashAlpha;
        double duration = durationOverrideSeconds is double d && d > 0 ? d : DefaultFlashSeconds;
        _flashes[unit] = new HitFlash { PeakAlpha = peak, Duration = duration, StartTick = tick };
    }

    public float GetHitFlashAlpha(int unit)
    {
        if (!_flashes.TryGetValue(unit, out var f) || f.Duration <= 0) return 0f;
        // Linear fade: a 0.6 peak with 0.05 of 0.15 s elapsed gives 0.4.
        double remaining = 1d - Math.Clamp(f.Elapsed / f.Duration, 0d, 1d);
        return (float)(f.PeakAlpha * remaining);
    }

    /// <summary>
    /// Fades flashes by <paramref name="deltaSeconds"/>; a flash on its first frame advances only by
    /// <paramref name="firstFrameElapsed"/>(unit, startTick). Returns the units whose flash changed
    /// (including ones that just ended).
    /// </summary>
    public IEnumerable<int> TickHitFlashes(double deltaSeconds, Func<int, int, double>? firstFrameElapsed)
    {
        // A NaN, infinite, zero or negative delta advances flashes by nothing beyond their
        // first-frame step.
        double dt = double.IsFinite(deltaSeconds) && deltaSeconds > 0 ? deltaSeconds : 0;
        var touched = new List<int>();
        // Iterates over a copy, because finished flashes are removed from the dictionary inside
        // the loop.
        foreach (var (unit, flash) in _flashes.ToList())
        {
            double step = dt;
            if (!flash.Started)
            {
                flash.Started = true;
                // On its first tick a flash advances only by the callback's time, clamped to at
                // least 0; with no callback it uses the frame delta.
                if (firstFrameElapsed != null) step = Math.Max(0, firstFrameElapsed(unit, flash.StartTick));
            }
            flash.Elapsed += step;
            touched.Add(unit);
            // A finished flash is still reported once, so the caller can clear its mask.
            if (flash.Elapsed >= flash.Duration) _flashes.Remove(unit);
        }
        return touched;
    }

    // ---- resource changes ----

    public (MpState State, CueRecord? Cue) RecordMpChange(int unit, int oldMp, int newMp, int maxMp, int tick, bool suppressed)
    {
        // The new value is always returned, even when no cue is made; a negative max becomes 0.
        var state = new MpState(newMp, Math.Max(0, maxMp));
        // Only a drop makes a cue; example: MP going from 80 to 50 gives the text -30 in the MP
        // cost tone.
        if (suppressed || newMp >= oldMp) return (state, null);
        return (state, Cue(unit, tick, "mp", CueTone.MpCost, $"-{oldMp - newMp}"));
    }

    public (SpState State, CueRecord? Cue) RecordSpChange(int unit, int oldSp, int newSp, int maxSp, int tick, bool suppressed)
    {
        var state = new SpState(newSp, Math.Max(0, maxSp));
        // Same rule as MP, but the cue uses the neutral tone.
        if (suppressed || newSp >= oldSp) return (state, null);
        return (state, Cue(unit, tick, "sp", CueTone.Neutral, $"-{oldSp - newSp}"));
    }

    /// <summary>Records a wound (HP cap) change; a lowered cap gives a wound cue.</summary>
    public (WoundCapState State, CueRecord? Cue) RecordHpCapChange(int unit, int oldCap, int newCap, int trueMaxHp, int tick, bool suppressed)
    {
        // A unit's wound state is created on its first change and kept until ClearUnit or
        // ClearAll.
        if (!_wounds.TryGetValue(unit, out var wound))
            _wounds[unit] = wound = new WoundCapState();
        // Example: with no stored max, a reported max of 0 and a cap going from 500 to 420, this
        // gives TrueMaxHp 500, HpCap 420, ratio 0.84 and the cue text -80.
        wound.TrueMaxHp = Math.Max(wound.TrueMaxHp, Math.Max(trueMaxHp, Math.Max(oldCap, newCap)));
        wound.HpCap = Math.Max(0, newCap);
        if (suppressed || newCap >= oldCap) return (wound, null);
        return (wound, Cue(unit, tick, "wound", CueTone.MaxHpWound, $"-{oldCap - newCap}"));
    }

    public WoundCapState? GetWoundCap(int unit) => _wounds.TryGetValue(unit, out var w) ? w : null;

    /// <summary>A "hit" op with a "word" (e.g. 暴击) gives an alert cue.</summary>
    public CueRecord? EvaluateHitWordCue(TimelineOp op)
    {
        int unit = ReadInt(op, "unit");
        var word = ReadString(op, "word");
        // Needs a numeric unit and a string word; a JSON true in suppress_float suppresses the
        // cue.
        if (unit == 0 || string.IsNullOrWhiteSpace(word) || IsTrue(op, "suppress_float")) return null;
        // Uses the op's own tick, so a floating-text op with the same unit, tick and word can
        // match this cue.
        return Cue(unit, op.T, "hit_word", CueTone.Alert, word.Trim());
    }

    /// <summary>
    /// A floating text that repeats a cue already produced for the unit at the same tick upgrades that
    /// tip's tone; otherwise it is remembered so a later cue of the same change is not shown twice.
    /// </summary>
    public IReadOnlyList<CueRecord> ProcessFloatingTextOp(TimelineOp op)
    {
        int unit = ReadInt(op, "unit");
        var text = ReadString(op, "text")?.Trim();
        // A missing or zero unit, or a blank text, yields no records.
        if (unit == 0 || string.IsNullOrEmpty(text)) return Array.Empty<CueRecord>();
        var key = (unit, op.T, text);
        // The cue came first: return a tone-only record so the caller recolours the existing tip
        // instead of spawning a new one.
        if (_recentCues.TryGetValue(key, out var tone))
            return new[] { new CueRecord(unit, "floating_text", tone, text, false, true) };
        // The floating text came first: remember it, so a later Cue call with the same key sets
        // ShouldUpgradeToneOnly instead of spawning.
        _shownFloatTexts.Add(key);
        return Array.Empty<CueRecord>();
    }

    // ---- boss bars ----

    public BossBarState? GetBossBar(int unit) => _bossBars.TryGetValue(unit, out var b) ? b : null;

    /// <summary>
    /// tick and maxHp are not read; the bar is created if it is absent and is made visible.
    /// </summary>
    public BossBarState? ApplyHpBarStyle(HpBarStyleOpPayload payload, int tick, string? unitName, int maxHp)
    {
        if (payload.Unit == 0) return null;
        var bar = EnsureBar(payload.Unit);
        // The style is always overwritten, so a blank style resets the bar to Normal.
        bar.Style = ParseHpBarStyle(payload.Style);
        // An explicit boss name wins; otherwise the unit name is used, but only if no name is
        // stored yet.
        if (!string.IsNullOrWhiteSpace(payload.BossName)) bar.BossName = payload.BossName.Trim();
        else if (string.IsNullOrWhiteSpace(bar.BossName)) bar.BossName = unitName;
        if (payload.Segments > 0) bar.TotalBars = payload.Segments;
        // The current segment is clamped to the bar count, so 5 with 3 bars becomes 3; a value of
        // 0 or less leaves it unchanged.
        if (payload.CurrentSegment > 0) bar.CurrentBar = Math.Clamp(payload.CurrentSegment, 1, Math.Max(1, bar.TotalBars));
        bar.Visible = true;
        return bar;
    }

    public (BossBarState? State, CueRecord? Cue) ApplyPhaseStep(PhaseStepOpPayload payload, int tick, string? unitName)
    {
        if (payload.Unit == 0) return (null, null);
        var bar = EnsureBar(payload.Unit);
        bar.PhaseIndex = Math.Max(0, payload.PhaseIndex);
        // The count is raised to at least the index, so index 4 with a count of 3 reads 4/4.
        bar.PhaseCount = Math.Max(bar.PhaseIndex, payload.PhaseCount);
        // The name is overwritten even with null, which clears an earlier name.
        bar.PhaseName = payload.PhaseName;
        bar.Visible = true;
        if (string.IsNullOrWhiteSpace(bar.BossName)) bar.BossName = unitName;
        // Only a step that names its phase raises an alert cue, keyed at the caller's tick.
        CueRecord? cue = string.IsNullOrWhiteSpace(payload.PhaseName)
            ? null
            : Cue(payload.Unit, tick, "phase", CueTone.Alert, payload.PhaseName.Trim());
        return (bar, cue);
    }

    /// <summary>Restores boss bars from a snapshot; returns the units it names.</summary>
    public IReadOnlyList<int> ApplyBossPhaseSnapshots(IReadOnlyList<BattleBossPhaseSnapshotDto>? phases, int tick)
    {
        var units = new List<int>();
        foreach (var p in phases ?? Array.Empty<BattleBossPhaseSnapshotDto>())
        {
            if (p == null || p.UnitNumber == 0) continue;
            var bar = EnsureBar(p.UnitNumber);
            // Any Visible value other than false shows the bar.
            bar.Visible = p.Visible != false;
            // Fields absent from the snapshot keep the bar's current values; the phase fields are
            // the exception and are always overwritten.
            if (p.Style != null) bar.Style = ParseHpBarStyle(p.Style);
            if (!string.IsNullOrWhiteSpace(p.BossName)) bar.BossName = p.BossName.Trim();
            if (p.Segments > 0) bar.TotalBars = p.Segments;
            if (p.CurrentSegment > 0) bar.CurrentBar = Math.Clamp(p.CurrentSegment, 1, Math.Max(1, bar.TotalBars));
            if (p.CurrentSegmentRatio is float r && float.IsFinite(r)) bar.CurrentBarRatio = Math.Clamp(r, 0f, 1f);
            bar.PhaseIndex = Math.Max(0, p.PhaseIndex);
            bar.PhaseCount = Math.Max(bar.PhaseIndex, p.PhaseCount);
            bar.PhaseName = p.PhaseName;
            units.Add(p.UnitNumber);
        }
        return units;
    }

    /// <summary>Moves a tracked boss bar to the unit's HP; untracked units return null.</summary>
    public BossBarState? SyncBossBarFromUnitHp(int unit, int hp, int maxHp, int tick)
    {
        // Only units that already have a bar are updated. A max of 0 or less leaves the fill
        // unchanged, and negative HP counts as 0.
        if (!_bossBars.TryGetValue(unit, out var bar)) return null;
        if (maxHp > 0) bar.SetOverallRatio((float)Math.Max(0, hp) / maxHp);
        return bar;
    }

    public void MarkUnitDowned(int unit)
    {
        // The flash is dropped, but the bar is kept and is hidden by ShouldMountBossBar, so a
        // revive can show it again.
        _flashes.Remove(unit);
        if (_bossBars.TryGetValue(unit, out var bar)) bar.Downed = true;
    }

    /// <summary>A revived boss shows its bar again; a currentHp below 0 keeps the frozen fill.</summary>
    public BossBarState? MarkUnitRevived(int unit, int currentHp, int trueMaxHp, int tick)
    {
        if (!_bossBars.TryGetValue(unit, out var bar)) return null;
        bar.Downed = false;
        // Example: 300 of 1200 HP on a 4-bar boss sets bar 1 as full.
        if (currentHp >= 0 && trueMaxHp > 0) bar.SetOverallRatio((float)currentHp / trueMaxHp);
        return bar;
    }

    /// <summary>
    /// The session's cue-matching sets are left alone; ClearAll also resets them.
    /// </summary>
    public void ClearUnit(int unit)
    {
        _flashes.Remove(unit);
        _wounds.Remove(unit);
        _bossBars.Remove(unit);
    }

    public void ClearAll()
    {
        _flashes.Clear();
        _wounds.Clear();
        _bossBars.Clear();
        _recentCues.Clear();
        _shownFloatTexts.Clear();
    }

    private BossBarState EnsureBar(int unit)
    {
        if (!_bossBars.TryGetValue(unit, out var bar))
            _bossBars[unit] = bar = new BossBarState { Unit = unit };
        return bar;
    }

    /// <summary>
    /// Every cue stores its tone under its key, so a floating-text op that arrives later for the
    /// same change can recolour the tip.
    /// </summary>
    private CueRecord Cue(int unit, int tick, string category, CueTone tone, string text)
    {
        var key = (unit, tick, text);
        _recentCues[key] = tone;
        // The same text already shown by a floating text op this tick: recolour it instead.
        bool alreadyShown = _shownFloatTexts.Contains(key);
        return new CueRecord(unit, category, tone, text, !alreadyShown, alreadyShown);
    }

    /// <summary>
    /// Missing keys, non-numbers, fractions and values outside the int range all read as 0, which
    /// the callers above treat as no unit.
    /// </summary>
    private static int ReadInt(TimelineOp op, string key) =>
        op.Fields.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v) ? v : 0;

    private static string? ReadString(TimelineOp op, string key) =>
        op.Fields.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>
    /// Only a JSON true counts; a string "true" or the number 1 does not.
    /// </summary>
    private static bool IsTrue(TimelineOp op, string key) =>
        op.Fields.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.True;
}
