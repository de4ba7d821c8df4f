using System;
using System.Collections.Generic;
using System.Linq;

// First-commit version of the SpritePixelFormat enum of TT/WasReader.cs, now WasReader.Types.cs (Bgra32Mask, Bgra32Alpha, Indexed8), in namespace
// TT, which that file no longer has. The kept enum is WasReader.PixelFormat.cs's SpritePixelFormat (byte codes IndexedDepth, Rgba,
// Depth16, Bgra8888StraightAlpha), which the decoders read. Kept out of the build (see README).
namespace TT
{
    public partial class WasReader
    {
        /// <summary>
        /// Pixel layout of a decoded sprite frame.
        /// </summary>
        public enum SpritePixelFormat
        {
            Bgra32Mask,
            Bgra32Alpha,
            Indexed8,
        }
    }
}
