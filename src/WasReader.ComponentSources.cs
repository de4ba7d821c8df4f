/*
 * Caches raw source bytes, decoded sprite clips and rendered frames under one lock, and exposes
 * playback settings read from a JSON document. A lookup tries the in-memory dictionaries first,
 * then weak references, then an optional disk cache, and only then calls the read delegate, checks
 * the SHA-256 and decodes; results are stored back under the lock. Stored entries are moved to the
 * tail of a use list by Touch, and reference-counted byte arrays feed CachedBytes, so Trim can
 * evict from the head until the total fits a 512 MiB budget. ComponentPlayback keeps the clips it
 * fetches from the shared cache.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
public partial class WasReader
{
    private sealed partial class AssemblyPlanDecoder
    {
    }
    public sealed class ComponentSources
    {
        /// <summary>
        /// Given a lowercase hex SHA-256 key, returns the raw bytes; Read rejects any result whose
        /// hash differs from the key.
        /// </summary>
        private readonly Func<string, byte[]> read;
        /// <summary>
        /// When null, disk cache reads and queued writes are skipped, so every miss is decoded from
        /// raw bytes.
        /// </summary>
        private readonly string? cacheDirectory;
        /// <summary>
        /// 512 &lt;&lt; 20 bytes is 512 MiB; Trim evicts while CachedBytes is above this.
        /// </summary>
        const long MemoryBudget = 512L << 20;
        public int ReadCount { get; private set; }
        public int DecodeCount { get; private set; }
        public int DiskHitCount { get; private set; }
        /// <summary>
        /// Tick values are Stopwatch timestamp differences; the log lines turn them into
        /// milliseconds with 1000.0 / Stopwatch.Frequency.
        /// </summary>
        public long ReadTicks { get; private set; }
        public long DecodeTicks { get; private set; }
        public long DiskReadTicks { get; private set; }
        public long DiskWriteQueueTicks { get; private set; }
        public long PaletteDecodedFrames { get; private set; }
        public long TrimTicks { get; private set; }
        /// <summary>
        /// The internal setters let other parts of the reader add their own timings and counts.
        /// </summary>
        public long RootRenderTicks { get; internal set; }
        public long TrackTicks { get; internal set; }
        public long StateBuildTicks { get; internal set; }
        public long RootLookupTicks { get; internal set; }
        public int StateBuildCount { get; internal set; }
        public int RootMisses { get; internal set; }
        public int RootEvictions { get; private set; }
        public int FrameEvictions { get; private set; }
        public int SourceEvictions { get; private set; }
        /// <summary>
        /// Total length of the distinct arrays counted in buffers; an array shared by several
        /// entries counts once.
        /// </summary>
        public long CachedBytes { get; private set; }
        /// <summary>
        /// Reference-counts an array by identity: the first add puts its length into CachedBytes,
        /// and later adds only raise the count; each remove lowers the count and subtracts the
        /// length at zero. Example: one 4 KB array added by a clip and by a frame has count 2 and 4
        /// KB cached; removing the frame leaves count 1 with the 4 KB still counted.
        /// </summary>
        void Buffer(byte[] buffer, bool add)
        {
            // Empty arrays add no bytes, so they are not tracked.
            if (buffer.Length == 0) return;
            if (add)
            {
                if (buffers.TryGetValue(buffer, out var count)) buffers[buffer] = count + 1;
                else { buffers.Add(buffer, 1); CachedBytes += buffer.Length; }
            }
            else if (buffers.TryGetValue(buffer, out var remaining))
            {
                // An array that is not tracked is ignored, so CachedBytes only drops for arrays
                // that were added.
                if (remaining <= 1) { buffers.Remove(buffer); CachedBytes -= buffer.Length; }
                else buffers[buffer] = remaining - 1;
            }
        }
        /// <summary>
        /// Counts or releases the pixel and auxiliary arrays of every frame in the clip.
        /// </summary>
        void ClipBuffers(SpriteClip clip, bool add)
        {
            foreach (var frame in clip.Frames)
            {
                Buffer(frame.Pixels, add);
                Buffer(frame.Auxiliary, add);
            }
        }
        internal void StoreSource(string key, SpriteClip clip)
        {
            // The same three steps as in StoreClip, but the clip is not put into Clips here. Only
            // the buffers, the use order and the clip for a later release by Trim are recorded.
            lock (cacheGate) { if (storedSources.Remove(key, out var previous)) ClipBuffers(previous, false); storedSources.Add(key, clip); ClipBuffers(clip, true); Touch(0, key); if (key.Contains("/ops/")) PaletteDecodedFrames += clip.Frames.Length; }
        }
        /// <summary>
        /// The first frame stored under a key is kept: a repeated key counts no new buffers but
        /// still moves the key to the tail of the use order. Kind 2 marks root frames and kind 1
        /// other frames.
        /// </summary>
        internal void StoreFrame(string key, OfficialWardrobeLibrary.Frame frame, bool root)
        {
            lock (cacheGate)
            {
                var values = root ? RootFrames : Frames;
                if (values.TryAdd(key, frame)) { Buffer(frame.Pixels, true); Buffer(frame.Auxiliary, true); }
                Touch(root ? 2 : 1, key);
            }
        }
        /// <summary>
        /// Only tests presence; unlike TryGetFrame it leaves the use order as it is.
        /// </summary>
        internal bool ContainsRootFrame(string key) { lock (cacheGate) return RootFrames.ContainsKey(key); }
        internal bool TryGetFrame(string key, bool root, out OfficialWardrobeLibrary.Frame frame)
        {
            lock (cacheGate)
            {
                if ((root ? RootFrames : Frames).TryGetValue(key, out frame))
                {
                    Touch(root ? 2 : 1, key);
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Looks only in Clips; weak references and storedSources are not consulted.
        /// </summary>
        internal SpriteClip? TryGetClip(string key)
        {
            lock (cacheGate) if (Clips.TryGetValue(key, out var clip)) { Touch(0, key); return clip; }
            return null;
        }
        /// <summary>
        /// The first store wins: for a present key the existing clip is returned and the argument's
        /// buffers are not counted, so callers must use the returned clip.
        /// </summary>
        internal SpriteClip StoreClip(string key, SpriteClip clip)
        {
            lock (cacheGate)
            {
                if (Clips.TryGetValue(key, out var current)) { Touch(0, key); return current; }
                Clips.Add(key, clip);
                ClipBuffers(clip, true);
                Touch(0, key);
                if (key.Contains("/ops/")) PaletteDecodedFrames += clip.Frames.Length;
                return clip;
            }
        }
        /// <summary>
        /// Decode tasks in flight, by key, so concurrent requests for one key await a single task.
        /// </summary>
        readonly Dictionary<string, Task<SpriteClip>> preparing = [];
        /// <summary>
        /// Weak handles to prepared clips, so a clip evicted from Clips but still held elsewhere is
        /// returned without decoding again.
        /// </summary>
        readonly Dictionary<string, WeakReference<SpriteClip>> liveSources = [];
        readonly Dictionary<string, WeakReference<byte[]>> liveBytes = [];
        internal readonly Dictionary<string, byte[]> Bytes = [];
        internal readonly Dictionary<string, SpriteClip> Clips = [];
        internal readonly Dictionary<string, OfficialWardrobeLibrary.Frame> Frames = [];
        internal readonly Dictionary<string, OfficialWardrobeLibrary.Frame> RootFrames = [];
        /// <summary>
        /// Use order with the oldest entry at the head: kind 0 for sources and raw bytes, 1 for
        /// frames, 2 for root frames.
        /// </summary>
        readonly LinkedList<(int Kind, string Key)> cacheUse = [];
        /// <summary>
        /// Maps each (kind, key) to its node so Touch can move it without searching the list.
        /// </summary>
        readonly Dictionary<(int Kind, string Key), LinkedListNode<(int Kind, string Key)>> cacheEntries = [];
        /// <summary>
        /// Arrays are compared by reference, so equal contents in different arrays are counted
        /// separately.
        /// </summary>
        readonly Dictionary<byte[], int> buffers = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Clips recorded by StoreSource; nothing here looks them up, and Trim releases them with
        /// their key.
        /// </summary>
        readonly Dictionary<string, SpriteClip> storedSources = [];
        readonly object cacheGate = new();
        public ComponentSources(Func<string, byte[]> read, string? cacheDirectory = null) { this.read = read; this.cacheDirectory = cacheDirectory; }
        /// <summary>
        /// The lock is released during the read so other callers are not blocked; the second check
        /// under the lock lets a thread that lost the race return the array already stored and drop
        /// its own.
        /// </summary>
        internal byte[] Read(string sha)
        {
            lock (cacheGate)
            {
                if (Bytes.TryGetValue(sha, out var cached)) { Touch(0, sha); return cached; }
                // A weakly held array is returned as it is, without being added back to Bytes or
                // the use order.
                if (liveBytes.TryGetValue(sha, out var cachedReference) && cachedReference.TryGetTarget(out cached)) return cached;
            }
            var start = Stopwatch.GetTimestamp();
            var value = read(sha);
            // Data whose hash does not match the key throws and is never cached.
            if (Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant() != sha)
                throw new InvalidDataException("官服部件原件校验失败：" + sha);
            var elapsed = Stopwatch.GetTimestamp() - start;
            lock (cacheGate)
            {
                ReadTicks += elapsed;
                if (Bytes.TryGetValue(sha, out var cached)) { Touch(0, sha); return cached; }
                Bytes.Add(sha, value);
                liveBytes[sha] = new WeakReference<byte[]>(value);
                Buffer(value, true); Touch(0, sha); ReadCount++;
                return value;
            }
        }
        /// <summary>
        /// The plain source path: the key is the hash itself, and default operations select
        /// decoding without palette work.
        /// </summary>
        public Task<SpriteClip> PrepareAsync(string sha)
        {
            return PrepareCachedAsync(sha, sha, default, false, false);
        }
        public Task<SpriteClip> PreparePaletteOperationsAsync(string sha, JsonElement operations, bool adaptive, bool oversaturated)
        {
            // The key hashes the source hash, the raw operations JSON and both flags, so any
            // change in these gives a separate cached clip; JSON text that differs only in spacing
            // or property order also gives a different key.
            var signature = $"ops|{sha}|{operations.GetRawText()}|{adaptive}|{oversaturated}";
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signature))).ToLowerInvariant();
            return PrepareCachedAsync(key, sha, operations, adaptive, oversaturated);
        }
        internal bool TryGetPrepared(string sha, out SpriteClip clip)
        {
            // A null or empty key returns false without taking the lock.
            if (!string.IsNullOrEmpty(sha))
                lock (cacheGate)
                {
                    if (Clips.TryGetValue(sha, out clip!))
                    {
                        Touch(0, sha);
                        return true;
                    }
                    if (liveSources.TryGetValue(sha, out var liveReference) && liveReference.TryGetTarget(out clip!))
                        return true;
                }
            clip = null!;
            return false;
        }
        /// <summary>
        /// Lookup order is Clips, then live weak references, then a task already in flight. Only
        /// the caller that created the task removes it from preparing, in finally, so a failed
        /// decode is not kept and the next call starts anew; callers awaiting an existing task get
        /// the same result or exception.
        /// </summary>
        async Task<SpriteClip> PrepareCachedAsync(string key, string sha, JsonElement operations, bool adaptive, bool oversaturated)
        {
            Task<SpriteClip>? existing, created = null;
            lock (cacheGate)
            {
                if (Clips.TryGetValue(key, out var cached)) { Touch(0, key); return cached; }
                if (liveSources.TryGetValue(key, out var liveReference) && liveReference.TryGetTarget(out cached!)) return cached;
                // The task is created and registered in the same locked step, so a second caller
                // for this key finds it and waits on it.
                if (!preparing.TryGetValue(key, out existing))
                    preparing.Add(key, created = PrepareSourceAsync(key, sha, operations, adaptive, oversaturated));
            }
            if (existing is not null) return await existing;
            try { return await created!; }
            finally { lock (cacheGate) preparing.Remove(key); }
        }
        /// <summary>
        /// Tries the disk cache on a worker thread; on a miss it reads the raw bytes, decodes on a
        /// worker thread with or without palette operations and queues a disk write. The clip then
        /// goes into Clips if the key is absent, its weak reference is recorded, and a timing line
        /// is logged.
        /// </summary>
        async Task<SpriteClip> PrepareSourceAsync(string key, string sha, JsonElement operations, bool adaptive, bool oversaturated)
        {
            long diskTicks = 0, decodeTicks = 0;
            var clip = cacheDirectory is null ? null : await Task.Run(() => { var start = Stopwatch.GetTimestamp(); var result = OfficialComponentSourceCache.Read(cacheDirectory!, key); diskTicks = Stopwatch.GetTimestamp() - start; return result; });
            DiskReadTicks += diskTicks;
            if (clip is null)
            {
                var raw = Read(sha);
                // A default JsonElement has ValueKind Undefined, which is what PrepareAsync
                // passes, and that selects the plain decode.
                clip = await Task.Run(() => { var start = Stopwatch.GetTimestamp(); var result = operations.ValueKind == default ? DecodeSourceClip(raw, sha, null, null)
                        : DecodeSourceClipWithPaletteOperations(raw, operations, adaptive, sha, oversaturated, true); decodeTicks = Stopwatch.GetTimestamp() - start; return result; });
                DecodeCount++; DecodeTicks += decodeTicks;
                if (cacheDirectory is not null) { var start = Stopwatch.GetTimestamp(); OfficialComponentSourceCache.QueueWrite(cacheDirectory, key, clip); DiskWriteQueueTicks += Stopwatch.GetTimestamp() - start; }
            }
            else DiskHitCount++;
            lock (cacheGate)
            {
                // A clip already stored under the key stays and this clip's buffers are not
                // counted, yet the weak reference and the return value use this clip.
                if (Clips.TryAdd(key, clip)) { ClipBuffers(clip, true); Touch(0, key); if (key.Contains("/ops/")) PaletteDecodedFrames += clip.Frames.Length; }
                liveSources[key] = new WeakReference<SpriteClip>(clip);
            }
            var frequency = 1000.0 / Stopwatch.Frequency;
            GameLog.I($"[ComponentSource] prepared source={sha} background=true disk_read_ms={diskTicks * frequency:F2} decode_ms={decodeTicks * frequency:F2} frames={clip.Frames.Length}");
            return clip;
        }
        /// <summary>
        /// Synchronous counterpart of PrepareAsync for plain sources: the same lookups, disk read,
        /// decode and queued write, but on the calling thread and with no task in flight, so two
        /// threads can decode one hash at once; the final locked check keeps the first stored clip.
        /// </summary>
        internal SpriteClip Source(string sha)
        {
            lock (cacheGate)
            {
                if (Clips.TryGetValue(sha, out var cached)) { Touch(0, sha); return cached; }
                if (liveSources.TryGetValue(sha, out var liveReference) && liveReference.TryGetTarget(out cached!)) return cached;
            }
            // Counters are snapshotted so the log line can show what they gained during this call.
            var previousReadTicks = ReadTicks;
            var previousDecodeTicks = DecodeTicks;
            var previousDiskReadTicks = DiskReadTicks;
            var previousWriteQueueTicks = DiskWriteQueueTicks;
            var diskStart = Stopwatch.GetTimestamp();
            var clip = cacheDirectory is null ? null : OfficialComponentSourceCache.Read(cacheDirectory, sha);
            DiskReadTicks += Stopwatch.GetTimestamp() - diskStart;
            if (clip is null)
            {
                var raw = Read(sha);
                var decodeStart = Stopwatch.GetTimestamp();
                clip = DecodeSourceClip(raw, sha);
                DecodeCount++;
                DecodeTicks += Stopwatch.GetTimestamp() - decodeStart;
                if (cacheDirectory is not null) { var writeStart = Stopwatch.GetTimestamp(); OfficialComponentSourceCache.QueueWrite(cacheDirectory, sha, clip); DiskWriteQueueTicks += Stopwatch.GetTimestamp() - writeStart; }
            }
            else DiskHitCount++;
            var frequency = 1000.0 / Stopwatch.Frequency;
            GameLog.I($"[ComponentSource] source={sha} read_ms={(ReadTicks - previousReadTicks) * frequency:F2} decode_ms={(DecodeTicks - previousDecodeTicks) * frequency:F2} disk_read_ms={(DiskReadTicks - previousDiskReadTicks) * frequency:F2} write_queue_ms={(DiskWriteQueueTicks - previousWriteQueueTicks) * frequency:F2} frames={clip.Frames.Length}");
            lock (cacheGate)
            {
                if (Clips.TryGetValue(sha, out var liveClip)) { Touch(0, sha); return liveClip; }
                Clips.Add(sha, clip);
                liveSources[sha] = new WeakReference<SpriteClip>(clip);
                ClipBuffers(clip, true);
                Touch(0, sha);
                if (sha.Contains("/ops/")) PaletteDecodedFrames += clip.Frames.Length;
                return clip;
            }
        }
        /// <summary>
        /// Moves an existing (kind, key) node to the tail, or creates and registers one there, so
        /// the head is always the entry touched longest ago. Callers must hold cacheGate.
        /// </summary>
        private void Touch(int kind, string key)
        {
            var entry = (kind, key);
            if (cacheEntries.TryGetValue(entry, out var node)) cacheUse.Remove(node);
            else { node = new LinkedListNode<(int Kind, string Key)>(entry); cacheEntries.Add(entry, node); }
            cacheUse.AddLast(node);
        }
        internal void TouchFrame(string key, bool root) { lock (cacheGate) Touch(root ? 2 : 1, key); }
        internal void TouchSource(string key) { lock (cacheGate) Touch(0, key); }
        /// <summary>
        /// True when every key in Clips has a kind 0 node, which Trim needs in order to reach that
        /// clip.
        /// </summary>
        public bool AllSourcesTracked
        {
            get
            {
                lock (cacheGate) return Clips.Keys.All(key => cacheEntries.ContainsKey((0, key)));
            }
        }
        /// <summary>
        /// A kind 0 entry drops the key's raw bytes, clip and stored source together; a frame entry
        /// is removed from the dictionary that matches its kind. Arrays still held by other entries
        /// stay counted, so one eviction may lower CachedBytes by nothing.
        /// </summary>
        public void Trim()
        {
            lock (cacheGate)
            {
                var start = Stopwatch.GetTimestamp();
                var previousSources = SourceEvictions;
                // Example: at 600 MiB, with a 100 MiB clip at the head that shares no arrays, one
                // eviction leaves 500 MiB and the loop stops.
                while (CachedBytes > MemoryBudget && cacheUse.Count > 0)
                {
                    var entry = cacheUse.First!.Value; cacheUse.RemoveFirst(); cacheEntries.Remove(entry);
                    if (entry.Kind == 0)
                    {
                        if (Bytes.Remove(entry.Key, out var bytes)) Buffer(bytes, false);
                        if (Clips.Remove(entry.Key, out var clip)) ClipBuffers(clip, false);
                        if (storedSources.Remove(entry.Key, out var stored)) ClipBuffers(stored, false);
                        // Counted for every kind 0 entry taken off the list, whether or not
                        // anything was stored under its key.
                        SourceEvictions++;
                    }
                    else if ((entry.Kind == 2 ? RootFrames : Frames).Remove(entry.Key, out var frame))
                    { Buffer(frame.Pixels, false); Buffer(frame.Auxiliary, false); if (entry.Kind == 2) RootEvictions++; else FrameEvictions++; }
                }
                // Dead weak references are swept only after a source eviction, when evicted clips
                // and arrays may since have been collected.
                if (SourceEvictions != previousSources)
                {
                    foreach (var key in liveSources.Where(pair => !pair.Value.TryGetTarget(out _)).Select(pair => pair.Key).ToArray()) liveSources.Remove(key);
                    foreach (var key in liveBytes.Where(pair => !pair.Value.TryGetTarget(out _)).Select(pair => pair.Key).ToArray()) liveBytes.Remove(key);
                }
                TrimTicks += Stopwatch.GetTimestamp() - start;
            }
        }
    }
    public sealed partial class ComponentPlayback
    {
        readonly JsonElement document;
        readonly Dictionary<string, JsonElement> nodes;
        readonly Dictionary<string, int> ids;
        readonly StaticNode[] staticNodes;
        readonly AssemblyPlanDecoder decoder;
        readonly JsonElement roots;
        readonly RootInfo[] rootList;
        readonly string[] order;
        readonly int[] staticOrderIndices;
        readonly string staticOrderKey;
        readonly bool adaptivePaletteRanges;
        readonly string defaultSceneMaskAnchor;
        readonly string capabilities;
        readonly ComponentSources shared;
        readonly ComponentRenderNode[] renderNodes;
        readonly int[] renderOrderScratch;
        readonly string[] keysScratch;
        readonly bool[] visitedAncestorsScratch;
        Layer[]? lastLayers;
        Shadow[]? shadowFrames;
        public OfficialComponentTracks Tracks { get; private set; } = null!;
        /// <summary>
        /// Reads the Id of each entry in the Sources array; GetProperty throws when either property
        /// is absent.
        /// </summary>
        public IEnumerable<string> SourceIds => document.GetProperty("Sources").EnumerateArray().Select(source => source.GetProperty("Id").GetString()!);
        /// <summary>
        /// Capabilities is read first and is required, so a missing one throws even when MapEffects
        /// is absent.
        /// </summary>
        public bool TryGetMapEffects(out JsonElement effects, out JsonElement capabilities)
        {
            capabilities = document.GetProperty("Capabilities");
            return document.TryGetProperty("MapEffects", out effects);
        }
        /// <summary>
        /// Picks the KeyY entry for the kernel node's current frame, wrapping by the array length,
        /// with a negative frame clamped to 0. Example: frame 7 with five keys picks index 2.
        /// Tracks must first be set by ContinueFrom.
        /// </summary>
        public int? MapAuraKernelY
        {
            get
            {
                if (!document.TryGetProperty("MapAuraKernel", out var kernel)) return null;
                var keys = kernel.GetProperty("KeyY");
                var frame = Math.Max(Tracks.Frame(kernel.GetProperty("Node").GetString()!), 0);
                return keys[frame % keys.GetArrayLength()].GetInt32();
            }
        }
        /// <summary>
        /// Uses the shape node's live Y when Tracks has a position for it, else the document's
        /// StandY, truncated to int; 0 when there is no kernel.
        /// </summary>
        public int MapAuraStandY => document.TryGetProperty("MapAuraKernel", out var kernel)
            ? (int)(Tracks.TryGetPosition(kernel.GetProperty("ShapeNode").GetString()!, out _, out var shapeY) ? shapeY : kernel.GetProperty("StandY").GetDouble()) : 0;
        public bool UsesEquippedWeapon => document.GetProperty("UsesEquippedWeapon").GetBoolean();
        public bool MountBodyDyeDrawable => document.TryGetProperty("MountBodyDyeDrawable", out var value) && value.GetBoolean();
        /// <summary>
        /// The tracks' anchor overrides the document default, and only the exact text "owner"
        /// counts.
        /// </summary>
        public bool UsesOwnerMaskAnchor => (Tracks.SceneMaskAnchor ?? defaultSceneMaskAnchor) == "owner";
        public string PrimaryNode
        {
            get
            {
                var roots = document.GetProperty("Roots");
                // Single throws unless exactly one root has Actor set to true.
                var primary = roots.EnumerateArray().Single(root => root.GetProperty("Actor").GetBoolean()).GetProperty("Node");
                return primary.GetString()!;
            }
        }
        public int[][] Bounds => document.GetProperty("Bounds").EnumerateArray()
            .Select(value => value.EnumerateArray().Select(item => item.GetInt32()).ToArray()).ToArray();
        /// <summary>
        /// Sums WaitTime over all frames and divides by 30, treating each unit as a thirtieth of a
        /// second. Example: waits of 15 and 45 give 2.0.
        /// </summary>
        public double Duration => document.GetProperty("Description").EnumerateArray()
            .Sum(frame => frame.GetProperty("WaitTime").GetInt32()) / 30.0;
        /// <summary>
        /// Builds new tracks from the document, handing over the previous playback's tracks, and
        /// sets lastRevision to -1; it returns this for chaining and must run before anything reads
        /// Tracks.
        /// </summary>
        public ComponentPlayback ContinueFrom(ComponentPlayback? previous)
        {
            Tracks = new OfficialComponentTracks(document.GetProperty("Tracks"), previous?.Tracks);
            lastRevision = -1;
            return this;
        }
        public IEnumerable<Layer> CurrentLayers => lastLayers ?? [];
        /// <summary>
        /// Lists the pixel and auxiliary arrays of held clips, held raw bytes, current layers and
        /// shadow frames; an array reachable in several ways appears more than once.
        /// </summary>
        public IEnumerable<byte[]> OwnedBuffers => heldSources.Values.SelectMany(clip => clip.Frames).SelectMany(frame => new[] { frame.Pixels, frame.Auxiliary }).Concat(heldBytes.Values)
            .Concat(CurrentLayers.SelectMany(layer => new[] { layer.Frame.Pixels, layer.Frame.Auxiliary }))
            .Concat((shadowFrames ?? []).SelectMany(shadow => new[] { shadow.Frame.Pixels, shadow.Frame.Auxiliary }));
        /// <summary>
        /// Fetches a clip from the shared cache once and keeps it in heldSources, so later calls
        /// reuse it even after the shared cache evicts it.
        /// </summary>
        SpriteClip Source(string sha) => heldSources.TryGetValue(sha, out var clip) ? clip : heldSources[sha] = shared.Source(sha);
    }
}
