/*
 * Turns a scene sample into one premultiplied RGBA frame for a single root. Render reads the
 * sample from JSON, and RenderComponentRoot reads the same per-node data from a prepared struct
 * array. Each visible node in draw order becomes either a palette-shaded composition built from
 * indexed-depth parts (ComposeCore, ComposeFrameCore) or a single sprite frame (SpriteCore). The
 * node is then moved to its world position, optionally mirrored, faded by its alpha and painted
 * into a shared bounding box by MergeRenderedFrames. Decoded sources, palette variants and
 * composed frames are cached either in local dictionaries or through injected delegates, which
 * take precedence when set.
 */
using System.Text.Json;
using System.IO.Compression;
using System.Text;
using System.Net.Http;
using System.Collections.Concurrent;
public partial class WasReader
{
    private sealed partial class AssemblyPlanDecoder
    {
        /// <summary>
        /// Shared zero-size result returned whenever nothing visible is left to draw; callers see
        /// Width and Height of 0.
        /// </summary>
        private static readonly OfficialWardrobeLibrary.Frame EmptyFrame = new(0, 0, 0, 0, [], []);
        /// <summary>
        /// Shared 256-entry blend table, one slot per palette index, with every entry 0; used for
        /// struct-based nodes that carry no per-index blend kinds.
        /// </summary>
        private static readonly int[] EmptyBlendModes = new int[256];
        /// <summary>
        /// Nodes are looked up by Id, but only the ids in DrawOrder are drawn, in that order, so
        /// later entries paint over earlier ones. A node is skipped when it belongs to another
        /// root, is hidden, or has neither a composition nor a string SourceId. Its world offset is
        /// the sum of Position along the ParentId chain. For example, a node at (3,4) under a root
        /// at (10,20) lands at (13,24), minus its ImageAnchor. Masked nodes and unknown mask
        /// anchors throw instead of being drawn unmasked.
        /// </summary>
        internal OfficialWardrobeLibrary.Frame Render(JsonElement sample, int rootId)
        {
            if (sample.GetProperty("SceneMaskAnchor").GetString() is not ("none" or "owner"))
                throw new NotSupportedException("rule_unimplemented: 未知采样遮挡锚点");
            Dictionary<int, JsonElement> naturalNodes = sample.GetProperty("Nodes").EnumerateArray().ToDictionary(n => n.GetProperty("Id").GetInt32());
            List<OfficialWardrobeLibrary.Frame> frames = [];
            foreach (int entityId in sample.GetProperty("DrawOrder").EnumerateArray().Select(element => element.GetInt32()))
            {
                JsonElement state = naturalNodes[entityId];
                if (state.GetProperty("RootId").GetInt32() != rootId || !state.GetProperty("Visible").GetBoolean()) continue;
                if (state.GetProperty("MaskEntityId").ValueKind != JsonValueKind.Null)
                    throw new NotSupportedException("rule_unimplemented: 原生节点遮罩关系");
                // A non-string PaletteId, such as null, means the sprite keeps its own colors.
                string? paletteId = state.GetProperty("PaletteId").ValueKind == JsonValueKind.String ? state.GetProperty("PaletteId").GetString() : null;
                int direction = state.GetProperty("Direction").GetInt32();
                int frameIndex = state.GetProperty("Frame").GetInt32();
                OfficialWardrobeLibrary.Frame frame;
                if (state.GetProperty("CompositionId").ValueKind == JsonValueKind.Number)
                {
                    int compositionId = state.GetProperty("CompositionId").GetInt32();
                    JsonElement rf = state.GetProperty("ResourceFrames");
                    int[] resourceFrames = new int[rf.GetArrayLength()];
                    int part = 0;
                    foreach (var frameElement in rf.EnumerateArray()) resourceFrames[part++] = frameElement.GetInt32();
                    JsonElement socket = state.GetProperty("CompositionSocket");
                    // The raw JSON texts of the frame list and socket become part of the
                    // composition cache key, so equal texts reuse one composed frame.
                    frame = ComposeCore(compositions[compositionId], compositionId, direction, resourceFrames,
                        socket[0].GetInt32(), socket[1].GetInt32(), socket[2].GetInt32(), paletteId, rf.GetRawText(), socket.GetRawText());
                }
                else
                {
                    if (state.GetProperty("SourceId").ValueKind != JsonValueKind.String) continue;
                    frame = SpriteCore(state.GetProperty("SourceId").GetString()!, direction, frameIndex, paletteId,
                        state.GetProperty("PaletteOperations"), () => BlendModes(state));
                }
                double worldX = 0, worldY = 0;
                // Walks from the node up to its top ancestor; the loop ends when ParentId is JSON
                // null, and a missing parent id would throw from the dictionary lookup.
                for (int? parent = entityId; parent != null; parent = naturalNodes[parent.Value].GetProperty("ParentId").ValueKind == JsonValueKind.Null ? null : naturalNodes[parent.Value].GetProperty("ParentId").GetInt32())
                {
                    JsonElement p = naturalNodes[parent.Value].GetProperty("Position");
                    worldX += p[0].GetDouble();
                    worldY += p[1].GetDouble();
                }
                // Position is summed before this check, but empty frames are dropped so they
                // cannot widen the merged bounding box.
                if (frame.Width == 0 || frame.Height == 0) continue;
                if (state.TryGetProperty("MirrorX", out var mirrorX) && mirrorX.GetBoolean())
                    frame = MirrorFrameHorizontally(frame);
                frame = ApplyAlpha(frame, state.GetProperty("Alpha").GetDouble());
                JsonElement anchor = state.GetProperty("ImageAnchor");
                // Fractional world positions are truncated toward zero by the int cast.
                frames.Add(frame with { X = frame.X + (int)worldX - anchor[0].GetInt32(), Y = frame.Y + (int)worldY - anchor[1].GetInt32() });
            }
            return MergeRenderedFrames(frames);
        }

