/*
 * Decodes two sprite container layouts into per-direction, per-frame Godot images with foot
 * points, and holds a decoder for JSON equipment assembly plans. ParseRp slices PNG images stored
 * after a frame table and crops each frame from them. ParseTp reads a palette, chooses straight or
 * premultiplied colours, and hands each frame offset to DecodeTpFrame. DecodeTpFrame decodes one
 * or more chained parts through DecodeTpPlane, which walks a row offset table and passes each
 * row's byte range to the DecodeTpRow opcode interpreter; chained parts are aligned on their keys
 * and blended with BlendTpPixel. Both parsers fill the shared _frames, _footX and _footY arrays
 * and set IsValid only after every frame succeeds.
 */
using System;
using System.Linq;

/// <summary>
/// WAS/RP/TP格式读取器
/// </summary>
public partial class WasReader
{
    /// <summary>
    /// 解析RP文件 (官方资源表中的PNG帧)
    /// </summary>
    private void ParseRp(byte[] data, int start, int length)
    {
        // The 16-byte header holds seven 16-bit fields at offsets 2 through 14; bytes 0-1 are not
        // read here.
        if (length < 16)
            throw new System.IO.InvalidDataException("Incomplete RP header.");
        // Header fields are assigned before validation, so a rejected file leaves them set while
        // IsValid stays unset.
        Flag = "RP";
        DirectionNum = ReadUInt16(data, start + 2);
        FrameNum = ReadUInt16(data, start + 4);
        Width = ReadUInt16(data, start + 6);
        Height = ReadUInt16(data, start + 8);
        // The key point is read unsigned and cast to short, so 0xFFFF becomes -1.
        BaseX = (short)ReadUInt16(data, start + 10);
        BaseY = (short)ReadUInt16(data, start + 12);
        int imageCount = ReadUInt16(data, start + 14);
        // The frame table starts at start+16 with 14 bytes per direction/frame pair, and the image
        // table starts 4 bytes after it. Example: 8 directions × 4 frames = 32 entries = 448
        // bytes, so tableOffset = start+468; with 3 images, limit = start+492. checked raises
        // OverflowException instead of producing a wrapped offset.
        int frameCount = checked(DirectionNum * FrameNum);
        int tableOffset = checked(start + 20 + frameCount * 14);
        int limit = checked(tableOffset + imageCount * 8);
        // Any zero count or size, or an image table running past the given length, is rejected
        // before anything is allocated.
        if (DirectionNum == 0 || FrameNum == 0 || Width == 0 || Height == 0 || imageCount == 0 || limit > start + length)
            throw new System.IO.InvalidDataException("Incomplete RP frame/resource table.");

        // Each slot holds a decoded source sheet; slots with an all-zero entry stay null, and
        // every slot is disposed in the finally block.
        Godot.Image[] images = new Godot.Image[imageCount];
        try
        {
            for (int i = 0; i < imageCount; i++)
            {
                // Each 8-byte image entry holds a 32-bit offset relative to start and a 32-bit
                // byte size.
                int entry = tableOffset + i * 8;
                uint offset = ReadUInt32(data, entry), size = ReadUInt32(data, entry + 4);
                // An all-zero entry marks an unused slot; frames that point at it get key-only
                // FrameData below.
                if (offset == 0 && size == 0)
                    continue;
                // Computed as long so a large offset cannot wrap; the PNG must lie entirely after
                // the image table and inside the given length.
                long pointer = start + offset;
                if (pointer < limit || pointer + size > start + length)
                    throw new System.IO.InvalidDataException("RP embedded image is outside the resource data.");
                byte[] png = new byte[(int)size];
                System.Array.Copy(data, pointer, png, 0, size);
                Godot.Image decoded = new Godot.Image();
                // On a decode failure the image is disposed here because it is not yet stored in
                // images, where the finally block would reach it.
                Godot.Error error = decoded.LoadPngFromBuffer(png);
                if (error != Godot.Error.Ok)
                {
                    decoded.Dispose();
                    throw new System.IO.InvalidDataException("Unsupported RP embedded image: " + error);
                }
                // Converted to Rgba8 so every crop taken below shares one pixel layout when passed
                // to ScanFoot.
                decoded.Convert(Godot.Image.Format.Rgba8);
                images[i] = decoded;
            }

            // New arrays replace those from any earlier parse; the foot arrays mirror the frame
            // array shape.
            _frames = new FrameData[DirectionNum][]; _footX = new int[DirectionNum][]; _footY = new int[DirectionNum][];
            for (int d = 0; d < DirectionNum; d++)
            {
                _frames[d] = new FrameData[FrameNum]; _footX[d] = new int[FrameNum]; _footY[d] = new int[FrameNum];
                for (int f = 0; f < FrameNum; f++)
                {
                    // Frame entries are read from start+16 in direction-major order, so entry
                    // index = d*FrameNum+f. Layout: image index, source x, source y, width,
                    // height, then signed key x and key y.
                    int p = start + 16 + (d * FrameNum + f) * 14;
                    int image = ReadUInt16(data, p), sx = ReadUInt16(data, p + 2), sy = ReadUInt16(data, p + 4);
                    int w = ReadUInt16(data, p + 6), h = ReadUInt16(data, p + 8);
                    int kx = (short)ReadUInt16(data, p + 10), ky = (short)ReadUInt16(data, p + 12);
                    // The foot defaults to FOOT_NONE and is overwritten only when a frame has
                    // pixels to scan.
                    _footX[d][f] = _footY[d][f] = FOOT_NONE;
                    if (image >= images.Length) throw new System.IO.InvalidDataException("RP frame image index is outside the resource table.");
                    if (images[image] == null) { _frames[d][f] = new FrameData { X = kx, Y = ky }; continue; }
                    // A zero width or height falls back to the header canvas size. Example: w=0
                    // with Width=96 gives a crop width of 96.
                    w = w == 0 ? Width : w; h = h == 0 ? Height : h;
                    if (sx + w > images[image].GetWidth() || sy + h > images[image].GetHeight()) throw new System.IO.InvalidDataException("RP frame crop is outside its embedded image.");
                    Godot.Image regionSource = images[image];
                    // GetRegion yields a separate image, so the source sheets can be disposed in
                    // finally while the crops stay in _frames.
                    Godot.Image crop = regionSource.GetRegion(new Godot.Rect2I(sx, sy, w, h));
                    _frames[d][f] = new FrameData { X = kx, Y = ky, Width = w, Height = h, Img = crop };
                    var foot = ScanFoot(crop.GetData(), w, h, kx, ky);  // 扫描脚点
                    _footX[d][f] = foot.Item1;
                    _footY[d][f] = foot.Item2;
                }
            }
        }
        finally
        {
            // Runs on success and on failure; only the crops survive.
            foreach (var image in images)
                image?.Dispose();
        }
        // Reached only when every frame was built; an exception above skips it.
        IsValid = true;
        GameLog.I($"[WasReader.RP] directions={DirectionNum} frames={FrameNum} canvas={Width}x{Height} "
            + $"key={BaseX},{BaseY} images={imageCount}; original PNG RGBA/anchors");
    }
    private void ParseTp(byte[] data, int start, int length)
    {
        // Unlike ParseRp, this also checks data, start and the whole range against the array
        // before reading the 20-byte header.
        if (data == null || start < 0 || length < 20 || start + length > data.Length)
            throw new System.IO.InvalidDataException("Incomplete TP header.");      // 读取TP文件头
        Flag = "TP";
        // Header fields sit at offsets 4 to 16; bytes 0-3 and 18-19 are not read here.
        DirectionNum = ReadUInt16(data, start + 4);
        FrameNum = ReadUInt16(data, start + 6);
        Width = ReadUInt16(data, start + 8);
        Height = ReadUInt16(data, start + 10);
        BaseX = (short)ReadUInt16(data, start + 12);
        BaseY = (short)ReadUInt16(data, start + 14);
        int paletteCount = ReadUInt16(data, start + 16);
        // The palette follows the header with 4 bytes per entry, and the frame pointer table
        // follows the palette. Example: 256 entries put the pointers at start+20+1024.
        int paletteOffset = start + 20, framePointerStart = paletteOffset + paletteCount * 4;
        // The palette must have 1 to 1024 entries; DecodeTpRow switches to its wider index form
        // above 512 entries.
        if (DirectionNum == 0 || FrameNum == 0 || paletteCount < 1 || paletteCount > 1024
            || framePointerStart + DirectionNum * FrameNum * 4 > start + length)
            throw new System.IO.InvalidDataException("Incomplete TP header, palette or frame table.");
        uint[] palette = new uint[paletteCount]; // 色板数据
        for (int i = 0; i < paletteCount; i++)    //色板
        {
            int p = start + 20 + i * 4;
            // The first three file bytes land in reverse order below the fourth, which becomes the
            // top byte. Example: bytes 0x10 0x20 0x30 0xFF give 0xFF102030.
            palette[i] = data[p + 2] | (uint)data[p + 1] << 8
                | (uint)data[p] << 16 | (uint)data[p + 3] << 24;
        }
        // Cloned before the in-place change below, so nativePalette keeps the file's values while
        // palette may be unpremultiplied.
        uint[] nativePalette = (uint[])palette.Clone();
        bool rawPremultiplied = false;
        // A preset _officialPalette replaces the file's colours but must have the same entry
        // count; its native form comes from _officialNativePalette or is computed.
        if (_officialPalette != null)
        {
            if (_officialPalette.Length != paletteCount) throw new System.IO.InvalidDataException("Official TP palette length differs from original");
            palette = _officialPalette; nativePalette = _officialNativePalette ?? PremultiplyTpPalette(palette);
        }
        else
        {
            // The raw palette counts as premultiplied only if no entry has a colour channel above
            // its alpha. Example: alpha 128 with a channel of 200 fails the test.
            rawPremultiplied = true;
            foreach (uint color in palette)
            {
                int alpha = (int)(color >> 24);
                if ((color & 255) > alpha || (color >> 8 & 255) > alpha || (color >> 16 & 255) > alpha)
                {
                    rawPremultiplied = false; break;
                }
            }
            // A non-premultiplied palette has no native form, which makes chained TP frames throw
            // NotSupportedException in DecodeTpFrame.
            if (!rawPremultiplied) nativePalette = null;
            // Only palette is converted in place; the clone above keeps nativePalette separate.
            if (rawPremultiplied) UnpremultiplySpPixels(palette);
        }
        if (_dyeBands != null)
        {
            // Dye is applied to the straight palette, and the native palette is rebuilt from the
            // dyed result so both match; it stays null if it was null.
            palette = DORSAREN.Client.IO.PaletteDye.Apply(palette, _dyeBands);
            if (nativePalette != null) nativePalette = PremultiplyTpPalette(palette);
        }
        _frames = new FrameData[DirectionNum][]; _footX = new int[DirectionNum][]; _footY = new int[DirectionNum][];
        int maximumWidth = 0, maximumHeight = 0;
        for (int d = 0; d < DirectionNum; d++)
        {
            _frames[d] = new FrameData[FrameNum]; _footX[d] = new int[FrameNum]; _footY[d] = new int[FrameNum];
            for (int f = 0; f < FrameNum; f++)
            {
                // Each pointer is a 32-bit offset relative to the palette start (start+20), in
                // direction-major order.
                uint rel = ReadUInt32(data, framePointerStart + (d * FrameNum + f) * 4);
                _footX[d][f] = _footY[d][f] = FOOT_NONE;
                // A zero pointer leaves the frame slot null with FOOT_NONE feet.
                if (rel == 0) continue;
                // checked also covers the uint-to-int cast, so a pointer above int.MaxValue raises
                // OverflowException. The 8-byte frame header must fit inside the given length.
                int ptr = checked(paletteOffset + (int)rel);
                if (ptr < paletteOffset || ptr + 8 > start + length)
                    throw new System.IO.InvalidDataException("TP帧头偏移越界: " + ptr);
                int kx = (short)ReadUInt16(data, ptr), ky = (short)ReadUInt16(data, ptr + 2);
                int w = ReadUInt16(data, ptr + 4), h = ReadUInt16(data, ptr + 6);
                // Zero-size frames keep their header key but carry no image and get no foot scan.
                if (w == 0 || h == 0)
                {
                    _frames[d][f] = new FrameData { X = kx, Y = ky, Width = w, Height = h, Img = null };
                    GameLog.D($"[WasReader.TP·EmptyFrame] direction={d} frame={f} offset={ptr} key={kx},{ky} size={w}x{h}");
                }
                else
                {
                    // The decoded key and size replace the header values, since a chained frame's
                    // canvas is the union of its parts.
                    SpriteFrame decoded = DecodeTpFrame(data, ptr, palette, nativePalette, _preservePremultiplied);
                    kx = decoded.KeyX;
                    ky = decoded.KeyY;
                    w = decoded.Width;
                    h = decoded.Height;
                    byte[] pixels = decoded.Pixels;
                    _frames[d][f] = new FrameData { X = kx, Y = ky, Width = w, Height = h,
                        Img = Godot.Image.CreateFromData(w, h, false, Godot.Image.Format.Rgba8, pixels) };
                    var foot = ScanFoot(pixels, w, h, kx, ky);  // 扫描脚点
                    _footX[d][f] = foot.Item1;
                    _footY[d][f] = foot.Item2;
                    // The largest decoded frame size is used below only when the header canvas
                    // size is zero.
                    maximumWidth = Math.Max(maximumWidth, w);
                    maximumHeight = Math.Max(maximumHeight, h);
                }
            }
        }
        if (Width == 0) Width = maximumWidth;
        if (Height == 0) Height = maximumHeight;
        IsValid = true;
        GameLog.I($"[WasReader.TP] directions={DirectionNum} frames={FrameNum} canvas={Width}x{Height} key={BaseX},{BaseY} palette={paletteCount}");
    }

