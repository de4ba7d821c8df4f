/*
 * Previews a pet or character model inside a Godot control by picking one of several rendering
 * paths: a wardrobe stage renderer for characters and mounts, cosmetic layer sets, official
 * appearance entries, locally resolved WAS layer stacks with server variant requests, or cute-pet
 * layers read from a catalog entry's JSON. Every public load method first resets the mode state.
 * It then calls RefreshResolvedIdentityAndActions to settle CurrentShape and the action list, and
 * LoadAction to build the layers for the current action and direction. _Process advances frames by
 * base-HD timing, by a fixed step, or through the wardrobe renderer, and it returns one-shot
 * actions to standing once they finish. Async work is guarded by _wardrobeVersion, IsInstanceValid
 * and key checks, and server or codex callbacks come back through CallDeferred to re-resolve and
 * reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Godot;
using Net = DORSAREN.Net;

/// <summary>
/// 宠物模型预览：真实官方批量导出的 layer0 = <c>公</c>→ res://icons/bb{shape}.bb_7700。
/// 若未导入该 bbx（Tools/client/icons + config/png），全身控件已不再以几何光球兜底
///（想显法宝占位由业务层显式传入，内卡 PetIconView 才画发光占位）。
/// </summary>
public partial class PetModelPreview : Control, IOfficialInteractiveControl
{
    /// <summary>
    /// Fallback action list, used whenever no resolver supplies a non-empty one. ACTION_LABELS
    /// gives one short label per entry of ACTIONS, in the same order.
    /// </summary>
    public static readonly string[] ACTIONS = { "站立", "行走", "攻击", "施法" };
    public static readonly string[] ACTION_LABELS = { "立", "走", "攻", "法" };
    /// <summary>
    /// Visiting order that RotateDirection uses for 8-direction models instead of plain numeric
    /// order. For example, from direction 4 (index 1) one step goes to direction 1 (index 2), and
    /// from direction 7 (index 7) it wraps to direction 0.
    /// </summary>
    private static readonly int[] ClockOrder8 = { 0, 4, 1, 5, 2, 6, 3, 7 };

    public bool BlocksRightClickClose => false;

    /// <summary>预览区可为空：设为非空则点击控件切换下一动作。</summary>
    public bool ClickToCycleAction { get; set; } = true;

    /// <summary>
    /// Seconds per frame for layer stacks that are not base-HD. _Process advances one frame each
    /// time this much time has built up.
    /// </summary>
    private const float FRAME_INTERVAL = 0.1f;

    /// <summary>
    /// Parent node of every body layer, kept at the foot anchor. Cute-pet silhouettes scale and
    /// tint it, and the wardrobe path hides it.
    /// </summary>
    private Node2D _modelRoot;
    private LayeredWasStack _body;
    private Sprite2D _shadow;
    /// <summary>
    /// Normalized base model key used by the cosmetic, official and local lookups. It is an empty
    /// string rather than null after every load path.
    /// </summary>
    private string _baseKey = "";
    private string _entityKey;
    private bool _advanced;
    private OfficialSummonAppearances.Entry _officialAppearance;
    private int _officialColor;
    /// <summary>
    /// Actions for the current identity. AvailableActions returns it in the wardrobe, cosmetic and
    /// cute-pet modes.
    /// </summary>
    private string[] _resolvedActions = ACTIONS;
    private string _action = "站立";
    /// <summary>
    /// Logical direction, 0..7. GetRenderDirection may remap it before frames are drawn.
    /// </summary>
    private int _direction;

    /// <summary>一次性攻击/施法/被击/死亡播完后自动回「站立」待机（循环类动作除外）。</summary>
    private bool _oneShotReturnStand;
    private Control _wardrobeHost;
    private OfficialWardrobeStageRenderer _wardrobeRenderer;
    private bool _wardrobeMode;
    /// <summary>
    /// Incremented for every new wardrobe load and every clear. An async slice load captures the
    /// value and drops its result if the value has changed by the time it finishes.
    /// </summary>
    private int _wardrobeVersion;
    private string _wardrobeModel = "";
    private Dictionary<string, string> _wardrobeSelection;
    /// <summary>
    /// True when the wardrobe selection includes a mount. It is passed to the renderer for playback
    /// and ticking.
    /// </summary>
    private bool _wardrobeHasMount;
    private int _frameIdx;
    /// <summary>
    /// Frame count of the current action. While it is 0, _Process does not animate the body.
    /// </summary>
    private int _animationFrames;
    private float _timer;
    private readonly Random _autoRng = new();
    /// <summary>
    /// Control size given to Init. CalcFootAnchor uses it, and the wardrobe host falls back to it
    /// while Size is still zero.
    /// </summary>
    private int _w,
        _h;
    private float _footOffsetY = 0f;

    /// <summary>
    /// Time built up toward the next random action while AutoPlay is on. It is reset when the
    /// control is hidden.
    /// </summary>
    private float _autoTimer;
    private const float AUTO_INTERVAL = 2.2f;

    public bool AutoPlay { get; set; } = false;

    private bool _mutated;
    private string _dyeSeed;

    /// <summary>官方「变模型」颜色 1~9；≤0 为原色（约定.txt §5.4）。</summary>
    private int _variantColorIndex = -1;

    private int _mengyingThemeId;
    private int _childJinyiShapeId;
    private bool _hasAccessory;
    private int _accessoryColorIndex;
    private bool _usingCosmeticLayers;
    /// <summary>
    /// Composite key of the last server variant request, used to skip repeats. Load and
    /// LoadOfficial clear it.
    /// </summary>
    private string _lastVariantRequestKey = "";
    /// <summary>
    /// Base key for which a codex view fetch has already started, so each base key triggers at most
    /// one fetch until a load clears it.
    /// </summary>
    private string _lastCodexTokenFallbackKey = "";
    private bool _cutePetMode;
    private bool _cutePetSilhouette;
    private Lordemex.SharedLogic.Network.Dto.Game.CutePetCatalogEntryDto _cutePetEntry;
    /// <summary>
    /// Per-direction render index taken from the catalog's direction_map. It is read only while
    /// _cutePetMode is set.
    /// </summary>
    private int[] _cutePetDirMap;

    /// <summary>官方变模型颜色数（6/9 起有色变模型）。</summary>
    public int VariantColorIndex => _variantColorIndex;

    public int MengyingThemeId => _mengyingThemeId;
    public int ChildJinyiShapeId => _childJinyiShapeId;
    public bool HasAccessory => _hasAccessory;
    public int AccessoryColorIndex => _accessoryColorIndex;

    [Signal]
    public delegate void DirectionChangedEventHandler(int direction);

    [Signal]
    public delegate void ActionTriggeredEventHandler(string action, string voiceText);

    public string CurrentAction => _action;
    public int Direction => _direction;

    /// <summary>
    /// Always 8 in wardrobe mode or when the main layer uses base HD. Otherwise it is the main
    /// reader's DirectionNum, at least 1, and it is 1 when no main layer is loaded.
    /// </summary>
    public int DirectionCount
    {
        get
        {
            if (_wardrobeMode)
            {
                return 8;
            }

            return _body?.Main != null
                ? (_body.Main.UsesBaseHd ? 8 : Math.Max(1, _body.Main.DirectionNum))
                : 1;
        }
    }

    /// <summary>当前解析到的模型 shape id（instance.txt <c>model</c>）。</summary>
    public int CurrentShape { get; private set; }

    /// <summary>官方动作页配置的动作名（无配置时回退常驻四动作）。</summary>
    public string[] AvailableActions =>
        _wardrobeMode || _usingCosmeticLayers || _cutePetMode || _cutePetSilhouette
            ? _resolvedActions
            : _officialAppearance?.Body(_advanced).Actions ?? _resolvedActions;

    /// <summary>官方配色数量；0 表示该资源没有颜色档。</summary>
    public int ColorCount =>
        !_wardrobeMode && !_usingCosmeticLayers
            ? _officialAppearance?.Body(_advanced).Colors.Length ?? 0
            : 0;

    /// <summary>最近一次动作触发时随 shape 播出的语音台词（无映射/无语音时为空串）。</summary>
    public string LastVoiceText { get; private set; } = "";

    public bool IsAdvanced => _advanced;

    /// <summary>
    /// Must run before any load. Until it does, _body and the wardrobe renderer are null:
    /// LoadAction returns early, and wardrobe slices never start.
    /// </summary>
    public void Init(int w, int h)
    {
        _w = w;
        _h = h;
        CustomMinimumSize = new Vector2(w, h);
        MouseFilter = MouseFilterEnum.Pass;
        ClipContents = false;

        // Example: w=200, h=240 and no foot offset give an anchor of (100, 170), which is both the
        // shadow and the model-root position.
        Vector2 center = CalcFootAnchor();
        _shadow = ShadowResource.MakeShadowSprite(center);
        if (_shadow != null)
        {
            AddChild(_shadow);
        }

        // 原版 FrmPet::ShowPetModel：角色键盘面板只显示宠物 gra3。
        _modelRoot = new Node2D { Position = center };
        AddChild(_modelRoot);
        // 官方角色键盘面板 ShowPetModel 只绘制宠物模型；把宠物踩位放到像素模型下边缘，
        // 不把正方形猜测内边距混进模型重心。
        _body = new LayeredWasStack(_modelRoot, "PetLayer", TextureFilterEnum.Nearest);
        // The wardrobe host covers the whole control, ignores the mouse so clicks reach _GuiInput,
        // and stays hidden until a wardrobe playback is ready.
        _wardrobeHost = ClassicPanelTemplate.Node();
        _wardrobeHost.Name = "WardrobeStage";
        _wardrobeHost.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_wardrobeHost, 0, 0, w, h);
        _wardrobeHost.Visible = false;
        AddChild(_wardrobeHost);
        // Room below the foot anchor, at least 26. For example, h=240 with the anchor at y=170
        // gives 70, and h=100 (anchor y=100) gives 0, which becomes 26.
        var wardrobeHeight = Math.Max(26f, h - center.Y);
        _wardrobeRenderer = new OfficialWardrobeStageRenderer(_wardrobeHost, wardrobeHeight);
    }

    /// <summary>模型脚底在控件内的位置。</summary>
    private Vector2 CalcFootAnchor()
    {
        // X is the rounded horizontal center. Y is half the height plus 50 plus the offset; for
        // example, h=240 with offset -20 gives 150.
        return new Vector2(
            Mathf.RoundToInt(_w / 2f),
            Mathf.RoundToInt(_h * 0.5f + 50f + _footOffsetY)
        );
    }

    /// <summary>微调模型相对控件中心的垂直偏移（负数 = 上移）。</summary>
    public void SetFootOffsetY(float offsetY)
    {
        // Moves only the shadow and the model root. The wardrobe host keeps the box set in Init.
        _footOffsetY = offsetY;
        var anchor = CalcFootAnchor();
        if (_shadow != null)
        {
            _shadow.Position = anchor;
        }

        if (_modelRoot != null)
        {
            _modelRoot.Position = anchor;
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        // When clicking is disabled, the input is left to other handlers.
        if (!ClickToCycleAction)
        {
            return;
        }

        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            // With nothing drawn and no wardrobe, the click is not consumed, so it passes through.
            if (!_wardrobeMode && (_body == null || !_body.HasLayers))
            {
                return;
            }

            // AcceptEvent stops the click from also reaching controls behind the preview.
            CycleNextAction();
            AcceptEvent();
        }
    }

    /// <summary>面板隐藏时停止轮播并取消待回站立（修复二次打开宠物净显示「攻击」的问题）。</summary>
    public override void _Notification(int what)
    {
        base._Notification(what);
        if (what == NotificationVisibilityChanged)
        {
            // Runs only when the control becomes hidden in the tree. Showing it again does nothing
            // here.
            if (!IsVisibleInTree())
            {
                _autoTimer = 0f;
                if (_oneShotReturnStand)
                {
                    // A pending one-shot is cancelled and standing is loaded right away, so
                    // reopening the panel starts from standing.
                    _oneShotReturnStand = false;
                    _action = "站立";
                    LoadAction();
                }

                // 官方隐藏/销毁 CD3D 对象时，设备声音不能继续占用已释放的 UI 引用。
                OfficialSummonVoices.StopHostAudio(this);
            }
        }
    }

    public override void _ExitTree()
    {
        // The version bump makes any wardrobe load still in flight discard its result when it
        // resumes after the node left the tree.
        _wardrobeVersion++;
        _wardrobeRenderer?.Clear();
        OfficialSummonVoices.StopHostAudio(this);
        base._ExitTree();
    }

    private void ClearWardrobeMode()
    {
        // The version bump invalidates any slice load in flight. The layered model and shadow
        // become visible again, because a finished wardrobe load hides them.
        _wardrobeVersion++;
        _wardrobeMode = false;
        _wardrobeSelection = null;
        _wardrobeRenderer?.Clear();
        if (_wardrobeHost != null)
        {
            _wardrobeHost.Visible = false;
        }
        if (_modelRoot != null)
        {
            _modelRoot.Visible = true;
        }
        if (_shadow != null)
        {
            _shadow.Visible = true;
        }
    }

    private void ResetCutePetTransform()
    {
        // Undoes the scale and tint that the silhouette path puts on _modelRoot and clears all
        // cute-pet state.
        _cutePetMode = false;
        _cutePetSilhouette = false;
        _cutePetEntry = null;
        _cutePetDirMap = null;
        if (_modelRoot != null)
        {
            _modelRoot.Scale = Vector2.One;
            _modelRoot.Modulate = Colors.White;
        }
    }

    /// <summary>
    /// 萌宠以透明自身包络展示：捕捉类 874..=880，商城类 1065..=1124。
    /// 缺真实包络时绝不回退到官方 bbbx 模型（避免透明包络下露出同款 bbbx 底图）。
    /// </summary>
    public void LoadCutePet(
        int shapeId,
        Lordemex.SharedLogic.Network.Dto.Game.CutePetCatalogEntryDto entry,
        Lordemex.SharedLogic.Network.Dto.Game.CharacterDto fallbackMaster = null)
    {
        ClearWardrobeMode();
        OfficialSummonVoices.FadeOutUnitVoice(this, 0.18f);
        // A shape id of 0 or less has no cute-pet layers, so the master character's model is shown
        // as a dark silhouette instead.
        if (shapeId <= 0)
        {
            // 尚无编号包络的萌宠：用「角色本体任务套装」的剑甲着色，做成本人的影子剪影。
            // 站立/行走与本体一致，方向 4 个（eqps/walk png 无 5..7，官方即 8 位合 4）。
            var master = !string.IsNullOrEmpty(fallbackMaster?.Model) ? fallbackMaster.Model : "剑侠客";
            // Load resets the cute-pet flags and the root transform, so the silhouette flag,
            // shape, actions, scale and tint must all be set after this call.
            Load(master, advanced: false);
            _cutePetSilhouette = true;
            CurrentShape = 0;
            _resolvedActions = new[] { "站立", "行走" };
            if (_modelRoot != null)
            {
                // 略缩小 + 半透明深色，与真实包络萌宠区分开（官方剪影是灰底）。
                _modelRoot.Scale = OfficialSkinPresets.Vec(0.70f, 0.70f);
                // Load has already loaded standing frames with the default actions; this only
                // changes how they look.
                _modelRoot.Modulate = new Color(0.28f, 0.28f, 0.30f, 0.90f);
            }
            return;
        }

        // Clears the same identity fields that Load clears but does not resolve them again.
        // CurrentShape therefore stays shapeId, and the actions stay stand and walk.
        ResetCutePetTransform();
        _officialAppearance = null;
        _baseKey = "";
        _advanced = false;
        _mutated = false;
        _dyeSeed = null;
        _variantColorIndex = -1;
        _usingCosmeticLayers = false;
        _cutePetMode = true;
        _cutePetEntry = entry;
        CurrentShape = shapeId;
        _direction = 0;
        _action = "站立";
        _oneShotReturnStand = false;
        _resolvedActions = new[] { "站立", "行走" };
        // Because _cutePetMode is set, LoadAction goes straight to LoadCutePetAction.
        LoadAction();
    }

    public void SetEntityKey(string entityKey)
    {
        // An ordinal match is a no-op, so setting the same key again does not reload.
        if (string.Equals(_entityKey, entityKey, StringComparison.Ordinal))
        {
            return;
        }

        _entityKey = entityKey;
        RefreshResolvedIdentityAndActions();
        LoadAction();
    }

    /// <summary>角色装备镜像（官方 8A 包裹）：数据定义见仓库根目录「角色装备镜像.md」。</summary>
    public void LoadCharacter(Lordemex.SharedLogic.Network.Dto.Game.CharacterDto character)
    {
        ResetCutePetTransform();
        if (character != null)
        {
            // Registers the character's view and alias before Load, so the shape lookups inside
            // Load can already find them.
            BaseModelHd.IngestView(character.ModelView, character.ModelBindings);
            BaseModelHd.RegisterEntityAlias(character.Model, character.ModelView);
        }

        // A missing or empty model falls back to the default model string.
        string model = string.IsNullOrEmpty(character?.Model) ? "剑侠客" : character.Model;
        Load(model, advanced: false);
        // Load sets _entityKey to null, so the key is assigned after it. The fallback "char:{Id}"
        // is used only when Id is positive, and otherwise the key stays null.
        _entityKey = character?.ModelView?.EntityKey ?? (character != null && character.Id > 0 ? $"char:{character.Id}" : null);
        // Wardrobe mode is used only when a selection can be built and something visible,
        // equipment or a mount, is worn. Otherwise the layered body from Load is shown.
        if (character != null
            && OfficialWardrobeStageRenderer.TryBuildCharacterSelection(
                character,
                out var wardrobeModel,
                out var wardrobeSelection,
                out var hasVisibleEquipment,
                out var hasVisibleMount)
            && (hasVisibleEquipment || hasVisibleMount))
        {
            _wardrobeMode = true;
            _wardrobeModel = wardrobeModel;
            _wardrobeSelection = wardrobeSelection;
            // A missing "mount" entry counts as "0", meaning no mount.
            _wardrobeHasMount = wardrobeSelection.GetValueOrDefault("mount", "0") != "0";
            _resolvedActions = ACTIONS;
            var version = ++_wardrobeVersion;
            // Load has already drawn the layered body. It stays visible until this slice finishes
            // and LoadWardrobeSliceAsync hides it.
            _ = LoadWardrobeSliceAsync(version);
        }
    }

    /// <summary>
    /// 角色坐骑合成：装备 + 官方坐骑动作 gh3。
    /// 角色身上装备时优先走角色装配通道（mount 层走坐骑动作）；
    /// 角色裸身时才走经典坐骑动作面板。
    /// </summary>
    public void LoadClassicMount(
        Lordemex.SharedLogic.Network.Dto.Game.CharacterDto character,
        int shapeId,
        int? ornamentItemId,
        string dyeJson)
    {
        ResetCutePetTransform();
        // Only shapes 500..510 go through the classic ride path. For example, 499 or 511 render as
        // a plain character.
        if (shapeId is < 500 or > 510)
        {
            LoadCharacter(character);
            return;
        }

        string characterBase = null;
        Dictionary<string, string> characterSelection = null;
        if (character != null
            && OfficialWardrobeStageRenderer.TryBuildCharacterSelection(
                character,
                out var builtBase,
                out var builtSelection,
                out _,
                out _))
        {
            characterBase = builtBase;
            characterSelection = builtSelection;
        }

        // The base model must be an official playable model. Otherwise it falls back to the
        // character's own model if that is playable, and then to the default model string.
        if (string.IsNullOrEmpty(characterBase)
            || !OfficialWardrobeStageRenderer.IsOfficialPlayableModel(characterBase))
        {
            characterBase = !string.IsNullOrEmpty(character?.Model) && OfficialWardrobeStageRenderer.IsOfficialPlayableModel(character.Model)
                ? character.Model
                : "剑侠客";
        }

        // Builds a new ordinal dictionary before editing, so the mount keys are removed from a
        // private copy.
        characterSelection = characterSelection != null
            ? new Dictionary<string, string>(characterSelection, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);
        // Clears every mount and classic-ride key so that only the values set below apply to this
        // ride.
        characterSelection.Remove("mount");
        characterSelection.Remove("mount_body_color");
        characterSelection.Remove("mount_head_style");
        characterSelection.Remove("mount_head_color");
        characterSelection.Remove("mount_tail_style");
        characterSelection.Remove("mount_tail_color");
        characterSelection.Remove("classic_move_speed");
        characterSelection.Remove("classic_ride_shape");
        characterSelection.Remove("classic_ride_ornament");
        characterSelection.Remove("classic_ride_dye");
        characterSelection.Remove("classic_ride_war");
        characterSelection["classic_ride_shape"] = shapeId.ToString(CultureInfo.InvariantCulture);
        // Uses the configured ornament id when a config is found, and otherwise the raw id if it
        // is in 7000..7102. For example, raw 7050 without a config is kept, raw 123 gives 0 and is
        // dropped, and a configured id outside the range is also dropped.
        if (ornamentItemId is int onId and > 0)
        {
            var cfgOn = Net.MountNetClient.TryGetOrnament(onId);
            var opCode = cfgOn?.OrnamentId
                         ?? (onId is >= 7000 and <= 7102 ? onId : 0);
            if (opCode is >= 7000 and <= 7102)
            {
                characterSelection["classic_ride_ornament"] = opCode.ToString(CultureInfo.InvariantCulture);
            }
        }

        // The dye text is trimmed. "{}" and "0" count as no dye and add no key.
        if (!string.IsNullOrWhiteSpace(dyeJson))
        {
            var t = dyeJson.Trim();
            if (t != "{}" && t != "0")
            {
                characterSelection["classic_ride_dye"] = t;
            }
        }

        // The base is reloaded only when the model changes or wardrobe mode was off; that reload
        // resets the direction and the action. When the same model is kept, the direction is
        // preserved and any action other than stand or walk is forced to stand, because only those
        // two are offered here.
        if (!_wardrobeMode || !string.Equals(_wardrobeModel, characterBase, StringComparison.Ordinal))
        {
            Load(characterBase, advanced: false);
        }
        else if (_action != "站立" && _action != "行走")
        {
            _action = "站立";
        }

        // These are set after any Load, because Load runs ClearWardrobeMode and turns wardrobe
        // mode off.
        _wardrobeMode = true;
        _wardrobeModel = characterBase;
        _wardrobeSelection = characterSelection;
        _wardrobeHasMount = true;
        _resolvedActions = new[] { "站立", "行走" };
        var version = ++_wardrobeVersion;
        _ = LoadWardrobeSliceAsync(version);
    }

    private static (string Context, string ActionId) MapWardrobeAction(string action)
    {
        // Anything unmatched, including the stand action and unknown names, maps to map/stand. For
        // example, "施法二" maps to battle/magic.
        return action switch
        {
            "行走" => ("map", "walk"),
            "攻击" or "攻击二" or "攻击2" => ("battle", "attack"),
            "施法" or "施法二" => ("battle", "magic"),
            _ => ("map", "stand"),
        };
    }

    private async Task LoadWardrobeSliceAsync(int version)
    {
        // Returns early when wardrobe mode was turned off or Init has not run.
        if (!_wardrobeMode || _wardrobeSelection == null || _wardrobeRenderer == null
            || _wardrobeHost == null)
        {
            return;
        }

        // Action and direction are read once, before the awaits, so the slice matches the state at
        // the time of the request.
        var (context, actionId) = MapWardrobeAction(_action);
        var direction = _direction;
        try
        {
            // Passes a copy so that a later change to _wardrobeSelection cannot affect the load in
            // progress.
            var selection = new Dictionary<string, string>(_wardrobeSelection, StringComparer.Ordinal);
            var playback = await OfficialComponentRuntime.LoadAsync(
                _wardrobeModel,
                selection,
                context,
                actionId,
                direction,
                loop: true,
                previous: _wardrobeRenderer.Playback,
                owner: true,
                tryOnPreview: true);
            // The node may have been freed, wardrobe mode left, or a newer load started while
            // awaiting. In each case this result is discarded.
            if (!GodotObject.IsInstanceValid(this)
                || !_wardrobeMode
                || version != _wardrobeVersion)
            {
                return;
            }

            // Before layout, Size is zero, so the size from Init is used instead.
            _wardrobeHost.Size = Size.X > 0 ? Size : OfficialSkinPresets.Vec(_w, _h);
            await _wardrobeRenderer.SetPlaybackAsync(
                playback,
                version,
                context == "map",
                direction,
                actionId,
                _wardrobeHasMount);
            // Checked again after the second await, for the same reasons as above.
            if (!GodotObject.IsInstanceValid(this)
                || !_wardrobeMode
                || version != _wardrobeVersion)
            {
                return;
            }

            // Resetting the timer makes the one-shot return in _Process measure from the moment
            // this playback is shown.
            _timer = 0;
            if (_modelRoot != null)
            {
                // The layered body and shadow are hidden only once the wardrobe playback is ready,
                // so a failed load leaves them on screen.
                _modelRoot.Visible = false;
            }
            if (_shadow != null)
            {
                _shadow.Visible = false;
            }
            _wardrobeHost.Visible = true;
        }
        catch (Exception ex)
        {
            // The host stays alive; the left composite layer remains the immediate fallback.
            GameLog.D($"[PetModelPreview] wardrobe fallback model={_wardrobeModel} act={actionId}: {ex.Message}");
        }
    }

    /// <summary>官方 <c>+PET_SKIN_PACK.ZIP</c> 外观条目（13436 起）。</summary>
    public void LoadOfficial(
        OfficialSummonAppearances.Entry entry,
        string baseKey = "",
        int mengyingThemeId = 0,
        int childJinyiShapeId = 0,
        bool hasAccessory = false,
        int accessoryColorIndex = 0)
    {
        // Clears cute-pet and wardrobe state, then resets every variant field, including
        // _officialColor, so nothing carries over from the previous model.
        ResetCutePetTransform();
        ClearWardrobeMode();
        OfficialSummonVoices.FadeOutUnitVoice(this, 0.18f);
        _officialAppearance = entry;
        _baseKey = baseKey ?? "";
        _advanced = false;
        _mutated = false;
        _dyeSeed = null;
        _variantColorIndex = -1;
        _mengyingThemeId = mengyingThemeId;
        _childJinyiShapeId = childJinyiShapeId;
        _hasAccessory = hasAccessory;
        _accessoryColorIndex = accessoryColorIndex;
        _officialColor = 0;
        _direction = 0;
        _action = "站立";
        _oneShotReturnStand = false;
        _lastVariantRequestKey = "";
        _lastCodexTokenFallbackKey = "";
        RefreshResolvedIdentityAndActions();
        LoadAction();
    }

    /// <summary>末学·「换色」面板有效 - 官方彩色着色（1..N 选第 N 套资源）。</summary>
    public void SetOfficialColor(int index)
    {
        // Does not compare with the old value, so the layers always reload. The index goes to
        // OfficialSummonAppearances.Load and into server variant requests.
        _officialColor = index;
        LoadAction();
    }

    /// <summary>按动物原形名加载（轻外观）；advanced=true 加载下一进阶形态。</summary>
    public void Load(string baseKey, bool advanced)
    {
        // A variantColorIndex of -1 means no variant color. NeedsServerVariantResolution ignores
        // values below 0.
        Load(baseKey, advanced, false, null, -1);
    }

    public void Load(string baseKey, bool advanced, bool mutated, string dyeSeed)
    {
        Load(baseKey, advanced, mutated, dyeSeed, -1);
    }

    public void Load(
        string baseKey,
        bool advanced,
        bool mutated,
        string dyeSeed,
        int variantColorIndex,
        int mengyingThemeId = 0,
        int childJinyiShapeId = 0,
        bool hasAccessory = false,
        int accessoryColorIndex = 0)
    {
        ResetCutePetTransform();
        ClearWardrobeMode();
        OfficialSummonVoices.FadeOutUnitVoice(this, 0.18f);
        _officialAppearance = null;
        _entityKey = null;
        // Normalization may report that the key already encodes an advanced or mutated form, and
        // those flags are ORed with the arguments. An empty result falls back to the raw key, with
        // null becoming an empty string.
        _baseKey = OfficialSummonCosmetics.NormalizeBaseModel(
            baseKey,
            out var cosmeticAdvanced,
            out var cosmeticMutated);
        if (string.IsNullOrEmpty(_baseKey))
        {
            _baseKey = baseKey ?? "";
        }

        // For example, advanced=false with a key that normalizes as advanced still loads the
        // advanced form.
        _advanced = advanced || cosmeticAdvanced;
        _mutated = mutated || cosmeticMutated;
        _dyeSeed = dyeSeed;
        _variantColorIndex = variantColorIndex;
        _mengyingThemeId = mengyingThemeId;
        _childJinyiShapeId = childJinyiShapeId;
        _hasAccessory = hasAccessory;
        _accessoryColorIndex = accessoryColorIndex;
        _direction = 0;
        _action = "站立";
        _oneShotReturnStand = false;
        _lastVariantRequestKey = "";
        _lastCodexTokenFallbackKey = "";
        RefreshResolvedIdentityAndActions();
        LoadAction();
    }

    /// <summary>
    /// 变异上黑点（0/1 — 0=无、无效时无变化；1=有）。约定.txt §5.2。
    ///
    /// 官方始终用 16 色 addpic17.wdf，未变异的进阶形象保留图本身的黑点。
    /// </summary>
    public void SetAccessory(bool hasAccessory, int accessoryColorIndex = 0)
    {
        // Returns early only when both the flag and the color are unchanged. Any other change
        // re-resolves and reloads.
        if (_hasAccessory == hasAccessory && _accessoryColorIndex == accessoryColorIndex)
        {
            return;
        }

        _hasAccessory = hasAccessory;
        _accessoryColorIndex = accessoryColorIndex;
        RefreshResolvedIdentityAndActions();
        LoadAction();
    }

    /// <summary>轻外观：切换「进阶形象(gf3)」（带换色条时回默认：无魂 colors[0] / 有魂 colors[mutation_id]）。</summary>
    public void SetAdvanced(bool adv)
    {
        // Unchanged values return early without fading the voice or reloading.
        if (_advanced == adv)
        {
            return;
        }

        OfficialSummonVoices.FadeOutUnitVoice(this, 0.18f);
        _advanced = adv;
        RefreshResolvedIdentityAndActions();
        LoadAction();
    }

    public void SetMengyingTheme(int themeId)
    {
        if (_mengyingThemeId == themeId)
        {
            return;
        }

        OfficialSummonVoices.FadeOutUnitVoice(this, 0.18f);
        _mengyingThemeId = themeId;
        RefreshResolvedIdentityAndActions();
        LoadAction();
    }

    public void SetChildJinyi(int jinyiShapeId)
    {
        if (_childJinyiShapeId == jinyiShapeId)
        {
            return;
        }

        OfficialSummonVoices.FadeOutUnitVoice(this, 0.18f);
        _childJinyiShapeId = jinyiShapeId;
        RefreshResolvedIdentityAndActions();
        LoadAction();
    }

    /// <summary>8 向模拟示例的变色档（0/1 -> 蓝，2 保持原色，3 -> 红；官方 ShapeChange 第 5 参数）。</summary>
    public void SetVariantColorIndex(int variantIdx)
    {
        if (_variantColorIndex == variantIdx)
        {
            return;
        }

        _variantColorIndex = variantIdx;
        RefreshResolvedIdentityAndActions();
        LoadAction();
    }

    public void SetDirection(int direction)
    {
        // Wraps any integer into 0..7, including negatives: -1 becomes 7 and 9 becomes 1. It does
        // not clamp to DirectionCount.
        var normalized = (direction % 8 + 8) % 8;
        if (_direction == normalized)
        {
            return;
        }

        _direction = normalized;
        // Wardrobe mode needs a fresh slice for the new direction. The layered body just redraws
        // the current frame in place.
        if (_wardrobeMode)
        {
            var version = ++_wardrobeVersion;
            _ = LoadWardrobeSliceAsync(version);
        }
        else if (_body != null && _body.HasLayers)
        {
            _body.ShowFrame(GetRenderDirection(), _frameIdx);
        }
        // Emitted only when the normalized direction actually changed.
        EmitSignal(SignalName.DirectionChanged, _direction);
    }

    public int RotateDirection(int step = 1)
    {
        var count = DirectionCount;
        // Models with 8 or more directions step through ClockOrder8. Models with 2..7 step
        // numerically modulo the count, so with 4 directions, direction 3 plus one step gives 0.
        // With a single direction, _direction is unchanged.
        if (count >= 8)
        {
            var index = Array.IndexOf(ClockOrder8, _direction);
            if (index < 0)
            {
                index = 0;
            }

            _direction = ClockOrder8[((index + step) % 8 + 8) % 8];
        }
        else if (count > 1)
        {
            _direction = ((_direction + step) % count + count) % count;
        }
        // Unlike SetDirection, this reloads, redraws and emits even when the direction did not
        // change.
        if (_wardrobeMode)
        {
            var version = ++_wardrobeVersion;
            _ = LoadWardrobeSliceAsync(version);
        }
        else if (_body != null && _body.HasLayers)
        {
            _body.ShowFrame(GetRenderDirection(), _frameIdx);
        }
        EmitSignal(SignalName.DirectionChanged, _direction);
        return _direction;
    }

    public string CycleNextAction()
    {
        var actions = AvailableActions;
        if (actions == null || actions.Length == 0)
        {
            return _action;
        }

        // If the current action is not in the list, IndexOf returns -1 and the first action is
        // chosen. For example, with [站立, 行走] and current 行走, the next action is 站立.
        var index = Array.IndexOf(actions, _action);
        string next = actions[(index + 1) % actions.Length];
        SetAction(next, playAudio: true);
        return _action;
    }

    public void SetAction(string action)
    {
        SetAction(action, true);
    }

    /// <summary>切换动作；<paramref name="playAudio"/> 仅面板换模型时静音，点「攻击/施法」才播官方三声池。</summary>
    public void SetAction(string action, bool playAudio)
    {
        // An empty or null action becomes standing. Attack, cast, hit and death variants are
        // flagged so that _Process returns to standing after they play.
        _action = string.IsNullOrEmpty(action) ? "站立" : action;
        _oneShotReturnStand = _action is "攻击" or "施法" or "挨打" or "死亡" or "攻击二" or "攻击2" or "施法二";
        LoadAction();

        // 角色预览未挂进树时（场景冷启动 AttachCharacter 等）不发 ActionTriggered：
        // 否则切动作语音地图会误判为战斗、下前景出生音，进图后才补回「主体战斗中」。
        if (!playAudio || _cutePetMode || _cutePetSilhouette || (IsInsideTree() && !IsVisibleInTree()))
        {
            return;
        }

        OfficialSummonVoices.FadeOutUnitVoice(this, 0.18f);
        var playedOfficial = false;
        OfficialSummonVoices.VoiceLine preferredLine = null;
        // The official per-shape voice is tried first, and only with a known shape. If that plays
        // nothing, the battle sound for the base key is used.
        if (CurrentShape > 0)
        {
            playedOfficial = OfficialSummonVoices.PlayPreviewActionAudio(this, CurrentShape, _action, out preferredLine);
        }

        if (!playedOfficial && !string.IsNullOrEmpty(_baseKey))
        {
            BattleSoundManager.Instance?.PlayPreviewActionSound(this, _baseKey, _action);
        }

        // LastVoiceText is empty when no preferred line was returned. The signal is raised even
        // when no sound played.
        LastVoiceText = preferredLine?.Text ?? "";
        EmitSignal(SignalName.ActionTriggered, _action, LastVoiceText);
    }

    /// <summary>当前规则下该 key 是否能加载到模型（不加载 bbx 本体）。</summary>
    public static bool HasModel(string key)
    {
        // Checks the registries only, without loading model data. Any one match is enough.
        return !string.IsNullOrEmpty(key)
               && (OfficialSummonCosmetics.HasModel(key)
                   || BaseModelHd.TryGetCachedShape(key, out _)
                   || OfficialSummonAppearances.TryGet(key, out _)
                   || PetCodexSource.Get(key) != null);
    }

    /// <summary>该 key 是否具备进阶形象（名字栏金色+按钮）。约定.txt §5.1。</summary>
    public static bool HasAdvancedForm(string baseKey)
    {
        if (string.IsNullOrWhiteSpace(baseKey))
        {
            return false;
        }

        // Uses the same normalization as Load and falls back to the trimmed key.
        var normalized = OfficialSummonCosmetics.NormalizeBaseModel(baseKey, out _, out _);
        if (string.IsNullOrEmpty(normalized))
        {
            normalized = baseKey.Trim();
        }

        // The checks run from cheapest to most specific: a child form always counts, then an
        // official entry that can render.
        if (OfficialSummonCosmetics.IsChild(normalized))
        {
            return true;
        }
        if (OfficialSummonAppearances.TryGet(normalized, out var officialEntry)
            && OfficialSummonAppearances.CanRender(officialEntry))
        {
            return true;
        }

        // A registered view counts when it has a positive advanced shape or a star option whose
        // body kind is "jinjie", compared without case.
        if (BaseModelHd.TryGetView(normalized, out var registeredView)
            || BaseModelHd.TryGetView("pet_codex:" + normalized, out registeredView))
        {
            if (registeredView?.AdvancedShapeId is > 0 ||
                registeredView?.CosmeticSummary?.StarOptions?.Exists(s =>
                    string.Equals(s.BodyKind, "jinjie", StringComparison.OrdinalIgnoreCase)) == true)
            {
                return true;
            }
        }

        // The last resort asks the avatar loader for an advanced shape and accepts only a positive
        // id.
        return OfficialAvatarLoader.TryResolveShape(normalized, true, out var advancedShape) && advancedShape > 0;
    }

    private string ResolveSignedEntityOrCodexKey()
    {
        // The entity key wins only if the binding client can resolve a token for it.
        if (!string.IsNullOrEmpty(_entityKey) && Net.ModelBindingClient.TryResolveToken(_entityKey, out _))
        {
            return _entityKey;
        }

        if (!string.IsNullOrEmpty(_baseKey))
        {
            var half = BaseModelHd.ToHalfWidthParen(_baseKey);
            var full = BaseModelHd.ToFullWidthParen(_baseKey);
            // Tries the raw base key and its half-width and full-width parenthesis forms. For each
            // one, the "pet_codex:" alias is tried before the bare key, and the first that
            // resolves is returned.
            foreach (var candidate in new[] { _baseKey, half, full })
            {
                if (string.IsNullOrEmpty(candidate))
                {
                    continue;
                }

                var alias = "pet_codex:" + candidate;
                if (Net.ModelBindingClient.TryResolveToken(alias, out _))
                {
                    return alias;
                }

                if (Net.ModelBindingClient.TryResolveToken(candidate, out _))
                {
                    return candidate;
                }
            }
        }

        // Null tells callers that no signed key exists, so no server layers can be requested.
        return null;
    }

    private bool NeedsServerVariantResolution()
    {
        // True when any variant parameter differs from its default. For an official entry, it is
        // also true for a star level, a chosen color, or a body that has a color list.
        return _advanced
               || _mutated
               || _variantColorIndex >= 0
               || _mengyingThemeId > 0
               || _childJinyiShapeId > 0
               || _hasAccessory
               || (_officialAppearance != null
                   && (_officialAppearance.StarLevel > 0
                       || _officialColor > 0
                       || _officialAppearance.Body(_advanced).Colors.Length > 0));
    }

    private void RequestCodexTokenFallbackIfNeeded()
    {
        // Needs a base key and an open transport. Nothing is recorded otherwise, so a later load
        // can try again.
        if (string.IsNullOrWhiteSpace(_baseKey) || !Net.ModelBindingClient.IsTransportOpen)
        {
            return;
        }

        if (string.Equals(_lastCodexTokenFallbackKey, _baseKey, StringComparison.Ordinal))
        {
            return;
        }

        var token = string.Empty;
        // Stops at the first spelling that yields a codex token. When none does, the key is not
        // recorded and the request may be tried again.
        foreach (var variant in new[] { _baseKey, BaseModelHd.ToHalfWidthParen(_baseKey), BaseModelHd.ToFullWidthParen(_baseKey) })
        {
            if (string.IsNullOrWhiteSpace(variant))
            {
                continue;
            }

            if (PetCodexSource.TryGetCodexEntryToken(variant, out token))
            {
                break;
            }
        }

        if (string.IsNullOrEmpty(token))
        {
            return;
        }

        // The key is recorded before the fetch starts, so repeated LoadAction calls with the same
        // base key do not fetch again.
        _lastCodexTokenFallbackKey = _baseKey;
        var capturedBase = _baseKey;
        _ = FetchCodexViewFallbackAsync(capturedBase, token);
    }

    private async Task FetchCodexViewFallbackAsync(string capturedBase, string codexToken)
    {
        try
        {
            // ConfigureAwait(false) lets the continuation run off the main thread, so only data
            // ingestion happens here. All node work is deferred.
            if (await Net.ModelBindingClient.ResolveRuntimeVisualAsync(
                    new Lordemex.SharedLogic.Network.Dto.Game.ResolveRuntimeVisualRequestDto
                    {
                        Kind = "pet_codex_page",
                        Keys = new List<string> { codexToken },
                    }, 8000).ConfigureAwait(false) is { Success: true } response
                && response.Portraits is { Count: > 0 } views)
            {
                BaseModelHd.IngestViews(views);
                Godot.Callable.From(() =>
                {
                    // The deferred call does nothing if the node was freed or another base key has
                    // been loaded since the fetch began.
                    if (!GodotObject.IsInstanceValid(this) || !string.Equals(_baseKey, capturedBase, StringComparison.Ordinal))
                    {
                        return;
                    }

                    RefreshResolvedIdentityAndActions();
                    LoadAction();
                }).CallDeferred();
            }
        }
        catch (Exception ex)
        {
            GameLog.D("[PetModelPreview] 补拉图鉴视图失败 model=" + capturedBase + ": " + ex.Message);
        }
    }

    private void RequestServerVariantIfNeeded()
    {
        // Falls back to the base key as the request id when no signed key resolves. With neither
        // one there is nothing to ask for.
        var entityKey = ResolveSignedEntityOrCodexKey();
        if (string.IsNullOrEmpty(entityKey) && string.IsNullOrEmpty(_baseKey))
        {
            return;
        }

        var starLevel = _officialAppearance is { StarLevel: > 0 } ? _officialAppearance.StarLevel : (int?)null;
        var stageBodyKind = _officialAppearance != null
            ? (_advanced ? "jinjie" : "origin")
            : null;
        var bodyShapeId = _officialAppearance != null
            ? _officialAppearance.Body(_advanced).Shape
            : (int?)null;
        // With an official entry, the official color is used whenever it is set or the body has
        // colors. For example, no colors, color 0 and variant 2 give 2. Without an entry, a
        // variant of -1 gives null.
        var colorIndex = _officialAppearance != null
            ? (_officialColor > 0 || _officialAppearance.Body(_advanced).Colors.Length > 0
                ? _officialColor
                : (_variantColorIndex >= 0 ? _variantColorIndex : (int?)null))
            : (_variantColorIndex >= 0 ? _variantColorIndex : null);
        // The action is part of the key, so each action triggers its own request. Identical
        // parameters are requested only once until a load clears the key.
        var key = $"{entityKey}|{_baseKey}|{starLevel}|{stageBodyKind}|{bodyShapeId}|{colorIndex}|{_advanced}|{_mutated}|{_action}";
        if (string.Equals(_lastVariantRequestKey, key, StringComparison.Ordinal))
        {
            return;
        }

        _lastVariantRequestKey = key;
        OfficialSummonAppearances.RequestVariantAsync(
            entityKey ?? _baseKey,
            _baseKey,
            starLevel,
            stageBodyKind,
            bodyShapeId,
            colorIndex,
            _advanced,
            _mutated,
            _action,
            () => Godot.Callable.From(() =>
                {
                    // The callback runs deferred on the main thread and re-resolves from the
                    // current state, whatever the state at request time was.
                    if (!GodotObject.IsInstanceValid(this))
                    {
                        return;
                    }

                    RefreshResolvedIdentityAndActions();
                    LoadAction();
                }).CallDeferred());
    }

    private void RefreshResolvedIdentityAndActions()
    {
        // The order of precedence is cosmetic metadata, then the stored official entry, then an
        // official entry found by base key, then local shape caches. Only identity and actions are
        // set here; LoadAction builds the layers.
        if (!string.IsNullOrEmpty(_baseKey) && OfficialSummonCosmetics.TryResolveDisplayMeta(
                _baseKey,
                _advanced,
                _mutated,
                _variantColorIndex,
                _dyeSeed,
                _mengyingThemeId,
                _childJinyiShapeId,
                out var shape,
                out var actions,
                _hasAccessory,
                _accessoryColorIndex))
        {
            _usingCosmeticLayers = true;
            CurrentShape = shape;
            // An empty cosmetic action list falls back to ACTIONS.
            _resolvedActions = actions.Length > 0 ? actions : ACTIONS;
            return;
        }

        _usingCosmeticLayers = false;
        if (_officialAppearance != null)
        {
            var officialBody = _officialAppearance.Body(_advanced);
            CurrentShape = officialBody.Shape;
            _resolvedActions = officialBody.Actions;
            return;
        }

        // The advanced display model is resolved only for the advanced form. Otherwise the base
        // key is used as it is.
        var displayModel = _advanced ? PetModelService.ResolveDisplayModel(_baseKey, true) : _baseKey;
        if (OfficialSummonAppearances.TryGet(_baseKey, out var officialEntry)
            && OfficialSummonAppearances.CanRender(officialEntry))
        {
            var officialBody = officialEntry.Body(_advanced);
            CurrentShape = officialBody.Shape;
            _resolvedActions = officialBody.Actions;
            return;
        }

        // Shape lookups, in order: voice registry, entity or display cache, codex alias cache,
        // display cache. If none succeeds, the shape is 0, which also turns off the per-shape
        // voice in SetAction.
        if (OfficialSummonVoices.TryResolveShape(displayModel, false, out var localShape)
            || BaseModelHd.TryGetCachedShape(_entityKey ?? displayModel, out localShape)
            || BaseModelHd.TryGetCachedShape("pet_codex:" + displayModel, out localShape)
            || BaseModelHd.TryGetCachedShape(displayModel, out localShape))
        {
            CurrentShape = localShape;
        }
        else
        {
            CurrentShape = 0;
        }

        // Action lookup prefers the signed key. An empty result falls back to ACTIONS.
        string[] availableActions = PetModelService.GetAvailableActions(ResolveSignedEntityOrCodexKey() ?? displayModel, null);
        _resolvedActions = availableActions.Length > 0 ? availableActions : ACTIONS;
    }

    private void LoadAction()
    {
        // Every load restarts at frame 0, so each new action or direction change made through here
        // plays from the start.
        _frameIdx = 0;
        _timer = 0;
        _animationFrames = 0;

        // Wardrobe mode replaces all layer loading with a new versioned slice.
        if (_wardrobeMode)
        {
            var version = ++_wardrobeVersion;
            _ = LoadWardrobeSliceAsync(version);
            return;
        }

        // Before Init there is no stack to fill.
        if (_body == null)
        {
            return;
        }
        if (_cutePetMode)
        {
            LoadCutePetAction();
            return;
        }

        // Cosmetic layers are tried first. A success may replace the action list and move an
        // unsupported action to the first one offered.
        if (!string.IsNullOrEmpty(_baseKey)
            && OfficialSummonCosmetics.TryLoadActionLayers(
                _baseKey,
                _advanced,
                _mutated,
                _variantColorIndex,
                _dyeSeed,
                _mengyingThemeId,
                _childJinyiShapeId,
                _action,
                out var layers,
                out var shape,
                out var cosmeticActions,
                _hasAccessory,
                _accessoryColorIndex))
        {
            _usingCosmeticLayers = true;
            CurrentShape = shape;
            if (cosmeticActions.Length > 0)
            {
                _resolvedActions = cosmeticActions;
            }

            // For example, if 攻击 is not among the cosmetic actions, _action becomes the first
            // entry, so the one-shot flag may stay set for a looping action.
            if (Array.IndexOf(_resolvedActions, _action) < 0 && _resolvedActions.Length > 0)
            {
                _action = _resolvedActions[0];
            }

            _body.SetLayers(layers);
            _animationFrames = _body.FrameNum;
            if (_body.HasLayers)
            {
                _body.ShowFrame(_direction, 0);
            }

            return;
        }

        _usingCosmeticLayers = false;
        // Computed before the official paths. It decides whether local layers may be shown without
        // asking the server.
        var forceRefreshLayers = NeedsServerVariantResolution();

        // 图鉴-6 动物查看器等：原形只走 main +（有时装态）layers16/17.wdf，勿走 8073 切图分类器或服务端变色槽。
        if (_officialAppearance != null)
        {
            var officialBody = _officialAppearance.Body(_advanced);
            // An action the official body does not list is replaced by the body's first action
            // before loading.
            if (officialBody.Actions.Length > 0 && Array.IndexOf(officialBody.Actions, _action) < 0)
            {
                _action = officialBody.Actions[0];
            }

            // Sets _animationFrames directly through the out parameter. When no layers come back,
            // the code falls through to the later paths.
            var officialLayers = OfficialSummonAppearances.Load(officialBody, _officialColor, _action, out _animationFrames);
            if (officialLayers.Count > 0)
            {
                _body.SetLayers(officialLayers);
                _body.ShowFrame(_direction, 0);
                return;
            }
        }

        var displayModel = _advanced ? PetModelService.ResolveDisplayModel(_baseKey, true) : _baseKey;
        // The base-key lookup runs only when no official entry was given explicitly.
        if (_officialAppearance == null && OfficialSummonAppearances.TryGet(_baseKey, out var officialEntry)
            && OfficialSummonAppearances.CanRender(officialEntry))
        {
            var officialBody = officialEntry.Body(_advanced);
            if (officialBody.Actions.Length > 0 && Array.IndexOf(officialBody.Actions, _action) < 0)
            {
                _action = officialBody.Actions[0];
            }

            var officialLayers = OfficialSummonAppearances.Load(officialBody, _officialColor, _action, out _animationFrames);
            if (officialLayers.Count > 0)
            {
                _body.SetLayers(officialLayers);
                _body.ShowFrame(_direction, 0);
                return;
            }
        }

        // Uses the signed key, then the raw entity key, then the display model.
        var entityKey = ResolveSignedEntityOrCodexKey()
                        ?? (!string.IsNullOrEmpty(_entityKey) ? _entityKey : displayModel);
        List<WasReader> readers = PetModelService.LoadPetLayers(entityKey, _action, _mutated, _dyeSeed, _variantColorIndex, _mengyingThemeId, _childJinyiShapeId, _hasAccessory, _accessoryColorIndex);
        // If the action has no layers, standing layers are loaded instead. _action keeps its
        // value.
        if (readers.Count == 0 && !string.Equals(_action, "站立", StringComparison.Ordinal))
        {
            readers = PetModelService.LoadPetLayers(entityKey, "站立", _mutated, _dyeSeed, _variantColorIndex, _mengyingThemeId, _childJinyiShapeId, _hasAccessory, _accessoryColorIndex);
        }

        // Local layers are used directly only when no server variant is needed.
        if (readers.Count > 0 && !forceRefreshLayers)
        {
            _body.SetLayers(readers);
            _animationFrames = _body.FrameNum;
            if (_body.HasLayers)
            {
                _body.ShowFrame(_direction, 0);
            }

            return;
        }

        // Without a signed key the server cannot be asked. Local layers or a placeholder are
        // shown, and with a placeholder a codex view fetch is started, whose callback reloads.
        var signed = ResolveSignedEntityOrCodexKey();
        if (string.IsNullOrEmpty(signed))
        {
            if (readers.Count > 0)
            {
                _body.SetLayers(readers);
                _animationFrames = _body.FrameNum;
                if (_body.HasLayers)
                {
                    _body.ShowFrame(_direction, 0);
                }
            }
            else
            {
                _body.SetLayers(new List<WasReader> { PlaceholderSpriteFactory.GetOrCreatePlaceholderReader() });
                _animationFrames = _body.FrameNum;
                if (_body.HasLayers)
                {
                    _body.ShowFrame(_direction, 0);
                }

                RequestCodexTokenFallbackIfNeeded();
            }

            return;
        }

        // Shows the local layers, or a placeholder, while the variant request is pending. The
        // request's callback then re-resolves and reloads.
        if (forceRefreshLayers)
        {
            RequestServerVariantIfNeeded();
            _body.SetLayers(readers.Count > 0 ? readers : new List<WasReader> { PlaceholderSpriteFactory.GetOrCreatePlaceholderReader() });
            _animationFrames = _body.FrameNum;
            if (_body.HasLayers)
            {
                _body.ShowFrame(_direction, 0);
            }

            return;
        }

        // Loads the entity's layers with a callback that re-resolves and reloads once a refresh
        // finishes. The log line is written only when no refresh is pending.
        var list = LayeredWasStack.LoadEntityLayers(entityKey, signed, _action, null, out var refreshing, () =>
        {
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }

            RefreshResolvedIdentityAndActions();
            LoadAction();
        });
        _body.SetLayers(list);
        _animationFrames = _body.FrameNum;
        if (!refreshing)
        {
            GameLog.D(
                $"[PetModelPreview] 载 key={displayModel} shape={CurrentShape} 动作={_action} 方向={_direction} 层数={list.Count} 帧={_body.FrameNum}");
        }

        if (_body.HasLayers)
        {
            _body.ShowFrame(_direction, 0);
        }
    }

    public override void _Process(double delta)
    {
        // Hidden previews neither animate nor auto-switch actions.
        if (!IsVisibleInTree())
        {
            return;
        }

        // The wardrobe renderer keeps its own frame timing. _timer here only measures how long a
        // one-shot has been playing.
        if (_wardrobeMode && _wardrobeRenderer is { HasPlayback: true } wardrobe)
        {
            _timer += (float)delta;
            var (context, actionId) = MapWardrobeAction(_action);
            wardrobe.Tick(delta, _direction, actionId, context == "map", _wardrobeHasMount);
            // One-shots last at least 0.6 s. For example, a 0.4 s attack still waits 0.6 s before
            // returning to standing.
            var duration = Math.Max(0.6, wardrobe.CurrentDurationSeconds);
            if (_oneShotReturnStand && _timer >= duration)
            {
                _oneShotReturnStand = false;
                _action = "站立";
                LoadAction();
                return;
            }
            if (AutoPlay)
            {
                _autoTimer += (float)delta;
                if (_autoTimer >= AUTO_INTERVAL)
                {
                    _autoTimer = 0;
                    // The random pick may repeat the current action. SetAction plays its audio.
                    SetAction(AvailableActions[_autoRng.Next(AvailableActions.Length)]);
                }
            }
            return;
        }

        // Needs loaded layers with frames. A placeholder with frames still animates.
        if (_body == null || !_body.HasLayers || _animationFrames == 0)
        {
            return;
        }

        _timer += (float)delta;
        if (_body.Main.UsesBaseHd)
        {
            // Base-HD stacks turn elapsed time into a frame index. A one-shot returns to standing
            // once the time passes a duration longer than 0.05 s.
            double duration = _body.Main.BaseDescription.Duration;
            if (_oneShotReturnStand && duration > 0.05 && _timer >= duration)
            {
                _oneShotReturnStand = false;
                _action = "站立";
                LoadAction();
                return;
            }

            _frameIdx = _body.Main.BaseFrame(_timer, true);
            _body.ShowFrame(GetRenderDirection(), _frameIdx);
        }
        else
        {
            // Fixed-step stacks move at most one frame per call. The leftover time above 0.1 s is
            // kept by subtracting instead of zeroing.
            if (_timer < FRAME_INTERVAL)
            {
                return;
            }

            _timer -= FRAME_INTERVAL;

            // The one-shot ends instead of wrapping. For example, with 8 frames, reaching frame 7
            // reloads standing rather than going back to frame 0.
            if (_oneShotReturnStand
                && _frameIdx + 1 >= _animationFrames)
            {
                _oneShotReturnStand = false;
                _action = "站立";
                LoadAction();
                return;
            }

            _frameIdx = (_frameIdx + 1) % _animationFrames;
            _body.ShowFrame(GetRenderDirection(), _frameIdx);
        }

        if (AutoPlay)
        {
            _autoTimer += (float)delta;
            if (_autoTimer >= AUTO_INTERVAL)
            {
                _autoTimer = 0;
                int next = _autoRng.Next(AvailableActions.Length);
                SetAction(AvailableActions[next]);
            }
        }
    }

    private int GetRenderDirection()
    {
        // Only cute pets with a direction map remap directions. Other modes draw the logical
        // direction unchanged.
        if (_cutePetMode
            && _cutePetDirMap != null
            && _direction >= 0
            && _direction < _cutePetDirMap.Length)
        {
            // The mapped value is clamped to the stack's range. For example, a mapped 5 on a
            // 4-direction stack draws direction 3.
            return Math.Clamp(_cutePetDirMap[_direction], 0, Math.Max(0, (_body?.DirectionNum ?? 1) - 1));
        }

        return _direction;
    }

    private void LoadCutePetAction()
    {
        // Only walking has its own cute-pet layers; every other action uses the stand layers.
        var actionKey = _action == "行走" ? "walk" : "stand";
        var shas = ExtractCutePetActionShas(_cutePetEntry, actionKey, out _cutePetDirMap);
        // An empty walk set falls back to stand, and the direction map is taken from the stand
        // entry too.
        if (shas.Count == 0 && actionKey != "stand")
        {
            shas = ExtractCutePetActionShas(_cutePetEntry, "stand", out _cutePetDirMap);
        }

        var layers = new List<WasReader>(shas.Count);
        foreach (var sha in shas)
        {
            // Each sha is described through the asset library and loaded as a cached reader.
            // Unknown assets and readers without frames or directions are skipped, so the stack
            // can end up empty.
            var asset = OfficialAssetLibrary.Describe(sha);
            if (asset == null)
            {
                continue;
            }

            var reader = LayeredWasStack.LoadCachedReader($"res://{asset.AssetPath}");
            if (reader is { IsValid: true, FrameNum: > 0, DirectionNum: > 0 })
            {
                layers.Add(reader);
            }
        }

        _body.SetLayers(layers);
        _animationFrames = _body.FrameNum;
        if (_body.HasLayers)
        {
            _body.ShowFrame(GetRenderDirection(), 0);
        }
    }

    private static List<string> ExtractCutePetActionShas(
        Lordemex.SharedLogic.Network.Dto.Game.CutePetCatalogEntryDto entry,
        string action,
        out int[] dirMap)
    {
        // Starts with no direction map, so GetRenderDirection keeps the logical direction unless
        // the entry supplies a map.
        dirMap = null;
        var carriers = new List<(int Z, string Sha)>();
        if (entry == null)
        {
            return new List<string>();
        }

        // Reads Actions[action] only when it is a JSON object. Missing or wrongly typed parts add
        // nothing.
        if (entry.Actions is { ValueKind: System.Text.Json.JsonValueKind.Object } acts
            && acts.TryGetProperty(action, out var actEl)
            && actEl.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (actEl.TryGetProperty("direction_map", out var dm)
                && dm.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                var map = new List<int>();
                // Values that are not integers are skipped. An empty result leaves the map null.
                foreach (var value in dm.EnumerateArray())
                {
                    if (value.TryGetInt32(out var raw))
                    {
                        map.Add(raw);
                    }
                }

                if (map.Count > 0)
                {
                    dirMap = map.ToArray();
                }
            }

            if (actEl.TryGetProperty("main", out var main) && main.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                var sha = main.TryGetProperty("sha256", out var shaEl) ? shaEl.GetString() : null;
                // The main layer defaults to z 7, and extra layers default to z 20, so by default
                // extras stack above main.
                var z = main.TryGetProperty("z", out var zEl) && zEl.TryGetInt32(out var rawZ) ? rawZ : 7;
                if (!string.IsNullOrWhiteSpace(sha))
                {
                    carriers.Add((z, sha));
                }
            }

            if (actEl.TryGetProperty("layers", out var layersEl) && layersEl.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in layersEl.EnumerateArray())
                {
                    if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
                    {
                        continue;
                    }

                    var sha = item.TryGetProperty("sha256", out var shaEl) ? shaEl.GetString() : null;
                    var z = item.TryGetProperty("z", out var zEl) && zEl.TryGetInt32(out var rawZ) ? rawZ : 20;
                    if (!string.IsNullOrWhiteSpace(sha))
                    {
                        carriers.Add((z, sha));
                    }
                }
            }
        }

        if (carriers.Count == 0)
        {
            // The older single-sha fields are used only when the JSON gives no layers: walk uses
            // WalkSha256 if present, and everything else uses StandSha256.
            var legacy = action == "walk" && !string.IsNullOrWhiteSpace(entry.WalkSha256)
                ? entry.WalkSha256
                : entry.StandSha256;
            if (!string.IsNullOrWhiteSpace(legacy))
            {
                carriers.Add((7, legacy));
            }
        }

        // Sorted by ascending z, so lower z comes first in the layer list. For example, a main
        // layer with no z (7) and a layer with z 3 give [layer, main].
        carriers.Sort((a, b) => a.Z.CompareTo(b.Z));
        var shas = new List<string>(carriers.Count);
        foreach (var carrier in carriers)
        {
            shas.Add(carrier.Sha);
        }

        return shas;
    }
}
