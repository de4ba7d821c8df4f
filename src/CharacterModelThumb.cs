using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Net;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 角色模型缩略图 — 显示正向站立动画, 支持双召唤兽.
/// 用于: 角色选择面板 / 角色面板 / 交易面板.
///
/// 共享 <see cref="LayeredWasStack"/> 多段 + 是否攻击者 paltab.
/// 默认裁剪 (AllowOverflow=false): 角色面板头像用, 越界切除.
/// 设 AllowOverflow=true: 允许 sprite 越界 (角色选择列表溢出列表框).
/// </summary>
public partial class CharacterModelThumb : Control
{
    private const float FRAME_INTERVAL = 0.12f; // 非 1964 / 无 HD 全身图 时仍用 .wak 等手动换帧
    private Node2D _bodyRoot;
    private Node2D _kunRoot;
    private Node2D _wpnRoot;
    private LayeredWasStack _body;
    private LayeredWasStack _kun;    // 召唤兽 (若装备副武器 + 模型带召唤兽)
    private LayeredWasStack _wpn;    // 武器层 (HD 1964)
    /// <summary>底部椭圆阴影 (graphicse.dll tiles 0x7FF 块, HD 中心) — 所有携带模型都有.</summary>
    private Sprite2D _shadow;
    private Control _wardrobeHost;
    private OfficialWardrobeStageRenderer _wardrobeRenderer;

    private int _frame;
    private float _timer;
    private float _liftUp;       // 向上抬多少像素 (坐骑/双头用)
    /// <summary>
    /// 是否允许模型溢出缩略图容器边界.
    /// false (默认): 模型被裁剪在边界内 — 用于角色面板 / 头像 / 任何 panel 小容器.
    /// true: 模型自由绘制 — 用于角色选择列表等需要展示大尺寸的场景.
    /// </summary>
    public bool AllowOverflow { get; set; }

    private int _loadVersion;    // Load/_ExitTree 异步竞态守卫: 每次重载递增, 旧 await 续体比较 version 决定跳过/丢弃

    private void RecenterSprites()
    {
        // 角色脚底对齐控件底部: 缩略图容器偶有改动 (赋新 CustomMinimumSize / 切模型 / Resize),
        // anchor 失效时子 Sprite2D 会错位 (脚悬到控件以外或上偏). 监听 Resized 一次性纠正.
        var center = new Vector2(Size.X / 2f, Size.Y - _liftUp);
        if (_shadow != null) _shadow.Position = center;
        if (_bodyRoot != null) _bodyRoot.Position = center;
        if (_kunRoot != null) _kunRoot.Position = center;
        if (_wpnRoot != null) _wpnRoot.Position = center;
        // The host is only resized to a positive size; a zero-size pass during layout would
        // collapse the stage.
        if (_wardrobeHost != null && GodotObject.IsInstanceValid(_wardrobeHost) && Size.X > 0f && Size.Y > 0f)
        {
            _wardrobeHost.Size = Size;
            if (_wardrobeRenderer?.HasPlayback == true)
                _wardrobeRenderer.Tick(0, 0, "stand", true, clampActorBounds: !AllowOverflow, reposition: true);
        }
    }

    /// <summary>异步竞态: 递增 _loadVersion 使残留续体(续体捕获的旧 version 不再相等)作废.</summary>
    public override void _ExitTree()
    {
        // Bumped before the renderer is cleared, so an await finishing later sees the mismatch and
        // returns.
        _loadVersion++;
        _wardrobeRenderer?.Clear();
        _wardrobeRenderer = null;
        base._ExitTree();
    }

    /// <param name="liftUp">sprite 抬升像素，演武双召唤兽视觉用（原版 Y≤568 时 iMove+=45）。lockbird.wdf 无召唤兽，改为 Godot 侧抬升。</param>
    /// <param name="charId">非空时优先用 character_store.model_view（角色保存持久化）绘制。
    /// 0 表示不知道 charId（如 DevRunner / ArenaPanel 等只持 modelKey 的调用）,
    /// 此时 CharacterDto.ModelView 自然为 null, 走原 modelKey 路径 —— 行为等价当前主链路.</param>
    public void Load(string modelKey, int w, int h, float liftUp = 0, long charId = 0)
    {
        // charId 0 or below skips the store lookup, and the thumb then renders from modelKey
        // alone.
        var character = charId > 0 ? ClientStore.Instance?.Characters?.Find(row => row.Id == charId) : null;
        LoadInternal(modelKey, character, w, h, liftUp);
    }