    /// <summary>Decode one TP frame; chained parts are composited at their own keys.</summary>
    private static SpriteFrame DecodeTpFrame(
        byte[] data, int frame, uint[] palette, uint[] nativePalette = null,
        bool preservePremultiplied = false)
    {
        // The first layout supplies the key for single-part results and for all-empty results.
        PackedFrameLayout[] parts = ReadPackedFrameLayouts(data, frame);
        PackedFrameLayout first = parts[0];
        if (parts.Length == 1)
        {
            // Single-part path: with nothing to composite, the plane decodes straight into a
            // buffer of the output size.
            int count = checked(first.Width * first.Height);
            // Rent can return a larger array, so the span is cut to count. It is cleared because
            // pooled arrays keep old contents, and the zeros become the transparent pixels that
            // skip opcodes leave untouched.
            uint[] rented = System.Buffers.ArrayPool<uint>.Shared.Rent(count);
            try
            {
                var pixels = rented.AsSpan(0, count); pixels.Clear();
                // The native palette is used only when premultiplied output is requested and a
                // native palette exists; otherwise the straight palette is used.
                DecodeTpPlane(data, first, preservePremultiplied ? nativePalette ?? palette : palette, pixels);
                byte[] output = new byte[count * 4];
                // Copies the uint pixels out as bytes in memory order, four per pixel, before the
                // rented array goes back to the pool.
                System.Runtime.InteropServices.MemoryMarshal.AsBytes(pixels).CopyTo(output);
                return new SpriteFrame(first.KeyX, first.KeyY, first.Width, first.Height,
                    SpritePixelFormat.Bgra8888StraightAlpha, output, System.Array.Empty<byte>());
            }
            finally { System.Buffers.ArrayPool<uint>.Shared.Return(rented); }
        }

        // Chained parts are blended in premultiplied form, so they need the native palette.
        if (nativePalette == null)
            throw new System.NotSupportedException("TP链式帧的非预乘/特殊材质分支尚未接入，禁止猜测混合: " + frame);
        // Native TP stores premultiplied colours and composites chained parts with each
        // part's own header key.
        int footX = FOOT_NONE, footY = FOOT_NONE, rightPad = FOOT_NONE, bottomPad = FOOT_NONE;
        int maximumPixels = 0, included = 0;
        // The first pass sizes the union canvas: its key is the largest part key, and the padding
        // right and below is the largest extent past each part's key. Example: part A with key
        // (10,20) and size 30x40 plus part B with key (15,5) and size 20x10 give key (15,20) and
        // size 35x40.
        for (int i = 0; i < parts.Length; i++)
        {
            PackedFrameLayout part = parts[i];
            // Parts with no area are skipped in both passes and do not count toward included.
            if (part.Width <= 0 || part.Height <= 0) continue;
            included++;
            if (part.KeyX > footX) footX = part.KeyX;
            if (part.KeyY > footY) footY = part.KeyY;
            int right = part.Width - part.KeyX, bottom = part.Height - part.KeyY;
            if (right > rightPad) rightPad = right;
            if (bottom > bottomPad) bottomPad = bottom;
            int count = checked(part.Width * part.Height);
            // The largest part area sizes one scratch layer that is reused for every part.
            if (count > maximumPixels) maximumPixels = count;
        }
        // When every part is empty, the result is an empty frame carrying the first part's key.
        if (included == 0)
            return new SpriteFrame(first.KeyX, first.KeyY, 0, 0, SpritePixelFormat.Bgra8888StraightAlpha, System.Array.Empty<byte>(), System.Array.Empty<byte>());

        int width = checked(footX + rightPad), height = checked(footY + bottomPad);
        int pixelCount = checked(width * height);
        uint[] positioned = System.Buffers.ArrayPool<uint>.Shared.Rent(pixelCount);
        uint[] layer = System.Buffers.ArrayPool<uint>.Shared.Rent(maximumPixels);
        try
        {
            var canvas = positioned.AsSpan(0, pixelCount); canvas.Clear();
            for (int i = 0; i < parts.Length; i++)
            {
                PackedFrameLayout part = parts[i];
                if (part.Width <= 0 || part.Height <= 0) continue;
                int count = part.Width * part.Height;
                var source = layer.AsSpan(0, count); source.Clear();
                DecodeTpPlane(data, part, nativePalette, source);
                // Each part is placed so its key lands on the shared key. In the example above,
                // part A is drawn at (5,0) and part B at (0,15).
                int offsetX = footX - part.KeyX, offsetY = footY - part.KeyY;
                for (int y = 0; y < part.Height; y++)
                {
                    int sourceRow = y * part.Width, destinationRow = (offsetY + y) * width + offsetX;
                    for (int x = 0; x < part.Width; x++)
                    {
                        uint color = source[sourceRow + x];
                        // Zero pixels are transparent and leave the canvas unchanged; later parts
                        // are blended over earlier ones.
                        if (color == 0) continue;
                        int destination = destinationRow + x;
                        canvas[destination] = BlendTpPixel(canvas[destination], color);
                    }
                }
            }
            // Pixels are unpremultiplied unless the caller asked to keep premultiplied pixels.
            if (!preservePremultiplied) UnpremultiplySpPixels(canvas);
            byte[] output = new byte[pixelCount * 4];
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(canvas).CopyTo(output);
            GameLog.D($"[WasReader.TP.Chain] offset={frame} parts={parts.Length} key={footX},{footY} size={width}x{height} native_premultiplied=true");
            return new SpriteFrame(footX, footY, width, height,
                SpritePixelFormat.Bgra8888StraightAlpha, output, System.Array.Empty<byte>());
        }
        finally
        {
            // Both rented arrays are returned even when decoding throws.
            System.Buffers.ArrayPool<uint>.Shared.Return(layer);
            System.Buffers.ArrayPool<uint>.Shared.Return(positioned);
        }
    }