        /// <summary>
        /// Same pipeline as Render, over structs indexed directly by entity id. A negative
        /// CompositionId selects the sprite path, a negative ParentId ends the parent walk, and
        /// sprites get the all-zero blend table instead of per-node blend kinds. Elements are
        /// accessed by ref, so the loop reads them in place.
        /// </summary>
        internal OfficialWardrobeLibrary.Frame RenderComponentRoot(string maskAnchor, ComponentRenderNode[] states, int[] drawOrder, int rootId)
        {
            if (maskAnchor is not ("none" or "owner"))
                throw new NotSupportedException("rule_unimplemented: 未知采样遮挡锚点");
            List<OfficialWardrobeLibrary.Frame> frames = [];
            foreach (int entityId in drawOrder)
            {
                ref var state = ref states[entityId];
                if (state.RootId != rootId || !state.Visible) continue;
                OfficialWardrobeLibrary.Frame frame;
                if (state.CompositionId >= 0)
                    frame = ComposeCore(compositions[state.CompositionId], state.CompositionId, state.Direction, state.ResourceFrames,
                        state.SocketX, state.SocketY, state.SocketZ, state.PaletteId, state.ResourceFramesKey, state.SocketKey);
                else
                {
                    if (state.SourceId == null) continue;
                    frame = SpriteCore(state.SourceId, state.Direction, state.Frame, state.PaletteId,
                        state.PaletteOperations, () => EmptyBlendModes);
                }
                double worldX = 0, worldY = 0;
                for (int parent = entityId; parent >= 0; parent = states[parent].ParentId)
                {
                    ref var current = ref states[parent];
                    worldX += current.PosX;
                    worldY += current.PosY;
                }
                if (frame.Width == 0 || frame.Height == 0) continue;
                if (state.MirrorX) frame = MirrorFrameHorizontally(frame);
                frame = ApplyAlpha(frame, state.Alpha);
                frames.Add(frame with { X = frame.X + (int)worldX - state.AnchorX, Y = frame.Y + (int)worldY - state.AnchorY });
            }
            return MergeRenderedFrames(frames);
        }
        /// <summary>
        /// Reverses each row of 4-byte pixels and reflects the origin about x = 0. For example, X =
        /// -10 and width 30 cover -10..20; the mirror covers -20..10, so the new X is -(30 + -10) =
        /// -20. Auxiliary data is not carried over.
        /// </summary>
        internal static OfficialWardrobeLibrary.Frame MirrorFrameHorizontally(OfficialWardrobeLibrary.Frame frame)
        {
            int width = frame.Width, height = frame.Height;
            if (width == 0 || height == 0) return frame;
            byte[] src = frame.Pixels, mirrored = new byte[src.Length];
            int stride = width * 4;
            for (int y = 0; y < height; y++)
            {
                int row = y * stride;
                for (int x = 0; x < width; x++)
                {
                    int srcPx = row + x * 4, dstPx = row + (width - 1 - x) * 4;
                    mirrored[dstPx] = src[srcPx];
                    mirrored[dstPx + 1] = src[srcPx + 1];
                    mirrored[dstPx + 2] = src[srcPx + 2];
                    mirrored[dstPx + 3] = src[srcPx + 3];
                }
            }
            return new OfficialWardrobeLibrary.Frame(-(width + frame.X), frame.Y, width, height, mirrored, []);
        }
        /// <summary>
        /// Scales all four bytes of every pixel, which fits premultiplied data, by alpha on a 0 to
        /// 255 scale. Inside 0 to 255 a lookup table is built once, then applied per byte: with
        /// alpha 128, a byte of 100 becomes (byte)(100 * 128 / 255.0) = 50. Outside that range each
        /// byte is computed directly. The pixels are cloned first, so the input frame stays
        /// unchanged.
        /// </summary>
        private static OfficialWardrobeLibrary.Frame ApplyAlpha(
            OfficialWardrobeLibrary.Frame frame,
            double alpha)
        {
            // Full opacity returns the same instance with no copy.
            if (alpha == 255) return frame;
            var pixels = (byte[])frame.Pixels.Clone();
            if (alpha is >= 0 and < 256)
            {
                Span<byte> ratios = stackalloc byte[256];
                for (int i = 1; i < 256; i++) ratios[i] = (byte)(i * alpha / 255.0);
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = ratios[pixels[i]];
            }
            else for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)(pixels[i] * alpha / 255);
            return frame with { Pixels = pixels };
        }
        /// <summary>
        /// With two or more frames, the output spans the union of all frame rectangles. For
        /// example, frames at X = -5 and X = 2, each 10 wide, give left = -5 and right = max(5, 12)
        /// = 12, so width = 17. Frames are painted in list order, which is draw order. The checked
        /// multiply throws OverflowException rather than allocating a wrapped size.
        /// </summary>
        private OfficialWardrobeLibrary.Frame MergeRenderedFrames(List<OfficialWardrobeLibrary.Frame> frames)
        {
            if (frames.Count == 0) return EmptyFrame;
            // A single frame is returned as is, keeping its own origin and paint results.
            if (frames.Count == 1) return frames[0];
            int left = frames.Min(f => f.X), top = frames.Min(f => f.Y);
            int width = frames.Max(f => f.X + f.Width) - left;
            int height = frames.Max(f => f.Y + f.Height) - top;
            byte[] output = new byte[checked(width * height * 4)];
            foreach (var frame in frames)
                if (nativeSceneBlend)
                    PaintComponentFrame(output, width, frame.X - left, frame.Y - top, frame);
                else OfficialWardrobeComposer.PaintPremultiplied(output, width, frame.X - left, frame.Y - top, frame);
            return new OfficialWardrobeLibrary.Frame(left, top, width, height, output, []);
        }
        internal void SetPalette(string id, int[][] colors) => palettes[id] = colors;
        /// <summary>
        /// Source bytes are cached by hash after the first read, from readSource when set and from
        /// the asset library otherwise.
        /// </summary>
        private byte[] Raw(string sha) => bytes.TryGetValue(sha, out byte[]? b) ? b : bytes[sha] = readSource == null ? OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(sha)) : readSource(sha);
        /// <summary>
        /// A sharedSource delegate bypasses the local sources dictionary entirely; otherwise the
        /// clip is decoded once with no palette override.
        /// </summary>
        private SpriteClip Source(string sha) => sharedSource != null ? sharedSource(sha) : sources.TryGetValue(sha, out SpriteClip? c) ? c : sources[sha] = DecodeSourceClip(Raw(sha), sha, null, null, preservePremultiplied);
        /// <summary>
        /// Frames are stored direction-major. With 8 frames per direction, direction 2 and frame 3
        /// read entry 2 * 8 + 3 = 19.
        /// </summary>
        private SpriteFrame SourceFrame(string sha, int direction, int frame)
        {
            SpriteClip source = Source(sha);
            return source.Frames[direction * source.FramesPerDirection + frame];
        }
        /// <summary>
        /// An injected getCachedClip replaces the local dictionary, and a null result from it
        /// counts as a miss.
        /// </summary>
        private bool TryGetClip(string key, out SpriteClip clip)
        {
            if (getCachedClip != null) { clip = getCachedClip(key); return clip != null; }
            return sources.TryGetValue(key, out clip!);
        }
        /// <summary>
        /// The returned clip, which may come from the injected store rather than the argument, is
        /// the one callers must use. The local path uses Add, so saving an existing key throws.
        /// </summary>
        private SpriteClip SaveClip(string key, SpriteClip clip)
        {
            if (storeCachedClip != null) return storeCachedClip(key, clip);
            sources.Add(key, clip); storeSource?.Invoke(key, clip); touchSource?.Invoke(key); return clip;
        }
        /// <summary>
        /// Indexed-depth frames are shaded through the named palette and the blend table from
        /// getModes, which is called only on that path. RGBA frames may be replaced by a
        /// palette-operation variant or a palette variant. The result's origin is -KeyX, -KeyY,
        /// which puts the key point at 0,0, and its pixels are always premultiplied.
        /// </summary>
        private OfficialWardrobeLibrary.Frame SpriteCore(string sha, int direction, int index, string? paletteId,
            JsonElement operations, Func<int[]> getModes)
        {
            SpriteFrame src = SourceFrame(sha, direction, index);
            if (src.Format == SpritePixelFormat.IndexedDepth)
            {
                var composed = OfficialWardrobeComposer.ShadePremultiplied(Pairs(src, 0), src.Width,
                    palettes[paletteId!], getModes());
                return new OfficialWardrobeLibrary.Frame(-src.KeyX, -src.KeyY, src.Width, src.Height, composed, []);
            }
            if (src.Format != SpritePixelFormat.Rgba) throw new NotSupportedException("format_unsupported: 可见节点不是颜色图 " + sha);
            bool premultiplied = Source(sha).Premultiplied;
            // An ops variant decodes only the requested frame, so its key includes direction,
            // index and the raw operations text, and the clip is read at Frames[0].
            if (operations.ValueKind == JsonValueKind.Array && operations.GetArrayLength() > 0)
            {
                string variantKey = sha + "/ops/" + direction + "/" + index + "/" + operations.GetRawText();
                if (!TryGetClip(variantKey, out var variant))
                {
                    variant = DecodeSourceClipWithPaletteOperations(Raw(sha), operations, adaptivePaletteRanges, sha, oversaturated, preservePremultiplied, direction * Source(sha).FramesPerDirection + index);
                    variant = SaveClip(variantKey, variant);
                }
                else if (getCachedClip == null) touchSource?.Invoke(variantKey);
                src = variant.Frames[0];
                premultiplied = variant.Premultiplied;
            }
            else if (paletteId != null)
            {
                // A palette variant decodes the whole clip, so the key needs only hash and palette
                // id, and the frame is indexed like the source.
                string variantKey = sha + "/" + paletteId;
                if (!TryGetClip(variantKey, out var variant))
                {
                    // Packs each color with red in the low byte and alpha defaulting to 255, so
                    // [255, 0, 0] becomes 0xFF0000FF.
                    uint[] colors = palettes[paletteId].Select(c => (uint)(c[0] | c[1] << 8 | c[2] << 16 | (c.Length == 4 ? c[3] : 255) << 24)).ToArray();
                    uint[]? original = null;
                    if (ReadSourcePalette(Raw(sha)).Premultiplied)
                        original = PremultiplyTpPalette(colors);
                    variant = SaveClip(variantKey, DecodeSourceClip(Raw(sha), sha, colors, original, false));
                }
                else if (getCachedClip == null) touchSource?.Invoke(variantKey);
                src = variant.Frames[direction * variant.FramesPerDirection + index];
                premultiplied = variant.Premultiplied;
            }
            return new OfficialWardrobeLibrary.Frame(-src.KeyX, -src.KeyY, src.Width, src.Height, premultiplied ? src.Pixels : OfficialWardrobeComposer.PremultiplyPixels(src.Pixels), []);
        }
        /// <summary>
        /// PaletteKinds keys are palette indices written as decimal strings, and only the low 8
        /// bits of each value are kept. A non-numeric key makes int.Parse throw, and a key outside
        /// 0 to 255 throws on the array index.
        /// </summary>
        private static int[] BlendModes(JsonElement state)
        {
            var modes = new int[256];
            foreach (var pair in state.GetProperty("PaletteKinds").EnumerateObject()) modes[int.Parse(pair.Name)] = pair.Value.GetInt32() & 255;
            return modes;
        }
        /// <summary>
        /// Depth16 frames hold 2 little-endian bytes per pixel, and depth 0 means empty.
        /// IndexedDepth frames hold 4 bytes per pixel: index, depth high byte, depth low byte and a
        /// control byte. The offset is subtracted from the index with wraparound, so index 3 with
        /// offset 5 gives 254.
        /// </summary>
        private static OfficialWardrobeComposer.Pair[] Pairs(SpriteFrame frame, int offset)
        {
            var pairs = new OfficialWardrobeComposer.Pair[frame.Width * frame.Height];
            int depthIndex = 0;
            for (int i = 0; i < pairs.Length; i++)
            {
                if (frame.Format == SpritePixelFormat.Depth16)
                {
                    int depth16 = frame.Pixels[i * 2] | (frame.Pixels[i * 2 + 1] << 8);
                    pairs[i] = depth16 == 0 ? default : new(new(0, 31, depth16), default);
                    continue;
                }
                if (frame.Format != SpritePixelFormat.IndexedDepth)
                    throw new NotSupportedException("format_unsupported: 装配部件必须保留索引和深度");
                int p = i * 4;
                int control = frame.Pixels[p + 3];
                int depth = frame.Pixels[p + 1] << 8 | frame.Pixels[p + 2];
                var back = new OfficialWardrobeComposer.Fragment(frame.Pixels[p] - offset & 255, control & 127, depth);
                var front = default(OfficialWardrobeComposer.Fragment);
                // Front fragments come from Auxiliary, 2 bytes each, consumed in pixel order.
                // Their depth is one above the back depth and wraps 65535 to 0.
                if ((control & 128) != 0)
                {
                    front = new(frame.Auxiliary[depthIndex] - offset & 255, frame.Auxiliary[depthIndex + 1], depth + 1 & 65535);
                    depthIndex += 2;
                }
                pairs[i] = new(back, front);
            }
            return pairs;
        }
        /// <summary>
        /// Without a component cache, the frame is composed directly. Otherwise the key is built
        /// from the composition JSON minus its Id, so identical compositions under different ids
        /// share entries, plus direction, frame and socket texts, palette and specialClip. A null
        /// result from getComponentFrame falls through to composing and storing.
        /// </summary>
        private OfficialWardrobeLibrary.Frame ComposeCore(JsonElement composition, int compositionId, int direction, int[] resourceFrames,
            int sx, int sy, int sz, string? paletteId, string resourceFramesKey, string socketKey)
        {
            if (componentFrames == null && getComponentFrame == null)
                return ComposeFrameCore(composition, direction, resourceFrames, sx, sy, sz, paletteId);
            if (!compositionRecipes.TryGetValue(compositionId, out string? recipe))
            {
                // The serialized recipe is computed once per composition id and reused for every
                // later key.
                recipe = JsonSerializer.Serialize(composition.EnumerateObject().Where(field => field.Name != "Id").ToDictionary(field => field.Name, field => field.Value));
                compositionRecipes[compositionId] = recipe;
            }
            string key = recipe + "|" + direction + "|" + resourceFramesKey + "|" + socketKey + "|" + paletteId + "|" + specialClip;
            if (getComponentFrame != null)
            {
                var shared = getComponentFrame(key);
                if (shared != null) return shared;
            }
            else if (componentFrames!.TryGetValue(key, out var cached))
            {
                touchFrame(key, false);
                return cached;
            }
            var frame = ComposeFrameCore(composition, direction, resourceFrames, sx, sy, sz, paletteId);
            storeFrame(key, frame, false);
            touchFrame(key, false);
            ComponentComposeCount++;
            return frame;
        }
        private OfficialWardrobeLibrary.Frame ComposeFrameCore(JsonElement composition, int direction, int[] resourceFrames,
            int sx, int sy, int sz, string? paletteId)
        {
            // Placements for the direction are keyed by its decimal text. Each placement consumes
            // the next entry of resourceFrames, so the two must be in the same order and have
            // equal counts.
            JsonElement resolved = composition.GetProperty("Resolved").GetProperty(direction.ToString());
            JsonElement[] placements = resolved.EnumerateArray().ToArray();
            int partIndex = 0;
            var descriptors = placements.Select(item => {
                JsonElement spec = item.GetProperty("Spec");
                string sha = item.GetProperty("SourceId").GetString()!;
                Source(sha);
                int part = resourceFrames[partIndex++];
                // A part whose spec has an empty direct value always reads direction 0.
                return (spec, frame: SourceFrame(sha, string.IsNullOrEmpty(spec.GetProperty("direct").GetString()) ? 0 : direction, part),
                    blend: item.GetProperty("BlendMode").GetInt32());
            }).ToArray();
            if (nativeSceneBlend)
                descriptors = descriptors.Select(part => (part.spec, part.spec.GetProperty("visible").GetBoolean() ? RepairComponentDepth(part.frame) : part.frame, part.blend)).ToArray();
            // Visible parts are layered in placement order. Hidden parts are kept in descriptors
            // and used later only as clip masks.
            var parts = descriptors.Where(p => p.spec.GetProperty("visible").GetBoolean()).ToArray();
            var visibleParts = parts.Where(p => p.frame.Width > 0 && p.frame.Height > 0).ToArray();
            if (visibleParts.Length == 0) return EmptyFrame;
            // The bounding box uses only non-empty visible parts; zero-size parts still loop below
            // but decode no pixels.
            int minX = visibleParts.Min(p => -p.frame.KeyX), minY = visibleParts.Min(p => -p.frame.KeyY);
            int width = visibleParts.Max(p => p.frame.Width - p.frame.KeyX) - minX;
            int height = visibleParts.Max(p => p.frame.Height - p.frame.KeyY) - minY;
            var pairs = new OfficialWardrobeComposer.Pair[checked(width * height)];
            int offset = composition.GetProperty("IndexOffset").GetInt32();
            var fixedColors = new int[256];
            for (int layer = 0; layer < parts.Length; layer++)
            {
                var part = parts[layer];
                if (part.frame.Format != SpritePixelFormat.IndexedDepth)
                    throw new NotSupportedException("format_unsupported: 可见SPR1片元必须保留索引和深度");
                var decoded = Pairs(part.frame, offset);
                for (int i = 0; i < decoded.Length; i++)
                {
                    var pair = decoded[i];
                    // Every layer records its blend at the offset-adjusted index that Pairs gives and
                    // that is finally shaded.
                    fixedColors[pair.Back.Index & 255] = part.blend & 255;
                    // A front fragment exists only when bit 7 of the control byte is set. Without
                    // this check, an empty default front would mark index 0 with this part's
                    // blend.
                    if ((part.frame.Pixels[i * 4 + 3] & 128) != 0)
                        fixedColors[pair.Front.Index & 255] = part.blend & 255;
                    if (pair.Back.Alpha == 0 && pair.Front.Alpha == 0) continue;
                    // Maps a part pixel into the shared box. For example, column 0 with KeyX = 10
                    // and minX = -12 lands at px = 0 - 10 + 12 = 2.
                    int px = i % part.frame.Width - part.frame.KeyX - minX;
                    int py = i / part.frame.Width - part.frame.KeyY - minY;
                    int target = py * width + px;
                    // The first layer is copied directly, and later layers insert their back and
                    // then their front fragment into the existing pair.
                    if (layer == 0) pairs[target] = pair;
                    else pairs[target] = OfficialWardrobeComposer.Insert(
                        OfficialWardrobeComposer.Insert(pairs[target], pair.Back),
                        pair.Front);
                }
            }
            foreach (var removed in descriptors.Where(p => !p.spec.GetProperty("visible").GetBoolean()))
            {
                // A hidden part in context 0 is moved by the socket offset and depth only when the
                // composition has more than one context. Pixels that fall outside the box are
                // ignored.
                bool deferred = removed.spec.GetProperty("context").GetInt32() == 0 && composition.GetProperty("Contexts").GetArrayLength() > 1;
                var frame = removed.frame;
                var removedPairs = Pairs(frame, 0);
                for (int i = 0; i < removedPairs.Length; i++)
                {
                    var fragment = removedPairs[i].Back;
                    if (fragment.Alpha == 0) continue;
                    int px = i % frame.Width - frame.KeyX - (deferred ? sx : 0) - minX;
                    int py = i / frame.Width - frame.KeyY - (deferred ? sy : 0) - minY;
                    if (px >= 0 && py >= 0 && px < width && py < height)
                        pairs[py * width + px] = OfficialWardrobeComposer.Clip(
                            pairs[py * width + px], fragment.Depth, fragment.Alpha, deferred ? sz : 0, fixedColors, specialClip);
                }
            }
            int[][] colors = palettes[paletteId!];
            byte[] premultiplied = OfficialWardrobeComposer.ShadePremultiplied(pairs, width, colors,
                nativeSceneBlend ? new int[256] : fixedColors);
            // The origin adds the socket offset, so the whole composition shifts by sx, sy.
            return new OfficialWardrobeLibrary.Frame(minX + sx, minY + sy, width, height, premultiplied, []);
        }
    }
}
