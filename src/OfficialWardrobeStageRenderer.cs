/*
 * Renders a character's composed wardrobe animation onto a Godot Control. It keeps one image node
 * per sampled component layer and one per shadow kind, and reuses those nodes across frames.
 * TryBuildCharacterSelection turns a character record into a slot-to-item selection, and
 * BuildAppearanceSignature yields a string that changes when any appearance field does.
 * SetPlaybackAsync installs a playback and runs a zero-delta Tick that computes the stage origin.
 * Later Tick calls advance time, sync the nodes, and restack the stage children so that shadows,
 * map-effect underlay, layers and overlay come in that order. Clear frees every node and drops the
 * playback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Wardrobe;
using DORSAREN.UI.Wardrobe;

public sealed class OfficialWardrobeStageRenderer
{
    readonly Control _stage;
    readonly float _bottomMargin;
    readonly OfficialMapEffectPlayback.PreviewStage _mapEffectPreview;
    WasReader.ComponentPlayback _componentPlayback;
    /// <summary>
    /// Stage-space anchor that every layer and shadow offset is added to; it is recomputed only
    /// when Tick runs with reposition, so it stays stale if the stage resizes between repositions.
    /// </summary>
    Vector2 _origin;

    /// <summary>
    /// Keyed by layer Id, it stores the frame last applied so that an unchanged frame instance
    /// skips its texture and box update.
    /// </summary>
    readonly Dictionary<string, (ClassicImage Node, OfficialWardrobeLibrary.Frame Frame)> _componentLayers =
        new(StringComparer.Ordinal);

    /// <summary>
    /// One node per shadow kind. Unlike layers, these are hidden rather than freed when a kind
    /// disappears, and they live until Clear.
    /// </summary>
    readonly Dictionary<string, ClassicImage> _componentShadows = new(StringComparer.Ordinal);

    public OfficialWardrobeStageRenderer(Control stage, float bottomMargin = 26f)
    {
        _stage = stage;
        _bottomMargin = bottomMargin;
        _mapEffectPreview = new OfficialMapEffectPlayback.PreviewStage(stage);
    }

    public bool HasPlayback => _componentPlayback != null;

    public WasReader.ComponentPlayback Playback => _componentPlayback;

    public double CurrentDurationSeconds => _componentPlayback?.Duration ?? 0d;

    public static bool IsOfficialPlayableModel(string model) =>
        !string.IsNullOrEmpty(model) && OfficialWardrobeLibrary.Characters().Any(c => c.Name == model);

    /// <summary>
    /// Returns false, with a null selection, when the character is missing or its model is not
    /// among the library's characters. Otherwise it parses the wardrobe JSON and falls back to an
    /// empty dictionary on blank or unparseable input. It then fills empty weapon slots from the
    /// equipped weapons.
    /// </summary>
    public static bool TryBuildCharacterSelection(
        CharacterDto? ch,
        out string model,
        out Dictionary<string, string>? selection,
        out bool hasCosmetics,
        out bool hasEquippedWeapon)
    {
        model = ch?.Model ?? "";
        selection = null;
        hasCosmetics = false;
        hasEquippedWeapon = false;
        if (ch == null || !IsOfficialPlayableModel(model))
            return false;
        try
        {
            selection = string.IsNullOrWhiteSpace(ch.OfficialWardrobeJson)
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(ch.OfficialWardrobeJson)
                  ?? new Dictionary<string, string>(StringComparer.Ordinal);
            OfficialSkillSkinSelection.StripFromDictionary(selection); // 技能特效皮肤:与装备分槽
            OfficialBubbleFrameSelection.StripFromDictionary(selection); // 留言簿气泡外框:与装备分槽
        }
        catch
        {
            selection = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        // Computed before the weapons are merged in, so equipped weapons alone never count as
        // cosmetics; both weapon slots are excluded, and so is any value that is empty or "0".
        hasCosmetics = selection.Any(kv =>
            kv.Key != "base_weapon"
            && kv.Key != "base_weapon2"
            && !string.IsNullOrEmpty(kv.Value)
            && kv.Value != "0")
            || OfficialWardrobeAnimation.RequiresAssembly(ch.OfficialWardrobeJson, model);

        // "0" marks an empty slot, and an explicit weapon in the wardrobe JSON takes precedence.
        // For example, {"base_weapon":"0"} with EquippedBaseWeapon "12" yields base_weapon "12".
        if (selection.GetValueOrDefault("base_weapon", "0") == "0" && !string.IsNullOrEmpty(ch.EquippedBaseWeapon))
            selection["base_weapon"] = ch.EquippedBaseWeapon!;
        if (selection.GetValueOrDefault("base_weapon2", "0") == "0" && !string.IsNullOrEmpty(ch.EquippedBaseWeapon2))
            selection["base_weapon2"] = ch.EquippedBaseWeapon2!;

        hasEquippedWeapon = selection.GetValueOrDefault("base_weapon", "0") != "0"
                         || selection.GetValueOrDefault("base_weapon2", "0") != "0";

        return true;
    }

    /// <summary>
    /// Joins id, model, wardrobe JSON, both equipped weapons and the summaries of slots 3 and 4
    /// with '|'. Callers can compare two signatures to detect appearance changes; a null character
    /// gives "".
    /// </summary>
    public static string BuildAppearanceSignature(CharacterDto? ch)
    {
        if (ch == null)
            return "";
        string w3 = FormatWornWeaponSlot(ch, 3);
        string w4 = FormatWornWeaponSlot(ch, 4);
        return $"{ch.Id}|{ch.Model}|{ch.OfficialWardrobeJson}|{ch.EquippedBaseWeapon}|{ch.EquippedBaseWeapon2}|{w3}|{w4}";
    }

    /// <summary>
    /// Summarises a slot as "SubClass:LevelRequire:Name", using 0 or "" for missing or wrongly
    /// typed properties. It returns "" when the slot is absent or not a JSON object. For example,
    /// {"SubClass":2,"LevelRequire":10} gives "2:10:".
    /// </summary>
    static string FormatWornWeaponSlot(CharacterDto ch, int slot)
    {
        if (ch.EquipmentSlots == null
            || !ch.EquipmentSlots.TryGetValue(slot, out var raw)
            || raw.ValueKind != System.Text.Json.JsonValueKind.Object)
            return "";
        int sc = raw.TryGetProperty("SubClass", out var p0) && p0.TryGetInt32(out var i0) ? i0 : 0;
        int lv = raw.TryGetProperty("LevelRequire", out var p1) && p1.TryGetInt32(out var i1) ? i1 : 0;
        string name = raw.TryGetProperty("Name", out var p2) && p2.ValueKind == System.Text.Json.JsonValueKind.String
            ? p2.GetString() ?? ""
            : "";
        return $"{sc}:{lv}:{name}";
    }

    public async Task SetPlaybackAsync(
        WasReader.ComponentPlayback playback,
        int version,
        bool enableMapEffects,
        int direction,
        string action,
        bool clampActorBounds)
    {
        // The effect preview is configured, and awaited, before the playback is swapped in, so the
        // first Tick can drive it; when effects are disabled, any earlier preview is cleared.
        if (enableMapEffects)
            await _mapEffectPreview.ConfigureAsync(playback, version);
        else
            _mapEffectPreview.Clear();
        _componentPlayback = playback;
        // A zero delta samples the current frame without advancing it, and reposition computes the
        // origin before any node is placed.
        Tick(0, direction, action, enableMapEffects, clampActorBounds, reposition: true);
    }

    public void Tick(double delta, int direction, string action, bool enableMapEffects, bool clampActorBounds, bool reposition = false)
    {
        // Does nothing until a playback is set, or once the stage node has been freed.
        if (_componentPlayback == null || _stage == null || !GodotObject.IsInstanceValid(_stage))
            return;
        var layers = _componentPlayback.Sample(delta);
        var activeIds = layers.Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
        // Nodes for layers absent from this sample are detached and freed. ToArray snapshots the
        // keys because the dictionary is modified inside the loop.
        foreach (var id in _componentLayers.Keys.Where(k => !activeIds.Contains(k)).ToArray())
        {
            var entry = _componentLayers[id];
            entry.Node.Texture = null;
            if (entry.Node.GetParent() == _stage)
                _stage.RemoveChild(entry.Node);
            entry.Node.QueueFree();
            _componentLayers.Remove(id);
        }

        if (reposition)
        {
            // Falls back to CustomMinimumSize before layout gives the control a size, and then to
            // 160x200.
            var ctrlSize = _stage.Size.X > 0 ? _stage.Size : _stage.CustomMinimumSize;
            if (ctrlSize.X <= 0 || ctrlSize.Y <= 0)
                ctrlSize = OfficialSkinPresets.Vec(160, 200);
            // Bottom-centre, raised by the margin: a 160x200 stage with margin 26 gives (80, 174).
            _origin = OfficialSkinPresets.Vec(ctrlSize.X * 0.5f, ctrlSize.Y - _bottomMargin);
            if (clampActorBounds)
            {
                // Uses the first actor layer with a non-empty frame. GetUsedBounds gives the
                // visible pixel rectangle inside that frame, and gap is that rectangle's offset
                // from the origin.
                var actor = layers.FirstOrDefault(l => l.Actor && l.Frame.Width > 0 && l.Frame.Height > 0);
                if (actor != null)
                {
                    var frame = actor.Frame;
                    var used = OfficialComponentTextures.GetUsedBounds(frame);
                    if (used.HasArea())
                    {
                        var gap = used.Position + new Vector2I(frame.X, frame.Y);
                        // If the visible width fits, the origin is clamped so those pixels stay
                        // inside the stage; otherwise they are centred. For example, with width
                        // 160, used width 60 and gap.X -30, the clamp range is [30, 130], so 80
                        // stays. With used width 200, x = (160-200)/2 + 30 = 10.
                        float x = used.Size.X <= ctrlSize.X
                            ? Mathf.Clamp(_origin.X, -gap.X, ctrlSize.X - gap.X - used.Size.X)
                            : (ctrlSize.X - used.Size.X) * 0.5f - gap.X;
                        float y = used.Size.Y <= ctrlSize.Y
                            ? Mathf.Clamp(_origin.Y, -gap.Y, ctrlSize.Y - gap.Y - used.Size.Y)
                            : (ctrlSize.Y - used.Size.Y) * 0.5f - gap.Y;
                        _origin = OfficialSkinPresets.Vec(x, y);
                    }
                }
            }
        }

        foreach (var layer in layers)
        {
            if (!_componentLayers.TryGetValue(layer.Id, out var entry))
            {
                var img = ClassicImage.Of(null);
                img.Name = "WardrobeActor_" + SafeStageNodeSuffix(layer.Id);
                img.ZIndex = 0;

                img.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
                img.Material = OfficialAssemblyMaterial.Premultiplied();
                img.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                _stage.AddChild(img);
                _componentLayers[layer.Id] = entry = (img, null);
            }
            var frame = layer.Frame;
            // The same frame instance as last time needs no new texture, only a new position when
            // repositioning.
            if (ReferenceEquals(entry.Frame, frame))
            {
                if (reposition)
                    entry.Node.Position = _origin + OfficialSkinPresets.Vec(frame.X, frame.Y);
                continue;
            }
            // A zero-size frame clears the texture but is still recorded, so the next tick with
            // the same instance short-circuits.
            if (frame.Width == 0 || frame.Height == 0)
            {
                entry.Node.Texture = null;
                _componentLayers[layer.Id] = (entry.Node, frame);
                continue;
            }
            entry.Node.Texture = OfficialComponentTextures.Get(frame);
            OfficialSkinPresets.ApplyBox(
                entry.Node,
                _origin.X + frame.X,
                _origin.Y + frame.Y,
                frame.Width,
                frame.Height);
            _componentLayers[layer.Id] = (entry.Node, frame);
        }

        var shadows = _componentPlayback.Shadows();
        var shadowKinds = shadows.Select(v => v.Kind).ToHashSet(StringComparer.Ordinal);
        foreach (var kv in _componentShadows)
        {
            if (!shadowKinds.Contains(kv.Key))
                kv.Value.Visible = false;
        }

        foreach (var shadow in shadows)
        {
            if (!_componentShadows.TryGetValue(shadow.Kind, out var img))
            {
                img = ClassicImage.Of(null);
                img.Name = "WardrobeShadow_" + SafeStageNodeSuffix(shadow.Kind);
                img.ZIndex = 0;
                img.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
                img.Material = OfficialAssemblyMaterial.Premultiplied();
                img.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                _stage.AddChild(img);
                _componentShadows.Add(shadow.Kind, img);
            }

            img.Texture = OfficialComponentTextures.Get(shadow.Frame);
            // Size and frame offset are scaled by ScaleX and ScaleY, while shadow.X and shadow.Y
            // are added unscaled.
            float w = shadow.Frame.Width * shadow.ScaleX;
            float h = shadow.Frame.Height * shadow.ScaleY;
            float x = _origin.X + shadow.X + shadow.Frame.X * shadow.ScaleX;
            float y = _origin.Y + shadow.Y + shadow.Frame.Y * shadow.ScaleY;
            OfficialSkinPresets.ApplyBox(img, x, y, w, h);
            img.Modulate = Colors.White with { A = shadow.Alpha };
            // A shadow with zero alpha is hidden even when it is flagged visible.
            img.Visible = shadow.Visible && shadow.Alpha > 0;
        }

        if (enableMapEffects)
            _mapEffectPreview.Tick(delta, _componentPlayback, _origin, direction, action);

        // Restacks from index 0, because later children draw on top in Godot. Shadows go lowest,
        // then the effect underlay, then layers in sample order, then the overlay. Hidden shadows
        // still take an index.
        int nextIndex = 0;
        foreach (var kv in _componentShadows)
            PlaceStageChild(kv.Value, ref nextIndex);
        _mapEffectPreview.PlaceUnderlay(ref nextIndex);
        foreach (var layer in layers)
        {
            if (_componentLayers.TryGetValue(layer.Id, out var entry))
                PlaceStageChild(entry.Node, ref nextIndex);
        }
        _mapEffectPreview.PlaceOverlay(ref nextIndex);
    }

    public void Clear()
    {
        _mapEffectPreview.Clear();
        // Nodes are freed even when the stage is gone; only detaching them needs a valid stage.
        bool canRemoveFromStage = _stage != null && GodotObject.IsInstanceValid(_stage);
        foreach (var img in _componentShadows.Values)
        {
            img.Texture = null;
            if (canRemoveFromStage && img.GetParent() == _stage)
                _stage.RemoveChild(img);
            img.QueueFree();
        }

        _componentShadows.Clear();
        foreach (var entry in _componentLayers.Values)
        {
            entry.Node.Texture = null;
            if (canRemoveFromStage && entry.Node.GetParent() == _stage)
                _stage.RemoveChild(entry.Node);
            entry.Node.QueueFree();
        }

        _componentLayers.Clear();
        _componentPlayback = null;
    }

    /// <summary>
    /// Moves the child only when it is a valid direct child of a valid stage. A skipped child does
    /// not consume an index, so the children after it pack down.
    /// </summary>
    void PlaceStageChild(Godot.Control? child, ref int nextIndex)
    {
        if (child == null
            || !GodotObject.IsInstanceValid(child)
            || _stage == null
            || !GodotObject.IsInstanceValid(_stage)
            || child.GetParent() != _stage)
        {
            return;
        }

        if (child.GetIndex() != nextIndex)
            _stage.MoveChild(child, nextIndex);
        nextIndex++;
    }

    /// <summary>
    /// Replaces ':', '/', '.' and '@' with '_' for use in node names; null or empty input becomes
    /// "item".
    /// </summary>
    static string SafeStageNodeSuffix(string? raw)
    {
        return string.IsNullOrEmpty(raw) ? "item" : raw.Replace(':', '_').Replace('/', '_').Replace('.', '_').Replace('@', '_');
    }
}
