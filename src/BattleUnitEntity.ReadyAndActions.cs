/*
 * Builds and drives the on-screen side of one battle unit. _Ready assembles the shadow,
 * BattleUnitModel, blood bar, float anchor and head labels, then sets the starting facing and
 * pose. When the wardrobe needs assembly, _Ready starts a cancellable background attach. The
 * movement, return, aerial, knockback and dodge methods set target, start, speed and timer fields
 * and register named entries in Lifecycles. 换动作 is the single path for pose changes: it normalizes
 * keys, applies the aerial pose locks keyed on the fukong_* lifecycles, registers or clears the
 * attack lifecycles, loads the model action and plays its sound.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using Godot;
using DORSAREN.Autoload;
using Lordemex.Client.UI;
using DORSAREN.UI.OfficialKit;
using DORSAREN.UI.Wardrobe;

/// <summary>
/// 战斗单位 (client C#).
///   - 真人玩家骷髅: ModelKey 空
///   - 召唤兽: ModelKey 非空时按召唤兽资源加载
///
/// 玩家侧气血条使用 DORSAREN.UI.OfficialKit.OfficialBloodBar.
/// 敌方不显示气血条.
/// </summary>
public partial class BattleUnitEntity : Node2D
{
    /// <summary>
    /// Builds the child nodes in draw order. The model must exist before the labels and the first
    /// 换动作 call, which both use it.
    /// </summary>
    public override void _Ready()
    {
        // Joining GROUP lets group queries on the scene tree find every battle unit.
        base.AddToGroup(GROUP);
        // 脚底投影阴影.
        var shadow = ShadowResource.MakeShadowSprite(new Vector2(0f, 4f));
        // MakeShadowSprite may return null, in which case the unit simply has no shadow. ZIndex
        // -10 with ShowBehindParent draws it under the model.
        if (shadow != null) { shadow.Name = "Shadow"; shadow.ShowBehindParent = true; shadow.ZIndex = -10; AddChild(shadow); }
        _model = BattleUnitModel.Create(IsEnemy);             // 默认站立姿势
        _model.Name = "Model";
        // Turning off auto-restore leaves the return to idle to explicit 换动作 calls on this entity.
        _model.AutoRestoreToIdle = false;
        // empty ModelKey = human skeleton (真人); non-empty ModelKey = monster (召唤兽).
        if (!string.IsNullOrEmpty(EntityKey))
            _model.SetEntityKey(EntityKey);
        // Only one special case rewrites the key: "影精灵" with WeaponSubClass 26 loads "影精灵-双斧".
        // Every other ModelKey is passed through unchanged.
        if (!string.IsNullOrEmpty(ModelKey))
            _model.SetModelKey(ModelKey == "影精灵" && WeaponSubClass == 26 ? "影精灵-双斧" : ModelKey, IsEnemy);
        if (!string.IsNullOrEmpty(WeaponKey))
            _model.SetWeaponKey(WeaponKey); // 外形主武器
        if (!string.IsNullOrEmpty(SecondaryWeaponKey))
            _model.SetSecondaryWeaponKey(SecondaryWeaponKey); // 副武器
        if (!string.IsNullOrEmpty(OfficialCosmeticActor))
        {
            // The actor is also stored as node metadata so it can be read through GetMeta without
            // reaching the model.
            SetMeta("official_actor", OfficialCosmeticActor);
            _model.SetOfficialCosmeticActor(OfficialCosmeticActor);
        }
        bool personageWardrobeReady = false;
        // This is true only when a ClientStore exists and one of its characters has this
        // CharacterId. A null Instance makes the comparison null == true, which is false.
        _model.CosmeticOwner = ClientStore.Instance?.Characters.Exists(character => character.Id == CharacterId) == true;
        // The two branches are exclusive: either the wardrobe is applied synchronously now, or the
        // flag defers it to the async attach at the end of _Ready.
        if (OfficialWardrobeAnimation.RequiresAssembly(OfficialWardrobeJson, OfficialWardrobeModel))
        {
            // Assembly is deferred: the wardrobe is attached asynchronously once the unit is ready.
            personageWardrobeReady = true;
        }
        else
        {
            _model.SetOfficialWardrobe(OfficialWardrobeModel, OfficialWardrobeJson);
        }
        AddChild(_model);

        // The bar is added as a child after the model, so it draws above it.
        BloodBar = new OfficialBloodBar();
        BloodBar.Name = "OfficialBloodBar";
        // Pets/summons show no rage bar.
        BloodBar.ShowRage = !IsPet;
        BloodBar.EnemyMode = IsEnemy;
        var barH = BloodBar.ContentHeight;
        // All bars share the anchor {0,-91}.
        BloodBar.Position = new Vector2(0, -(91 + barH));
        // Enemy bars are still created and configured, only hidden.
        BloodBar.Visible = !IsEnemy;
        AddChild(BloodBar);

        // 浮起锚点: FloatAnchor 子节点 · (0, -105)
        FloatAnchor = new Node2D { Name = "FloatAnchor", Position = new Vector2(0, -105) };
        AddChild(FloatAnchor);

        // 姓名/称谓: 纯文字体, 不出现矩形背景框.
        _nameLabel = CharacterEntity.MakeHeadRich(16, ClassicColorRules.OFFICIAL_LABEL_WARRIOR);
        _nameLabel.Name = "NameLabel";
        _nameLabel.SetText(Lordemex.Client.UI.OfficialRichNameHelper.NormalizeForRichText(UnitName));
        AddChild(_nameLabel);
        // _titleLabel stays null when there is no battle title, so later layout code must tolerate
        // its absence.
        if (!string.IsNullOrEmpty(_battleTitle))
        {
            _titleLabel = CharacterEntity.MakeHeadRich(16, ClassicColorRules.OFFICIAL_LABEL_TITLE);
            _titleLabel.Name = "TitleLabel";
            _titleLabel.SetText(_battleTitle);
            AddChild(_titleLabel);
        }

        // The slot label is created hidden. MouseFilter Ignore keeps it from taking mouse events
        // when it is shown.
        _formationSlotLabel = OfficialModalHelper.CreateRichLabel(
            this,
            "FormationSlotLabel",
            -50f,
            24f,
            100f,
            22f,
            $"{FormationSlot}号位",
            16,
            1,
            true);
        _formationSlotLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        _formationSlotLabel.Visible = false;

        // This runs only after the name, title and slot labels exist, so it can place all of them.
        RefreshHeadLabelsLayout();

        // 姓名字色.
        ApplyNameLabelColor();

        // The position at ready time becomes the home that 开启返回 moves back to.
        HomePosition = Position;
        // 进场朝向: 我方 右偏下(2) · 敌方 左偏上(0).
        初始方向 = IsEnemy ? 0 : 2;
        // 换动作 with an empty key clears 动作 and, through 换方向, pushes the starting direction into the
        // model.
        方向 = 初始方向;
        换动作("", false, false);
        同步高度FromModel();

        if (personageWardrobeReady)
        {
            // The task is not awaited. Its own catch blocks log or absorb every failure, so
            // nothing escapes to _Ready.
            _ = AttachOfficialWardrobeWhenReadyAsync(OfficialWardrobeModel, OfficialWardrobeJson);
        }
    }

    /// <summary>
    /// The field is cleared before cancelling, so a running attach sees that _wardrobeAttachCts no
    /// longer equals its own source and stops. The source is disposed in every case.
    /// </summary>
    private void CancelWardrobeAttach()
    {
        var cts = _wardrobeAttachCts;
        _wardrobeAttachCts = null;
        if (cts == null) return;
        try { cts.Cancel(); }
        catch { /* disposed race */ }
        finally { cts.Dispose(); }
    }

    public override void _ExitTree()
    {
        // Cancelling here stops a pending attach from touching the model after the unit leaves the
        // tree.
        CancelWardrobeAttach();
        base._ExitTree();
    }

    /// <summary>
    /// The method snapshots the unit's identity and wardrobe inputs, then awaits library loading
    /// and outfit warming. It waits until the unit is idle, then applies the wardrobe. After each
    /// await it rechecks that nothing has changed and returns silently on any mismatch.
    /// </summary>
    private async System.Threading.Tasks.Task AttachOfficialWardrobeWhenReadyAsync(string model, string json)
    {
        // Any earlier attach is cancelled first, so only the newest request owns
        // _wardrobeAttachCts.
        CancelWardrobeAttach();
        var cts = new System.Threading.CancellationTokenSource();
        _wardrobeAttachCts = cts;
        var ct = cts.Token;
        int expectedUnitNumber = UnitNumber;
        long expectedCharId = CharacterId;
        // A null model is normalized to "" and null json to "{}". Every later comparison uses the
        // same normalization, so null fields still match the snapshot.
        string expectedModel = model ?? string.Empty;
        string expectedJson = json ?? "{}";
        var expectedModelNode = _model;
        try
        {
            var library = await OfficialWardrobeAnimation.EnsureLibraryReadyAsync(expectedModel, ct);
            // A null or placeholder library ends the attempt with a warning. The model keeps
            // whatever wardrobe it already had.
            if (library == null || library.IsPlaceholder)
            {
                GameLog.W($"[BattleUnit.WARDROBE] catalog_not_ready unit={UnitNumber} model={expectedModel}");
                return;
            }
            // While the load was awaited, the node may have been freed or removed from the tree,
            // or a newer request may have replaced the token source.
            if (!GodotObject.IsInstanceValid(this) || ct.IsCancellationRequested || !IsInsideTree() || !ReferenceEquals(_wardrobeAttachCts, cts))
                return;
            // Units can be reused for another character or outfit. A changed number, id, model or
            // json means this request is stale.
            if (UnitNumber != expectedUnitNumber || CharacterId != expectedCharId
                || !string.Equals(OfficialWardrobeModel ?? string.Empty, expectedModel, StringComparison.Ordinal)
                || !string.Equals(OfficialWardrobeJson ?? "{}", expectedJson, StringComparison.Ordinal))
            {
                return; // Recycled unit no longer matches this request.
            }
            // JSON "null" deserializes to null and becomes an empty dictionary. Malformed JSON
            // throws, which lands in the general catch and is logged.
            var expectedParts = JsonSerializer.Deserialize<Dictionary<string, string>>(expectedJson) ?? new Dictionary<string, string>();
            // Outfit warming is treated as the owner's only while the model node is the same one
            // captured at the start and is marked CosmeticOwner.
            bool ownedHuman = _model != null && ReferenceEquals(_model, expectedModelNode) && GodotObject.IsInstanceValid(_model) && _model.CosmeticOwner;
            await OfficialComponentRuntime.WarmOutfitForBattleAsync(expectedModel, expectedParts, ownedHuman, ct);
            // Wait until the unit is back in idle (not dead, moving, returning or knocked back) before swapping the wardrobe.
            while (GodotObject.IsInstanceValid(this) && !ct.IsCancellationRequested && IsInsideTree()
                && ReferenceEquals(_wardrobeAttachCts, cts) && (IsDownDead || 动作 != "待战" || 移动开关 || 返回开关 || 击飞开关))
            {
                // The identity and model checks are repeated every frame, because the unit or
                // model can change while the loop waits for idle.
                if (UnitNumber != expectedUnitNumber || CharacterId != expectedCharId
                    || !string.Equals(OfficialWardrobeModel ?? string.Empty, expectedModel, StringComparison.Ordinal)
                    || !string.Equals(OfficialWardrobeJson ?? "{}", expectedJson, StringComparison.Ordinal)
                    || _model == null || !ReferenceEquals(_model, expectedModelNode)
                    || !GodotObject.IsInstanceValid(_model) || _model.IsQueuedForDeletion())
                {
                    return;
                }
                var tree = GetTree();
                // Outside the tree GetTree can return null, and then there is no frame signal to
                // wait on.
                if (tree == null) return;
                // The loop yields one process frame per pass until the unit is idle in 待战.
                await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            }
            // The loop also exits when cancelled or replaced, so the same guards are checked again
            // before touching the model.
            if (!GodotObject.IsInstanceValid(this) || ct.IsCancellationRequested || !IsInsideTree() || !ReferenceEquals(_wardrobeAttachCts, cts))
                return;
            if (UnitNumber != expectedUnitNumber || CharacterId != expectedCharId
                || !string.Equals(OfficialWardrobeModel ?? string.Empty, expectedModel, StringComparison.Ordinal)
                || !string.Equals(OfficialWardrobeJson ?? "{}", expectedJson, StringComparison.Ordinal))
            {
                return;
            }
            if (IsDownDead || 动作 != "待战" || 移动开关 || 返回开关 || 击飞开关)
                return;
            if (_model != null && ReferenceEquals(_model, expectedModelNode) && GodotObject.IsInstanceValid(_model) && !_model.IsQueuedForDeletion())
            {
                // The current direction is restored around the wardrobe swap, which may reset the sprite.
                if (方向 >= 0 && 方向 < 4 && _model.当前方向 != 方向) _model.SetDirection(方向);
                _model.SetOfficialWardrobe(expectedModel, expectedJson);
                if (方向 >= 0 && 方向 < 4 && _model.当前方向 != 方向) _model.SetDirection(方向);
            }
        }
        catch (OperationCanceledException)
        {
            // Scene change / death / recycle: a newer request owns the model.
        }
        catch (Exception ex)
        {
            // The download-fallback notice is raised only for a failed resource download on the
            // local owner's model when the request was not cancelled. Every other failure is only
            // logged.
            if (!ct.IsCancellationRequested && GodotObject.IsInstanceValid(this) && _model != null
                && GodotObject.IsInstanceValid(_model) && _model.CosmeticOwner && OfficialComponentRuntime.IsResourceDownloadFailure(ex))
            {
                OfficialComponentRuntime.NotifyResourceDownloadFallback(ex.Message);
            }
            GameLog.W($"[BattleUnit.WARDROBE] deferred_fallback unit={UnitNumber} model={model} reason={ex.Message}");
        }
    }

    /// <summary>
    /// Call this after ContentHeight changes. It recomputes the same bottom anchor used in _Ready
    /// before refreshing the bar.
    /// </summary>
    public void RefreshBloodBarLayout()
    {
        if (BloodBar == null) return;
        // 底部锚 {0,-91}
        BloodBar.Position = new Vector2(0, -(91 + BloodBar.ContentHeight));
        BloodBar.RefreshLayout();
        ClientDiag.V($"[BattleUnitEntity.RefreshBloodBarLayout] {UnitName} · ContentHeight={BloodBar.ContentHeight} · Position={BloodBar.Position}");
    }

    // ========================================================================
    // 动作流程控制函数
    // ========================================================================

    /// <summary>移动流程: 设目的地 + 速度, 打开移动开关.</summary>
    /// <param name="durationSec">总位移时长·每帧速度 = 起点→目标距离 / (durationSec × 25fps).</param>
    public void 开启移动(Vector2 移动坐标_, float 移动速度_, double durationSec = 0.3)
    {
        // 重入: 先强清残留 movement lifecycle
        if (移动开关)
        {
            // On re-entry the previous "movement" entry is released, so the Register below does
            // not stack on a stale one.
            ClientDiag.V($"[BattleUnitEntity·开启移动·重入] #{UnitNumber}({UnitName}) 移动开关==true(前 packet 残留)· 强清残留 + 启新 movement · 沿 BUG 4 修");
            Lifecycles.Unregister("movement");
        }
        移动开关 = true;
        移动坐标 = 移动坐标_;
        // The start point is locked at the current position, so the speed is based on the full
        // distance to the target.
        _移动起点 = base.Position;
        _移动经过秒 = 0;
        float 总距离 = _移动起点.DistanceTo(移动坐标_);

        // The speed is pixels per frame at 25 fps. For example, 150 px over 0.3 s gives 150 / 0.3
        // / 25 = 20 px per frame. The clamp keeps at least 1 px per frame for short or zero
        // distances.
        float delta = 总距离 / (float)durationSec / 25f;
        if (delta < 1f) delta = 1f;
        移动速度 = delta;
        Lifecycles.Register("movement");
        ClientDiag.V($"[BattleUnitEntity·开启移动·Q6·锁起点] #{UnitNumber}({UnitName}) start=({_移动起点.X:F0},{_移动起点.Y:F0}) target=({移动坐标_.X:F0},{移动坐标_.Y:F0}) dist={总距离:F0}px 速度={delta:F2}px/帧@25fps · 沿 PM Q6 拍'统一 0.3 秒' · Lifecycle 'movement' Register");
    }

    /// <summary>返回原位流程: 目的地=HomePosition.</summary>
    public void 开启返回()
    {
        // Unlike 开启移动, a second call during a return is ignored rather than restarted.
        if (返回开关) return;
        返回开关 = true;
        移动坐标 = HomePosition;
        _移动起点 = base.Position;
        _移动经过秒 = 0;
        // 与 开启移动 同款公式 (固定 0.3s)
        float delta = _移动起点.DistanceTo(HomePosition) / 0.3f / 25f;
        if (delta < 1f) delta = 1f;
        移动速度 = delta;
        Lifecycles.Register("return");
        ClientDiag.V($"[BattleUnitEntity·开启返回·0.3s统一] #{UnitNumber}({UnitName}) start=({_移动起点.X:F0},{_移动起点.Y:F0}) Home=({HomePosition.X:F0},{HomePosition.Y:F0}) dist={_移动起点.DistanceTo(HomePosition):F0}px 速度={delta:F2}px/帧@25fps · 沿 PM 2026-05-29 移动统一 0.3s · Lifecycle 'return' Register");
    }

    /// <summary>
    /// 浮空·上移: 以固定 0.1 秒把浮空偏移插值到目标偏移, 期间锁定挨打姿.
    /// </summary>
    public void 开启浮空上移(Godot.Vector2 目标偏移, double 时长Fallback, string boundTo)
    {
        // Killing the previous tween prevents two tweens from writing 浮空偏移 at once.
        _浮空位移Tween?.Kill();
        Godot.Vector2 起始偏移 = 浮空偏移;
        // 时长固定 0.1 秒
        const double AERIAL_RISE_SEC_OVERRIDE = 0.1;
        double 时长 = AERIAL_RISE_SEC_OVERRIDE;
        // This call runs before fukong_pose is registered, so it is not yet subject to the pose
        // lock.
        换动作("", false, false);

        // Once fukong_pose is registered, 换动作 turns any requested pose except 挨打 and 死亡 into 挨打.
        // Only a switch to 死亡 releases the lock.
        Lifecycles.Register("fukong_pose");
        _浮空位移Tween = CreateTween();
        _浮空位移Tween.TweenMethod(Godot.Callable.From<Godot.Vector2>(
            v => { 浮空偏移 = v; }
        ), 起始偏移, 目标偏移, 时长);
        _浮空位移Tween.TweenCallback(Godot.Callable.From(() =>
        {
            // Assigning the target exactly removes any interpolation remainder before
            // fukong_float_up is released.
            浮空偏移 = 目标偏移;
            Lifecycles.Unregister("fukong_float_up");
        }));

        // Tweens run on later frames, so this Register always precedes the callback's Unregister.
        Lifecycles.Register("fukong_float_up");

        GameLog.D($"[浮空诊断·上移·build={ClientBuildStamp()}] #{UnitNumber}({UnitName}) {起始偏移}→{目标偏移} 时长={时长:F2}s(固定0.1·需求A) bound_to='{boundTo}' · 锁挨打姿(换动作拦截待战·需求B)");
    }

    /// <summary>
    /// 浮空·落地: 偏移归零, 死亡末帧定格, 播完落地特效后解锁.
    /// </summary>
    public void 开启浮空落地(double 时长Fallback)
    {
        _浮空位移Tween?.Kill();
        Godot.Vector2 起始偏移 = 浮空偏移;
        // This call comes before fukong_landing is registered, so it still goes through the
        // airborne pose rules. 定格末帧 then freezes the model on its last frame.
        换动作("", false, false);
        _model?.定格末帧();
        // While fukong_landing is alive, 换动作 silently forces 死亡 for every request.
        Lifecycles.Register("fukong_landing");
        Lifecycles.Register("fukong_float_down");
        BattleEffectPlayer 落地特效;
        落地特效 = BattleEffectPlayer.SpawnEffectByPath(this, GlobalPosition, "FuKongLandFx",
            浮空落地特效路径, null, BattleEffectType.Magic);
        double 落地时长 = 落地特效?.取单次循环时长() ?? 0.0;
        // When there is no effect, or its loop length is 0.01 s or less, the larger of the two
        // configured durations is used.
        if (落地时长 <= 0.01) 落地时长 = Math.Max(浮空落地总时长秒, 弓弩飞行总耗时秒);
        _浮空位移Tween = CreateTween();
        _浮空位移Tween.TweenMethod(Godot.Callable.From<Godot.Vector2>(
            v => { 浮空偏移 = v; }
        ), 起始偏移, Godot.Vector2.Zero, Math.Min(0.1, 落地时长));
        Action 落地完成 = () =>
        {
            // The effect or timer can fire after this node is freed, so the handler does nothing
            // then.
            if (!GodotObject.IsInstanceValid(this)) return;
            浮空偏移 = Godot.Vector2.Zero;
            // fukong_landing is released before 换动作, otherwise that call would be forced back to
            // 死亡. Passing 复原 = true also sets 是否显示.
            Lifecycles.Unregister("fukong_landing");
            换动作("", true, false);
            Lifecycles.Unregister("fukong_float_down");
            GameLog.D($"[浮空诊断·落地完成·build={ClientBuildStamp()}] #{UnitNumber}({UnitName}) 力辟苍穹_落特效播完({落地时长:F2}s)→ 切待战 · fukong_float_down 解锁");
        };
        if (落地特效 != null)
        {
            落地特效.Finished += () => 落地完成();
        }
        else
        {
            // A scene timer replaces the missing effect. Outside the tree there is no timer, and
            // landing completes immediately.
            var 兜底 = GetTree()?.CreateTimer(落地时长);
            if (兜底 != null)
                兜底.Timeout += () => 落地完成();
            else
                落地完成();
        }
        GameLog.D($"[浮空诊断·落地·build={ClientBuildStamp()}] #{UnitNumber}({UnitName}) {起始偏移}→0 · 死亡末帧定格 · 力辟苍穹_落特效·落地时长={落地时长:F2}s(=特效时长)");
    }

    private static string ClientBuildStamp()
    {
        // The stamp is built once and cached in a static field for all units.
        if (_clientBuildStamp != null) return _clientBuildStamp;
        string asmStamp = "<asm空>";
        try
        {
            // Assembly.Location may be empty in exported builds.
            var asmPath = typeof(BattleUnitEntity).Assembly.Location;
            // If the assembly path is missing, a placeholder stays in the stamp. Any I/O exception
            // puts "<asm err>" there instead.
            if (!string.IsNullOrEmpty(asmPath) && System.IO.File.Exists(asmPath))
                asmStamp = System.IO.File.GetLastWriteTime(asmPath).ToString("MM-dd HH:mm:ss");
        }
        catch { asmStamp = "<asm err>"; }
        _clientBuildStamp = "20260620-落地力辟苍穹_落特效|asm=" + asmStamp;
        return _clientBuildStamp;
    }

    // ========================================================================
    // 换动作
    // ========================================================================

    /// <summary>
    /// 规范 anim key (attack/attack2/hit/idle/death/cast/defend) 转 中文规范名; 其他原样返回.
    /// </summary>
    private static string 规范动作名(string animKey)
    {
        // Null or empty keys are returned as they are, which lets 换动作("") clear the pose.
        if (string.IsNullOrEmpty(animKey)) return animKey;
        switch (animKey)
        {
            case "attack": return "攻击";
            case "attack2": return "攻击2";
            case "hit": return "挨打";
            case "idle": return "待战";
            case "death": return "死亡";
            case "cast": return "施法";
            case "defend": return "防御";
            default: return animKey;
        }
    }

    /// <summary>
    /// 换动作: 统一为中文规范名, 处理浮空期姿势锁, 登记/清理攻击相关 lifecycle, 加载模型动作并播放音效.
    ///   消费: 待战 攻击 攻击2 暴击 挨打 死亡 施法 防御
    /// </summary>
    public void 换动作(string 新动作, bool 复原 = false, bool 更新 = false)
    {
        string 原动作 = 新动作;
        新动作 = 规范动作名(新动作);
        bool 锁定姿势 = false;
        bool 静音 = false;
        // The landing lock is checked first, so it takes priority over the airborne pose lock.
        if (Lifecycles.Alive("fukong_landing"))
        {
            // 落地期间维持死亡姿
            if (新动作 != "死亡")
            {
                GameLog.D($"[浮空诊断·锁死亡] #{UnitNumber}({UnitName}) 落地期想切'{新动作}'(当前'{动作}')→死亡维持(保持到落地)");
                新动作 = "死亡";
                锁定姿势 = true;
                静音 = true;
            }
        }
        else if (Lifecycles.Alive("fukong_pose"))
        {
            // A switch to 死亡 is the one request that releases the airborne pose lock, and it is
            // then applied normally.
            if (新动作 == "死亡")
            {
                Lifecycles.Unregister("fukong_pose");
                GameLog.D($"[浮空诊断·释放姿势锁] #{UnitNumber}({UnitName}) 切'死亡' → unregister fukong_pose(落地起手)");
            }
            else if (新动作 != "挨打")
            {
                // 浮空期间冻结挨打姿, 音效照播
                GameLog.D($"[浮空诊断·维持挨打姿] #{UnitNumber}({UnitName}) 想切'{新动作}'(当前'{动作}')→冻结挨打姿·音效照播(idle误revert·只锁姿势不静音)");
                新动作 = "挨打";
                锁定姿势 = true;
            }
        }
        if (原动作 != 新动作)
        {
            ClientDiag.V($"[BattleUnitEntity·换动作·单点归一] #{UnitNumber}({UnitName}) anim_key '{原动作}' → 中文规范名 '{新动作}' · 接通中文闸门(关键帧/挨打/倒地/idle/击退)");
        }
        // Leaving 死亡 for any other pose resets 死亡参数 and 倒地开关.
        if (新动作 == "死亡" || 动作 == "死亡")
        {
            if (动作 == "死亡" && 新动作 != "死亡")
            {
                死亡参数 = 0;
                倒地开关 = false;
            }
            ClientDiag.V($"[FREEZE-DIAG·死亡动画] #{UnitNumber}({UnitName}) 换动作 '{动作}' → '{新动作}'(原anim='{原动作}') 复原={复原} 更新={更新} 倒地开关={倒地开关} 气血={气血}");
        }
        // 攻击偏移 is cleared on every call, including the repeated-hit shortcut below.
        攻击偏移 = Vector2.Zero;
        // 连续挨打: 重播挨打动作与音效
        if (动作 == "挨打" && 新动作 == "挨打" && !复原)
        {
            if (!物理抖动开关)
            {
                if (!锁定姿势)
                    _model?.LoadAction("挨打");
                if (!静音 && BattleSoundManager.Instance != null && !string.IsNullOrEmpty(ModelKey))
                    BattleSoundManager.Instance.PlayActionSound(ModelKey, "挨打");
            }
            return;
        }
        if (新动作 == "攻击" || 新动作 == "attack")
        {
            // Each entry into 攻击 increments 攻击次数, even when it repeats the current pose.
            攻击次数 += 1;
            _model?.置帧率(新动作, 0.1f);
        }
        if (新动作 == "暴击")
        {
            _model?.置帧率("暴击", 0.1f);
        }
        // For 攻击, 攻击2 and 暴击, the frame data comes from 取攻击帧(ModelKey), and both damage_landing
        // and attack_anim are registered.
        bool 是攻击动作 = 新动作 == "暴击" || 新动作 == "攻击" || 新动作 == "攻击2" || 新动作 == "attack";
        if (是攻击动作)
        {
            var (帧, 延迟, 终帧, 抖动) = 取攻击帧(ModelKey);
            攻击帧 = 帧;
            攻击延迟 = 延迟;
            终极帧 = 终帧;
            攻击抖动 = 抖动;
            Lifecycles.Register("damage_landing");
            Lifecycles.Register("attack_anim");
            ClientDiag.V($"[BattleUnitEntity·BUG_3·damage_landing·REGISTER] caster=#{UnitNumber}({UnitName}) 切'{新动作}' ModelKey='{ModelKey}' 攻击帧={攻击帧} · Register 'damage_landing' 守门");
        }
        else if (新动作 == "待战" || 复原)
        {
            是否显示 = true;
        }
        // 切非攻击动作: 强清攻击相关 lifecycle
        if (!是攻击动作)
        {
            if (Lifecycles.Alive("attack_anim"))
            {
                Lifecycles.Unregister("attack_anim");
                ClientDiag.V($"[BattleUnitEntity·BUG_4·attack_anim·FORCE_UNREGISTER] caster=#{UnitNumber}({UnitName}) 切非 attack 动作='{新动作}' · 强 Unregister 'attack_anim' · 沿 log 6.txt 孙悟空/机关兽 SkillEnd 早切打断 attack ANIM 真因");
            }
            if (Lifecycles.Alive("damage_landing"))
            {
                Lifecycles.Unregister("damage_landing");
                ClientDiag.V($"[BattleUnitEntity·BUG_4·damage_landing·FORCE_UNREGISTER] caster=#{UnitNumber}({UnitName}) 切非 attack 动作='{新动作}' · 强 Unregister 'damage_landing' · 防 wait_for 永卡");
            }
        }
        // 清理旧动作的 lifecycle
        if (!string.IsNullOrEmpty(动作) && 动作 != 新动作)
        {
            string 旧Lifecycle = "action_" + 动作;
            if (Lifecycles.Alive(旧Lifecycle))
            {
                Lifecycles.Unregister(旧Lifecycle);
                ClientDiag.V($"[BattleUnitEntity·换动作·CLEANUP] #{UnitNumber}({UnitName}) 旧='{动作}' 新='{新动作}' · Unregister 旧 lifecycle='{旧Lifecycle}'");
            }
        }
        动作 = 新动作;
        动作复原 = 复原;
        停止更新 = 更新;
        // The stored direction is reapplied to the model before the new action loads.
        换方向(方向);
        // Under a pose lock the model keeps its current frames. Only the sound, subject to 静音,
        // still plays.
        if (!锁定姿势)
        {
            _model?.LoadAction(新动作);
            if (是攻击动作)
                _model?.置帧率(新动作, 0.1f);
        }
        ClientDiag.V($"[BattleUnitEntity·换动作·音效] #{UnitNumber}({UnitName}) 新动作='{新动作}' ModelKey='{ModelKey}' BattleSoundManager.Instance={(BattleSoundManager.Instance == null ? "NULL" : "OK")}");
        if (!静音 && BattleSoundManager.Instance != null && !string.IsNullOrEmpty(ModelKey))
        {
            // 暴击 uses its own sound only when 取无修改音效 reports "暴击". Otherwise the model's resolved
            // sound action is used if set. Failing that, 暴击 falls back to 攻击 and other poses use
            // their own name.
            string 音效动作 = 新动作 == "暴击" && 取无修改音效(ModelKey) == "暴击" ? "暴击"
                : !string.IsNullOrEmpty(_model?.LastResolvedSfxAction) ? _model.LastResolvedSfxAction
                : 新动作 == "暴击" ? "攻击" : 新动作;
            BattleSoundManager.Instance.PlayActionSound(ModelKey, 音效动作);
            return;
        }
        ClientDiag.V("[BattleUnitEntity·换动作·音效·SKIP] BattleSoundManager.Instance null OR ModelKey 空 · 0 调 PlayActionSound");
    }

    public void 换方向(int 新方向)
    {
        // The change is logged only when the direction differs and the unit is not in 击飞. The new
        // direction is always stored and applied.
        if (新方向 != 方向 && !击飞开关)
        {
            ClientDiag.V($"[BattleUnitEntity·issue3诊断·换方向] #{UnitNumber}({UnitName}) 动作='{动作}' 方向 {方向}→{新方向}");
        }
        方向 = 新方向;
        _model?.SetDirection(新方向);
    }

    /// <summary>当前动作剩余帧数 (不小于 0).</summary>
    public int 取剩余帧()
    {
        if (_model == null) return 0;
        // For example, with end frame 8 and current frame 5 this returns 3. It never goes
        // negative.
        return Math.Max(_model.取结束帧() - _model.取当前帧(), 0);
    }

    /// <summary>当前动作剩余毫秒 (帧率无效时按 10fps 计).</summary>
    public int 取动画剩余毫秒()
    {
        if (_model == null) return 0;
        float fps = _model.GetFps();
        if (fps <= 0.01f) fps = 10f;
        // For example, 3 remaining frames at the fallback 10 fps give 300 ms.
        return (int)(取剩余帧() / fps * 1000f);
    }

    /// <summary>登记 lifecycle, 待模型 ActionFinished 时解除.</summary>
    public void 注册动画完成Lifecycle(string lifecycleId)
    {
        if (string.IsNullOrEmpty(lifecycleId) || _model == null) return;
        Lifecycles.Register(lifecycleId);
        string capturedLc = lifecycleId;
        // The handler holds the model it was attached to, so it can unsubscribe even if _model is
        // replaced later.
        BattleUnitModel capturedModel = _model;
        BattleUnitModel.ActionFinishedEventHandler handler = null;
        // The first ActionFinished for any action releases the lifecycle, and the handler then
        // removes itself, so it fires at most once.
        handler = action =>
        {
            if (GodotObject.IsInstanceValid(this) && Lifecycles.Alive(capturedLc))
                Lifecycles.Unregister(capturedLc);
            if (GodotObject.IsInstanceValid(capturedModel))
                capturedModel.ActionFinished -= handler;
        };
        _model.ActionFinished += handler;
        ClientDiag.V($"[动画完成门·REGISTER] #{UnitNumber}({UnitName}) lifecycle='{lifecycleId}' · 待模型 ActionFinished(末帧)结束");
    }

    /// <summary>击杀慢镜头: 当前非待战动作按 1/间隔 秒每帧播放 (间隔至少 2).</summary>
    public void 击杀降帧(int 间隔)
    {
        if (_model == null) return;
        // For example, 间隔 1 is raised to n = 2, giving 0.5 s per frame. Idle poses are never
        // slowed.
        int n = Math.Max(间隔, 2);
        string 当前动作 = _model.当前动作;
        if (string.IsNullOrEmpty(当前动作) || 当前动作 == "待战" || 当前动作 == "idle") return;
        _model.置帧率(当前动作, 1f / n);
        ClientDiag.V($"[BattleUnitEntity·击杀降帧·G2/G3] #{UnitNumber}({UnitName}) 动作='{当前动作}' 间隔={间隔}→n={n} 帧率=1/{n}={1f / n:F3}s/帧 → 拉成~1秒慢镜头 · 沿吊游 战斗类:642-646");
    }

    /// <summary>击退流程: 我方向右下, 敌方(敌我==2)向左上.</summary>
    public void 开启击退(int 死亡参数_, string lifecycleId = "knockback")
    {
        // A running physical shake is stopped so it does not fight the knockback offset.
        if (物理抖动开关) 关物理抖动();
        // 前一次击退未结束: 先回到其起点
        if (击退开关) base.Position = 击退坐标;
        击退开关 = true;
        _偏移类型 = 1;
        击退坐标 = base.Position;
        死亡参数 = 死亡参数_;
        击退计时器 = 0;
        附加 = Vector2.Zero;
        击退速度系数 = 0.13f;
        击退等待帧数 = 18;
        // The destination is an offset from 击退坐标: (-32, -32) when 敌我 is 2, otherwise (32, 32).
        击退目的地 = 敌我 == 2 ? new Vector2(-32f, -32f) : new Vector2(32f, 32f);
        // An empty id falls back to "knockback". This id is what the knockback's end releases.
        _currentKnockbackLifecycleId = string.IsNullOrEmpty(lifecycleId) ? "knockback" : lifecycleId;
        Lifecycles.Register(_currentKnockbackLifecycleId);
        _香蕉转圈 = false;
        // The pending spin flag is consumed by every call. The spin only starts for a knockback
        // with 死亡参数 0.
        if (_香蕉转圈Pending && 死亡参数_ == 0)
        {
            _香蕉转圈 = true;
            _香蕉转圈起始方向 = _model != null ? _model.当前方向 : 0;
            ClientDiag.V($"[BattleUnitEntity·香蕉转圈·启] #{UnitNumber}({UnitName}) 位移换原地切方向(挨打姿)·起始方向={_香蕉转圈起始方向}·同击退时长 lifecycle='{_currentKnockbackLifecycleId}' · PM task14");
        }
        _香蕉转圈Pending = false;
        ClientDiag.V($"[BattleUnitEntity·开启击退·G1曲线] #{UnitNumber}({UnitName}) 死亡参数={死亡参数_} 击退目的地=({击退目的地.X:F0},{击退目的地.Y:F0}) 速度系数={击退速度系数} 等待帧={击退等待帧数} lifecycle='{_currentKnockbackLifecycleId}' 转圈={_香蕉转圈} · 线性加速曲线 · PM");
    }

    /// <summary>击退 (带服务器速度): 击飞时沿服务器方向, 距离 45.</summary>
    public void 开启击退(int 死亡参数_, double vx, double vy, int maxCollisions, string lifecycleId = "knockback")
    {
        开启击退(死亡参数_, lifecycleId);
        // For 死亡参数 1 with a non-zero velocity, the destination becomes the unit direction times
        // 45. For example, (3, 4) gives (27, 36).
        if (死亡参数_ == 1)
        {
            速度 = new Vector2((float)vx, (float)vy);
            if (速度.LengthSquared() > 0.01f)
                击退目的地 = 速度.Normalized() * 45f;
        }
        // A maxCollisions of zero or less keeps the previous _maxCollisions.
        if (maxCollisions > 0) _maxCollisions = maxCollisions;
        ClientDiag.V($"[BattleUnitEntity·件A·开启击退·overload] #{UnitNumber}({UnitName}) 死亡参数={死亡参数_} 入vx={vx:F1} vy={vy:F1} → 击飞速度(沿server真方向)=({速度.X:F1},{速度.Y:F1}) maxCollisions={_maxCollisions} lifecycle='{lifecycleId}' · PM2026-06-03 我方右下/敌左上");
    }

    /// <summary>原地转圈: 每 3 个击退计时切到下一方向.</summary>
    private void 香蕉转圈切向()
    {
        if (_model == null) return;
        // The direction advances on every third knockback tick and wraps from 3 back to 0.
        if (击退计时器 % 3 != 0) return;
        _model.SetDirection((_model.当前方向 + 1) % 4);
    }

    /// <summary>躲避流程.</summary>
    public void 开启躲避()
    {
        // A running shake is stopped before the dodge begins, as in knockback.
        if (物理抖动开关) 关物理抖动();
        躲避类型 = 1;
        停止躲避 = 75f;
        躲避开关 = true;
        躲避数量 = 0;
        躲避xy = base.Position;
        // The step direction depends on the side: -2.5 when 敌我 is 2, otherwise 2.5.
        躲避坐标 = 敌我 == 2 ? -2.5f : 2.5f;
    }

    /// <summary>设置攻击动作帧率 (默认动作 "攻击").</summary>
    public void 设置攻击帧(string 动作名 = null)
    {
        if (动作名 == null) 动作名 = "攻击";
        // This sets 0.11 s per frame, slightly slower than the 0.1 s that 换动作 sets for attack
        // poses.
        _model?.置帧率(动作名, 0.11f);
    }
}
