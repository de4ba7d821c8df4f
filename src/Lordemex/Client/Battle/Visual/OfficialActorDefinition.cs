/*
 * Builds the battle body definition for a unit's official costume, seen from the unit's current
 * facing direction. Load takes the actor clip from BattleVisualCache and decodes each action's
 * images and layers. It checks that every frame index fits the decoded images, preloads sound
 * cues, and caches the result for each clip object and direction. WithComponentsAsync takes a
 * definition from Load and, when the wardrobe needs assembly, rebuilds frame timing and offsets
 * from the component runtime's descriptions. It returns the original definition when no assembly
 * is needed or when component resources raise an IOException.
 */
using System.Linq;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.UI.Wardrobe;

namespace Lordemex.Client.Battle.Visual;

public sealed class OfficialActorDefinition
{
    public int Shape { get; private init; }
    public Vector2 CenterOffset { get; private init; }
    public Vector2 TopOffset { get; private init; }
    /// <summary>
    /// Returns At of the first Cast frame whose Attributes has bit 1 set. For example, frames at 0,
    /// 3 and 6 with attributes 0, 1 and 0 give 3. It throws when Cast is not in Actions or when no
    /// frame has the bit, so callers check CanCast first, as the load log does.
    /// </summary>
    public int ReleaseFrame => Actions[Cast].Frames.First(frame => (frame.Attributes & 1) != 0).At;
    public bool CanCast => Actions.ContainsKey(Cast);
    /// <summary>
    /// The weak table is keyed by the clip DTO instance, and each value maps a direction to a built
    /// definition. A cache entry lives only as long as its clip object, and each inner dictionary
    /// is locked on itself.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        BattleActorClipViewDto,
        System.Collections.Generic.Dictionary<int, OfficialActorDefinition>> ClipCache = new();

