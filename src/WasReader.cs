/*
 * Decodes sprite resources into images laid out by direction and frame, with anchor offsets and
 * foot points. The constructors and factories get bytes from a ModelFS path, from a slice of a
 * file on disk, or from memory, set any palette, dye or row options, and then call ParseFromBytes.
 * DecodeFten separately unpacks an enveloped or bare container into SpriteFrame records: it
 * decodes the PNG or WebP atlases through Godot and takes per-pixel extra bytes from a
 * zlib-compressed BPIZ resource. ReadAssemblyPlan turns a JSON plan into a RenderedClip, and
 * FromComposedDirections wraps already composed RGBA frames so they play like a decoded sprite.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Godot;

/// <summary>
/// .was / SPR / FTEN 精灵解码器：把原始资源解成按方向、帧排列的 Godot 图像与锚点。
/// </summary>
public partial class WasReader
{
    /// <summary>
    /// When set, maps a direction taken modulo 8 to a base direction. When null, BaseDirection
    /// falls back to direction modulo DirectionNum. UsesBaseHd is true exactly when this is
    /// non-null.
    /// </summary>
    private int[]? _baseDirections;
    /// <summary>
    /// Indexed [direction][frame]. _footX and _footY are parallel arrays with the same shape.
    /// </summary>
    private FrameData[][]? _frames;
    private int[][]? _footX;
    private int[][]? _footY;
    /// <summary>
    /// Stored by ScanFoot when a frame has no opaque pixel. GetFoot reports it as null instead of
    /// returning a coordinate.
    /// </summary>
    private const int FOOT_NONE = int.MinValue;
    /// <summary>
    /// The dye bands and both official palettes are assigned before ParseFromBytes runs, so they
    /// must be set in the object initializer or constructor and not afterwards.
    /// </summary>
    private float[]? _dyeBands;
    private uint[]? _officialPalette;
    private uint[]? _officialNativePalette;
    private bool _preservePremultiplied;
    /// <summary>
    /// Readonly, so it can only be set through the internal constructor that takes pairedSpRows.
    /// </summary>
    private readonly bool _pairedSpRows;

    /// <summary>
    /// Plans whose Success is false throw with their Reason text. Only schemas 3 and 4 are decoded
    /// here, and both must declare premultiplied_rgba8 pixels.
    /// </summary>
    public static OfficialWardrobeComposer.RenderedClip ReadAssemblyPlan(JsonElement plan)
    {
        if (!plan.GetProperty("Success").GetBoolean())
            throw new InvalidDataException(plan.GetProperty("Reason").GetString());
        int schema = plan.GetProperty("Schema").GetInt32();
        // Any other schema number is handed entirely to AssemblyPlanDecoder, which skips the
        // pixel-format check below.
        if (schema is not (3 or 4))
            return new AssemblyPlanDecoder(plan).Read();
        if (plan.GetProperty("PixelFormat").GetString() != "premultiplied_rgba8")
            throw new InvalidDataException("官服原生像素格式不符");
        OfficialWardrobeLibrary.Frame[][] layers;
        // Schema 4 stores each frame once in a Frames pool, and LayerFrames lists pool indices for
        // each layer. For example, Frames [A,B,C] with LayerFrames [[0,1],[0,2]] gives the layers
        // [A,B] and [A,C], with A reused. Schema 3 stores the full frames for each layer under
        // Layers.
        if (schema == 4)
        {
            var frames = JsonSerializer.Deserialize<OfficialWardrobeLibrary.Frame[]>(
                plan.GetProperty("Frames").GetRawText())!;
            layers = plan.GetProperty("LayerFrames").EnumerateArray()
                .Select(layer => layer.EnumerateArray()
                    .Select(index => frames[index.GetInt32()]).ToArray())
                .ToArray();
        }
        else
        {
            layers = JsonSerializer.Deserialize<OfficialWardrobeLibrary.Frame[][]>(
                plan.GetProperty("Layers").GetRawText())!;
        }
        // The description combines the frame table, the base64 ExtraData bytes and the tick at
        // which looping restarts.
        var description = new AnimationDescription(
            JsonSerializer.Deserialize<DescriptionFrame[]>(plan.GetProperty("Description").GetRawText())!,
            plan.GetProperty("ExtraData").GetBytesFromBase64(),
            plan.GetProperty("LoopStartTick").GetInt32());
        // Reading layers[0] means the plan must contain at least one layer.
        GameLog.I($"[WasReader.Assembly] native_pixels=true samples={layers[0].Length} roots={layers.Length} duration={description.Duration:F3} snapshot={plan.GetProperty("SourceSnapshot").GetString()}");
        // RelativeZ receives one integer for each entry of the plan's RelativeZ array.
        var clip = new OfficialWardrobeComposer.RenderedClip(
            layers,
            plan.GetProperty("MainLayerIndex").GetInt32(),
            description,
            true,
            plan.GetProperty("UsesEquippedWeapon").GetBoolean(),
            plan.GetProperty("UsesOwnerMaskAnchor").GetBoolean(),
            true)
        {
            RelativeZ = plan.GetProperty("RelativeZ").EnumerateArray()
                .Select(z => z.GetInt32()).ToArray()
        };
        return clip;
    }

    internal static OfficialWardrobeLibrary.Frame MirrorFrameHorizontally(
        OfficialWardrobeLibrary.Frame frame) =>
        AssemblyPlanDecoder.MirrorFrameHorizontally(frame);

    public AnimationDescription? BaseDescription { get; private set; }
    public bool UsesBaseHd => _baseDirections != null;
    /// <summary>
    /// Worked example: with no base map and DirectionNum 4, direction 6 gives 2. With a base map,
    /// direction 9 gives _baseDirections[1].
    /// </summary>
    public int BaseDirection(int direction) => _baseDirections != null
        ? _baseDirections[direction % 8]
        : direction % DirectionNum;
    /// <summary>
    /// Must only be called when BaseDescription is set, because the null-forgiving access throws
    /// otherwise.
    /// </summary>
    public int BaseFrame(double seconds, bool loop = true) => BaseDescription!.FrameAt(seconds, loop);

    /// <summary>
    /// The new reader shares the source's frame and foot arrays by reference and only swaps in the
    /// playback description and direction map. FtenData, IsInterlacedSp and the palette fields are
    /// not carried over.
    /// </summary>
    public static WasReader WithBasePlayback(WasReader source, AnimationDescription? description, int[]? directions) => new()
    {
        Flag = source.Flag, DirectionNum = source.DirectionNum, FrameNum = source.FrameNum,
        Width = source.Width, Height = source.Height, BaseX = source.BaseX, BaseY = source.BaseY,
        IsValid = source.IsValid, IsNewSp = source.IsNewSp, _frames = source._frames,
        _footX = source._footX, _footY = source._footY, BaseDescription = description, _baseDirections = directions
    };

    public static WasReader? WithFrameCap(WasReader? source, int maxFrames)
    {
        // Returns the source itself when there is nothing to trim: a null source, a cap of zero or
        // less, or a cap at or above FrameNum.
        if (source == null || maxFrames <= 0 || maxFrames >= source.FrameNum) return source;
        // Slicing an array with a range allocates new row arrays. For example, with FrameNum 12
        // and maxFrames 8, each direction keeps frames 0 to 7 and the source's rows are left
        // untouched.
        WasReader copy = new()
        {
            Flag = source.Flag, DirectionNum = source.DirectionNum, FrameNum = maxFrames,
            Width = source.Width, Height = source.Height, BaseX = source.BaseX,
            BaseY = source.BaseY, IsValid = source.IsValid, IsNewSp = source.IsNewSp,
            _frames = source._frames?.Select(row => row[..maxFrames]).ToArray(),
            _footX = source._footX?.Select(row => row[..maxFrames]).ToArray(),
            _footY = source._footY?.Select(row => row[..maxFrames]).ToArray()
        };
        // The playback description and direction map are copied unchanged; they are not trimmed to
        // the cap.
        copy.BaseDescription = source.BaseDescription;
        copy._baseDirections = source._baseDirections;
        return copy;
    }

    /// <summary>
    /// Only IndexedDepth frames are changed. Channels 1 and 2 hold a big-endian 16-bit depth.
    /// Visible pixels whose depth is zero take the depth of the pixel above, or else of the pixel
    /// below.
    /// </summary>
    private static SpriteFrame RepairComponentDepth(SpriteFrame frame)
    {
        if (frame.Format != SpritePixelFormat.IndexedDepth) return frame;
        // Copy-on-write: the buffer is cloned only at the first change, so a frame that needs no
        // repair is returned as the same instance.
        byte[]? repaired = null;
        // Border pixels are skipped so the pixels above and below always exist.
        for (int y = 1; y < frame.Height - 1; ++y)
            for (int x = 1; x < frame.Width - 1; ++x)
            {
                int pixel = (y * frame.Width + x) * 4;
                // Once the copy exists, reads come from it. A repaired pixel can therefore feed
                // the pixel beneath it, so a vertical run of zero-depth pixels all take the depth
                // found above the run.
                byte[] alpha = repaired ?? frame.Pixels;
                if (alpha[pixel + 3] == 0 || alpha[pixel + 1] != 0 || alpha[pixel + 2] != 0)
                    continue;
                // up and down are the pixels directly above and below this one; down is the
                // fallback.
                int up = ((y - 1) * frame.Width + x) * 4, down = ((y + 1) * frame.Width + x) * 4;
                // Worked example: if the pixel above has G = 0x01 and B = 0x02, depth is 258, and
                // the same two bytes are written back into this pixel.
                int depth = alpha[up + 1] << 8 | alpha[up + 2];
                if (depth == 0) depth = alpha[down + 1] << 8 | alpha[down + 2];
                // When both neighbours also have zero depth, the pixel is left as it is.
                if (depth == 0) continue;
                repaired ??= (byte[])frame.Pixels.Clone();
                repaired[pixel + 1] = (byte)(depth >> 8);
                repaired[pixel + 2] = (byte)depth;
            }
        return repaired == null ? frame : frame with { Pixels = repaired };
    }

    /// <summary>
    /// Composites a premultiplied RGBA frame over the output at (x, y), channel by channel: out =
    /// src + dst − (dst·alpha &gt;&gt; 8), capped at 255. For example, a source of 100 with alpha
    /// 128 over a destination of 200 gives 100 + 200 − 100 = 200. Nothing is clipped, so the frame
    /// must lie wholly inside the output buffer.
    /// </summary>
    private static void PaintComponentFrame(byte[] output, int width, int x, int y, OfficialWardrobeLibrary.Frame frame)
    {
        for (int yy = 0; yy < frame.Height; ++yy)
            for (int xx = 0; xx < frame.Width; ++xx)
            {
                int target = ((y + yy) * width + x + xx) * 4;
                int source = (yy * frame.Width + xx) * 4;
                int alpha = frame.Pixels[source + 3];
                for (int channel = 0; channel < 4; ++channel)
                {
                    int behind = output[target + channel];
                    output[target + channel] = (byte)Math.Min(255,
                        frame.Pixels[source + channel] + behind - (behind * alpha >> 8));
                }
            }
    }

    /// <summary>
    /// Wraps the frames as a single direction.
    /// </summary>
    public static WasReader FromComposedFrames(OfficialWardrobeLibrary.Frame[] frames) =>
        FromComposedDirections([frames]);

    /// <summary>
    /// The frame count comes from the first direction, so every direction must have at least that
    /// many frames and the array must not be empty. The reader's Width and Height become the
    /// largest frame width and height seen.
    /// </summary>
    public static WasReader FromComposedDirections(OfficialWardrobeLibrary.Frame[][] directions)
    {
        int frames = directions[0].Length;
        var reader = new WasReader
        {
            Flag = "COMPOSED", DirectionNum = directions.Length, FrameNum = frames,
            _frames = new FrameData[directions.Length][],
            _footX = new int[directions.Length][], _footY = new int[directions.Length][]
        };
        for (int direction = 0; direction < directions.Length; ++direction)
        {
            reader._frames[direction] = new FrameData[frames];
            reader._footX[direction] = new int[frames];
            reader._footY[direction] = new int[frames];
            for (int frame = 0; frame < frames; ++frame)
            {
                var composed = directions[direction][frame];
                // Frames with zero width or height get a null image, although they still receive a
                // FrameData entry and a foot scan.
                Godot.Image? image = composed.Width > 0 && composed.Height > 0
                    ? Godot.Image.CreateFromData(composed.Width, composed.Height, false,
                        Godot.Image.Format.Rgba8, composed.Pixels)
                    : null;
                // The composed X and Y are stored negated in the FrameData offsets.
                reader._frames[direction][frame] = new FrameData
                {
                    X = -composed.X, Y = -composed.Y,
                    Width = composed.Width, Height = composed.Height, Img = image
                };
                (reader._footX[direction][frame], reader._footY[direction][frame]) = ScanFoot(
                    composed.Pixels, composed.Width, composed.Height,
                    -composed.X, -composed.Y);
                reader.Width = Math.Max(reader.Width, composed.Width);
                reader.Height = Math.Max(reader.Height, composed.Height);
            }
        }
        // A reader built from zero frames is marked invalid.
        reader.IsValid = frames > 0;
        return reader;
    }

    public string Flag { get; private set; }
    public int DirectionNum { get; private set; } = 0;
    public int FrameNum { get; private set; } = 0;
    public int Width { get; private set; } = 0;
    public int Height { get; private set; } = 0;

    public int BaseX { get; private set; } = 0;

    public int BaseY { get; private set; } = 0;
    public bool IsValid { get; private set; } = false;
    public bool IsNewSp { get; private set; } = false;

    /// <summary>
    /// Returns null when there is no foot data, when the direction or frame is out of range, or
    /// when the frame has no opaque pixel.
    /// </summary>
    public (int, int)? GetFoot(int direction, int frame)
    {
        if (_footX == null) return null;
        if (direction < 0 || direction >= DirectionNum) return null;
        if (frame < 0 || frame >= FrameNum) return null;
        int footX = _footX[direction][frame];
        if (footX == FOOT_NONE) return null;
        return (footX, _footY![direction][frame]);
    }

    // 自下而上找第一行不透明像素，取其左右端中点作为脚点。
    private static (int, int) ScanFoot(byte[] rgba, int w, int h, int frameX, int frameY)
    {
        // Worked example: in the lowest row that has any alpha above zero, say y = 40, with opaque
        // pixels from x = 20 to x = 31, and with frameX = −10 and frameY = −50, the foot is
        // ((20+31)/2 + 10, 40 + 50) = (35, 90). The integer division truncates 25.5 to 25.
        for (int y = h - 1; y >= 0; --y)
        {
            int left = -1, right = -1;
            for (int x = 0; x < w; ++x)
            {
                if (rgba[(y * w + x) * 4 + 3] > 0)
                {
                    if (left < 0) left = x;
                    right = x;
                }
            }
            if (left >= 0)
                return ((left + right) / 2 - frameX, y - frameY);
        }
        return (FOOT_NONE, FOOT_NONE);
    }

    public bool IsInterlacedSp { get; private set; } = false;

    /// <summary>
    /// The palettes and dye bands are set before parsing so that ParseFromBytes sees them.
    /// </summary>
    public static WasReader? WithOfficialPalette(byte[] data, uint[] palette, float[]? dyeBands = null, uint[]? nativePalette = null)
    {
        var reader = new WasReader { _officialPalette = palette, _officialNativePalette = nativePalette, _dyeBands = dyeBands };
        reader.ParseFromBytes(data, 0, data.Length);
        return reader;
    }
    /// <summary>
    /// Chooses between the two byte constructors according to whether dye bands were supplied.
    /// </summary>
    public static WasReader FromBytes(byte[] data, float[]? dyeBands = null)
    {
        if (dyeBands is null)
            return new WasReader(data);
        else
            return new WasReader(data, dyeBands);
    }
    /// <summary>
    /// Used by the factory methods, which fill in every field through object initializers.
    /// </summary>
    private WasReader() { }

    /// <summary>
    /// An offset and size of zero send the path through ModelFS instead of opening it directly on
    /// disk.
    /// </summary>
    public WasReader(string path) : this(path, 0, 0) { }

    // byte[] 重载：从内存读取，完全复用 ParseFromBytes
    public WasReader(byte[] data)
    {
        ParseFromBytes(data, 0, data.Length);
    }

    internal WasReader(byte[] data, bool pairedSpRows)
    {
        _pairedSpRows = pairedSpRows;
        ParseFromBytes(data, 0, data.Length);
    }

    // SP 元素：检测逐行交替（隔行）排列的布局。
    public static bool DetectInterlacedSp(byte[] data, int start = 0, int length = -1)
    {
        // Every check in this method returns false instead of throwing, so malformed data simply
        // counts as not interlaced.
        if (data == null || start < 0) return false;
        if (length < 0) length = data.Length - start;
        int end = start + length;
        // Requires at least 28 bytes plus the 512-byte gap that comes before the offset table.
        if (length < 28 + 512 || end > data.Length) return false;
        if (data[start] != (byte)'S' || data[start + 1] != (byte)'P') return false;
        int slotSize = ReadUInt16(data, start + 2);
        if (slotSize == 0x800F || slotSize < 12) return false;
        // The slot region starts after the two-byte tag and the two-byte size field. Frame offsets
        // in the table are counted from where that region ends.
        int slotsEnd = start + 4 + slotSize;
        int dirs = ReadUInt16(data, start + 4);
        int frames = ReadUInt16(data, start + 6);
        int totalSlots = dirs * frames;
        // The table holds one uint32 frame offset for each direction and frame pair, and it starts
        // 512 bytes after the slot region.
        int tableStart = slotsEnd + 512;
        if (totalSlots <= 0 || tableStart + totalSlots * 4 > end) return false;
        int paired = 0, singular = 0;
        for (int i = 0; i < totalSlots; ++i)
        {
            uint offset = ReadUInt32(data, tableStart + i * 4);
            if (offset == 0) continue;
            int frameOffset = slotsEnd + (int)offset;
            // A large uint offset becomes negative when cast to int, so the first comparison also
            // rejects offsets that wrap around.
            if (frameOffset < slotsEnd || frameOffset + 16 > end) return false;
            if (ReadUInt32(data, frameOffset) == 0x0FFFFFF0) return false;
            int width = ReadInt32(data, frameOffset + 8);
            int rows = ReadInt32(data, frameOffset + 12);
            // Frames whose width or row count falls outside 1 to 4096 are skipped, not rejected.
            if (width > 0 && rows > 0 && width <= 4096 && rows <= 4096)
            {
                int rowsStart = frameOffset + 16;
                if (rowsStart + 4 <= end)
                {
                    int storageType = ReadInt32(data, rowsStart);
                    // A storage type of 1 or 2 at the start of the row table means the row offsets
                    // begin 8 bytes later.
                    if (storageType == 1 || storageType == 2) rowsStart += 8;
                }
                if (rowsStart + rows * 4 > end) return false;
                for (int j = 0; j < rows; ++j)
                {
                    int rowOffset = ReadInt32(data, rowsStart + j * 4);
                    if (rowOffset == 0) continue;
                    int rowStart = frameOffset + rowOffset;
                    if (rowStart < frameOffset || rowStart >= end) return false;
                    // Odd rows must begin with a zero byte, and any odd row that does not makes
                    // the whole check fail at once. Even rows that begin with a non-zero byte are
                    // counted as singular.
                    if ((j & 1) != 0)
                    {
                        ++paired;
                        if (data[rowStart] != 0) return false;
                    }
                    else if (data[rowStart] != 0) ++singular;
                }
            }
        }
        // Worked example: four rows where rows 1 and 3 start with 0 and row 0 does not give paired
        // = 2 and singular = 1, so the result is true.
        return paired > 0 && singular > 0;
    }

    public WasReader(byte[] data, float[] dyeBands)
    {
        _dyeBands = dyeBands;
        ParseFromBytes(data, 0, data.Length);
    }

    // ---- path 重载 + offset/size（用于 pak 包支持）----
    public WasReader(string path, long offset, long size)
    {
        // If the resource is missing, the error is logged and the reader keeps its defaults, so
        // IsValid stays false.
        if (offset == 0 && size == 0)
        {
            byte[]? data = ModelFS.ReadBytes(path);
            if (data == null)
            {
                GameLog.E("[WasReader] 资源不存在: " + path);
                return;
            }
            ParseFromBytes(data, 0, data.Length);
            return;
        }

        if (!File.Exists(path))
        {
            GameLog.E("[WasReader] 文件不存在: " + path);
            return;
        }
        using var f = File.OpenRead(path);
        // A size of zero means the read length is the whole file's length.
        long readSize = size == 0 ? f.Length : size;
        f.Seek(offset, SeekOrigin.Begin);
        var body = new byte[readSize];
        f.Read(body, 0, body.Length);
        ParseFromBytes(body, 0, body.Length);
    }

    public FtenSprite? FtenData { get; private set; }

    public static AnimationDescription ReadAnimationDescription(byte[] data)
    {
        using var stream = new MemoryStream(data, false);
        using var reader = new BinaryReader(stream);
        if (data.Length < sizeof(int)) throw new InvalidDataException("动作描述头不完整");
        // Layout: an int32 count, then count records of 6 bytes each (byte, byte, uint16, uint16),
        // and everything after them is extra data. For example, 100 bytes allow at most (100 − 4)
        // / 6 = 16 records.
        var count = reader.ReadInt32();
        if (count < 0 || count > (data.Length - sizeof(int)) / 6)
            throw new InvalidDataException("动作描述帧表不完整");
        var frames = new DescriptionFrame[count];
        for (int i = 0; i < count; i++)
            frames[i] = new DescriptionFrame(
                reader.ReadByte(), reader.ReadByte(), reader.ReadUInt16(), reader.ReadUInt16(), null, null);
        // Loop start is fixed at tick 0 for descriptions read from binary data.
        return new AnimationDescription(frames, reader.ReadBytes(checked((int)(stream.Length - stream.Position))), 0);
    }

    /// <summary>
    /// Header: two uint16 values at offsets 2 and 4 that multiply to the slot count, and a resource
    /// count at offset 14. Then come 14 bytes per slot, an int32 type, and 8 bytes per resource
    /// holding an offset and a size.
    /// </summary>
    private static bool IsUnwrappedOfficialSpr(byte[] data, int start = 0, int length = -1)
    {
        if (length < 0) length = data.Length - start;
        if (length < 28) return false;
        bool rp = data[start] == (byte)'R' && data[start + 1] == (byte)'P';
        bool sr = data[start] == (byte)'S' && data[start + 1] == (byte)'R';
        if (!rp && !sr) return false;
        int slotCount = ReadUInt16(data, start + 2) * ReadUInt16(data, start + 4);
        int resources = ReadUInt16(data, start + 14);
        int slots = start + 16 + slotCount * 14;
        int frameTable = slots + 4 + resources * 8;
        if (slotCount <= 0 || resources <= 0 || frameTable > start + length) return false;
        int type = ReadInt32(data, slots);
        // For the SR tag, a type of 0 or 1 is enough to accept the data.
        if (sr) return type is 0 or 1;
        if (type == 1)
        {
            if (resources <= 1) return false;
            // For type 1, the second resource's offset and size are read; they sit 8 bytes after
            // the first resource's entry. That resource must start with the bpiz marker and be at
            // least 20 bytes long.
            int pos = start + ReadInt32(data, slots + 12), size = ReadInt32(data, slots + 16);
            return size >= 20 && pos >= frameTable && pos <= start + length - size
                && data[pos] == (byte)'b' && data[pos + 1] == (byte)'p'
                && data[pos + 2] == (byte)'i' && data[pos + 3] == (byte)'z';
        }
        if (type != 0) return false;
        for (int i = 0; i < resources; i++)
        {
            int offset = ReadInt32(data, slots + 4 + i * 8), size = ReadInt32(data, slots + 8 + i * 8);
            if (offset == 0 && size == 0) continue;
            int png = start + offset;
            if (png < frameTable || size < 4 || png > start + length - size) return false;
            // Resource entries of (0,0) were skipped above. The type-0 scan accepts the first
            // resource that either does not start with the PNG signature byte or is a PNG whose
            // IHDR gives 16-bit grayscale, meaning bit depth 16 and colour type 0.
            if (data[png] != 137 || size > 25 && data[png + 24] == 16 && data[png + 25] == 0) return true;
        }
        return false;
    }

    public static FtenSprite DecodeFten(byte[] data)
    {
        using var stream = new MemoryStream(data, false);
        using var r = new BinaryReader(stream);
        // A buffer shorter than 32 bytes is always parsed as bare, even if it starts with the
        // envelope value.
        bool envelope = data.Length >= 32 &&
            BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0, 4)) == 0x4E455446u;
        int start = envelope ? 16 : 0;
        int end;
        if (envelope)
        {
            if (r.ReadUInt32() != 0x4E455446u || r.ReadUInt32() != 1u)
                throw new InvalidDataException("不支持的FTEN封套或版本");
            // The third uint32 is the payload length, and the inner sprite starts at offset 16.
            // For example, a length of 1000 gives end = 1016, which must not be past the end of
            // the buffer.
            end = checked(16 + (int)r.ReadUInt32());
            if (end > data.Length || end < 32)
                throw new InvalidDataException("FTEN载荷越界");
        }
        else
        {
            // A bare sprite uses the whole buffer and needs at least 28 bytes.
            if (data.Length < 28) throw new InvalidDataException("不支持的FTEN封套或版本");
            end = data.Length;
        }
        stream.Position = start;
        var tag = r.ReadUInt16();
        if (tag is 0x5052 or 0x5253)
        {
            int directions = r.ReadUInt16();
            int frames = r.ReadUInt16();
            int rawW = r.ReadUInt16();
            int rawH = r.ReadUInt16();
            int keyX = r.ReadInt16();
            int keyY = r.ReadInt16();
            int resourceCount = r.ReadUInt16();
            int slotCount = checked(directions * frames);
            // The bound is 16 header bytes plus the 4-byte type, then 14 bytes per slot and 8
            // bytes per resource. checked makes an oversized table throw OverflowException instead
            // of wrapping.
            if (slotCount == 0 || resourceCount == 0 ||
                checked(start + 20 + slotCount * 14 + resourceCount * 8) > end)
                throw new InvalidDataException("FTEN方向、帧表或资源表不完整");
            // (resource, x, y, width, height, anchorX, anchorY)
            var slots = new (int R, int X, int Y, int W, int H, int Ax, int Ay)[slotCount];
            for (int i = 0; i < slotCount; ++i)
                slots[i] = (r.ReadInt16(), r.ReadInt16(), r.ReadInt16(), r.ReadUInt16(),
                    r.ReadUInt16(), r.ReadInt16(), r.ReadInt16());
            int type = r.ReadInt32();
            if (type is not (0 or 1))
                throw new InvalidDataException("未支持的SPR类型: " + type);
            var resources = new (int Pos, int Size)[resourceCount];
            // Resource data may only start after the resource table ends. Offsets are relative to
            // start, the beginning of the inner sprite.
            int firstResource = checked((int)stream.Position + resourceCount * 8);
            for (int i = 0; i < resourceCount; ++i)
            {
                int position = checked(r.ReadInt32() + start);
                int size = r.ReadInt32();
                // 偏移与长度都为 0 的资源表项是合法的空槽。
                if (position == start && size == 0)
                {
                    resources[i] = (position, size);
                    continue;
                }
                if (size < 0 || position < firstResource || position > end - size)
                    throw new InvalidDataException("FTEN资源偏移越界");
                resources[i] = (position, size);
            }
            var payload = Array.Empty<byte>();
            // Only resource 1 is checked for BPIZ. Its header is 20 bytes, the expected
            // decompressed length sits at header offset 4, and zlib data follows the header.
            if (resourceCount > 1 && resources[1].Size >= 4 &&
                data.AsSpan(resources[1].Pos, 4).SequenceEqual("bpiz"u8))
            {
                var resource = resources[1];
                if (resource.Size < 20)
                    throw new InvalidDataException("BPIZ头不完整");
                using (var input = new MemoryStream(data, resource.Pos + 20,
                    resource.Size - 20, false))
                using (var zlib = new ZLibStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    zlib.CopyTo(output);
                    payload = output.ToArray();
                    int expected = BinaryPrimitives.ReadInt32LittleEndian(
                        data.AsSpan(resource.Pos + 4, 4));
                    // The payload begins with one int32 extra-data offset per slot, so it must
                    // hold at least slotCount × 4 bytes.
                    if (payload.Length != expected || payload.Length < slotCount * 4)
                        throw new InvalidDataException("BPIZ长度或帧偏移表错误");
                }
            }
            var images = new Dictionary<int, Image>();
            var depthPlanes = new Dictionary<int, OfficialPngDepth.Plane>();
            var framesRaw = new SpriteFrame[slotCount];
            try
            {
            for (int i = 0; i < slotCount; ++i)
            {
                var slot = slots[i];
                var pixelFormat = type == 0
                    ? SpritePixelFormat.Rgba
                    : SpritePixelFormat.IndexedDepth;
                // A slot with zero width or height keeps its anchor but gets empty pixel and depth
                // arrays, and its resource index is never checked.
                if (slot.W == 0 || slot.H == 0)
                {
                    framesRaw[i] = new SpriteFrame(slot.Ax, slot.Ay, slot.W, slot.H, pixelFormat,
                        Array.Empty<byte>(), Array.Empty<byte>());
                    continue;
                }
                if (slot.R < 0 || slot.R >= resources.Length)
                    throw new InvalidDataException("FTEN图集编号越界");
                // Each atlas is decoded once and cached under its resource index, so later slots
                // only crop it.
                if (!images.ContainsKey(slot.R) && !depthPlanes.ContainsKey(slot.R))
                {
                    var resource = resources[slot.R];
                    var pngBytes = data.AsSpan(resource.Pos, resource.Size).ToArray();
                    // A 16-bit grayscale PNG is decoded as a depth plane, not as a colour image.
                    if (pngBytes.Length > 25 && pngBytes[0] == 0x89 &&
                        pngBytes[24] == 0x10 && pngBytes[25] == 0)
                    {
                        depthPlanes.Add(slot.R, OfficialPngDepth.Decode(pngBytes));
                    }
                    else
                    {
                        var image = new Image();
                        images.Add(slot.R, image);
                        // Format is chosen by signature: PNG's first byte, or 'R' at byte 0 and
                        // 'W' at byte 8 for a RIFF WebP. Anything else throws.
                        var err = pngBytes.Length >= 8 && pngBytes[0] == 0x89
                            ? image.LoadPngFromBuffer(pngBytes)
                            : pngBytes.Length >= 12 && pngBytes[0] == 'R' && pngBytes[8] == 'W'
                                ? image.LoadWebpFromBuffer(pngBytes)
                                : throw new InvalidDataException("FTEN图集格式不是PNG/WebP");
                        if (err != Error.Ok) throw new InvalidDataException("FTEN图集解码失败: " + err);
                        // Converting to RGBA8 makes GetData below return exactly 4 bytes per
                        // pixel.
                        image.Convert(Image.Format.Rgba8);
                    }
                }
                byte[] pix;
                var depth = Array.Empty<byte>();
                if (depthPlanes.TryGetValue(slot.R, out var plane))
                {
                    if (slot.X < 0 || slot.Y < 0 || slot.X + slot.W > plane.Width
                        || slot.Y + slot.H > plane.Height)
                        throw new InvalidDataException("FTEN深度裁切越界");
                    // A depth crop is always marked Depth16, whatever the sprite type, and it
                    // copies 2 bytes per pixel one row at a time.
                    pixelFormat = SpritePixelFormat.Depth16;
                    pix = new byte[checked(slot.W * slot.H * 2)];
                    for (int row = 0; row < slot.H; ++row)
                        Buffer.BlockCopy(plane.Pixels,
                            ((slot.Y + row) * plane.Width + slot.X) * 2, pix,
                            row * slot.W * 2, slot.W * 2);
                }
                else
                {
                    var image = images[slot.R];
                    if (slot.X < 0 || slot.Y < 0 || slot.X + slot.W > image.GetWidth()
                        || slot.Y + slot.H > image.GetHeight())
                        throw new InvalidDataException("FTEN图集裁切越界");
                    using var subImage = image.GetRegion(new Rect2I(slot.X, slot.Y, slot.W, slot.H));
                    pix = subImage.GetData();
                    // 索引 SPR：alpha 最高位置位的像素各带 2 字节额外数据，
                    // 按帧偏移表从 BPIZ 载荷中截取。
                    if (pixelFormat == SpritePixelFormat.IndexedDepth)
                    {
                        int extraLength = 0;
                        // Worked example: three pixels with the alpha high bit set need 6 extra
                        // bytes, taken from the payload at this slot's offset entry.
                        for (int px = 3; px < pix.Length; px += 4)
                            if ((pix[px] & 0x80) != 0) extraLength += 2;
                        if (extraLength != 0)
                        {
                            if (payload.Length < (i + 1) * 4)
                                throw new InvalidDataException("索引SPR缺少第二片元的BPIZ帧偏移");
                            int extraOffset = BinaryPrimitives.ReadInt32LittleEndian(
                                payload.AsSpan(i * 4, 4));
                            // The offset must point past the offset table and leave room for all
                            // the extra bytes.
                            if (extraOffset < slotCount * 4 || extraOffset > payload.Length - extraLength)
                                throw new InvalidDataException("BPIZ片元范围越界");
                            depth = payload.AsSpan(extraOffset, extraLength).ToArray();
                        }
                    }
                }
                framesRaw[i] = new SpriteFrame(slot.Ax, slot.Ay, slot.W, slot.H,
                    pixelFormat, pix, depth);
            }
            }
            finally
            {
                // The cached Godot images are disposed even when decoding throws. Cropped
                // sub-images are disposed by their using statement.
                foreach (var image in images.Values) image.Dispose();
            }
            GameLog.I($"[WasReader.FTEN] directions={directions} frames={frames} type={type} canvas={rawW}x{rawH} key={keyX},{keyY} resources={resourceCount} bpiz={payload.Length} bytes={data.Length} original_bytes=true");
            return new FtenSprite(directions, frames, rawW, rawH, keyX, keyY, type, framesRaw);
        }
        // Inner tags other than the two accepted sprite tags are rejected.
        throw new InvalidDataException("FTEN内层不是RP/SR精灵");
    }
}
