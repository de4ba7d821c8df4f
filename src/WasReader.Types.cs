/*
 * Defines the records that carry decoded sprite frames, sprites, clips and timed animation
 * descriptions for WasReader. AnimationDescription turns elapsed seconds into a frame entry by
 * counting wait-time ticks at 30 per second. When looping, it first wraps time into the section
 * that runs from LoopStartTick to the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

    #region WAS
    public partial class WasReader
    {
        #region Types


        /// <summary>
        /// One decoded sprite frame.
        /// </summary>
        public sealed record SpriteFrame(
            int KeyX,
            int KeyY,
            int Width,
            int Height,
            SpritePixelFormat Format,
            byte[] Pixels,
            byte[]? Auxiliary);

        /// <summary>
        /// One `.ften` sprite.
        /// </summary>
        public sealed record FtenSprite(
            int Directions,
            int FramesPerDirection,
            int Width,
            int Height,
            int KeyX,
            int KeyY,
            int SpriteType,
            SpriteFrame[] Frames);
        public sealed record DescriptionEvent(ushort Attributes, Dictionary<string, int> Data);
        public sealed record DescriptionFrame(byte Frame, byte WaitTime, ushort Attributes, ushort Reserved, Dictionary<string, int>? Data = null, DescriptionEvent[]? Events = null);
        /// <summary>
        /// Timed pose data.
        /// <see cref="LoopStartTick"/> is expressed in wait-time ticks at 30 units per second.
        /// </summary>
        public sealed record AnimationDescription(DescriptionFrame[] Frames, byte[] ExtraData, int LoopStartTick = 0)
        {
            /// <summary>Total authored duration using the decoder's 30-tick-per-second convention.</summary>
            public double Duration => Frames.Sum(frame => frame.WaitTime) / 30d;
            public int EntryAt(double seconds, bool loop = true)
            {
                int totalTicks = Frames.Sum(frame => frame.WaitTime);
                double remainingTicks = seconds * 30d;

                // Looping applies only when the loop section has positive length and the time has
                // reached it. For example, waits of 10, 10 and 10 with LoopStartTick 10 at 2
                // seconds give 60 ticks, which wraps to 10 + 50 % 20 = 20 ticks and resolves to
                // index 2.
                if (loop && totalTicks > LoopStartTick && remainingTicks >= LoopStartTick)
                    remainingTicks = LoopStartTick + (remainingTicks - LoopStartTick) % (totalTicks - LoopStartTick);

                for (int index = 0; index < Frames.Length; index++)
                {
                    // A frame with zero wait time is never chosen for non-negative time, and
                    // negative time resolves to index 0.
                    if (remainingTicks < Frames[index].WaitTime)
                        return index;

                    remainingTicks -= Frames[index].WaitTime;
                }

                // Time past the end without looping holds on the last entry, and empty Frames
                // yields 0.
                return Math.Max(0, Frames.Length - 1);
            }

            /// <summary>
            /// The length check matters because EntryAt returns 0 even when Frames is empty, and
            /// indexing that would throw.
            /// </summary>
            public int FrameAt(double seconds, bool loop = true) => Frames.Length > 0 ? Frames[EntryAt(seconds, loop)].Frame : 0;
        }

        public sealed partial record SpriteClip(
            SpritePixelFormat Format,
            int Directions,
            int FramesPerDirection,
            SpriteFrame[] Frames)
        {
            public bool Premultiplied { get; init; }
        }

        #endregion
    }
    #endregion
