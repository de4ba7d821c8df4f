using Lordemex.SharedLogic.Battle;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>One accepted music op; Generation tags the async request it dispatches.</summary>
public readonly record struct BattleMusicTransition(
    string Action, BattleMusicDispatchRoute Route, int Generation, int TargetMusicId, string TargetMusicEvent,
    bool? ExplicitIsAdvanced, int FadeMs, bool Loop);

/// <summary>
/// Engine-free battle music override state. Each op bumps the generation; an async result only
/// commits when its generation is still current, so a late callback never revives stale music.
/// </summary>
public sealed class BattleMusicControlState
{
    private BattleMusicDispatchRoute _pendingRoute;

    public int Generation { get; private set; }
    /// <summary>A custom song (or an explicit stop) replaced the default battle music.</summary>
    public bool IsCustomOverride { get; private set; }
    public bool HasPendingCustomOverride { get; private set; }

    public BattleMusicTransition ApplyOp(BattleMusicOpPayload? payload, bool hasMusicManager = true)
    {
        payload ??= new BattleMusicOpPayload();
        var action = (payload.Action ?? "").Trim().ToLowerInvariant();
        var musicEvent = (payload.MusicEvent ?? "").Trim();
        var musicId = payload.MusicId;
        if (musicId <= 0 && TryParseMusicIdFromEvent(musicEvent, out var parsed)) musicId = parsed;

        var route = action switch
        {
            "stop" or "mute" => BattleMusicDispatchRoute.Stop,
            "restore" or "default" or "reset" => BattleMusicDispatchRoute.RestoreDefault,
            _ when musicId > 0 => BattleMusicDispatchRoute.ByMusicId,
            _ when musicEvent.Length > 0 => BattleMusicDispatchRoute.ByEvent,
            _ => BattleMusicDispatchRoute.RestoreDefault,
        };
        if (action.Length == 0) action = route == BattleMusicDispatchRoute.RestoreDefault ? "restore" : "play";

        Generation++;
        _pendingRoute = hasMusicManager ? route : BattleMusicDispatchRoute.None;
        switch (route)
        {
            case BattleMusicDispatchRoute.Stop:
                IsCustomOverride = true;
                HasPendingCustomOverride = false;
                break;
            case BattleMusicDispatchRoute.RestoreDefault:
                HasPendingCustomOverride = false;
                break;
            default:
                HasPendingCustomOverride = hasMusicManager;
                break;
        }
        return new BattleMusicTransition(action, route, Generation,
            route == BattleMusicDispatchRoute.ByMusicId ? musicId : 0,
            route == BattleMusicDispatchRoute.ByEvent ? musicEvent : "",
            payload.IsAdvanced, Math.Max(0, payload.FadeMs), payload.Loop);
    }

    /// <summary>Commits a finished async dispatch; false when a newer op superseded it.</summary>
    public bool CommitAsyncResult(int generation, bool ok, int committedMusicId, string? committedEvent)
    {
        if (generation != Generation || _pendingRoute == BattleMusicDispatchRoute.None) return false;
        var route = _pendingRoute;
        _pendingRoute = BattleMusicDispatchRoute.None;
        HasPendingCustomOverride = false;
        if (!ok) return true;
        if (route == BattleMusicDispatchRoute.RestoreDefault)
            IsCustomOverride = false;
        else if (route is BattleMusicDispatchRoute.ByMusicId or BattleMusicDispatchRoute.ByEvent)
            IsCustomOverride = true;
        return true;
    }

    /// <summary>Battle exit: drops every override and invalidates in-flight requests.</summary>
    public void ExitBattle()
    {
        Generation++;
        _pendingRoute = BattleMusicDispatchRoute.None;
        IsCustomOverride = false;
        HasPendingCustomOverride = false;
    }

    /// <summary>
    /// A numeric file name ("music/2003.ogg") is its id; "战斗N" maps 1-5 to 2000-2004 and 6 on
    /// to 2010-2016 (clamped), matching the client's battle music pools.
    /// </summary>
    public static bool TryParseMusicIdFromEvent(string? musicEvent, out int musicId)
    {
        musicId = 0;
        if (string.IsNullOrWhiteSpace(musicEvent)) return false;
        var file = Path.GetFileNameWithoutExtension(musicEvent.Trim().Replace('\\', '/'));
        if (int.TryParse(file, out var raw) && raw > 0)
        {
            musicId = raw;
            return true;
        }
        const string prefix = "战斗";
        if (file.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(file[prefix.Length..], out var profile) && profile > 0)
        {
            musicId = profile <= 5 ? 2000 + profile - 1 : 2010 + Math.Min(profile - 6, 6);
            return true;
        }
        return false;
    }
}
