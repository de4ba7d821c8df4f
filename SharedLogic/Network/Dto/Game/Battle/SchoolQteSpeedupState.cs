/*
 * Keeps engine-free battle presentation state for school gauges, the single QTE prompt, per-unit
 * animation speedups and HuanMo forms. Op payloads enter through the Apply* methods, which store
 * entries in dictionaries keyed by unit or by gauge key. Each of these methods returns a result
 * record telling the caller whether anything was applied, rendered, animated, cleared or replaced.
 * Snapshot methods reconcile the stored state, and a full snapshot also drops entries it does not
 * list. Advance counts the timers down from elapsed seconds and reports what expired. ClearUnit
 * and ClearAll drop the state for one unit or for all units.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// GenericGauge shares Generic's value, so the two compare equal and ParseGaugeMode only ever
/// returns Generic.
/// </summary>
public enum SchoolGaugeMode
{
    Generic,
    SchoolJiuLi,
    SchoolJiuLiActionCount,
    GenericGauge = Generic,
}

/// <summary>
/// Gauge identity. An update with the same four parts replaces the stored entry, and because
/// BuildGaugeKey trims the strings and maps null to empty, null, "" and " " key the same.
/// </summary>
public readonly record struct SchoolGaugeKey(int Unit, SchoolGaugeMode Mode, string SchoolKey, string ResourceId);

/// <summary>
/// One unit's speed rates, already clamped by SanitizeRate. An entry is stored only when at least
/// one rate differs from 1 by 0.001 or more.
/// </summary>
public sealed class SpeedupEntry
{
    public int Unit { get; init; }
    public float ModelRate { get; init; } = 1f;
    public float FxRate { get; init; } = 1f;
    /// <summary>Seconds left, or null while it lasts until cleared.</summary>
    public double? RemainingSeconds { get; set; }
}

/// <summary>
/// Deduplicated means nothing changed and ShouldRender is false. UseImmediateVisual and
/// PlayAnimatedCue are opposite in every applied result.
/// </summary>
public sealed record SchoolGaugeUpdateResult(
    bool Applied, bool Deduplicated, bool ShouldRender, bool UseImmediateVisual, bool PlayAnimatedCue, SchoolGaugeEntry? Entry)
{
    /// <summary>
    /// Returned for unit 0 and, on the legacy resource path, for a widget that maps to no school
    /// mode.
    /// </summary>
    public static readonly SchoolGaugeUpdateResult Rejected = new(false, false, false, false, false, null);
}

/// <summary>
/// IgnoredStaleCancel is set when a cancel finds no prompt or names a different prompt.
/// ActivePrompt then holds whatever prompt stays active.
/// </summary>
public sealed record QteUpdateResult(
    bool Accepted, bool Cancelled, bool IgnoredStaleCancel, bool ReplacedSameId, QtePromptEntry? ActivePrompt, QtePromptEntry? RemovedPrompt);

/// <summary>
/// The effective rates are the clamped values, or 1 and 1 after a clear or a refused unit.
/// </summary>
public sealed record SpeedupUpdateResult(bool Accepted, int Unit, bool Cleared, float EffectiveModelRate, float EffectiveFxRate);

/// <summary>
/// On a clear, Accepted reports whether the unit had a form at all.
/// </summary>
public sealed record HuanMoUpdateResult(bool Accepted, bool Cleared, HuanMoEntry? Current);

public sealed record GaugeSnapshotResult(IReadOnlyList<SchoolGaugeEntry> AppliedEntries, IReadOnlyList<SchoolGaugeEntry> RemovedEntries);

public sealed record SchoolQteAdvanceResult(QtePromptEntry? ExpiredQte, IReadOnlyList<HuanMoEntry> ExpiredHuanMoEntries);

/// <summary>
/// Each hide flag is true only when removing the unit left no visible gauge of that JiuLi mode on
/// any unit.
/// </summary>
public sealed record ClearUnitResult(bool ShouldHideJiuLiCombo, bool ShouldHideJiuLiActionCount, QtePromptEntry? RemovedQte);

/// <summary>
/// Engine-free state of school gauges (JiuLi combo / action count and generic gauges), the QTE
/// prompt, war-animation speedups and HuanMo transformations. Ticks are 60 per second.
/// </summary>
public sealed class SchoolQteSpeedupState
{
    /// <summary>
    /// Converts tick counts into seconds, so 90 ticks become 1.5 s and 120 ticks become 2 s.
    /// </summary>
    private const double TicksPerSecond = 60d;
    /// <summary>
    /// Used when a prompt gives no positive window: 90 / 60 gives a 1.5 s window.
    /// </summary>
    private const int DefaultQteWindowTicks = 90;

    private readonly Dictionary<SchoolGaugeKey, SchoolGaugeEntry> _gauges = new();
    private readonly Dictionary<int, SpeedupEntry> _speedups = new();
    private readonly Dictionary<int, HuanMoEntry> _huanMo = new();
    /// <summary>
    /// Incremented once per new prompt and never reset, not even by ClearAll.
    /// </summary>
    private long _qteGeneration;
    /// <summary>
    /// Incremented for every stored form, whether it came from an op or a snapshot, so a replaced
    /// form always gets a larger Sequence than the one before it.
    /// </summary>
    private long _huanMoSequence;

    public QtePromptEntry? ActiveQte { get; private set; }
    /// <summary>
    /// These properties hand out the live dictionaries themselves, and Advance changes
    /// RemainingSeconds on their entries in place.
    /// </summary>
    public IReadOnlyDictionary<int, SpeedupEntry> ActiveSpeedups => _speedups;
    public IReadOnlyDictionary<int, HuanMoEntry> ActiveHuanMoStates => _huanMo;
    public IEnumerable<SchoolGaugeEntry> ActiveGauges => _gauges.Values;

    /// <summary>
    /// A QTE prompt always counts down, so it always counts here. Speedups and forms count only
    /// when they carry a duration.
    /// </summary>
    public bool HasAnyActiveTimer =>
        ActiveQte != null
        || _speedups.Values.Any(s => s.RemainingSeconds.HasValue)
        || _huanMo.Values.Any(h => h.RemainingSeconds.HasValue);

    /// <summary>
    /// Speedups never count as a visual, and hidden gauges do not count either.
    /// </summary>
    public bool HasAnyActiveVisual => ActiveQte != null || _huanMo.Count > 0 || _gauges.Values.Any(g => g.Visible);

    public static SchoolGaugeKey BuildGaugeKey(int unit, SchoolGaugeMode mode, string? schoolKey, string? resourceId) =>
        new(unit, mode, (schoolKey ?? string.Empty).Trim(), (resourceId ?? string.Empty).Trim());

    /// <summary>An explicit mode wins, then the school key, then the legacy HUD widget name; anything else is generic.</summary>
    public static SchoolGaugeMode ParseGaugeMode(string? mode, string? schoolKey, string? hudWidget)
    {
        // Candidates are tried in the order mode, hudWidget, schoolKey, and the first known name
        // decides. For example, a mode of "jiuli_action_count" wins over a school key of "jiuli".
        foreach (var raw in new[] { mode, hudWidget, schoolKey })
        {
            // Matching ignores case and surrounding spaces, so " JiuLi " becomes "jiuli".
            var key = (raw ?? string.Empty).Trim().ToLowerInvariant();
            switch (key)
            {
                case "school_jiuli":
                case "jiuli":
                case "jiuli_combo":
                    return SchoolGaugeMode.SchoolJiuLi;
                case "school_jiuli_action_count":
                case "jiuli_action_count":
                    return SchoolGaugeMode.SchoolJiuLiActionCount;
            }
        }
        // Null, empty and unrecognised strings all end up here.
        return SchoolGaugeMode.Generic;
    }

    /// <summary>
    /// Only the prompt is reset here. Gauges, speedups and forms carry over into the new session.
    /// </summary>
    public void BeginTimelineSession()
    {
        // A new session starts without a prompt from the previous action.
        ActiveQte = null;
    }

    /// <summary>
    /// Unit 0 is refused. The entry is stored even when it is hidden, so a later update compares
    /// against it, and animated true lets a visible rise play the cue.
    /// </summary>
    public SchoolGaugeUpdateResult ApplySchoolGaugeOp(SchoolGaugeOpPayload payload, int tick)
    {
        if (payload.Unit == 0) return SchoolGaugeUpdateResult.Rejected;
        var mode = ParseGaugeMode(payload.Mode, payload.SchoolKey, payload.HudWidget);
        return Upsert(new SchoolGaugeEntry
        {
            Unit = payload.Unit,
            Mode = mode,
            SchoolKey = (payload.SchoolKey ?? string.Empty).Trim(),
            ResourceId = (payload.ResourceId ?? string.Empty).Trim(),
            Label = payload.Label,
            Value = payload.Value,
            MaxValue = payload.MaxValue,
            SubValue = payload.SubValue,
            Visible = !payload.Clear && payload.Visible && payload.Value >= 0,
        }, animated: true);
    }

    /// <summary>A "resource" op whose hud_widget names a school gauge; a negative value hides it.</summary>
    public SchoolGaugeUpdateResult ApplyLegacyResourceGauge(int unit, string hudWidget, int value, int total, int tick, string? resourceId)
    {
        // Only the widget name picks the mode, and a Generic result means nothing is stored. The
        // widget name also fills SchoolKey, so these entries key apart from op entries that carry
        // a different school key.
        var mode = ParseGaugeMode(null, null, hudWidget);
        if (unit == 0 || mode == SchoolGaugeMode.Generic) return SchoolGaugeUpdateResult.Rejected;
        return Upsert(new SchoolGaugeEntry
        {
            Unit = unit,
            Mode = mode,
            SchoolKey = (hudWidget ?? string.Empty).Trim(),
            ResourceId = (resourceId ?? string.Empty).Trim(),
            Value = value,
            MaxValue = total,
            Visible = value >= 0,
        }, animated: true);
    }

    /// <summary>
    /// Snapshot entries pass through Upsert without animation, so every change is set directly.
    /// Only entries that actually changed are reported as applied.
    /// </summary>
    public GaugeSnapshotResult ApplySchoolGaugeSnapshots(IReadOnlyList<BattleSchoolGaugeSnapshotDto>? gauges, bool isFull)
    {
        var applied = new List<SchoolGaugeEntry>();
        var removed = new List<SchoolGaugeEntry>();
        // Holds every listed key, including unchanged ones, so that a full snapshot keeps them.
        var seen = new HashSet<SchoolGaugeKey>();
        foreach (var g in gauges ?? Array.Empty<BattleSchoolGaugeSnapshotDto>())
        {
            // Null entries and unit 0 are skipped, and so a full snapshot treats their gauges as
            // unlisted.
            if (g == null || g.UnitNumber == 0) continue;
            var entry = new SchoolGaugeEntry
            {
                Unit = g.UnitNumber,
                Mode = ParseGaugeMode(g.Mode, g.SchoolKey, g.HudWidget),
                SchoolKey = (g.SchoolKey ?? string.Empty).Trim(),
                ResourceId = (g.ResourceId ?? string.Empty).Trim(),
                Label = g.Label,
                Value = g.Value,
                MaxValue = g.MaxValue,
                SubValue = g.SubValue,
                Visible = g.Visible && g.Value >= 0,
            };
            seen.Add(KeyOf(entry));
            var result = Upsert(entry, animated: false);
            if (result.Applied && !result.Deduplicated) applied.Add(entry);
        }
        if (isFull)
        {
            // ToArray copies the pairs first, which allows removal while looping.
            foreach (var (key, entry) in _gauges.ToArray())
            {
                if (seen.Contains(key)) continue;
                _gauges.Remove(key);
                removed.Add(entry);
            }
        }
        return new GaugeSnapshotResult(applied, removed);
    }

    /// <summary>
    /// Returns a list copy, so the result stays fixed while the state changes.
    /// </summary>
    public IEnumerable<SchoolGaugeEntry> GetGenericGauges() =>
        _gauges.Values.Where(g => g.Mode == SchoolGaugeMode.Generic).ToList();

    public SchoolGaugeEntry? GetPrimaryJiuLiCombo() => Primary(SchoolGaugeMode.SchoolJiuLi);

    public SchoolGaugeEntry? GetPrimaryJiuLiActionCount() => Primary(SchoolGaugeMode.SchoolJiuLiActionCount);

    public QteUpdateResult ApplyQtePromptOp(QtePromptOpPayload payload)
    {
        // Null and whitespace both give an empty id.
        var promptId = (payload.PromptId ?? string.Empty).Trim();
        if (payload.Cancel)
        {
            var active = ActiveQte;
            // An empty id cancels any active prompt, while a non-empty id must match exactly with
            // ordinal comparison. For example, cancelling "a" while "b" is active is ignored and
            // "b" stays.
            if (active == null || (promptId.Length > 0 && !string.Equals(active.PromptId, promptId, StringComparison.Ordinal)))
                return new QteUpdateResult(false, false, true, false, active, null);
            ActiveQte = null;
            return new QteUpdateResult(true, true, false, false, null, active);
        }

        // A same-id replace still creates a new entry with a new Generation and a fresh window. An
        // empty id over an active empty-id prompt also counts as the same id.
        bool replacedSameId = ActiveQte != null && string.Equals(ActiveQte.PromptId, promptId, StringComparison.Ordinal);
        // A window of 0 or less falls back to 90 ticks.
        int windowTicks = payload.WindowTicks > 0 ? payload.WindowTicks : DefaultQteWindowTicks;
        var entry = new QtePromptEntry
        {
            Unit = payload.Unit,
            PromptId = promptId,
            PromptText = payload.PromptText,
            KeyHint = payload.KeyHint,
            Generation = ++_qteGeneration,
            TotalDurationSeconds = windowTicks / TicksPerSecond,
            RemainingSeconds = windowTicks / TicksPerSecond,
        };
        // There is only one prompt at a time, and a new prompt replaces the active one whatever
        // unit it belongs to.
        ActiveQte = entry;
        return new QteUpdateResult(true, false, false, replacedSameId, entry, null);
    }

    public SpeedupUpdateResult ApplyWarAnimSpeedupOp(WarAnimSpeedupOpPayload payload)
    {
        // Unit 0 is refused with neutral rates.
        if (payload.Unit == 0) return new SpeedupUpdateResult(false, 0, false, 1f, 1f);
        // Rates are sanitized before the neutral check. A rate of 0 therefore becomes 1, and zero
        // rates on both channels clear the speedup.
        float model = SanitizeRate(payload.ModelRate);
        float fx = SanitizeRate(payload.FxRate);
        // When both rates are within 0.001 of 1, the entry is removed rather than stored. For
        // example, model 1.0005 with fx 1 counts as a clear.
        if (payload.Clear || (Math.Abs(model - 1f) < 0.001f && Math.Abs(fx - 1f) < 0.001f))
        {
            _speedups.Remove(payload.Unit);
            return new SpeedupUpdateResult(true, payload.Unit, true, 1f, 1f);
        }
        // A new op replaces the unit's whole entry, including its timer. DurationTicks of 120
        // gives 2 s, and 0 or less keeps the speedup until it is cleared.
        _speedups[payload.Unit] = new SpeedupEntry
        {
            Unit = payload.Unit,
            ModelRate = model,
            FxRate = fx,
            RemainingSeconds = payload.DurationTicks > 0 ? payload.DurationTicks / TicksPerSecond : null,
        };
        return new SpeedupUpdateResult(true, payload.Unit, false, model, fx);
    }

    /// <summary>
    /// Units without an entry run at rate 1.
    /// </summary>
    public float GetUnitModelSpeedMultiplier(int unit) => _speedups.TryGetValue(unit, out var s) ? s.ModelRate : 1f;

    public float GetUnitFxSpeedMultiplier(int unit) => _speedups.TryGetValue(unit, out var s) ? s.FxRate : 1f;

    public HuanMoUpdateResult ApplyHuanMoOp(HuanMoOpPayload payload)
    {
        if (payload.Unit == 0) return new HuanMoUpdateResult(false, false, null);
        // The action is trimmed and lowercased, so "Clear" and " END " both end the form.
        var action = (payload.Action ?? string.Empty).Trim().ToLowerInvariant();
        if (payload.Clear || action is "clear" or "exit" or "end")
        {
            // Cleared is true even when the unit had no form, and Accepted then is false.
            bool had = _huanMo.Remove(payload.Unit);
            return new HuanMoUpdateResult(had, true, null);
        }
        // Any other action, including an empty one, stores a new form that replaces the unit's
        // previous one.
        var entry = new HuanMoEntry
        {
            Unit = payload.Unit,
            Action = action,
            FormKey = (payload.FormKey ?? string.Empty).Trim(),
            AssetId = (payload.AssetId ?? string.Empty).Trim(),
            Stage = payload.Stage,
            Sequence = ++_huanMoSequence,
            RemainingSeconds = payload.DurationTicks > 0 ? payload.DurationTicks / TicksPerSecond : null,
        };
        _huanMo[payload.Unit] = entry;
        return new HuanMoUpdateResult(true, false, entry);
    }

    public bool TryGetHuanMoState(int unit, out HuanMoEntry entry)
    {
        if (_huanMo.TryGetValue(unit, out var found))
        {
            entry = found;
            return true;
        }
        // On false the out value is null despite its non-null type.
        entry = null!;
        return false;
    }

    /// <summary>HuanMo forms carried by stances; a full snapshot drops forms of units it does not list.</summary>
    public void ApplyUnitStanceSnapshots(IReadOnlyList<BattleUnitStanceSnapshotDto>? stances, bool isFull)
    {
        // Records units even when their form is blank, so the full sweep below does not remove
        // them a second time.
        var listed = new HashSet<int>();
        foreach (var stance in stances ?? Array.Empty<BattleUnitStanceSnapshotDto>())
        {
            if (stance == null || stance.UnitNumber == 0) continue;
            listed.Add(stance.UnitNumber);
            // A blank form and a blank asset together mean no form. Only a full snapshot removes
            // the entry; a delta snapshot leaves an op-set form in place.
            if (string.IsNullOrWhiteSpace(stance.HuanMoForm) && string.IsNullOrWhiteSpace(stance.HuanMoAssetId))
            {
                if (isFull) _huanMo.Remove(stance.UnitNumber);
                continue;
            }
            var form = (stance.HuanMoForm ?? string.Empty).Trim();
            var asset = (stance.HuanMoAssetId ?? string.Empty).Trim();
            // An unchanged form keeps its existing entry, Sequence and remaining timer, so
            // repeated snapshots do not restart it.
            if (_huanMo.TryGetValue(stance.UnitNumber, out var current)
                && current.FormKey == form && current.AssetId == asset && current.Stage == stance.HuanMoStage)
                continue;
            // A form set by a snapshot has no RemainingSeconds, so it lasts until it is cleared.
            _huanMo[stance.UnitNumber] = new HuanMoEntry
            {
                Unit = stance.UnitNumber,
                Action = "snapshot",
                FormKey = form,
                AssetId = asset,
                Stage = stance.HuanMoStage,
                Sequence = ++_huanMoSequence,
            };
        }
        if (isFull)
        {
            // ToList copies the keys first, which allows removal while looping.
            foreach (var unit in _huanMo.Keys.Where(u => !listed.Contains(u)).ToList())
                _huanMo.Remove(unit);
        }
    }

    /// <summary>The QTE window runs on <paramref name="qteElapsed"/>; speedups and forms on <paramref name="realElapsed"/>.</summary>
    public SchoolQteAdvanceResult Advance(double qteElapsed, double realElapsed)
    {
        // Negative, NaN or infinite elapsed values count as 0, so timers never run backwards.
        double qteDt = double.IsFinite(qteElapsed) && qteElapsed > 0 ? qteElapsed : 0;
        double dt = double.IsFinite(realElapsed) && realElapsed > 0 ? realElapsed : 0;
        QtePromptEntry? expiredQte = null;
        if (ActiveQte != null)
        {
            // Clamped at 0. For example, 0.2 s left with 0.5 s elapsed gives 0, and the prompt
            // expires.
            ActiveQte.RemainingSeconds = Math.Max(0, ActiveQte.RemainingSeconds - qteDt);
            if (ActiveQte.RemainingSeconds <= 0)
            {
                expiredQte = ActiveQte;
                ActiveQte = null;
            }
        }
        // Expired speedups are removed without being reported, and the getters then return 1 for
        // that unit.
        foreach (var s in _speedups.Values.ToList())
        {
            if (!s.RemainingSeconds.HasValue) continue;
            s.RemainingSeconds -= dt;
            if (s.RemainingSeconds <= 0) _speedups.Remove(s.Unit);
        }
        var expiredForms = new List<HuanMoEntry>();
        // Forms whose timer reaches 0 or less are removed and also returned in the expired list.
        foreach (var h in _huanMo.Values.ToList())
        {
            if (!h.RemainingSeconds.HasValue) continue;
            h.RemainingSeconds -= dt;
            if (h.RemainingSeconds > 0) continue;
            _huanMo.Remove(h.Unit);
            expiredForms.Add(h);
        }
        return new SchoolQteAdvanceResult(expiredQte, expiredForms);
    }

    /// <summary>
    /// Removes every gauge of the unit, along with its speedup and its form, and the QTE prompt
    /// only when the prompt belongs to this unit.
    /// </summary>
    public ClearUnitResult ClearUnit(int unit)
    {
        bool hideCombo = false, hideActionCount = false;
        foreach (var (key, entry) in _gauges.ToArray())
        {
            if (key.Unit != unit) continue;
            _gauges.Remove(key);
            // Primary is checked after each removal, so a flag is set only when no visible gauge
            // of that mode remains on any unit. For example, removing unit 3's combo while unit
            // 5's is visible leaves hideCombo false.
            hideCombo |= entry.Mode == SchoolGaugeMode.SchoolJiuLi && Primary(SchoolGaugeMode.SchoolJiuLi) == null;
            hideActionCount |= entry.Mode == SchoolGaugeMode.SchoolJiuLiActionCount && Primary(SchoolGaugeMode.SchoolJiuLiActionCount) == null;
        }
        _speedups.Remove(unit);
        _huanMo.Remove(unit);
        QtePromptEntry? removedQte = null;
        if (ActiveQte != null && ActiveQte.Unit == unit)
        {
            removedQte = ActiveQte;
            ActiveQte = null;
        }
        return new ClearUnitResult(hideCombo, hideActionCount, removedQte);
    }

    public void ClearAll()
    {
        _gauges.Clear();
        _speedups.Clear();
        _huanMo.Clear();
        ActiveQte = null;
    }

    /// <summary>
    /// Always overwrites the stored entry, even when nothing changed, so the newest object is the
    /// one kept.
    /// </summary>
    private SchoolGaugeUpdateResult Upsert(SchoolGaugeEntry entry, bool animated)
    {
        var key = KeyOf(entry);
        _gauges.TryGetValue(key, out var previous);
        // SubValue is compared as a nullable value, so null and 0 differ. Label uses ordinal
        // string equality.
        bool same = previous != null
            && previous.Value == entry.Value && previous.MaxValue == entry.MaxValue
            && previous.SubValue == entry.SubValue && previous.Visible == entry.Visible
            && previous.Label == entry.Label;
        _gauges[key] = entry;
        if (same) return new SchoolGaugeUpdateResult(true, true, false, true, false, entry);
        // Only a visible rise plays the animated cue; a drop, hide or first sight is set directly.
        bool rise = animated && entry.Visible && previous != null && previous.Visible && entry.Value > previous.Value;
        return new SchoolGaugeUpdateResult(true, false, true, !rise, rise, entry);
    }

    /// <summary>
    /// Picks the visible gauge of the mode with the lowest unit number. Hidden entries are never
    /// primary.
    /// </summary>
    private SchoolGaugeEntry? Primary(SchoolGaugeMode mode) =>
        _gauges.Values.Where(g => g.Mode == mode && g.Visible).OrderBy(g => g.Unit).FirstOrDefault();

    /// <summary>
    /// Builds the key from the entry's own fields, which are trimmed again in BuildGaugeKey.
    /// </summary>
    private static SchoolGaugeKey KeyOf(SchoolGaugeEntry e) => BuildGaugeKey(e.Unit, e.Mode, e.SchoolKey, e.ResourceId);

    /// <summary>
    /// NaN, infinity, 0 and negative rates become 1. Other rates are clamped to the range 0.05 to
    /// 20, so 50 becomes 20 and 0.01 becomes 0.05.
    /// </summary>
    private static float SanitizeRate(float rate) => float.IsFinite(rate) && rate > 0f ? Math.Clamp(rate, 0.05f, 20f) : 1f;
}
