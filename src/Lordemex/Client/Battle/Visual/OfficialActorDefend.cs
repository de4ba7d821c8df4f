/*
 * Plays a defending unit's parry reaction to a melee hit, driven by data in defend.json. The
 * constructor checks the ward state, the defend action and the attacker's shape, then loads
 * keyframes, the impact effect and the hit sounds. Begin records the start position, offset and
 * facing, and each later Sample call moves and poses the unit for that frame. When a sample
 * reaches the end frame, the unit returns to its origin and the reaction finishes; Cancel can
 * return it there at any point after Begin.
 */
using System.Text.Json;
using Godot;

namespace Lordemex.Client.Battle.Visual;

public sealed class OfficialActorDefend : IOfficialMeleeReaction
{
    private readonly OfficialActorPlayback _actor;
    private readonly string _action;
    /// <summary>
    /// Keyframes in file order; Sample uses the last row whose frame is at or below the current
    /// frame.
    /// </summary>
    private readonly Key[] _positions;
    private readonly Sound[] _impactSounds;
    private readonly float _distance;
    private readonly int _endFrame;
    /// <summary>
    /// Set by Begin and written back to the unit on finish or cancel.
    /// </summary>
    private Vector2 _origin;
    private Vector2 _offset;
    private int _direction;
    private bool _started;

    public bool Finished { get; private set; }
    public string Marker => "defend";
    public int WardState { get; }
    public WasAnimCache.Entry ImpactImages { get; }

    public OfficialActorDefend(
        OfficialActorPlayback actor,
        OfficialActorPlayback attacker,
        int wardState)
    {
        _actor = actor;
        using var document = JsonDocument.Parse(
            DORSAREN.Net.RuntimeDataStore.ReadText("official_battle/defend.json"));
        var root = document.RootElement;
        WardState = root.GetProperty("ward_defend").GetInt32();
        // Only the ward state named in the file is handled; any other value throws.
        if (wardState != WardState)
            throw new NotSupportedException("官服近战反应尚未接入：" + wardState);
        _action = root.GetProperty("action").GetString()!;
        if (!actor.Definition.Actions.ContainsKey(_action))
            throw new NotSupportedException("官服演员尚未导入防御动作：" + actor.Definition.Shape);
        _distance = root.GetProperty("distance").GetSingle();
        _endFrame = root.GetProperty("end_frame").GetInt32();
        _positions = root.GetProperty("positions").EnumerateArray()
            .Select(row => new Key(
                row.GetProperty("frame").GetInt32(),
                row.GetProperty("percent").GetSingle(),
                row.GetProperty("image").GetInt32())).ToArray();
        var impact = root.GetProperty("impact");
        var path = impact.GetProperty("asset_path").GetString()!;
        ImpactImages = WasAnimCache.GetOrDecodeSkillFx(path);
        if (!ImpactImages.IsValid)
            throw new InvalidDataException("官服格挡特效不可读取：" + path);
        var sounds = root.GetProperty("impact_sounds_by_shape");
        // Hit sounds are keyed by the attacker's shape as text, so an attacker shape with no entry
        // is rejected here.
        if (!sounds.TryGetProperty(attacker.Definition.Shape.ToString(), out var soundRows))
            throw new NotSupportedException(
                "官服攻击者命中声音尚未导入：" + attacker.Definition.Shape);
        _impactSounds = soundRows.EnumerateArray()
            .Select(row => new Sound(
                row.GetProperty("key").GetString()!,
                row.GetProperty("volume").GetSingle())).ToArray();
        foreach (var sound in _impactSounds)
            OfficialBattleSound.Preload(sound.Key);
    }

    // Replicate the official unit's exact offset toward attacker home.
    public void Begin(Vector2 attackerHome)
    {
        _origin = _actor.Unit.Position;
        // The distance is truncated to an int and forced to at least 1 to avoid dividing by zero.
        // Example: origin (100,0), attacker home (40,0), distance 12 gives length 60 and offset
        // (60,0)*12/60 = (12,0), pushing away from the attacker.
        var length = (int)_origin.DistanceTo(attackerHome);
        if (length == 0)
            length = 1;
        _offset = (_origin - attackerHome) * _distance / length;
        // The facing is computed toward the attacker, the opposite of the offset.
        _direction = OfficialMeleeDefinition.Native.ImageDirection(
            attackerHome - _origin,
            _actor.Definition.Actions[_action].Directions);
        _started = true;
        // Shows the first pose at once, which needs a keyframe at frame 0 or earlier.
        Sample(0);
        GameLog.I("[OfficialDefend.START] unit=" + _actor.Unit.UnitNumber +
            $" ward={WardState} origin={_origin} offset={_offset} end={_endFrame}");
    }

    public void Sample(int frame)
    {
        if (Finished)
            return;
        if (frame >= _endFrame)
        {
            _actor.Unit.Position = _origin;
            _actor.FinishAction();
            Finished = true;
            GameLog.I("[OfficialDefend.DONE] unit=" + _actor.Unit.UnitNumber +
                $" frame={frame} position={_origin}");
            return;
        }
        // Last throws InvalidOperationException if no keyframe is at or before this frame. With
        // percent 50 and offset (12,0), the unit sits 6 units from its origin.
        var key = _positions.Last(key => key.Frame <= frame);
        _actor.Unit.Position = _origin + _offset * (key.Percent / 100f);
        _actor.ShowPose(_action, key.Image, _direction);
    }

    public void PlayImpactSound()
    {
        // The impact sounds play once for each action cue on image frame 0, so nothing plays when
        // there is no such cue.
        foreach (var cue in _actor.Definition.Actions[_action].Sounds.Where(cue => cue.ImageFrame == 0))
        {
            OfficialBattleSound.Play(_actor, cue.Key, cue.Volume);
            foreach (var sound in _impactSounds)
                OfficialBattleSound.Play(_actor, sound.Key, sound.Volume);
        }
    }

    public void Cancel()
    {
        // Before Begin, _origin is still the default, so it is not written back.
        if (_started)
            _actor.Unit.Position = _origin;
        _actor.CancelPresentation();
    }

    private sealed record Key(int Frame, float Percent, int Image);
    private sealed record Sound(string Key, float Volume);
}
