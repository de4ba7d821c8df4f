namespace Lordemex.SharedLogic.Network.Dto.Game;

public enum Pan11SchoolGaugeMode
{
    Generic,
    SchoolJiuLi,
    SchoolJiuLiActionCount,
    GenericGauge = Generic,
}

public readonly record struct Pan11SchoolGaugeKey(int Unit, Pan11SchoolGaugeMode Mode, string SchoolKey, string ResourceId);

public sealed class Pan11SpeedupEntry
{
    public int Unit { get; init; }
    public float ModelRate { get; init; } = 1f;
    public float FxRate { get; init; } = 1f;
    /// <summary>Seconds left, or null while it lasts until cleared.</summary>
    public double? RemainingSeconds { get; set; }
}

public sealed record Pan11SchoolGaugeUpdateResult(
    bool Applied, bool Deduplicated, bool ShouldRender, bool UseImmediateVisual, bool PlayAnimatedCue, Pan11SchoolGaugeEntry? Entry)
{
    public static readonly Pan11SchoolGaugeUpdateResult Rejected = new(false, false, false, false, false, null);
}

public sealed record Pan11QteUpdateResult(
    bool Accepted, bool Cancelled, bool IgnoredStaleCancel, bool ReplacedSameId, Pan11QtePromptEntry? ActivePrompt, Pan11QtePromptEntry? RemovedPrompt);

public sealed record Pan11SpeedupUpdateResult(bool Accepted, int Unit, bool Cleared, float EffectiveModelRate, float EffectiveFxRate);

public sealed record Pan11HuanMoUpdateResult(bool Accepted, bool Cleared, Pan11HuanMoEntry? Current);

public sealed record Pan11GaugeSnapshotResult(IReadOnlyList<Pan11SchoolGaugeEntry> AppliedEntries, IReadOnlyList<Pan11SchoolGaugeEntry> RemovedEntries);

public sealed record Pan11AdvanceResult(Pan11QtePromptEntry? ExpiredQte, IReadOnlyList<Pan11HuanMoEntry> ExpiredHuanMoEntries);

public sealed record Pan11ClearUnitResult(bool ShouldHideJiuLiCombo, bool ShouldHideJiuLiActionCount, Pan11QtePromptEntry? RemovedQte);

/// <summary>
/// Engine-free state of school gauges (JiuLi combo / action count and generic gauges), the QTE
/// prompt, war-animation speedups and HuanMo transformations. Ticks are 60 per second.
/// </summary>
public sealed class Pan11SchoolQteSpeedupState
{
    private const double TicksPerSecond = 60d;
    private const int DefaultQteWindowTicks = 90;

    private readonly Dictionary<Pan11SchoolGaugeKey, Pan11SchoolGaugeEntry> _gauges = new();
    private readonly Dictionary<int, Pan11SpeedupEntry> _speedups = new();
    private readonly Dictionary<int, Pan11HuanMoEntry> _huanMo = new();
    private long _qteGeneration;
    private long _huanMoSequence;

    public Pan11QtePromptEntry? ActiveQte { get; private set; }
    public IReadOnlyDictionary<int, Pan11SpeedupEntry> ActiveSpeedups => _speedups;
    public IReadOnlyDictionary<int, Pan11HuanMoEntry> ActiveHuanMoStates => _huanMo;
    public IEnumerable<Pan11SchoolGaugeEntry> ActiveGauges => _gauges.Values;

    public bool HasAnyActiveTimer =>
        ActiveQte != null
        || _speedups.Values.Any(s => s.RemainingSeconds.HasValue)
        || _huanMo.Values.Any(h => h.RemainingSeconds.HasValue);

    public bool HasAnyActiveVisual => ActiveQte != null || _huanMo.Count > 0 || _gauges.Values.Any(g => g.Visible);

    public static Pan11SchoolGaugeKey BuildGaugeKey(int unit, Pan11SchoolGaugeMode mode, string? schoolKey, string? resourceId) =>
        new(unit, mode, (schoolKey ?? string.Empty).Trim(), (resourceId ?? string.Empty).Trim());

