/*
 * Produces one rendered frame per root for the current playback time, and pre-renders a spread of
 * frames ahead of time. Sample first advances the tracks and returns the previous layers when the
 * visual revision is unchanged. Otherwise it builds a cache key for each root and looks it up in
 * the shared frame store. Only when some key misses does it rebuild the render state of every node
 * and render the missing roots through the decoder. The fields lastLayers, lastRevision, rendered,
 * rootKeys and keysScratch carry state between calls, and keysScratch is filled before it is read
 * in the same call.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;

public partial class WasReader
{
    public sealed partial class ComponentPlayback
    {
        /// <summary>
        /// Holds a node's default values, used whenever the tracks give no override; Sockets,
        /// SocketKeys, MappedResourceFrames and MappedResourceFramesKeys are indexed by frame
        /// number.
        /// </summary>
        private sealed class StaticNode
        {
            public int Index;
            public string Id;
            public int RootId;
            public string Content;
            public string ParentIdStr;
            public string SourceId0;
            public bool Visible;
            public int SourceFrameCount;
            public int Direction;
            public bool MirrorX;
            public double Alpha;
            public double Sort;
            public double PosX;
            public double PosY;
            public int AnchorX;
            public int AnchorY;
            public bool HasComposition;
            public int[] SourcesFramesPerDirection;
            public (int X, int Y, int Z)[] Sockets;
            public string[] SocketKeys;
            public int[][] MappedResourceFrames;
            public string[] MappedResourceFramesKeys;
            public uint[] ParsedBaseColors;
        }
        private sealed record RootInfo(string Id, int RootId, int Z, bool Actor, string Dependencies, int[] MemberIndices);
        public sealed record Layer(string Id, int Z, bool Actor, OfficialWardrobeLibrary.Frame Frame);
        public sealed record Shadow(string Kind, OfficialWardrobeLibrary.Frame Frame, float X, float Y, float ScaleX, float ScaleY, float Alpha, bool Visible);

        /// <summary>
        /// Returns one Layer per entry of rootList, in rootList order; the Layer objects are reused
        /// when nothing changed, so callers may compare them by reference.
        /// </summary>
        public Layer[] Sample(double seconds)
        {
        var stage = Stopwatch.GetTimestamp();
        // Tracks must advance before the revision check, or an unchanged revision would hide the
        // new time.
        Tracks.Advance(seconds);
        shared.TrackTicks += Stopwatch.GetTimestamp() - stage;
        if (lastLayers is not null && lastRevision == Tracks.VisualRevision) return lastLayers;
        stage = Stopwatch.GetTimestamp(); var order = staticOrderIndices; var orderKey = staticOrderKey;
        if (Tracks.DrawOrder is not null)
        {
            // Ids in the draw order that have no index in ids are dropped before sorting.
            var all = Tracks.DrawOrder.Where(ids.ContainsKey).ToArray();
            // OrderBy is stable, so ids with equal sort values keep their draw-order position; a
            // track sort value overrides the node's static Sort.
            var sorted = all.OrderBy(id => Tracks.TryGetSort(id, out var sort) ? sort : staticNodesById[id].Sort).ToArray();
            // The scratch buffer is reused only when the count matches; any other length gets a
            // fresh array.
            if (sorted.Length == renderOrderScratch.Length)
            {
                for (int i = 0; i < sorted.Length; i++) renderOrderScratch[i] = ids[sorted[i]];
                order = renderOrderScratch;
            }
            else order = sorted.Select(id => ids[id]).ToArray();
            // The joined id list feeds each root key, so a changed draw order yields different
            // cache keys.
            orderKey = string.Join(",", sorted);
        }
        bool confirmed = true; var frames = new OfficialWardrobeLibrary.Frame[rootList.Length];
        for (int i = 0; i < rootList.Length; i++)
        {
            // keysScratch keeps these keys for the render loop below, which reads them by the same
            // index.
            var key = CurrentRootKey(rootList[i], orderKey); keysScratch[i] = key;
            // A single miss clears confirmed and forces the full state rebuild below.
            if (shared.TryGetFrame(key, true, out var frame)) frames[i] = frame; else confirmed = false;
        }
        if (confirmed)
        {
            var fast = new Layer[rootList.Length];
            for (int i = 0; i < rootList.Length; i++)
            {
                var root = rootList[i]; var key = keysScratch[i]; var frame = frames[i];
                rootKeys[root.Id] = key;
                // The old Layer is kept when the cached frame is the same object; otherwise a new
                // one replaces it in rendered.
                fast[i] = rendered.TryGetValue(root.Id, out var layer) && ReferenceEquals(layer.Frame, frame) ? layer : (rendered[root.Id] = new(root.Id, root.Z, root.Actor, frame));
            }
            lastLayers = fast; shared.RootLookupTicks += Stopwatch.GetTimestamp() - stage; lastRevision = Tracks.VisualRevision; shared.Trim(); return lastLayers;
        }
        shared.StateBuildCount++; var paletteVersion = Tracks.PaletteVersion;
        for (int ord = 0; ord < staticNodes.Length; ord++)
        {
            var node = staticNodes[ord];
            var id = node.Id;
            var source = Tracks.TryGetSource(id, out var trackSource) ? trackSource : node.SourceId0;
            // A node with no source is never visible, whatever its visibility track says.
            bool visible = source is not null && (Tracks.TryGetVisible(id, out var trackVisible) ? trackVisible : node.Visible);
            var parent = Tracks.TryGetParent(id, out var trackParent) ? trackParent : node.ParentIdStr;
            // This walks up the ancestors and stops once visibility turns false; only an
            // ancestor's track visibility is consulted, and it overrides the value carried so far.
            for (var current = parent; visible && current is not null; current = Tracks.TryGetParent(current, out var ancestorParent) ? ancestorParent : staticNodesById[current].ParentIdStr)
                if (Tracks.TryGetVisible(current, out var parentVisible)) visible = parentVisible;
            var frameCount = Tracks.TryGetSourceFrameCount(id, out var trackFrames) ? trackFrames : node.SourceFrameCount;
            // A negative track frame is raised to 0 and the result wraps: frameCount 8 and track
            // frame 19 give 19 % 8 = 3.
            var frame = frameCount > 0 ? Math.Max(Tracks.Frame(id), 0) % frameCount : 0;
            JsonElement palette = default; string? paletteId = null;
            if (node.HasComposition)
            {
                // A cached palette id is trusted only for the same Tracks instance and palette
                // version.
                if (paletteIds.TryGetValue(id, out var cached) && ReferenceEquals(cached.Tracks, Tracks) && cached.Version == paletteVersion) { palette = cached.Operations; paletteId = cached.Id; }
                else
                {
                    palette = Tracks.PaletteOperations(id);
                    // Equal operations keep the previous id; otherwise the id is a hash of the
                    // base palette text plus the raw operations JSON.
                    if (paletteIds.TryGetValue(id, out cached) && cached.Operations.Equals(palette)) { paletteId = cached.Id; paletteIds[id] = (Tracks, paletteVersion, palette, paletteId); }
                    else { paletteId = Hash(basePalettes[id] + palette.GetRawText()); paletteIds[id] = (Tracks, paletteVersion, palette, paletteId); }
                }
                // Palettes are keyed by id, so nodes whose palettes hash the same share one
                // converted color table.
                if (!palettes.ContainsKey(paletteId))
                {
                    var colors = WasReader.ApplyOfficialPaletteOperations(new(node.ParsedBaseColors, false), palette, 0, adaptivePaletteRanges);
                    // Each packed color is split into four channels, low byte first: 0x80FF0010
                    // becomes [16, 0, 255, 128].
                    palettes[paletteId] = colors.Select(color => new[] { (int)(color & 255), (int)((color >> 8) & 255), (int)((color >> 16) & 255), (int)((color >> 24) & 255) }).ToArray();
                }
                decoder.SetPalette(paletteId, palettes[paletteId]);
            }
            else if (visible) palette = Tracks.PaletteOperations(id);
            var posX = node.PosX; var posY = node.PosY;
            if (Tracks.TryGetPosition(id, out var trackX, out var trackY)) { posX = trackX; posY = trackY; }
            int anchorX = node.AnchorX, anchorY = node.AnchorY;
            if (Tracks.TryGetAnchor(id, out var trackAnchorX, out var trackAnchorY)) { anchorX = trackAnchorX; anchorY = trackAnchorY; }
            // These defaults stay in place for nodes without composition.
            int socketX = 0, socketY = 0, socketZ = 0; var resourceFrameSet = Array.Empty<int>(); string resourceFramesKey = "[]"; var socketKey = "[0,0,0]";
            if (node.HasComposition)
            {
                (socketX, socketY, socketZ) = node.Sockets[frame];
                socketKey = node.SocketKeys[frame];
                // The precomputed frame mappings match only the static frame count; a track that
                // changes the count forces the mapping to be computed again.
                if (frameCount == node.SourceFrameCount && frame < node.MappedResourceFrames.Length)
                {
                    resourceFrameSet = node.MappedResourceFrames[frame];
                    resourceFramesKey = node.MappedResourceFramesKeys[frame];
                }
                else
                {
                    resourceFrameSet = new int[node.SourcesFramesPerDirection.Length];
                    // Each entry maps the current frame onto one direction source's own frame
                    // count.
                    for (int i = 0; i < resourceFrameSet.Length; i++) resourceFrameSet[i] = OfficialWardrobeComposer.MapFrame(frameCount, node.SourcesFramesPerDirection[i], frame);
                    resourceFramesKey = "[" + string.Join(",", resourceFrameSet) + "]";
                }
            }
            // renderNodes shares its index with staticNodes, which is why CompositionId is ord.
            renderNodes[ord] = new()
            {
                Visible = visible,
                ParentId = parent is null ? -1 : ids[parent],
                RootId = node.RootId,
                Alpha = Tracks.TryGetAlpha(id, out var alpha) ? alpha : node.Alpha,
                PosX = posX,
                PosY = posY,
                Direction = Tracks.TryGetDirection(id, out var direction) ? direction : node.Direction,
                MirrorX = Tracks.TryGetMirrorX(id, out var mirror) ? mirror : node.MirrorX,
                Frame = frame,
                AnchorX = anchorX,
                AnchorY = anchorY,
                CompositionId = node.HasComposition ? ord : -1,
                SourceId = visible && !node.HasComposition ? source : null,
                PaletteId = paletteId,
                PaletteOperations = palette,
                SocketX = socketX,
                SocketY = socketY,
                SocketZ = socketZ,
                ResourceFrames = resourceFrameSet,
                ResourceFramesKey = resourceFramesKey,
                SocketKey = socketKey
            };
        }
        var sceneMaskAnchor = Tracks.SceneMaskAnchor ?? defaultSceneMaskAnchor;
        shared.StateBuildTicks += Stopwatch.GetTimestamp() - stage;
        stage = Stopwatch.GetTimestamp();
        var renderedBefore = shared.RootRenderTicks; var layers = new Layer[rootList.Length];
        for (int i = 0; i < rootList.Length; i++)
        {
            var root = rootList[i]; var key = keysScratch[i];
            // A root whose key equals the one it last rendered with keeps its existing layer.
            if (rendered.TryGetValue(root.Id, out var existing) && rootKeys.TryGetValue(root.Id, out var previous) && previous == key) { layers[i] = existing; continue; }
            // The shared store may already hold this key from another playback, so rendering
            // happens only on a real miss.
            if (!shared.TryGetFrame(key, true, out var rootFrame))
            {
                var renderStage = Stopwatch.GetTimestamp();
                rootFrame = decoder.RenderComponentRoot(sceneMaskAnchor, renderNodes, order, root.RootId);
                shared.StoreFrame(key, rootFrame, true);
                shared.RootMisses++; shared.RootRenderTicks += Stopwatch.GetTimestamp() - renderStage;
            }
            var layer = new Layer(root.Id, root.Z, root.Actor, rootFrame);
            rootKeys[root.Id] = key; rendered[root.Id] = layer; layers[i] = layer;
        }
        // Render time is subtracted so RootLookupTicks counts only lookup work.
        lastLayers = layers; shared.RootLookupTicks += Stopwatch.GetTimestamp() - stage - (shared.RootRenderTicks - renderedBefore); lastRevision = Tracks.VisualRevision; shared.Trim(); return lastLayers;
        }

        /// <summary>
        /// Returns each distinct non-empty frame once, in the order first seen, drawn from a
        /// separate playback run of at most maxSteps steps plus the initial sample.
        /// </summary>
        public OfficialWardrobeLibrary.Frame[] PrewarmAllFrames(CancellationToken ct = default, int maxSteps = 48)
        {
        ct.ThrowIfCancellationRequested();
        // A separate traversal must not consume the caller's held-frame state.
        var exporter = new ComponentPlayback(document, shared, null, heldSources);
        // Frames are compared by reference, so equal-looking frames that are different objects are
        // both kept.
        var unique = new HashSet<OfficialWardrobeLibrary.Frame>(ReferenceEqualityComparer.Instance); var collected = new List<OfficialWardrobeLibrary.Frame>();
        void Collect(Layer[] layers) { foreach (var layer in layers) if (layer.Frame is not null && layer.Frame.Width > 0 && layer.Frame.Height > 0 && unique.Add(layer.Frame)) collected.Add(layer.Frame); }
        // The sample at time zero is always collected, whether or not any steps follow.
        Collect(exporter.Sample(0));
        // Description steps are used only when there is an array of more than one entry; otherwise
        // frames are swept evenly.
        if (document.TryGetProperty("Description", out var description) && description.ValueKind == JsonValueKind.Array && description.GetArrayLength() > 1)
        {
            int step = 0;
            foreach (var element in description.EnumerateArray())
            {
                if (ct.IsCancellationRequested || step >= maxSteps) break;
                // WaitTime counts thirtieths of a second: 6 gives 0.2 s, values below 1 are raised
                // to 1 (1/30 s), and a missing WaitTime gives 0.1 s.
                double seconds = element.TryGetProperty("WaitTime", out var wait) ? Math.Max(1, wait.GetInt32()) / 30.0 : .1;
                Collect(exporter.Sample(seconds)); step++;
            }
        }
        else
        {
            // The number of steps is the largest source frame count, capped at the lesser of
            // maxSteps and 24; with the default 48 the cap is 24.
            var resourceFrames = Math.Clamp(staticNodes.Length is 0 ? 0 : staticNodes.Max(n => n.SourceFrameCount), 0, Math.Min(maxSteps, 24));
            // Each step spans an equal share of Duration, but at least 1/30 s: Duration 2 over 24
            // frames gives about 0.083 s.
            var seconds = resourceFrames > 0 ? Math.Max(1.0 / 30, Duration / resourceFrames) : .1;
            for (int step = 0; step < resourceFrames && !ct.IsCancellationRequested; step++) Collect(exporter.Sample(seconds));
        }
        return [.. collected];
        }
    }
}