    public void LoadCharacter(CharacterDto character, int w, int h, float liftUp = 0)
        => LoadInternal(character?.Model ?? "", character, w, h, liftUp);

    private void LoadInternal(string modelKey, CharacterDto character, int w, int h, float liftUp)
    {
        // Each load captures its own version; every async continuation compares against it before
        // writing to this control.
        var version = ++_loadVersion;
        CustomMinimumSize = new Vector2(w, h);   // 让 ShowModel 模拟的 24-size cell 坐标系统跟随实际容器
        MouseFilter = MouseFilterEnum.Ignore;    // 缩略图纯展示: 穿透鼠标, 由底下按钮/面板接收点击
        ClipContents = !AllowOverflow;
        _liftUp = liftUp;
        _frame = 0; _timer = 0; _wardrobeRenderer?.Clear(); _wardrobeRenderer = null; _wardrobeHost = null;
        // Removes children at once and frees them later, so the new roots added below never share
        // the tree with the old ones.
        foreach (var ch in GetChildren()) { RemoveChild(ch); ch.QueueFree(); }
        _bodyRoot = _kunRoot = _wpnRoot = null; _body = _kun = _wpn = null; _shadow = null;

        // 缩略图按容器尺寸定位角色站立点 (底部 = 脚的位置). 不能用 DevRunner 的屏幕常量 (-387) —
        // 那是为 960×600 对战屏标定的 sprite 锚点位移, 直接复用会把脚挤到缩略图框顶部.
        // LoadEntry/ShowFrame 自动加 RenderBounds.Origin(varāria origin) — bodyRoot 留在 (w/2, h) 作 reference point 即可对齐脚底.
        // Resized → 脚底对齐控件底部 (改尺寸/赋新 anchor 失效时纠正)
        if (!IsConnected(Control.SignalName.Resized, Callable.From(RecenterSprites)))
            Resized += RecenterSprites;
        // The anchor is the bottom centre minus the lift; for example w=120, h=160, liftUp=45 puts
        // the feet at (60, 115).
        var basePos = new Vector2(w / 2f, h - liftUp);
        _shadow = ShadowResource.MakeShadowSprite(basePos);
        if (_shadow != null) AddChild(_shadow);

        _bodyRoot = new Node2D { Position = basePos };
        AddChild(_bodyRoot);
        _body = new LayeredWasStack(_bodyRoot, "ThumbBody");

        _kunRoot = new Node2D { Position = basePos };
        AddChild(_kunRoot);
        _kun = new LayeredWasStack(_kunRoot, "ThumbKun");

        _wpnRoot = new Node2D { Position = basePos };
        AddChild(_wpnRoot);
        _wpn = new LayeredWasStack(_wpnRoot, "ThumbWpn");

        // 角色保存的装备 HD 视图: 同步本机缓存 + 必要下载, entity key=char:{id} (已编辑头像优先).
        // 必须在 TryLoadAction 之前, 否则新装备的部件在这一帧就被挡在 not-cached 分支.
        if (character?.ModelView != null)
        {
            // Ingested before TryLoadAction below, so newly equipped parts are already cached when
            // the stand action is looked up.
            BaseModelHd.IngestView(character.ModelView, character.ModelBindings, false);
            BaseModelHd.RegisterEntityAlias(character.Model, character.ModelView);
        }

        // 影精灵 3 号装备槽 SubClass 26 → 影精灵-双斧 (同 CharacterFullInfoPanel 路径 / MW8CharacterPanel 影精灵_双斧 key).
        var spriteKey = (character?.Model == "影精灵"
                          && (character.EquipmentSlots?.TryGetValue(3, out var eqTag) ?? false)
                          && eqTag.TryGetProperty("SubClass", out var subEl)
                          && subEl.ValueKind == JsonValueKind.Number
                          && subEl.TryGetInt32(out var sub)
                          && sub == 26)
            ? "影精灵-双斧"
            : modelKey;

        // 先比 1964 HD。角色主体固定 HD；只有无规格时才尝试旧链路。
        bool loaded = false;
        string loadedHdKey = null;
        var hdEntityKey = character?.ModelView?.EntityKey;
        var modelKeyToken = (character != null && character.Id > 0) ? $"char:{character.Id}" : null;
        var lookupModel = !string.IsNullOrEmpty(character?.Model) ? character.Model : modelKey;
        // Strips the trailing "_普通" suffix (3 chars) so the base model name is also tried as a
        // key.
        if (lookupModel.EndsWith("_普通", StringComparison.Ordinal))
            lookupModel = lookupModel[..^3];
        // 实体签发令牌也做 HD key — 与战斗缓存共用 official-hd/by-token/...:动作.was, 常命中.
        if (OfficialModelLoader.TryLoadAction(new[] { hdEntityKey, modelKeyToken, spriteKey, modelKey, lookupModel },
            new[] { "站立", "待机" }, out var hdStand))
        {
            _body.SetLayers(hdStand.ToBodyLayers());
            loadedHdKey = hdStand.ResolvedKey;
            loaded = true;
        }
        if (!loaded)
        {
            // 旧帧动画路线已退场(用户语义): 1964 HD 没货时, 仅对本地库有的模型回退.
            // 采用保守清单专注「不存在角色/怪物; 未知怪物可由服务端兜底解决」这条路.
            var legacyKey = BattleUnitModel.ResolveAllowedNonHdDir(spriteKey)
                          ?? BattleUnitModel.ResolveAllowedNonHdDir(modelKey)
                          ?? BattleUnitModel.ResolveAllowedNonHdDir(lookupModel);
            if (legacyKey != null)
            {
                var layers = LayeredWasStack.LoadLayers(legacyKey, "站立");
                // Falls back to the idle action when the legacy directory has no stand frames.
                if (layers.Count == 0) layers = LayeredWasStack.LoadLayers(legacyKey, "待机");
                if (layers.Count > 0) { _body.SetLayers(layers); loaded = true; }
            }
        }
        // 主体加载成功后叠加武器 / 召唤兽层; 否则按已签发实体令牌向服务端请求绑定, 到货后重载.
        if (loaded)
        {
            SetupWeaponLayers(character, loadedHdKey);
            ShowFrame(0);
        }
        else
        {
            string retryModel = null;
            // A retry is requested only for a key that ModelBindingClient can resolve as a token;
            // plain model names are never sent to the server.
            if (!string.IsNullOrEmpty(hdEntityKey) && ModelBindingClient.TryResolveToken(hdEntityKey, out _))
                retryModel = hdEntityKey;
            else if (!string.IsNullOrEmpty(modelKeyToken) && ModelBindingClient.TryResolveToken(modelKeyToken, out _))
                retryModel = modelKeyToken;
            if (!string.IsNullOrEmpty(retryModel))
            {
                ModelBindingClient.Request(retryModel, new[] { "stand" }, () =>
                {
                    // Any newer Load or _ExitTree bumps _loadVersion, so a stale binding callback
                    // is dropped here instead of rebuilding over a newer model or a freed control.
                    if (!GodotObject.IsInstanceValid(this) || version != _loadVersion) return;
                    // Reloads with the captured arguments; the binding that just arrived should
                    // now let TryLoadAction hit. If it still misses, a new request is issued under
                    // the new version.
                    LoadInternal(modelKey, character, w, h, liftUp);
                });
            }
            else
                GameLog.D("[CharacterModelThumb] 0 已下发视图或未签发实体令牌 · modelKey=" + modelKey);
        }
        if (character != null && OfficialWardrobeStageRenderer.TryBuildCharacterSelection(
            character, out var wardrobeModel, out var wardrobeSelection, out var fashion, out var optionWeapon))
        {
            // The wardrobe stage is used for fashion outfits, or for a weapon option when the
            // character has no equipment slots at all.
            if (fashion || (character.EquipmentSlots == null && optionWeapon))
            {
                _wardrobeHost = ClassicPanelTemplate.Node();
                _wardrobeHost.Name = "WardrobeStage";
                _wardrobeHost.MouseFilter = MouseFilterEnum.Ignore;
                _wardrobeHost.ClipContents = !AllowOverflow;
                OfficialSkinPresets.ApplyBox(_wardrobeHost, 0, 0, w, h);
                _wardrobeHost.Visible = false;
                AddChild(_wardrobeHost);
                // Lift is at least 16 px on the wardrobe stage, even when the caller passes 0.
                _wardrobeRenderer = new OfficialWardrobeStageRenderer(_wardrobeHost, Math.Max(16f, liftUp));
                _ = LoadWardrobeAsync(version, wardrobeModel, wardrobeSelection);
            }
        }
    }

