/*
 * Holds the private record types the timeline player uses to track what it has drawn: status
 * sprites with optional extra layers, palette shader state, spawn palette data and per-character
 * bounce text. Only the status record has behaviour, applying alpha and freeing across all its
 * layers.
 */
using Godot;
using DORSAREN.UI.OfficialKit;
using System.Collections.Generic;
using System.Text.Json;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer : Node
{
    private sealed record StatusDrawing(
        Sprite2D Sprite, WasAnimCache.Entry Images, int Frames, int FrameTick, StatusPhase? Phase = null)
    {
        public (long Id, int Layer, JsonElement Operations)? Samples { get; init; }
        public IReadOnlyList<StatusDrawing>? ExtraLayers { get; init; }
        /// <summary>The official pid stored on the sprite when the status was drawn; 0 when absent.</summary>
        public int Pid => Sprite.HasMeta("timeline_status_pid") ? Sprite.GetMeta("timeline_status_pid").AsInt32() : 0;

        /// <summary>
        /// Yields this drawing first, then each extra layer in list order, so the base sprite is
        /// reached even when ExtraLayers is null.
        /// </summary>
        public IEnumerable<StatusDrawing> AllLayers()
        {
            yield return this;
            if (ExtraLayers is not null)
                foreach (var layer in ExtraLayers)
                    yield return layer;
        }

        public void SetAlpha(float alpha)
        {
            foreach (var layer in AllLayers())
            {
                // Modulate is a struct, so alpha is changed on a copy and written back.
                var modulate = layer.Sprite.Modulate;
                modulate.A = alpha;
                layer.Sprite.Modulate = modulate;
            }
        }

        public void QueueFreeAll()
        {
            // Skips sprites already freed or already queued, so a second call does nothing.
            foreach (var layer in AllLayers())
                if (GodotObject.IsInstanceValid(layer.Sprite) && !layer.Sprite.IsQueuedForDeletion())
                    layer.Sprite.QueueFree();
        }
    }

    private sealed record PaletteDrawing(
        string StatusId, BattleUnitModel Model, ShaderMaterial Material,
        Vector2 Coefficients, long FirstGold, int FrameTicks, int Period, int GoldLength)
    {
        /// <summary>
        /// Settable, unlike the positional members, so one record can be switched without being
        /// replaced.
        /// </summary>
        public bool Active { get; set; }
    }

    private sealed record SpawnPalette(
        string Key, byte[] Program, int[] Selections, bool AdaptiveRanges,
        JsonElement Operations, bool TintAllNodes);

    private sealed record SpBounceChar(
        OfficialRichText Node, float BaseX, float BaseY, int WaitTicks, int StepTicks,
        float HeightPx, int LifeTicks, ulong StartedUsec);

}
