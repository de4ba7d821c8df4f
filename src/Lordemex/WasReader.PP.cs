/*
 * Decodes sprite source bytes into SpriteClip frames and can recolor an indexed palette before
 * decoding. DecodeSourceClip chooses a path from the leading bytes: FTEN data without a palette
 * goes to DecodeFten, SP/TP/RP data (and FTEN with a palette) goes through a WasReader instance,
 * and anything else is read as a zlib-compressed OWC1 cache. The palette entry points read the
 * file's colors with ReadSourcePalette and run a numeric program or a JSON operator list over a
 * copy of them, bracketed by PrepareOfficialPalette and RestoreOfficialPalette. They then decode
 * with the result, and frames flagged in their packed header can be decoded again in mode 1. The
 * Pp helpers are the per-color operators, working on colors packed with the first channel in the
 * low byte and alpha in the high byte.
 */
using System.IO.Compression;
using System.Text.Json;
using Godot;


public sealed partial class WasReader
{
    /// <summary>
    /// Palettes are forwarded only on the WasReader path, and a non-null palette sends FTEN data
    /// there instead of to DecodeFten. Throws InvalidDataException when the reader rejects the data
    /// or a cache header or frame size is wrong, and EndOfStreamException when the cache ends
    /// early.
    /// </summary>
    public static SpriteClip DecodeSourceClip(byte[] data, string key = "", uint[]? palette = null, uint[]? nativePalette = null, bool preservePremultiplied = false)
    {
        // FTEN is recognised three ways: the literal FTEN magic, an unwrapped official SPR as
        // judged by IsUnwrappedOfficialSpr, or at least 28 bytes starting with RP or SR whose key
        // is registered as an FTEN source. RP or SR data with an unregistered key is not FTEN.
        var isFten = (data.Length >= 4 && data[0] == (byte)'F' && data[1] == (byte)'T' && data[2] == (byte)'E' && data[3] == (byte)'N')
            || IsUnwrappedOfficialSpr(data, 0, -1)
            || (data.Length >= 28
                && ((data[0] == (byte)'R' && data[1] == (byte)'P') || (data[0] == (byte)'S' && data[1] == (byte)'R'))
                && OfficialComponentRuntime.IsRegisteredFtenSource(key));

        if (isFten && palette == null)
        {
            var sprite = DecodeFten(data);
            // The clip format is taken from the first frame with non-zero size; when every frame
            // is empty, sprite type 0 maps to Rgba and any other type to IndexedDepth.
            var visible = sprite.Frames.FirstOrDefault(frame => frame.Width > 0 && frame.Height > 0);
            var format = visible is null
                ? (sprite.SpriteType == 0 ? SpritePixelFormat.Rgba : SpritePixelFormat.IndexedDepth)
                : visible.Format;
            return new SpriteClip(format, sprite.Directions, sprite.FramesPerDirection, sprite.Frames);
        }

        // RP data reaches this branch even when its key is not registered, while unregistered SR
        // data falls through to the cache reader.
        if (isFten || (data.Length >= 2 && ((data[0] == (byte)'S' && data[1] == (byte)'P') || (data[0] == (byte)'T' && data[1] == (byte)'P') || (data[0] == (byte)'R' && data[1] == (byte)'P'))))
        {
            var reader = new WasReader
            {
                _officialPalette = palette,
                _officialNativePalette = nativePalette,
                _preservePremultiplied = preservePremultiplied,
            };
            reader.ParseFromBytes(data, 0, data.Length);
            if (!reader.IsValid)
            {
                throw new InvalidDataException("动画原件解码失败: " + key);
            }

            // checked makes an oversized product throw OverflowException. Frames are flattened
            // direction-major: with 8 frames per direction, direction 2 frame 3 lands at index 19.
            var frames = new SpriteFrame[checked(reader.DirectionNum * reader.FrameNum)];
            for (var direction = 0; direction < reader.DirectionNum; direction++)
            {
                for (var index = 0; index < reader.FrameNum; index++)
                {
                    var frame = reader._frames[direction][index];
                    // A frame without an image gets empty pixel data, and each image is disposed
                    // once its bytes are read, so the reader's images can't be used afterwards.
                    frames[direction * reader.FrameNum + index] = new SpriteFrame(frame.X, frame.Y, frame.Width, frame.Height, SpritePixelFormat.Rgba, frame.Img?.GetData() ?? [], []);
                    frame.Img?.Dispose();
                }
            }

            // Premultiplied is reported only when requested and the data does not start with R, so
            // RP sources always come back flagged as straight.
            return new SpriteClip(SpritePixelFormat.Rgba, reader.DirectionNum, reader.FrameNum, frames)
            {
                Premultiplied = preservePremultiplied && data[0] != (byte)'R',
            };
        }

        // Cache layout inside the zlib stream: "OWC1", a pixel format byte of 1 to 3, an int32
        // frame count, then per frame six int32 fields (key X, key Y, width, height, pixel length,
        // extra length) followed by the two byte blocks.
        using var stream = new MemoryStream(data, false);
        using var zlib = new ZLibStream(stream, CompressionMode.Decompress);
        using var cacheReader = new BinaryReader(zlib);
        if (new string(cacheReader.ReadChars(4)) != "OWC1")
        {
            throw new InvalidDataException("不支持的动画资源格式: " + key);
        }

        var pixelFormat = cacheReader.ReadByte();
        var frameCount = cacheReader.ReadInt32();
        if (pixelFormat < 1 || pixelFormat > 3 || frameCount < 1)
        {
            throw new InvalidDataException("动画缓存头错误: " + key);
        }

        var cachedFrames = new SpriteFrame[frameCount];
        for (var index = 0; index < frameCount; index++)
        {
            var keyX = cacheReader.ReadInt32();
            var keyY = cacheReader.ReadInt32();
            var width = cacheReader.ReadInt32();
            var height = cacheReader.ReadInt32();
            var pixelLength = cacheReader.ReadInt32();
            var extraLength = cacheReader.ReadInt32();
            // The pixel length must match exactly: format 3 uses 2 bytes per pixel and formats 1
            // and 2 use 4, so a 10×4 frame in format 3 needs 80 bytes. checked throws
            // OverflowException on huge sizes.
            if (width < 0 || height < 0 || pixelLength != checked(width * height * (pixelFormat == 3 ? 2 : 4)) || extraLength < 0)
            {
                throw new InvalidDataException("动画缓存帧尺寸错误: " + key);
            }

            var pixels = cacheReader.ReadBytes(pixelLength);
            var extra = cacheReader.ReadBytes(extraLength);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // truncated cache is caught here.
            if (pixels.Length != pixelLength || extra.Length != extraLength)
            {
                throw new EndOfStreamException(key);
            }

            // Stored key values are negated to become the frame's X and Y.
            cachedFrames[index] = new SpriteFrame(-keyX, -keyY, width, height, (SpritePixelFormat)pixelFormat, pixels, extra);
        }

        // The cache stores no direction count, so all frames go into a single direction.
        return new SpriteClip((SpritePixelFormat)pixelFormat, 1, frameCount, cachedFrames);
    }

