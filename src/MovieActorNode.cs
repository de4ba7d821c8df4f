/*
 * Picks the hero model and wardrobe component selection that an actor draws with, and switches its
 * map animation to component playback built from in-memory caches. ResolveHeroModelName turns keys
 * or a shape id into a catalog model name. BuildComponentSelectionDictionary layers wardrobe JSON,
 * avatar slots, aura, mount state, palette indices and a weapon override into one slot-to-id map,
 * which RequiresOfficialComponentAssembly and TryActivateCachedComponentSync both consume.
 * Component state is shared through _componentLoadCts and _componentVersion. Each activation or
 * ClearComponents cancels the previous token and bumps the version, so work started by an older
 * load can be told apart from the current one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.MovieScript;
using static Lordemex.SharedLogic.MovieScript.MovieScriptConstants;
using DORSAREN.UI.Wardrobe;

public partial class MovieActorNode : Node2D
{
    public const int SkyRenderOrder = 1024;

    /// <summary>
    /// Owned token source for the running component load; CancelComponentLoad cancels and disposes
    /// it before any replacement, so at most one source is live at a time.
    /// </summary>
    private CancellationTokenSource _componentLoadCts;
    /// <summary>
    /// Incremented by ClearComponents and by each successful sync activation; the activation passes
    /// its new value as loadId to the background preparation so results can be matched to the load
    /// that asked for them.
    /// </summary>
    private int _componentVersion;
    private string _componentModel;
    private Dictionary<string, string> _componentSelection;
    private WasReader.ComponentPlayback _componentPlayback;
    private string _componentLoadedAction;
    /// <summary>
    /// Set from whether the cached action list has a fly_stand action with at least one direction;
    /// ResolveComponentActionName uses it to allow fly_ actions while the actor is flying.
    /// </summary>
    private bool _componentHasFlight;
    /// <summary>
    /// When non-empty, BuildComponentSelectionDictionary writes it as base_weapon last and drops
    /// base_weapon2, so it wins over any wardrobe value.
    /// </summary>
    private string _overrideBaseWeaponId;
    /// <summary>
    /// Blend factor between ground and flight visuals: at 0 FlightScale is 1 and FlightPosition
    /// adds no lift; at 1 the scale is 1/ViewScale and the full fly height is applied.
    /// </summary>
    private float _flightBlend;
    private int _groundZ;
    private bool _xuanKaOverridingBody;
    /// <summary>
    /// When true, the selection drops every mount and classic_ride key, even if the wardrobe JSON
    /// supplies a mount.
    /// </summary>
    private bool _explicitDismount;
    private int _basePrimaryShapeId;

    private const float DefaultFrameIntervalSec = 0.1f;
    private const float OverworldHeroTitleLineGap = 20f;
    private const float OverworldNpcTitleLineGap = 15f;
    private const float DefaultLabelBaseY = 10f;

    internal Action<MovieActorNode> OnBlockCellChanged;
    internal Action<MovieActorNode> OnBlockReleased;
    internal Func<MovieActorNode, Func<Vector2[]>, Vector2[]> RunPathfindWithSelfBlockUnmasked;
    internal Func<MovieActorNode, Vector2I, bool> IsCellBlockedForActor;

    private Node2D _shadowLayer;
    private AStarGrid2D _astarGrid;
    private Rect2I _gridRegion;
    private float _mapHeightPx;
    private float[] _dyeBands;
    private bool _isHuasheng;
    private Node2D _bodyRoot;
    private Node2D _mountRoot;
    private Sprite2D _mountSprite;
    private Node2D _weaponRoot;
    private LayeredWasStack _body;
    private Sprite2D _wpnSprite;
    private Sprite2D _wpn2Sprite;
    private Sprite2D _avatarOrnamentSprite;
    private Sprite2D _shadow;
    private RichTextDisplay _titleLabel;
    private RichTextDisplay _nameLabel;
    private LoadedModelAction _idleAction;
    private LoadedModelAction _walkAction;
    private LoadedModelAction _activeEmoteAction;
    private LoadedModelAction _mountIdle;
    private LoadedModelAction _mountWalk;
    private LoadedModelAction _mountFlyIdle;
    private LoadedModelAction _mountFlyWalk;
    private LoadedModelAction _avatarWeaponIdle;
    private LoadedModelAction _avatarWeaponWalk;
    private LoadedModelAction _avatarOrnamentIdle;
    private LoadedModelAction _avatarOrnamentWalk;
    private Vector2I? _lastReportedBlockCell;
    private bool _hasReportedBlock;
    private int _mountFrame;
    private double _mountAnimElapsedSec;
    private bool _playingEmote;
    private int _emoteAttr;
    private bool _emoteFrozenAtLastFrame;
    private MovieEmoteActorKind _lastEmoteActorKind;
    private float[] _initialDyeBands;
    private string _initialColorStr;
    private int _initialRideShape;
    private int _initialPrimaryShapeId;
    private WasReader _currentWeapon;
    private WasReader _currentSecondaryWeapon;
    private int _currentDir;
    private int _currentFrame;
    private double _animElapsedSec;
    private Vector2 _exactPosition;
    private int _movePathIndex;
    private bool _moveUseAStar;
    private Vector2 _moveFinalTargetWorld;
    private Action<MovieActorNode> _onArrivedCallback;
    private int? _pendingMoveEndOfficialDir;
    private bool _pendingMoveEndIsPlayerOrChar;
    private bool _cleanedUp;
    private bool _alphaTweenActive;
    private double _alphaElapsed;
    private double _alphaDuration;
    private static Shader _sharedGreyShader;
    private ShaderMaterial _greyMaterial;
    private bool _greyTweenActive;
    private float _greyStart;
    private float _greyTarget;
    private double _greyElapsed;
    private double _greyDuration;
    private bool _flying;
    private float _flyHeightPx;
    private double _flyElapsedSec;
    private float? _cachedBubbleHeadLocalTopY;

    public bool HasComponentPlayback => _componentPlayback != null;
    public bool ComponentHasFlight => _componentHasFlight;
    /// <summary>
    /// Linear interpolation from 1 toward the inverse view scale; for example, with a view scale of
    /// 2 and a blend of 0.5 the result is 0.75.
    /// </summary>
    public float FlightScale => Mathf.Lerp(1f, 1f / OfficialFlightVisuals.ViewScale, _flightBlend);
    public IReadOnlyDictionary<string, string> EffectiveComponentSelection => _componentSelection;

    /// <summary>
    /// Scales the position first, then lifts it by the fly height times the blend; with a height of
    /// 40 px and a blend of 0.5 the point moves 20 px up, since negative Y is up in Godot 2D.
    /// </summary>
    private Vector2 FlightPosition(Vector2 position) =>
        position * FlightScale - new Vector2(0f, _flyHeightPx * _flightBlend);

    /// <summary>
    /// Passes no explicit model key, so resolution relies on the resolved key, the candidate keys
    /// and the primary shape id.
    /// </summary>
    private string ResolveHeroModelNameForWardrobe()
    {
        return ResolveHeroModelName(PrimaryShapeId, null, ResolvedModelKey, _candidateKeys);
    }

    /// <summary>
    /// Tries sources in a fixed order and returns the first hit: the resolved key, then the model
    /// key, then each candidate key (all three must name a hero weapon family once stripped), then
    /// a shape-id variant fallback, then the classic twelve-hero table. Last comes the stripped
    /// resolved key even when it is not in the catalog, or an empty string.
    /// </summary>
    internal static string ResolveHeroModelName(
        int shapeId,
        string modelKey = null,
        string resolvedModelKey = null,
        IEnumerable<string> candidateKeys = null)
    {
        if (!string.IsNullOrWhiteSpace(resolvedModelKey))
        {
            string k = StripModelSuffix(resolvedModelKey);
            if (!string.IsNullOrEmpty(k)
                && OfficialHeroWeaponTierCatalog.HeroWeaponFamilies.ContainsKey(k))
            {
                return k;
            }
        }

        if (!string.IsNullOrWhiteSpace(modelKey))
        {
            string k = StripModelSuffix(modelKey);
            if (!string.IsNullOrEmpty(k)
                && OfficialHeroWeaponTierCatalog.HeroWeaponFamilies.ContainsKey(k))
            {
                return k;
            }
        }

        // Candidates are checked in enumeration order, so the first one that strips to a known
        // family wins; entries that strip to empty are skipped.
        if (candidateKeys is not null)
        {
            foreach (string raw in candidateKeys)
            {
                string key = StripModelSuffix(raw);
                if (string.IsNullOrEmpty(key))
                    continue;
                if (OfficialHeroWeaponTierCatalog.HeroWeaponFamilies.ContainsKey(key))
                    return key;
            }
        }

        // Shape ids of zero or below skip both the variant fallback and the classic table.
        if (shapeId > 0)
        {
            if (MovieScriptConstants.TryResolveHeroVariantFallback(
                    shapeId, out _, out string variantBase)
                && !string.IsNullOrEmpty(variantBase))
            {
                return variantBase;
            }

            // The table is used only when it has at least 12 names; ids 1–12 and 201–212 map onto
            // the same entries, so shape 3 and shape 203 both give index 2.
            string[] heroNames = MovieScriptConstants.ClassicHeroNames12;
            if (heroNames is not null && heroNames.Length >= 12)
            {
                if (shapeId >= 1 && shapeId <= 12)
                    return MovieScriptConstants.ClassicHeroNames12[shapeId - 1];
                if (shapeId >= 201 && shapeId <= 212)
                    return MovieScriptConstants.ClassicHeroNames12[shapeId - 201];
            }
        }

        // Reached only when nothing matched the catalog; the stripped resolved key is still
        // returned, so callers can get a name that has no weapon family.
        if (!string.IsNullOrWhiteSpace(resolvedModelKey))
            return StripModelSuffix(resolvedModelKey);

        return string.Empty;
    }

    /// <summary>
    /// Trims the input, removes the suffix before the prefix, and trims again; "npc:Hero_普通"
    /// becomes "Hero". The suffix slice drops three chars: the underscore and the two CJK
    /// characters.
    /// </summary>
    private static string StripModelSuffix(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;
        string t = raw.Trim();
        if (t.EndsWith("_普通", StringComparison.Ordinal))
            t = t[..^3];
        // Only one prefix is removed; "npc_model:" is ten characters long, which matches the slice
        // start.
        if (t.StartsWith("npc:", StringComparison.OrdinalIgnoreCase))
            t = t[4..];
        else if (t.StartsWith("npc_model:", StringComparison.OrdinalIgnoreCase))
            t = t[10..];
        return t.Trim();
    }

    /// <summary>
    /// duel 的 rawWeaponDesc 是整数绘制等级；不小于 512 时取 rawWeaponDesc >> 9 作为等级。
    /// </summary>
    internal string ResolveHeroWeaponOverrideBaseWeapon(int rawWeaponDesc)
    {
        if (rawWeaponDesc <= 0)
            return null;

        // Values of 512 or more carry the level in the bits above the low nine, so 1536 gives 1536
        // >> 9 = 3 and 512 gives 1; values below 512 are used as they are, so 300 stays 300.
        int drawLevel = rawWeaponDesc >= 512 ? rawWeaponDesc >> 9 : rawWeaponDesc;
        if (drawLevel <= 0)
            return null;

        string model = ResolveHeroModelNameForWardrobe();
        if (string.IsNullOrEmpty(model))
            return null;
        // The return value is ignored; baseId stays null when the wardrobe has no base_weapon, and
        // that null is passed on to the tier lookup.
        ParseWardrobeDictionary(WardrobeJson).TryGetValue("base_weapon", out string baseId);

        return OfficialHeroWeaponTierCatalog.ResolveBaseWeaponForTier(
            model, baseId, drawLevel);
    }

    /// <summary>
    /// Keeps only string-valued properties of a JSON object, skipping the three listed keys and any
    /// blank or "0" value. Non-object roots give an empty map. Parse errors are swallowed and
    /// return whatever was filled so far, which is empty when Parse itself throws.
    /// </summary>
    private static Dictionary<string, string> ParseWardrobeDictionary(string json)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json) || json.Trim() == "{}")
            return d;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return d;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.String)
                    continue;
                if (p.Name is "classic_move_speed" or "avatar_slots" or "avt5")
                    continue;
                string v = p.Value.GetString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(v) && v != "0")
                    d[p.Name] = v;
            }
        }
        catch
        {
            // ignore
        }

        return d;
    }

    /// <summary>
    /// A non-blank modelName skips model resolution, which lets RequiresOfficialComponentAssembly
    /// resolve once and reuse the name.
    /// </summary>
    internal Dictionary<string, string> BuildEffectiveComponentSelection(string modelName = null)
    {
        string resolvedModel = !string.IsNullOrWhiteSpace(modelName)
            ? modelName
            : ResolveHeroModelNameForWardrobe();
        return BuildComponentSelectionDictionary(
            WardrobeJson,
            resolvedModel,
            AvatarSlots,
            Avt5,
            MountShapeId,
            _explicitDismount,
            ColorStr,
            NSColor,
            _overrideBaseWeaponId);
    }

    /// <summary>
    /// Later steps override earlier ones. The order is wardrobe JSON, then avatar slots, then avt5,
    /// then mount rules, then palette indices (which only fill keys still missing), and finally the
    /// base weapon override.
    /// </summary>
    internal static Dictionary<string, string> BuildComponentSelectionDictionary(
        string wardrobeJson,
        string resolvedModel,
        int[] avatarSlots,
        string avt5,
        int mountShapeId,
        bool explicitDismount,
        string colorStr,
        string nsColor,
        string overrideBaseWeaponId)
    {
        Dictionary<string, string> selection = ParseWardrobeDictionary(wardrobeJson);
        OfficialWardrobeLibrary library = null;
        if (!string.IsNullOrEmpty(resolvedModel))
            OfficialWardrobeLibrary.TryGetLoadedByName(resolvedModel, out library);

        // Used by array position when the library has no item with that id; avatarSlots [0, 1203]
        // skips index 0 and stores "1203" under the library slot for that item, or under "lower".
        // Entries past the seventh are ignored.
        string[] avatarFallbackSlots = ["upper", "lower", "head", "weapon", "special", "aura", "footprint"];
        if (avatarSlots != null)
        {
            for (int i = 0; i < avatarSlots.Length && i < avatarFallbackSlots.Length; i++)
            {
                int raw = avatarSlots[i];
                if (raw <= 0)
                    continue;
                string avatarId = raw.ToString(CultureInfo.InvariantCulture);
                // Scans the loaded library's items linearly for each slot; with no library loaded
                // for the model, categorySlot is null and the positional name is used.
                string categorySlot = library?.Data.Items.FirstOrDefault(it =>
                    string.Equals(it.Id, avatarId, StringComparison.Ordinal))?.Slot;
                string slot = !string.IsNullOrWhiteSpace(categorySlot)
                    ? categorySlot
                    : avatarFallbackSlots[i];
                selection[slot] = avatarId;
            }
        }

        // A value of "0" after trimming means no aura; the item's library slot is preferred, and
        // "aura" is the fallback key.
        if (!string.IsNullOrWhiteSpace(avt5) && !string.Equals(avt5.Trim(), "0", StringComparison.Ordinal))
        {
            string avt5Str = avt5.Trim();
            string auraSlot = library?.Data.Items.FirstOrDefault(it =>
                string.Equals(it.Id, avt5Str, StringComparison.Ordinal))?.Slot;
            selection[!string.IsNullOrWhiteSpace(auraSlot) ? auraSlot : "aura"] = avt5Str;
        }

        // An explicit dismount drops all mount keys. Otherwise a non-zero wardrobe mount removes
        // only the classic ride keys. Only when neither applies does a mount shape from 500 to 510
        // set classic_ride_shape.
        if (explicitDismount)
        {
            selection.Remove("mount");
            selection.Remove("classic_ride_shape");
            selection.Remove("classic_ride_ornament");
            selection.Remove("classic_ride_dye");
            selection.Remove("classic_ride_war");
        }
        else if (selection.TryGetValue("mount", out string wardMount)
            && !string.IsNullOrWhiteSpace(wardMount)
            && wardMount != "0")
        {
            selection.Remove("classic_ride_shape");
            selection.Remove("classic_ride_ornament");
            selection.Remove("classic_ride_dye");
            selection.Remove("classic_ride_war");
        }
        else if (mountShapeId is >= 500 and <= 510)
        {
            selection["classic_ride_shape"] = mountShapeId.ToString(CultureInfo.InvariantCulture);
        }
        // colorStr is preferred; nsColor is used only when colorStr is blank.
        ApplyPaletteIndicesToSelection(selection, !string.IsNullOrWhiteSpace(colorStr) ? colorStr : nsColor);

        if (!string.IsNullOrEmpty(overrideBaseWeaponId))
        {
            selection["base_weapon"] = overrideBaseWeaponId;
            // 官方 GetBaseWeaponID 是“BasePack weapon → Duel weapon”的单值分派。若同时保留
            // 旧称 base_weapon2，混合资源会同时下载并叠绘火焰、战魂等两层；覆盖后必须移除旧称。
            selection.Remove("base_weapon2");
        }

        return selection;
    }

    internal bool SuppressDetachedMountFallbackForTesting { get; set; }

    internal int ComponentRefreshCountForTesting { get; private set; }
    internal int AsyncComponentFetchCountForTesting { get; private set; }

    /// <summary>
    /// Actors with XuanKa, or with no resolvable model, never need assembly. An empty selection is
    /// serialized as "{}", matching the form ParseWardrobeDictionary treats as empty.
    /// </summary>
    internal bool RequiresOfficialComponentAssembly()
    {
        if (HasXuanKa)
            return false;

        string model = ResolveHeroModelNameForWardrobe();
        if (string.IsNullOrEmpty(model))
            return false;

        Dictionary<string, string> selection = BuildEffectiveComponentSelection(model);
        string wardrobeJson = selection.Count == 0
            ? "{}"
            : JsonSerializer.Serialize(selection);
        return OfficialWardrobeAnimation.RequiresAssembly(wardrobeJson, model);
    }

    /// <summary>
    /// Both conditions must hold: either the testing flag is set or the network autoload reports an
    /// open connection, and the current selection needs official assembly.
    /// </summary>
    private bool ShouldSuppressDetachedMountFallback()
    {
        return (SuppressDetachedMountFallbackForTesting ||
                NetworkAutoload.Instance is { IsOpen: true })
               && RequiresOfficialComponentAssembly();
    }

    /// <summary>
    /// Hex colour strings are left alone. Of the first three tokens, each positive integer is
    /// stored as body_color_&lt;index&gt; unless the wardrobe already set that key; "12,0,7" gives
    /// body_color_0=12 and body_color_2=7. A non-numeric token still uses up its index.
    /// </summary>
    private static void ApplyPaletteIndicesToSelection(Dictionary<string, string> selection, string rawColor)
    {
        if (string.IsNullOrWhiteSpace(rawColor))
            return;
        string t = rawColor.Trim();
        if (t.StartsWith("#", StringComparison.Ordinal) || t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return;
        // 此处不做 byte 钳制。
        string[] parts = t.Split([',', ';', '|', ' '], StringSplitOptions.RemoveEmptyEntries);
        for (int ci = 0; ci < Math.Min(3, parts.Length); ci++)
        {
            if (!int.TryParse(parts[ci].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx))
                continue;
            if (idx <= 0)
                continue;

            string key = $"body_color_{ci}";
            if (!selection.ContainsKey(key))
                selection[key] = idx.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Cancels before disposing, so any work holding the token sees cancellation; the
    /// null-conditional calls make repeated calls harmless.
    /// </summary>
    private void CancelComponentLoad()
    {
        _componentLoadCts?.Cancel();
        _componentLoadCts?.Dispose();
        _componentLoadCts = null;
    }

    /// <summary>
    /// Always cancels the previous load first, so starting a new load ends any earlier one.
    /// </summary>
    private CancellationToken ResetComponentLoadToken()
    {
        CancelComponentLoad();
        _componentLoadCts = new CancellationTokenSource();
        return _componentLoadCts.Token;
    }

    /// <summary>
    /// Invalidates any running load (cancel plus version bump), frees every component sprite,
    /// resets all component state and makes the body and weapon roots visible again.
    /// </summary>
    private void ClearComponents()
    {
        CancelComponentLoad();
        _componentVersion += 1;
        foreach ((Sprite2D view, _, _) in _componentViews.Values)
        {
            if (view is { } && GodotObject.IsInstanceValid(view))
            {
                // Detaching before QueueFree takes the view out of the tree at once, since
                // QueueFree only frees it later in the frame.
                view.GetParent()?.RemoveChild(view);
                view.QueueFree();
            }
        }
        _componentViews.Clear();
        _preparedComponents.Clear();
        _loadingComponentSlices.Clear();
        _componentPlayback = null;
        _componentSelection = null;
        _componentMapActions = [];
        _componentModel = null;
        _componentLoadedAction = null;
        _componentLoadedDirection = -1;
        _componentHasFlight = false;
        if (_bodyRoot is { } && GodotObject.IsInstanceValid(_bodyRoot))
            _bodyRoot.Visible = true;
        if (_weaponRoot is { } && GodotObject.IsInstanceValid(_weaponRoot))
            _weaponRoot.Visible = true;
    }

    /// <summary>
    /// Builds the wanted name from flight and movement state, then falls back to the ground action,
    /// then to the first action with directions. If flying and moving but fly_walk is missing,
    /// "walk" is returned; if nothing has directions, the wanted name is returned even though it is
    /// absent.
    /// </summary>
    private string ResolveComponentActionName(OfficialWardrobeLibrary.ActionChoice[] overrideActions = null)
    {
        OfficialWardrobeLibrary.ActionChoice[] actions = overrideActions ?? _componentMapActions;
        bool hasFlightActions = actions.Any(a => a.Id == "fly_stand" && a.Directions.Length > 0);
        // Flight actions are chosen only while the actor is flying and either the stored flag or
        // the given list shows fly_stand.
        bool wantFlight = _flying && (_componentHasFlight || hasFlightActions);
        string desired = (wantFlight ? "fly_" : string.Empty) + (IsMoving ? "walk" : "stand");
        if (actions.Any(a => a.Id == desired && a.Directions.Length > 0))
            return desired;

        // fly_walk 缺失时退到陆地 walk。
        string fallback = IsMoving ? "walk" : "stand";
        if (actions.Any(a => a.Id == fallback && a.Directions.Length > 0))
            return fallback;

        return actions.FirstOrDefault(a => a.Directions.Length > 0)?.Id ?? desired;
    }

    /// <summary>
    /// Returns at most five (action, direction, flying) requests. The active action comes first,
    /// then stand, walk and, when flight exists, the two fly actions. Each uses the preferred
    /// direction if that action lists it, otherwise its first listed direction.
    /// </summary>
    private static List<(string action, int direction, bool flying)> BuildInitialSliceRequests(
        OfficialWardrobeLibrary.ActionChoice[] actions,
        string activeAction,
        int preferredDir,
        out bool hasFlight)
    {
        hasFlight = actions.Any(a => a.Id == "fly_stand" && a.Directions.Length > 0);
        var needed = new List<(string action, int direction, bool flying)>(5);

        void add(string actionId)
        {
            var action = actions.FirstOrDefault(a => a.Id == actionId && a.Directions.Length > 0);
            if (action is null)
                return;

            int dir = action.Directions.Contains(preferredDir)
                ? preferredDir
                : action.Directions.FirstOrDefault();
            var request = (actionId, dir, actionId.StartsWith("fly_", StringComparison.Ordinal));
            // Skips duplicates, so an active action of "stand" is requested only once.
            if (!needed.Contains(request))
                needed.Add(request);
        }

        add(activeAction);
        add("stand");
        add("walk");
        if (hasFlight)
        {
            add("fly_stand");
            add("fly_walk");
        }
        return needed;
    }

    /// <summary>
    /// All-or-nothing: if any listed source is not already prepared in memory, null is returned and
    /// nothing is built. Repeated source ids are resolved once.
    /// </summary>
    private static WasReader.ComponentPlayback TryBuildPlaybackFromMemoryCache(JsonElement desc)
    {
        if (desc.ValueKind != JsonValueKind.Object ||
            !desc.TryGetProperty("Sources", out JsonElement sources))
        {
            return null;
        }

        var clipByFile = new Dictionary<string, WasReader.SpriteClip>(StringComparer.Ordinal);
        foreach (JsonElement entry in sources.EnumerateArray())
        {
            string file = entry.TryGetProperty("Id", out JsonElement id)
                ? id.GetString()
                : null;
            if (string.IsNullOrEmpty(file) || clipByFile.ContainsKey(file))
                continue;
            if (!OfficialComponentRuntime.Sources.TryGetPrepared(
                    file,
                    out WasReader.SpriteClip clip) ||
                clip == null)
            {
                return null;
            }

            clipByFile[file] = clip;
        }

        var playback = new WasReader.ComponentPlayback(
            desc,
            OfficialComponentRuntime.Sources,
            null,
            clipByFile);
        // Frame 0 layers with a positive size are passed to the texture keep list right after the
        // playback is built.
        foreach (WasReader.ComponentPlayback.Layer layer in playback.Sample(0))
        {
            if (layer.Frame.Width > 0 && layer.Frame.Height > 0)
                OfficialComponentTextures.Keep(layer.Frame);
        }
        return playback;
    }

    /// <summary>
    /// Returns false and leaves component state untouched unless actions are cached, at least one
    /// slice builds from memory, and the slice for the active action and direction is among them.
    /// Only then is the new state committed in one pass.
    /// </summary>
    private bool TryActivateCachedComponentSync(
        string model,
        Dictionary<string, string> selection)
    {
        if (!OfficialComponentRuntime.TryGetCachedActions(
                model,
                selection,
                "map",
                owner: true,
                tryOnPreview: true,
                out OfficialWardrobeLibrary.ActionChoice[] actions))
        {
            return false;
        }

        string activeAction = ResolveComponentActionName(actions);
        List<(string action, int direction, bool flying)> needed =
            BuildInitialSliceRequests(actions, activeAction, _currentDir, out bool hasFlight);
        if (needed.Count == 0)
            return false;

        var prepared = new Dictionary<(string Action, int Direction), WasReader.ComponentPlayback>();
        foreach ((string action, int sliceDirection, bool flying) in needed)
        {
            if (!OfficialComponentRuntime.TryGetCachedDescriptor(
                    model,
                    selection,
                    "map",
                    action,
                    sliceDirection,
                    flying,
                    owner: true,
                    tryOnPreview: true,
                    out JsonElement desc))
            {
                // A slice with no cached descriptor is skipped; only the active slice is required
                // later.
                continue;
            }

            WasReader.ComponentPlayback playback = TryBuildPlaybackFromMemoryCache(desc);
            if (playback is not null)
                prepared[(action, sliceDirection)] = playback;
        }
        if (prepared.Count == 0)
            return false;

        OfficialWardrobeLibrary.ActionChoice choice = actions.FirstOrDefault(
            a => a.Id == activeAction && a.Directions.Length > 0);
        // Uses the same direction rule as BuildInitialSliceRequests, so the lookup key matches the
        // request made for the active action.
        int direction = choice is not null && choice.Directions.Contains(_currentDir)
            ? _currentDir
            : (choice is not null ? choice.Directions.FirstOrDefault() : _currentDir);
        if (!prepared.TryGetValue((activeAction, direction), out WasReader.ComponentPlayback activePlayback))
            return false;

        // Resets the token before taking the new version, so the old load is cancelled and loadId
        // belongs to this activation alone.
        CancellationToken cancellationToken = ResetComponentLoadToken();
        int loadId = ++_componentVersion;
        _componentMapActions = actions;
        _componentHasFlight = hasFlight;
        _componentModel = model;
        // Copies the selection with ordinal keys so later changes to the caller's map do not
        // affect the stored state.
        _componentSelection = new Dictionary<string, string>(selection, StringComparer.Ordinal);
        _preparedComponents.Clear();
        _loadingComponentSlices.Clear();
        foreach (KeyValuePair<(string, int), WasReader.ComponentPlayback> item in prepared)
            _preparedComponents[item.Key] = item.Value;
        _componentPlayback = activePlayback;
        _componentLoadedAction = activeAction;
        _componentLoadedDirection = direction;
        TickComponentViews(0);
        // Remaining directions are prepared in the background with this load's id and token, so a
        // later ClearComponents or activation cancels them.
        PrepareRemainingComponentDirectionsAsync(
            model,
            _componentSelection,
            actions,
            loadId,
            cancellationToken);
        return true;
    }
}
