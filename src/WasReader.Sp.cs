/*
 * Decodes sprite bytes into per-direction tables of Godot Rgba8 images with their key offsets and
 * foot points. ParseFromBytes checks the byte range, routes by magic bytes to the FTEN, SP, RP or
 * TP decoder, and turns the listed format exceptions into a log line. ParseFten colours FTEN
 * frames, shading indexed ones through the official palette. ParseSp reads the SP header, builds
 * its palette, optionally replaces and dyes it, and decodes each frame's run-length rows with
 * DecodeNewSpFrame or the extended decoder. Both fill _frames, _footX and _footY and set IsValid
 * only after every frame has decoded; palette builders, little-endian readers, an unpremultiply
 * table and a YUV colour adjustment support them.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using Godot;

/// <summary>
/// WasReader：格式分派、SP 精灵（256 色 RGB565 色板 + 行程编码行）、小端读取与 alpha 还原。
/// 像素字节序：R | G&lt;&lt;8 | B&lt;&lt;16 | A&lt;&lt;24。
/// </summary>
public partial class WasReader
{
    /// <summary>
    /// Little-endian reads over a span; an offset past the array end throws
    /// ArgumentOutOfRangeException, which ParseFromBytes catches.
    /// </summary>
    private static ushort ReadUInt16(byte[] data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset, 2));
    private static short ReadInt16(byte[] data, int offset) => BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(offset, 2));
    private static uint ReadUInt32(byte[] data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset, 4));
    private static int ReadInt32(byte[] data, int offset) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset, 4));

    /// <summary>方向/帧越界或未解出帧表时为 null；空帧返回 Img 为 null 的帧数据。</summary>
    public FrameData? GetFrame(int direction, int frame)
    {
        // Also null until a parse has built the frame table.
        if (_frames == null || direction < 0 || direction >= DirectionNum || frame < 0 || frame >= FrameNum)
            return null;
        return _frames[direction][frame];
    }

    /// <summary>按文件头分派到 FTEN / SP / RP / TP 解码；格式错误只记日志，IsValid 保持 false。</summary>
    private void ParseFromBytes(byte[] data, int start, int length)
    {
        // Cleared first so any failed or rejected parse leaves the reader invalid.
        IsValid = false;
        // The range must hold at least the 4 magic bytes and lie inside data: start 10 with length
        // 4 on 12 bytes gives 14 > 12 and is rejected.
        if (data == null || start < 0 || length < 4 || start + length > data.Length)
        {
            GameLog.E($"[WasReader] 数据范围无效 start={start} length={length} size={data?.Length ?? 0}");
            return;
        }
        try
        {
            // "FTEN", an "SR" prefix and unwrapped official sprites all take the FTEN path; the
            // whole buffer is passed as is, while a sub-range is first copied out.
            bool ften = data[start] == 'F' && data[start + 1] == 'T' && data[start + 2] == 'E' && data[start + 3] == 'N';
            if (ften || (data[start] == 'S' && data[start + 1] == 'R') || IsUnwrappedOfficialSpr(data, start, length))
                ParseFten(start == 0 && length == data.Length ? data : data.AsSpan(start, length).ToArray());
            else if (data[start] == 'S' && data[start + 1] == 'P')
                ParseSp(data, start, length);
            else if (data[start] == 'R' && data[start + 1] == 'P')
                ParseRp(data, start, length);
            else if (data[start] == 'T' && data[start + 1] == 'P')
                ParseTp(data, start, length);
            else
                GameLog.E($"[WasReader] 未知精灵格式 magic={data[start]:X2}{data[start + 1]:X2}");
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
            or ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException)
        {
            // Fields set before the failure, such as Flag or the counts, keep their values; only
            // IsValid marks the result unusable. Exceptions of other types propagate to the
            // caller.
            IsValid = false;
            GameLog.E($"[WasReader] 解码失败 flag={Flag} · {ex.Message}");
        }
    }

    /// <summary>FTEN 精灵转为按方向排列的帧：RGBA 帧直接成图；索引帧按色板着色（无色板时无图）。</summary>
    private void ParseFten(byte[] data)
    {
        var sprite = DecodeFten(data);
        FtenData = sprite;
        Flag = "FTEN";
        DirectionNum = sprite.Directions;
        FrameNum = sprite.FramesPerDirection;
        Width = sprite.Width;
        Height = sprite.Height;
        BaseX = sprite.KeyX;
        BaseY = sprite.KeyY;
        // Without an official palette, colors stays null and indexed frames get no image.
        int[][] colors = null;
        if (_officialPalette != null)
        {
            var palette = _dyeBands != null ? DORSAREN.Client.IO.PaletteDye.Apply(_officialPalette, _dyeBands) : _officialPalette;
            // Unpacks each colour with R in the low byte: 0xFF0000FF gives [255,0,0,255].
            colors = Array.ConvertAll(palette, c => new[] { (int)(c & 255), (int)(c >> 8 & 255), (int)(c >> 16 & 255), (int)(c >> 24) });
        }
        // The foot arrays parallel _frames, with one entry per direction and frame.
        _frames = new FrameData[DirectionNum][]; _footX = new int[DirectionNum][]; _footY = new int[DirectionNum][];
        for (int d = 0; d < DirectionNum; d++)
        {
            _frames[d] = new FrameData[FrameNum]; _footX[d] = new int[FrameNum]; _footY[d] = new int[FrameNum];
            for (int f = 0; f < FrameNum; f++)
            {
                // Frames are stored direction by direction: with 8 frames per direction, direction
                // 2 frame 3 is element 19.
                var frame = sprite.Frames[d * FrameNum + f];
                // FOOT_NONE stays for frames without pixels; only frames with pixels are scanned
                // below.
                _footX[d][f] = _footY[d][f] = FOOT_NONE;
                // Empty frames, indexed frames without a palette and any other format get no pixel
                // buffer, hence no image.
                byte[] rgba = frame.Width == 0 || frame.Height == 0 ? null
                    : frame.Format == SpritePixelFormat.Rgba ? frame.Pixels
                    : frame.Format == SpritePixelFormat.IndexedDepth && colors != null ? ShadeIndexed(frame, colors)
                    : null;
                _frames[d][f] = new FrameData
                {
                    X = frame.KeyX, Y = frame.KeyY, Width = frame.Width, Height = frame.Height,
                    Img = rgba == null ? null : Image.CreateFromData(frame.Width, frame.Height, false, Image.Format.Rgba8, rgba)
                };
                if (rgba != null)
                    (_footX[d][f], _footY[d][f]) = ScanFoot(rgba, frame.Width, frame.Height, frame.KeyX, frame.KeyY);
            }
        }
        IsValid = true;
    }

    // 索引深度帧：每像素 (色号, 深度高, 深度低, 控制)；控制低 7 位为后片 alpha，最高位表示辅助数据里另有前片。
    private static byte[] ShadeIndexed(SpriteFrame frame, int[][] colors)
    {
        // Four output bytes per pixel, left at zero (transparent) wherever a pixel is skipped.
        var output = new byte[frame.Width * frame.Height * 4];
        // The auxiliary cursor runs across the whole frame: front fragments are consumed two bytes
        // at a time, in pixel order.
        int aux = 0;
        for (int i = 0; i < frame.Width * frame.Height; i++)
        {
            int p = i * 4, control = frame.Pixels[p + 3];
            var back = new OfficialWardrobeComposer.Fragment(frame.Pixels[p], control & 127, 1);
            var front = default(OfficialWardrobeComposer.Fragment);
            // A front fragment is read only when the flag bit is set and two auxiliary bytes
            // remain; otherwise it keeps its default.
            if ((control & 128) != 0 && frame.Auxiliary != null && aux + 1 < frame.Auxiliary.Length)
            {
                front = new(frame.Auxiliary[aux], frame.Auxiliary[aux + 1], 2);
                aux += 2;
            }
            // A pixel whose back or front index lies past the palette stays transparent.
            if (back.Index >= colors.Length || front.Index >= colors.Length) continue;
            var c = OfficialWardrobeComposer.Shade(new(back, front), colors);
            output[p] = (byte)c.R; output[p + 1] = (byte)c.G; output[p + 2] = (byte)c.B; output[p + 3] = (byte)c.A;
        }
        return output;
    }

    /// <summary>
    /// SP：头 (SP, 头长|0x8000=新式, 方向, 帧, 宽, 高, keyX, keyY)，头后为色板（旧式 256×RGB565，新式 n×3 字节），
    /// 随后是相对色板起点的帧偏移表；0x0FFFFFF0 开头的帧为扩展紧凑帧。
    /// </summary>
    private void ParseSp(byte[] data, int start, int length)
    {
        // The fixed header is 16 bytes.
        if (length < 16) throw new InvalidDataException("Incomplete SP header.");
        Flag = "SP";
        int header = ReadUInt16(data, start + 2);
        // The high bit of the header length word marks the new style; the low 15 bits give the
        // header length.
        IsNewSp = (header & 0x8000) != 0;
        DirectionNum = ReadUInt16(data, start + 4);
        FrameNum = ReadUInt16(data, start + 6);
        Width = ReadUInt16(data, start + 8);
        Height = ReadUInt16(data, start + 10);
        BaseX = ReadInt16(data, start + 12);
        BaseY = ReadInt16(data, start + 14);
        int end = start + length;
        // For example, header word 0x800C means new style with the palette at start + 12 + 4 =
        // start + 16.
        int paletteOffset = start + (header & 0x7FFF) + 4;
        // The new style stores the colour count in the byte two before the palette, with 0 meaning
        // 256.
        int colorCount = IsNewSp ? (data[paletteOffset - 2] is 0 ? 256 : data[paletteOffset - 2]) : 256;
        // The offset table follows the palette: 512 bytes for the old 256×RGB565 palette, three
        // bytes per colour for the new one, so 16 colours take 48 bytes.
        int tableStart = paletteOffset + (IsNewSp ? colorCount * 3 : 512);
        // Zero directions or frames, or a table running past the range, are rejected before any
        // frame is read.
        if (DirectionNum == 0 || FrameNum == 0 || tableStart + DirectionNum * FrameNum * 4 > end)
            throw new InvalidDataException("Incomplete SP palette or frame table.");
        uint[] palette = IsNewSp ? FormatPaletteNewSp(data, paletteOffset, colorCount)
            : FormatPalette(data.AsSpan(paletteOffset, 512).ToArray());
        if (_officialPalette != null)
        {
            // An official palette replaces the file palette only when it has the same number of
            // colours; otherwise decoding fails.
            if (_officialPalette.Length != palette.Length) throw new InvalidDataException("Official SP palette length differs from original");
            palette = _officialPalette;
        }
        // Dye bands apply after any replacement, so they tint the official palette when one is
        // set.
        if (_dyeBands != null) palette = DORSAREN.Client.IO.PaletteDye.Apply(palette, _dyeBands);
        // Interlace detection runs only on old-style sprites, and rows are paired only when
        // _pairedSpRows is also set.
        IsInterlacedSp = !IsNewSp && DetectInterlacedSp(data, start, length);
        bool pairRows = _pairedSpRows && IsInterlacedSp;

        int frameCount = DirectionNum * FrameNum;
        var starts = new uint[frameCount];
        // Offsets are relative to the palette start; 0 marks a frame with no data, whose slot
        // stays null so GetFrame returns null for it.
        for (int i = 0; i < frameCount; i++) starts[i] = ReadUInt32(data, tableStart + i * 4);
        _frames = new FrameData[DirectionNum][]; _footX = new int[DirectionNum][]; _footY = new int[DirectionNum][];
        for (int d = 0; d < DirectionNum; d++)
        {
            _frames[d] = new FrameData[FrameNum]; _footX[d] = new int[FrameNum]; _footY[d] = new int[FrameNum];
            for (int f = 0; f < FrameNum; f++)
            {
                _footX[d][f] = _footY[d][f] = FOOT_NONE;
                uint rel = starts[d * FrameNum + f];
                if (rel == 0) continue;
                // checked turns an overflowing offset into an OverflowException, which
                // ParseFromBytes catches.
                int y = checked(paletteOffset + (int)rel);
                // Each frame needs room for a 16-byte frame header before the range end.
                if (y < paletteOffset || y + 16 > end) throw new InvalidDataException("SP帧头偏移越界: " + y);
                int kx, ky, w, h;
                byte[] pixels;
                // A frame starting with 0x0FFFFFF0 goes to the extended decoder, which also yields
                // its key and size.
                if (ReadUInt32(data, y) == 0x0FFFFFF0)
                    pixels = DecodeExtendedSpFrame(data, y, palette, out kx, out ky, out w, out h, _preservePremultiplied);
                else
                {
                    // New-style frames take their key and size from the file header; old-style
                    // frames read them from four int32 values at y.
                    kx = IsNewSp ? BaseX : ReadInt32(data, y);
                    ky = IsNewSp ? BaseY : ReadInt32(data, y + 4);
                    w = IsNewSp ? Width : ReadInt32(data, y + 8);
                    h = IsNewSp ? Height : ReadInt32(data, y + 12);
                    // A non-positive size keeps only the key offset, with no image.
                    if (w <= 0 || h <= 0)
                    {
                        _frames[d][f] = new FrameData { X = kx, Y = ky };
                        continue;
                    }
                    // An old SP frame ends where the nearest later frame starts, or at the end of the data;
                    // a new SP frame ends at the end of the data.
                    int next = end;
                    // With offsets 100, 400 and 250, for example, the old-style frame at 100 ends
                    // at paletteOffset + 250.
                    foreach (uint other in starts)
                        if (!IsNewSp && other > rel) next = Math.Min(next, checked(paletteOffset + (int)other));
                    DecodeNewSpFrame(data, next, y, palette, kx, ky, w, h, out kx, out ky, out w, out h, out pixels, _preservePremultiplied);
                    // Paired rows are copied after decoding, and only when pixels were produced.
                    if (pairRows && pixels != null) CopyPairedRows(pixels, w, h);
                }
                // The decoder returns no pixels for sizes outside 1..4096, which leaves a key-only
                // frame.
                if (pixels == null || w <= 0 || h <= 0)
                {
                    _frames[d][f] = new FrameData { X = kx, Y = ky };
                    continue;
                }
                _frames[d][f] = new FrameData
                {
                    X = kx, Y = ky, Width = w, Height = h,
                    Img = Image.CreateFromData(w, h, false, Image.Format.Rgba8, pixels)
                };
                (_footX[d][f], _footY[d][f]) = ScanFoot(pixels, w, h, kx, ky);
            }
        }
        // Set only after every frame has decoded, so a throw midway leaves the sprite invalid.
        IsValid = true;
        GameLog.D($"[WasReader.SP] directions={DirectionNum} frames={FrameNum} canvas={Width}x{Height} key={BaseX},{BaseY} new={IsNewSp} interlaced={IsInterlacedSp} paired={pairRows}");
    }

    // 隔行 SP 只存偶数行；按对行绘制时奇数空行取上一行。
    private static void CopyPairedRows(byte[] pixels, int width, int height)
    {
        // For height 4, row 1 copies row 0 and row 3 copies row 2; a last even row has no partner
        // to copy.
        int stride = width * 4;
        for (int row = 1; row < height; row += 2)
            Buffer.BlockCopy(pixels, (row - 1) * stride, pixels, row * stride, stride);
    }

    /// <summary>
    /// 解一帧 SP 行程数据。旧式帧在 y 处带 (keyX, keyY, 宽, 高) 四个 int32，新式帧不带、取文件头的值；
    /// 行偏移表（相对 y，存储类型 1/2 时前置 8 字节）后每行以 0x00 结束：
    /// 00xxxxxx 带 5 位 alpha（bit5 置位为单像素，否则 n 个同色），01 为 n 个逐像素色号，10 为 n 个同色，11 为跳过 n 个。
    /// </summary>
    private static void DecodeNewSpFrame(byte[] data, int next, int y, uint[] palette, int keyX, int keyY,
        int width, int height, out int outKeyX, out int outKeyY, out int outWidth, out int outHeight,
        out byte[] frame, bool preservePremultiplied = false)
    {
        outKeyX = keyX; outKeyY = keyY; outWidth = width; outHeight = height; frame = null;
        // Sizes outside 1..4096 return a null frame rather than throwing.
        if (width <= 0 || height <= 0 || width > 4096 || height > 4096) return;
        // Row data may not be read past the next frame's start or the array end.
        int end = Math.Min(next, data.Length);
        // A frame counts as headed when its first 16 bytes repeat the given key and size; such
        // frames skip that header, and the others read their rows at y.
        bool headed = y + 16 <= end && ReadInt32(data, y) == keyX && ReadInt32(data, y + 4) == keyY
            && ReadInt32(data, y + 8) == width && ReadInt32(data, y + 12) == height;
        int rows = headed ? y + 16 : y;
        // A leading int32 of 1 or 2 marks an 8-byte prefix before the row table.
        if (rows + 4 <= end && ReadInt32(data, rows) is 1 or 2) rows += 8;
        // The whole row offset table, one int32 per row, must fit before end.
        if (rows + height * 4 > end) throw new InvalidDataException("SP行偏移表越界: " + y);
        var pixels = new uint[width * height];
        int paletteLength = palette.Length;
        for (int row = 0; row < height; row++)
        {
            // Row offsets are relative to y; a 0 offset leaves the row transparent.
            int rowOffset = ReadInt32(data, rows + row * 4);
            if (rowOffset == 0) continue;
            int p = y + rowOffset;
            if (p < y || p >= end) throw new InvalidDataException("SP行数据越界: " + y);
            int x = 0, line = row * width;
            while (p < end)
            {
                int c = data[p++];
                if (c == 0) break;
                // Alpha 31 is full opacity; only the 00 command lowers it.
                int count, index, alpha = 31;
                switch (c & 0xC0)
                {
                    case 0x00:
                        // For example, 0x25 draws one pixel with alpha 5, while 0x03 draws three
                        // pixels with the alpha in the next byte.
                        if ((c & 0x20) != 0) { count = 1; alpha = c & 0x1F; }
                        else
                        {
                            count = c & 0x1F;
                            if (p >= end) throw new InvalidDataException("SP透明游程截断");
                            alpha = data[p++] & 0x1F;
                        }
                        if (p >= end) throw new InvalidDataException("SP透明色号截断");
                        index = data[p++];
                        break;
                    case 0x40:
                        // Literal runs skip indexes past the palette silently, unlike repeated
                        // colours, which throw below.
                        count = c & 0x3F;
                        if (p + count > end) throw new InvalidDataException("SP像素串截断");
                        for (int i = 0; i < count; i++, x++)
                        {
                            int literal = data[p++];
                            if (x < width && literal < paletteLength) pixels[line + x] = palette[literal];
                        }
                        continue;
                    case 0x80:
                        count = c & 0x3F;
                        if (p >= end) throw new InvalidDataException("SP重复色号截断");
                        index = data[p++];
                        break;
                    default:
                        // Skipped pixels stay 0, which is fully transparent.
                        x += c & 0x3F;
                        continue;
                }
                if (index >= paletteLength) throw new InvalidDataException("SP色板索引越界");
                uint color = palette[index];
                if (alpha < 31)
                {
                    // 5-bit alpha scales the colour's own alpha, e.g. 16 on an opaque colour gives 131.
                    uint a = (color >> 24) * (uint)alpha / 31u;
                    color = color & 0x00FFFFFFu | a << 24;
                }
                // Pixels past the row width are dropped, but x still advances.
                for (int i = 0; i < count; i++, x++)
                    if (x < width) pixels[line + x] = color;
            }
        }
        // Premultiplies each channel by its alpha: (200,100,0) with alpha 128 becomes (100,50,0).
        if (preservePremultiplied)
            for (int i = 0; i < pixels.Length; i++)
            {
                uint px = pixels[i], a = px >> 24;
                pixels[i] = (px & 255) * a / 255 | ((px >> 8 & 255) * a / 255) << 8 | ((px >> 16 & 255) * a / 255) << 16 | a << 24;
            }
        frame = new byte[pixels.Length * 4];
        // The uint pixels are copied as bytes in the machine's byte order, so on little-endian
        // hosts R comes first, matching Rgba8.
        System.Runtime.InteropServices.MemoryMarshal.AsBytes(pixels.AsSpan()).CopyTo(frame);
    }

    /// <summary>旧式 SP 色板：256 个 RGB565，不透明；5/6 位分量按高位补低位展开到 8 位。</summary>
    private static uint[] FormatPalette(byte[] raw)
    {
        // Two bytes per colour, so 512 raw bytes give 256 colours.
        var palette = new uint[raw.Length / 2];
        for (int i = 0; i < palette.Length; i++)
        {
            int v = raw[i * 2] | raw[i * 2 + 1] << 8;
            int r = v >> 11 & 31, g = v >> 5 & 63, b = v & 31;
            // Bits are widened by repeating their top bits: 5-bit 31 gives 248|7 = 255 and 16
            // gives 128|4 = 132; 6-bit 63 gives 252|3 = 255.
            palette[i] = PpPack(r << 3 | r >> 2, g << 2 | g >> 4, b << 3 | b >> 2, 255);
        }
        return palette;
    }

    /// <summary>新式 SP 色板：每色 3 字节，与 TP 色板同为蓝、绿、红顺序，不透明。</summary>
    private static uint[] FormatPaletteNewSp(byte[] data, int offset, int colors)
    {
        // Throws when the palette would run past the end of the array.
        if (offset + colors * 3 > data.Length) throw new InvalidDataException("SP色板不完整");
        var palette = new uint[colors];
        for (int i = 0; i < colors; i++)
            palette[i] = PpPack(data[offset + i * 3 + 2], data[offset + i * 3 + 1], data[offset + i * 3], 255);
        return palette;
    }

    /// <summary>预乘像素还原为直通 alpha（查表：a&lt;&lt;8|c → c·255/a 四舍五入）；alpha 为 0 的像素不变。</summary>
    private static void UnpremultiplySpPixels(Span<uint> pixels)
    {
        for (int i = 0; i < pixels.Length; i++)
        {
            uint px = pixels[i], a = px >> 24;
            // Alpha 0 and 255 need no change; fully transparent pixels keep their stored channels.
            if (a == 0 || a == 255) continue;
            // The table row is chosen by alpha, the column by the channel value.
            int row = (int)a << 8;
            pixels[i] = UnpremulLut[row | (int)(px & 255)] | (uint)UnpremulLut[row | (int)(px >> 8 & 255)] << 8
                | (uint)UnpremulLut[row | (int)(px >> 16 & 255)] << 16 | a << 24;
        }
    }

    private static byte[] BuildUnpremulLut()
    {
        var lut = new byte[256 * 256];
        // Alpha 0 is never filled, since those pixels are skipped. For example a = 128, c = 64
        // gives (16320 + 64) / 128 = 128, and channels above alpha clamp to 255.
        for (int a = 1; a < 256; a++)
            for (int c = 0; c < 256; c++)
                lut[a << 8 | c] = (byte)Math.Min(255, (c * 255 + a / 2) / a);
        return lut;
    }

    /// <summary>
    /// YUV 调色：亮度 Y 与色度 (U,V)。hue 为色度旋转圈数（hueFlag 为 0 时直接相加，否则按 PpYuvAdjust 作用于角度圈数），
    /// 色度幅值与亮度分别按 (saturation, saturationFlag)、(light, lightFlag) 经 PpYuvAdjust 调整；alpha 不变。
    /// </summary>
    private static uint PpYuv(uint pixel, float hue, float saturation, float light, float lightFlag, float saturationFlag, float hueFlag)
    {
        float b = (pixel & 0xFF) / 255f, g = ((pixel >> 8) & 0xFF) / 255f, r = ((pixel >> 16) & 0xFF) / 255f;
        float luma = PpLuminance(r, g, b);
        // Chroma uses the YUV scale factors 0.492 and 0.877, and the hue angle is then kept in
        // turns.
        float u = (b - luma) * 0.492f, v = (r - luma) * 0.877f;
        float chroma = MathF.Sqrt(u * u + v * v);
        // Atan2 divided by Tau gives turns in -0.5..0.5.
        float turns = MathF.Atan2(v, u) / MathF.Tau;
        turns = hueFlag == 0 ? turns + hue : PpYuvAdjust(turns, hue, hueFlag);
        // Chroma that falls below 0 after adjustment is floored at 0, and luma is clamped to 0..1.
        chroma = Math.Max(0f, PpYuvAdjust(chroma, saturation, saturationFlag));
        luma = Math.Clamp(PpYuvAdjust(luma, light, lightFlag), 0f, 1f);
        u = chroma * MathF.Cos(turns * MathF.Tau);
        v = chroma * MathF.Sin(turns * MathF.Tau);
        // Inverts the YUV transform: red and blue come from V and U, and green from luma and the
        // other two.
        float nr = luma + v / 0.877f, nb = luma + u / 0.492f;
        float ng = (luma - 0.299f * nr - 0.114f * nb) / 0.587f;
        // Each channel is clamped to 0..1, scaled and rounded to 0..255.
        static int Channel(float value) => (int)MathF.Round(Math.Clamp(value, 0f, 1f) * 255f);
        return PpPack(Channel(nb), Channel(ng), Channel(nr), (int)(pixel >> 24));
    }
}