    /// <summary>
    /// Returns the colors packed as PpPack does, plus, for TP sources only, whether they look
    /// premultiplied; SP palettes are always reported straight. Any other header throws
    /// InvalidDataException.
    /// </summary>
    public static SourcePalette ReadSourcePalette(byte[] data)
    {
        // TP layout: a uint16 color count at offset 16, then colors from offset 20, four bytes
        // each in blue, green, red, alpha order.
        if (data.Length >= 20 && data[0] == (byte)'T' && data[1] == (byte)'P')
        {
            var colors = ReadUInt16(data, 16);
            // A count of 0 or above 1024, or a table running past the data, is rejected; 3 colors
            // need 32 bytes.
            if (colors < 1 || colors > 1024 || 20 + colors * 4 > data.Length)
            {
                throw new InvalidDataException("TP色板不完整");
            }

            var palette = new uint[colors];
            var premultiplied = true;
            for (var index = 0; index < colors; index++)
            {
                var offset = 20 + index * 4;
                var blue = data[offset];
                var green = data[offset + 1];
                var red = data[offset + 2];
                var alpha = data[offset + 3];
                palette[index] = PpPack(red, green, blue, alpha);
                // One entry with a channel above its alpha, such as red 200 with alpha 128, marks
                // the whole palette as straight.
                if (red > alpha || green > alpha || blue > alpha)
                {
                    premultiplied = false;
                }
            }

            return new SourcePalette(palette, premultiplied);
        }

        if (data.Length < 16 || data[0] != (byte)'S' || data[1] != (byte)'P')
        {
            throw new InvalidDataException("源文件不是SP/TP索引色板");
        }

        // SP layout: the low 15 bits of the uint16 at offset 2, plus 4, give the palette offset.
        // The high bit selects the newer layout, whose color count is the byte two before the
        // palette, with 0 meaning 256.
        var header = ReadUInt16(data, 2);
        var paletteOffset = (header & 0x7FFF) + 4;
        if ((header & 0x8000) != 0)
        {
            int colors = data[paletteOffset - 2];
            if (colors == 0)
            {
                colors = 256;
            }

            return new SourcePalette(FormatPaletteNewSp(data, paletteOffset, colors), false);
        }

        // Older SP files always have a 512-byte palette block; AsSpan throws if the data is
        // shorter.
        return new SourcePalette(FormatPalette(data.AsSpan(paletteOffset, 512).ToArray()), false);
    }

    /// <summary>
    /// The program is ASCII integers: a version, segments+1 range boundaries, then per segment an
    /// option count followed by each option's operator id (absent below version 1000) and its
    /// parameters. Per segment only the option named in selections is applied. An out-of-range
    /// selection falls back to option 0, and segments past the end of selections are left
    /// unchanged. startOffset shifts every range.
    /// </summary>
    public static uint[] ApplyOfficialPaletteProgram(SourcePalette source, byte[] program, int[] selections, int mode, bool adaptiveRanges, int startOffset = 0)
    {
        if (mode != 0 && mode != 1)
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        // int.Parse throws FormatException on a non-numeric token, which
        // DecodeSourceClipWithPalette's InvalidDataException fallback does not catch.
        var arguments = System.Text.Encoding.ASCII.GetString(program)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => int.Parse(value, System.Globalization.CultureInfo.InvariantCulture))
            .ToArray();
        if (arguments.Length == 0 || arguments[0] < 0 || arguments[0] >= 3000)
        {
            throw new InvalidDataException("不支持的PP版本");
        }

