/*
 * Keeps the battle's environment layers as plain fields and turns them into an EnvRenderSample for
 * a renderer. ApplyOp merges a partial op, ApplySnapshot overwrites everything, and ResetEnv and
 * ClearAll empty it; each returns the fireworks spawned or cleared so callers can start or stop
 * their visuals. Advance has to be called each frame with elapsed seconds: it moves the
 * background-dim fade toward its target and retires fireworks whose duration has passed. The dim
 * is the only interpolated value; every other field switches at once.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// Engine-free battle environment state (weather, dim overlay, formation auras, fireworks).
/// "battle_env" ops and snapshots change it; <see cref="Advance"/> moves dim fades and
/// fireworks forward in real seconds. Timeline ticks are 60 per second.
/// </summary>
public sealed class BattleEnvState
{
    private const double TicksPerSecond = 60d;
    private const double DefaultFireworkSeconds = 1.5d;

    /// <summary>
    /// Live firework cues in spawn order; Advance removes each once its elapsed time reaches its
    /// duration, and resets hand them back as cleared.
    /// </summary>
    private readonly List<FireworkCue> _fireworks = new();
    /// <summary>
    /// Keyed by ordinal, case-sensitive asset key; marking the same key again overwrites the stored
    /// reason.
    /// </summary>
    private readonly Dictionary<string, string> _degradedAssets = new(StringComparer.Ordinal);
    /// <summary>
    /// Gives each spawned cue a unique, increasing Sequence; only ClearAll restarts it, so
    /// numbering continues across ResetEnv and op resets.
    /// </summary>
    private long _fireworkSequence;

    private string _weather = "none";
    private float _weatherIntensity;
    private string _weatherAssetId = "";
    private string _envAssetId = "";
    private string _overlayPreset = "";
    /// <summary>
    /// CurrentDim interpolates linearly from _dimFrom to _dimTarget as _dimElapsed runs from 0 to
    /// _dimDuration, both in seconds.
    /// </summary>
    private float _dimFrom;
    private float _dimTarget;
    private double _dimElapsed;
    private double _dimDuration;
    private string _formationPreset = "";
    private string _formationAssetId = "";
    private string _allyFormationPreset = "";
    private string _allyFormationAssetId = "";
    private string _enemyFormationPreset = "";
    private string _enemyFormationAssetId = "";

    public IReadOnlyList<FireworkCue> ActiveFireworks => _fireworks;

    /// <summary>
    /// Built fresh on each read, so the dim alpha reflects the fade at that moment; HasActiveVisual
    /// builds one too.
    /// </summary>
    public EnvRenderSample CurrentSample => BuildSample();

    public bool HasActiveVisual => CurrentSample.HasActiveVisual;

    /// <summary>
    /// Maps NaN and infinities to 0 and clamps the rest, e.g. 1.4 becomes 1 and -0.2 becomes 0.
    /// </summary>
    public static float SanitizeAlpha(float alpha) => float.IsFinite(alpha) ? Math.Clamp(alpha, 0f, 1f) : 0f;

    public EnvApplyResult ApplyOp(BattleEnvOpPayload payload)
    {
        // A reset ignores every other field in the payload, including any firework, and fades the
        // dim to 0 over TransitionTicks.
        if (payload.Reset)
        {
            var cleared = ResetCore(payload.TransitionTicks);
            return new EnvApplyResult(BuildSample(), true, true, false, null, cleared);
        }

        bool changed = false;
        bool touchedDim = false;
        // Set reports whether the value really differed, so Changed stays false when an op repeats
        // current values; weather is also lowercased and falls back to "none" when blank.
        if (payload.Weather != null) changed |= Set(ref _weather, Normalize(payload.Weather, "none"));
        if (payload.WeatherIntensity is float intensity) changed |= Set(ref _weatherIntensity, SanitizeAlpha(intensity));
        if (payload.WeatherAssetId != null) changed |= Set(ref _weatherAssetId, payload.WeatherAssetId.Trim());
        if (payload.EnvAssetId != null) changed |= Set(ref _envAssetId, payload.EnvAssetId.Trim());
        if (payload.OverlayPreset != null) changed |= Set(ref _overlayPreset, payload.OverlayPreset.Trim());
        if (payload.FormationPreset != null) changed |= Set(ref _formationPreset, payload.FormationPreset.Trim());
        if (payload.FormationAssetId != null) changed |= Set(ref _formationAssetId, payload.FormationAssetId.Trim());
        if (payload.AllyFormationPreset != null) changed |= Set(ref _allyFormationPreset, payload.AllyFormationPreset.Trim());
        if (payload.AllyFormationAssetId != null) changed |= Set(ref _allyFormationAssetId, payload.AllyFormationAssetId.Trim());
        if (payload.EnemyFormationPreset != null) changed |= Set(ref _enemyFormationPreset, payload.EnemyFormationPreset.Trim());
        if (payload.EnemyFormationAssetId != null) changed |= Set(ref _enemyFormationAssetId, payload.EnemyFormationAssetId.Trim());
        // A dim always counts as a change, even when the target is unchanged, because BeginDim
        // restarts the fade from the present alpha.
        if (payload.BgDim is float dim)
        {
            BeginDim(SanitizeAlpha(dim), payload.TransitionTicks);
            touchedDim = true;
            changed = true;
        }

        FireworkCue? spawned = null;
        // Either a preset or an asset id is enough; e.g. FireworkDurationTicks 90 gives 1.5
        // seconds, 0 falls back to the 1.5-second default, and FireworkCount 0 becomes 1.
        if (!string.IsNullOrWhiteSpace(payload.Firework) || !string.IsNullOrWhiteSpace(payload.FireworkAssetId))
        {
            spawned = new FireworkCue
            {
                Sequence = ++_fireworkSequence,
                Preset = (payload.Firework ?? string.Empty).Trim(),
                AssetId = string.IsNullOrWhiteSpace(payload.FireworkAssetId) ? null : payload.FireworkAssetId.Trim(),
                Count = Math.Max(1, payload.FireworkCount),
                DurationSeconds = payload.FireworkDurationTicks > 0 ? payload.FireworkDurationTicks / TicksPerSecond : DefaultFireworkSeconds,
            };
            _fireworks.Add(spawned);
            changed = true;
        }

        // On this path nothing is cleared, so fireworks already running keep playing.
        return new EnvApplyResult(BuildSample(), changed, false, touchedDim, spawned, Array.Empty<FireworkCue>());
    }

    /// <summary>Replaces the whole environment; fireworks are dropped and the dim is applied at once.</summary>
    public EnvApplyResult ApplySnapshot(BattleEnvSnapshotDto snapshot)
    {
        // Running fireworks are returned as cleared so the caller can stop their visuals.
        var cleared = _fireworks.ToArray();
        _fireworks.Clear();
        _weather = Normalize(snapshot.Weather, "none");
        _weatherIntensity = SanitizeAlpha(snapshot.WeatherIntensity);
        _weatherAssetId = (snapshot.WeatherAssetId ?? string.Empty).Trim();
        _envAssetId = (snapshot.EnvAssetId ?? string.Empty).Trim();
        _overlayPreset = (snapshot.OverlayPreset ?? string.Empty).Trim();
        _formationPreset = (snapshot.FormationPreset ?? string.Empty).Trim();
        _formationAssetId = (snapshot.FormationAssetId ?? string.Empty).Trim();
        _allyFormationPreset = (snapshot.AllyFormationPreset ?? string.Empty).Trim();
        _allyFormationAssetId = (snapshot.AllyFormationAssetId ?? string.Empty).Trim();
        _enemyFormationPreset = (snapshot.EnemyFormationPreset ?? string.Empty).Trim();
        _enemyFormationAssetId = (snapshot.EnemyFormationAssetId ?? string.Empty).Trim();
        // Zero ticks gives zero duration, so CurrentDim returns the new target immediately.
        BeginDim(SanitizeAlpha(snapshot.BgDim), 0);
        return new EnvApplyResult(BuildSample(), true, false, true, null, cleared);
    }

    public EnvAdvanceResult Advance(double deltaSeconds)
    {
        // Negative, NaN or infinite deltas count as no time, so a bad frame cannot rewind or
        // corrupt the fade.
        double dt = double.IsFinite(deltaSeconds) && deltaSeconds > 0d ? deltaSeconds : 0d;
        // Capping at the duration keeps the interpolation factor at most 1.
        if (_dimElapsed < _dimDuration)
            _dimElapsed = Math.Min(_dimDuration, _dimElapsed + dt);

        var completed = new List<FireworkCue>();
        // Walking backwards keeps earlier indices valid after RemoveAt, and inserting at the front
        // keeps completed cues in spawn order.
        for (int i = _fireworks.Count - 1; i >= 0; i--)
        {
            var cue = _fireworks[i];
            cue.ElapsedSeconds += dt;
            if (cue.ElapsedSeconds >= cue.DurationSeconds)
            {
                _fireworks.RemoveAt(i);
                completed.Insert(0, cue);
            }
        }
        return new EnvAdvanceResult(BuildSample(), completed);
    }

    /// <summary>Clears the environment (dim fades out) but keeps degraded-asset records.</summary>
    public EnvResetResult ResetEnv() => new(ResetCore(0));

    /// <summary>
    /// Beyond ResetEnv, it also forgets degraded-asset records and restarts numbering, so the next
    /// cue gets Sequence 1.
    /// </summary>
    public EnvResetResult ClearAll()
    {
        var cleared = ResetCore(0);
        _degradedAssets.Clear();
        _fireworkSequence = 0;
        return new EnvResetResult(cleared);
    }

    public void MarkAssetDegraded(string assetKey, string reason)
    {
        // Blank keys are ignored; a null reason is stored as empty.
        if (!string.IsNullOrWhiteSpace(assetKey))
            _degradedAssets[assetKey] = reason ?? string.Empty;
    }

    /// <summary>
    /// Shared by op resets, ResetEnv and ClearAll: returns the fireworks it drops and fades the dim
    /// to 0 over the given ticks.
    /// </summary>
    private IReadOnlyList<FireworkCue> ResetCore(int transitionTicks)
    {
        var cleared = _fireworks.ToArray();
        _fireworks.Clear();
        _weather = "none";
        _weatherIntensity = 0f;
        _weatherAssetId = _envAssetId = _overlayPreset = string.Empty;
        _formationPreset = _formationAssetId = string.Empty;
        _allyFormationPreset = _allyFormationAssetId = string.Empty;
        _enemyFormationPreset = _enemyFormationAssetId = string.Empty;
        BeginDim(0f, transitionTicks);
        return cleared;
    }

    private void BeginDim(float target, int transitionTicks)
    {
        // Starting from the displayed alpha, not the old target, lets a new fade take over
        // mid-transition without a jump; e.g. halfway through 0 to 0.8, a new target of 0.2 fades
        // from 0.4.
        _dimFrom = CurrentDim();
        _dimTarget = target;
        _dimElapsed = 0d;
        // Negative ticks become 0; e.g. 18 ticks is 0.3 seconds.
        _dimDuration = Math.Max(0, transitionTicks) / TicksPerSecond;
    }

    private float CurrentDim()
    {
        // A zero duration or a finished fade yields the target, which also avoids dividing by
        // zero.
        if (_dimDuration <= 0d || _dimElapsed >= _dimDuration) return _dimTarget;
        float t = (float)(_dimElapsed / _dimDuration);
        return _dimFrom + (_dimTarget - _dimFrom) * t;
    }

    private EnvRenderSample BuildSample() => new()
    {
        Weather = _weather,
        WeatherIntensity = _weatherIntensity,
        WeatherAssetId = _weatherAssetId,
        EnvAssetId = _envAssetId,
        OverlayPreset = _overlayPreset,
        CurrentDimAlpha = CurrentDim(),
        TargetDimAlpha = _dimTarget,
        IsTransitioning = _dimDuration > 0d && _dimElapsed < _dimDuration,
        FormationPreset = _formationPreset,
        FormationAssetId = _formationAssetId,
        AllyFormationPreset = _allyFormationPreset,
        AllyFormationAssetId = _allyFormationAssetId,
        EnemyFormationPreset = _enemyFormationPreset,
        EnemyFormationAssetId = _enemyFormationAssetId,
        ActiveFireworkCount = _fireworks.Count,
    };

    /// <summary>
    /// Blank input yields the fallback; anything else is trimmed and lowercased.
    /// </summary>
    private static string Normalize(string? value, string fallback)
    {
        var trimmed = (value ?? string.Empty).Trim();
        return trimmed.Length == 0 ? fallback : trimmed.ToLowerInvariant();
    }

    private static bool Set<T>(ref T field, T value)
    {
        // Uses the type's default equality, so re-sending the same weather string returns false
        // and leaves the field as it is.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        return true;
    }
}

/// <summary>What the environment layers should show right now.</summary>
public readonly struct EnvRenderSample
{
    public string Weather { get; init; }
    public float WeatherIntensity { get; init; }
    public string WeatherAssetId { get; init; }
    public string EnvAssetId { get; init; }
    public string OverlayPreset { get; init; }
    public float CurrentDimAlpha { get; init; }
    public float TargetDimAlpha { get; init; }
    public bool IsTransitioning { get; init; }
    public string FormationPreset { get; init; }
    public string FormationAssetId { get; init; }
    public string AllyFormationPreset { get; init; }
    public string AllyFormationAssetId { get; init; }
    public string EnemyFormationPreset { get; init; }
    public string EnemyFormationAssetId { get; init; }
    public int ActiveFireworkCount { get; init; }

    /// <summary>
    /// Weather counts only when named and not "none" with intensity above 0.001, and dim counts
    /// while either the shown or the target alpha exceeds 0.001, so a fade-out stays active until
    /// it nearly ends. Formation presets count but formation asset ids alone do not; any running
    /// firework counts.
    /// </summary>
    public bool HasActiveVisual =>
        (!string.Equals(Weather, "none", StringComparison.Ordinal) && !string.IsNullOrEmpty(Weather) && WeatherIntensity > 0.001f)
        || CurrentDimAlpha > 0.001f || TargetDimAlpha > 0.001f
        || !string.IsNullOrEmpty(FormationPreset) || !string.IsNullOrEmpty(AllyFormationPreset) || !string.IsNullOrEmpty(EnemyFormationPreset)
        || ActiveFireworkCount > 0;
}

public sealed class FireworkCue
{
    public long Sequence { get; init; }
    public string Preset { get; init; } = "";
    public string? AssetId { get; init; }
    public int Count { get; init; } = 1;
    public double DurationSeconds { get; init; }
    public double ElapsedSeconds { get; set; }
    /// <summary>
    /// Gives the fraction of the cue's run, clamped to 0..1; a zero or negative duration reads as
    /// already complete.
    /// </summary>
    public double Progress => DurationSeconds <= 0d ? 1d : Math.Clamp(ElapsedSeconds / DurationSeconds, 0d, 1d);
}

/// <summary>
/// Changed is false only when an op set every value to what it already held; SpawnedFirework is set
/// only by ApplyOp.
/// </summary>
public sealed record EnvApplyResult(
    EnvRenderSample Sample,
    bool Changed,
    bool WasReset,
    bool TouchedBgDim,
    FireworkCue? SpawnedFirework,
    IReadOnlyList<FireworkCue> ClearedFireworks);

public sealed record EnvAdvanceResult(EnvRenderSample Sample, IReadOnlyList<FireworkCue> CompletedFireworks);

public sealed record EnvResetResult(IReadOnlyList<FireworkCue> ClearedFireworks);
