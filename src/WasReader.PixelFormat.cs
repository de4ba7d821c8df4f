using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Godot;

/// <summary>
/// WasReader 类 - 官方 .was 精灵字库读取器
/// 
/// 核心功能:
/// - 解析 .was 文件格式 (8位索引 / 16位深度 / 32位RGBA)
/// - 提供帧数据查询 (direction:action:index)
/// - 支持数据校验 (frame_index / _md5.txt)
/// - 纯只读模式，不生成文件
/// </summary>
public partial class WasReader
{
    /// <summary>
    /// Per-node state for drawing one composed character part; ParentId and RootId link nodes into
    /// a hierarchy by id.
    /// </summary>
    internal struct ComponentRenderNode
    {
        public bool Visible;
        public int ParentId;
        public int RootId;
        /// <summary>
        /// Stored as double alongside PosX and PosY, so fractional values are kept.
        /// </summary>
        public double Alpha;
        public double PosX;
        public double PosY;
        public int Direction;
        /// <summary>
        /// Flips the part horizontally independent of Direction.
        /// </summary>
        public bool MirrorX;
        public int Frame;
        public int AnchorX;
        public int AnchorY;
        public int CompositionId;
        public string SourceId;
        public string PaletteId;
        /// <summary>
        /// Kept as a raw JsonElement, so palette operations stay unparsed in this struct.
        /// </summary>
        public JsonElement PaletteOperations;
        public int SocketX;
        public int SocketY;
        public int SocketZ;
        public int[] ResourceFrames;
        public string ResourceFramesKey;
        public string SocketKey;
    }

    // ==================== 颜色格式 ====================

    /// <summary>
    /// SRCFX 像素格式：
    /// 1 = IndexedDepth，2 = Rgba，3 = Depth16。
    /// </summary>
    public enum SpritePixelFormat : byte
    {
        /// <summary>
        /// Explicit byte values match the format codes listed above; renumbering would change how
        /// stored codes map.
        /// </summary>
        IndexedDepth = 1,
        Rgba = 2,
        Depth16 = 3,
        /// <summary>Decoded TP/SP colour frames: 4 bytes per pixel, straight alpha.</summary>
        Bgra8888StraightAlpha = 4
    }

    /// <summary>帧数据结构 - 包含像素数据和图片对象</summary>
    public struct FrameData
    {
        /// <summary>X 偏移量</summary>
        public int X;
        /// <summary>Y 偏移量</summary>
        public int Y;
        /// <summary>宽度</summary>
        public int Width;
        /// <summary>高度</summary>
        public int Height;
        /// <summary>Godot Image 对象</summary>
        public Image Img;
    }
}