        var version = arguments[0];
        // The last three digits of the version give the segment count and the thousands digit the
        // parameters per option (0 gives 9, 1 gives 13, 2 gives 15); version 1003 means 3 segments
        // with 13 parameters each.
        var segments = version % 1000;
        var tableOffset = segments + 2;
        var parameterCount = version / 1000 is 0 ? 9 : version / 1000 is 1 ? 13 : 15;
        // tableOffset also equals the number of values the version and boundary list need, so
        // passing here guarantees segments+1 boundaries were read.
        if (tableOffset > arguments.Length)
        {
            throw new InvalidDataException("PP分段表不完整");
        }

        var ranges = arguments.Skip(1).Take(segments + 1).ToArray();
        // Boundaries must be non-negative and non-decreasing, so 0, 64, 32 is rejected.
        for (var segment = 0; segment < segments; segment++)
        {
            if (ranges[segment] < 0 || ranges[segment] > ranges[segment + 1])
            {
                throw new InvalidDataException("PP分段顺序错误");
            }
        }

        var palette = PrepareOfficialPalette(source, mode);
        for (var segment = 0; segment < segments; segment++)
        {
            if (tableOffset >= arguments.Length || arguments[tableOffset] < 0)
            {
                throw new InvalidDataException("PP方案表不完整");
            }

            var optionCount = arguments[tableOffset++];
            var selected = segment < selections.Length && selections[segment] >= 0 && selections[segment] < optionCount
                ? selections[segment]
                : 0;
            var start = ranges[segment] + startOffset;
            var end = ranges[segment + 1] + startOffset;
            // Boundaries are rescaled to the actual palette size, with rounding, only when ranges
            // are adaptive, no startOffset is given and the last boundary is at least 256. For a
            // 128-color palette with last boundary 256, 64 becomes 32 and 65 becomes 33, since
            // 32.5 rounds up.
            if (adaptiveRanges && startOffset == 0 && ranges[^1] >= 256)
            {
                var scale = (float)((double)palette.Length / ranges[^1]);
                start = (int)MathF.Floor(start * scale + 0.5f);
                end = (int)MathF.Floor(end * scale + 0.5f);
            }
            // Only end is clamped; a start beyond the palette just runs no iterations.
            end = Math.Min(end, palette.Length);

            for (var option = 0; option < optionCount; option++)
            {
                var operatorId = version < 1000 ? 1 : tableOffset < arguments.Length ? arguments[tableOffset++] : -1;
                if (operatorId < 0 || tableOffset + parameterCount > arguments.Length)
                {
                    throw new InvalidDataException("PP算子参数不完整");
                }
                var values = arguments.AsSpan(tableOffset, parameterCount);
                // Every option's parameters are consumed even when not selected, which keeps
                // tableOffset aligned for the next segment. Versions below 1000 read no operator
                // id and always run the matrix.
                tableOffset += parameterCount;
                // Operator id 0 consumes parameters but changes nothing.
                if (segment < selections.Length && option == selected && operatorId != 0)
                    for (var index = start; index < end; index++)
                    {
                        var pixel = palette[index];
                        var preservesOpacity = false;
                        // Operator bits run in a fixed order: 2 is HSL on values 9 to 11, then 1
                        // the matrix on 0 to 8, 4 contrast on 12 and 8 YUV on 13 and 14. The hue
                        // shift is value/1000, so 250 is a quarter turn; saturation and lightness
                        // map 0 to 1000 onto -1 to +1, so 500 means no change.
                        if ((operatorId & 2) != 0)
                        {
                            pixel = PpHsl(
                                pixel,
                                (float)(values[9] / 1000.0),
                                (float)(values[10] / 500.0 - 1.0),
                                (float)(values[11] / 500.0 - 1.0),
                                mode);
                            // After an HSL step, PpMatrix runs with its channel-feeding flag set.
                            preservesOpacity = true;
                        }
                        if ((operatorId & 1) != 0)
                        {
                            pixel = PpMatrix(pixel, values, preservesOpacity);
                        }
                        if ((operatorId & 4) != 0)
                        {
                            pixel = PpContrast(pixel, values[12], mode);
                        }
                        if ((operatorId & 8) != 0)
                        {
                            float yuvArg = 0, yuvFlag = 0;
                            // Bit 16 selects flag code 1 with value 14/1000+0.5 (250 gives 0.75);
                            // otherwise code 2 with (value 14 - 500)/500 (750 gives 0.5). Both
                            // arguments stay 0 when value 13 is 0 and value 14 is 500, or when
                            // only 13 parameters exist.
                            var yuvFlagCode = (operatorId & 16) != 0 ? 1 : 2;
                            if (values.Length > 13 && (values[13] != 0 || values[14] != 500))
                            {
                                yuvArg = (float)(values[13] / 1000.0);
                                yuvFlag = (float)((operatorId & 16) != 0 ? values[14] / 1000.0 + 0.5 : (values[14] - 500) / 500.0);
                            }
                            pixel = PpYuv(pixel, yuvArg, yuvFlag, yuvFlagCode);
                        }
                        palette[index] = pixel;
                    }
            }
        }

