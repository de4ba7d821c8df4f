/*
 * Draws one battle unit as a Godot 2D node: it picks frame sequences for an action, plays them
 * over time and layers body, weapon and cosmetic images. LoadAction is the hub. It tries an
 * official cosmetic actor clip, then an official wardrobe container, then a cached HD entity view,
 * and last .was files under a model directory; the first that succeeds fills the shared
 * _frames/_textures arrays and layer lists, then StartActionPlayback resets the clock. _Process
 * advances _frameIdx over those arrays and pushes shader parameters; when a non-looping action
 * ends it emits a signal and returns to 待战, while _Draw and the hit tests read the same arrays.
 * Setters for dye, direction, wardrobe and cosmetic actor clear _currentAction and call LoadAction
 * again so the new input shows. Wardrobe and first-idle loads complete asynchronously, and the
 * _loadGen counter lets a late result see that it has been superseded.
 */
using System;
using Godot;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.Client.Battle.Visual;
using DORSAREN.Net;
using DORSAREN.UI.Wardrobe;

public partial class BattleUnitModel : Node2D
{
    private const string CHAR_DIR = "角色-建模";
    private const string NPC_DIR = "宝宝和NPC模型";
    /// <summary>
    /// Suffix stripped from ModelKey when the exact key has no cached HD view, and when building
    /// the loader fallback key.
    /// </summary>
    private const string NormalSuffix = "_普通";
    internal static string BASE_PATH => AssetPaths.ClientAsset("模型");
    internal static string SUPP_MODEL_PATH => AssetPaths.ClientAsset("wdf/补充资源/模型");

    /// <summary>
    /// Canvas shader behind the straight material. When official_light_gold.x is positive, red and
    /// green are rounded to 0–255 and each becomes the smaller of value plus x and value times y,
    /// capped at 255: red 100 with (20, 1.5) gives min(120, 150) = 120. The result is then mixed
    /// toward white by mask_alpha and toward tint_col by tint_strength, and alpha is multiplied by
    /// stealth_alpha.
    /// </summary>
    private const string BattleShaderCode = "\nshader_type canvas_item;\n\nuniform vec2 official_light_gold = vec2(0.0);\nvec3 apply_official_light_gold(vec3 rgb) {\n    if (official_light_gold.x <= 0.0) return rgb;\n    vec2 rg = floor(rgb.rg * 255.0 + 0.5);\n    return vec3(min(vec2(255.0), min(rg + official_light_gold.x, rg * official_light_gold.y)) / 255.0, rgb.b);\n}\n\nuniform float mask_alpha : hint_range(0.0, 1.0) = 0.0;\nuniform float stealth_alpha : hint_range(0.0, 1.0) = 1.0;\nuniform vec4 tint_col : source_color = vec4(1.0);\nuniform float tint_strength : hint_range(0.0, 1.0) = 0.0;\nvoid fragment() {\n    vec4 c = texture(TEXTURE, UV);\n    vec3 rgb = mix(apply_official_light_gold(c.rgb), vec3(1.0), mask_alpha);\n    rgb = mix(rgb, tint_col.rgb, tint_strength);\n    COLOR = vec4(rgb, c.a * stealth_alpha);\n}";

    /// <summary>
    /// One row per attack variant, in the order variants are offered. CanonKey is reported through
    /// LastResolvedAttackVariant and SfxAction through LastResolvedSfxAction. LookupOrder lists
    /// .was stems tried in model and weapon directories, and AssetOrder lists keys tried in an
    /// official actor clip. The first match in each list wins, so each row yields at most one
    /// choice; row 0 is also the fallback when nothing matches.
    /// </summary>
    private static readonly (string CanonKey, string SfxAction, string[] LookupOrder, string[] AssetOrder)[] AttackVariantSlots =
    {
        ("attack", "攻击", new[] { "攻击", "attack" }, new[] { "attack" }),
        ("attacka", "攻击2", new[] { "攻击二", "攻击2", "attacka" }, new[] { "attacka", "attack2" }),
        ("attackb", "attackb", new[] { "攻击三", "攻击3", "attackb" }, new[] { "attackb", "attack3" }),
        ("attackc", "attackc", new[] { "攻击四", "攻击4", "attackc" }, new[] { "attackc", "attack4" }),
        ("attackd", "attackd", new[] { "攻击五", "攻击5", "attackd" }, new[] { "attackd", "attack5" }),
        ("attacke", "attacke", new[] { "attacke" }, new[] { "attacke" }),
        ("attackf", "attackf", new[] { "attackf" }, new[] { "attackf" }),
    };

    /// <summary>
    /// Suffixes appended to a base stem by PickVariantStem when probing for alternate hit, cast and
    /// death files.
    /// </summary>
    private static readonly string[] VariantSuffixes = { "二", "三", "四", "五" };

    /// <summary>
    /// Each wardrobe world layer with two child sprites: a normal one tinted like the body, and a
    /// highlight copy shown only while highlighted in 待战. Entries are added by LoadWardrobeAction
    /// and removed only by ClearWardrobeWorldLayers, which also frees the sprites.
    /// </summary>
    private readonly List<(OfficialWardrobeAnimation.WorldLayer Layer, Sprite2D Normal, Sprite2D Hightlight)> _wardrobeWorldLayers = new();
    /// <summary>
    /// Extra body layers drawn under (_underSubLayers) or over (_bodySubLayers) the main frame.
    /// _Draw indexes them by _frameIdx modulo their own length, and only the cosmetic actor path
    /// fills the under list.
    /// </summary>
    private readonly List<(WasReader.FrameData[] Frames, ImageTexture[] Textures)> _underSubLayers = new();
    private readonly List<(WasReader.FrameData[] Frames, ImageTexture[] Textures)> _bodySubLayers = new();

    /// <summary>
    /// Playback sequence of the current action. After a description remap there is one entry per
    /// playback step, so an image can repeat. Every assignment replaces _frames and _textures
    /// together.
    /// </summary>
    private WasReader.FrameData[] _frames;
    private ImageTexture[] _textures;
    private OfficialWardrobeAnimation _wardrobe;
    /// <summary>
    /// Wardrobe built by SetOfficialWardrobe but not yet loaded. LoadWardrobeAction promotes it to
    /// _wardrobe once its first clip arrives and disposes the one it replaces. While either is set,
    /// loads and action queries go through the wardrobe.
    /// </summary>
    private OfficialWardrobeAnimation _pendingWardrobe;
    private ShaderMaterial _straightMaterial;
    private ShaderMaterial _premultipliedMaterial;
    /// <summary>
    /// Set when 定格末帧 is requested while a wardrobe clip is still loading, so the freeze is applied
    /// once the clip is ready.
    /// </summary>
    private bool _freezeWardrobeWhenLoaded;
    private bool _wardrobeLoading;
    /// <summary>
    /// Timing table of the current action. When present, _Process follows its durations instead of
    /// the fixed-rate stepper, and _Draw reads each step's image index from it for the weapon
    /// layers.
    /// </summary>
    private WasReader.AnimationDescription _officialDescription;
    private string _officialAction;
    /// <summary>
    /// Sent as official_light_gold every frame; an x of zero or less turns the adjustment off.
    /// </summary>
    internal Vector2 OfficialLightGold { get; set; }
    private float[] _dyeBands;
    /// <summary>
    /// Stores the dye bands passed to body decodes. With no model directory nothing is reloaded,
    /// and the bands apply on the next load.
    /// </summary>
    public void SetDyeBands(float[] bands)
    {
        _dyeBands = bands;
        if (_modelDir == null) return;
        // 重置 _currentAction 强迫 LoadAction 重新走 decode（走染色后的 WasAnimCache）
        var action = _currentAction ?? "待战";
        _currentAction = null;
        LoadAction(action);
        GameLog.D($"[BattleUnitModel·SetDyeBands] ModelKey={ModelKey} 重载动作={action} 段={(bands != null ? string.Join(",", bands) : "null")}");
    }

    // ============================================================
    // 官服小正式：SD/WD 动作切片与外挂外观武器层
    // ============================================================
    private string _officialCosmeticActor;
    /// <summary>
    /// Switches the official cosmetic actor file; null is stored as an empty string, which turns
    /// the actor path off. An unchanged value does nothing. A changed one reloads the current
    /// action, or 待战, while in the tree, after clearing _currentAction so LoadAction cannot skip
    /// it.
    /// </summary>
    public void SetOfficialCosmeticActor(string actorFile)
    {
        var next = actorFile ?? string.Empty;
        if (string.Equals(_officialCosmeticActor, next, StringComparison.Ordinal)) return;
        _officialCosmeticActor = next;
        if (IsInsideTree())
        {
            var a = _currentAction ?? "待战";
            _currentAction = null;
            LoadAction(a);
        }
    }

    /// <summary>
    /// When set, overrides the looping decision for every action, both in ShouldLoopAction and in
    /// the asynchronous idle path.
    /// </summary>
    public bool? ForceLoop { get; set; }
    public float FlashAlpha { get; set; } = 0f;
    public float ActorMaskAlpha { get; set; } = 0f;
    public float StealthAlpha { get; set; } = 1.0f;
    public Color 染色色 { get; set; } = Colors.White;
    public float 染色强度 { get; set; } = 0f;
    public bool ShowHoverBorder { get; set; } = false;
    /// <summary>
    /// Bottom edge of the last drawn main frame in local coordinates (negative Y offset plus
    /// height), written by _Draw.
    /// </summary>
    public float FrameBottomY { get; private set; } = 0f;
    public bool CosmeticOwner { get; set; } = true;

    public string ModelKey { get; private set; }
    private WasReader.FrameData[] _weaponFrames;
    private ImageTexture[] _weaponTextures;
    private string _weaponDir;
    private WasReader.FrameData[] _secondaryWeaponFrames;
    private ImageTexture[] _secondaryWeaponTextures;
    private string _secondaryWeaponDir;

    private int _frameIdx;
    private float _elapsed;
    private float _fps = DEFAULT_FPS;
    /// <summary>
    /// Multiplied with BattleScene.全局速度倍率 in _Process, so it speeds up or slows down only this
    /// unit.
    /// </summary>
    public float LocalSpeedMultiplier { get; set; } = 1f;
    private const float DEFAULT_FPS = 10f;
    /// <summary>
    /// Direction index passed to every decode; Create and SetModelKey use 0 for enemies and 2 for
    /// allies.
    /// </summary>
    private int _directionIdx = 0;
    private string _modelDir;
    private string _currentAction;
    private bool _loop;
    private long _actionStartMs;
    private bool _finished;
    /// <summary>
    /// Incremented by each wardrobe load and each model-directory load. Asynchronous completions
    /// compare their captured value with it and drop their result when a later load has started.
    /// The increments are unchecked, so the counter wraps instead of throwing.
    /// </summary>
    private int _loadGen = 0;
    /// <summary>
    /// Counts draws while ActorMaskAlpha is positive, only to thin the diagnostic log to one line
    /// in 30.
    /// </summary>
    private int _drawMaskFrameCount = 0;
    public bool AutoRestoreToIdle { get; set; } = true;
    [Signal] public delegate void ActionFinishedEventHandler(string action);

