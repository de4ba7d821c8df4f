/*
 * Pushes a unit away from an attacker along a keyframed curve while its idle animation loops, then
 * snaps it back to where it started. Timing and distance come from a cached JSON rule set that is
 * shared by every instance and falls back to built-in defaults. Call Begin first, then call Sample
 * with rising frames until Finished is true; Cancel puts the unit back early.
 */
using System.Linq;
using System.Text.Json;
using DORSAREN.Net;
using Godot;
using Lordemex.Client.Battle.Visual;

namespace Lordemex.Client.Battle.Visual;

public sealed class OfficialActorEvade
{
    private sealed record Definition(
        int WardState,
        float Distance,
        int EndFrame,
        PositionKey[] Positions);

    private sealed record PositionKey(int Frame, float Percent);

    private static readonly Definition Rules = Load();
    private readonly OfficialActorPlayback _actor;
    private Vector2 _origin;
    private Vector2 _offset;
    private int _direction;

    public static int WardState => Rules.WardState;
    public bool Started { get; private set; }
    public bool Finished { get; private set; }

    public OfficialActorEvade(OfficialActorPlayback actor) { _actor = actor; }

    private static Definition Load()
    {
        // A missing or empty cache uses the defaults below instead of failing.
        if (!RuntimeDataStore.TryReadText("official_battle/evade.json", out var json) || string.IsNullOrEmpty(json))
        {
            GameLog.W("[OfficialActorEvade] evade.json 尚未缓存，暂用默认闪避规则");
            return new(3, 100.0f, 22,
            [
                new(0, 10.0f), new(5, 60.0f), new(21, 7.0f)
            ]);
        }
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var positions = root.GetProperty("positions");
        return new(
            root.GetProperty("ward_evade").GetInt32(),
            root.GetProperty("distance").GetSingle(),
            root.GetProperty("end_frame").GetInt32(),
            [.. positions.EnumerateArray().Select(row => new PositionKey(
                row.GetProperty("frame").GetInt32(),
                row.GetProperty("percent").GetSingle()))]);
    }

    public void Begin(Vector2 attackerHome, int direction)
    {
        _origin = _actor.Unit.Position;
        var length = (int)_origin.DistanceTo(attackerHome);
        if (length == 0) length = 1;
        // The offset points from the attacker's home through the unit and is scaled to Distance.
        // If the two points coincide, the length becomes 1 and the offset is zero. For example,
        // origin (100,0), home (0,0) and Distance 100 give an offset of (100,0).
        _offset = (_origin - attackerHome) * Rules.Distance / length;
        _direction = direction;
        Started = true;
        _actor.BeginAction(_actor.Definition.Idle, direction);
        GameLog.I($"[OfficialEvade.START] unit={_actor.Unit.UnitNumber} origin={_origin} offset={_offset} end={Rules.EndFrame} ward={Rules.WardState}");
    }

    public void Sample(int frame)
    {
        if (Finished) return;
        if (frame >= Rules.EndFrame)
        {
            _actor.Unit.Position = _origin;
            _actor.FinishAction();
            Finished = true;
            GameLog.I($"[OfficialEvade.DONE] unit={_actor.Unit.UnitNumber} position={_origin} frame={frame}");
            return;
        }
        // Position jumps from key to key without interpolating; with the default keys, frame 7
        // uses the frame-5 key, which is 60 percent of the offset. Last throws if no key is at or
        // before this frame.
        var key = Rules.Positions.Last(k => k.Frame <= frame);
        _actor.Unit.Position = _origin + _offset * (key.Percent / 100.0f);
        var action = _actor.Definition.Idle;
        // The idle action loops by restarting each time the frame wraps past its length.
        var localFrame = frame % _actor.Definition.Actions[action].End;
        if (frame > 0 && localFrame == 0) _actor.BeginAction(action, _direction);
        _actor.SampleAction(localFrame);
    }

    public void Cancel()
    {
        // The position is restored only after Begin, because _origin is not set before that.
        if (Started) _actor.Unit.Position = _origin;
        _actor.CancelPresentation();
    }
}