        RestoreOfficialPalette(palette, source, mode);
        return palette;
    }

    /// <summary>
    /// Same role as the program form, but driven by a JSON array of objects with operator, args,
    /// start, end, pal_count and same_source. Every entry is applied in order with no selection
    /// step. Entries with null args are skipped before other properties are read; a missing
    /// property makes GetProperty throw.
    /// </summary>
    public static uint[] ApplyOfficialPaletteOperations(SourcePalette source, JsonElement operations, int mode, bool adaptiveRanges)
    {
        if (mode is not 0 and not 1)
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        var palette = PrepareOfficialPalette(source, mode);
        foreach (var operation in operations.EnumerateArray())
        {
            var args = operation.GetProperty("args");
            if (args.ValueKind == JsonValueKind.Null)
            {
                continue;
            }
            var operatorName = operation.GetProperty("operator").GetString();
            var values = args.EnumerateArray().ToArray();
            var expectedArgs = operatorName switch
            {
                "9arg" => 9,
                "hsl" => 3,
                "contrast" => 1,
                "yuv" => 6,
                var name => throw new NotSupportedException("未知官服色板算子: " + name),
            };
            // Argument counts are fixed per operator, so a 9arg entry with 8 values throws.
            if (values.Length != expectedArgs)
            {
                throw new InvalidDataException("官服色板算子参数数量错误: " + operatorName);
            }
            var start = operation.GetProperty("start").GetInt32();
            var end = operation.GetProperty("end").GetInt32();
            var declaredColors = operation.GetProperty("pal_count").GetInt32();
            // With pal_count 256, 128 actual colors and adaptive ranges, start 10 becomes 5. A
            // pal_count of 0 disables scaling.
            if (declaredColors is not 0 && adaptiveRanges && palette.Length != declaredColors)
            {
                var scale = (float)((double)palette.Length / declaredColors);
                start = (int)Math.Floor(start * scale + 0.5);
                end = (int)Math.Floor(end * scale + 0.5);
            }
            // Both ends are clamped here, so negative starts are safe and an inverted range runs
            // no iterations.
            start = Math.Max(start, 0);
            end = Math.Min(end, palette.Length);
            // same_source only affects the 9arg operator, where it becomes PpMatrix's
            // channel-feeding flag.
            var sameSource = operation.GetProperty("same_source").GetBoolean();
            var nine = operatorName == "9arg" ? values.Select(arg => arg.GetInt32()).ToArray() : null;
            var contrast = operatorName == "contrast" ? values[0].GetInt32() : 0;
            // hsl and yuv arguments are passed as given floats, unlike the program form, which
            // derives them from integer parameters.
            var floats = operatorName is "hsl" or "yuv" ? values.Select(arg => arg.GetSingle()).ToArray() : null;
            for (var index = start; index < end; index++)
            {
                palette[index] = operatorName switch
                {
                    "9arg" => PpMatrix(palette[index], nine, sameSource),
                    "hsl" => PpHsl(palette[index], floats![0], floats[1], floats[2], mode),
                    "contrast" => PpContrast(palette[index], contrast, mode),
                    "yuv" => PpYuv(palette[index], floats![0], floats[1], floats[2], floats[3], floats[4], floats[5]),
                    var name => throw new NotSupportedException("未知官服色板算子: " + name),
                };
            }
        }
        RestoreOfficialPalette(palette, source, mode);
        return palette;
    }

    /// <summary>
    /// Returns a copy, so the source stays intact for RestoreOfficialPalette. In mode 0 a
    /// premultiplied palette is un-premultiplied and made opaque: channel 64 with alpha 128 becomes
    /// 127 with alpha 255, and fully transparent entries become opaque black. Mode 1 leaves colors
    /// as they are.
    /// </summary>
    private static uint[] PrepareOfficialPalette(SourcePalette source, int mode)
    {
        var palette = (uint[])source.Colors.Clone();
        if (source.Premultiplied && mode == 0)
        {
            for (var index = 0; index < palette.Length; index++)
            {
                var pixel = palette[index];
                // The unsigned shift yields alpha in 0 to 255 despite the int cast.
                var alpha = (int)pixel >>> 24;
                palette[index] = alpha == 0
                    ? 0xFF000000u
                    : PpPack(Math.Min(255, ((int)(pixel & 0xFF) * 255) / alpha),
                        Math.Min(255, ((int)((pixel >> 8) & 0xFF) * 255) / alpha),
                        Math.Min(255, ((int)((pixel >> 16) & 0xFF) * 255) / alpha),
                        255);
            }
        }
        return palette;
    }

    /// <summary>
    /// Undoes the mode 0 preparation with the alpha of the same index in the untouched source, so
    /// colors must have the source's length: 127 with alpha 128 goes back to 63. Integer truncation
    /// in both directions can lose one step per channel.
    /// </summary>
    private static void RestoreOfficialPalette(uint[] colors, SourcePalette source, int mode)
    {
        if (source.Premultiplied && mode == 0)
        {
            for (var index = 0; index < colors.Length; index++)
            {
                var pixel = colors[index];
                var alpha = (int)source.Colors[index] >>> 24;
                colors[index] = PpPack(((int)(pixel & 0xFF) * alpha) / 255,
                    (((int)(pixel >> 8) & 0xFF) * alpha) / 255,
                    (((int)(pixel >> 16) & 0xFF) * alpha) / 255, alpha);
            }
        }
    }

    /// <summary>
    /// An InvalidDataException from the program or the decoding is logged and the clip is decoded
    /// again without a palette, giving uncolored frames. ReadSourcePalette runs outside the try, so
    /// a source that is not SP or TP still throws.
    /// </summary>
    public static SpriteClip DecodeSourceClipWithPalette(byte[] data, byte[] program, int[] selections, bool adaptiveRanges, string key = "", bool oversaturated = false, bool preservePremultiplied = false)
    {
        var source = ReadSourcePalette(data);
        try
        {
            return DecodeOfficialPaletteClip(
                data,
                source,
                mode => ApplyOfficialPaletteProgram(source, program, selections, mode, adaptiveRanges),
                key,
                oversaturated,
                preservePremultiplied);
        }
        catch (InvalidDataException exception)
        {
            GameLog.W($"[WasReader.PP.Skip] key={key} reason={exception.Message}");
            return DecodeSourceClip(data, key, null, null, preservePremultiplied);
        }
    }

    /// <summary>
    /// Has no fallback: program or decoding errors propagate. A non-negative sourceFrame decodes
    /// only that frame.
    /// </summary>
    public static SpriteClip DecodeSourceClipWithPaletteOperations(byte[] data, JsonElement operations, bool adaptiveRanges, string key = "", bool oversaturated = false, bool preservePremultiplied = false, int sourceFrame = -1)
    {
        var source = ReadSourcePalette(data);
        return DecodeOfficialPaletteClip(
            data,
            source,
            mode => ApplyOfficialPaletteOperations(source, operations, mode, adaptiveRanges),
            key,
            oversaturated,
            preservePremultiplied,
            sourceFrame);
    }

    /// <summary>
    /// transform is called once per decode with mode 0 or 1.
    /// </summary>
    private static SpriteClip DecodeOfficialPaletteClip(byte[] data, SourcePalette source, Func<int, uint[]> transform, string key, bool oversaturated, bool preservePremultiplied = false, int sourceFrame = -1)
    {
        SpriteClip Decode(int mode)
        {
            var rawPalette = transform(mode);
            // For premultiplied sources the decoder gets an un-premultiplied copy as its palette
            // and the transformed colors as the native palette; straight sources pass no native
            // palette.
            var activePalette = (uint[])rawPalette.Clone();
            if (source.Premultiplied)
            {
                UnpremultiplySpPixels(activePalette);
            }
            return sourceFrame >= 0
                ? new SpriteClip(SpritePixelFormat.Rgba, 1, 1, [
                    DecodeSourceFrame(data, sourceFrame, activePalette, source.Premultiplied ? rawPalette : null, preservePremultiplied)
                ]) { Premultiplied = preservePremultiplied }
                : DecodeSourceClip(data, key, activePalette, source.Premultiplied ? rawPalette : null, preservePremultiplied);
        }

        // For a single frame, mode 1 is used only when oversaturation is on and that frame is
        // flagged.
        if (sourceFrame >= 0)
        {
            var oversaturatedFrame = oversaturated && ReadConditionalPaletteFrames(data).Contains(sourceFrame);
            return Decode(oversaturatedFrame ? 1 : 0);
        }
        // The whole clip is decoded in mode 0. If any frame is flagged, the whole clip is decoded
        // again in mode 1 and the flagged indices are copied over. These are frame-table indices
        // applied to the clip's flat frame array.
        var normal = Decode(0);
        var frames = oversaturated ? ReadConditionalPaletteFrames(data) : [];
        if (frames.Length > 0)
        {
            var high = Decode(1);
            foreach (var frame in frames)
            {
                normal.Frames[frame] = high.Frames[frame];
            }
        }
        GameLog.I($"[WasReader.PP] key={key} oversaturated={oversaturated} conditional_frames={frames.Length} colors={source.Colors.Length} premultiplied={source.Premultiplied}");
        return normal;
    }

    /// <summary>
    /// Decodes one frame by flat index straight from the SP or TP frame table, without a WasReader.
    /// The frame count is the product of the uint16s at 4 and 6. A uint32 offset table follows the
    /// palette, with offsets relative to the palette start and 0 meaning no frame.
    /// </summary>
    private static SpriteFrame DecodeSourceFrame(byte[] data, int index, uint[] palette, uint[]? nativePalette, bool preservePremultiplied)
    {
        var isTp = data[0] == (byte)'T' && data[1] == (byte)'P';
        var frameCount = checked(ReadUInt16(data, 4) * ReadUInt16(data, 6));
        if (index < 0 || index >= frameCount)
        {
            throw new InvalidDataException("官服动态色板帧越界：" + index);
        }
        var header = isTp ? 0 : ReadUInt16(data, 2);
        var paletteOffset = isTp ? 20 : (header & 0x7FFF) + 4;
        var newSp = !isTp && (header & 0x8000) != 0;
        // The table starts after the palette: a TP file with 16 colors gives 84, and a newer SP
        // with count byte 0 uses 256×3 palette bytes.
        var paletteSize = isTp ? 20 + ReadUInt16(data, 16) * 4 : paletteOffset + (newSp ? (data[paletteOffset - 2] is 0 ? 256 : data[paletteOffset - 2]) * 3 : 512);
        var frameOffset = paletteSize;
        var position = ReadUInt32(data, frameOffset + index * 4);
        if (position == 0)
        {
            return new SpriteFrame(0, 0, 0, 0, SpritePixelFormat.Rgba, [], []);
        }
        var y = checked(paletteOffset + (int)position);
        if (isTp)
        {
            // TP frames without a native palette get a premultiplied form of palette.
            nativePalette ??= PremultiplyTpPalette(palette);
            var width = ReadUInt16(data, y + 4);
            var height = ReadUInt16(data, y + 6);
            // A zero-size TP frame keeps its key offsets but has no pixels.
            return width == 0 || height == 0
                ? new SpriteFrame(ReadInt16(data, y), ReadInt16(data, y + 2), width, height, SpritePixelFormat.Rgba, [], [])
                : DecodeTpFrame(data, y, palette, nativePalette, preservePremultiplied);
        }

        // An SP frame starting with this marker holds a packed TP-style frame 8 bytes further on.
        if (ReadUInt32(data, y) == 0x0FFFFFF0)
        {
            var pixels = DecodeExtendedSpFrame(data, y, palette, out var x, out var packedY, out var width, out var height, preservePremultiplied);
            return new SpriteFrame(x, packedY, width, height, SpritePixelFormat.Rgba, pixels, []);
        }
        // Older SP frames begin with four int32s: key X, key Y, width, height. A zero width or
        // height returns those values with no pixels.
        if (!newSp && (ReadInt32(data, y + 8) == 0 || ReadInt32(data, y + 12) == 0))
        {
            return new SpriteFrame(ReadInt32(data, y), ReadInt32(data, y + 4), ReadInt32(data, y + 8), ReadInt32(data, y + 12), SpritePixelFormat.Rgba, [], []);
        }
        // An older SP frame's data ends where the next higher frame offset begins, or at the end
        // of data: for offsets 100, 400 and 250, the frame at 100 ends at palette start plus 250.
        // Newer SP frames are bounded only by the data end.
        var next = data.Length;
        if (!newSp)
        {
            for (var indexOffset = 0; indexOffset < frameCount; indexOffset++)
            {
                var otherOffset = ReadUInt32(data, frameOffset + indexOffset * 4);
                if (otherOffset > position)
                {
                    next = Math.Min(next, checked(paletteOffset + (int)otherOffset));
                }
            }
        }
        // For newer SP the key and size come from the file header (int16 at 12 and 14, uint16 at 8
        // and 10) and are the same for every frame.
        DecodeNewSpFrame(data, next, y, palette, newSp ? ReadInt16(data, 12) : ReadInt32(data, y), newSp ? ReadInt16(data, 14) : ReadInt32(data, y + 4), newSp ? ReadUInt16(data, 8) : ReadInt32(data, y + 8), newSp ? ReadUInt16(data, 10) : ReadInt32(data, y + 12), out var keyX, out var keyY, out var width2, out var height2, out var frame, preservePremultiplied);
        // A null or empty result becomes an empty frame with a zero key.
        return frame != null && width2 > 0 && height2 > 0 ? new SpriteFrame(keyX, keyY, width2, height2, SpritePixelFormat.Rgba, frame, []) : new SpriteFrame(0, 0, 0, 0, SpritePixelFormat.Rgba, [], []);
    }

    /// <summary>
    /// Walks a chain of 20-byte packed headers: int16 offsets at 0 and 2, uint16 width and height
    /// at 4 and 6, and uint32s at 8, 12 and 16. The one at 12 is the next header's offset relative
    /// to the current one, and 0 ends the chain. More than 64 links throws, so a cycle can't loop
    /// forever.
    /// </summary>
    public static PackedFrameLayout[] ReadPackedFrameLayouts(byte[] data, int frame)
    {
        var layouts = new List<PackedFrameLayout>();
        var rawLength = 0;
        do
        {
            if (++rawLength > 64) throw new InvalidDataException("紧凑帧链长度异常: " + frame);
            if (frame < 0 || frame > data.Length - 20)
            {
                throw new InvalidDataException("紧凑帧头越界: " + frame);
            }

            var offsetX = ReadInt16(data, frame);
            var offsetY = ReadInt16(data, frame + 2);
            var width = ReadUInt16(data, frame + 4);
            var height = ReadUInt16(data, frame + 6);
            var capacity = ReadUInt32(data, frame + 8);
            var nextPosition = ReadUInt32(data, frame + 12);
            var flags = ReadUInt32(data, frame + 16);
            // The top two bits of the uint32 at 16 set the line-table entry size: 0 gives 1 byte,
            // 1 gives 2, and 2 or 3 give 4.
            var bytesPerLine = (flags >> 30) is 0 ? 1 : (flags >> 30) is 1 ? 2 : 4;
            var lineTable = frame + 20;
            // The line table is rounded up to 4 bytes: height 5 with 2-byte entries needs 10,
            // rounded to 12, so pixels start 32 bytes after the header.
            var pixels = lineTable + ((height * bytesPerLine + 3) & ~3);
            if (pixels > data.Length)
            {
                throw new InvalidDataException("紧凑帧行偏移表越界: " + frame);
            }
            var nextOffset = 0;
            // The next link is followed only from a header with non-zero width and height.
            if (width != 0 && height != 0 && nextPosition != 0)
            {
                if (nextPosition > data.Length - frame)
                {
                    throw new InvalidDataException("紧凑帧附属块偏移越界: " + nextPosition);
                }

                nextOffset = frame + (int)nextPosition;
            }
            // The next header must have room for all 20 bytes.
            if (nextOffset != 0 && (nextOffset < 0 || nextOffset > data.Length - 20))
            {
                throw new InvalidDataException("紧凑帧附属块越界: " + nextOffset);
            }
            layouts.Add(new PackedFrameLayout(frame, offsetX, offsetY, width, height, capacity, flags, bytesPerLine, lineTable, pixels, nextOffset));
            frame = nextOffset;
        } while (frame != 0);
        return layouts.ToArray();
    }

    /// <summary>
    /// Needs 28 bytes: the 8-byte preamble starting with the marker plus a 20-byte packed header.
    /// The same palette serves as both palette and native palette. The layout is read only for the
    /// log line.
    /// </summary>
    private static byte[] DecodeExtendedSpFrame(byte[] data, int frame, uint[] palette, out int x, out int y, out int width, out int height, bool preservePremultiplied = false)
    {
        if (frame > data.Length - 28 || ReadUInt32(data, frame) != 0x0FFFFFF0)
        {
            throw new InvalidDataException("扩展SP帧头错误");
        }
        var layout = ReadPackedFrameLayouts(data, frame + 8)[0];
        var pixels = DecodeTpFrame(data, frame + 8, palette, palette, preservePremultiplied);
        x = pixels.KeyX;
        y = pixels.KeyY;
        width = pixels.Width;
        height = pixels.Height;
        GameLog.D($"[WasReader.SP.Extended] offset={frame} key={x},{y} size={width}x{height} flags={layout.Flags:X8} attributes={layout.Attributes:X8} next={layout.Next}");
        return pixels.Pixels;
    }

    /// <summary>
    /// Collects frame indices whose packed-header uint32 at offset 16 has bit 0x10000000 set. TP
    /// frames are read directly; SP frames count only in extended form, whose header lies 8 bytes
    /// after the marker.
    /// </summary>
    private static int[] ReadConditionalPaletteFrames(byte[] data)
    {
        var result = new List<int>();
        var isTp = data[0] == (byte)'T' && data[1] == (byte)'P';
        var frameCount = checked(ReadUInt16(data, 4) * ReadUInt16(data, 6));
        var paletteOffset = isTp ? 20 : (ReadUInt16(data, 2) & 0x7FFF) + 4;
        var paletteSize = isTp
            ? 20 + ReadUInt16(data, 16) * 4
            : paletteOffset + ((ReadUInt16(data, 2) & 0x8000) != 0
                ? (data[paletteOffset - 2] is 0 ? 256 : data[paletteOffset - 2]) * 3
                : 512);
        var tableOffset = paletteSize;
        for (var index = 0; index < frameCount; index++)
        {
            var position = ReadUInt32(data, tableOffset + index * 4);
            if (position == 0)
            {
                continue;
            }
            var y = checked(paletteOffset + (int)position);
            if (!isTp)
            {
                if (ReadUInt32(data, y) != 0x0FFFFFF0)
                {
                    continue;
                }
                y += 8;
            }
            if ((ReadUInt32(data, y + 16) & 0x10000000) != 0)
            {
                result.Add(index);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Each value is masked to its low byte, so values above 255 wrap rather than clamp;
    /// PpPack(255, 0, 0, 255) is 0xFF0000FF.
    /// </summary>
    private static uint PpPack(int r, int g, int b, int a) => (uint)((r & 0xFF) | ((g & 0xFF) << 8) | ((b & 0xFF) << 16) | ((a & 0xFF) << 24));

    /// <summary>
    /// Nine weights in 1/256 units. The result from the low byte's row goes back to the low byte;
    /// args 0, 4 and 8 at 256 with the rest 0 is the identity. In the middle row the other two
    /// weights are halved, while in the outer rows the middle channel's weight is doubled. When
    /// same is set, each new value replaces its input before the later rows read it. Alpha is kept.
    /// </summary>
    private static uint PpMatrix(uint pixel, ReadOnlySpan<int> args, bool same)
    {
        var b = (int)(pixel & 0xFF);
        var g = (int)((pixel >> 8) & 0xFF);
        var r = (int)((pixel >> 16) & 0xFF);
        var nr = Math.Min(255, (r * args[2] + g * args[1] * 2 + b * args[0]) >> 8) & 0xFF;
        if (same)
        {
            b = nr;
        }
        var ng = Math.Min(255, ((b * args[3]) >> 1) + ((r * args[5]) >> 1) + g * args[4] >> 8) & 0xFF;
        if (same)
        {
            g = ng;
        }
        var nb = Math.Min(255, (r * args[8] + g * args[7] * 2 + b * args[6]) >> 8) & 0xFF;
        return PpPack(nr, ng, nb, (int)(pixel >>> 24));
    }

    /// <summary>
    /// A value of 128 changes nothing. Above 128 the range is stretched: at 192, delta 64, channel
    /// 100 becomes 72 and anything below 64 becomes 0. Below 128 it is compressed and lifted: at 64
    /// in mode 0, channel 200 becomes 164.
    /// </summary>
    private static uint PpContrast(uint pixel, int value, int mode)
    {
        var b = (int)(pixel & 0xFF);
        var g = (int)((pixel >> 8) & 0xFF);
        var r = (int)((pixel >> 16) & 0xFF);
        var a = (int)(pixel >>> 24);
        var delta = value < 128 ? 128 - value : value - 128;
        // In mode 1 the lift scales with the largest channel or alpha: largest 255 with delta 64
        // gives 63.
        var center = mode == 0 ? delta : Math.Max(Math.Max(b, g), Math.Max(r, a)) * delta >> 8;
        int Channel(int c)
        {
            if (value >= 128)
            {
                return c < delta ? 0 : c > 255 - delta ? 255 : Math.Min(255, ((c - delta) << 8) / (256 - delta * 2));
            }
            return (c - ((c * delta) >> 7) + center) & 0xFF;
        }
        return PpPack(Channel(b), Channel(g), Channel(r), a);
    }

    /// <summary>
    /// Wraps the hue once into 0 to 1, then ramps linearly between low and high over the first
    /// sixth, holds high until one half, ramps back by two thirds and then stays low.
    /// </summary>
    private static float PpHueChannel(float low, float high, float hue)
    {
        if (hue < 0f) hue++;
        if (hue > 1f) hue--;
        if (hue < 1 / 6f) return (high - low) * hue * 6 + low;
        if (hue < 0.5f) return high;
        if (hue < 2 / 3f) return (4 - hue * 6) * (high - low) + low;
        return low;
    }

    /// <summary>
    /// Zero saturation gives three equal values. Otherwise high and low bound the channels, and low
    /// is 2×light − high; the three results sample hue + 1/3, hue and hue − 1/3.
    /// </summary>
    private static (float H, float S, float L) PpHslRgb(float hue, float saturation, float light)
    {
        if (saturation == 0) return (light, light, light);
        var high = light > 0.5f ? saturation + light - saturation * light : (saturation + 1) * light;
        var low = light + light - high;
        return (PpHueChannel(low, high, hue + 1 / 3f), PpHueChannel(low, high, hue), PpHueChannel(low, high, hue - 1 / 3f));
    }

    /// <summary>
    /// Gray input returns hue and saturation 0. Hue is scaled to 0 to 1, and saturation divides the
    /// spread by low + high below lightness 0.5 and by 2 − high − low otherwise.
    /// </summary>
    private static (float H, float S, float L) PpRgbHsl(float r, float g, float b)
    {
        var high = Math.Max(r, Math.Max(g, b));
        var low = Math.Min(r, Math.Min(g, b));
        var light = (low + high) / 2;
        if (high == low) return (0, 0, light);
        var delta = high - low;
        var saturation = light < 0.5f ? low + high : 2 - high - low;
        var hue = r == high ? (g - b) / delta : g == high ? (b - r) / delta + 2 : (r - g) / delta + 4;
        hue = (float)(hue / 6.0);
        if (hue < 0) hue++;
        return (hue, delta / saturation, light);
    }

    private static uint PpHsl(uint pixel, float hueAdd, float saturationAdd, float lightAdd, int mode)
    {
        var r = (float)((pixel & 0xFF) / 255.0);
        var g = (float)(((pixel >> 8) & 0xFF) / 255.0);
        var b = (float)(((pixel >> 16) & 0xFF) / 255.0);
        var (rawH, rawS, rawL) = PpRgbHsl(r, g, b);
        var h = rawH + hueAdd;
        // Keeps only the fraction: 0.9 + 0.3 becomes 0.2. A negative result stays negative, and
        // PpHueChannel wraps it.
        h -= (int)h;
        var s = Math.Clamp(rawS + saturationAdd, 0f, 1f);
        // In mode 1 the lightness shift is scaled by the largest of the three channels and alpha.
        var extra = mode == 0 ? lightAdd : Math.Max(Math.Max(r, g), Math.Max(b, (float)((pixel >> 24) / 255.0))) * lightAdd;
        var (nr, ng, nb) = PpHslRgb(h, s, Math.Clamp(rawL + extra, 0f, 1f));
        // Channels are truncated, not rounded, when scaled back to bytes; alpha is kept.
        return PpPack((int)(nr * 255), (int)(ng * 255), (int)(nb * 255), (int)(pixel >> 24));
    }

    /// <summary>
    /// BT.601 luma weights.
    /// </summary>
    private static float PpLuminance(float r, float g, float b) => r * 0.299f + g * 0.587f + b * 0.114f;

    /// <summary>
    /// Fills the seven-argument overload with fixed 0 and 2 around the given saturation arguments.
    /// </summary>
    private static uint PpYuv(uint pixel, float hueAdd, float saturationArg, int saturationFlag) => PpYuv(pixel, hueAdd, saturationArg, 0, 2, saturationFlag, 0);

    /// <summary>
    /// Flag 1 multiplies, 2 adds and 3 replaces; any other flag except 4 leaves the value. Flag 4
    /// maps amount onto −1 to 1 and blends toward 0 or 1: amount 0.75 gives 0.5, so 0.2 becomes
    /// 0.6.
    /// </summary>
    private static float PpYuvAdjust(float value, float amount, float flag)
    {
        if (flag == 1) return value * amount;
        if (flag == 2) return value + amount;
        if (flag == 3) return amount;
        if (flag != 4) return value;
        amount = (amount - 0.5f) * 2;
        return amount <= 0 ? (amount + 1) * value : (1 - value) * amount + value;
    }
}
