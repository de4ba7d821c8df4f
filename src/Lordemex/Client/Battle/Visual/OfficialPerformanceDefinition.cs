/*
 * Turns a skill name into a battle effect definition, validated and cached for the client. A
 * catalog maps the skill to a numeric id, whose JSON file is parsed, narrowed to a caster-side
 * variant when one exists, and checked against the features the player supports. Every image the
 * timeline names is decoded through WasAnimCache before any frame index is accepted. A successful
 * result is stored per skill and side argument, so later calls return the same object. A separate
 * interface declares the begin, per-frame sample, sound and cancel calls of a melee reaction.
 */
using Godot;
using DORSAREN.Net;
using Lordemex.Client;
using System.Collections.Generic;
using System.Text.Json;
using System;
using System.IO;
using System.Linq;


namespace Lordemex.Client.Battle.Visual;

public sealed class OfficialPerformanceDefinition
{
    /// <summary>
    /// Keyed by the allied argument exactly as passed, so null, true and false give three entries
    /// even for a skill without variants. Only fully validated definitions get here, because the
    /// Add runs after every check.
    /// </summary>
    private static readonly Dictionary<(string Skill, bool? Allied), OfficialPerformanceDefinition> Cache = new();
    public int MagicId { get; private init; }
    public string SelectedSide { get; private init; } = "shared";
    public string SourceSha { get; private init; } = "";
    public int AxisFps { get; private init; }
    public int EndFrame { get; private init; }
    public int HitFrame { get; private init; }
    public AnchorPart Part { get; private init; }
    public bool IsField { get; private init; }
    public int LayerBaseZ { get; private init; }
    public Color BackgroundColor { get; private init; }
    public int BackgroundAlpha { get; private init; }
    public SoundCue Sound { get; private init; }
    public string CastSound { get; private init; }    public Attack[] Attacks { get; private init; } = Array.Empty<Attack>();
    public Layer[] Layers { get; private init; } = Array.Empty<Layer>();
    public Dictionary<string, WasAnimCache.Entry> Images { get; private init; } = new();
    /// <summary>
    /// Throws NotSupportedException for content the player cannot play yet, and
    /// InvalidDataException for missing caster side or broken data; nothing is cached when either
    /// is thrown.
    /// </summary>
    public static OfficialPerformanceDefinition Load(string skill, bool? allied = null)
    {
        if (Cache.TryGetValue((skill, allied), out var cached)) return cached;
        // The catalog is read and parsed again on every cache miss.
        if (!JsonSerializer.Deserialize<Dictionary<string, int>>(RuntimeDataStore.ReadText("official_battle/catalog.json"))!.TryGetValue(skill, out var magic))
        {
            var reason = "官服演出身份尚未关联";
            // The coverage file only refines the error text; without it, or without an entry for
            // the skill, the default reason is kept.
            if (RuntimeDataStore.Exists("official_battle/inventory/project_coverage.json"))
            {
                using var coverage = JsonDocument.Parse(RuntimeDataStore.ReadText("official_battle/inventory/project_coverage.json"));
                if (coverage.RootElement.TryGetProperty(skill, out var record))
                    reason = record.GetProperty("reason").GetString();
            }
            throw new NotSupportedException($"{skill}的官服演出未覆盖：{reason}");
        }
        using var document = JsonDocument.Parse(RuntimeDataStore.ReadText($"official_battle/{magic}.json"));
        var root = document.RootElement;
        string selectedSide = "shared";
        // With variants, every later lookup reads from the chosen variant object instead of the
        // file root. For example, allied true selects key "1" and false selects "0". Without
        // variants the side stays "shared".
        if (root.TryGetProperty("variants", out var variants))
        {
            if (root.GetProperty("variant_selector").GetString() != "caster_allied")
                throw new NotSupportedException($"官服演出变体选择类型尚未接入：{skill}");
            if (allied is null)
                throw new InvalidDataException($"官服双阵营演出缺少施法者阵营：{skill}");
            selectedSide = allied.Value ? "1" : "0";
            root = variants.GetProperty(selectedSide);
        }
        string castSound = null;
        // A cast sound is accepted only when it fires at cast start on frame 0. Its key joins the
        // event project and event name with a colon.
        if (root.TryGetProperty("cast_sound", out var cast) && cast.ValueKind != JsonValueKind.Null)
        {
            if (cast.GetProperty("trigger").GetString() != "cast_start" || cast.GetProperty("frame").GetInt32() != 0)
                throw new NotSupportedException($"官服施法声音触发类型尚未接入：{skill}");
            castSound = $"{cast.GetProperty("event_project").GetString()}:{cast.GetProperty("event").GetString()}";
        }        var timeline = root.GetProperty("timeline");
        var hitFrames = timeline.GetProperty("hit_frames").EnumerateArray().Select(x => x.GetInt32()).ToArray();
        // Exactly one hit frame is required, and that single value becomes HitFrame.
        if (hitFrames.Length != 1) throw new NotSupportedException("多段命中尚未通过本轮播放验收");
        var layers = timeline.GetProperty("layers").EnumerateArray().Select(item =>
        {
            var keys = item.GetProperty("keys").EnumerateArray().ToArray();
            // A layer with a single key stays still, and that key's x and y become its Offset.
            if (keys.Length != 1) throw new NotSupportedException("移动轨道尚未接入");
            return new Layer(
                item.GetProperty("image").GetString(), item.GetProperty("z").GetInt32(),
                item.GetProperty("begin_frame").GetInt32(), item.GetProperty("end_frame").GetInt32(),
                item.GetProperty("image_frames").EnumerateArray().Select(x => x.GetInt32()).ToArray(),
                new Vector2(keys[0].GetProperty("x").GetInt32(), keys[0].GetProperty("y").GetInt32()));
        }).ToArray();
        var images = new Dictionary<string, WasAnimCache.Entry>();
        foreach (var asset in root.GetProperty("images").EnumerateArray())
        {
            var assetPath = asset.GetProperty("asset_path").GetString();
            // Only single-direction assets pass.
            if (asset.GetProperty("metadata").GetProperty("dirs").GetInt32() != 1)
                throw new NotSupportedException($"多方向特效尚未通过本轮播放验收：{assetPath}");
            var entry = WasAnimCache.GetOrDecodeSkillFx(assetPath);
            if (!entry.IsValid) throw new InvalidDataException($"官服素材缓存解码失败：{assetPath}");
            // A repeated image name makes Dictionary.Add throw, so names must be unique within one
            // file.
            images.Add(asset.GetProperty("name").GetString(), entry);
        }
        // This runs after all images are decoded, so every layer frame can be bounds-checked. An
        // image with 8 frames allows indices 0 to 7. A layer naming an image absent from the list
        // makes the indexer throw KeyNotFoundException.
        foreach (var layer in layers)
            if (layer.ImageFrames.Any(frame => frame < 0 || frame >= images[layer.Image].Frames.Length))
                throw new InvalidDataException("官服时间轴引用了不存在的图片帧");
        var sound = root.GetProperty("sound");
        // Read as four entries in RGBA order: the first three become the color, and alpha is kept
        // apart as an int.
        var background = timeline.GetProperty("background_rgba");
        // field and layer_base_z are optional and default to false and 0. perform_part is cast
        // straight to AnchorPart without a range check.
        var definition = new OfficialPerformanceDefinition
        {
            MagicId = magic,
            AxisFps = timeline.GetProperty("axis_fps").GetInt32(),
            CastSound = castSound,
            SelectedSide = selectedSide,
            BackgroundColor = Color.Color8(background[0].GetByte(), background[1].GetByte(), background[2].GetByte()),
            BackgroundAlpha = background[3].GetInt32(),
            Sound = sound.ValueKind == JsonValueKind.Null ? null : new SoundCue(
                sound.GetProperty("frame").GetInt32(),
                $"{sound.GetProperty("event_project").GetString()}:{sound.GetProperty("event").GetString()}"),
            EndFrame = timeline.GetProperty("end_frame").GetInt32(),
            HitFrame = hitFrames[0],
            Part = (AnchorPart)root.GetProperty("config").GetProperty("perform_part").GetInt32(),
            IsField = root.TryGetProperty("field", out var field) && field.GetBoolean(),
            LayerBaseZ = root.TryGetProperty("layer_base_z", out var zBase) ? zBase.GetInt32() : 0,
            SourceSha = root.GetProperty("mpf_sha256").GetString(),
            Layers = layers,
            Images = images,
            Attacks = timeline.GetProperty("attacks").EnumerateArray()
                .Select(x => new Attack(x.GetProperty("start_frame").GetInt32(),
                    x.GetProperty("duration_frames").GetInt32())).ToArray()
        };
        Cache.Add((skill, allied), definition);
        GameLog.I($"[OfficialPerformance.LOAD] skill={skill} id={magic} side={definition.SelectedSide} cast_sound={definition.CastSound} source={definition.SourceSha} fps={definition.AxisFps} hit={definition.HitFrame} end={definition.EndFrame}");
        return definition;
    }
    /// <summary>config.perform_part：特效挂在目标身上的部位。</summary>
    public enum AnchorPart { Walk = 0, Stand = 1, Fly = 2 }
    /// <summary>
    /// Start and Duration are timeline frame counts taken from start_frame and duration_frames.
    /// </summary>
    public sealed record Attack(int Start, int Duration);
    /// <summary>
    /// Key uses the same "project:event" form as CastSound.
    /// </summary>
    public sealed record SoundCue(int Frame, string Key);
    /// <summary>
    /// Begin and End come from the layer's frame range. ImageFrames index into the Frames of the
    /// image named by Image, which Load has already bounds-checked.
    /// </summary>
    public sealed record Layer(string Image, int Z, int Begin, int End, int[] ImageFrames, Vector2 Offset);
}
/// <summary>
/// Begin receives the attacker's home position, and Sample is driven with an integer frame number.
/// </summary>
public interface IOfficialMeleeReaction
{
    bool Finished { get; }
    string Marker { get; }
    WasAnimCache.Entry ImpactImages { get; }
    void Begin(Vector2 attackerHome);
    void Sample(int frame);
    void PlayImpactSound();
    void Cancel();
}
