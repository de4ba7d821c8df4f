/*
 * Tracks per-unit battle HUD indicators, namely tactics marks, intent telegraphs and foot rings,
 * keyed by unit number, and decides whether each should render. Ops replace or clear one unit's
 * entry, a snapshot replaces all marks and telegraphs at once, and each Apply and Set method
 * returns a BattleHudIndicatorChange naming the units whose rendering may now differ. The render
 * checks combine an entry's Visible flag with the global visibility phase, the playback foot
 * switch and the foot exclusion policy chosen at construction. Kind, severity and camp strings are
 * matched after trimming and lowercasing, and unknown values fall back to a default.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public enum BattleTacticsMarkKind
{
    Focus,
    Support,
    Warning,
}

public enum BattleIntentSeverity
{
    Normal,
    Support,
    Elite,
    Critical,
}

public enum BattleFootIndicatorCamp
{
    Friendly,
    Hostile,
    Observer,
}

/// <summary>Which foot rings may show: observers excluded, or rings kept while head indicators show.</summary>
public enum BattleFootExclusionPolicy
{
    ExcludeObservers,
    HudIndicatorStaysFoot,
}

/// <summary>
/// ExplicitHideAll suppresses every indicator; Playback only restricts foot rings.
/// </summary>
public enum BattleHudVisibilityPhase
{
    Idle,
    Playback,
    ExplicitHideAll,
}

public sealed class BattleTacticsMarkState
{
    public int UnitNumber { get; init; }
    public string MarkId { get; init; } = "";
    public BattleTacticsMarkKind Kind { get; init; }
    public string Text { get; init; } = "";
    public string SubTagText { get; init; } = "";
    public bool Visible { get; init; } = true;
}

public sealed class BattleIntentTelegraphState
{
    public int UnitNumber { get; init; }
    public string IntentKey { get; init; } = "";
    public BattleIntentSeverity Severity { get; init; }
    public int TargetUnit { get; init; }
    public string Label { get; init; } = "";
    public string SubTagText { get; init; } = "";
    public bool Visible { get; init; } = true;
}

public sealed class BattleFootIndicatorState
{
    public int UnitNumber { get; init; }
    public BattleFootIndicatorCamp Camp { get; init; }
    public bool ShowRing { get; init; } = true;
    public bool ShowArrow { get; init; }
    public float ArrowAngleDeg { get; init; }
    public bool Visible { get; init; } = true;
}

/// <summary>
/// AffectedUnits lists units whose indicators may render differently; None is one shared instance
/// with an empty array.
/// </summary>
public readonly record struct BattleHudIndicatorChange(bool Changed, IReadOnlyList<int> AffectedUnits)
{
    public static readonly BattleHudIndicatorChange None = new(false, Array.Empty<int>());
}

/// <summary>
/// Engine-free state of the per-unit battle HUD indicators (tactics marks, intent telegraphs,
/// foot rings) and when each may render.
/// </summary>
public sealed class BattleHudIndicatorState
{
    /// <summary>
    /// Fixed at construction; decides whether observer rings are hidden and whether rings survive
    /// playback under head indicators.
    /// </summary>
    private readonly BattleFootExclusionPolicy _footPolicy;
    private readonly Dictionary<int, BattleTacticsMarkState> _tactics = new();
    private readonly Dictionary<int, BattleIntentTelegraphState> _intents = new();
    private readonly Dictionary<int, BattleFootIndicatorState> _feet = new();
    /// <summary>
    /// When true, foot rings render during Playback just as they do in Idle.
    /// </summary>
    private bool _showFootInPlayback;

    public BattleHudIndicatorState(BattleFootExclusionPolicy footPolicy = BattleFootExclusionPolicy.ExcludeObservers)
    {
        _footPolicy = footPolicy;
    }

    public BattleHudVisibilityPhase VisibilityPhase { get; private set; }

    /// <summary>
    /// Gives every unit with any indicator exactly once, copied into a list rather than returned as
    /// a live view.
    /// </summary>
    public IEnumerable<int> TrackedUnits => _tactics.Keys.Concat(_intents.Keys).Concat(_feet.Keys).Distinct().ToList();

    public bool HasAnyActiveIndicators => _tactics.Count > 0 || _intents.Count > 0 || _feet.Count > 0;

    /// <summary>Top of a head stack: the anchor lifted by the base and any extra lift.</summary>
    public static float ComputeHeadStackStartY(float anchorY, float baseLiftPx, float extraLiftPx) =>
        anchorY - baseLiftPx - Math.Max(0f, extraLiftPx);

    /// <summary>Extra lift for head markers above <paramref name="rows"/> stacked overlay rows.</summary>
    public static float ComputeHeadStackExtraLiftPx(int rows, float rowStridePx, float overlayBaseGapPx, float sockGapPx) =>
        rows <= 0 ? 0f : rows * rowStridePx + overlayBaseGapPx + sockGapPx;

    /// <summary>
    /// Returns null for units with no entry.
    /// </summary>
    public BattleTacticsMarkState? GetTacticsMark(int unit) => _tactics.TryGetValue(unit, out var s) ? s : null;
    public BattleIntentTelegraphState? GetIntentTelegraph(int unit) => _intents.TryGetValue(unit, out var s) ? s : null;
    public BattleFootIndicatorState? GetFootIndicator(int unit) => _feet.TryGetValue(unit, out var s) ? s : null;

    /// <summary>
    /// Marks need only a present, Visible entry and a phase other than ExplicitHideAll; Playback
    /// does not hide them.
    /// </summary>
    public bool ShouldRenderTacticsMark(int unit) =>
        VisibilityPhase != BattleHudVisibilityPhase.ExplicitHideAll && _tactics.TryGetValue(unit, out var s) && s.Visible;

    public bool ShouldRenderIntentTelegraph(int unit) =>
        VisibilityPhase != BattleHudVisibilityPhase.ExplicitHideAll && _intents.TryGetValue(unit, out var s) && s.Visible;

    public bool ShouldRenderFootIndicator(int unit)
    {
        if (VisibilityPhase == BattleHudVisibilityPhase.ExplicitHideAll) return false;
        if (!_feet.TryGetValue(unit, out var foot) || !foot.Visible) return false;
        if (_footPolicy == BattleFootExclusionPolicy.ExcludeObservers && foot.Camp == BattleFootIndicatorCamp.Observer) return false;
        // Outside Playback, or with the playback switch on, a visible ring that is not excluded
        // renders. Under ExcludeObservers, a ring during playback with the switch off is always
        // hidden.
        if (VisibilityPhase != BattleHudVisibilityPhase.Playback || _showFootInPlayback) return true;
        // During playback a ring stays only under a unit that still shows a head indicator.
        return _footPolicy == BattleFootExclusionPolicy.HudIndicatorStaysFoot
            && (ShouldRenderTacticsMark(unit) || ShouldRenderIntentTelegraph(unit));
    }

    /// <summary>
    /// Unit 0 is ignored. A clear reports a change only if the unit had a mark; otherwise the entry
    /// is replaced whole rather than merged, and is always reported as changed.
    /// </summary>
    public BattleHudIndicatorChange ApplyTacticsMark(TacticsMarkOpPayload payload, int tick)
    {
        if (payload.Unit == 0) return BattleHudIndicatorChange.None;
        if (payload.Clear) return Removed(_tactics.Remove(payload.Unit), payload.Unit);
        // Missing strings become empty, and unknown kinds fall back to Focus.
        _tactics[payload.Unit] = new BattleTacticsMarkState
        {
            UnitNumber = payload.Unit,
            MarkId = (payload.MarkId ?? string.Empty).Trim(),
            Kind = ParseTacticsKind(payload.Kind),
            Text = (payload.Text ?? string.Empty).Trim(),
            SubTagText = (payload.SubTag ?? string.Empty).Trim(),
            Visible = payload.Visible,
        };
        return new BattleHudIndicatorChange(true, new[] { payload.Unit });
    }

    public BattleHudIndicatorChange ApplyIntentTelegraph(IntentTelegraphOpPayload payload, int tick)
    {
        if (payload.Unit == 0) return BattleHudIndicatorChange.None;
        // Removing an absent telegraph yields None, so nothing is redrawn.
        if (payload.Clear) return Removed(_intents.Remove(payload.Unit), payload.Unit);
        _intents[payload.Unit] = new BattleIntentTelegraphState
        {
            UnitNumber = payload.Unit,
            IntentKey = (payload.IntentKey ?? string.Empty).Trim(),
            Severity = ParseSeverity(payload.Severity),
            TargetUnit = payload.TargetUnit,
            Label = (payload.Label ?? string.Empty).Trim(),
            SubTagText = (payload.SubTag ?? string.Empty).Trim(),
            Visible = payload.Visible,
        };
        return new BattleHudIndicatorChange(true, new[] { payload.Unit });
    }

    public BattleHudIndicatorChange ApplyFootIndicator(FootIndicatorOpPayload payload, int tick)
    {
        if (payload.Unit == 0) return BattleHudIndicatorChange.None;
        if (payload.Clear) return Removed(_feet.Remove(payload.Unit), payload.Unit);
        _feet[payload.Unit] = new BattleFootIndicatorState
        {
            UnitNumber = payload.Unit,
            Camp = ParseCamp(payload.Camp),
            ShowRing = payload.ShowRing,
            ShowArrow = payload.ShowArrow,
            ArrowAngleDeg = float.IsFinite(payload.ArrowAngleDeg) ? payload.ArrowAngleDeg : 0f,
            Visible = payload.Visible,
        };
        return new BattleHudIndicatorChange(true, new[] { payload.Unit });
    }

    /// <summary>
    /// Replaces tactics marks and intent telegraphs with the snapshot's marks (kind "intent" /
    /// "telegraph" become telegraphs, the other non-bubble kinds tactics marks).
    /// </summary>
    public BattleHudIndicatorChange ApplyActiveMarkSnapshot(IReadOnlyList<BattleActiveMarkSnapshotDto>? marks, int tick)
    {
        // Units that had marks or telegraphs before are reported too, so their removed indicators
        // get redrawn.
        var affected = new HashSet<int>(_tactics.Keys.Concat(_intents.Keys));
        _tactics.Clear();
        _intents.Clear();
        foreach (var mark in marks ?? Array.Empty<BattleActiveMarkSnapshotDto>())
        {
            // Null entries and unit 0 are skipped.
            if (mark == null || mark.UnitNumber == 0) continue;
            var kind = (mark.Kind ?? string.Empty).Trim().ToLowerInvariant();
            // Bubbles are not tracked here and create no entry.
            if (kind == "bubble") continue;
            var label = (mark.Label ?? string.Empty).Trim();
            // Only false hides the mark.
            bool visible = mark.Visible != false;
            // A later mark for the same unit overwrites an earlier one of the same category.
            if (kind is "intent" or "telegraph" or "intent_telegraph")
            {
                _intents[mark.UnitNumber] = new BattleIntentTelegraphState
                {
                    UnitNumber = mark.UnitNumber,
                    Severity = ParseSeverity(mark.Style),
                    Label = label,
                    Visible = visible,
                };
            }
            else
            {
                _tactics[mark.UnitNumber] = new BattleTacticsMarkState
                {
                    UnitNumber = mark.UnitNumber,
                    Kind = ParseTacticsKind(kind is "tactics" or "tactics_mark" ? mark.Style : kind),
                    Text = label,
                    Visible = visible,
                };
            }
            affected.Add(mark.UnitNumber);
        }
        // Changed is false only when no unit had, or now has, a mark or telegraph.
        return new BattleHudIndicatorChange(affected.Count > 0, affected.ToList());
    }

    public BattleHudIndicatorChange SetVisibilityPhase(BattleHudVisibilityPhase phase)
    {
        // Repeating the current phase changes nothing; a real switch reports every tracked unit,
        // because any indicator's visibility may flip.
        if (VisibilityPhase == phase) return BattleHudIndicatorChange.None;
        VisibilityPhase = phase;
        return new BattleHudIndicatorChange(true, TrackedUnits.ToList());
    }

    public BattleHudIndicatorChange SetShowFootIndicatorInPlayback(bool show)
    {
        // Only units with foot entries are reported, since the switch affects only rings.
        if (_showFootInPlayback == show) return BattleHudIndicatorChange.None;
        _showFootInPlayback = show;
        return new BattleHudIndicatorChange(true, _feet.Keys.ToList());
    }

    /// <summary>
    /// Unlike the Apply methods, this returns no change record, so the caller has to redraw the
    /// unit itself.
    /// </summary>
    public void ClearUnit(int unit)
    {
        _tactics.Remove(unit);
        _intents.Remove(unit);
        _feet.Remove(unit);
    }

    /// <summary>
    /// It also returns the phase to Idle and turns the playback switch off; the foot policy stays
    /// as constructed.
    /// </summary>
    public void ClearAll()
    {
        _tactics.Clear();
        _intents.Clear();
        _feet.Clear();
        VisibilityPhase = BattleHudVisibilityPhase.Idle;
        _showFootInPlayback = false;
    }

    private static BattleHudIndicatorChange Removed(bool removed, int unit) =>
        removed ? new BattleHudIndicatorChange(true, new[] { unit }) : BattleHudIndicatorChange.None;

    /// <summary>
    /// Blank or unrecognised kinds, including "focus", map to Focus.
    /// </summary>
    private static BattleTacticsMarkKind ParseTacticsKind(string? kind) => (kind ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "support" or "buff" or "heal" => BattleTacticsMarkKind.Support,
        "warning" or "danger" or "alert" => BattleTacticsMarkKind.Warning,
        _ => BattleTacticsMarkKind.Focus,
    };

    /// <summary>
    /// Anything other than the three listed names is Normal.
    /// </summary>
    private static BattleIntentSeverity ParseSeverity(string? severity) => (severity ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "support" => BattleIntentSeverity.Support,
        "elite" => BattleIntentSeverity.Elite,
        "critical" => BattleIntentSeverity.Critical,
        _ => BattleIntentSeverity.Normal,
    };

    /// <summary>
    /// Both "hostile" and "enemy" mean Hostile; unknown or blank camps default to Friendly, which
    /// the observer exclusion never hides.
    /// </summary>
    private static BattleFootIndicatorCamp ParseCamp(string? camp) => (camp ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "hostile" or "enemy" => BattleFootIndicatorCamp.Hostile,
        "observer" => BattleFootIndicatorCamp.Observer,
        _ => BattleFootIndicatorCamp.Friendly,
    };
}