    private static void DecodeTpPlane(System.ReadOnlySpan<byte> data, PackedFrameLayout layout,
        System.ReadOnlySpan<uint> palette, System.Span<uint> pixels)
    {
        // Each row table entry is the end of that row's packed bytes, relative to layout.Pixels. A
        // row starts where the previous row ended, and row 0 starts at 0. Example: entries 5 and
        // 12 give rows [Pixels, Pixels+5) and [Pixels+5, Pixels+12).
        int previousRowEnd = 0;
        // The largest end offset that still stays inside data.
        int packedEnd = data.Length - layout.Pixels;
        for (int row = 0; row < layout.Height; row++)
        {
            int tablePosition = layout.RowTable + row * layout.RowOffsetBytes;
            if (tablePosition < 0 || tablePosition + layout.RowOffsetBytes > data.Length)
                throw new System.IO.InvalidDataException("TP行偏移表越界: " + layout.Offset);
            // Table entries are little-endian and 4 or 2 bytes wide; any other width reads a
            // single byte.
            int rowEnd = (int)(layout.RowOffsetBytes == 4
                ? data[tablePosition] | (uint)data[tablePosition + 1] << 8
                    | (uint)data[tablePosition + 2] << 16 | (uint)data[tablePosition + 3] << 24
                : (layout.RowOffsetBytes == 2 ? data[tablePosition] | (uint)data[tablePosition + 1] << 8
                    : data[tablePosition]));
            // Ends must not decrease and must stay inside data, so a row's byte range is never
            // negative or out of bounds.
            if (rowEnd < previousRowEnd || rowEnd > packedEnd)
                throw new System.IO.InvalidDataException("TP行像素范围越界: " + layout.Offset);
            // Each row writes from its own start index, row*Width; skip opcodes leave pixels as
            // the caller cleared them.
            DecodeTpRow(data, layout.Pixels + previousRowEnd, layout.Pixels + rowEnd,
                pixels, row * layout.Width, palette);
            previousRowEnd = rowEnd;
        }
    }

