using System;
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
    public sealed partial record SpriteClip;

    /// <summary>
    /// Palette colors are carried as packed 32-bit values; Premultiplied records whether color
    /// channels already include alpha.
    /// </summary>
    public sealed record SourcePalette(uint[] Colors, bool Premultiplied);

    /// <summary>
    /// Offset, RowTable, Pixels and Next are integer positions describing one frame's packed data.
    /// </summary>
    public sealed record PackedFrameLayout(
        int Offset,
        int KeyX,
        int KeyY,
        int Width,
        int Height,
        uint Attributes,
        uint Flags,
        int RowOffsetBytes,
        int RowTable,
        int Pixels,
        int Next);
}
