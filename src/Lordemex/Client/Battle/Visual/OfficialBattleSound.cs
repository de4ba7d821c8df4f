/*
 * Plays named sound events as Godot audio player nodes. A definition is built once per key from
 * BattleVisualCache data and then kept in a locked static cache. Play has three paths. UI keys go
 * to the global SfxManager and return a silent node. Keys whose clip is not yet available get a
 * placeholder node that starts when an async request calls back. Any other key either reuses an
 * active player or caps the count of active players before starting a new one.
 * StartPlaybackOnPlayer picks one weighted sample per layer and mixes the layers, or plays a
 * single decoded WAV. Release is the shared teardown path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;

namespace Lordemex.Client.Battle.Visual;

public partial class OfficialBattleSound : AudioStreamPlayer
{
    /// <summary>
    /// Play queries this group to find the active players for a key and emitter; Release takes
    /// nodes out of it.
    /// </summary>
    public const string GroupName = "official_skill_audio";
    private sealed record Sample(string Bank, int Index, int Weight);

    /// <summary>
    /// Previous is mutable and lives on the cached definition, so the last pick is shared by every
    /// play of that event.
    /// </summary>
    private sealed record Layer(Sample[] Samples, float Volume, string Selection)
    {
        public int Previous = -1;
    }

    /// <summary>
    /// WavStream is set only when the clip has no layers and carries a WAV hash.
    /// </summary>
    private sealed record Definition(
        string Event,
        string SourceSha,
        int MaxInstances,
        float Pitch,
        Layer[] Layers,
        AudioStreamWav WavStream = null);

    private static readonly Dictionary<string, Definition> Cache =
        new(StringComparer.Ordinal);

    private static readonly object CacheLock = new();
    /// <summary>
    /// Each new player gets the next serial, so a lower serial means an older player when choosing
    /// which one to replace.
    /// </summary>
    private static long _nextSerial;
    private long _serial;
    private string _key = "";
    private int? _emitter;
    private bool _released;

    public int[] SelectedSamples { get; private set; } = Array.Empty<int>();
    /// <summary>
    /// This per-thread flag stops re-entry: if the global manager calls back into Play for the same
    /// UI key, the nested call skips routing and returns a silent node.
    /// </summary>
    [ThreadStatic]
    private static bool _routingStaticUiToSfx;

    /// <summary>
    /// Builds the definition outside the lock and stores it afterwards. A key the visual cache
    /// cannot supply throws NotSupportedException.
    /// </summary>
    private static Definition Load(string key)
    {
        lock (CacheLock)
        {
            if (Cache.TryGetValue(key, out var cached))
                return cached;
        }

        if (!BattleVisualCache.TryGetSound(key, out var clip))
            throw new NotSupportedException("官服声音事件尚未下发或解析：" + key);
        var layers = clip.Layers
            .Select(layer =>
            {
                // Unknown modes are inferred from the sample count, so three samples become
                // random_no_immediate_repeat and one sample becomes single.
                var selection = layer.Selection is "single"
                    or "random_no_immediate_repeat"
                    or "sequential_event_restart"
                    ? layer.Selection
                    : layer.Samples.Count > 1
                        ? "random_no_immediate_repeat"
                        : "single";
                return new Layer(layer.Samples.Select(sample =>
                {
                    var bankPath =
                        $"client/assets/官服原始/{sample.BankSha256}.fsb5";
                    // Every bank referenced by the event is prewarmed while the definition is
                    // built, before any playback asks for it.
                    OfficialAudioLoader.Prewarm(bankPath);
                    return new Sample(
                        bankPath,
                        sample.SampleIndex,
                        sample.Weight);
                }).ToArray(),
                layer.Volume,
                selection);
            })
            .ToArray();
        AudioStreamWav wavStream = null;
        var sourceSha = clip.WavSha256 ?? string.Empty;
        if (layers.Length == 0 && !string.IsNullOrEmpty(sourceSha))
        {
            wavStream = OfficialAudioLoader.LoadWavBySha(sourceSha)
                ?? throw new InvalidDataException("官服原始WAV解码失败：" + key);
        }
        var definition = new Definition(
            key, sourceSha, clip.MaxInstances, clip.PitchScale,
            layers, wavStream);
        lock (CacheLock)
            Cache[key] = definition;
        GameLog.I($"[OfficialSound.LOAD] event={definition.Event} " +
            $"layers={(wavStream != null ? 1 : layers.Length)} " +
            $"max_instances={definition.MaxInstances}");
        return definition;
    }

    /// <summary>Loads and caches the event's definition ahead of play; throws when it is missing.
    /// UI events play through the global effects player and are not loaded here.</summary>
    public static void Preload(string key)
    {
        // Blank keys return without loading. UI keys are skipped because Play hands them to the
        // global manager.
        if (string.IsNullOrWhiteSpace(key) || OfficialStaticUiAssets.HasUiSfx(key))
            return;
        Load(key);
    }

    /// <summary>
    /// This node never joins the group, so it is never reused and never counts against an event's
    /// instance limit.
    /// </summary>
    private static OfficialBattleSound CreateNoopPlayer(
        Node parent,
        string key,
        int? emitter)
    {
        var player = new OfficialBattleSound
        {
            _key = key,
            _emitter = emitter,
            _serial = ++_nextSerial
        };
        parent.AddChild(player);
        // A silent player has nothing to finish, so it frees itself on the next idle step.
        Callable.From(() => player.Release("noop")).CallDeferred();
        return player;
    }

    public static OfficialBattleSound Play(
        Node parent,
        string key,
        float cueVolume = 1f,
        int? emitter = null,
        bool reusePlayingEvent = false)
    {
        if (string.IsNullOrWhiteSpace(key))
            return CreateNoopPlayer(parent, key ?? "", emitter);

        if (OfficialStaticUiAssets.HasUiSfx(key))
        {
            if (!_routingStaticUiToSfx &&
                SfxManager.Instance is { } global)
            {
                _routingStaticUiToSfx = true;
                try
                {
                    global.PlayOfficialEvent(key);
                }
                finally
                {
                    _routingStaticUiToSfx = false;
                }
            }
            return CreateNoopPlayer(parent, key, emitter);
        }

        bool alreadyLoaded;
        lock (CacheLock)
            alreadyLoaded = Cache.ContainsKey(key);

        // The placeholder joins the group at once, so later calls count it toward MaxInstances and
        // may release it as the oldest. Until the callback runs it is not Playing, so reuse skips
        // it.
        if (!alreadyLoaded &&
            !BattleVisualCache.TryGetSound(key, out _))
        {
            var pendingPlayer = new OfficialBattleSound
            {
                _key = key,
                _emitter = emitter,
                _serial = ++_nextSerial,
                Bus = "Master"
            };
            parent.AddChild(pendingPlayer);
            pendingPlayer.AddToGroup(GroupName);
            BattleVisualCache.RequestSoundAsync(key, () =>
            {
                // By the time the clip arrives, the node may have been freed, released or removed
                // from the tree; starting playback then would act on a dead or orphaned node.
                if (!GodotObject.IsInstanceValid(pendingPlayer) ||
                    pendingPlayer._released ||
                    !pendingPlayer.IsInsideTree())
                {
                    return;
                }

                try
                {
                    var definition = Load(key);
                    StartPlaybackOnPlayer(
                        pendingPlayer,
                        definition,
                        cueVolume);
                }
                catch (Exception ex)
                {
                    GameLog.W($"[OfficialSound.ASYNC] deferred play failed ({key}): {ex.Message}");
                    // Load or stream setup can throw here, and the node is released so that a
                    // failed placeholder does not stay in the group.
                    if (GodotObject.IsInstanceValid(pendingPlayer) &&
                        !pendingPlayer._released)
                    {
                        pendingPlayer.Release("async_failed");
                    }
                }
            });
            return pendingPlayer;
        }
        var definition = Load(key);
        // A null emitter matches only other null emitters. Sorting by serial puts the oldest
        // player first.
        var activePlayers = parent.GetTree().GetNodesInGroup(GroupName)
            .OfType<OfficialBattleSound>()
            .Where(player => player._key == key &&
                player._emitter == emitter)
            .OrderBy(player => player._serial)
            .ToArray();
        // The volume is on a 0–100 scale. For example, 80 with a cue of 0.5 gives 0.4 linear,
        // which is about −7.96 dB.
        var masterVolume = (SfxManager.Instance?.GetVolume() ??
            DORSAREN.Network.ClientConfig.GetSfxVolume()) / 100f;
        var targetDb = Mathf.LinearToDb(masterVolume * cueVolume);
        // Reuse only updates the volume, and the sound keeps playing from its current position.
        if (reusePlayingEvent)
        {
            var active = activePlayers
                .FirstOrDefault(player => player.Playing);
            if (active != null)
            {
                active.VolumeDb = targetDb;
                GameLog.I($"[OfficialSound.REUSE] event={definition.Event} " +
                    $"instance={active._serial} position={active.GetPlaybackPosition():F6} " +
                    $"user_volume={masterVolume:F2}");
                return active;
            }
        }
        // A limit of zero or less means unlimited. Only one player is released per call, so with a
        // limit of 2 and two active players the oldest goes and the new one brings the count back
        // to 2.
        if (definition.MaxInstances > 0 &&
            activePlayers.Length >= definition.MaxInstances)
        {
            activePlayers[0].Release("replace_oldest");
        }
        var player = new OfficialBattleSound
        {
            _key = key,
            _emitter = emitter,
            _serial = ++_nextSerial,
            Bus = "Master"
        };
        parent.AddChild(player);
        player.AddToGroup(GroupName);
        StartPlaybackOnPlayer(player, definition, cueVolume);
        return player;
    }

    private static void StartPlaybackOnPlayer(
        OfficialBattleSound player,
        Definition definition,
        float cueVolume)
    {
        var masterVolume = (SfxManager.Instance?.GetVolume() ??
            DORSAREN.Network.ClientConfig.GetSfxVolume()) / 100f;
        var targetDb = Mathf.LinearToDb(masterVolume * cueVolume);
        AudioStream stream;
        int[] selected;
        if (definition.WavStream != null)
        {
            stream = definition.WavStream;
            selected = new[] { 0 };
        }
        else if (definition.Layers.Length > 0)
        {
            var multi = new AudioStreamSynchronized
            {
                StreamCount = definition.Layers.Length
            };
            // Layers with no samples are skipped, and their entry stays 0.
            selected = new int[definition.Layers.Length];
            for (var li = 0; li < definition.Layers.Length; li++)
            {
                var layer = definition.Layers[li];
                if (layer.Samples.Length == 0)
                    continue;
                // Unless the mode is single, the index chosen last time is excluded. If that
                // leaves nothing, all samples are used again.
                var eligible = layer.Samples
                    .Where(s => layer.Selection == "single" ||
                        s.Index != layer.Previous)
                    .ToArray();
                if (eligible.Length == 0)
                    eligible = layer.Samples;
                // Weights 3 and 1 give a total of 4. Ticket 3 drops to 0 on the first sample and
                // picks it, while ticket 4 falls through to the second. Math.Max keeps the range
                // valid when every weight is 0; in that case no sample reaches 0 and eligible[0]
                // is used.
                var total = Math.Max(1, eligible.Sum(s => s.Weight));
                var ticket = GD.RandRange(1, total);
                Sample chosen;
                if (layer.Selection == "sequential_event_restart")
                {
                    // 官方步枪链每次新产生声音事件时只重启一次链首，
                    // 不能在一个长事件内部跳到链尾。
                    chosen = layer.Samples[0];
                }
                else
                {
                    chosen = eligible.FirstOrDefault(
                        s => (ticket -= s.Weight) <= 0) ?? eligible[0];
                }
                // The choice is recorded even in sequential mode, which ignores it and always
                // starts from the first sample.
                layer.Previous = chosen.Index;
                selected[li] = chosen.Index;
                var sampleStream = OfficialAudioLoader.LoadFsbStream(
                    chosen.Bank,
                    chosen.Index);
                multi.SetSyncStream(li, sampleStream);
                // Mono samples get an extra factor of 1/√2, so at layer volume 1 a mono sample
                // sits at about −3.01 dB and a stereo one at 0 dB.
                multi.SetSyncStreamVolume(
                    li,
                    Mathf.LinearToDb(layer.Volume *
                        (sampleStream.Stereo ? 1f : 1f / Mathf.Sqrt(2f))));
            }
            stream = multi;
        }
        else
        {
            // A definition with neither a WAV nor layers has nothing to play, so the node is
            // released immediately.
            player.Release("empty_layers");
            return;
        }

        player.Stream = stream;
        player.SelectedSamples = selected;
        player.VolumeDb = targetDb;
        player.PitchScale = definition.Pitch;
        // Playback that ends on its own goes through the same Release path as a replacement or a
        // failure.
        player.Finished += () => player.Release("finished");
        player.Play();
        GameLog.I($"[OfficialSound.PLAY] event={definition.Event} " +
            $"instance={player._serial} samples={string.Join(',', selected)} " +
            $"layers={selected.Length} duration={stream.GetLength():F6} " +
            $"user_volume={masterVolume:F2} pitch={player.PitchScale:F2} " +
            $"unit={player._emitter}");
    }

    /// <summary>
    /// Release runs once; the flag makes later calls do nothing, so the Finished handler and an
    /// explicit release cannot both tear the node down.
    /// </summary>
    public void Release(string reason)
    {
        if (_released)
            return;
        _released = true;
        Stop();
        if (IsInGroup(GroupName))
            RemoveFromGroup(GroupName);
        // QueueFree defers the actual freeing, which is why async callbacks also check the
        // _released flag.
        QueueFree();
        GameLog.I($"[OfficialSound.END] key={_key} instance={_serial} reason={reason}");
    }
}
