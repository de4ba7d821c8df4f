/*
 * Holds the records TimelinePlayer keeps for running timeline state: drawings, unit moves,
 * position and alpha tracks read from JSON, fades and status phases.
 */
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer
{
    private sealed partial record Drawing
    {
        /// <summary>
        /// Unpacks a Drawing into four variables in the order Sprite, Images, Op, Animation, so any
        /// deconstruction by callers depends on that order.
        /// </summary>
        public void Deconstruct(out Sprite2D Sprite, out WasAnimCache.Entry Images, out TimelineOp Op, out bool Animation)
        {
            Sprite    = this.Sprite;
            Images    = this.Images;
            Op        = this.Op;
            Animation = this.Animation;
        }
    }

    private sealed record Movement(
        BattleUnitEntity Unit,
        Vector2 From,
        Vector2 To,
        int At,
        int Ticks);

    private sealed record PositionTrack(
        BattleUnitEntity Unit,
        JsonElement Keys,
        ulong Started)
    {
        /// <summary>
        /// The only settable member, so a track's cursor into Keys can move while its unit, keys
        /// and start stay fixed.
        /// </summary>
        public int Next { get; set; }
    }

    private sealed record ActorFade(
        float From,
        float To,
        ulong Start,
        int Ticks);

    private sealed record ActorAlphaTrack(
        JsonElement Samples,
        bool IncludeShadow,
        ulong Started)
    {
        public int Next { get; set; }
    }

    private sealed record StatusPhase(
        long Opened,
        double Initial,
        int Delay,
        int Last,
        int LoopAt);

}