    private async Task LoadWardrobeAsync(int version, string model, Dictionary<string, string> selection)
    {
        try
        {
            var playback = await OfficialComponentRuntime.LoadAsync(
                model, selection, "map", "stand", 0, true);
            // Both the await and the renderer Clear in Load/_ExitTree can happen while loading, so
            // version and both fields are rechecked before touching the host.
            if (!GodotObject.IsInstanceValid(this) || version != _loadVersion
                || _wardrobeRenderer == null || _wardrobeHost == null) return;
            // Before the first layout, Size can still be zero, so the requested minimum size is
            // used instead.
            _wardrobeHost.Size = Size.X > 0 ? Size : CustomMinimumSize;
            await _wardrobeRenderer.SetPlaybackAsync(playback, version, true, 0, "stand", !AllowOverflow);
            // Rechecked after the second await, because SetPlaybackAsync can yield while a reload
            // runs.
            if (!GodotObject.IsInstanceValid(this) || version != _loadVersion || _wardrobeHost == null) return;
            // The classic layers are hidden only after playback is ready, so a failed or stale
            // wardrobe load leaves the plain stand model showing.
            if (_shadow != null) _shadow.Visible = false;
            if (_bodyRoot != null) _bodyRoot.Visible = false;
            if (_kunRoot != null) _kunRoot.Visible = false;
            if (_wpnRoot != null) _wpnRoot.Visible = false;
            _wardrobeHost.Visible = true;
        }
        catch (Exception ex)
        {
            GameLog.D("[CharacterModelThumb] wardrobe fallback model=" + model + ": " + ex.Message);
        }
    }