    /// <summary>
    /// Face tint and highlight colour and alpha, applied only while the action is 待战. 置颜色 and 置高亮模式
    /// set them, and 取消高亮 resets them.
    /// </summary>
    private Color _tintColor = ClassicColorRules.WHITE;
    private Color _highlightColor = ClassicColorRules.WHITE;
    private float _highlightAlpha;

    /// <summary>沿千界 unit.entity[ModelKey][LayerKeyName]：HD 包缓存键（空则回退按造型名查表）。</summary>
    private string _entityKey;
    public void SetEntityKey(string entityKey) => _entityKey = entityKey;

    /// <summary>
    /// Looks up a cached HD view by the entity key first, then ModelKey as given, then ModelKey
    /// without the _普通 suffix. For ModelKey "X_普通" and no entity key, the lookups are "X_普通" then
    /// "X"; a key without the suffix is tried once.
    /// </summary>
    private bool TryGetCachedEntityView(out ModelEntityViewDto view)
    {
        if (!string.IsNullOrEmpty(_entityKey) && BaseModelHd.TryGetView(_entityKey, out view)) return true;
        if (!string.IsNullOrEmpty(ModelKey))
        {
            if (BaseModelHd.TryGetView(ModelKey, out view)) return true;
            var actorFile = ModelKey.EndsWith(NormalSuffix, StringComparison.Ordinal)
                ? ModelKey[..^NormalSuffix.Length]
                : ModelKey;
            if (actorFile != ModelKey && BaseModelHd.TryGetView(actorFile, out view)) return true;
        }
        view = null;
        return false;
    }

    /// <summary>
    /// Key handed to OfficialModelLoader when nothing local can draw the unit. It is the entity key
    /// if ModelBindingClient accepts it, otherwise "actor:" plus the trimmed ModelKey without _普通.
    /// With no ModelKey it is an empty string, and LoadAction then skips the loader.
    /// </summary>
    private string BuildFallbackQueryKey()
    {
        if (!string.IsNullOrEmpty(_entityKey) && ModelBindingClient.IsValidBusinessKey(_entityKey))
            return _entityKey;
        var modelKey = string.IsNullOrEmpty(ModelKey) ? string.Empty : ModelKey.Trim();
        if (modelKey.EndsWith(NormalSuffix, StringComparison.Ordinal))
            modelKey = modelKey[..^NormalSuffix.Length];
        return string.IsNullOrEmpty(modelKey) ? string.Empty : "actor:" + modelKey;
    }

    /// <summary>
    /// Factory that only sets the facing: enemies start at direction 0, allies at 2.
    /// </summary>
    public static BattleUnitModel Create(bool isEnemy)
    {
        var m = new BattleUnitModel();
        m._directionIdx = isEnemy ? 0 : 2;
        return m;
    }

    /// <summary>
    /// Changes the key used for HD view lookups and the directory, and resets the facing. It does
    /// not reload the current action, so the new model shows only after a later load.
    /// </summary>
    public void SetModelKey(string modelKey, bool isEnemy)
    {
        ModelKey = modelKey;
        _directionIdx = isEnemy ? 0 : 2;
        // 仅当已入场景树时定案目录；未入树时由 _Ready 统一定案，避免 _directionIdx 的消费时点错位
        if (IsInsideTree())
            _modelDir = string.IsNullOrEmpty(modelKey) ? null : ResolveAllowedNonHdDir(modelKey);
    }

    private string componentScopeModel;
    private string componentScopeJson;

    /// <summary>
    /// Handler for OfficialComponentRuntime.ViewScopesChanged that re-applies the last wardrobe
    /// model and JSON, letting a scope change produce a new signature and rebuild. It does nothing
    /// until SetOfficialWardrobe has been called once.
    /// </summary>
    private void RefreshCosmeticScopes()
    {
        if (componentScopeModel != null)
            SetOfficialWardrobe(componentScopeModel, componentScopeJson);
    }

    /// <summary>
    /// Records the inputs for RefreshCosmeticScopes, then either tears down every wardrobe object
    /// or queues a new one. A matching signature is discarded, so repeated calls do not restart the
    /// animation.
    /// </summary>
    public void SetOfficialWardrobe(string model, string json)
    {
        componentScopeModel = model;
        componentScopeJson = json;

        // No assembly needed: drop world layers, both wardrobes and the remembered official
        // action, and return without reloading. The next LoadAction then falls through to the HD
        // or directory paths.
        if (!OfficialWardrobeAnimation.RequiresAssembly(json, model))
        {
            ClearWardrobeWorldLayers();
            _pendingWardrobe?.Dispose();
            _pendingWardrobe = null;
            _wardrobe?.Dispose();
            _wardrobe = null;
            _officialAction = null;
            return;
        }
        var next = new OfficialWardrobeAnimation(model, json, true, null, CosmeticOwner);
        // Same signature as the active or pending wardrobe: the new instance is a duplicate and is
        // disposed at once.
        if (_wardrobe?.Signature == next.Signature || _pendingWardrobe?.Signature == next.Signature)
        {
            next.Dispose();
            return;
        }

        // A newer wardrobe replaces an older pending one, and any freeze request belonged to the
        // old load.
        _pendingWardrobe?.Dispose();
        _pendingWardrobe = next;
        _freezeWardrobeWhenLoaded = false;
        if (IsInsideTree())
        {
            var action = _currentAction ?? "待战";
            _currentAction = null;
            LoadAction(action);
        }
    }

    /// <summary>
    /// Undoes the subscription made in _Ready and releases wardrobe resources and their child
    /// sprites.
    /// </summary>
    public override void _ExitTree()
    {
        OfficialComponentRuntime.ViewScopesChanged -= RefreshCosmeticScopes;
        ClearWardrobeWorldLayers();
        _pendingWardrobe?.Dispose();
        _wardrobe?.Dispose();
    }

    /// <summary>
    /// Each sprite loses its texture and is removed from the tree before QueueFree, so it is not
    /// drawn again before it is freed.
    /// </summary>
    private void ClearWardrobeWorldLayers()
    {
        foreach (var pair in _wardrobeWorldLayers)
        {
            pair.Normal.Texture = null;
            RemoveChild(pair.Normal);
            pair.Normal.QueueFree();
            pair.Hightlight.Texture = null;
            RemoveChild(pair.Hightlight);
            pair.Hightlight.QueueFree();
        }
        _wardrobeWorldLayers.Clear();
    }

    /// <summary>
    /// Copies the current frame of every wardrobe world layer into its sprites, placing each at the
    /// frame's negative offset the way _Draw places the body. Each layer is indexed with _frameIdx
    /// directly, so its arrays must be at least as long as the body sequence.
    /// </summary>
    private void SampleWardrobeWorldLayers()
    {
        var showHover = _currentAction == "待战";
        foreach (var pair in _wardrobeWorldLayers)
        {
            var frame = pair.Layer.Frames[_frameIdx];
            var texture = pair.Layer.Textures[_frameIdx];
            pair.Normal.Texture = texture;
            pair.Normal.Position = new Vector2(-frame.X, -frame.Y);
            pair.Normal.SelfModulate = showHover ? _tintColor : ClassicColorRules.WHITE;
            pair.Hightlight.Texture = texture;
            pair.Hightlight.Position = pair.Normal.Position;
            pair.Hightlight.SelfModulate = new Color(_highlightColor.R, _highlightColor.G, _highlightColor.B, _highlightAlpha);
            pair.Hightlight.Visible = showHover && _highlightAlpha > 0f;
        }
    }

    /// <summary>
    /// Pixel hit test over the wardrobe world layers: the point is inside when any layer's current
    /// image has alpha above the threshold there. Adding the frame offset undoes the (-X, -Y)
    /// placement, so with X = 40 and Y = 90 the local point (-10, -50) reads pixel (30, 40).
    /// </summary>
    private bool HitWardrobeWorldLayers(Vector2 point, float threshold)
    {
        foreach (var pair in _wardrobeWorldLayers)
        {
            var frame = pair.Layer.Frames[_frameIdx];
            if (frame.Img == null) continue;
            var x = (int)(point.X + frame.X);
            var y = (int)(point.Y + frame.Y);
            if (x >= 0 && y >= 0 && x < frame.Width && y < frame.Height && frame.Img.GetPixel(x, y).A > threshold)
                return true;
        }
        return false;
    }

    // 设置武器键
    public void SetWeaponKey(string weaponKey)
    {
        // Resolves the weapon key to a weapon directory, or null for an empty key; the next load
        // reads it.
        _weaponDir = string.IsNullOrEmpty(weaponKey) ? null : ResolveAllowedNonHdDir(weaponKey);
    }

    /// <summary>本次进入攻击段时选中的规范变体键。</summary>
    public string LastResolvedAttackVariant { get; private set; }

    /// <summary>本次进入攻击段时选中的音效动作名（攻击/攻击2/attacka 等）。</summary>
    public string LastResolvedSfxAction { get; private set; }

    /// <summary>攻击变体随机数源；测试注入固定序，生产用 GD.Randi。</summary>
    internal Func<int, int> VariantRandomPicker { get; set; }

    /// <summary>
    /// Actions that go through attack-variant selection, including 暴击 and the names of the second
    /// attack.
    /// </summary>
    private static bool IsAttackAction(string action) => action is "攻击" or "暴击" or "attack" or "攻击2" or "攻击二" or "attack2" or "attacka";

    /// <summary>
    /// Returns an index in [0, count). A count of 0 or 1 gives 0 without drawing a random number.
    /// An injected picker is clamped into range, so a picker returning 9 for count 3 gives 2;
    /// otherwise GD.Randi modulo count is used.
    /// </summary>
    private int PickVariantIndex(int count)
    {
        if (count <= 1) return 0;
        if (VariantRandomPicker != null)
            return Math.Clamp(VariantRandomPicker(count), 0, count - 1);
        return (int)(GD.Randi() % (uint)count);
    }