    /// <summary>An explicit mode wins, then the school key, then the legacy HUD widget name; anything else is generic.</summary>
    public static Pan11SchoolGaugeMode ParseGaugeMode(string? mode, string? schoolKey, string? hudWidget)
    {
        foreach (var raw in new[] { mode, hudWidget, schoolKey })
        {
            var key = (raw ?? string.Empty).Trim().ToLowerInvariant();
            switch (key)
            {
                case "school_jiuli":
                case "jiuli":
                case "jiuli_combo":
                    return Pan11SchoolGaugeMode.SchoolJiuLi;
                case "school_jiuli_action_count":
                case "jiuli_action_count":
                    return Pan11SchoolGaugeMode.SchoolJiuLiActionCount;
            }
        }
        return Pan11SchoolGaugeMode.Generic;
    }

    public void BeginTimelineSession()
    {
        // A new session starts without a prompt from the previous action.
        ActiveQte = null;
    }

    public Pan11SchoolGaugeUpdateResult ApplySchoolGaugeOp(SchoolGaugeOpPayload payload, int tick)
    {
        if (payload.Unit == 0) return Pan11SchoolGaugeUpdateResult.Rejected;
        var mode = ParseGaugeMode(payload.Mode, payload.SchoolKey, payload.HudWidget);
        return Upsert(new Pan11SchoolGaugeEntry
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
    public Pan11SchoolGaugeUpdateResult ApplyLegacyResourceGauge(int unit, string hudWidget, int value, int total, int tick, string? resourceId)
    {
        var mode = ParseGaugeMode(null, null, hudWidget);
        if (unit == 0 || mode == Pan11SchoolGaugeMode.Generic) return Pan11SchoolGaugeUpdateResult.Rejected;
        return Upsert(new Pan11SchoolGaugeEntry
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

    public Pan11GaugeSnapshotResult ApplySchoolGaugeSnapshots(IReadOnlyList<BattleSchoolGaugeSnapshotDto>? gauges, bool isFull)
    {
        var applied = new List<Pan11SchoolGaugeEntry>();
        var removed = new List<Pan11SchoolGaugeEntry>();
        var seen = new HashSet<Pan11SchoolGaugeKey>();
        foreach (var g in gauges ?? Array.Empty<BattleSchoolGaugeSnapshotDto>())
        {
            if (g == null || g.UnitNumber == 0) continue;
            var entry = new Pan11SchoolGaugeEntry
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
            foreach (var (key, entry) in _gauges.ToArray())
            {
                if (seen.Contains(key)) continue;
                _gauges.Remove(key);
                removed.Add(entry);
            }
        }
        return new Pan11GaugeSnapshotResult(applied, removed);
    }

    public IEnumerable<Pan11SchoolGaugeEntry> GetGenericGauges() =>
        _gauges.Values.Where(g => g.Mode == Pan11SchoolGaugeMode.Generic).ToList();

    public Pan11SchoolGaugeEntry? GetPrimaryJiuLiCombo() => Primary(Pan11SchoolGaugeMode.SchoolJiuLi);

    public Pan11SchoolGaugeEntry? GetPrimaryJiuLiActionCount() => Primary(Pan11SchoolGaugeMode.SchoolJiuLiActionCount);

    public Pan11QteUpdateResult ApplyQtePromptOp(QtePromptOpPayload payload)
    {
        var promptId = (payload.PromptId ?? string.Empty).Trim();
        if (payload.Cancel)
        {
            var active = ActiveQte;
            if (active == null || (promptId.Length > 0 && !string.Equals(active.PromptId, promptId, StringComparison.Ordinal)))
                return new Pan11QteUpdateResult(false, false, true, false, active, null);
            ActiveQte = null;
            return new Pan11QteUpdateResult(true, true, false, false, null, active);
        }

        bool replacedSameId = ActiveQte != null && string.Equals(ActiveQte.PromptId, promptId, StringComparison.Ordinal);
        int windowTicks = payload.WindowTicks > 0 ? payload.WindowTicks : DefaultQteWindowTicks;
        var entry = new Pan11QtePromptEntry
        {
            Unit = payload.Unit,
            PromptId = promptId,
            PromptText = payload.PromptText,
            KeyHint = payload.KeyHint,
            Generation = ++_qteGeneration,
            TotalDurationSeconds = windowTicks / TicksPerSecond,
            RemainingSeconds = windowTicks / TicksPerSecond,
        };
        ActiveQte = entry;
        return new Pan11QteUpdateResult(true, false, false, replacedSameId, entry, null);
    }

    public Pan11SpeedupUpdateResult ApplyWarAnimSpeedupOp(WarAnimSpeedupOpPayload payload)
    {
        if (payload.Unit == 0) return new Pan11SpeedupUpdateResult(false, 0, false, 1f, 1f);
        float model = SanitizeRate(payload.ModelRate);
        float fx = SanitizeRate(payload.FxRate);
        if (payload.Clear || (Math.Abs(model - 1f) < 0.001f && Math.Abs(fx - 1f) < 0.001f))
        {
            _speedups.Remove(payload.Unit);
            return new Pan11SpeedupUpdateResult(true, payload.Unit, true, 1f, 1f);
        }
        _speedups[payload.Unit] = new Pan11SpeedupEntry
        {
            Unit = payload.Unit,
            ModelRate = model,
            FxRate = fx,
            RemainingSeconds = payload.DurationTicks > 0 ? payload.DurationTicks / TicksPerSecond : null,
        };
        return new Pan11SpeedupUpdateResult(true, payload.Unit, false, model, fx);
    }

    public float GetUnitModelSpeedMultiplier(int unit) => _speedups.TryGetValue(unit, out var s) ? s.ModelRate : 1f;

    public float GetUnitFxSpeedMultiplier(int unit) => _speedups.TryGetValue(unit, out var s) ? s.FxRate : 1f;

    public Pan11HuanMoUpdateResult ApplyHuanMoOp(HuanMoOpPayload payload)
    {
        if (payload.Unit == 0) return new Pan11HuanMoUpdateResult(false, false, null);
        var action = (payload.Action ?? string.Empty).Trim().ToLowerInvariant();
        if (payload.Clear || action is "clear" or "exit" or "end")
        {
            bool had = _huanMo.Remove(payload.Unit);
            return new Pan11HuanMoUpdateResult(had, true, null);
        }
        var entry = new Pan11HuanMoEntry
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
        return new Pan11HuanMoUpdateResult(true, false, entry);
    }

    public bool TryGetHuanMoState(int unit, out Pan11HuanMoEntry entry)
    {
        if (_huanMo.TryGetValue(unit, out var found))
        {
            entry = found;
            return true;
        }
        entry = null!;
        return false;
    }

    /// <summary>HuanMo forms carried by stances; a full snapshot drops forms of units it does not list.</summary>
    public void ApplyUnitStanceSnapshots(IReadOnlyList<BattleUnitStanceSnapshotDto>? stances, bool isFull)
    {
        var listed = new HashSet<int>();
        foreach (var stance in stances ?? Array.Empty<BattleUnitStanceSnapshotDto>())
        {
            if (stance == null || stance.UnitNumber == 0) continue;
            listed.Add(stance.UnitNumber);
            if (string.IsNullOrWhiteSpace(stance.HuanMoForm) && string.IsNullOrWhiteSpace(stance.HuanMoAssetId))
            {
                if (isFull) _huanMo.Remove(stance.UnitNumber);
                continue;
            }
            var form = (stance.HuanMoForm ?? string.Empty).Trim();
            var asset = (stance.HuanMoAssetId ?? string.Empty).Trim();
            if (_huanMo.TryGetValue(stance.UnitNumber, out var current)
                && current.FormKey == form && current.AssetId == asset && current.Stage == stance.HuanMoStage)
                continue;
            _huanMo[stance.UnitNumber] = new Pan11HuanMoEntry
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
            foreach (var unit in _huanMo.Keys.Where(u => !listed.Contains(u)).ToList())
                _huanMo.Remove(unit);
        }
    }

    /// <summary>The QTE window runs on <paramref name="qteElapsed"/>; speedups and forms on <paramref name="realElapsed"/>.</summary>
    public Pan11AdvanceResult Advance(double qteElapsed, double realElapsed)
    {
        double qteDt = double.IsFinite(qteElapsed) && qteElapsed > 0 ? qteElapsed : 0;
        double dt = double.IsFinite(realElapsed) && realElapsed > 0 ? realElapsed : 0;
        Pan11QtePromptEntry? expiredQte = null;
        if (ActiveQte != null)
        {
            ActiveQte.RemainingSeconds = Math.Max(0, ActiveQte.RemainingSeconds - qteDt);
            if (ActiveQte.RemainingSeconds <= 0)
            {
                expiredQte = ActiveQte;
                ActiveQte = null;
            }
        }
        foreach (var s in _speedups.Values.ToList())
        {
            if (!s.RemainingSeconds.HasValue) continue;
            s.RemainingSeconds -= dt;
            if (s.RemainingSeconds <= 0) _speedups.Remove(s.Unit);
        }
        var expiredForms = new List<Pan11HuanMoEntry>();
        foreach (var h in _huanMo.Values.ToList())
        {
            if (!h.RemainingSeconds.HasValue) continue;
            h.RemainingSeconds -= dt;
            if (h.RemainingSeconds > 0) continue;
            _huanMo.Remove(h.Unit);
            expiredForms.Add(h);
        }
        return new Pan11AdvanceResult(expiredQte, expiredForms);
    }

    public Pan11ClearUnitResult ClearUnit(int unit)
    {
        bool hideCombo = false, hideActionCount = false;
        foreach (var (key, entry) in _gauges.ToArray())
        {
            if (key.Unit != unit) continue;
            _gauges.Remove(key);
            hideCombo |= entry.Mode == Pan11SchoolGaugeMode.SchoolJiuLi && Primary(Pan11SchoolGaugeMode.SchoolJiuLi) == null;
            hideActionCount |= entry.Mode == Pan11SchoolGaugeMode.SchoolJiuLiActionCount && Primary(Pan11SchoolGaugeMode.SchoolJiuLiActionCount) == null;
        }
        _speedups.Remove(unit);
        _huanMo.Remove(unit);
        Pan11QtePromptEntry? removedQte = null;
        if (ActiveQte != null && ActiveQte.Unit == unit)
        {
            removedQte = ActiveQte;
            ActiveQte = null;
        }
        return new Pan11ClearUnitResult(hideCombo, hideActionCount, removedQte);
    }

    public void ClearAll()
    {
        _gauges.Clear();
        _speedups.Clear();
        _huanMo.Clear();
        ActiveQte = null;
    }

    private Pan11SchoolGaugeUpdateResult Upsert(Pan11SchoolGaugeEntry entry, bool animated)
    {
        var key = KeyOf(entry);
        _gauges.TryGetValue(key, out var previous);
        bool same = previous != null
            && previous.Value == entry.Value && previous.MaxValue == entry.MaxValue
            && previous.SubValue == entry.SubValue && previous.Visible == entry.Visible
            && previous.Label == entry.Label;
        _gauges[key] = entry;
        if (same) return new Pan11SchoolGaugeUpdateResult(true, true, false, true, false, entry);
        // Only a visible rise plays the animated cue; a drop, hide or first sight is set directly.
        bool rise = animated && entry.Visible && previous != null && previous.Visible && entry.Value > previous.Value;
        return new Pan11SchoolGaugeUpdateResult(true, false, true, !rise, rise, entry);
    }

    private Pan11SchoolGaugeEntry? Primary(Pan11SchoolGaugeMode mode) =>
        _gauges.Values.Where(g => g.Mode == mode && g.Visible).OrderBy(g => g.Unit).FirstOrDefault();

    private static Pan11SchoolGaugeKey KeyOf(Pan11SchoolGaugeEntry e) => BuildGaugeKey(e.Unit, e.Mode, e.SchoolKey, e.ResourceId);

    private static float SanitizeRate(float rate) => float.IsFinite(rate) && rate > 0f ? Math.Clamp(rate, 0.05f, 20f) : 1f;
}
