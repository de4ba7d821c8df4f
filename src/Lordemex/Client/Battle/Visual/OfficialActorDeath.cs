/*
 * Plays a unit's death as either its die action or a "turnout", where the unit is knocked away
 * from the attacker and bounces off the field edges. Begin must run first: it starts the die
 * action or precomputes every turnout position and facing. Sample is then called with rising
 * frames, drives pose or position, and reports Finished; once finished it returns true at once.
 */
using System;
using System.Collections.Generic;

namespace Lordemex.Client.Battle.Visual;

public sealed class OfficialActorDeath
{
    private readonly OfficialActorPlayback _owner;
    private readonly OfficialDeathDefinition _rules;
    private readonly double _width;
    private int _heldImage;
    private readonly List<Godot.Vector2> _positions = [];
    private readonly List<int> _directions = [];

    public bool IsTurnout { get; }
    public int HitCutoffRows => _rules.HitCutoffRows;
    public bool Started { get; private set; }
    public bool Finished { get; private set; }

    public OfficialActorDeath(OfficialActorPlayback owner, OfficialDeathDefinition rules, int lifeState, int deadType, double width)
    {
        // Any other dead type, or a life state that is neither dead nor removed, is rejected.
        if (deadType != rules.NormalDeadType || lifeState != rules.LifeDead && lifeState != rules.LifeRemoved)
            throw new NotSupportedException($"官服特殊死亡分支尚未接入：life={lifeState} type={deadType}");
        _owner = owner;
        _rules = rules;
        _width = width;
        IsTurnout = lifeState == rules.LifeRemoved;
    }

    public void Begin(Godot.Vector2 attackerHome, Godot.Vector2 hitOrigin)
    {
        Started = true;
        var melee = OfficialMeleeDefinition.Native;
        if (!IsTurnout)
        {
            var die = _owner.Definition.Actions[_rules.DieAction];
            _owner.BeginAction(_rules.DieAction, melee.ImageDirection(attackerHome - hitOrigin, die.Directions));
            GameLog.I($"[OfficialDeath.DIE] unit={_owner.Unit.UnitNumber} frames={die.End} source=ComAction.die");
            return;
        }
        _heldImage = _owner.CurrentImage;
        buildTurnout(attackerHome, melee.ActionDirection(attackerHome - hitOrigin));
        OfficialBattleSound.Play(_owner, _rules.TurnoutSound);
        GameLog.I($"[OfficialDeath.TURNOUT] unit={_owner.Unit.UnitNumber} frames={_positions.Count} collisions={_rules.Collisions} width={_width} source=ComAction.turn_out");
    }

    private void buildTurnout(Godot.Vector2 attackerHome, int direction)
    {
        double x = _owner.Unit.Position.X, y = _owner.Unit.Position.Y;
        // Reflects the attacker's home through the unit so the push points away from it; unit
        // (10,10) and attacker (4,6) give (16,14).
        double mirroredX = x * 2 - attackerHome.X, mirroredY = y * 2 - attackerHome.Y;
        // When an axis coincides, that mirrored coordinate is nudged one unit toward zero.
        if (x == mirroredX) mirroredX += mirroredX > 0 ? -1 : 1;
        if (y == mirroredY) mirroredY += mirroredY > 0 ? -1 : 1;
        double distance = Math.Sqrt((mirroredX - x) * (mirroredX - x) + (mirroredY - y) * (mirroredY - y));
        if (distance == 0)
        {
            x++;
            distance = 1;
        }
        // Only fields wider than the reference speed up the push; twice the width doubles the
        // speed.
        var speed = _width > _rules.ReferenceWidth ? _rules.Speed * _width / _rules.ReferenceWidth : _rules.Speed;
        double dx = speed * (mirroredX - x) * _rules.Precision / distance;
        double dy = speed * (mirroredY - y) * _rules.Precision / distance;
        x *= _rules.Precision;
        y *= _rules.Precision;
        double limit = _width * _rules.Precision;
        _positions.Add(new((float)(x / _rules.Precision), (float)(y / _rules.Precision)));
        // The counter advances only on edge bounces, so the path ends after Collisions
        // reflections; a corner step can count twice. Positions end one entry longer than
        // directions.
        for (int i = 0; i < _rules.Collisions;)
        {
            x += dx;
            y += dy;
            // Bounces mirror the overshoot back inside zero to the limit and reverse that axis's
            // velocity.
            if (x < 0) { x = -x; dx = -dx; i++; }
            if (x > limit) { x = limit * 2 - x; dx = -dx; i++; }
            if (y < 0) { y = -y; dy = -dy; i++; }
            if (y > limit) { y = limit * 2 - y; dy = -dy; i++; }
            // With more than one collision the facing rotates by DirectionStep each step, wrapping
            // at DirectionCount.
            if (_rules.Collisions > 1)
                direction = (direction + _rules.DirectionStep) % _rules.DirectionCount;
            _directions.Add(direction);
            _positions.Add(new((float)(x / _rules.Precision), (float)(y / _rules.Precision)));
        }
    }

    public bool Sample(int frame)
    {
        if (Finished) return true;
        if (!IsTurnout)
        {
            var die = _owner.Definition.Actions[_rules.DieAction];
            if (frame < die.End) _owner.SampleAction(frame); else Finished = true;
        }
        else if (frame < _positions.Count)
        {
            _owner.Unit.Position = _positions[frame];
            var hit = _owner.Definition.Actions[_owner.Definition.Hit];
            // Clamping lets the last frame, which has no direction of its own, reuse the final
            // direction.
            int direction = _directions[Math.Min(frame, _directions.Count - 1)];
            _owner.ShowPose(_owner.Definition.Hit, _heldImage, OfficialMeleeDefinition.Native.ImageDirection(direction, hit.Directions));
        }
        else
        {
            // Once the path is used up the unit is hidden.
            _owner.Unit.Visible = false;
            Finished = true;
        }

        if (Finished) GameLog.I($"[OfficialDeath.DONE] unit={_owner.Unit.UnitNumber} type={(IsTurnout ? "DEL" : "DEAD")} frame={frame}");
        return Finished;
    }
}