    /// <summary>
    /// 玩家本人 / NPC 头像携带的武器 / 召唤兽 HD 1964 加载.
    /// 通过 OfficialModelLoader.TryLoadWeaponOnly 按 key 取站立/待机动作的武器与召唤兽层.
    /// </summary>
    private void SetupWeaponLayers(CharacterDto ch, string hdKey)
    {
        if (ch == null) return;
        // 优先用调用方传入的 hdKey(LoadInternal 里已经过 char:{id} + spriteKey 候补链推过一遍).
        // 回退顺序: hdKey > ModelView.EntityKey > char:{id}.
        var lookupKey = hdKey
                        ?? ch.ModelView?.EntityKey
                        ?? (ch.Id > 0 ? $"char:{ch.Id}" : null);
        if (string.IsNullOrEmpty(lookupKey)) return;
        // Weapon and companion may each be null even on success, so each layer is set separately.
        if (!OfficialModelLoader.TryLoadWeaponOnly(lookupKey,
                new[] { "站立", "待机" }, out var hdW, out var hdK)) return;
        if (hdW != null) _wpn.SetLayers(new List<WasReader> { hdW });
        // 影精灵是唯一携召唤兽模型, 召唤兽层槽位保留
        if (ch.Model == "影精灵" && hdK != null) _kun.SetLayers(new List<WasReader> { hdK });
    }
    public override void _Process(double delta)
    {
        if (!IsVisibleInTree()) return;
        // While wardrobe playback is active it drives all animation, and the classic frame
        // stepping is skipped.
        if (_wardrobeRenderer?.HasPlayback == true)
        {
            _wardrobeRenderer.Tick(delta, 0, "stand", true, clampActorBounds: !AllowOverflow);
            return;
        }
        // With no frames, the modulo below would divide by zero, so the stepping stops here.
        if (_body == null || !_body.HasLayers || _body.FrameNum == 0) return;
        _timer += (float)delta;
        // HD 1964: frames[] 是视频素材的逻辑帧列表(站立=32), 解码常重复, 手动 .was 帧计数无意义 — 用时间映射全帧.
        // HD 降级后(使用说明/商城)务必回非 HD 推进, 否则视频素材的 32 帧会逐帧出下一张真实 SP 图.
        if (_body.Main.UsesBaseHd)
        {
            // HD frames come from elapsed time, so _timer keeps growing and is never wrapped on
            // this branch.
            _frame = _body.Main.BaseFrame(_timer, loop: true);
            ShowFrame(_frame);
            return;
        }
        // Subtracting the interval rather than zeroing keeps leftover time, so frame pacing does
        // not drift on uneven deltas.
        if (_timer >= FRAME_INTERVAL) { _timer -= FRAME_INTERVAL; _frame = (_frame + 1) % _body.FrameNum; ShowFrame(_frame); }
    }
    private void ShowFrame(int f)
    {
        if (_body == null || !_body.HasLayers) return;
        _body.ShowFrame(0, f); // 0 = WZMASK 所有部件合一, 显示随装备白/绿/蓝染色(HD 模式固定层不染色)
        // Companion and weapon share the body's frame index, so all layers stay in step.
        if (_kun != null && _kun.HasLayers) _kun.ShowFrame(0, f);
        if (_wpn != null && _wpn.HasLayers) _wpn.ShowFrame(0, f);
    }
}