    public static OfficialActorDefinition Load(BattleUnitEntity unit)
    {
        // 装束决定官服身体的最终姿态；没有装束或装束不带 actor 时才使用角色默认官服身体。
        var actorFile = unit.HasMeta("official_actor")
            ? unit.GetMeta("official_actor").AsString()
            : string.IsNullOrEmpty(unit.OfficialCosmeticActor) ? null : unit.OfficialCosmeticActor;
        if (!BattleVisualCache.TryGetActorClip(unit.UnitNumber, actorFile, unit.ModelKey, out BattleActorClipViewDto clip))
            throw new System.NotSupportedException($"该角色官服演出定义尚未随战斗下发：unit={unit.UnitNumber} model={unit.ModelKey} actor={actorFile ?? ""}");
        var cache = ClipCache.GetOrCreateValue(clip);
        // Only the lookup is locked and the build runs outside the lock. Two concurrent loads for
        // the same clip and direction can both build, and the later store replaces the earlier
        // one.
        lock (cache)
        {
            if (cache.TryGetValue(unit.方向, out var reusableDefinition))
                return reusableDefinition;
        }
        var actorDirectory = string.IsNullOrEmpty(actorFile) ? null
            : actorFile.Replace('\\', '/').TrimStart('/');
        var actions = new System.Collections.Generic.Dictionary<string, ActionClip>(System.StringComparer.Ordinal);
        var sounds = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Sound>>(System.StringComparer.Ordinal);
        foreach (var (actionId, dto) in clip.Actions)
        {
            var frames = dto.Frames.Select(f => new Frame(f.At, f.Image, f.Wait, f.Attributes)).ToArray();
            var sourceImages = "";
            // An action uses a slot handle only when an actor directory exists and has a handle
            // for this action id. Its images then come from the handle, and its layers are
            // skipped.
            var usesActorHandle = !string.IsNullOrEmpty(actorDirectory)
                && BaseModelHd.TryGetActorSlotHandle(actorDirectory, actionId, out sourceImages);
            // The "handle:" prefix only marks the path kept in ActionClip.ImagePath and in error
            // messages. Handle images are decoded from sourceImages directly.
            var imagePath = usesActorHandle
                ? "handle:" + sourceImages : BattleVisualCache.BuildAssetPath(dto.AssetRef, "sp");
            var images = usesActorHandle
                ? WasAnimCache.GetOrDecodeHandle(sourceImages, unit.方向)
                : WasAnimCache.GetOrDecode(AssetPaths.ClientAsset(ResourcePackRegistry.KeyFromAssetPath(imagePath)), unit.方向);
            // Each frame's Image must be below the decoded frame count. With 8 decoded frames, an
            // image index of 8 throws.
            if (!images.IsValid || frames.Any(frame => frame.Image >= images.Frames.Length))
                throw new System.IO.InvalidDataException("官服动作帧与图片不匹配：" + imagePath);
            var actionSounds = dto.Sounds.Select(cue => new Sound(cue.ImageFrame, cue.SoundKey, cue.Volume)).ToArray();
            if (actionSounds.Length != 0)
            {
                // Only actions with cues get a sounds entry, and every cue key is preloaded.
                sounds[actionId] = actionSounds.ToList();
                foreach (var sound in actionSounds)
                    OfficialBattleSound.Preload(sound.Key);
            }
            var layers = usesActorHandle
                ? System.Array.Empty<Layer>()
                : dto.Layers.Select(layer => new Layer(BattleVisualCache.BuildAssetPath(layer.AssetRef, "sp"), layer.Directions, layer.Z)).ToArray();
            // Layers are checked against the same action frames, so each layer needs at least as
            // many frames as the action's highest image index.
            foreach (var layer in layers)
            {
                var decoded = WasAnimCache.GetOrDecode(AssetPaths.ClientAsset(ResourcePackRegistry.KeyFromAssetPath(layer.ImagePath)), unit.方向);
                if (!decoded.IsValid || frames.Any(frame => frame.Image >= decoded.Frames.Length))
                    throw new System.IO.InvalidDataException("官服部件帧与动作不匹配：" + layer.ImagePath);
            }
            actions.Add(actionId, new ActionClip(frames, dto.End, images, actionSounds, imagePath, dto.Directions,
                dto.AttackSpace, layers));
        }
        // Actions without an explicit "stand" sound list fall back to the idle action's list under
        // "stand".
        if (!sounds.ContainsKey("stand") && sounds.TryGetValue(clip.Idle, out var idleSounds))
            sounds["stand"] = idleSounds;
        var center = clip.CenterOffset; var top = clip.TopOffset;
        // Missing offset components default to 0, so a center array of [12] gives (12, 0).
        var definition = new OfficialActorDefinition
        { Shape = clip.ShapeId, CenterOffset = new(center.Length > 0 ? center[0] : 0f, center.Length > 1 ? center[1] : 0f),
          TopOffset = new(top.Length > 0 ? top[0] : 0f, top.Length > 1 ? top[1] : 0f), Idle = clip.Idle, Cast = clip.Cast,
          Hit = clip.Hit, Actions = actions, SourceSounds = sounds };
        lock (cache) cache[unit.方向] = definition;
        GameLog.I($"[OfficialActor.LOAD] unit={unit.UnitNumber} shape={definition.Shape} direction={unit.方向} release={(definition.CanCast ? definition.ReleaseFrame.ToString() : "none")}");
        return definition;
    }
    public sealed record Frame(int At, int Image, int Wait, int Attributes);
    public sealed record Sound(int ImageFrame, string Key, float Volume);
    public sealed record Layer(string ImagePath, int Directions, int Z);
    public sealed record ActionClip(Frame[] Frames, int End, WasAnimCache.Entry Images, Sound[] Sounds,
        string ImagePath, int Directions, int AttackSpace, Layer[] Layers);
    public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, JsonElement>> ComponentClips { get; private init; } = new();
    public System.Collections.Generic.Dictionary<string, WasReader.SpriteClip> ComponentSources { get; private init; } = new();
    private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Sound>> SourceSounds { get; init; } = new();
    public string Idle { get; private init; } = "";
    public string Cast { get; private init; } = "";
    public string Hit { get; private init; } = "";
    public System.Collections.Generic.Dictionary<string, ActionClip> Actions { get; private init; } = new();

