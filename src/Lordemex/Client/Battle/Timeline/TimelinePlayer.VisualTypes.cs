/*
 * Nested state types for TimelinePlayer: pending records describe badges, attachments, links and
 * material checks still to be applied, and sealed classes keep the live Godot nodes, textures and
 * timing for each kind of battle visual. Most classes pair a Sprite2D or badge node with a unit
 * and a start time or elapsed seconds. The only behaviour is
 * StageALifecycleTransition.QueueFreeAll, which releases the sprites of one transition.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Godot;
using Lordemex.Client.Battle;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer : Node
{
    /// <summary>
    /// ExpireAtUsec is an absolute time in microseconds, the same unit as StartedUsec and
    /// PulseStartedUsec below.
    /// </summary>
    private sealed record ActiveBattleBubble(
        OfficialBattleChatBubble Node,
        BattleUnitEntity Unit,
        ulong ExpireAtUsec);

    private sealed record ActiveBuffBadge(OfficialBattleBuffBadge Node, BattleUnitEntity Unit);

    /// <summary>
    /// LastTick is a whole tick, while AccumulatedTicks is a double so it can keep fractional tick
    /// counts between samples.
    /// </summary>
    private sealed class Wave9ASampleProgress
    {
        public int LastTick;
        public double AccumulatedTicks;
    }
    private sealed class AttachVisual
    {
        public required BattleUnitAttachState State { get; set; }
        /// <summary>
        /// PulseSprite has no initializer and can stay null until a sprite is assigned.
        /// </summary>
        public Sprite2D PulseSprite { get; set; }
        /// <summary>
        /// Defaults to an empty array rather than null, so readers can take Length or loop without
        /// a null check.
        /// </summary>
        public Godot.ImageTexture[] PulseFrames { get; set; } = Array.Empty<Godot.ImageTexture>();
        public ulong StartedUsec { get; set; }
        public double PulseDurationSec { get; set; }
    }
    private sealed class RoleBadgeVisual
    {
        /// <summary>
        /// Node is init-only while Unit and Slot are settable, so one badge node can be moved to
        /// another unit or slot without being rebuilt.
        /// </summary>
        public required OfficialBattleBuffBadge Node { get; init; }
        public required BattleUnitEntity Unit { get; set; }
        public required string Slot { get; set; }
        public ulong PulseStartedUsec { get; set; }
        public double PulseDurationSec { get; set; }
    }
    private sealed class TransientFx
    {
        public required int Unit { get; init; }
        public required Sprite2D Sprite { get; init; }
        public required WasAnimCache.Entry Images { get; init; }
        public required double StartTick { get; init; }
        public required double EndTick { get; init; }
        /// <summary>
        /// Defaults to 3 unless the creator sets it.
        /// </summary>
        public double FrameTick { get; init; } = 3;
        public required string Tag { get; init; }
    }
    /// <summary>
    /// As readonly record structs, these pending entries compare by value, so two entries with
    /// equal fields count as duplicates; a null ExpectedTintSequence means no tint sequence is
    /// expected.
    /// </summary>
    private readonly record struct PendingMaterialExpectation(
        long? ExpectedTintSequence,
        string ExpectedPose,
        bool HasScaleOverride);
    private readonly record struct PendingRoleBadge(int UnitId, string BadgeKey, string Label, string Slot);
    private readonly record struct PendingAttach(string AttachId, int HostUnitId, int ChildUnitId, string Anchor);
    private readonly record struct PendingLink(
        string LinkId,
        int SourceUnitId,
        int TargetUnitId,
        string Style,
        string AssetId);
    private sealed class HuanMoFxVisual
    {
        /// <summary>
        /// Sprite, Images and AssetId are fixed here, so only ElapsedSeconds changes over the
        /// visual's life.
        /// </summary>
        public HuanMoFxVisual(Sprite2D sprite, WasAnimCache.Entry images, string assetId)
        {
            Sprite = sprite;
            Images = images;
            AssetId = assetId;
        }

        public Sprite2D Sprite { get; }
        public WasAnimCache.Entry Images { get; }
        public string AssetId { get; }
        public double ElapsedSeconds { get; set; }
    }
    // 维持态持续覆盖层视图状态。
    private sealed class RideVisual
    {
        public required int Unit { get; init; }
        public required string MountKey { get; set; }
        public required Sprite2D Sprite { get; init; }
        public required Godot.ImageTexture[] Textures { get; set; }
        public required WasReader.FrameData[] Frames { get; set; }
        public double ElapsedSeconds { get; set; }
        /// <summary>
        /// Reversible is true unless it is set otherwise.
        /// </summary>
        public bool Reversible { get; set; } = true;
        public float AppliedOffsetY { get; set; }
    }
    private sealed class AvatarEffectVisual
    {
        public required int Unit { get; init; }
        public required string EffectId { get; init; }
        public required string AssetId { get; set; }
        public required string Slot { get; set; }
        public required Sprite2D Sprite { get; init; }
        public required Godot.ImageTexture[] Textures { get; set; }
        public required WasReader.FrameData[] Frames { get; set; }
        public double ElapsedSeconds { get; set; }
    }
    private sealed class StageAOrbitEntry
    {
        public required int UnitId { get; init; }
        /// <summary>
        /// StatusId is not required, so an entry may have no status and the field may be null.
        /// </summary>
        public string StatusId { get; init; }
        public required Sprite2D Sprite { get; init; }
        public required Vector2 CenterOffset { get; init; }
        public required float Rx { get; init; }
        public required float Ry { get; init; }
        public required double AngularSpeedRadPerTick { get; init; }
        public required double PhaseRad { get; init; }
        public required long StartedTick { get; init; }
        public required bool ToggleBehindParent { get; init; }
        public required int ZFront { get; init; }
        public required int ZBack { get; init; }
    }
    private sealed class StageATransitionLayer
    {
        public required Sprite2D Sprite { get; init; }
        public required WasAnimCache.Entry Images { get; init; }
        /// <summary>
        /// Frames and FrameTick are whole numbers here, unlike the double FrameTick of TransientFx.
        /// </summary>
        public required int Frames { get; init; }
        public required int FrameTick { get; init; }
    }
    private sealed class StageALifecycleTransition
    {
        public required int UnitId { get; init; }
        public required string StatusId { get; init; }
        public required StageATransitionLayer[] Layers { get; init; }
        public required long StartedTick { get; init; }
        public required int DurationTicks { get; init; }
        /// <summary>
        /// SustainTarget is optional and may be null.
        /// </summary>
        public StatusDrawing SustainTarget { get; init; }
        public bool HideSustainDuringEnter { get; init; }
        /// <summary>
        /// Skips sprites that are already freed or already queued for deletion. This lets the
        /// method run more than once, or after some layers were freed elsewhere, without queueing a
        /// sprite twice. The Layers array itself is left unchanged.
        /// </summary>
        public void QueueFreeAll()
        {
            foreach (StageATransitionLayer layer in Layers)
            {
                if (GodotObject.IsInstanceValid(layer.Sprite) && !layer.Sprite.IsQueuedForDeletion())
                    layer.Sprite.QueueFree();
            }
        }
    }
}
