/*
 * Builds wardrobe animations by sending a model, a JSON outfit selection and a render context to
 * OfficialComponentRuntime, then turning the rendered frames into Godot images and textures.
 * Character libraries load once per model name: concurrent callers share one task in LibraryLoads,
 * and finished libraries stay in Libraries. Built clips live in a process-wide cache keyed by
 * Signature, context, action, direction and loop. Each instance holds at most one lease per key,
 * and the lease counts toward that entry's RefCount. Entries whose RefCount is zero are evicted in
 * least-recently-used order once the estimated bytes pass the budget. LoadAsync must finish before
 * Load can read a clip, and Release or Dispose gives leases back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Network;

namespace DORSAREN.UI.Wardrobe;

public sealed class OfficialWardrobeAnimation : IDisposable
{
    /// <summary>
    /// Guards Libraries and LibraryLoads, and also covers the library lookup made by each instance.
    /// </summary>
    private static readonly object LibraryGate = new();
    private static readonly Dictionary<string, OfficialWardrobeLibrary> Libraries = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Task<OfficialWardrobeLibrary>> LibraryLoads = new(StringComparer.Ordinal);
    private static readonly object SharedGate = new();
    /// <summary>
    /// Guards SharedCache, DirectionOwners, every instance's leases, SharedClock and SharedBytes.
    /// </summary>
    private static readonly Dictionary<string, SharedEntry> SharedCache = new();
    /// <summary>
    /// Instances that called RetainDirections; CompleteShared gives each one a lease on newly
    /// finished keys that match its direction prefix and suffix.
    /// </summary>
    private static readonly HashSet<OfficialWardrobeAnimation> DirectionOwners = new();
    private static readonly Lazy<string> SourceSnapshot = new(() => "native-component-pixels-v2");
    /// <summary>
    /// UploadSlice and UploadFrame are shared by every Build, so the 3 ms upload budget applies to
    /// the whole process frame rather than to each clip.
    /// </summary>
    private static readonly Stopwatch UploadSlice = new();
    /// <summary>
    /// Starts at ulong.MaxValue so that the first Build always sees a new frame and restarts the
    /// slice timer.
    /// </summary>
    private static ulong UploadFrame = ulong.MaxValue;
    /// <summary>
    /// Increments on every cache hit or miss; the entry with the lowest Used value is the least
    /// recently used one.
    /// </summary>
    private static long SharedClock;
    private static long SharedBytes;
    /// <summary>
    /// 268435456 bytes is 256 MiB, measured with the estimate in AnimationBytes rather than real
    /// memory use.
    /// </summary>
    private const long SharedBudgetBytes = 268435456L;

    /// <summary>
    /// Whitespace or null gives an empty name, and a model ending in the suffix shown loses its
    /// last three UTF-16 characters, so both spellings share one library entry.
    /// </summary>
    private static string NormalizeModelName(string model)
        => string.IsNullOrWhiteSpace(model) ? string.Empty
            : model.EndsWith("_普通", StringComparison.Ordinal) ? model[..^3] : model;

    public static Task PrepareLibraryAsync(string model)
        => EnsureLibraryReadyAsync(model);

    /// <summary>
    /// Returns a finished library at once when one is cached, otherwise a shared load task; the
    /// result is null for a blank model, a failed load or a placeholder.
    /// </summary>
    public static Task<OfficialWardrobeLibrary> EnsureLibraryReadyAsync(
        string model,
        CancellationToken cancellationToken = default)
    {
        var bare = NormalizeModelName(model);
        if (string.IsNullOrEmpty(bare))
            return Task.FromResult<OfficialWardrobeLibrary>(null);

        TaskCompletionSource<OfficialWardrobeLibrary> ownerTcs = null;
        Task<OfficialWardrobeLibrary> task;
        lock (LibraryGate)
        {
            if (Libraries.TryGetValue(bare, out var library) && !library.IsPlaceholder)
                return Task.FromResult(library);
            // Adopts a library that OfficialWardrobeLibrary already has in memory, so no second
            // load starts.
            if (OfficialWardrobeLibrary.TryGetLoadedByName(bare, out var loadedLibrary)
                && loadedLibrary is { IsPlaceholder: false })
            {
                Libraries[bare] = loadedLibrary;
                return Task.FromResult(loadedLibrary);
            }
            // Only the first caller for a name creates the TaskCompletionSource, so it alone
            // starts RunLoadLibraryAsync, and later callers await the same task.
            if (!LibraryLoads.TryGetValue(bare, out task))
            {
                ownerTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
                // Reads Exception from a task that neither completes nor cancels, so a fault is
                // still observed when no caller awaits it.
                _ = ownerTcs.Task.ContinueWith(
                    static t => _ = t.Exception,
                    TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously);
                task = ownerTcs.Task;
                LibraryLoads[bare] = task;
            }
        }

        // The load starts outside the lock, so the gate is never held across an await.
        if (ownerTcs is not null)
            _ = RunLoadLibraryAsync(bare, ownerTcs);

        // Cancelling only stops this caller's wait; the shared load keeps running for the others.
        return cancellationToken.CanBeCanceled ? task.WaitAsync(cancellationToken) : task;
    }

    /// <summary>
    /// Always completes ownerTcs with a library or with null, never with an exception, so awaiting
    /// callers see a failure as a null result.
    /// </summary>
    private static async Task RunLoadLibraryAsync(
        string bare,
        TaskCompletionSource<OfficialWardrobeLibrary> ownerTcs)
    {
        try
        {
            var loaded = await OfficialWardrobeLibrary
                .EnsureCharacterLibraryAsync(bare)
                .ConfigureAwait(false);
            if (loaded is not null && !loaded.IsPlaceholder)
            {
                lock (LibraryGate)
                    Libraries[bare] = loaded;
                ownerTcs.TrySetResult(loaded);
            }
            else
            {
                ownerTcs.TrySetResult(null);
            }
        }
        catch (Exception ex)
        {
            GameLog.W($"[WardrobeAnimation] load_library_failed model={bare} reason={ex.Message}");
            ownerTcs.TrySetResult(null);
        }
        finally
        {
            lock (LibraryGate)
            {
                // Removes the in-flight entry only while it still points at this load's task, so
                // an entry created later for the same name stays in place.
                if (LibraryLoads.TryGetValue(bare, out var current) && ReferenceEquals(current, ownerTcs.Task))
                    LibraryLoads.Remove(bare);
            }
        }
    }

    public sealed record WorldLayer(
        int Z,
        WasReader.FrameData[] Frames,
        Godot.ImageTexture[] Textures);

    public sealed record Animation(
        WasReader.FrameData[] Frames,
        Godot.ImageTexture[] Textures,
        WasReader.AnimationDescription Description,
        bool DescriptionSamples = false,
        bool UsesOwnerMaskAnchor = false,
        bool Premultiplied = false)
    {
        public bool UsesEquippedWeapon { get; init; }
        public OfficialWardrobeComposer.RenderedClip Rendered { get; init; }
        public int MainLayerIndex { get; init; }
        public WorldLayer[] WorldLayers { get; init; } = [];

        /// <summary>
        /// Maps a layer index in the original render order onto the split fields: with
        /// MainLayerIndex 1, index 1 gives Textures, index 0 gives WorldLayers[0] and index 2 gives
        /// WorldLayers[1].
        /// </summary>
        public ImageTexture[] TexturesFor(int index)
            => index == MainLayerIndex
                ? Textures
                : WorldLayers[index < MainLayerIndex ? index : index - 1].Textures;
    }

    public string Signature { get; }
    private OfficialWardrobeLibrary library;
    /// <summary>
    /// Prefers the character name from the loaded library and falls back to the normalized
    /// requested name while the library is missing or has no name.
    /// </summary>
    public string Model => string.IsNullOrEmpty(library?.Data?.Character) ? requestedModel : library.Data.Character;
    public bool IsDefault => selection.Values.All(value => value == "0");
    public string Context => context;
    public bool UsesEquippedWeapon { get; private set; }
    public bool HasFlight { get; }
    private readonly string requestedModel;
    private readonly Dictionary<string, string> selection;
    private readonly string context;
    private readonly bool cosmeticOwner;
    private readonly HashSet<string> leases = [];
    private string directionPrefix;
    private string directionSuffix;

    /// <summary>
    /// Replaces the placeholder set by the constructor once the background load has finished, and
    /// caches the result on the instance.
    /// </summary>
    private OfficialWardrobeLibrary ResolveLibrary()
    {
        if (library is { IsPlaceholder: false })
            return library;
        lock (LibraryGate)
        {
            if (Libraries.TryGetValue(requestedModel, out var loaded) && loaded is { IsPlaceholder: false })
            {
                library = loaded;
                return loaded;
            }
            if (OfficialWardrobeLibrary.TryGetLoadedByName(requestedModel, out var loadedLibrary)
                && loadedLibrary is { IsPlaceholder: false })
            {
                Libraries[requestedModel] = loadedLibrary;
                library = loadedLibrary;
                return loadedLibrary;
            }
        }
        return library;
    }

    public OfficialWardrobeAnimation(string model, string json, bool battle = false,
        string renderContext = null, bool cosmeticOwner = true)
    {
        context = renderContext ?? (battle ? "battle" : "map");
        this.cosmeticOwner = cosmeticOwner;
        requestedModel = NormalizeModelName(model);
        // Uses a cached real library, or one already loaded by OfficialWardrobeLibrary; otherwise
        // it falls back to a placeholder and starts a background load.
        lock (LibraryGate)
        {
            if (!Libraries.TryGetValue(requestedModel, out library)
                || library.IsPlaceholder)
            {
                if (OfficialWardrobeLibrary.TryGetLoadedByName(requestedModel, out var loadedLibrary)
                    && loadedLibrary is { IsPlaceholder: false })
                {
                    Libraries[requestedModel] = loadedLibrary;
                    library = loadedLibrary;
                }
                else
                {
                    library = null;
                }
            }
        }
        if (library is null)
        {
            library = new OfficialWardrobeLibrary(0);
            _ = PrepareLibraryAsync(requestedModel);
        }
        // The placeholder's defaults feed this selection, so an instance built before its library
        // loads keeps those defaults, plus the JSON overrides, for its whole life.
        selection = NormalizeSelection(library, json);
        // Instances with the same model, owner flag, view scopes and selection produce the same
        // Signature and therefore share cache entries; sorting by key makes the JSON text
        // independent of dictionary order.
        Signature = SourceSnapshot.Value + "/official-components-native-component-pixels-v2/"
            + requestedModel + "/" + cosmeticOwner + "/"
            + ClientConfig.GetGarmentViewScope() + "/"
            + ClientConfig.GetMountViewScope() + "/"
            + JsonSerializer.Serialize(selection
                .OrderBy(p => p.Key)
                .ToDictionary(p => p.Key, p => p.Value));
        var mountId = selection.GetValueOrDefault("mount", "0");
        HasFlight = mountId != "0" && library.Data.Items.FirstOrDefault(item => item.Id == mountId)?.Flying == true;
    }

    /// <summary>
    /// Returns true when any option outside the excluded set has a value other than "0", or when
    /// the model's library lists its own id among the always-assembled roles, or for the one model
    /// name checked at the end.
    /// </summary>
    public static bool RequiresAssembly(string json, string model = null)
    {
        if (!string.IsNullOrEmpty(json))
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.EnumerateObject().Any(option =>
                option.Name is not "skill_skins"
                and not "chat_bubble"
                and not "cute_pet"
                and not "classic_move_speed"
                and not "base_weapon"
                and not "base_weapon2"
                && option.Value.GetString() != "0"))
                return true;
        }

        if (string.IsNullOrEmpty(model))
            return false;
        var bare = NormalizeModelName(model);
        lock (LibraryGate)
        {
            if (Libraries.TryGetValue(bare, out var loaded) && !loaded.IsPlaceholder
                && loaded.Data.BodyMapping?.AlwaysRoles.Contains(loaded.Data.Id) == true)
                return true;
        }
        if (OfficialWardrobeLibrary.TryGetLoadedByName(bare, out var loadedLibrary)
            && loadedLibrary?.Data.BodyMapping?.AlwaysRoles.Contains(loadedLibrary.Data.Id) == true)
            return true;
        return string.Equals(bare, "孙小圣", StringComparison.Ordinal);
    }

    /// <summary>
    /// Starts from the library defaults and lets each JSON pair override or add a key, except the
    /// two skipped ones; a JSON null gives the defaults alone.
    /// </summary>
    private static Dictionary<string, string> NormalizeSelection(
        OfficialWardrobeLibrary library,
        string json)
    {
        var normalized = library.DefaultSelection();
        // skill_skins select per-skill cast clips rather than clothing, and chat_bubble is
        // likewise not clothing; neither is part of the assembly selection.
        foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string>>(
            string.IsNullOrEmpty(json) ? "{}" : json) ?? [])
        {
            if (pair.Key is "skill_skins" or "chat_bubble")
                continue;
            normalized[pair.Key] = pair.Value;
        }
        return normalized;
    }

    /// <summary>
    /// Directions run from 0 to 7. Without a real library it answers from a fixed list of common
    /// action names, so callers can plan before the library loads.
    /// </summary>
    public bool HasAction(string action, int direction)
    {
        if (direction is < 0 or >= 8)
            return false;
        var lib = ResolveLibrary();
        return lib is not null && !lib.IsPlaceholder
            ? lib.Data.Actions.ContainsKey(action)
            : action is "stand" or "guard" or "magic" or "rusha" or "rushb"
                or "walk" or "attack" or "defend" or "attacka" or "hit" or "die";
    }

    public async Task<Animation> LoadAsync(string action, int direction, bool loop = true)
    {
        if (disposed)
            throw new ObjectDisposedException(nameof(OfficialWardrobeAnimation));
        // The key includes Signature, so two instances share an entry only when their model,
        // selection and context match.
        var key = SharedKey(action, direction, loop);
        Task<Animation> task;
        lock (SharedGate)
        {
            if (!SharedCache.TryGetValue(key, out var entry))
            {
                entry = new()
                {
                    Task = Build(action, direction, loop),
                    Used = ++SharedClock,
                };
                SharedCache.Add(key, entry);
                GameLog.D($"[WardrobeFrameCache] miss key={key}");
            }
            else
            {
                entry.Used = ++SharedClock;
                GameLog.D($"[WardrobeFrameCache] hit key={key}");
            }
            // The leases set stops a second LoadAsync on the same key from the same instance
            // raising RefCount twice.
            if (leases.Add(key))
                entry.RefCount++;
            task = entry.Task;
        }

        try
        {
            // Every awaiting caller calls CompleteShared, but only the first call for this task
            // does anything, because the Complete flag stops the rest.
            var animation = await task;
            CompleteShared(key, task);
            UsesEquippedWeapon = animation.UsesEquippedWeapon;
            return animation;
        }
        catch
        {
            // The lease is dropped without lowering RefCount, because CompleteShared removes the
            // faulted entry, so the next LoadAsync builds again.
            lock (SharedGate)
            {
                leases.Remove(key);
                CompleteShared(key, task);
            }
            throw;
        }
    }

    /// <summary>Synchronously read a frame already produced by LoadAsync().</summary>
    public Animation Load(string action, int direction, bool loop = true)
    {
        var key = SharedKey(action, direction, loop);
        lock (SharedGate)
        {
            if (SharedCache.TryGetValue(key, out var entry) && entry.Task.IsCompletedSuccessfully)
                return entry.Task.Result;
        }
        throw new InvalidOperationException($"请先等待客户端原规则装配：{action}/{direction}");
    }

    /// <summary>
    /// Does nothing unless this instance holds the lease; RefCount never drops below zero, and a
    /// zero count makes the entry evictable at once if the cache is over budget.
    /// </summary>
    public void Release(string action, int direction, bool loop = true)
    {
        var key = SharedKey(action, direction, loop);
        lock (SharedGate)
        {
            if (!leases.Remove(key) || !SharedCache.TryGetValue(key, out var entry))
                return;
            entry.RefCount = Math.Max(0, entry.RefCount - 1);
            TrimShared();
        }
    }

    /// <summary>
    /// Keeps this instance's leases only on keys for one action and loop value, in any direction.
    /// For example, turning from walk to stand frees every walk clip and leases each finished stand
    /// direction already cached.
    /// </summary>
    public void RetainDirections(string action, bool loop = true)
    {
        var prefix = Signature + "|" + context + "|" + action + "|";
        var suffix = "|" + loop;
        lock (SharedGate)
        {
            directionPrefix = prefix;
            directionSuffix = suffix;
            // Registering here makes CompleteShared lease matching directions that finish later;
            // this lasts until Dispose.
            DirectionOwners.Add(this);
            foreach (var key in leases.Where(key => !key.StartsWith(prefix, StringComparison.Ordinal)
                || !key.EndsWith(suffix, StringComparison.Ordinal)).ToArray())
            {
                if (SharedCache.TryGetValue(key, out var entry))
                    entry.RefCount = Math.Max(0, entry.RefCount - 1);
                leases.Remove(key);
            }
            foreach (var pair in SharedCache)
            {
                if (!pair.Key.StartsWith(prefix, StringComparison.Ordinal)
                    || !pair.Key.EndsWith(suffix, StringComparison.Ordinal)
                    || !pair.Value.Task.IsCompletedSuccessfully)
                    continue;
                if (leases.Add(pair.Key))
                    pair.Value.RefCount++;
            }
            TrimShared();
        }
    }

    /// <summary>
    /// Builds every action and direction the runtime lists for the selection, reporting progress as
    /// done and total. Each clip is released right after loading, so it stays cached but can be
    /// evicted.
    /// </summary>
    public static async Task WarmAsync(
        string model,
        string json,
        bool battle,
        Action<int, int> progress = null)
    {
        // Default outfits skip the work and report 0 of 0.
        if (!RequiresAssembly(json, model))
        {
            GameLog.I($"[WardrobeWarm] model={model} default=true worker_bypassed=true");
            progress?.Invoke(0, 0);
            return;
        }
        var library = await EnsureLibraryReadyAsync(model);
        if (library is null || library.IsPlaceholder)
            throw new InvalidOperationException($"官服外观目录尚未就绪：{model}");
        using var animation = new OfficialWardrobeAnimation(model, json, battle);
        try
        {
            OfficialWardrobeLibrary.ActionChoice[] actions =
                await OfficialComponentRuntime.ActionsAsync(
                    model,
                    animation.selection,
                    animation.context,
                    true,
                    false,
                    false);
            var total = actions.Sum(item => item.Directions.Length);
            var done = 0;
            foreach (var action in actions)
            {
                foreach (var direction in action.Directions)
                {
                    // Outside battle every clip loops; in battle only guard, rusha, rushb and walk
                    // loop, so the loop flag matches the keys that battle callers request.
                    var loop = !battle || IsLoopingBattleAction(action.Id);
                    await animation.LoadAsync(action.Id, direction, loop);
                    progress?.Invoke(++done, total);
                    animation.Release(action.Id, direction, loop);
                }
            }
            GameLog.I($"[WardrobeWarm] complete model={model} context={animation.context} clips={done}");
        }
        catch (Exception ex)
        {
            GameLog.E($"[WardrobeWarm] failed model={model} context={animation.context} reason={ex}");
            throw;
        }
    }

    private string SharedKey(string action, int direction, bool loop)
        => Signature + "|" + context + "|" + action + "|" + direction + "|" + loop;

    /// <summary>
    /// Renders one clip, then turns each layer's frames into Godot images and textures. Identical
    /// frames share one texture, and the main layer is separated from the other world layers.
    /// </summary>
    private async Task<Animation> Build(string action, int direction, bool loop)
    {
        var total = Stopwatch.StartNew();
        var model = Model;
        var rendered = await OfficialComponentRuntime.RenderLegacyClipAsync(
            model,
            selection,
            context,
            action,
            direction,
            loop,
            cosmeticOwner);
        var assemblyMs = total.Elapsed.TotalMilliseconds;
        total.Restart();
        var uploads = new Dictionary<(int width, int height, string hash), (byte[] pixels, Godot.Image image, ImageTexture texture)>();
        var slices = 0;
        var maxSliceMs = 0d;
        UsesEquippedWeapon = rendered.UsesEquippedWeapon;
        // A single relative Z entry means one layer, so the render is merged into one frame list
        // and the main index is 0.
        var layeredRender = rendered.RelativeZ.Length > 1;
        var legacyLayers = layeredRender ? rendered.Layers : [rendered.Merge()];
        var main = layeredRender ? rendered.MainLayerIndex : 0;
        var worldLayers = new WorldLayer[legacyLayers.Length];
        for (var layerIndex = 0; layerIndex < legacyLayers.Length; layerIndex++)
        {
            var source = legacyLayers[layerIndex];
            var frames = new WasReader.FrameData[source.Length];
            var layerTextures = new Godot.ImageTexture[source.Length];
            for (var frameIndex = 0; frameIndex < source.Length; frameIndex++)
            {
                // Texture uploads run synchronously on the main thread, so the build works under a
                // per-process-frame budget: once the current process frame has spent 3 ms on
                // uploads, wait for the next process frame before continuing.
                while (true)
                {
                    // A new process frame restarts the shared slice timer; otherwise the build
                    // yields once the current frame has spent 3 ms, counting time spent by other
                    // builds.
                    var processFrame = Engine.GetProcessFrames();
                    if (UploadFrame != processFrame)
                    {
                        UploadFrame = processFrame;
                        UploadSlice.Restart();
                    }
                    if (UploadSlice.Elapsed.TotalMilliseconds < 3d)
                        break;
                    maxSliceMs = Math.Max(maxSliceMs, UploadSlice.Elapsed.TotalMilliseconds);
                    slices++;
                    await Engine.GetMainLoop()
                        .ToSignal(Engine.GetMainLoop(), SceneTree.SignalName.ProcessFrame);
                }
                var frame = source[frameIndex];
                Godot.Image image = null;
                Godot.ImageTexture texture = null;
                if (frame.Width > 0 && frame.Height > 0)
                {
                    // Frames match only on width, height and the SHA-256 of their pixels; the
                    // dictionary lives only for this build, so identical frames in two clips still
                    // get separate textures.
                    var key = (frame.Width, frame.Height, Convert.ToHexString(SHA256.HashData(frame.Pixels)));
                    if (!uploads.TryGetValue(key, out var upload))
                    {
                        image = Godot.Image.CreateFromData(frame.Width, frame.Height, false, Godot.Image.Format.Rgba8, frame.Pixels);
                        texture = ImageTexture.CreateFromImage(image);
                        upload = (frame.Pixels, image, texture);
                        uploads.Add(key, upload);
                    }
                    image = upload.image;
                    texture = upload.texture;
                    // Use the shared exact-pixel representative for every animation.
                    source[frameIndex] = frame with { Pixels = upload.pixels };
                }
                // Frame offsets are stored negated, and an empty frame keeps its size with a null
                // image and a null texture.
                frames[frameIndex] = new() { X = -frame.X, Y = -frame.Y, Width = frame.Width, Height = frame.Height, Img = image };
                layerTextures[frameIndex] = texture;
            }
            // Each layer takes its relative Z from the render, and the single merged layer uses 0.
            worldLayers[layerIndex] = new(layeredRender ? rendered.RelativeZ[layerIndex] : 0, frames, layerTextures);
        }
        GameLog.I($"[WardrobePerf] context={context} action={action} direction={direction} assembly_ms={assemblyMs:F1} unique_textures={uploads.Count} upload_slices={slices} max_shared_slice_ms={Math.Max(maxSliceMs, UploadSlice.Elapsed.TotalMilliseconds):F1}");
        GameLog.I($"[WardrobeAnimation] model={model} context={context} action={action} direction={direction} samples={worldLayers[main].Frames.Length} world_layers={worldLayers.Length - 1} native_rules=true");
        // The main layer's frames fill the record's own fields, and the other layers become
        // WorldLayers in their original order, which TexturesFor relies on.
        return new(worldLayers[main].Frames, worldLayers[main].Textures,
            rendered.Description, rendered.DescriptionSamples,
            rendered.UsesOwnerMaskAnchor, rendered.Premultiplied)
        {
            UsesEquippedWeapon = rendered.UsesEquippedWeapon,
            Rendered = rendered,
            MainLayerIndex = main,
            WorldLayers = [.. worldLayers.Where((_, index) => index != main)],
        };
    }

    /// <summary>
    /// A faulted or cancelled task removes its entry so the next request rebuilds. A successful one
    /// is marked complete, leased to matching direction owners, counted in SharedBytes and may
    /// trigger eviction.
    /// </summary>
    private static void CompleteShared(string key, Task<Animation> task)
    {
        lock (SharedGate)
        {
            if (!SharedCache.TryGetValue(key, out var entry)
                || !ReferenceEquals(entry.Task, task)
                || entry.Complete)
                return;
            if (task.IsFaulted || task.IsCanceled)
            {
                SharedCache.Remove(key);
                return;
            }
            // Bytes are added only here, once per entry, so eviction can subtract the same amount.
            entry.Complete = true;
            foreach (var owner in DirectionOwners)
            {
                if (key.StartsWith(owner.directionPrefix, StringComparison.Ordinal)
                    && key.EndsWith(owner.directionSuffix, StringComparison.Ordinal)
                    && owner.leases.Add(key))
                    entry.RefCount++;
            }
            entry.Bytes = AnimationBytes(task.Result);
            SharedBytes += entry.Bytes;
            TrimShared();
        }
    }

    /// <summary>
    /// Counts each distinct image once at 12 bytes per pixel: a 100 by 120 frame counts 144,000
    /// bytes, however many frames share that image.
    /// </summary>
    private static long AnimationBytes(Animation animation)
        => animation.Frames.Concat(animation.WorldLayers.SelectMany(layer => layer.Frames))
            .Where(frame => frame.Img is not null)
            .GroupBy(frame => frame.Img)
            .Sum(group => (long)group.First().Width * group.First().Height * 12L);

    /// <summary>
    /// Evicts completed entries with no leases, oldest Used first, until the total fits the budget.
    /// When nothing is evictable it stops, and the cache may stay over budget.
    /// </summary>
    private static void TrimShared()
    {
        while (SharedBytes > SharedBudgetBytes)
        {
            var pair = SharedCache.Where(pair => pair.Value.RefCount == 0
                    && pair.Value.Task.IsCompletedSuccessfully)
                .OrderBy(pair => pair.Value.Used).FirstOrDefault();
            if (pair.Key is null)
                break;
            SharedCache.Remove(pair.Key);
            SharedBytes -= pair.Value.Bytes;
            // Evicting frees the clip's textures and images, so no one else may still hold that
            // Animation; the zero RefCount is what allows this.
            DisposeAnimation(pair.Value.Task.Result);
            GameLog.D($"[WardrobeFrameCache] evict key={pair.Key}");
        }
    }

    /// <summary>
    /// Distinct stops a texture or image shared by several frames from being disposed twice.
    /// </summary>
    private static void DisposeAnimation(Animation animation)
    {
        foreach (var texture in animation.Textures.Concat(animation.WorldLayers.SelectMany(layer => layer.Textures)).Where(texture => texture is not null).Distinct())
            texture.Dispose();
        foreach (var image in animation.Frames
            .Concat(animation.WorldLayers.SelectMany(layer => layer.Frames))
            .Select(frame => frame.Img)
            .Where(image => image is not null)
            .Distinct())
            image.Dispose();
    }

    /// <summary>
    /// Lists the battle actions that repeat; all other battle actions play once, with loop set to
    /// false.
    /// </summary>
    public static bool IsLoopingBattleAction(string action)
        => action is "guard" or "rusha" or "rushb" or "walk";

    /// <summary>
    /// Maps the localized and English battle labels to library action ids, and passes any other
    /// name through unchanged.
    /// </summary>
    public static string BattleAction(string action) => action switch
    {
        "待战" or "idle" => "guard",
        "跑去" => "rusha",
        "返回" => "rushb",
        "移动" or "move" or "walk" => "walk",
        "攻击" or "暴击" or "attack" => "attack",
        "攻击2" or "attack2" => "attacka",
        "挨打" or "hit" => "hit",
        "死亡" or "death" => "die",
        "防御" or "defend" => "defend",
        "施法" or "cast" => "magic",
        _ => action,
    };

    private bool disposed;

    /// <summary>
    /// Gives back every lease and stops direction retention; clips that are still building stay in
    /// the cache until they complete and are later evicted.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        lock (SharedGate)
        {
            DirectionOwners.Remove(this);
            foreach (var key in leases)
            {
                if (SharedCache.TryGetValue(key, out var entry))
                    entry.RefCount = Math.Max(0, entry.RefCount - 1);
            }
            leases.Clear();
            TrimShared();
        }
    }

    /// <summary>
    /// One cache slot: the shared build task, its last-use clock value, its byte estimate, the
    /// number of instances holding a lease, and whether CompleteShared has already accounted for
    /// it.
    /// </summary>
    private sealed class SharedEntry
    {
        public Task<Animation> Task;
        public long Used;
        public long Bytes;
        public int RefCount;
        public bool Complete;
    }
}