    public static async System.Threading.Tasks.Task<OfficialActorDefinition> WithComponentsAsync(
        BattleUnitEntity unit, OfficialActorDefinition original)
    {
        if (!OfficialWardrobeAnimation.RequiresAssembly(unit.OfficialWardrobeJson, unit.OfficialWardrobeModel))
            return original;
        var structural = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(unit.OfficialWardrobeJson);
        // This is true only when the ClientStore instance exists and owns a character with this
        // id. A null instance gives false through the comparison with true.
        var premiumClientView = DORSAREN.Autoload.ClientStore.Instance?.Characters.Any(
            character => character.Id == unit.CharacterId) == true;
        var clips = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, JsonElement>>();
        var actions = new System.Collections.Generic.Dictionary<string, ActionClip>();
        var componentSources = new System.Collections.Generic.Dictionary<string, WasReader.SpriteClip>();
        OfficialWardrobeLibrary.ActionChoice[] choices;
        System.Collections.Generic.Dictionary<(string, int, bool), JsonElement> descriptions;
        try
        {
            choices = await OfficialComponentRuntime.ActionsAsync(
                unit.OfficialWardrobeModel, structural, "battle", premiumClientView);
            // Each cue is one action direction with its looping flag. The same flag is computed
            // again in the loop below and must match, because descriptions are looked up by (id,
            // direction, flag).
            var cues = choices.SelectMany(action =>
            {
                // An action loops when it is the idle action, or when it is new to this body and
                // the wardrobe rules mark it as a looping battle action.
                var isLoopingIdle = action.Id == original.Idle
                    || (!original.Actions.ContainsKey(action.Id) && OfficialWardrobeAnimation.IsLoopingBattleAction(action.Id));
                return action.Directions.Select(direction => (action.Id, direction, isLoopingIdle));
            }).ToArray();
            descriptions = await OfficialComponentRuntime.DescribeBundleAsync(
                unit.OfficialWardrobeModel, structural, "battle", cues, premiumClientView);
            // Source ids come from every description's Sources array, with duplicates removed.
            var componentSourceIds = descriptions.Values.SelectMany(description =>
                description.GetProperty("Sources").EnumerateArray().Select(source => source.GetProperty("Id").GetString()))
                .Distinct().ToArray();
            // Sources are made available concurrently, then prepared one by one, before the source
            // cache is trimmed.
            await System.Threading.Tasks.Task.WhenAll(componentSourceIds.Select(OfficialComponentRuntime.EnsureSourceAvailableAsync));
            foreach (var sourceId in componentSourceIds)
                componentSources[sourceId] = await OfficialComponentRuntime.Sources.PrepareAsync(sourceId);
            OfficialComponentRuntime.Sources.Trim();
        }
        catch (System.IO.IOException exception)
        {
            // 装扮原件缺失只回退到基础战斗模型；其他错误仍会直接暴露。
            OfficialComponentRuntime.NotifyResourceDownloadFallback(exception.Message);
            GameLog.W($"[OfficialActor.COMPONENTS] unit={unit.UnitNumber} 装扮原件缺失或不可用，回退基础战斗模型 reason={exception.Message}");
            return original;
        }
        foreach (var action in choices)
        {
            var isLoopingIdle = action.Id == original.Idle
                || (!original.Actions.ContainsKey(action.Id) && OfficialWardrobeAnimation.IsLoopingBattleAction(action.Id));
            var componentDescriptions = new System.Collections.Generic.Dictionary<int, JsonElement>();
            foreach (var direction in action.Directions)
                componentDescriptions.Add(direction, descriptions[(action.Id, direction, isLoopingIdle)]);
            // The unit's direction must be among the action's directions, or this lookup throws.
            var current = componentDescriptions[unit.方向];
            // at accumulates waits, so each frame's At is the sum of the earlier waits. Waits 2, 3
            // and 4 give At values 0, 2 and 5, and End 9. The lambda updates at while ToArray
            // runs, so End is only valid after that.
            var at = 0;
            var frames = current.GetProperty("Description").EnumerateArray().Select(frame =>
            {
                var value = new Frame(at, frame.GetProperty("Frame").GetInt32(), frame.GetProperty("WaitTime").GetInt32(),
                    frame.GetProperty("Attributes").GetInt32());
                at += value.Wait;
                return value;
            }).ToArray();
            var extra = current.GetProperty("ExtraData").GetBytesFromBase64();
            // The first ExtraData byte sets the attack space. When there is none, the original
            // action's value is used, then 0.
            var attackSpace = extra.Length > 0 ? extra[0] : original.Actions.GetValueOrDefault(action.Id)?.AttackSpace ?? 0;
            // Actions the original body lacks get an empty image entry and no layers, and they
            // borrow cues from the original's source sounds.
            if (!original.Actions.ContainsKey(action.Id))
            {
                var actionSounds = original.SourceSounds.GetValueOrDefault(action.Id)?.ToArray() ?? System.Array.Empty<Sound>();
                foreach (var cue in actionSounds)
                    OfficialBattleSound.Preload(cue.Key);
                actions.Add(action.Id, new ActionClip(frames, at, new WasAnimCache.Entry(), actionSounds,
                    "", componentDescriptions.Count, attackSpace, System.Array.Empty<Layer>()));
            }
            else actions.Add(action.Id, original.Actions[action.Id] with
            { Frames = frames, End = at, Directions = componentDescriptions.Count, AttackSpace = attackSpace });
            clips.Add(action.Id, componentDescriptions);
        }
        // The idle action must be among the choices, or this throws. Its description in the unit's
        // direction supplies the new geometry.
        var idleDescription = clips[original.Idle][unit.方向];
        var geometry = idleDescription.GetProperty("Geometry");
        var center = geometry.GetProperty("CenterOffset"); var top = geometry.GetProperty("TopOffset");
        GameLog.I($"[OfficialActor.COMPONENTS] unit={unit.UnitNumber} actions={clips.Count} source=server_description");
        // Unlike Load, these offsets need at least two elements in each geometry array.
        return new OfficialActorDefinition
        {
            Shape = original.Shape,
            CenterOffset = new Vector2(center[0].GetSingle(), center[1].GetSingle()),
            TopOffset = new Vector2(top[0].GetSingle(), top[1].GetSingle()),
            Idle = original.Idle, Cast = original.Cast, Hit = original.Hit,
            Actions = actions, SourceSounds = original.SourceSounds, ComponentClips = clips,
            ComponentSources = componentSources
        };
    }
}