    private static uint[] PremultiplyTpPalette(uint[] palette)
    {
        var output = new uint[palette.Length];
        for (int i = 0; i < output.Length; i++)
        {
            // Each of the low three bytes is scaled by alpha/255 with integer division, and alpha
            // is kept. Example: channel 200 at alpha 128 gives 100. The channels go to PpPack
            // lowest byte first.
            uint color = palette[i];
            int alpha = (int)(color >> 24);
            output[i] = PpPack((int)(color & 255u) * alpha / 255,
                (int)((color >> 8) & 255u) * alpha / 255, (int)((color >> 16) & 255u) * alpha / 255, alpha);
        }
        return output;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static uint BlendTpPixel(uint destination, uint source)
    {
        // Source-over for premultiplied colours: result = source + destination × (1 − alpha), with
        // >>8 standing in for /255 and each channel capped at 255.
        if (destination == 0) return source;
        if (source == 0) return destination;
        int alpha = (int)(source >> 24), inverse = 255 - alpha;
        // An opaque source fully hides the destination.
        if (alpha == 255) return source;
        int db = (int)(destination & 255u), dg = (int)((destination >> 8) & 255u);
        int dr = (int)((destination >> 16) & 255u), da = (int)(destination >> 24);
        // Example: destination channel 200, source channel 50, alpha 128 gives 50 + 200 − 100 =
        // 150.
        return (uint)(Math.Min(255, (int)(source & 255u) + db - (db * alpha >> 8))
            | Math.Min(255, (int)((source >> 8) & 255u) + dg - (dg * alpha >> 8)) << 8
            | Math.Min(255, (int)((source >> 16) & 255u) + dr - (dr * alpha >> 8)) << 16
            | Math.Min(255, alpha + da - (da * alpha >> 8)) << 24);
    }

    /// <summary>
    /// 解码TP行像素
    /// </summary>
    private static void DecodeTpRow(System.ReadOnlySpan<byte> data, int position, int end,
        System.Span<uint> pixels, int output, System.ReadOnlySpan<uint> palette)
    {
        // Palettes over 512 entries use the oversaturated form. In it, fewer opcode bits give the
        // count and more give the high index part (0, 256, 512 or 768 instead of 0 or 256).
        bool oversaturated = palette.Length > 512;
        int paletteLength = palette.Length, pixelLength = pixels.Length;
        while (position < end)
        {
            // The top bits of each opcode byte pick one of four commands; output is the next pixel
            // index and only grows.
            int c = data[position++];

            // c >= 0xC0: 跳过输出 → (c & 0x3F), 0xFF 时再加下一字节
            if (c >= 0xC0)
            {
                // Skip leaves pixels untouched: 0xC0-0xFE skip 0-62, and 0xFF skips 63 plus the
                // next byte, up to 318. The write commands check bounds, so an oversized skip
                // fails at the next write.
                int skip = c & 0x3F;
                if (c == 0xFF)
                {
                    if (position >= end) throw new System.IO.InvalidDataException("TP跳过指令截断");
                    skip += data[position++];
                }
                output += skip;
            }
            // 0xA0 <= c < 0xC0: 输出非重复像素
            else if (c >= 0xA0)
            {
                // A literal run of 1-16 indices (1-8 when oversaturated), each a byte added to the
                // high part. Example, normal form: 0xB3 gives a run of 4 with high 256;
                // oversaturated, 0xB3 gives a run of 4 with high 512.
                int run = (oversaturated ? (c & 7) : (c & 15)) + 1;
                int high = oversaturated ? ((c - 0xA0) / 8) * 256 : ((c & 16) * 16);
                if (position + run > end || output < 0 || output + run > pixelLength)
                    throw new System.IO.InvalidDataException("TP非重复像素越界");
                for (int i = 0; i < run; i++)
                {
                    int index = high + data[position++];
                    if ((uint)index >= (uint)paletteLength) throw new System.IO.InvalidDataException("TP色板索引越界");
                    pixels[output++] = palette[index];
                }
            }
            // 0x80 <= c < 0xA0: 差分模式
            else if (c >= 0x80)
            {
                // Delta block: one base index, then count more pixels, with count 4-19 (4-11
                // oversaturated). Each byte holds two 4-bit steps, high nibble first, and each
                // step adds nibble−7 (−7..+8) to the previous index. Example: 0x80 gives the base
                // plus 4 pixels from 2 bytes; an odd count leaves the last low nibble unused.
                int count = (oversaturated ? (c & 7) : (c & 15)) + 4;
                int high = oversaturated ? ((c - 0x80) / 8) * 256 : ((c & 16) * 16);

                // Room for the base pixel plus all count pixels is checked up front, so the loop
                // only checks the stream and the indices.
                if (position >= end || output < 0 || output + 1 + count > pixelLength)
                    throw new System.IO.InvalidDataException("TP差分像素越界");

                // 第一个参考色
                int colorIdx = high + data[position++];
                if ((uint)colorIdx >= (uint)paletteLength) throw new System.IO.InvalidDataException("TP差分首色索引越界");
                pixels[output++] = palette[colorIdx];

                // 差分索引移动处理
                for (; count > 0; count--)
                {
                    if (position >= end) throw new System.IO.InvalidDataException("TP差分流截断");
                    int packed = data[position++]; // 高半字节在前

                    // 高 4 bit
                    colorIdx += (packed >> 4) - 0x07;
                    if ((uint)colorIdx >= (uint)paletteLength) throw new System.IO.InvalidDataException("TP差分高半字节越界");
                    pixels[output++] = palette[colorIdx];
                    count--;

                    if (count == 0) break;

                    // 低 4 bit
                    colorIdx += (packed & 0x0F) - 0x07;
                    if ((uint)colorIdx >= (uint)paletteLength) throw new System.IO.InvalidDataException("TP差分低半字节越界");
                    pixels[output++] = palette[colorIdx];
                }
            }
            // c < 0x80: 重复块
            else
            {
                // Repeat block: one palette entry filled over 4-66 pixels (4-34 oversaturated).
                // Example, normal form: 0x45 fills 9 pixels with high 256.
                int code = oversaturated ? (c & 31) : (c & 63);
                int high = oversaturated ? ((c / 32) * 256) : ((c & 64) * 4);

                // The maximum code takes an extra length byte. Example, normal form: 0x3F then
                // 0x10 gives 63+16+4 = 83 pixels, and the longest possible run is 322.
                if (code == (oversaturated ? 31 : 63))
                {
                    if (position >= end) throw new System.IO.InvalidDataException("TP游程长度截断");
                    code += data[position++];
                }
                code += 4;

                if (position >= end) throw new System.IO.InvalidDataException("TP游程色号截断");
                int paletteIndex = high + data[position++];
                if ((uint)paletteIndex >= (uint)paletteLength || output < 0 || output + code > pixelLength)
                    throw new System.IO.InvalidDataException("TP游程写入越界");
                pixels.Slice(output, code).Fill(palette[paletteIndex]);
                output += code;
            }
        }
    }
    #region 官服装备声明式装配

    private static readonly byte[] UnpremulLut = BuildUnpremulLut();
    private sealed partial class AssemblyPlanDecoder
    {
        /// <summary>
        /// JsonElement stays usable only while its owning JsonDocument is undisposed, and Read
        /// reads this plan again after construction.
        /// </summary>
        private readonly System.Text.Json.JsonElement plan;
        private readonly System.Collections.Generic.Dictionary<string, byte[]> bytes;
        private readonly System.Collections.Generic.Dictionary<string, SpriteClip> sources;
        private readonly System.Collections.Generic.Dictionary<int, System.Text.Json.JsonElement> compositions;
        private readonly System.Collections.Generic.Dictionary<string, int[][]> palettes;
        /// <summary>
        /// Four flags are read once from the plan's Capabilities and SceneMaskAnchor in the
        /// constructor; the other two are caller options.
        /// </summary>
        private readonly bool specialClip, usesOwnerMaskAnchor, adaptivePaletteRanges, oversaturated, preservePremultiplied, nativeSceneBlend;
        private readonly System.Func<string, SpriteClip> sharedSource;
        private readonly System.Func<string, byte[]> readSource;
        private readonly System.Collections.Generic.Dictionary<string, OfficialWardrobeLibrary.Frame> componentFrames;
        private readonly System.Func<string, OfficialWardrobeLibrary.Frame> getComponentFrame;
        private readonly System.Func<string, SpriteClip> getCachedClip;
        private readonly System.Func<string, SpriteClip, SpriteClip> storeCachedClip;
        private readonly System.Action<string, bool> touchFrame;
        private readonly System.Action<string> touchSource;
        private readonly System.Action<string, OfficialWardrobeLibrary.Frame, bool> storeFrame;
        private readonly System.Action<string, SpriteClip> storeSource;
        private readonly System.Collections.Generic.Dictionary<int, string> compositionRecipes = new System.Collections.Generic.Dictionary<int, string>();
        public int ComponentComposeCount { get; private set; }
        /// <summary>
        /// Standalone form: no reader, no shared source and no cache callbacks, with new empty
        /// dictionaries, so Raw runs for every resource at construction.
        /// </summary>
        public AssemblyPlanDecoder(System.Text.Json.JsonElement plan) : this(plan,
            null, new System.Collections.Generic.Dictionary<string, byte[]>(),
            new System.Collections.Generic.Dictionary<string, SpriteClip>(), false, false,
            null, null, null, null, null, null, null, null, null)
        { }
        internal AssemblyPlanDecoder(System.Text.Json.JsonElement plan,
            System.Func<string, byte[]> read,
            System.Collections.Generic.Dictionary<string, byte[]> bytes,
            System.Collections.Generic.Dictionary<string, SpriteClip> sources,
            bool preservePremultiplied = false, bool nativeSceneBlend = false,
            System.Func<string, SpriteClip> sharedSource = null,
            System.Collections.Generic.Dictionary<string, OfficialWardrobeLibrary.Frame> componentFrames = null,
            System.Action<string, bool> touchFrame = null, System.Action<string> touchSource = null,
            System.Action<string, OfficialWardrobeLibrary.Frame, bool> storeFrame = null,
            System.Action<string, SpriteClip> storeSource = null,
            System.Func<string, OfficialWardrobeLibrary.Frame> getComponentFrame = null,
            System.Func<string, SpriteClip> getCachedClip = null,
            System.Func<string, SpriteClip, SpriteClip> storeCachedClip = null)
        {
            this.plan = plan;
            this.bytes = bytes;
            this.sources = sources;
            this.preservePremultiplied = preservePremultiplied;
            this.nativeSceneBlend = nativeSceneBlend;
            this.sharedSource = sharedSource;
            this.readSource = read;
            this.componentFrames = componentFrames;
            this.getComponentFrame = getComponentFrame;
            this.getCachedClip = getCachedClip;
            this.storeCachedClip = storeCachedClip;
            this.touchFrame = touchFrame;
            this.touchSource = touchSource;
            this.storeFrame = storeFrame;
            this.storeSource = storeSource;
            // A failed plan reports its own Reason before schema 2 and the premultiplied_rgba8
            // pixel format are checked. A missing property makes GetProperty throw
            // KeyNotFoundException.
            if (!plan.GetProperty("Success").GetBoolean()) throw new System.IO.InvalidDataException(plan.GetProperty("Reason").GetString());
            if (plan.GetProperty("Schema").GetInt32() != 2) throw new System.NotSupportedException("format_unsupported: 官服装配计划版本");
            if (plan.GetProperty("PixelFormat").GetString() != "premultiplied_rgba8") throw new System.NotSupportedException("format_unsupported: 装配输出像素表示");
            // ToDictionary throws ArgumentException on a repeated composition Id.
            compositions = plan.GetProperty("Compositions").EnumerateArray().ToDictionary(n => n.GetProperty("Id").GetInt32());
            // Each named palette becomes an array of integer arrays, one per inner JSON array.
            palettes = plan.GetProperty("Palettes").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.EnumerateArray().Select(c => c.EnumerateArray().Select(x => x.GetInt32()).ToArray()).ToArray());
            specialClip = plan.GetProperty("Capabilities").GetProperty("native_special_palette_clip").GetBoolean();
            adaptivePaletteRanges = plan.GetProperty("Capabilities").GetProperty("adaptive_palette_ranges").GetBoolean();
            oversaturated = plan.GetProperty("Capabilities").GetProperty("tcp2_oversaturated").GetBoolean();
            string mask = plan.GetProperty("SceneMaskAnchor").GetString();
            // Only "none" and "owner" are accepted; any other value throws NotSupportedException.
            usesOwnerMaskAnchor = mask == "none" ? false : mask == "owner" ? true : throw new System.NotSupportedException("rule_unimplemented: 未知场景遮挡锚点");
            // Resources are read eagerly only when no shared source callback was given.
            foreach (var resource in plan.GetProperty("Resources").EnumerateObject())
                if (sharedSource == null) Raw(resource.Name);
        }
        public OfficialWardrobeComposer.RenderedClip Read()
        {
            var samples = plan.GetProperty("Samples").EnumerateArray().ToArray();
            var roots = plan.GetProperty("WorldRoots").EnumerateArray().ToArray();
            // Every root is rendered for every sample, giving clips[root][sample]. This runs
            // before the checks below, so an empty or mismatched plan is reported only after all
            // rendering.
            var clips = roots.Select(root => samples.Select(sample =>
                Render(sample, root.GetProperty("NodeId").GetInt32())).ToArray()).ToArray();
            // FindIndex gives -1 when no root is flagged as the actor.
            int actor = System.Array.FindIndex(roots, root => root.GetProperty("Actor").GetBoolean());
            if (samples.Length == 0) throw new System.IO.InvalidDataException("官服装配计划没有播放条目");
            string mainDesc = plan.GetProperty("MainDescription").GetString();
            // The main description is looked up by name among Descriptions; its frames are
            // deserialized from JSON and its extra data from base64.
            var descRoot = plan.GetProperty("Descriptions").GetProperty(mainDesc);
            var description = new AnimationDescription(
                System.Text.Json.JsonSerializer.Deserialize<DescriptionFrame[]>(descRoot.GetProperty("Frames").GetRawText()), descRoot.GetProperty("ExtraData").GetBytesFromBase64(),
                plan.GetProperty("LoopStartTick").GetInt32());
            // The sample count must equal the description's frame count.
            if (description.Frames.Length != samples.Length) throw new System.IO.InvalidDataException("官服装配采样数与描述条目数不符");
            GameLog.I($"[WasReader.Assembly] resources={sources.Count} compositions={compositions.Count} roots={roots.Length} "
                + $"samples={samples.Length} duration={description.Duration:F3} pixels=premultiplied_rgba8");
            // RelativeZ is empty for a single root and otherwise lists each root's Z in root
            // order.
            return new OfficialWardrobeComposer.RenderedClip(clips, actor, description, true,
                    plan.GetProperty("UsesEquippedWeapon").GetBoolean(), usesOwnerMaskAnchor, true)
                { RelativeZ = roots.Length == 1 ? System.Array.Empty<int>()
                    : roots.Select(root => root.GetProperty("Z").GetInt32()).ToArray() };
        }
    }
    #endregion
}
