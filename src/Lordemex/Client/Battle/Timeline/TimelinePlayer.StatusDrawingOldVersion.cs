using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Timeline;

// First-commit version of the StatusDrawing record of TimelinePlayer.MotionRecords.cs: a second declaration of the record, with
// Buffs and TintTrack, which nothing reads. The kept record is in TimelinePlayer.DrawingRecords.cs (Samples, ExtraLayers, AllLayers,
// SetAlpha, QueueFreeAll). Kept out of the build (see README).
public partial class TimelinePlayer
{
    private sealed partial record StatusDrawing(
        Sprite2D Sprite,
        WasAnimCache.Entry Images,
        int Frames,
        int FrameTick,
        StatusPhase? Phase = null)
    {
        public IReadOnlyList<StatusDrawing>? Buffs   { get; init; }
        /// <summary>
        /// Null when no tint track applies to this status drawing.
        /// </summary>
        public (long Device, int Station, JsonElement Keys)? TintTrack { get; init; }
    }
}