    /// <summary>
    /// Set of .was file names without extension in one directory, compared ordinally; a null or
    /// empty directory gives an empty set.
    /// </summary>
    private static HashSet<string> GetAvailableWasStems(string dir)
    {
        var stems = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(dir)) return stems;
        foreach (var f in ModelFS.GetFiles(dir, "*.was"))
        {
            var stem = System.IO.Path.GetFileNameWithoutExtension(f);
            if (!string.IsNullOrEmpty(stem)) stems.Add(stem);
        }
        return stems;
    }

    // 只保留主体、武器、副武器（及分层）都齐全的攻击变体，避免随机到缺资源的变体
    private List<AttackVariantChoice> CollectModelDirAttackVariants()
    {
        // The result holds at most one choice per AttackVariantSlots row, in row order, using the
        // first LookupOrder stem that passes every check. Weapon and secondary directories
        // constrain the choice only when set. If the base attack has body sub-layers, stems
        // without them are skipped, so a layered model never switches to an unlayered attack.
        var list = new List<AttackVariantChoice>();
        if (string.IsNullOrEmpty(_modelDir)) return list;
        var roleStems = GetAvailableWasStems(_modelDir);
        var weaponStems = string.IsNullOrEmpty(_weaponDir) ? null : GetAvailableWasStems(_weaponDir);
        var secondaryStems = string.IsNullOrEmpty(_secondaryWeaponDir) ? null : GetAvailableWasStems(_secondaryWeaponDir);
        var hasOnHandAttack = (roleStems.Contains("攻击") && ResolveBodySubLayerFiles("攻击").Count > 0)
                           || (roleStems.Contains("attack") && ResolveBodySubLayerFiles("attack").Count > 0);
        foreach (var (canonKey, sfxAction, lookupOrder, assetOrder) in AttackVariantSlots)
        {
            foreach (var looked in lookupOrder)
            {
                if (!roleStems.Contains(looked)) continue;
                if (weaponStems != null && !weaponStems.Contains(looked)) continue;
                if (secondaryStems != null && !secondaryStems.Contains(looked)) continue;
                if (hasOnHandAttack && ResolveBodySubLayerFiles(looked).Count == 0) continue;
                list.Add(new AttackVariantChoice(canonKey, sfxAction, looked));
                break;
            }
        }
        return list;
    }

    // 外观容器模式下按容器暴露的攻击动作枚举变体
    private List<AttackVariantChoice> CollectWardrobeAttackVariants(OfficialWardrobeAnimation wardrobe)
    {
        // A slot is offered when the wardrobe reports its canonical key for the current direction,
        // and that key doubles as the asset key.
        var list = new List<AttackVariantChoice>();
        if (wardrobe == null) return list;
        foreach (var (canonKey, sfxAction, _, _) in AttackVariantSlots)
        {
            if (wardrobe.HasAction(canonKey, _directionIdx))
                list.Add(new AttackVariantChoice(canonKey, sfxAction, canonKey));
        }
        return list;
    }

    // 为选中的攻击变体找同名武器层，找不到则用回退名
    private string ResolveWardrobeAttackWeaponStem(AttackVariantChoice chosen, string fallbackStem)
    {
        // Looks for a weapon .was matching the chosen slot's LookupOrder so the weapon follows the
        // same variant; without a weapon directory or a match, the caller's stem is kept.
        if (string.IsNullOrEmpty(_weaponDir)) return fallbackStem;
        var weaponStems = GetAvailableWasStems(_weaponDir);
        foreach (var (canonKey, _, lookupOrder, _) in AttackVariantSlots)
        {
            if (canonKey != chosen.CanonKey) continue;
            foreach (var looked in lookupOrder)
                if (weaponStems.Contains(looked)) return looked;
        }
        return fallbackStem;
    }

    // 查看战斗动作：列出当前可用的攻击变体键
    public string[] GetAvailableAttackVariants()
    {
        // 官方外观 actor 分支（最高优先）
        if (!string.IsNullOrEmpty(_officialCosmeticActor) && TryGetCachedActorClip(out var actorClip))
        {
            // Actor file paths are normalised to forward slashes before any slot-handle lookup.
            var variants = CollectOfficialActorAttackVariants(actorClip, (_officialCosmeticActor ?? string.Empty).Replace('\\', '/'));
            return variants.Select(v => v.CanonKey).ToArray();
        }
        // 官服外观容器模式
        if (_pendingWardrobe != null || _wardrobe != null)
        {
            // A pending wardrobe is preferred because it is what the next load will play.
            var variants = CollectWardrobeAttackVariants(_pendingWardrobe ?? _wardrobe);
            return variants.Select(v => v.CanonKey).ToArray();
        }
        // 角色 HD 分支
        if (TryGetCachedEntityView(out var view))
        {
            // HD views name the second attack "attack2", and it is reported under the canonical
            // key "attacka" like in the other paths. An empty result falls through to the
            // directory scan.
            var handles = view.ActionHandles;
            if (handles != null && handles.Count > 0)
            {
                var result = new List<string>();
                if (view.ActionHandles.ContainsKey("attack")) result.Add("attack");
                if (view.ActionHandles.ContainsKey("attack2")) result.Add("attacka");
                foreach (var key in new[] { "attackb", "attackc", "attackd", "attacke", "attackf" })
                    if (view.ActionHandles.ContainsKey(key)) result.Add(key);
                if (result.Count > 0) return result.ToArray();
            }
        }
        // 通用 fallback：扫描 _modelDir 下的 .was
        return CollectModelDirAttackVariants().Select(v => v.CanonKey).ToArray();
    }

    /// <summary>
    /// Says whether an action can be played, checking the same sources in the same order as
    /// LoadAction. A missing cosmetic actor action does not answer false; it falls through to the
    /// wardrobe, HD and directory checks. In the HD branch an action needs a body handle, plus a
    /// matching handle whenever the view has any weapon or secondary-weapon handles.
    /// </summary>
    public bool HasAction(string action)
    {
        if (!string.IsNullOrEmpty(_officialCosmeticActor) && HasOfficialCosmeticAction(action)) return true;
        if (_pendingWardrobe != null || _wardrobe != null)
            return (_pendingWardrobe ?? _wardrobe).HasAction(OfficialWardrobeAnimation.BattleAction(action), _directionIdx);
        if (TryGetCachedEntityView(out var view))
        {
            if (action is "攻击" or "attack" or "暴击")
                return view.ActionHandles.ContainsKey("attack") || view.ActionHandles.ContainsKey("attack2");
            if (action is "攻击2" or "attack2" or "攻击二" or "attacka")
                return view.ActionHandles.ContainsKey("attack2");
            var slot = BaseModelHd.NormalizeSlot(action);
            if (!view.ActionHandles.ContainsKey(slot) && !BaseModelHd.TryResolveActionHandle(view, action, out _, false, false))
                return false;
            var weaponHandles = view.WeaponActionHandles;
            if (weaponHandles != null && weaponHandles.Count > 0 && !BaseModelHd.TryResolveActionHandle(view, action, out _, true, false))
                return false;
            var secondaryHandles = view.SecondaryWeaponActionHandles;
            if (secondaryHandles != null && secondaryHandles.Count > 0 && !BaseModelHd.TryResolveActionHandle(view, action, out _, false, true))
                return false;
            return true;
        }

        // Directory branch: any attack is playable if a variant survives
        // CollectModelDirAttackVariants, and the second attack needs the attacka slot itself.
        if (action is "攻击" or "attack" or "暴击")
            return CollectModelDirAttackVariants().Count > 0;
        if (action is "攻击2" or "attack2" or "攻击二" or "attacka")
            return CollectModelDirAttackVariants().Any(v => v.CanonKey == "attacka");

        // Maps the action to a main-file stem. Here 移动/move maps to "移动", whereas LoadAction maps
        // them to "行走" and uses 移动.was only when 行走.was is absent.
        var stem = action switch
        {
            "待战" or "idle" => "待机",
            "跑去" or "walk" => "行走",
            "返回" => "行走",
            "挨打" or "hit" => "挨打",
            "死亡" or "death" => "死亡",
            "防御" or "defend" => "防御",
            "施法" or "cast" => "施法",
            "移动" or "move" => "移动",
            _ => "待机",
        };
        var hasMain = _modelDir != null && ModelFS.GetFiles(_modelDir, "*.was").Any(f => Path.GetFileNameWithoutExtension(f) == stem);
        var hasWeapon = string.IsNullOrEmpty(_weaponDir) || ModelFS.GetFiles(_weaponDir, "*.was").Any(f => Path.GetFileNameWithoutExtension(f) == stem);
        var hasSecondary = string.IsNullOrEmpty(_secondaryWeaponDir) || ModelFS.GetFiles(_secondaryWeaponDir, "*.was").Any(f => Path.GetFileNameWithoutExtension(f) == stem);
        // The non-short-circuit & keeps all three results for the log line; an unset weapon or
        // secondary directory counts as present.
        var all = hasMain & hasWeapon & hasSecondary;
        ClientDiag.V($"[BattleUnitModel·HasAction] ModelKey={ModelKey} action='{action}' stem='{stem}' 主={hasMain} 武器={hasWeapon} 副武器={hasSecondary} → 三层全有={all}");
        return all;
    }

    public void SetSecondaryWeaponKey(string secondaryKey)
    {
        _secondaryWeaponDir = string.IsNullOrEmpty(secondaryKey) ? null : ResolveAllowedNonHdDir(secondaryKey);
    }

    public int 当前方向 => _directionIdx;

    /// <summary>
    /// Changing direction reloads the current action, because every decode is per direction; with
    /// no current action only the index changes.
    /// </summary>
    public void SetDirection(int dir)
    {
        if (_directionIdx == dir) return;
        _directionIdx = dir;
        if (!string.IsNullOrEmpty(_currentAction))
        {
            var action = _currentAction;
            _currentAction = null;
            LoadAction(action);
        }
    }

    /// <summary>
    /// Subscribes to scope changes, builds the straight shader material and loads idle. With no
    /// ModelKey, wardrobe, cosmetic actor or cached view there is nothing to draw, so it logs and
    /// skips the load.
    /// </summary>
    public override void _Ready()
    {
        OfficialComponentRuntime.ViewScopesChanged += RefreshCosmeticScopes;
        var shader = new Shader { Code = BattleShaderCode };
        var material = new ShaderMaterial { Shader = shader };
        Material = material;
        _straightMaterial = material;
        if (ModelKey != null)
            _modelDir = ResolveAllowedNonHdDir(ModelKey);
        else if (_wardrobe == null && _pendingWardrobe == null && string.IsNullOrEmpty(_officialCosmeticActor) && !TryGetCachedEntityView(out _))
        {
            GameLog.E("[HD模型缺失] BattleUnitModel 未指定 ModelKey，已禁用随机SD/旧模型兜底");
            return;
        }
        LoadAction("idle");
    }

    public static string ResolveAllowedNonHdDir(string modelKey) => null;

    /// <summary>
    /// Maps a numeric sub-class to a weapon type name; numbers not listed, such as 19 through 25,
    /// give null.
    /// </summary>
    public static string SubClassToType(int sub) => sub switch
    {
        1 => "枪",
        2 => "斧",
        3 => "剑",
        4 => "双剑",
        5 => "飘带",
        6 => "爪",
        7 => "扇",
        8 => "棒",
        9 => "锤",
        10 => "鞭",
        11 => "环圈",
        12 => "刀",
        13 => "杖",
        14 => "弓",
        15 => "珠",
        16 => "巨剑",
        17 => "伞",
        18 => "灯笼",
        26 => "双斧",
        _ => null,
    };

    /// <summary>
    /// Entry point for every action change. It resolves the action to a stem, then tries sources in
    /// priority order and stops at the first that fills the frame arrays. Decode failures leave the
    /// previous action playing; a missing directory file falls back to 待战 instead. Attacks draw a
    /// random variant from whatever the chosen source offers and record it in
    /// LastResolvedAttackVariant and LastResolvedSfxAction.
    /// </summary>
    public void LoadAction(string action)
    {
        if (action == "防御" || action == "defend" || _currentAction == "防御")
            ClientDiag.V($"[Defend·G·LoadAction 入口] ModelKey={ModelKey} · action={action} · _currentAction={_currentAction} · _modelDir={_modelDir ?? "<null>"}");

        // Nothing local can draw this unit, so OfficialModelLoader is asked with the fallback key.
        // While it reports a pending load, a single placeholder frame loops until the callback
        // fires. The callback checks the node is still alive and clears _currentAction so its
        // retry is not skipped. This branch returns in every case.
        var hasView = TryGetCachedEntityView(out var view);
        if (!hasView && _modelDir == null && _wardrobe == null && _pendingWardrobe == null && string.IsNullOrEmpty(_officialCosmeticActor))
        {
            var queryKey = BuildFallbackQueryKey();
            if (!string.IsNullOrEmpty(queryKey) && OfficialModelLoader.TryLoadActionForBattle(_entityKey, queryKey, action, _dyeBands, out LoadedModelAction _, out bool _, () =>
            {
                if (!GodotObject.IsInstanceValid(this)) return;
                var retry = _currentAction ?? action;
                _currentAction = null;
                LoadAction(retry);
            }))
            {
                var placeholder = PlaceholderSpriteFactory.GetOrCreatePlaceholderReader().GetFrame(0, 0);
                if (placeholder?.Img != null)
                {
                    _frames = new[] { placeholder.Value };
                    _textures = new[] { PlaceholderSpriteFactory.GetOrCreateAvatarTexture() };
                    _underSubLayers.Clear(); _bodySubLayers.Clear();
                    _weaponFrames = null; _weaponTextures = null;
                    _secondaryWeaponFrames = null; _secondaryWeaponTextures = null;
                    _currentAction = action; _frameIdx = 0; _elapsed = 0f; _finished = false;
                    _fps = DEFAULT_FPS; _loop = true;
                    QueueRedraw();
                }
            }
            return;
        }

        // 攻击/挨打/防御/施法/死亡 允许同名动作重播
        var replayable = IsAttackAction(action)
                      || action is "挨打" or "hit"
                      || action is "防御" or "defend"
                      || action is "施法" or "cast"
                      || action is "死亡" or "death";
        // A non-replayable action that is already playing is left alone, so repeated idle or walk
        // requests do not restart the animation.
        if (!replayable && _currentAction == action)
        {
            if (action is "防御" or "defend")
                ClientDiag.V($"[Defend·G·LoadAction 早 return] ModelKey={ModelKey} · _currentAction==action({action}) · 跳过加载");
            return;
        }
        // For a replayable action, clearing _currentAction makes StartActionPlayback treat the
        // replay as a new action.
        if (replayable && _currentAction == action)
        {
            ClientDiag.V($"[LoadAction·重播] ModelKey={ModelKey} · action={action} · 沿千界字面 多段重复攻击/挨打 真重播 · 0 cache 跳过");
            _currentAction = null;
        }

        // Stem used to find directory files. 暴击 plays the 攻击 file, and unknown actions become 待机.
        var stem = action switch
        {
            "待战" or "idle" => "待机",
            "跑去" or "walk" => "行走",
            "返回" => "行走",
            "攻击" or "attack" => "攻击",
            "攻击2" or "攻击二" or "attack2" or "attacka" => "攻击2",
            "暴击" => "攻击",
            "挨打" or "hit" => "挨打",
            "死亡" or "death" => "死亡",
            "防御" or "defend" => "防御",
            "施法" or "cast" => "施法",
            "移动" or "move" => "行走",
            _ => "待机",
        };
        // Cleared so a non-attack load, or a failed one, does not report the previous attack's
        // variant.
        LastResolvedAttackVariant = null;
        LastResolvedSfxAction = null;

        // A cosmetic actor that cannot supply the action falls through to the other sources.
        if (!string.IsNullOrEmpty(_officialCosmeticActor) && TryLoadOfficialCosmeticAction(action, stem)) return;

        if (_wardrobe != null || _pendingWardrobe != null)
        {
            var owner = _pendingWardrobe ?? _wardrobe;
            // When the wardrobe exposes no attack slot, the generic action is loaded and the
            // variant is reported as "attack", with 暴击 mapped to the 攻击 sound.
            if (IsAttackAction(action))
            {
                var variants = CollectWardrobeAttackVariants(owner);
                if (variants.Count > 0)
                {
                    var chosen = variants[PickVariantIndex(variants.Count)];
                    LastResolvedAttackVariant = chosen.CanonKey;
                    LastResolvedSfxAction = chosen.SfxAction;
                    LoadWardrobeAction(action, ResolveWardrobeAttackWeaponStem(chosen, stem), chosen.AssetKey);
                    return;
                }
                LastResolvedAttackVariant = "attack";
                LastResolvedSfxAction = action == "暴击" ? "攻击" : action;
            }
            LoadWardrobeAction(action, stem, OfficialWardrobeAnimation.BattleAction(action));
            return;
        }

        // HD and directory frames use straight alpha, so any premultiplied wardrobe material and
        // old description are dropped here.
        _officialDescription = null;
        Material = _straightMaterial;
        if (hasView)
        {
            var handleAction = action;
            if (IsAttackAction(action))
            {
                // Candidate variants come from the view's handles; "attack2" is exposed as
                // canonical attacka with sound 攻击2.
                var candidates = new List<(string CanonKey, string SfxAction, string HandleKey)>();
                if (view.ActionHandles.ContainsKey("attack")) candidates.Add(("attack", "攻击", "attack"));
                if (view.ActionHandles.ContainsKey("attack2")) candidates.Add(("attacka", "攻击2", "attack2"));
                foreach (var key in new[] { "attackb", "attackc", "attackd", "attacke", "attackf" })
                    if (view.ActionHandles.ContainsKey(key)) candidates.Add((key, key, key));
                if (candidates.Count > 0)
                {
                    var picked = candidates[PickVariantIndex(candidates.Count)];
                    handleAction = picked.HandleKey;
                    LastResolvedAttackVariant = picked.CanonKey;
                    LastResolvedSfxAction = picked.SfxAction;
                }
                else
                {
                    LastResolvedAttackVariant = "attack";
                    LastResolvedSfxAction = "攻击";
                }
            }

            if (BaseModelHd.TryResolveActionHandle(view, handleAction, out var handlePath, false, false))
            {
                // Body frames are decoded with the dye bands; the weapon layers below are decoded
                // without them.
                var hdEntry = WasAnimCache.GetOrDecodeHandle(handlePath, _directionIdx, _dyeBands);
                if (hdEntry.IsValid && hdEntry.Textures.Length > 0)
                {
                    _underSubLayers.Clear(); _bodySubLayers.Clear();
                    _frames = hdEntry.Frames; _textures = hdEntry.Textures;
                    _officialDescription = hdEntry.BaseDescription;
                    // Remap through the description: step i shows decoded image
                    // desc.Frames[i].Frame, clamped into range. A description [0, 0, 1, 5] over
                    // three images gives images 0, 0, 1, 2.
                    if (_officialDescription != null && _officialDescription.Frames.Length > 0)
                    {
                        _frames = _officialDescription.Frames.Select(frame => hdEntry.Frames[Math.Clamp(frame.Frame, 0, hdEntry.Frames.Length - 1)]).ToArray();
                        _textures = _officialDescription.Frames.Select(frame => hdEntry.Textures[Math.Clamp(frame.Frame, 0, hdEntry.Textures.Length - 1)]).ToArray();
                    }
                    _weaponFrames = null; _weaponTextures = null;
                    if (BaseModelHd.TryResolveActionHandle(view, handleAction, out var wHandle, true, false))
                    {
                        var wEntry = WasAnimCache.GetOrDecodeHandle(wHandle, _directionIdx, null);
                        if (wEntry.IsValid && wEntry.Textures.Length > 0)
                        {
                            // Weapon arrays are cut to the shorter of the weapon clip and the body
                            // sequence, and _Draw skips the weapon whenever the description's
                            // image index is beyond them.
                            int c = Math.Min(wEntry.Textures.Length, _frames.Length);
                            _weaponFrames = new WasReader.FrameData[c]; _weaponTextures = new ImageTexture[c];
                            Array.Copy(wEntry.Frames, _weaponFrames, c); Array.Copy(wEntry.Textures, _weaponTextures, c);
                        }
                    }
                    _secondaryWeaponFrames = null; _secondaryWeaponTextures = null;
                    if (BaseModelHd.TryResolveActionHandle(view, handleAction, out var wHandle2, false, true))
                    {
                        var wEntry = WasAnimCache.GetOrDecodeHandle(wHandle2, _directionIdx, null);
                        if (wEntry.IsValid && wEntry.Textures.Length > 0)
                        {
                            int c = Math.Min(wEntry.Textures.Length, _frames.Length);
                            _secondaryWeaponFrames = new WasReader.FrameData[c]; _secondaryWeaponTextures = new ImageTexture[c];
                            Array.Copy(wEntry.Frames, _secondaryWeaponFrames, c); Array.Copy(wEntry.Textures, _secondaryWeaponTextures, c);
                        }
                    }
                    StartActionPlayback(action, stem);
                    return;
                }
            }
            // HD decode failed: with no model directory the current action stays on screen.
            if (_modelDir == null) return;
        }

        // 攻击变体随机
        if (IsAttackAction(action))
        {
            var variants = CollectModelDirAttackVariants();
            if (variants.Count > 0)
            {
                var chosen = variants[PickVariantIndex(variants.Count)];
                stem = chosen.AssetKey;
                LastResolvedAttackVariant = chosen.CanonKey;
                LastResolvedSfxAction = chosen.SfxAction;
                if (variants.Count > 1)
                    ClientDiag.V($"[BattleUnitModel·攻击变体随机] ModelKey={ModelKey} action={action} 变体={variants.Count}种 选中={chosen.CanonKey}({chosen.AssetKey})");
            }
            else
            {
                // No variant survived the checks: fall back to the plain 攻击 file and report row 0
                // of AttackVariantSlots.
                stem = "攻击";
                LastResolvedAttackVariant = AttackVariantSlots[0].CanonKey;
                LastResolvedSfxAction = AttackVariantSlots[0].SfxAction;
            }
        }
        else if (stem is "挨打" or "施法" or "死亡") stem = PickVariantStem(stem);
        // Hit, cast and death have already chosen among their numbered variant files. Files match
        // on the exact name without extension, and the first match is used.
        var files = ModelFS.GetFiles(_modelDir, "*.was").Where(f => System.IO.Path.GetFileNameWithoutExtension(f) == stem).ToArray();
        // The second attack falls back to the first attack's file, and walking below falls back to
        // 移动.was.
        if (files.Length == 0 && stem == "攻击2")
        {
            ClientDiag.V("[BattleUnitModel] " + ModelKey + " 0 '攻击 2.was' · fallback '攻击.was'(沿千界 战斗动画类.lua:9 + PM Q6=a)");
            files = ModelFS.GetFiles(_modelDir, "*.was").Where(f => System.IO.Path.GetFileNameWithoutExtension(f) == "攻击").ToArray();
        }
        if (files.Length == 0 && stem == "行走")
            files = ModelFS.GetFiles(_modelDir, "*.was").Where(f => System.IO.Path.GetFileNameWithoutExtension(f) == "移动").ToArray();
        if (files.Length == 0)
        {
            // Still nothing: load 待战 instead, unless the stem already is 待机, where that call would
            // come straight back here.
            if (stem != "待机") { ClientDiag.V($"[BattleUnitModel] {ModelKey} 没有 {stem}.was · fallback 待机"); LoadAction("待战"); }
            return;
        }
        var wasPath = files[0];
        // Each directory load takes a new generation so a pending asynchronous idle decode can
        // tell it has been replaced.
        var gen = unchecked(++_loadGen);
        // 待战（idle）异步解码：多角色不冻主线程
        if (action is "待战" or "idle")
        {
            // The asynchronous path applies only to a first idle load with nothing on screen, no
            // weapon layers to line up and no cached decode; anything else decodes synchronously
            // below. Playback state is set now so the action counts as current while decoding runs
            // on the thread pool.
            if (_textures == null && string.IsNullOrEmpty(_weaponDir) && string.IsNullOrEmpty(_secondaryWeaponDir) && !WasAnimCache.Contains(wasPath, _directionIdx))
            {
                var dir = _directionIdx; var path = wasPath;
                var subPaths = ResolveBodySubLayerFiles(System.IO.Path.GetFileNameWithoutExtension(wasPath));
                _currentAction = action; _frameIdx = 0; _elapsed = 0f; _finished = false;
                _fps = DEFAULT_FPS; _loop = true;
                if (ForceLoop.HasValue) _loop = ForceLoop.Value;
                ClientDiag.V($"[IC-PERF-B·异步idle·发起] ModelKey={ModelKey} dir={dir} gen={gen} 副层={subPaths.Count} · 后台解码 · 主线程不冻");
                Task.Run(() =>
                {
                    var e = WasAnimCache.GetOrDecode(path, dir, _dyeBands);
                    var subEntries = new List<WasAnimCache.Entry>();
                    foreach (var p in subPaths)
                    {
                        var s = WasAnimCache.GetOrDecode(p, dir, _dyeBands);
                        if (s.IsValid && s.Textures.Length > 0) subEntries.Add(s);
                    }
                    // The result is applied on the main thread through a deferred call, only if
                    // the node still exists and no newer load has started; an invalid decode is
                    // ignored.
                    Callable.From(() =>
                    {
                        if (!GodotObject.IsInstanceValid(this)) return;
                        if (_loadGen != gen) { ClientDiag.V($"[IC-PERF-B·异步idle·丢弃过期] ModelKey={ModelKey} gen={gen} 现={_loadGen}"); return; }
                        if (!e.IsValid || e.Textures.Length == 0) { return; }
                        _frames = e.Frames; _textures = e.Textures;
                        _officialDescription = e.BaseDescription;
                        if (_officialDescription != null)
                        {
                            _frames = _officialDescription.Frames.Select(frame => e.Frames[frame.Frame]).ToArray();
                            _textures = _officialDescription.Frames.Select(frame => e.Textures[frame.Frame]).ToArray();
                        }
                        _underSubLayers.Clear(); _bodySubLayers.Clear();
                        foreach (var s in subEntries) _bodySubLayers.Add((s.Frames, s.Textures));
                        // The start time is reset to when the frames actually became visible.
                        _actionStartMs = (long)Time.GetTicksMsec();
                        QueueRedraw();
                        ClientDiag.V($"[IC-PERF-B·异步idle·就位] ModelKey={ModelKey} frames={e.Textures.Length} 副层={_bodySubLayers.Count} gen={gen}");
                    }).CallDeferred();
                });
                return;
            }
        }
        var main = WasAnimCache.GetOrDecode(wasPath, _directionIdx, _dyeBands);
        if (stem == "防御") ClientDiag.V($"[Defend·G·was] ModelKey={ModelKey} · wasPath={wasPath} · IsValid={main.IsValid} · FrameNum={main.Textures.Length}");
        if (!main.IsValid || main.Textures.Length == 0) { if (stem == "防御") ClientDiag.V($"[Defend·G·was 早 return] ModelKey={ModelKey} · 防御 was 不合法 · 维持当前动作 · 这是 PM F5 看不到防御动画的可能原因"); return; } // 解码失败则维持当前动作
        _frames = main.Frames; _textures = main.Textures;
        _officialDescription = main.BaseDescription;
        if (_officialDescription != null)
        {
            _frames = _officialDescription.Frames.Select(f => main.Frames[f.Frame]).ToArray();
            _textures = _officialDescription.Frames.Select(f => main.Textures[f.Frame]).ToArray();
        }
        // Sub-layers are found by the resolved file's own name, which differs from stem only after
        // the 攻击2-to-攻击 or 行走-to-移动 fallbacks, while weapons are looked up by stem.
        LoadBodySubLayers(Path.GetFileNameWithoutExtension(wasPath));
        LoadEquippedWeaponLayers(stem);
        StartActionPlayback(action, stem);
    }

    /// <summary>
    /// Rebuilds the weapon and secondary-weapon arrays for a stem from their directories, decoding
    /// premultiplied when the body is. Both are cleared first, so a missing file or failed decode
    /// leaves that layer off. It must run after _frames is set, because the arrays are cut to its
    /// length.
    /// </summary>
    private void LoadEquippedWeaponLayers(string stem, bool premultiplied = false)
    {
        _weaponFrames = null; _weaponTextures = null;
        if (!string.IsNullOrEmpty(_weaponDir))
        {
            var wf = ModelFS.GetFiles(_weaponDir, "*.was").Where(f => Path.GetFileNameWithoutExtension(f) == stem).ToArray();
            if (wf.Length > 0)
            {
                var entry = premultiplied ? WasAnimCache.GetOrDecodePremultiplied(wf[0], _directionIdx) : WasAnimCache.GetOrDecode(wf[0], _directionIdx);
                if (entry.IsValid && entry.Textures.Length > 0)
                {
                    int c = Math.Min(entry.Textures.Length, _frames.Length);
                    _weaponFrames = new WasReader.FrameData[c]; _weaponTextures = new ImageTexture[c];
                    Array.Copy(entry.Frames, _weaponFrames, c); Array.Copy(entry.Textures, _weaponTextures, c);
                }
            }
        }
        _secondaryWeaponFrames = null; _secondaryWeaponTextures = null;
        if (!string.IsNullOrEmpty(_secondaryWeaponDir))
        {
            var wf = ModelFS.GetFiles(_secondaryWeaponDir, "*.was").Where(f => Path.GetFileNameWithoutExtension(f) == stem).ToArray();
            if (wf.Length > 0)
            {
                var entry = premultiplied ? WasAnimCache.GetOrDecodePremultiplied(wf[0], _directionIdx) : WasAnimCache.GetOrDecode(wf[0], _directionIdx);
                if (entry.IsValid && entry.Textures.Length > 0)
                {
                    int c = Math.Min(entry.Textures.Length, _frames.Length);
                    _secondaryWeaponFrames = new WasReader.FrameData[c]; _secondaryWeaponTextures = new ImageTexture[c];
                    Array.Copy(entry.Frames, _secondaryWeaponFrames, c); Array.Copy(entry.Textures, _secondaryWeaponTextures, c);
                    ClientDiag.V($"[BattleUnitModel] 副武器 was 加载(缓存)· stem={stem} · dir={_secondaryWeaponDir} · 帧数={c}");
                }
            }
        }
    }

    /// <summary>
    /// Loads one wardrobe clip asynchronously. Marking the unit as loading first makes _Process
    /// pause and 定格末帧 defer. After the await the result is dropped if the node is gone, a newer
    /// load started or the owner was replaced. On success the pending wardrobe becomes active and
    /// the old one is disposed only after the new clip is in place.
    /// </summary>
    private async void LoadWardrobeAction(string action, string stem, string officialAction)
    {
        var gen = unchecked(++_loadGen);
        var owner = _pendingWardrobe ?? _wardrobe;
        _freezeWardrobeWhenLoaded = false;
        _currentAction = action;
        _finished = false;
        _wardrobeLoading = true;
        _fps = DEFAULT_FPS;
        try
        {
            var loop = ShouldLoopAction(action);
            var clip = await owner.LoadAsync(officialAction, _directionIdx, loop);
            if (!GodotObject.IsInstanceValid(this) || gen != _loadGen || owner != _wardrobe && owner != _pendingWardrobe) return;
            var previousWardrobe = owner == _pendingWardrobe ? _wardrobe : null;
            if (owner == _pendingWardrobe) { _wardrobe = owner; _pendingWardrobe = null; }
            _officialAction = officialAction;
            ClearWardrobeWorldLayers();
            // DescriptionSamples means the clip's frames are already laid out per description
            // step, so they are used without a remap.
            _officialDescription = clip.Description is { Frames.Length: > 0 } ? clip.Description : null;
            _frames = _officialDescription == null || clip.DescriptionSamples ? clip.Frames : _officialDescription.Frames.Select(frame => clip.Frames[frame.Frame]).ToArray();
            _textures = _officialDescription == null || clip.DescriptionSamples ? clip.Textures : _officialDescription.Frames.Select(frame => clip.Textures[frame.Frame]).ToArray();
            _bodySubLayers.Clear();
            _weaponFrames = null; _weaponTextures = null;
            _secondaryWeaponFrames = null; _secondaryWeaponTextures = null;
            // Premultiplied clips need their own material, built once and then reused.
            Material = clip.Premultiplied ? (_premultipliedMaterial ??= OfficialAssemblyMaterial.BattlePremultiplied()) : _straightMaterial;
            if (owner.UsesEquippedWeapon) LoadEquippedWeaponLayers(stem, clip.Premultiplied);
            foreach (var layer in clip.WorldLayers)
            {
                // One normal and one highlight sprite per world layer, sharing the node's material
                // and sorted by the layer's Z.
                var normal = new Sprite2D { Centered = false, ZIndex = layer.Z, UseParentMaterial = true, Name = "OfficialWardrobeWorld" };
                var highlight = new Sprite2D { Centered = false, ZIndex = layer.Z, UseParentMaterial = true, Name = "OfficialWardrobeWorldHighlight" };
                AddChild(normal); AddChild(highlight);
                _wardrobeWorldLayers.Add((layer, normal, highlight));
            }
            _wardrobeLoading = false;
            // StartActionPlayback resets _fps to the default, so a rate set through 置帧率 while the
            // clip was loading is restored afterwards.
            var previous = _fps;
            StartActionPlayback(action, officialAction);
            _fps = previous;
            SampleWardrobeWorldLayers();
            owner.RetainDirections(officialAction, loop);
            previousWardrobe?.Dispose();
            GameLog.I($"[WardrobeBattle] independent_layers={clip.WorldLayers.Length} direction={_directionIdx} action={officialAction}");
            if (_freezeWardrobeWhenLoaded)
            {
                _freezeWardrobeWhenLoaded = false;
                定格末帧();
            }
        }
        catch (Exception ex)
        {
            GameLog.E($"[WardrobeBattle] {ex}");
            // Only the latest load recovers. Everything wardrobe-related is discarded. With no
            // model directory and a non-default wardrobe, a default wardrobe for the same model is
            // built from "{}", and _currentAction is set first so SetOfficialWardrobe reloads this
            // action. Otherwise LoadAction retries through the remaining sources. The frame rate
            // and any pending freeze carry over.
            if (GodotObject.IsInstanceValid(this) && gen == _loadGen)
            {
                var normalModelKey = owner.Model;
                var restoreNormal = _modelDir == null && !owner.IsDefault;
                var fpsAfterFailure = _fps;
                var freezeAfterFailure = _freezeWardrobeWhenLoaded;
                _pendingWardrobe?.Dispose(); _pendingWardrobe = null;
                _wardrobe?.Dispose(); _wardrobe = null;
                ClearWardrobeWorldLayers();
                _officialDescription = null;
                _officialAction = null;
                _wardrobeLoading = false;
                _frames = null; _textures = null;
                _bodySubLayers.Clear();
                _currentAction = null;
                GameLog.W($"[WardrobeBattle] action={action} cosmetic_unavailable=true default_model={ModelKey} battle_continues=true");
                if (restoreNormal)
                {
                    _currentAction = action;
                    SetOfficialWardrobe(normalModelKey, "{}");
                    _freezeWardrobeWhenLoaded = freezeAfterFailure;
                }
                else LoadAction(action);
                _fps = fpsAfterFailure;
                if (freezeAfterFailure && IsPlaybackReady)
                {
                    _freezeWardrobeWhenLoaded = false;
                    定格末帧();
                }
            }
        }
    }

    /// <summary>
    /// ForceLoop wins; otherwise the wardrobe's list of looping battle actions decides, for every
    /// source and not only wardrobes.
    /// </summary>
    private bool ShouldLoopAction(string action)
        => ForceLoop ?? OfficialWardrobeAnimation.IsLoopingBattleAction(OfficialWardrobeAnimation.BattleAction(action));

    /// <summary>
    /// Restarts the clock and frame index for freshly loaded arrays and logs start and end
    /// transitions. Because _fps is reset here, the estimate equals the description duration, or
    /// frame count / 10 without one, so 12 frames give 1.2 s.
    /// </summary>
    private void StartActionPlayback(string action, string stem)
    {
        var previous = _currentAction;
        var previousFinished = _finished;
        _frameIdx = 0; _elapsed = 0f;
        _currentAction = action; _finished = false;
        _fps = DEFAULT_FPS;
        _loop = ShouldLoopAction(action);
        QueueRedraw();
        _actionStartMs = (long)Time.GetTicksMsec();
        var frames = _textures?.Length ?? 0;
        var seconds = _officialDescription?.Duration ?? frames / DEFAULT_FPS;
        var estimatedTime = (float)seconds * DEFAULT_FPS / (_fps > 0 ? _fps : DEFAULT_FPS);
        if (action != previous)
        {
            if (!string.IsNullOrEmpty(previous) && !previousFinished)
                ClientDiag.V($"[ANIM·END·ModelKey={ModelKey}] t={_actionStartMs}ms action='{previous}'(hold/切走结束)");
            ClientDiag.V($"[ANIM·START·ModelKey={ModelKey}] t={_actionStartMs}ms action='{action}' stem='{stem}' frames={frames} fps={_fps:F1} loop={_loop} 预计时长={estimatedTime:F2}s");
        }
    }

    /// <summary>
    /// Sets the rate when the action matches or for "all". The value is a seconds-per-frame
    /// interval and is inverted: 0.05 gives 20 frames per second, and zero or less restores 10.
    /// </summary>
    public void 置帧率(string action, float 帧率)
    {
        if (_currentAction == action || action == "all")
            _fps = 帧率 > 0 ? 1f / 帧率 : DEFAULT_FPS;
    }

    /// <summary>返回除主层外的待叠层文件路径（有序）。</summary>
    private List<string> ResolveBodySubLayerFiles(string baseStem)
    {
        // The first file returned is the main layer, which is loaded separately, so only the rest
        // are returned; one file or none gives an empty list.
        var all = LayeredWasStack.ResolveLayerFiles(_modelDir, baseStem);
        return all.Count <= 1 ? new List<string>() : all.GetRange(1, all.Count - 1);
    }

    private void LoadBodySubLayers(string baseStem)
    {
        // Decodes each extra layer with the dye bands; invalid decodes are skipped without a log.
        _underSubLayers.Clear(); _bodySubLayers.Clear();
        foreach (var fp in ResolveBodySubLayerFiles(baseStem))
        {
            var e = WasAnimCache.GetOrDecode(fp, _directionIdx, _dyeBands);
            if (e.IsValid && e.Textures.Length > 0)
                _bodySubLayers.Add((e.Frames, e.Textures));
        }
        if (_bodySubLayers.Count > 0)
            ClientDiag.V($"[BattleUnitModel·分层] ModelKey={ModelKey} base={baseStem} 副层={_bodySubLayers.Count}");
    }

    /// <summary>模型目录下存在「动作+二/三/四/五」变体时，在原动作与变体间随机选一个。</summary>
    private string PickVariantStem(string baseStem)
    {
        // Candidates are the base file and every suffixed file that exists. With 挨打.was and
        // 挨打三.was present, each has one chance in two. When one file or none exists, the base stem
        // is returned even if the only file is a suffixed one.
        if (string.IsNullOrEmpty(_modelDir) || string.IsNullOrEmpty(baseStem)) return baseStem;
        var available = new List<string>();
        if (ModelFS.Exists(Path.Combine(_modelDir, baseStem + ".was"))) available.Add(baseStem);
        foreach (var suffix in VariantSuffixes)
        {
            var probe = baseStem + suffix;
            if (ModelFS.Exists(Path.Combine(_modelDir, probe + ".was"))) available.Add(probe);
        }
        if (available.Count <= 1) return baseStem;
        var chosen = available[PickVariantIndex(available.Count)];
        ClientDiag.V($"[BattleUnitModel·变体随机] ModelKey={ModelKey} base={baseStem} 变体={available.Count}种 选中={chosen}");
        return chosen;
    }

    public bool IsActionFinished => _finished;
    public bool IsPlaybackReady => !_wardrobeLoading && _frames != null && (_textures?.Length ?? 0) > 0;
    public string CurrentAction => _currentAction;
    public float GetFps() => _fps;
    public int 取当前帧() => _frameIdx;
    /// <summary>
    /// 取结束帧 gives the last index, or 0 when nothing is loaded; 取中间 gives half the frame count
    /// rounded down.
    /// </summary>
    public int 取结束帧() => (_textures?.Length ?? 1) - 1;
    public int 取间隔() => _frameIdx;                                 // 间隔 ≈ 当前帧
    public int 取中间() => (_textures?.Length ?? 0) / 2;               // 帧总数的一半
    /// <summary>
    /// Jumps to the last frame and marks the action finished, which stops a non-looping action from
    /// advancing. While a wardrobe clip is loading it only records the request so
    /// LoadWardrobeAction can apply it later; with no wardrobe and nothing loaded it does nothing.
    /// </summary>
    public void 定格末帧()
    {
        if (_pendingWardrobe != null || !IsPlaybackReady)
        {
            if (_wardrobe != null || _pendingWardrobe != null)
                _freezeWardrobeWhenLoaded = true;
            return;
        }
        _frameIdx = _textures.Length - 1;
        _finished = true;
        SampleWardrobeWorldLayers();
        QueueRedraw();
    }
    /// <summary>
    /// Alpha hit test on a world position, with the wardrobe layers tested first. It uses a 0.1
    /// threshold, where IsPointInModel takes a local position and uses 0.05.
    /// </summary>
    public bool HitTest(Vector2 worldPos)
    {
        var localPos = ToLocal(worldPos);
        if (HitWardrobeWorldLayers(localPos, 0.1f)) return true;
        if (_frames == null || _frameIdx >= _frames.Length) return false;

        var frame = _frames[_frameIdx];
        if (frame.Img == null) return false;

        // 还原到图片坐标系：localPos + 偏移量
        var imgX = (int)(localPos.X + frame.X);
        var imgY = (int)(localPos.Y + frame.Y);

        if (imgX < 0 || imgY < 0 || imgX >= frame.Width || imgY >= frame.Height) return false;

        return frame.Img.GetPixel(imgX, imgY).A > 0.1f;
    }

    /// <summary>
    /// Pushes shader uniforms every frame, even while nothing is loaded, then advances playback.
    /// With a description, elapsed time scaled by global speed, local speed and _fps/10 is fed to
    /// EntryAt. Without one, the frame steps once per 1/_fps seconds and leftover time is dropped:
    /// at 10 fps and 16 ms frames it steps every seventh frame, after 112 ms.
    /// </summary>
    public override void _Process(double delta)
    {
        if (Material is ShaderMaterial mat)
        {
            mat.SetShaderParameter("official_light_gold", OfficialLightGold);
            mat.SetShaderParameter("mask_alpha", ActorMaskAlpha);
            mat.SetShaderParameter("stealth_alpha", StealthAlpha);
            mat.SetShaderParameter("tint_col", 染色色);
            mat.SetShaderParameter("tint_strength", 染色强度);
        }
        // World layers are resampled before the early returns, so tint and highlight changes show
        // while paused or loading.
        SampleWardrobeWorldLayers();
        if (_textures == null || _textures.Length == 0) return;
        if (_wardrobeLoading) return;
        if (_finished && !_loop) return;

        var timeScale = BattleScene.全局速度倍率 * LocalSpeedMultiplier;
        if (_officialDescription != null)
        {
            _elapsed += (float)delta * timeScale * (_fps / DEFAULT_FPS);
        }
        else
        {
            _elapsed += (float)delta * timeScale;
            if (_elapsed < 1f / _fps) return;
            _elapsed = 0f;
        }

        var nextFrame = _frameIdx + 1;
        if (_officialDescription != null)
        {
            double elapsed = _elapsed;
            // A non-looping action ends once elapsed reaches the total duration, signalled as an
            // index past the end.
            nextFrame = !_loop && elapsed >= _officialDescription.Duration
                ? _textures.Length
                : _officialDescription.EntryAt(elapsed, _loop);
            // Same step as before, so there is nothing to redraw.
            if (nextFrame == _frameIdx) return;
        }

        // Past the end: loop back to 0, or hold the last frame, mark it finished and emit
        // ActionFinished with the action name. Unless AutoRestoreToIdle is off or the action is
        // already idle, it then switches to 待战.
        if (nextFrame >= _textures.Length)
        {
            if (_loop) { _frameIdx = 0; }
            else
            {
                _frameIdx = _textures.Length - 1;
                _finished = true;
                long endMs = (long)Time.GetTicksMsec();
                long actualDuration = endMs - _actionStartMs;
                ClientDiag.V($"[ANIM·END·ModelKey={ModelKey}] t={endMs}ms action='{_currentAction}' duration={actualDuration}ms 真时长={actualDuration / 1000f:F2}s");
                EmitSignal(SignalName.ActionFinished, _currentAction);
                // 动作播完自动恢复待战
                if (AutoRestoreToIdle && _currentAction != "待战" && _currentAction != "idle")
                {
                    LoadAction("待战");
                }
            }
        }
        else _frameIdx = nextFrame;
        SampleWardrobeWorldLayers();
        QueueRedraw();
    }

    public Vector2 取当前帧中心()
    {
        // Centre of the current frame image relative to the node origin, or zero when no valid
        // frame is loaded.
        if (_frames == null || _frameIdx < 0 || _frameIdx >= _frames.Length) return Vector2.Zero;
        var f = _frames[_frameIdx];
        return new Vector2(-f.X + f.Width / 2f, -f.Y + f.Height / 2f);
    }

    public string 当前动作 => _currentAction ?? "";

    public override void _Draw()
    {
        // Draws back to front: under layers, main frame, body layers, secondary weapon, weapon,
        // highlight copy and white flash. Every layer before the highlight uses the face tint in
        // 待战 and white otherwise.
        if (_textures == null || _frameIdx >= _textures.Length) return;
        var tex = _textures[_frameIdx];
        if (tex == null) return;
        var data = _frames[_frameIdx];
        // Weapons are indexed by the description's image index rather than the playback step,
        // because their arrays follow the decoded images; without a description the two are the
        // same.
        int actionFrame = _officialDescription?.Frames[_frameIdx].Frame ?? _frameIdx;
        var offset = new Vector2(-data.X, -data.Y);

        // 色调（待战时使用面色）
        var show蓝 = _currentAction == "待战";
        var c = show蓝 ? _tintColor : ClassicColorRules.WHITE;

        foreach (var (subFrames, subTextures) in _underSubLayers)
        {
            if (subTextures.Length == 0) continue;
            // Layers shorter than the main sequence wrap: with 8 main frames and a 4-frame layer,
            // step 6 shows layer frame 2.
            var subIdx = _frameIdx % subTextures.Length;
            var subTex = subTextures[subIdx];
            if (subTex == null) continue;
            var subData = subFrames[subIdx];
            DrawTexture(subTex, new Vector2(-subData.X, -subData.Y), c);
        }

        DrawTexture(tex, offset, c);
        FrameBottomY = -data.Y + data.Height;

        foreach (var (subFrames, subTextures) in _bodySubLayers)
        {
            if (subTextures.Length == 0) continue;
            var subIdx = _frameIdx % subTextures.Length;
            var subTex = subTextures[subIdx];
            if (subTex == null) continue;
            var subData = subFrames[subIdx];
            DrawTexture(subTex, new Vector2(-subData.X, -subData.Y), c);
        }

        if (_secondaryWeaponTextures != null && actionFrame < _secondaryWeaponTextures.Length)
        {
            var subTex = _secondaryWeaponTextures[actionFrame];
            if (subTex != null)
            {
                var subData = _secondaryWeaponFrames[actionFrame];
                DrawTexture(subTex, new Vector2(-subData.X, -subData.Y), c);
            }
        }

        if (_weaponTextures != null && actionFrame < _weaponTextures.Length)
        {
            var subTex = _weaponTextures[actionFrame];
            if (subTex != null)
            {
                var subData = _weaponFrames[actionFrame];
                DrawTexture(subTex, new Vector2(-subData.X, -subData.Y), c);
            }
        }

        if (show蓝 && _highlightAlpha > 0)
        {
            DrawTexture(tex, offset, new Color(_highlightColor.R, _highlightColor.G, _highlightColor.B, _highlightAlpha));
        }

        // 白闪
        if (FlashAlpha > 0f)
        {
            DrawTexture(tex, offset, new Color(ClassicColorRules.WHITE, FlashAlpha));
        }

        // Only logs, once per 30 draws; the mask itself is applied by the shader.
        if (ActorMaskAlpha > 0f)
        {
            _drawMaskFrameCount++;
            if (_drawMaskFrameCount % 30 == 0)
                ClientDiag.V($"[BattleUnitModel._Draw] {ModelKey} · ActorMaskAlpha={ActorMaskAlpha:F3} · _drawMaskFrameCount={_drawMaskFrameCount}");
        }

        if (ShowHoverBorder)
        {
            // The outline is traced around the main frame and the primary weapon only.
            if (_frames != null && _frameIdx < _frames.Length && _frames[_frameIdx].Img != null)
            {
                DrawModelBorder(offset, _frames[_frameIdx].Img, new Color(ClassicColorRules.DANGER, 0.5f), 0);
                if (_weaponTextures != null && actionFrame < _weaponTextures.Length && _weaponFrames[actionFrame].Img != null)
                {
                    var wd = _weaponFrames[actionFrame];
                    var wo = new Vector2(-wd.X, -wd.Y);
                    DrawModelBorder(wo, wd.Img, new Color(ClassicColorRules.DANGER, 0.5f), 0);
                }
            }
        }
    }

    /// <summary>
    /// Marks each opaque pixel, alpha 0.05 or more, that sits on the image edge or touches a
    /// transparent pixel among its four neighbours. Around each one it draws a square of side 2 ×
    /// thickness + 1, so thickness 0 draws single pixels. The edge test comes first, so neighbour
    /// reads never leave the image, and every pixel is read on each call.
    /// </summary>
    private void DrawModelBorder(Vector2 origin, Image img, Color color, int thickness)
    {
        if (img == null) return;
        var w = img.GetWidth();
        var h = img.GetHeight();
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var p = img.GetPixel(x, y);
                if (p.A < 0.05f) continue;
                if (x == 0 || y == 0 || x == w - 1 || y == h - 1 ||
                    img.GetPixel(x - 1, y).A < 0.05f || img.GetPixel(x + 1, y).A < 0.05f ||
                    img.GetPixel(x, y - 1).A < 0.05f || img.GetPixel(x, y + 1).A < 0.05f)
                {
                for (int tx = -thickness; tx <= thickness; tx++)
                    for (int ty = -thickness; ty <= thickness; ty++)
                        DrawRect(new Rect2(origin.X + x + tx, origin.Y + y + ty, 1, 1), color, true);
                }
            }
        }
    }

    public bool IsPointInModel(Vector2 localPos)
    {
        // The same test as HitTest but on a local position, with the lower 0.05 alpha threshold
        // for both the wardrobe layers and the main frame.
        if (HitWardrobeWorldLayers(localPos, 0.05f)) return true;
        if (_frames == null || _frameIdx >= _frames.Length) return false;
        var frame = _frames[_frameIdx];
        if (frame.Img == null) return false;
        var imgX = (int)(localPos.X + frame.X);
        var imgY = (int)(localPos.Y + frame.Y);
        if (imgX < 0 || imgY < 0 || imgX >= frame.Width || imgY >= frame.Height) return false;
        return frame.Img.GetPixel(imgX, imgY).A > 0.05f;
    }

    // ==================== 面色/高亮 ====================
    public void 置颜色(uint argb)
    {
        // The argb alpha becomes the tint's alpha, so a zero top byte makes the tinted draws in 待战
        // transparent.
        _tintColor = ColorFromArgb(argb);
        QueueRedraw();
    }

    public void 置高亮模式(uint argb)
    {
        _highlightColor = ColorFromArgb(argb);
        // The top byte becomes the highlight alpha: 0x80FF0000 gives red at 128/255 ≈ 0.50, and a
        // zero top byte hides the highlight.
        _highlightAlpha = ((argb >> 24) & 0xFFu) / 255f;
        QueueRedraw();
    }

    public void 取消高亮()
    {
        _tintColor = ClassicColorRules.WHITE;
        _highlightColor = ClassicColorRules.WHITE;
        _highlightAlpha = 0f;
        QueueRedraw();
    }

    private static Color ColorFromArgb(uint argb)
    {
        // Splits a packed ARGB value into 0–1 channels; 0xFF336699 gives (0.2, 0.4, 0.6, 1.0).
        var a = (byte)((argb >> 24) & 0xFFu);
        var r = (byte)((argb >> 16) & 0xFFu);
        var g = (byte)((argb >> 8) & 0xFFu);
        var b = (byte)(argb & 0xFFu);
        return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
    }

    // ==================== 官服外观演员 ====================
    private bool TryGetCachedActorClip(out BattleActorClipViewDto clip)
        => BattleVisualCache.TryGetActorClip((GetParent() as BattleUnitEntity)?.UnitNumber ?? 0, _officialCosmeticActor, ModelKey, out clip);

    private static string PickOfficialActionKey(Dictionary<string, BattleActorActionClipViewDto> actions, params string[] candidates)
    {
        // Returns the first candidate that is non-empty and present in the actions, or null.
        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrEmpty(candidate) && actions.ContainsKey(candidate))
                return candidate;
        }
        return null;
    }

    private static string ResolveOfficialActorAction(BattleActorClipViewDto clip, string action, bool strict)
    {
        // Maps a battle action to a key in the actor clip. Lenient mode walks a fallback chain
        // that ends in idle or stand, with the clip's Idle defaulting to "stand", Hit to "hit" and
        // Cast to empty. Strict mode, used by HasOfficialCosmeticAction, holds the second attack,
        // cast and defend to their own keys, so they are not reported when only idle exists; other
        // actions use the lenient chain.
        if (clip?.Actions == null || clip.Actions.Count == 0) return null;
        var idle = !string.IsNullOrEmpty(clip.Idle) ? clip.Idle : "stand";
        var cast = clip.Cast ?? string.Empty;
        var hit = !string.IsNullOrEmpty(clip.Hit) ? clip.Hit : "hit";
        if (strict)
        {
            return action switch
            {
                "攻击2" or "攻击二" or "attack2" or "attacka" => PickOfficialActionKey(clip.Actions, "attacka", "attack2"),
                "施法" or "cast" => PickOfficialActionKey(clip.Actions, cast, "magic"),
                "防御" or "defend" => PickOfficialActionKey(clip.Actions, "defend"),
                _ => ResolveOfficialActorAction(clip, action, false),
            };
        }
        return action switch
        {
            "待战" or "idle" => PickOfficialActionKey(clip.Actions, idle, "stand", "guard", "stand2"),
            "跑去" or "移动" or "walk" or "move" => PickOfficialActionKey(clip.Actions, "rusha", "walk", idle, "stand"),
            "返回" => PickOfficialActionKey(clip.Actions, "rushb", "walk", idle, "stand"),
            "攻击" or "暴击" or "attack" => PickOfficialActionKey(clip.Actions, "attack", cast, idle, "stand"),
            "攻击2" or "攻击二" or "attack2" or "attacka" => PickOfficialActionKey(clip.Actions, "attacka", "attack2", "attack", cast, idle),
            "施法" or "cast" => PickOfficialActionKey(clip.Actions, cast, "magic", "attack", idle),
            "挨打" or "hit" => PickOfficialActionKey(clip.Actions, hit, "hit", idle),
            "防御" or "defend" => PickOfficialActionKey(clip.Actions, "defend", "guard", idle),
            "死亡" or "death" => PickOfficialActionKey(clip.Actions, "die", hit, "hit", idle),
            _ => PickOfficialActionKey(clip.Actions, idle, "stand", "guard"),
        };
    }

    private static bool IsOfficialActionAssembled(string normalizedFile, string actName)
        => !string.IsNullOrEmpty(normalizedFile) && BaseModelHd.TryGetActorSlotHandle(normalizedFile, actName, out _);

    private static bool IsOfficialActorActionPlayable(string normalizedFile, BattleActorActionClipViewDto actDto, string actName, bool requireLayersIfUnassembled)
    {
        // An action is playable when its slot is assembled, or when its main sp asset exists and
        // every layer that has a path exists. requireLayersIfUnassembled also demands at least one
        // layer.
        if (IsOfficialActionAssembled(normalizedFile, actName)) return true;
        var mainPath = BattleVisualCache.BuildAssetPath(actDto?.AssetRef, "sp");
        if (string.IsNullOrEmpty(mainPath)) return false;
        if (!ModelFS.Exists(AssetPaths.ClientAsset(ResourcePackRegistry.KeyFromAssetPath(mainPath)))) return false;
        var layerCount = 0;
        if (actDto.Layers != null && actDto.Layers.Count > 0)
        {
            foreach (var layer in actDto.Layers)
            {
                var layerPath = BattleVisualCache.BuildAssetPath(layer.AssetRef, "sp");
                if (string.IsNullOrEmpty(layerPath)) continue;
                if (!ModelFS.Exists(AssetPaths.ClientAsset(ResourcePackRegistry.KeyFromAssetPath(layerPath)))) return false;
                layerCount++;
            }
        }
        return !requireLayersIfUnassembled || layerCount > 0;
    }

    private static List<AttackVariantChoice> CollectOfficialActorAttackVariants(BattleActorClipViewDto clip, string normalizedFile)
    {
        var list = new List<AttackVariantChoice>();
        if (clip?.Actions == null || clip.Actions.Count == 0) return list;
        // When the base attack is unassembled and layered, every variant must be layered too, so a
        // random pick never switches to a bare body. Each slot contributes its first playable
        // AssetOrder key.
        var requireLayers = clip.Actions.TryGetValue("attack", out var baseAttack)
                         && !IsOfficialActionAssembled(normalizedFile, "attack")
                         && baseAttack.Layers != null && baseAttack.Layers.Count > 0;
        foreach (var (canonKey, sfxAction, _, assetOrder) in AttackVariantSlots)
        {
            foreach (var key in assetOrder)
            {
                if (clip.Actions.TryGetValue(key, out var actDto) && actDto != null && IsOfficialActorActionPlayable(normalizedFile, actDto, key, requireLayers))
                {
                    list.Add(new AttackVariantChoice(canonKey, sfxAction, key));
                    break;
                }
            }
        }
        return list;
    }

    private bool HasOfficialCosmeticAction(string action)
    {
        // Cosmetic-actor side of HasAction: attacks need a playable variant, other actions a
        // strict match.
        if (!TryGetCachedActorClip(out var clip)) return false;
        var normalized = (_officialCosmeticActor ?? string.Empty).Replace('\\', '/');
        if (action is "攻击" or "attack" or "暴击")
            return CollectOfficialActorAttackVariants(clip, normalized).Count > 0;
        if (action is "攻击2" or "attack2" or "攻击二" or "attacka")
            return CollectOfficialActorAttackVariants(clip, normalized).Any(v => v.CanonKey == "attacka");
        return !string.IsNullOrEmpty(ResolveOfficialActorAction(clip, action, true));
    }

    private static WasReader.AnimationDescription BuildActorActionDescription(BattleActorActionClipViewDto actDto, int maxImages)
    {
        // Builds a timing table from the actor DTO when the decoded file has none. Image indices
        // are clamped into the decoded range and waits raised to at least 1, so image 12 with 8
        // images becomes 7. It returns null when there are no frames or no images.
        if (maxImages <= 0 || actDto?.Frames == null || actDto.Frames.Count == 0) return null;
        var frames = new List<WasReader.DescriptionFrame>(actDto.Frames.Count);
        foreach (var frame in actDto.Frames)
        {
            var image = Math.Clamp(frame.Image, 0, maxImages - 1);
            var wait = Math.Max(1, frame.Wait);
            frames.Add(new WasReader.DescriptionFrame((byte)image, (byte)wait, (ushort)frame.Attributes, 0, null, null));
        }
        if (frames.Count <= 0) return null;
        return new WasReader.AnimationDescription(frames.ToArray(), Array.Empty<byte>(), 0);
    }

    private bool TryLoadOfficialCosmeticAction(string action, string stem)
    {
        // Loads an action from the cached actor clip, returning false so LoadAction can try other
        // sources. Attacks pick a random playable variant; everything else uses the lenient action
        // chain.
        if (!TryGetCachedActorClip(out var clip))
        {
            GameLog.W("[BattleUnitModel] 官服外观演员缓存缺失(改用通用视图兜底): " + _officialCosmeticActor);
            return false;
        }
        var normalized = (_officialCosmeticActor ?? string.Empty).Replace('\\', '/');
        string actKey;
        if (IsAttackAction(action))
        {
            var variants = CollectOfficialActorAttackVariants(clip, normalized);
            if (variants.Count > 0)
            {
                var chosen = variants[PickVariantIndex(variants.Count)];
                actKey = chosen.AssetKey;
                LastResolvedAttackVariant = chosen.CanonKey;
                LastResolvedSfxAction = chosen.SfxAction;
                if (variants.Count > 1)
                    ClientDiag.V($"[BattleUnitModel·官服攻击变体随机] ModelKey={ModelKey} actor={normalized} action={action} 变体={variants.Count}种 选中={chosen.CanonKey}({actKey})");
            }
            else
            {
                actKey = ResolveOfficialActorAction(clip, action, false);
                LastResolvedAttackVariant = "attack";
                LastResolvedSfxAction = "攻击";
            }
        }
        else actKey = ResolveOfficialActorAction(clip, action, false);

        if (string.IsNullOrEmpty(actKey) || !clip.Actions.TryGetValue(actKey, out var actDto) || actDto == null) return false;

        bool ResolveAssembled(string key, out string handlePath)
        {
            // A key counts as assembled when the actor has a slot handle for it or the HD view
            // resolves it; DecodeMain then decodes that handle, and otherwise the clip's sp asset.
            handlePath = string.Empty;
            if (IsOfficialActionAssembled(normalized, key) && BaseModelHd.TryGetActorSlotHandle(normalized, key, out handlePath)) return true;
            return TryGetCachedEntityView(out var entityView) && BaseModelHd.TryResolveActionHandle(entityView, key, out handlePath, false, false);
        }

        WasAnimCache.Entry DecodeMain(bool isAssembled, string handlePath, BattleActorActionClipViewDto dto)
        {
            if (isAssembled) return WasAnimCache.GetOrDecodeHandle(handlePath, _directionIdx, null);
            var assetPath = BattleVisualCache.BuildAssetPath(dto.AssetRef, "sp");
            return string.IsNullOrEmpty(assetPath) ? null : WasAnimCache.GetOrDecode(AssetPaths.ClientAsset(ResourcePackRegistry.KeyFromAssetPath(assetPath)), _directionIdx);
        }

        var assembled = ResolveAssembled(actKey, out var handle);
        var mainEntry = DecodeMain(assembled, handle, actDto);
        // If the chosen key fails to decode and the clip has "attack", that key is tried instead,
        // and the reported variant and sound switch to attack as well.
        if ((mainEntry == null || !mainEntry.IsValid || mainEntry.Textures.Length == 0)
            && actKey != "attack" && clip.Actions.TryGetValue("attack", out var attackDto) && attackDto != null)
        {
            actKey = "attack";
            actDto = attackDto;
            LastResolvedAttackVariant = "attack";
            LastResolvedSfxAction = "攻击";
            assembled = ResolveAssembled(actKey, out handle);
            mainEntry = DecodeMain(assembled, handle, actDto);
        }
        if (mainEntry == null || !mainEntry.IsValid || mainEntry.Textures.Length == 0) return false;

        // Replaces everything set by earlier sources: wardrobe sprites, body layers, weapons and
        // the material.
        ClearWardrobeWorldLayers();
        _underSubLayers.Clear(); _bodySubLayers.Clear();
        _weaponFrames = null; _weaponTextures = null;
        _secondaryWeaponFrames = null; _secondaryWeaponTextures = null;
        Material = _straightMaterial;
        _officialDescription = mainEntry.BaseDescription ?? BuildActorActionDescription(actDto, mainEntry.Frames.Length);
        if (_officialDescription != null && _officialDescription.Frames.Length > 0)
        {
            _frames = _officialDescription.Frames.Select(f => mainEntry.Frames[Math.Clamp(f.Frame, 0, mainEntry.Frames.Length - 1)]).ToArray();
            _textures = _officialDescription.Frames.Select(f => mainEntry.Textures[Math.Clamp(f.Frame, 0, mainEntry.Textures.Length - 1)]).ToArray();
        }
        else
        {
            _officialDescription = null;
            _frames = mainEntry.Frames;
            _textures = mainEntry.Textures;
        }

        // Layers of unassembled actions are drawn in ascending Z, with negative Z under the main
        // frame and the rest over it. Each layer follows the same description steps, wrapping its
        // image index by its own length.
        if (!assembled && actDto.Layers != null && actDto.Layers.Count > 0)
        {
            foreach (var layer in actDto.Layers.OrderBy(l => l.Z))
            {
                var layerPath = BattleVisualCache.BuildAssetPath(layer.AssetRef, "sp");
                if (string.IsNullOrEmpty(layerPath)) continue;
                var decoded = WasAnimCache.GetOrDecode(AssetPaths.ClientAsset(ResourcePackRegistry.KeyFromAssetPath(layerPath)), _directionIdx);
                if (!decoded.IsValid || decoded.Textures.Length == 0) continue;
                var layerFrames = decoded.Frames;
                var layerTextures = decoded.Textures;
                if (_officialDescription != null && _officialDescription.Frames.Length > 0)
                {
                    layerFrames = _officialDescription.Frames.Select(f => decoded.Frames[f.Frame % decoded.Frames.Length]).ToArray();
                    layerTextures = _officialDescription.Frames.Select(f => decoded.Textures[f.Frame % decoded.Textures.Length]).ToArray();
                }
                if (layer.Z < 0) _underSubLayers.Add((layerFrames, layerTextures));
                else _bodySubLayers.Add((layerFrames, layerTextures));
            }
        }
        StartActionPlayback(action, actKey);
        return true;
    }

    private readonly struct AttackVariantChoice
    {
        /// <summary>
        /// Result of variant selection: the canonical key and sound name to report, and the key or
        /// stem actually loaded.
        /// </summary>
        public readonly string CanonKey;
        public readonly string SfxAction;
        public readonly string AssetKey;
        public AttackVariantChoice(string canonKey, string sfxAction, string assetKey)
        {
            CanonKey = canonKey; SfxAction = sfxAction; AssetKey = assetKey;
        }
    }
}
