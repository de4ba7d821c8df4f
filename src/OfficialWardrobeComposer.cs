/*
 * Builds display frames for a character, with or without a mount, by stacking effect layers, the
 * main actor or mount layer, and mount attachments that sit above the rider. Part clips are
 * decoded per pixel into a palette index, a 16-bit depth and an alpha whose top bit flags an extra
 * fragment. Each pixel keeps at most two fragments in a body buffer and a garment buffer; body
 * fragments clip garments beneath them, a mount depth map can clip both, and the result is shaded
 * and composited. Render fills MainLayerIndex, LastStatus and LastRenderedSeats, so read them only
 * after a Render call; RenderClip depends on this.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>把官服骨骼、服装、坐骑、光效等显示图层按原始绘制规则组合。</summary>
public sealed class OfficialWardrobeComposer
{
    /// <summary>
    /// Holds one frame array per layer; MainLayerIndex picks the layer whose length sets
    /// FrameCount, and the other layers are resampled to that length through MapFrame when merged.
    /// </summary>
    public sealed record RenderedClip(
        OfficialWardrobeLibrary.Frame[][] Layers,
        int MainLayerIndex,
        WasReader.AnimationDescription Description,
        bool DescriptionSamples = false,
        bool UsesEquippedWeapon = false,
        bool UsesOwnerMaskAnchor = false,
        bool Premultiplied = false)
    {
        /// <summary>
        /// Defaults to empty; Merge refuses to flatten once this holds more than one entry.
        /// </summary>
        public int[] RelativeZ { get; init; } = [];
        public int FrameCount => Layers[MainLayerIndex].Length;

        /// <summary>
        /// A premultiplied clip with exactly one layer returns that layer's array itself; every
        /// other case paints all layers, bottom first, into FrameCount new frames.
        /// </summary>
        public OfficialWardrobeLibrary.Frame[] Merge() => RelativeZ.Length <= 1
            ? Premultiplied && Layers.Length == 1 ? Layers[0]
                : OfficialWardrobeComposer.MergeLayers(FrameCount, Layers, Premultiplied)
            : throw new InvalidOperationException("官服独立附属层必须保留相对Z，不可压成单张图");
    }

    /// <summary>
    /// bodyMask defaults to true, and the composers that Mounted creates for other rider libraries
    /// also use that default.
    /// </summary>
    public OfficialWardrobeComposer(OfficialWardrobeLibrary value, bool bodyMask = true)
    {
        library = value;
        _bodyMask = bodyMask;
    }

    /// <summary>
    /// Runs Render without explicit riders and throws on any non-empty status, so a partly rendered
    /// mount never becomes a clip; the description is loaded with the main layer's frame count.
    /// </summary>
    public RenderedClip RenderClip(IReadOnlyDictionary<string, string> selection, string action, int direction)
    {
        var layers = Render(selection, action, direction);
        if (LastStatus != "") throw new InvalidOperationException(LastStatus);
        return new(layers, MainLayerIndex,
            library.LoadDescription(selection, action, layers[MainLayerIndex].Length));
    }
    /// <summary>
    /// Number of rider seats actually drawn by the last Render: 0 when unmounted or when every seat
    /// failed.
    /// </summary>
    public int LastRenderedSeats { get; private set; }
    /// <summary>
    /// Index of the main layer in Render's result, equal to the number of aura and footprint layers
    /// before it (0 to 2).
    /// </summary>
    public int MainLayerIndex { get; private set; }
    readonly OfficialWardrobeLibrary library;
    /// <summary>
    /// Only Actor reads this; when false, garment fragments are no longer clipped by body depth.
    /// ComposeIndexedParts always clips.
    /// </summary>
    readonly bool _bodyMask;
    /// <summary>
    /// Empty means success; otherwise holds the joined messages from RiderStatus, seat errors and
    /// missing source layers.
    /// </summary>
    public string LastStatus { get; private set; } = "";

    /// <summary>
    /// Maps output frame index frame (of parent frames) to a source frame (of child frames); child
    /// must be positive. Example parent 8, child 4: (2*4-1)/7 = 1, so frame 5 gives (int)5.5 % 4 =
    /// 1 and the clip loops twice. Example parent 4, child 8: 7/3 ≈ 2.333, so frames 0..3 give 1,
    /// 3, 5, 0.
    /// </summary>
    public static int MapFrame(int parent, int child, int frame) => parent == child ? frame
        : parent == 1 ? frame % child
        : (int)((float)(Math.Max(parent / child, 1) * child - 1) / (parent - 1) * (frame + 0.5f)) % child;

    /// <summary>
    /// Index is part*256 plus a palette index into the combined palette, the low 5 bits of Alpha
    /// are opacity 0..31, and a higher Depth is drawn nearer.
    /// </summary>
    internal readonly record struct Fragment(int Index, int Alpha, int Depth);
    /// <summary>
    /// The two fragments kept per pixel; a slot with Alpha 0 is empty, and Front is composited over
    /// Back.
    /// </summary>
    internal readonly record struct Pair(Fragment Back, Fragment Front);
    internal readonly record struct Rgba(int R, int G, int B, int A);

    /// <summary>
    /// Adds a fragment while keeping at most two, ordered so Front has the greater depth. A weaker
    /// fragment is dropped when the test alpha + alpha*other/32 does not beat the fragment it would
    /// replace. Example: back alpha 10 at depth 5, empty front, new alpha 30 at depth 9: the new
    /// fragment becomes front, and since 30 &gt;= 28 it moves into Back alone and the old back is
    /// discarded.
    /// </summary>
    internal static Pair Insert(Pair p, Fragment n)
    {
        var (back, front) = (p.Back, p.Front);
        int alpha = n.Alpha;
        // Fully transparent input never displaces anything.
        if (alpha == 0) return p;
        if (back.Alpha != 0)
        {
            int frontAlpha = front.Alpha;
            if (frontAlpha == 0)
            {
                (back, front) = back.Depth < n.Depth ? (back, n) : (n, back);
                // A near-opaque nearer fragment (alpha 28 or more) hides the farther one, so only
                // it is kept, placed in the Back slot.
                return front.Alpha >= 28 ? new(front, new(front.Index, 0, 0)) : new(back, front);
            }
            // The new fragment lies above the current front, so it can only replace the front.
            if (front.Depth < n.Depth) return alpha + alpha * frontAlpha / 32 > frontAlpha ? new(back, n) : p;
            int backAlpha = back.Alpha;
            // The new fragment lies between back and front; if it loses to back it may still
            // replace front, otherwise it falls through and replaces back.
            if (back.Depth < n.Depth)
            {
                if (alpha + alpha * backAlpha / 32 <= backAlpha)
                    return alpha <= alpha * frontAlpha / 32 + frontAlpha ? p : new(back, n);
            }
            else
            {
                if (alpha <= alpha * backAlpha / 32 + backAlpha) return p;
                // The new fragment lies below back: it becomes Back and the old back moves to
                // Front, dropping the old front, when the old back outweighs that front.
                if (backAlpha < backAlpha * frontAlpha / 32 + frontAlpha) return new(n, back);
            }
        }
        // Reached when Back is empty or the new fragment wins the Back slot; the current Front is
        // kept.
        return new(n, front);
    }

    /// <summary>
    /// Fades a fragment by a 5-bit mask: 2 or less leaves it unchanged, 28 or more empties it while
    /// keeping its depth, and values between scale the opacity by (31-mask)/31 and keep bits 5..7.
    /// Example: alpha 31, mask 16 gives 15*31/31 = 15.
    /// </summary>
    internal static Fragment Mask(Fragment f, int mask, int kind = 0, bool special = false)
    {
        if (f.Alpha == 0) return new(0, 0, f.Depth);
        mask &= 31;
        if (mask <= 2) return f;
        if (mask >= 28) return new(0, 0, f.Depth);
        // For kind 3 with special set, the fragment is kept whole or dropped, never scaled.
        if (kind == 3 && special) return (f.Alpha & 31) + 2 > mask ? f : new(0, 0, f.Depth);
        return new(f.Index, (31 - mask) * (f.Alpha & 31) / 31 | f.Alpha & 224, f.Depth);
    }

    /// <summary>
    /// Fades the fragments that lie below an occluder at depth, using the occluder's alpha as the
    /// mask. A positive bias raises the occluder, a negative one raises the fragments, each kept to
    /// 16 bits. Example with no bias: back 100, front 200, occluder 150 fades only back.
    /// </summary>
    internal static Pair Clip(Pair p, int depth, int alpha, int bias = 0, int[]? kinds = null, bool special = false)
    {
        int backBias = Math.Max(-bias, 0) & 0xFFFF, frontBias = Math.Max(bias, 0) & 0xFFFF;
        // Front.Depth is tested instead of alpha, so an empty front left at depth 0 falls through
        // to the back-only test.
        if (p.Front.Depth != 0 && depth + frontBias > p.Front.Depth + backBias)
            return new(Mask(p.Back, alpha, kinds is null ? 0 : kinds[p.Back.Index], special),
                Mask(p.Front, alpha, kinds is null ? 0 : kinds[p.Front.Index], special));
        return p.Back.Depth + backBias >= depth + frontBias ? p
            : new(Mask(p.Back, alpha, kinds is null ? 0 : kinds[p.Back.Index], special), p.Front);
    }

    static int Round(double x) => (int)Math.Round(x);

    /// <summary>
    /// Source-over of Back then Front in straight colour with opacity = low 5 bits / 31, then
    /// divides by the accumulated alpha to undo premultiplication. Example: one front fragment at
    /// opacity 0.5 in pure blue gives blue 127.5/0.5 = 255 and alpha Round(127.5) = 128.
    /// </summary>
    internal static Rgba Shade(Pair p, int[][] colors)
    {
        double r = 0, g = 0, b = 0, alpha = 0;
        for (int side = 0; side < 2; side++)
        {
            var fragment = side == 0 ? p.Back : p.Front;
            double opacity = (fragment.Alpha & 0x1f) / 31.0;
            if (opacity == 0) continue;
            var c = colors[fragment.Index];
            r = c[0] * opacity + r * (1 - opacity);
            g = c[1] * opacity + g * (1 - opacity);
            b = c[2] * opacity + b * (1 - opacity);
            alpha = opacity + alpha * (1 - opacity);
        }
        // A pixel with no visible fragment returns all zeros.
        return alpha == 0 ? default
            : new(Round(r / alpha), Round(g / alpha), Round(b / alpha), Round(alpha * 255));
    }

    /// <summary>
    /// Straight-alpha source-over; fully transparent or fully opaque tops skip the arithmetic.
    /// </summary>
    internal static Rgba Over(Rgba bottom, Rgba top)
    {
        if (top.A == 0) return bottom;
        if (top.A == 255) return top;
        double a = top.A / 255.0, ba = bottom.A / 255.0, alpha = a + ba * (1 - a);
        return alpha == 0 ? default : new(
            Round((top.R * a + bottom.R * ba * (1 - a)) / alpha),
            Round((top.G * a + bottom.G * ba * (1 - a)) / alpha),
            Round((top.B * a + bottom.B * ba * (1 - a)) / alpha), Round(alpha * 255));
    }

    /// <summary>
    /// Shades the Back side of every row first and then the Front side, so front runs are
    /// composited onto the finished back result. Within a row, consecutive pixels with equal Index
    /// and Alpha are grouped into runs of at most 62 pixels. The output is premultiplied RGBA.
    /// </summary>
    internal static byte[] ShadePremultiplied(Pair[] pairs, int width, int[][] colors, int[] blendModes)
    {
        var output = new byte[pairs.Length * 4];
        for (int side = 0; side < 2; side++)
        for (int row = 0; row < pairs.Length; row += width)
        {
            int x = 0;
            while (x < width)
            {
                var fragment = side == 0 ? pairs[row + x].Back : pairs[row + x].Front;
                if (fragment.Alpha == 0) { x++; continue; }
                int next = 1;
                // A run stops at the row end, at 62 pixels, or at the first pixel with a different
                // index or alpha.
                while (next < 62 && x + next < width
                       && ((side == 0 ? pairs[row + x + next].Back : pairs[row + x + next].Front).Index
                           == fragment.Index
                           && (side == 0 ? pairs[row + x + next].Back : pairs[row + x + next].Front).Alpha
                           == fragment.Alpha))
                    next++;
                ShadePremultipliedRun(output, (row + x) * 4, next, fragment, colors, blendModes);
                x += next;
            }
        }
        return output;
    }

    /// <summary>
    /// Writes one run of identical fragments into premultiplied pixels. Alpha 31 overwrites, blend
    /// modes 0 and 3 composite with a screen-like sum, and other modes leave the run's pixels as
    /// they are.
    /// </summary>
    static void ShadePremultipliedRun(
        byte[] pixels, int at, int count, Fragment fragment, int[][] colors, int[] blendModes)
    {
        // Only alpha values up to 0x3F are accepted here; any higher bit aborts shading of the
        // whole image.
        if ((fragment.Alpha & ~0x3f) != 0)
            throw new NotSupportedException($"format_unsupported: 原生片元高位 alpha={fragment.Alpha:X2} index={fragment.Index}");
        var c0 = colors[fragment.Index];
        // A palette entry with three channels is treated as opaque (alpha 255).
        var c = new Rgba(c0[0], c0[1], c0[2], c0.Length == 4 ? c0[3] : 255);
        if (fragment.Alpha == 31)
        {
            for (int i = 0; i < count; i++) Put(pixels, at + i * 4, c);
            return;
        }
        int mode = blendModes[fragment.Index];
        switch (mode)
        {
            case 0 or 3:
            {
                // A single pixel uses only the 5-bit opacity (0..248), while a longer run shifts
                // the whole 6-bit alpha, which can exceed 255.
                int opacity = count == 1 ? (fragment.Alpha & 31) << 3 : fragment.Alpha << 3;
                if (mode == 3)
                {
                    // Mode 3 keeps the colour unscaled and takes its alpha and blend weight from
                    // the low byte of opacity.
                    c = new Rgba(c.R, c.G, c.B, opacity & 0xFF);
                    opacity = c.A;
                }
                else
                {
                    // Mode 0 premultiplies every channel by opacity/256. Example: alpha 16 on one
                    // pixel gives opacity 128, so (200,100,0,255) becomes (100,50,0,127).
                    if (opacity < 255) c = new Rgba(
                        c.R * opacity >> 8, c.G * opacity >> 8, c.B * opacity >> 8, c.A * opacity >> 8);
                    opacity = count == 1 ? opacity : c.A;
                }
                // Premultiplied over with a >>8 approximation and clamping: the destination is
                // reduced by opacity/256 and the source added.
                int screen(int value, int destination) =>
                    Math.Min(255, value + destination - (destination * opacity >> 8));
                for (int i = 0; i < count; i++)
                {
                    int o = at + i * 4;
                    var below = Pixel(pixels, o);
                    Put(pixels, o, new(
                        screen(c.R, below.R), screen(c.G, below.G),
                        screen(c.B, below.B), screen(c.A, below.A)));
                }
                break;
            }
        }
    }

    /// <summary>
    /// Premultiplied source-over; a top with A 0 returns the bottom unchanged, because blend(0, d)
    /// = d.
    /// </summary>
    internal static Rgba OverPremultiplied(Rgba bottom, Rgba top)
    {
        int blend(int source, int destination) =>
            Math.Min(255, source + destination - (destination * top.A >> 8));
        return top.A == 255 ? top : new(
            blend(top.R, bottom.R), blend(top.G, bottom.G),
            blend(top.B, bottom.B), blend(top.A, bottom.A));
    }

    /// <summary>
    /// Returns a premultiplied copy of RGBA bytes, leaving the source array unchanged; each colour
    /// channel becomes c*a/255 truncated, so 200 at alpha 128 gives 100.
    /// </summary>
    internal static byte[] PremultiplyPixels(byte[] source)
    {
        var output = (byte[])source.Clone();
        for (int i = 0; i < output.Length; i += 4)
        for (int c = 0; c < 3; c++)
            output[i + c] = (byte)(output[i + c] * output[i + 3] / 255);
        return output;
    }

    /// <summary>
    /// Composites a premultiplied frame at (x, y) on a canvas of the given width; the frame must
    /// fit inside the canvas, since no bounds are checked.
    /// </summary>
    internal static void PaintPremultiplied(byte[] output, int width, int x, int y,
        OfficialWardrobeLibrary.Frame frame)
    {
        for (int row = 0; row < frame.Height; row++)
            for (int col = 0; col < frame.Width; col++)
            {
                int target = ((y + row) * width + x + col) * 4;
                int source = (row * frame.Width + col) * 4;
                Put(output, target, OverPremultiplied(Pixel(output, target), Pixel(frame.Pixels, source)));
            }
    }

    internal static Rgba Pixel(byte[] data, int at) => new(data[at], data[at + 1], data[at + 2], data[at + 3]);
    internal static void Put(byte[] data, int at, Rgba c)
    {
        data[at] = (byte)c.R; data[at + 1] = (byte)c.G; data[at + 2] = (byte)c.B; data[at + 3] = (byte)c.A;
    }

    /// <summary>
    /// Union rectangle of the frames; needs at least one frame, since LINQ Min and Max throw on an
    /// empty sequence.
    /// </summary>
    static (int X, int Y, int Right, int Bottom) Bounds(IEnumerable<OfficialWardrobeLibrary.Frame> frames) =>
        (frames.Min(f => f.X), frames.Min(f => f.Y),
         frames.Max(f => f.X + f.Width), frames.Max(f => f.Y + f.Height));

    /// <summary>
    /// Straight-alpha counterpart of PaintPremultiplied, with the same fitting precondition.
    /// </summary>
    internal static void Paint(byte[] output, int width, int x, int y,
        OfficialWardrobeLibrary.Frame frame)
    {
        for (int row = 0; row < frame.Height; row++)
            for (int col = 0; col < frame.Width; col++)
            {
                int target = ((y + row) * width + x + col) * 4;
                int source = (row * frame.Width + col) * 4;
                Put(output, target, Over(Pixel(output, target), Pixel(frame.Pixels, source)));
            }
    }

    /// <summary>
    /// For each of count output frames, picks each layer's frame through MapFrame, sizes a canvas
    /// to their union and paints them in sequence order, so the first layer ends at the bottom. A
    /// count of 0 yields an empty array, and output frames carry no auxiliary data.
    /// </summary>
    static OfficialWardrobeLibrary.Frame[] MergeLayers(int count,
        IEnumerable<OfficialWardrobeLibrary.Frame[]> sources,
        bool premultiplied = false)
    {
        var layers = sources.ToArray();
        var result = new OfficialWardrobeLibrary.Frame[count];
        for (int fi = 0; fi < count; fi++)
        {
            var selected = layers.Select(layer => layer[MapFrame(count, layer.Length, fi)]).ToArray();
            var (left, top, right, bottom) = Bounds(selected);
            int width = right - left, height = bottom - top;
            var pixels = new byte[width * height * 4];
            // `Color.as`：子 MovieClip 按显示树顺序逐帧绘制
            foreach (var frame in selected)
                if (premultiplied) PaintPremultiplied(pixels, width, frame.X - left, frame.Y - top, frame);
                else Paint(pixels, width, frame.X - left, frame.Y - top, frame);
            result[fi] = new(left, top, width, height, pixels, []);
        }
        return result;
    }

    /// <summary>
    /// Loads every clip named by the recipe and merges them, first key at the bottom, into
    /// recipe.Count frames.
    /// </summary>
    OfficialWardrobeLibrary.Frame[] Colors(OfficialWardrobeLibrary.ColorRecipe recipe)
    {
        return MergeLayers(recipe.Count,
            recipe.Layers.Select(key => library.Load(key).Frames));
    }

    /// <summary>
    /// Renders one actor as indexed parts, optionally placed on a mount clip or a rider seat, and
    /// returns straight-alpha frames. With a seat, its pose, direction and sockets override the
    /// mount's; riderOnly drops the mount colour layer so a seat's rider can be stacked separately.
    /// </summary>
    OfficialWardrobeLibrary.Frame[] Actor(IReadOnlyDictionary<string, string> selection, string action, int direction,
        OfficialWardrobeLibrary.RideSeat? seat = null, bool riderOnly = false)
    {
        var data = library.Data;
        // The selection value "0" means no mount.
        var mount = selection["mount"] == "0" ? null : data.Mounts[selection["mount"]];
        var ride = mount?.Clips[action][direction];
        // Pose precedence: seat, then mount, then the library's pose for the action.
        string pose = seat?.Pose ?? mount?.Pose(action) ?? library.Pose(selection, action);
        int actorDirection = seat?.Direction ?? direction;
        var parts = library.Parts(selection, mount is null ? action : pose);
        bool mapped = library.UsesMapped(selection, mount is null ? action : pose, pose);
        // A seat with a Context takes its clips from the seat's own part table; otherwise each
        // part uses its clip for the actor's direction.
        var clips = parts.Select(s => library.Load(
            seat is not null && seat.Context != ""
                ? library.SeatParts(seat, mapped)[s.Id]
                : library.PartDirections(s, mapped, pose)[actorDirection])).ToArray();
        var color = ride is null ? null
            : new OfficialWardrobeLibrary.Clip(2, MountColors(selection, action, direction, ride));
        var depth = ride is null ? null : library.Load(ride.Depth);
        // Mounted actors follow the mount colour clip's length; otherwise the first part clip's
        // length, and every other part is resampled through MapFrame.
        int count = color?.Frames.Length ?? clips[0].Frames.Length;
        var result = new OfficialWardrobeLibrary.Frame[count];
        // Combined palette with 256 slots per part, so a fragment index part*256 + p selects
        // part's palette entry p, stored from the part's Offset onward.
        var colors = new int[(parts.Length + 1) * 256][];
        for (int i = 0; i < parts.Length; i++)
            for (int j = 0; j < parts[i].Palette.Length; j++)
                colors[i * 256 + parts[i].Offset + j] = parts[i].Palette[j];
        for (int fi = 0; fi < count; fi++)
        {
            // Socket is (x offset, y offset, depth bias); seat sockets are indexed by the output
            // frame directly, which is why RiderStatus requires their count to match.
            var socket = seat?.EmbeddedPlacement ?? false ? new[] { 0, 0, 0 }
                : seat is not null ? seat.Sockets[fi]
                : ride is null ? new[] { 0, 0, 0 } : ride.Sockets[MapFrame(count, ride.Sockets.Length, fi)];
            var frames = clips.Select(c => c.Frames[MapFrame(count, c.Frames.Length, fi)]).ToArray();
            var selected = frames.Select(f =>
                f with { X = f.X + socket[0], Y = f.Y + socket[1] }).ToList();
            var c1 = riderOnly ? null : color?.Frames[fi];
            var d = depth is null ? null : depth.Frames[MapFrame(count, depth.Frames.Length, fi)];
            // The mount colour frame is added only so the canvas bounds cover it; it is painted
            // later.
            if (c1 is not null) selected.Add(c1);
            var (left, top, right, bottom) = Bounds(selected);
            int width = right - left, height = bottom - top;
            var backs = new Pair[width * height];
            var fronts = new Pair[width * height];
            for (int part = 0; part < frames.Length; part++)
            {
                var frame = frames[part];
                // Body parts go to backs and all other parts to fronts, so the two sets are
                // clipped against each other later.
                var output = parts[part].Body ? backs : fronts;
                int x = 0;
                for (int f = 0; f < frame.Width * frame.Height; f++)
                {
                    // Each source pixel is byte 0 palette index, bytes 1-2 big-endian depth, and
                    // byte 3 alpha, whose bit 7 means a (palette index, alpha) pair follows in
                    // Auxiliary.
                    int o = f * 4, paletteIndex = frame.Pixels[o], alpha = frame.Pixels[o + 3];
                    int depthValue = frame.Pixels[o + 1] << 8 | frame.Pixels[o + 2];
                    int target = (frame.Y + socket[1] + f / frame.Width - top) * width
                        + frame.X + socket[0] + f % frame.Width - left;
                    var p2 = Insert(output[target], new(part * 256 + paletteIndex, alpha & 127, depthValue));
                    if ((alpha & 128) != 0)
                    {
                        // The auxiliary fragment gets depth+1, wrapped to 16 bits, so it sorts
                        // just above its base; x walks Auxiliary two bytes per flagged pixel.
                        p2 = Insert(p2, new(part * 256 + frame.Auxiliary[x], frame.Auxiliary[x + 1], depthValue + 1 & 0xFFFF));
                        x += 2;
                    }
                    output[target] = p2;
                }
            }
            // 官方坐骑用 pose 的 Depth 作为 hideBody 界限；普通角色/武器也使用
            // 角色深度图裁穿戴物（如头盔）
            var pixels = new byte[width * height * 4];
            for (int p = 0; p < backs.Length; p++)
            {
                // Each body fragment fades garment fragments below it by its own alpha; the front
                // body fragment is checked after the back one.
                if (_bodyMask && backs[p].Back.Alpha != 0) fronts[p] = Clip(fronts[p], backs[p].Back.Depth, backs[p].Back.Alpha);
                if (_bodyMask && backs[p].Front.Alpha != 0) fronts[p] = Clip(fronts[p], backs[p].Front.Depth, backs[p].Front.Alpha);
                if (d is not null)
                {
                    int px = p % width + left - d.X, py = p / width + top - d.Y;
                    if (px >= 0 && py >= 0 && px < d.Width && py < d.Height)
                    {
                        // Kind 3 depth maps store 2 bytes per pixel as a little-endian depth with
                        // full mask 31; other kinds store 4 bytes with a big-endian depth in bytes
                        // 1-2 and the mask in the low 5 bits of byte 3.
                        int o = (py * d.Width + px) * (depth!.Kind == 3 ? 2 : 4), v, a;
                        if (depth.Kind == 3)
                            (v, a) = (d.Pixels[o] | d.Pixels[o + 1] << 8, 31);
                        else
                            (v, a) = (d.Pixels[o + 1] << 8 | d.Pixels[o + 2], d.Pixels[o + 3] & 31);
                        // A zero depth value means the mount does not occlude this pixel.
                        if (v != 0)
                        {
                            backs[p] = Clip(backs[p], v, a, socket[2]);
                            fronts[p] = Clip(fronts[p], v, a, socket[2]);
                        }
                    }
                }
                // Body pixels are shaded and laid under the shaded garment pixels.
                Put(pixels, p * 4, Over(Shade(backs[p], colors), Shade(fronts[p], colors)));
            }
            if (c1 is not null)
            {
                var layer = new byte[pixels.Length];
                Paint(layer, width, c1.X - left, c1.Y - top, c1);
                // The mount colour is painted on its own canvas and placed under the actor pixels.
                for (int i = 0; i < pixels.Length; i += 4) Put(pixels, i, Over(Pixel(layer, i), Pixel(pixels, i)));
            }
            result[fi] = new(left, top, width, height, pixels, []);
        }
        return result;
    }

    /// <summary>
    /// Returns "" when the mount clip, seat sockets and every part's pose clip exist, or else the
    /// first problem found, in check order: mount depth, seat status, socket data, missing part
    /// names.
    /// </summary>
    string RiderStatus(IReadOnlyDictionary<string, string> selection, string action, int direction,
        OfficialWardrobeLibrary.RideSeat? seat, int count)
    {
        var mount = library.Data.Mounts[selection["mount"]];
        var ride = mount.Clips[action][direction];
        if (ride.Depth == "") return "缺少本体深度";
        if (seat != null && seat.Status != "ready") return seat.Status;
        if ((seat == null && ride.Sockets.Length == 0)
            || (seat != null && seat.Sockets.Length != count)) return "挂点逐帧数据未就绪";
        string pose = seat?.Pose ?? mount.Pose(action);
        int actorDirection = seat?.Direction ?? direction;
        var parts = library.Parts(selection, pose);
        bool mapped = library.UsesMapped(selection, pose, pose);
        var missing = parts.Where(p => seat != null && seat.Context != ""
            ? !library.SeatParts(seat, mapped).ContainsKey(p.Id)
            : !library.PartDirections(p, mapped, pose).ContainsKey(actorDirection))
            .Select(p => p.Name).ToArray();
        return missing.Length != 0 ? "缺少人物姿态：" + string.Join("、", missing) : "";
    }

    /// <summary>
    /// Base frames stay at the bottom and each attachment clip is resampled to their length and
    /// painted above.
    /// </summary>
    OfficialWardrobeLibrary.Frame[] AddMountAttachments(OfficialWardrobeLibrary.Frame[] baseFrames, string[] keys)
    {
        // 官方 `UrShip.create()` 会把坐骑 back2 附属物加入绑定图像的末尾，save.html 在 ship/hang 插入时不移除；
        // `changeAction` 因此一直保留。它位于船身、本体和 hang2 之后，先画入图像会被后续图层盖住。
        return keys.Length == 0 ? baseFrames
            : MergeLayers(baseFrames.Length, keys.Select(key => library.Load(key).Frames)
                .Prepend(baseFrames));
    }

    /// <summary>
    /// Builds the mount body from a colour recipe or a single clip plus back attachments. Source
    /// layers that are not above the rider are then interleaved by Node and Order, with the body
    /// inserted at (MainNode, 0). OrderBy is stable, so a back layer at that same node with Order 0
    /// still ends below the body.
    /// </summary>
    OfficialWardrobeLibrary.Frame[] MountColors(IReadOnlyDictionary<string, string> selection, string action,
        int direction, OfficialWardrobeLibrary.RideClip ride)
    {
        var mount = AddMountAttachments(
            ride.Colors is null ? library.Load(ride.Color).Frames : Colors(ride.Colors),
            ride.BackAttachments);
        var source = library.SourceMountLayers(selection["mount"], action, direction);
        var back = source.Layers.Where(l => !l.AboveRider).ToArray();
        if (back.Length == 0) return mount;
        // WuxiaMount 自号小于 0 的对象插在 hang 前，非负附属物在 hang 后。
        return MergeLayers(mount.Length, back.Select(layer => (layer.Node, layer.Order, layer.Frames))
            .Append((Node: source.MainNode, Order: 0, Frames: mount))
            .OrderBy(layer => layer.Node).ThenBy(layer => layer.Order).Select(layer => layer.Frames));
    }

    /// <summary>
    /// Without a seat table, one rider from the main selection is baked into the mount by Actor.
    /// With seats, each rider is rendered riderOnly and stacked over the mount frame per frame.
    /// Failures are collected in LastStatus while the other seats are still drawn.
    /// </summary>
    OfficialWardrobeLibrary.Frame[] Mounted(IReadOnlyDictionary<string, string> selection, string action, int direction,
        IReadOnlyList<RiderSelection>? riders)
    {
        string mountId = selection["mount"];
        var ride = library.Data.Mounts[mountId].Clips[action][direction];
        var mount = MountColors(selection, action, direction, ride);
        if (ride.Seats is null)
        {
            LastStatus = RiderStatus(selection, action, direction, null, mount.Length);
            // On a rider error only the mount is returned, without an actor.
            if (LastStatus != "") return AddMountAttachments(mount, ride.FrontAttachments);
            LastRenderedSeats = 1;
            return AddMountAttachments(Actor(selection, action, direction), ride.FrontAttachments);
        }
        if (ride.Seats.Length == 0)
        {
            LastStatus = ride.Status == "ready" ? "骑手数据未就绪" : ride.Status;
            return AddMountAttachments(mount, ride.FrontAttachments);
        }
        // By default every seat gets a rider built from this library and selection.
        riders ??= ride.Seats.Select(s => new RiderSelection(library, selection, s.Index)).ToArray();
        var actors = new Dictionary<int, OfficialWardrobeLibrary.Frame[]>();
        var errors = new List<string>();
        if (ride.MissingAttachments.Length != 0)
            errors.Add("缺少祥瑞附件：" + string.Join("、", ride.MissingAttachments));
        foreach (var rider in riders)
        {
            var riderSelection = new Dictionary<string, string>(rider.Selection) { ["mount"] = mountId };
            if (!rider.Library.Data.Mounts.TryGetValue(mountId, out var riderMount)
                || !riderMount.Clips.TryGetValue(action, out var riderClips)
                || !riderClips.TryGetValue(direction, out var riderRide))
            { errors.Add($"座位{rider.Seat + 1}：缺少角色骑乘数据"); continue; }
            var seat = riderRide.Seats?.SingleOrDefault(s => s.Index == rider.Seat);
            if (seat is null) { errors.Add($"座位{rider.Seat + 1}：缺少挂点数据"); continue; }
            // Riders from another library need their own composer, whose body mask is always on.
            var composer = ReferenceEquals(rider.Library, library) ? this : new OfficialWardrobeComposer(rider.Library);
            var status = composer.RiderStatus(riderSelection, action, direction, seat, mount.Length);
            if (status != "") { errors.Add($"座位{rider.Seat + 1}：{status}"); continue; }
            // A seat listed twice makes Dictionary.Add throw.
            actors.Add(rider.Seat, composer.Actor(riderSelection, action, direction, seat, true));
        }
        LastRenderedSeats = actors.Count;
        LastStatus = string.Join("；", errors);
        if (actors.Count == 0) return AddMountAttachments(mount, ride.FrontAttachments);
        var result = new OfficialWardrobeLibrary.Frame[mount.Length];
        for (int fi = 0; fi < result.Length; fi++)
        {
            // 官服 TrunkShip.changeView 只按 Z 轴整体加骑手图像，不应用骑手自身旋转。
            var layers = new List<OfficialWardrobeLibrary.Frame> { mount[fi] };
            // A precomputed draw order is used only when it covers every mount frame; otherwise
            // drawn seats are sorted by socket depth, largest first, with ties kept in seat list
            // order.
            int[] sortedOrder = ride.DrawOrder.Length == mount.Length
                ? ride.DrawOrder[fi]
                : [.. ride.Seats.Where(seat => actors.ContainsKey(seat.Index))
                    .OrderByDescending(seat => seat.Sockets[fi][2])
                    .Select(seat => seat.Index)];
            foreach (int index in sortedOrder)
                if (actors.TryGetValue(index, out var rider)) layers.Add(rider[fi]);
            // `UrPlayer.changeView` 的可见列表按座位号正序；叠加 `TrunkShip.as` 的
            // `zIndex - depth` 正序排序：深度更大的骑手在前，同 depth 时座位号小的更靠前。
            var (left, top, right, bottom) = Bounds(layers);
            int width = right - left, height = bottom - top;
            var pixels = new byte[width * height * 4];
            // The mount is painted first and riders follow in sortedOrder, so the first seat in
            // that order is lowest.
            foreach (var layer in layers) Paint(pixels, width, layer.X - left, layer.Y - top, layer);
            result[fi] = new(left, top, width, height, pixels, []);
        }
        return AddMountAttachments(result, ride.FrontAttachments);
    }

    /// <summary>
    /// A seat number counted from 0, shown as seat+1 in messages.
    /// </summary>
    public sealed record RiderSelection(OfficialWardrobeLibrary Library,
        IReadOnlyDictionary<string, string> Selection, int Seat);
    /// <summary>
    /// Same decoding, palette layout and body clipping as Actor, without sockets, mounts or depth
    /// maps; clip lengths are resampled to the first clip's frame count.
    /// </summary>
    public static OfficialWardrobeLibrary.Frame[] ComposeIndexedParts(
        OfficialWardrobeLibrary.Part[] specs, OfficialWardrobeLibrary.Clip[] clips)
    {
        int count = clips[0].Frames.Length;
        var result = new OfficialWardrobeLibrary.Frame[count];
        var colors = new int[specs.Length * 256][];
        for (int i = 0; i < specs.Length; i++)
            for (int j = 0; j < specs[i].Palette.Length; j++)
                colors[i * 256 + specs[i].Offset + j] = specs[i].Palette[j];
        for (int fi = 0; fi < count; fi++)
        {
            var frames = clips.Select((clip, index) =>
                clip.Frames[MapFrame(count, clip.Frames.Length, fi)]).ToArray();
            var (left, top, right, bottom) = Bounds(frames);
            int width = right - left, height = bottom - top;
            var backs = new Pair[width * height];
            var fronts = new Pair[width * height];
            for (int part = 0; part < frames.Length; part++)
            {
                var frame = frames[part];
                var output = specs[part].Body ? backs : fronts;
                int x = 0;
                for (int i = 0; i < frame.Width * frame.Height; i++)
                {
                    int o = i * 4, paletteIndex = frame.Pixels[o], alpha = frame.Pixels[o + 3];
                    int depth = frame.Pixels[o + 1] << 8 | frame.Pixels[o + 2];
                    int target = (frame.Y + i / frame.Width - top) * width
                        + frame.X + i % frame.Width - left;
                    var p = Insert(output[target], new(part * 256 + paletteIndex, alpha & 127, depth));
                    if ((alpha & 128) != 0)
                    {
                        p = Insert(p, new(part * 256 + frame.Auxiliary[x], frame.Auxiliary[x + 1], depth + 1 & 0xFFFF));
                        x += 2;
                    }
                    output[target] = p;
                }
            }
            var pixels = new byte[width * height * 4];
            for (int i = 0; i < backs.Length; i++)
            {
                if (backs[i].Back.Alpha != 0) fronts[i] = Clip(fronts[i], backs[i].Back.Depth, backs[i].Back.Alpha);
                if (backs[i].Front.Alpha != 0) fronts[i] = Clip(fronts[i], backs[i].Front.Depth, backs[i].Front.Alpha);
                Put(pixels, i * 4, Over(Shade(backs[i], colors), Shade(fronts[i], colors)));
            }
            result[fi] = new(left, top, width, height, pixels, []);
        }
        return result;
    }

    /// <summary>染色前基础装备的原始缩略图。官方相机按当前影片原图计算，不烤蓝紫染色。</summary>
    public OfficialWardrobeLibrary.Frame? Thumbnail(OfficialWardrobeLibrary.Item item)
    {
        // An explicit thumbnail clip wins and its first frame is returned.
        if (item.Thumbnail != "") return library.Load(item.Thumbnail).Frames[0];
        if (item.Status != "ready" && item.Status != "partial") return null;
        if (item.Slot == "mount")
        {
            var mount = library.Data.Mounts[item.Id];
            // Prefers the "stand" clip when it has directions, otherwise the first clip with any,
            // then its lowest direction key; the thumbnail shows the mount alone, with its
            // above-rider layers on top.
            var standing = mount.Clips.OrderByDescending(pair => pair.Key == "stand")
                .First(pair => pair.Value.Count > 0);
            var direction = standing.Value.OrderBy(pair => pair.Key).First();
            var selection = library.DefaultSelection();
            selection["mount"] = item.Id;
            var deck = AddMountAttachments(MountColors(selection, standing.Key, direction.Key, direction.Value),
                direction.Value.FrontAttachments);
            var source = library.SourceMountLayers(item.Id, standing.Key, direction.Key);
            return MergeLayers(deck.Length, source.Layers.Where(layer => layer.AboveRider)
                .Select(layer => layer.Frames).Prepend(deck))[0];
        }
        var selection2 = library.DefaultSelection();
        selection2[item.Slot] = item.Id;
        string pose = library.Pose(selection2, "stand");
        var part = library.Data.Parts[library.GarmentPart(item.Id, pose, false)];
        // Mapped clips are used unless the role is listed in the body mapping's AlwaysRoles.
        var clips = library.UsesMapped(selection2, "stand", pose)
            && library.Data.BodyMapping?.AlwaysRoles.Contains(library.Data.Id) != true
            ? part.MappedClips : part.Clips;
        if (clips.Count == 0) return null;
        var sourceFrame = library.Load(clips.OrderByDescending(pair => pair.Key == "stand")
            .SelectMany(pair => pair.Value.Values).First()).Frames[0];
        // A single part needs only one 256-entry palette block, so fragment indexes carry no part
        // offset.
        var colors = new int[256][];
        for (int i = 0; i < part.Palette.Length; i++) colors[part.Offset + i] = part.Palette[i];
        var pixels = new byte[sourceFrame.Pixels.Length];
        int aux = 0;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            int paletteIndex = sourceFrame.Pixels[i], alpha = sourceFrame.Pixels[i + 3],
                depth = sourceFrame.Pixels[i + 1] << 8 | sourceFrame.Pixels[i + 2];
            // Each pixel is shaded from its own fragment plus any auxiliary fragment, with no
            // clipping against other parts.
            var pair = Insert(default, new(paletteIndex, alpha & 127, depth));
            if ((alpha & 128) != 0)
            {
                pair = Insert(pair, new(sourceFrame.Auxiliary[aux], sourceFrame.Auxiliary[aux + 1], depth + 1 & 0xFFFF));
                aux += 2;
            }
            Put(pixels, i, Shade(pair, colors));
        }
        return sourceFrame with { Pixels = pixels, Auxiliary = [] };
    }

    /// <summary>
    /// Flattens every layer in straight alpha at the last layer's frame count.
    /// </summary>
    public OfficialWardrobeLibrary.Frame[] RenderMerged(IReadOnlyDictionary<string, string> selection, string action, int direction)
    {
        var layers = Render(selection, action, direction);
        return MergeLayers(layers.Last().Length, layers);
    }

    public OfficialWardrobeLibrary.Frame[][] Render(IReadOnlyDictionary<string, string> selection,
        string action, int direction, IReadOnlyList<RiderSelection>? riders = null)
    {
        // Resets status and seat count so nothing from the previous call leaks into this one.
        LastStatus = "";
        LastRenderedSeats = 0;
        // 光环和足迹不属于官服坐骑 back1/ride/hang，固定位于角色图层之下。
        var result = new List<OfficialWardrobeLibrary.Frame[]>();
        foreach (string key in new[] { "aura", "footprint" })
        {
            // Aura is always drawn when selected; footprint only during "walk".
            if (selection[key] == "0" || key == "footprint" && action != "walk") continue;
            string id = selection[key];
            var directions = library.Data.Effects[id];
            // The direction is taken modulo the effect's direction count, so effects with fewer
            // directions wrap around.
            var frames = library.Load(directions[direction % directions.Count]).Frames;
            if (library.Data.EffectOffsets.TryGetValue(id, out var offset))
                frames = [.. frames.Select(f => f with { X = f.X + offset[0], Y = f.Y + offset[1] })];
            result.Add(frames);
        }
        MainLayerIndex = result.Count;
        // The main layer is the mounted composition, a classic weapon colour recipe, or a plain
        // actor.
        result.Add(selection["mount"] != "0" ? Mounted(selection, action, direction, riders)
            : library.IsClassic(selection) ? Colors(library.Data.Classic[selection["weapon"]][action][direction])
            : Actor(selection, action, direction));
        if (selection["mount"] != "0")
        {
            // 官方挂点更高的附属物位于骑手之上，如“合击令·印”坐骑。
            var source = library.SourceMountLayers(selection["mount"], action, direction);
            // Above-rider layers are resampled to the main layer's frame count.
            int count = result.Last().Length;
            foreach (var part in source.Layers.Where(l => l.AboveRider))
                result.Add([.. Enumerable.Range(0, count)
                    .Select(i => part.Frames[MapFrame(count, part.Frames.Length, i)])]);
            if (source.Missing.Length != 0)
                LastStatus = string.Join("；", new[] { LastStatus }.Where(s => s != "").Concat(source.Missing));
        }
        // Only mounted renders are logged.
        if (selection["mount"] != "0")
            GameLog.I($"[WardrobeComposer] character={library.Data.Id} mount={selection["mount"]} action={action} direction={direction} riders={LastRenderedSeats} status={LastStatus}");
        return [.. result];
    }
}
