/*
 * Turns one appearance descriptor into a playback. The constructor parses every node once into
 * StaticNode records, assigns each node to the root that owns it, fixes the draw order, and hands
 * a schema 2 plan of the node compositions to an AssemblyPlanDecoder wired to the shared source
 * cache. Per-state work then reads the current Tracks: CurrentRootKey folds each root's resolved
 * state into a SHA-256 key, with track values taking priority over node values. Source clips named
 * in preparedBySha are stored in heldSources before any node is parsed, and ContinueFrom runs
 * last, after every table has been built.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public partial class WasReader
{
    /// <summary>
    /// Plays one appearance descriptor (one action and direction). Layout read here:
    /// { Sources: [{ Id, … }], Capabilities: {…}, SceneMaskAnchor: "none"|"owner", Roots: [{ Node, Z, Actor }],
    ///   Nodes: [{ Id, Parent?, Source?, SourceFrameCount?, Visible?, Direction?, MirrorX?, Alpha? (0..255), Sort?,
    ///             Position?: [x,y], Anchor?: [x,y], Composition?: { Resolved: { "direction": [{ Spec, SourceId, BlendMode }] },
    ///             IndexOffset, Contexts, BasePalette: [[r,g,b,a?]], Sockets?: [[x,y,z]] (per frame) } }],
    ///   Tracks (see OfficialComponentTracks), Shadows?: [{ Kind, Source, Frame, X, Y, ScaleX, ScaleY, Alpha (0..1), Visible }], … }.
    /// A track value overrides the node's own value of the same name.
    /// </summary>
    public sealed partial class ComponentPlayback
    {
        /// <summary>
        /// Decoded clips keyed by source id with ordinal comparison; seeded from preparedBySha and
        /// handed to the decoder.
        /// </summary>
        readonly Dictionary<string, SpriteClip> heldSources = new(StringComparer.Ordinal);
        /// <summary>
        /// Byte buffers keyed by source id, passed to the decoder alongside heldSources.
        /// </summary>
        readonly Dictionary<string, byte[]> heldBytes = new(StringComparer.Ordinal);
        /// <summary>
        /// Node lookup by id, used by every parent walk in the constructor and in CurrentRootKey.
        /// </summary>
        readonly Dictionary<string, StaticNode> staticNodesById;
        /// <summary>
        /// Raw BasePalette JSON of each composition node, keyed by node id.
        /// </summary>
        readonly Dictionary<string, string> basePalettes = new(StringComparer.Ordinal);
        readonly Dictionary<string, (OfficialComponentTracks Tracks, int Version, JsonElement Operations, string Id)> paletteIds = new(StringComparer.Ordinal);
        readonly Dictionary<string, int[][]> palettes = new(StringComparer.Ordinal);
        readonly Dictionary<string, string> rootKeys = new(StringComparer.Ordinal);
        readonly Dictionary<string, Layer> rendered = new(StringComparer.Ordinal);
        int lastRevision = -1;

        /// <summary>
        /// preparedBySha pins the descriptor's already decoded sources in this playback; previous
        /// is passed to ContinueFrom.
        /// </summary>
        public ComponentPlayback(JsonElement descriptor, ComponentSources sources, ComponentPlayback? previous = null, IReadOnlyDictionary<string, SpriteClip>? preparedBySha = null)
        {
            document = descriptor;
            shared = sources;
            // Source ids missing from preparedBySha are simply not pinned.
            if (preparedBySha != null)
                foreach (var sha in SourceIds)
                    if (preparedBySha.TryGetValue(sha, out var clip)) heldSources[sha] = clip;
            // GetProperty throws KeyNotFoundException when Capabilities or its
            // adaptive_palette_ranges flag is absent, so both are required.
            var capabilityValues = descriptor.GetProperty("Capabilities");
            // The raw Capabilities text feeds every root's dependency hash and is parsed again
            // into the decoder plan.
            capabilities = capabilityValues.GetRawText();
            adaptivePaletteRanges = capabilityValues.GetProperty("adaptive_palette_ranges").GetBoolean();
            defaultSceneMaskAnchor = descriptor.GetProperty("SceneMaskAnchor").GetString()!;
            // ToDictionary throws on a duplicate node Id; ids maps each id to its position in
            // Nodes.
            var list = descriptor.GetProperty("Nodes").EnumerateArray().ToArray();
            nodes = list.ToDictionary(node => node.GetProperty("Id").GetString()!, StringComparer.Ordinal);
            ids = list.Select((node, index) => (node, index)).ToDictionary(pair => pair.node.GetProperty("Id").GetString()!, pair => pair.index, StringComparer.Ordinal);
            var compositions = new JsonArray();
            // ParseNode appends each composition node's entry to compositions in descriptor order.
            staticNodes = list.Select((node, index) => ParseNode(node, index, compositions)).ToArray();
            staticNodesById = staticNodes.ToDictionary(node => node.Id, StringComparer.Ordinal);
            roots = descriptor.GetProperty("Roots");
            // The set of node ids listed in Roots.
            var rootNodes = roots.EnumerateArray().Select(root => root.GetProperty("Node").GetString()!).ToHashSet(StringComparer.Ordinal);
            // A node belongs to its nearest ancestor-or-self listed in Roots; a node under no root
            // is never drawn.
            foreach (var node in staticNodes)
            {
                var current = node.Id;
                while (current is not null && !rootNodes.Contains(current)) current = staticNodesById[current].ParentIdStr;
                node.RootId = current is null ? -1 : ids[current];
            }
            rootList = roots.EnumerateArray().Select(root =>
            {
                var id = root.GetProperty("Node").GetString()!;
                // Members keep descriptor order, which fixes the order of their content in the
                // dependency hash and in CurrentRootKey.
                var members = staticNodes.Where(node => node.RootId == ids[id]).Select(node => node.Index).ToArray();
                // Dependencies hash the capabilities together with the raw JSON of every member,
                // so any change to a member's static data changes the value.
                return new RootInfo(id, ids[id], root.GetProperty("Z").GetInt32(), root.GetProperty("Actor").GetBoolean(),
                    Hash(capabilities + "|" + string.Join("|", members.Select(index => staticNodes[index].Content))), members);
            }).ToArray();
            // OrderBy is stable, so equal Sort values keep descriptor order.
            order = staticNodes.OrderBy(node => node.Sort).Select(node => node.Id).ToArray();
            staticOrderIndices = order.Select(id => ids[id]).ToArray();
            // The comma-joined id order, for example "body,head,hat", is the static order key.
            staticOrderKey = string.Join(",", order);
            // These buffers are sized once to the node and root counts, then reused.
            renderNodes = new ComponentRenderNode[staticNodes.Length];
            renderOrderScratch = new int[staticNodes.Length];
            visitedAncestorsScratch = new bool[staticNodes.Length];
            keysScratch = new string[rootList.Length];
            // The decoder takes its compositions from a schema 2 plan whose composition ids are the
            // node ordinals that Sample stores as CompositionId.
            var plan = new JsonObject
            {
                ["Success"] = true, ["Schema"] = 2, ["PixelFormat"] = "premultiplied_rgba8", ["Compositions"] = compositions,
                ["Palettes"] = new JsonObject(), ["Capabilities"] = JsonNode.Parse(capabilities),
                ["SceneMaskAnchor"] = defaultSceneMaskAnchor, ["Resources"] = new JsonObject()
            };
            // Frames and clips are read, touched and stored through the shared ComponentSources
            // callbacks; a failed frame lookup yields null.
            decoder = new AssemblyPlanDecoder(JsonSerializer.SerializeToElement(plan), shared.Read, heldBytes, heldSources, true, true,
                Source, null, shared.TouchFrame, shared.TouchSource, shared.StoreFrame, shared.StoreSource,
                key => shared.TryGetFrame(key, false, out var frame) ? frame : null!, key => shared.TryGetClip(key)!, shared.StoreClip);
            // Runs after all tables are built; previous may be null.
            ContinueFrom(previous);
        }

        StaticNode ParseNode(JsonElement json, int index, JsonArray compositions)
        {
            // Reads an optional number, returning fallback when the property is absent.
            double Number(string name, double fallback) => json.TryGetProperty(name, out var value) ? value.GetDouble() : fallback;
            // Defaults when absent: Visible true, Direction 0, MirrorX false, Alpha 255 and Sort
            // equal to the node index; Content keeps the raw JSON for hashing.
            var node = new StaticNode
            {
                Index = index,
                Id = json.GetProperty("Id").GetString()!,
                Content = json.GetRawText(),
                ParentIdStr = json.TryGetProperty("Parent", out var parent) ? parent.GetString()! : null!,
                SourceId0 = json.TryGetProperty("Source", out var source) ? source.GetString()! : null!,
                Visible = !json.TryGetProperty("Visible", out var visible) || visible.GetBoolean(),
                Direction = (int)Number("Direction", 0),
                MirrorX = json.TryGetProperty("MirrorX", out var mirror) && mirror.GetBoolean(),
                Alpha = Number("Alpha", 255),
                Sort = Number("Sort", index),
            };
            // Position is read as doubles and Anchor as ints; absent values keep the field
            // defaults.
            if (json.TryGetProperty("Position", out var position)) (node.PosX, node.PosY) = (position[0].GetDouble(), position[1].GetDouble());
            if (json.TryGetProperty("Anchor", out var anchor)) (node.AnchorX, node.AnchorY) = (anchor[0].GetInt32(), anchor[1].GetInt32());
            // An explicit SourceFrameCount always wins over counts taken from sources.
            int? count = json.TryGetProperty("SourceFrameCount", out var frames) ? frames.GetInt32() : null;
            if (!json.TryGetProperty("Composition", out var composition))
            {
                // Without a composition, the count comes from the source's frames per direction,
                // or is 0 when the node has no source.
                node.SourceFrameCount = count ?? (node.SourceId0 is null ? 0 : Source(node.SourceId0).FramesPerDirection);
                return node;
            }
            node.HasComposition = true;
            // The part list is the Resolved entry for the node's direction as a string key, so
            // direction 3 reads "3"; a missing key throws.
            var parts = composition.GetProperty("Resolved").GetProperty(node.Direction.ToString()).EnumerateArray()
                .Select(part => part.GetProperty("SourceId").GetString()!).ToArray();
            // A composition node without its own Source counts its first part as its source, so
            // it can be visible.
            node.SourceId0 ??= parts.FirstOrDefault()!;
            node.SourcesFramesPerDirection = parts.Select(sha => Source(sha).FramesPerDirection).ToArray();
            // With parts of 8 and 12 frames per direction the node has 12 frames; with no parts it
            // has 0.
            node.SourceFrameCount = count ?? (parts.Length == 0 ? 0 : node.SourcesFramesPerDirection.Max());
            var sockets = composition.TryGetProperty("Sockets", out var socketList)
                ? socketList.EnumerateArray().Select(socket => (socket[0].GetInt32(), socket[1].GetInt32(), socket[2].GetInt32())).ToArray() : [];
            // Uses at least one slot, so a node with zero frames still gets one socket.
            var slots = Math.Max(node.SourceFrameCount, 1);
            // Each slot takes a socket through MapFrame, or (0,0,0) when no Sockets are given.
            node.Sockets = Enumerable.Range(0, slots)
                .Select(frame => sockets.Length == 0 ? (0, 0, 0) : sockets[OfficialWardrobeComposer.MapFrame(slots, sockets.Length, frame)]).ToArray();
            // Socket keys render as text such as "[3,-2,0]".
            node.SocketKeys = node.Sockets.Select(socket => $"[{socket.X},{socket.Y},{socket.Z}]").ToArray();
            // For every node frame, each part's frame index is found by MapFrame against that
            // part's own frame count.
            node.MappedResourceFrames = Enumerable.Range(0, node.SourceFrameCount)
                .Select(frame => node.SourcesFramesPerDirection.Select(partFrames => OfficialWardrobeComposer.MapFrame(node.SourceFrameCount, partFrames, frame)).ToArray()).ToArray();
            node.MappedResourceFramesKeys = node.MappedResourceFrames.Select(set => "[" + string.Join(",", set) + "]").ToArray();
            // Base colours pack R in the low byte, then G, B and A; a three-component entry gets
            // alpha 255.
            var basePalette = composition.GetProperty("BasePalette");
            basePalettes[node.Id] = basePalette.GetRawText();
            // For example [255,128,0] packs to 0xFF0080FF, and [255,128,0,64] packs to 0x400080FF.
            node.ParsedBaseColors = basePalette.EnumerateArray()
                .Select(c => (uint)(c[0].GetInt32() | c[1].GetInt32() << 8 | c[2].GetInt32() << 16 | (c.GetArrayLength() == 4 ? c[3].GetInt32() : 255) << 24)).ToArray();
            // A copy of the composition JSON gets Id set to the node index, as the plan comment
            // requires.
            var entry = JsonNode.Parse(composition.GetRawText())!.AsObject();
            entry["Id"] = index;
            compositions.Add(entry);
            return node;
        }

        /// <summary>
        /// A track parent replaces the descriptor parent for the current state.
        /// </summary>
        string? Parent(StaticNode node) => Tracks.TryGetParent(node.Id, out var parent) ? parent : node.ParentIdStr;

        (double X, double Y) Position(StaticNode node) => Tracks.TryGetPosition(node.Id, out var x, out var y) ? (x, y) : (node.PosX, node.PosY);

        /// <summary>
        /// Content key of one root at the current track state: the root's static dependencies, the
        /// scene mask anchor, the draw order and every member's resolved render state, plus the
        /// position and parent of each ancestor once. Equal keys render equal frames, so the key
        /// is shared across playbacks.
        /// </summary>
        string CurrentRootKey(RootInfo root, string orderKey)
        {
            // Starts with the root's static dependencies, the scene mask anchor (the track value,
            // else the descriptor default) and the given order key.
            var key = new StringBuilder(root.Dependencies).Append('|').Append(Tracks.SceneMaskAnchor ?? defaultSceneMaskAnchor).Append('|').Append(orderKey);
            // Cleared on each call, so each ancestor is written once per root key.
            Array.Clear(visitedAncestorsScratch);
            foreach (var index in root.MemberIndices)
            {
                var node = staticNodes[index];
                var id = node.Id;
                var source = Tracks.TryGetSource(id, out var trackSource) ? trackSource : node.SourceId0;
                // A node without any source is never visible; otherwise a track Visible value
                // replaces the node's own.
                bool visible = source is not null && (Tracks.TryGetVisible(id, out var trackVisible) ? trackVisible : node.Visible);
                var parent = Parent(node);
                // Only the track Visible values of ancestors are consulted: any ancestor whose
                // track says false hides the node, while an ancestor's descriptor Visible is not
                // read here.
                for (var current = parent; visible && current is not null; current = Parent(staticNodesById[current]))
                    if (Tracks.TryGetVisible(current, out var parentVisible)) visible = parentVisible;
                // The id is written even for hidden nodes, so hiding a node changes the key.
                key.Append('|').Append(id);
                if (!visible) continue;
                var frameCount = Tracks.TryGetSourceFrameCount(id, out var trackFrames) ? trackFrames : node.SourceFrameCount;
                // The frame wraps into range, and negative frames count as 0: with 12 frames,
                // track frame 13 gives 1 and -4 gives 0.
                var frame = frameCount > 0 ? Math.Max(Tracks.Frame(id), 0) % frameCount : 0;
                var (x, y) = Position(node);
                int anchorX = node.AnchorX, anchorY = node.AnchorY;
                if (Tracks.TryGetAnchor(id, out var trackAnchorX, out var trackAnchorY)) (anchorX, anchorY) = (trackAnchorX, trackAnchorY);
                key.Append(':').Append(source).Append(';').Append(frameCount).Append(';').Append(frame)
                    .Append(';').Append(Tracks.TryGetDirection(id, out var direction) ? direction : node.Direction)
                    .Append(';').Append(Tracks.TryGetMirrorX(id, out var mirror) ? mirror : node.MirrorX)
                    .Append(';').Append(Tracks.TryGetAlpha(id, out var alpha) ? alpha : node.Alpha)
                    .Append(';').Append(x).Append(';').Append(y).Append(';').Append(anchorX).Append(';').Append(anchorY)
                    .Append(';').Append(parent).Append(';').Append(Tracks.PaletteOperations(id).GetRawText());
                // Each ancestor's position and parent are appended only the first time any member
                // reaches it.
                for (var current = parent; current is not null && !visitedAncestorsScratch[ids[current]]; current = Parent(staticNodesById[current]))
                {
                    visitedAncestorsScratch[ids[current]] = true;
                    var ancestor = staticNodesById[current];
                    var (ancestorX, ancestorY) = Position(ancestor);
                    key.Append('|').Append(current).Append('@').Append(ancestorX).Append(';').Append(ancestorY).Append(';').Append(Parent(ancestor));
                }
            }
            return Hash(key.ToString());
        }

        /// <summary>
        /// Produces the lowercase hex of the SHA-256 of the UTF-8 text, 64 characters long.
        /// </summary>
        static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        /// <summary>
        /// The descriptor's shadows, decoded once per playback; an empty list when it has none.
        /// </summary>
        public Shadow[] Shadows() => shadowFrames ??= document.TryGetProperty("Shadows", out var list)
            ? list.EnumerateArray().Select(shadow => new Shadow(shadow.GetProperty("Kind").GetString()!,
                ShadowFrame(shadow.GetProperty("Source").GetString()!, shadow.GetProperty("Frame").GetInt32()),
                shadow.GetProperty("X").GetSingle(), shadow.GetProperty("Y").GetSingle(),
                shadow.GetProperty("ScaleX").GetSingle(), shadow.GetProperty("ScaleY").GetSingle(),
                shadow.GetProperty("Alpha").GetSingle(), shadow.GetProperty("Visible").GetBoolean())).ToArray()
            : [];

        OfficialWardrobeLibrary.Frame ShadowFrame(string sha, int index)
        {
            var clip = Source(sha);
            var frame = clip.Frames[index];
            // Only colour frames are accepted; any other format throws NotSupportedException.
            if (frame.Format != SpritePixelFormat.Rgba) throw new NotSupportedException("format_unsupported: 部件影子不是颜色图 " + sha);
            // Like every component frame, the shadow is premultiplied and keyed at 0,0.
            return new(-frame.KeyX, -frame.KeyY, frame.Width, frame.Height,
                clip.Premultiplied ? frame.Pixels : OfficialWardrobeComposer.PremultiplyPixels(frame.Pixels), []);
        }
    }
}
