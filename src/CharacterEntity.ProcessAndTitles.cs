/*
 * Drives a map character each frame. The physics step walks the node along a waypoint path and
 * settles a debounced facing direction. The render step picks the idle or walk body layer set,
 * advances frames, and keeps the shadow, weapon and title-effect sprites in sync. LoadWas resolves
 * body layers through a chain of sources (HD overworld set, non-HD directory, server-bound model
 * or placeholder, raw WDF entry), and each successful branch ends with SyncAnimToMoving then
 * ShowFrame so the layer set and frame index agree. Head labels are created on the first
 * SetCharacterInfo call, and the resolved title effect id rebuilds effect sprites under one shared
 * root that TickTitleEffects animates.
 */
using System;
using System.Collections.Generic;
using Godot;
using DORSAREN.Net;

public partial class CharacterEntity : Godot.CharacterBody2D
{
    /// <summary>
    /// 玩法逻辑驱动标记（<see cref="CharacterActionController"/>）：为 true 时本节点不再
    /// 在 <see cref="_PhysicsProcess"/> 内按路径移动/设 _moving（官方动作内由控制器写 GlobalPosition）。
    /// 默认 false，行走行为与历史一致。
    /// </summary>
    public bool ExternallyDriven { get; set; }

    /// <summary>
    /// Returns a global rectangle for the visible appearance. When the wardrobe sprite is shown
    /// with a texture, it uses that sprite's position and texture size. Otherwise it uses the
    /// current body frame image. If there is no reader or frame image, it returns a default (zero)
    /// Rect2.
    /// </summary>
    public Godot.Rect2 AppearanceBounds()
    {
        Texture2D wardrobeTex = _wardrobeSprite?.Texture;
        if (_wardrobeSprite != null && _wardrobeSprite.Visible && wardrobeTex != null)
            return new Godot.Rect2(_wardrobeSprite.GlobalPosition, wardrobeTex.GetSize());

        var reader = _body?.Main;
        if (reader is null) return default;
        // The modulo keeps stale indices in range after a layer-set change, e.g. _currentDir 9 on
        // an 8-direction reader reads direction 1.
        var fd = reader.GetFrame(_currentDir % reader.DirectionNum, _currentFrame % reader.FrameNum);
        if (fd is null || fd.Value.Img is null) return default;

        var sz = fd.Value.Img.GetSize();
        // The frame's X,Y is the anchor inside the image, so subtracting it puts the image's
        // top-left corner relative to the node. E.g. a node at (100,200) with anchor (40,90) gives
        // a top-left of (60,110).
        return new Godot.Rect2(GlobalPosition - new Godot.Vector2(fd.Value.X, fd.Value.Y), sz);
    }

    /// <summary>当前朝向/帧的「脚部锚点」· 全局 · 用于生成朝向箭头。无数据则 null。</summary>
    public Godot.Vector2? GetFootWorld()
    {
        // Component-driven bodies have their own foot lookup, so the layered reader is used only
        // when no component body frame is set.
        if (_componentBodyFrame != null)
            return ComponentFoot();

        var reader = _body?.Main;
        if (reader is null) return null;
        var foot = reader.GetFoot(_currentDir % reader.DirectionNum,
                                  _currentFrame % reader.FrameNum);
        if (foot is null) return null;
        // The foot offset from the reader is relative to the node, so it is added to
        // GlobalPosition to give a world point.
        return GlobalPosition + new Godot.Vector2(foot.Value.Item1, foot.Value.Item2);
    }

    /// <summary>
    /// Moves toward the current waypoint by Speed × delta pixels. When the remaining distance fits
    /// inside one step, the node snaps onto the waypoint and the index advances, so it never
    /// overshoots. E.g. Speed 120 at delta 1/60 gives a 2 px step, so a waypoint 1.5 px away is
    /// reached this step.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        // 玩法驱动（CharacterActionController）：自己写 GlobalPosition / 朝向。
        if (ExternallyDriven) return;

        // With no waypoints left, _moving is cleared and _currentDir is kept. The stop debounce in
        // _Process then decides how long walk frames keep playing.
        if (_currentPath.Count == 0 || _currentPathIndex >= _currentPath.Count)
        {
            // 路径已空：保持 wasMoving / _currentDir 不变
            Velocity = Godot.Vector2.Zero;
            _moving = false;
            return;
        }
        var target = _currentPath[_currentPathIndex];
        var toTarget = target - GlobalPosition;
        float dist = toTarget.Length();
        float step = Speed * (float)delta;
        if (dist <= step)
        {
            GlobalPosition = target;
            _currentPathIndex++;
            // _moving stays true only while more waypoints remain. Reaching the last one also
            // clears NavigatingToTeleport.
            _moving = _currentPathIndex < _currentPath.Count;
            if (!_moving)
                NavigatingToTeleport = false; // 传送动作播完后恢复正常交互
        }
        else
        {
            // Position is written directly by exactly one step. Velocity is set to the full-speed
            // heading for code that reads it.
            GlobalPosition += toTarget.Normalized() * step;
            Velocity = toTarget.Normalized() * Speed;
            _moving = true;
        }

        // T6: 平滑朝向 + 同一方向累计 ≥ DirHoldTime 才切，避免方向抖动
        if (_moving && toTarget.LengthSquared() > 0.01f)
        {
            // _smoothedDir lerps toward the new heading by DirSmooth each step, so a brief
            // sideways wobble moves it only part of the way. The 0.01 squared-length guard skips
            // near-zero vectors whose normalized direction would be meaningless.
            _smoothedDir = _smoothedDir.Lerp(toTarget.Normalized(), DirSmooth);
            int newDir = VectorToDir(_smoothedDir.Normalized());
            if (newDir != _pendingDir)
            {
                // 候选方向也平一下，避免多方向反复切回
                if (Godot.Engine.GetProcessFrames() % 10 == 0) _pendingDir = newDir;
                // Any mismatch with the candidate resets the hold timer, and a new candidate is
                // adopted only on process frames divisible by 10. The heading must therefore hold
                // steady before the timer can build up.
                _dirHoldTimer = 0f;
            }
            else
            {
                _dirHoldTimer += (float)delta;
                // _currentDir switches only after the candidate has matched continuously for
                // DirHoldTime. For example, with DirHoldTime 0.1 s and 60 physics steps per
                // second, that takes about six matching steps.
                if (_dirHoldTimer >= DirHoldTime && newDir != _currentDir)
                    _currentDir = newDir;
            }
        }
    }

    /// <summary>
    /// Battle returns before anything runs, including the shadow position. Flight visuals and title
    /// effects tick before the later early returns, so they keep animating when content animation
    /// is off or components own the body.
    /// </summary>
    public override void _Process(double delta)
    {
        // 战斗中：冻结 entity-level 动画
        if (SceneManager.Instance?.IsInBattle == true) return;

        UpdateFlightVisual(delta, false);
        TickTitleEffects(delta);

        if (_shadow != null)
        {
            // The shadow sits 4 px below the node origin. It is hidden while component playback is
            // active, even if the entity is visible.
            _shadow.GlobalPosition = GlobalPosition + new Godot.Vector2(0, 4);
            _shadow.Visible = _desiredVisible && _componentPlayback == null;
        }

        if (!ContentAnimationAllowed)
        {
            // With content animation disallowed, map effects still tick but body frames stay
            // frozen.
            TickMapEffects(delta);
            return;
        }

        // A true result means component playback handled this frame, so map effects and layered
        // body animation are skipped.
        if (TickComponents(delta)) return;

        TickMapEffects(delta);

        // T5: 停止去抖（短时间内继续播 walk）
        bool moving = _moving;
        // While stopped for less than STOP_DEBOUNCE, the previous moving state is kept. A
        // one-frame stop between waypoints therefore does not flicker walk → stand → walk.
        if (!_moving)
        {
            _stopDebounce += (float)delta;
            if (_stopDebounce < STOP_DEBOUNCE) moving = _wasMoving;
        }
        else
        {
            // Any real movement resets the debounce, so the next stop starts counting from zero.
            _stopDebounce = 0f;
        }

        if (moving != _wasMoving)
        {
            _wasMoving = moving;
            // 起（待机→行走）/ 停（行走→待机）只在 walk 集非空时切换集合；
            // 待机恒播 stand，walk 集为空则两向都不切。
            bool showWalk = moving && _walkLayers.Count > 0;
            // Layers are swapped only when the effective set changes. The timer resets and the
            // frame index is wrapped into the new set's range, e.g. frame 7 in a 6-frame stand set
            // becomes frame 1.
            if (showWalk != _bodyShowingWalk)
            {
                _bodyShowingWalk = showWalk;
                _frameTimer = 0f;
                var active = ActiveSet();
                _body.SetLayers(active);
                if (_body.FrameNum > 0) _currentFrame %= _body.FrameNum;
            }
        }

        if (_body is null || !_body.HasLayers) return;

        _frameTimer += (float)delta;
        // ── 基底 HD：按累计时间取帧；否则按固定帧间隔推进 ──
        if (_body.Main.UsesBaseHd)
        {
            // HD base readers derive the frame from the total accumulated time, so _frameTimer
            // keeps growing here instead of being reduced.
            _currentFrame = _body.Main.BaseFrame(_frameTimer, true);
            ShowFrame(_currentDir, _currentFrame);
        }
        else if (_frameTimer >= FrameInterval)
        {
            // The interval is subtracted rather than zeroed to keep the leftover time. E.g. with
            // FrameInterval 0.1 and a timer at 0.13, it advances one frame and carries 0.03.
            _frameTimer -= FrameInterval;
            _currentFrame = (_currentFrame + 1) % _body.FrameNum;
            ShowFrame(_currentDir, _currentFrame);
        }
    }

    /// <summary>T2: 模型元数据 (model/weapon/wpnType) 异步返回后调用此方法把 ModelKey 解析为 WasReader。</summary>
    public void ReloadModel() => LoadWas();

    /// <summary>武器切换：按装备槽 3 的武器信息决定身体基底，并重载武器层。
    /// slots[3] 是装备 EquipItemInfo JSON；武器资源按 EntityKey（为空则用 model）加载。</summary>
    public void SetWeaponFromEquip(Dictionary<int, System.Text.Json.JsonElement> slots, string model)
    {
        // 影精灵持双斧（SubClass 26）时身体换用「影精灵-双斧」基底。
        ReadEquipStr(slots, 3, "Name");
        // A missing slot 3, a non-object value or a non-integer SubClass reads as 0, which never
        // matches 26.
        int wpnSub = ReadEquipInt(slots, 3, "SubClass");
        ReadEquipInt(slots, 3, "LevelRequire");
        string newBase = (model == "影精灵" && wpnSub == 26) ? "影精灵-双斧" : null;
        // LoadWas rebuilds every body layer, so it reruns only when the chosen body base actually
        // changes.
        if (_equippedBaseBody != newBase)
        {
            _equippedBaseBody = newBase;
            LoadWas(); // 换武器立刻按新身体基底重解层
        }
        // Weapon readers and textures are cleared after any body reload. This stops a weapon from
        // the previous equipment from staying on screen if the new one fails to load.
        _wpnIdle = _wpnWalk = null;
        if (_wpnSprite != null) _wpnSprite.Texture = null;
        _wpn2Idle = _wpn2Walk = null;
        if (_wpn2Sprite != null) _wpn2Sprite.Texture = null;

        // 只换武器层，身体层不动
        string bodyKey = !string.IsNullOrEmpty(EntityKey) ? EntityKey : model;
        // The walk weapon is loaded only when an idle weapon ("站立" or "待机") loaded. A walk-only
        // weapon set is therefore never picked up here.
        if (OfficialModelLoader.TryLoadWeaponOnly(bodyKey, new[] { "站立", "待机" },
                out _wpnIdle, out _wpn2Idle))
            OfficialModelLoader.TryLoadWeaponOnly(bodyKey, "行走", out _wpnWalk, out _wpn2Walk);
        // Redraws at once, so the new weapon shows without waiting for the next frame tick.
        ShowFrame(_currentDir, _currentFrame);
    }

    // ── 装备 JSON 本地解析辅助 ──
    private static string ReadEquipStr(Dictionary<int, System.Text.Json.JsonElement> slots,
        int slot, string prop)
    {
        // Returns null for a null dictionary, a missing slot, a non-object element, or a missing
        // or non-string property. The catch turns any JsonElement access failure into null.
        if (slots == null || !slots.TryGetValue(slot, out var el)) return null;
        try { return el.ValueKind == System.Text.Json.JsonValueKind.Object
                && el.TryGetProperty(prop, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String
                ? p.GetString() : null; }
        catch { return null; }
    }
    private static int ReadEquipInt(Dictionary<int, System.Text.Json.JsonElement> slots,
        int slot, string prop)
    {
        // Returns 0 in the same cases, and also for numbers that are not Int32 values, e.g. 3.5 or
        // 5000000000.
        if (slots == null || !slots.TryGetValue(slot, out var el)) return 0;
        try { return el.ValueKind == System.Text.Json.JsonValueKind.Object
                && el.TryGetProperty(prop, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number
                && p.TryGetInt32(out var i)
                ? i : 0; }
        catch { return 0; }
    }

    /// <summary>武器层渲染：行走中优先 walk，否则优先 idle。
    /// 每帧存全画布偏移 → Sprite2D.Offset = (-X,-Y)。</summary>
    private void RenderWeaponFrame(int dir, int frame, WasReader idle, WasReader walk, Sprite2D spr)
    {
        if (spr == null) return;
        // While walking, the walk reader is preferred and idle is the fallback; standing reverses
        // this. A weapon with only one set still renders in both states.
        WasReader reader = _bodyShowingWalk ? (walk ?? idle) : (idle ?? walk);
        if (reader == null || !reader.IsValid) { spr.Texture = null; return; }
        // BaseDirection maps the body direction into this reader's direction space. The frame
        // wraps by the weapon's own count, e.g. body frame 9 on an 8-frame weapon shows frame 1.
        int d = reader.BaseDirection(dir);
        int f = frame % reader.FrameNum;
        var fd = reader.GetFrame(d, f);
        // A missing frame image clears the texture rather than leaving the previous frame on
        // screen.
        if (fd == null || fd.Value.Img == null) { spr.Texture = null; return; }
        spr.Texture = LayeredWasStack.GetCachedFrameTexture(reader, d, f);
        // Offset (-X,-Y) puts the frame's anchor on the sprite origin, matching how the body frame
        // is placed.
        spr.Offset = new Godot.Vector2(-fd.Value.X, -fd.Value.Y);
    }

    // ── 角色信息标签 ──

    /// <summary>头顶名字标签 · 角色显示名或 NPC 名。</summary>
    public RichTextDisplay HeadNameLabel => _nameLabel;
    /// <summary>头顶称谓标签 · 称号放在名字上方。</summary>
    public RichTextDisplay HeadTitleLabel => _titleLabel;
    public int ActiveTitleEffectId => _activeTitleEffectId;
    /// <summary>
    /// True only when a spec is active and the sprite exists and is visible. A failed activation
    /// therefore reads as no liuguang title.
    /// </summary>
    public bool HasActiveLiuguangTitle => _activeLiuguangSpec != null && _liuguangSprite != null && _liuguangSprite.Visible;
    public int ActiveTitleEffectLayerCount => _titleEffectLayers.Count;
    public Godot.Sprite2D HeadLiuguangTitleSprite => _liuguangSprite;

    /// <summary>
    /// 清洗服务器发来的称谓文本：
    /// 末尾 "#l" 前若有奇数个连续 '#'，视为结尾形态标记予以剥离（可重复）；
    /// 然后 "##" 原样保留，"#B" 规范化为 "#L"，"#K" 规范化为 "#H"，其余字符透传。
    /// </summary>
    public static string NormalizeOfficialTitleMarkup(string rawTitle)
    {
        // Null and empty input both give an empty string.
        if (string.IsNullOrEmpty(rawTitle)) return string.Empty;
        var t = rawTitle;

        // 形态标记剥离 · 'l' 之前末尾连续 '#' 为奇数时剥离结尾 "#l"
        while (t.Length >= 2 && t[^2] == '#' && t[^1] == 'l')
        {
            // Counts the run of '#' ending just before the final 'l'. An odd count means the last
            // '#' is unpaired, so "#l" is a marker and is stripped, e.g. "abc#l#l" → "abc#l" →
            // "abc". An even count means it belongs to an escaped "##", so "abc##l" is kept.
            int hashes = 0;
            for (int i = t.Length - 2; i >= 0 && t[i] == '#'; i--) hashes++;
            if ((hashes & 1) == 0) break;
            t = t[..^2];
        }

        // Text with no '#' left needs no rewriting and is returned without building a new string.
        if (t.IndexOf('#') < 0) return t;

        // #B → #L · #K → #H · '##' 透传
        var sb = new System.Text.StringBuilder(t.Length);
        for (int i = 0; i < t.Length; i++)
        {
            // Pairs are consumed left to right, so "###B" becomes "##" followed by "#L". A lone
            // '#' at the very end is copied as is.
            if (t[i] == '#' && i + 1 < t.Length)
            {
                char nxt = t[i + 1];
                if (nxt == '#') { sb.Append("##"); i++; continue; }
                if (nxt == 'B') { sb.Append("#L"); i++; continue; }
                if (nxt == 'K') { sb.Append("#H"); i++; continue; }
            }
            sb.Append(t[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// This overload always treats the character as not huasheng, so the ordinary hero name colour
    /// is used.
    /// </summary>
    public void SetCharacterInfo(string name, string title)
        => SetCharacterInfo(name, title, isHuasheng: false);

    public void SetCharacterInfo(string name, string title, bool isHuasheng)
    {
        // SCShowCreatureSysCmd 的 Ct2 是「显示称谓开关」，并不是化圣状态。
        _isHuasheng = isHuasheng;
        _rawTitle   = title ?? string.Empty;
        string nm = name ?? string.Empty;
        bool hasName = !string.IsNullOrEmpty(nm);

        // 名字颜色见 ClassicColorRules：化圣与普通各用一种默认色。
        Color heroColor = isHuasheng
            ? ClassicColorRules.OFFICIAL_LABEL_HERO_HUASHENG
            : ClassicColorRules.OFFICIAL_LABEL_HERO;

        // Labels are created once per entity and reused. Later calls only restyle and retext them,
        // which is why the name colour is set again below on every call.
        if (_titleLabel == null)
        {
            _titleLabel = MakeHeadRich(size: 16, defaultColor: ClassicColorRules.OFFICIAL_LABEL_TITLE);
            _titleLabel.Name = "TitleLabel";
            AddChild(_titleLabel);
        }
        if (_nameLabel == null)
        {
            _nameLabel = MakeHeadRich(size: 16, defaultColor: heroColor);
            _nameLabel.Name = "NameLabel";
            AddChild(_nameLabel);
        }

        // 流光称谓：匹配则取清洗后的标题，并按开关激活/清除流光精灵；否则按常规规则清洗。
        var liuguangParse = OfficialTitleEffectCatalog.ParseLiuguangTitle(_rawTitle);
        bool usingLiuguang = false;
        string displayTitle;
        if (liuguangParse.Matched)
        {
            displayTitle = liuguangParse.CleanTitle;
            if (liuguangParse.Enabled && liuguangParse.Spec != null)
                usingLiuguang = TryActivateLiuguangVariant(liuguangParse.Spec);
            else
                ClearLiuguangVariant();
        }
        else
        {
            ClearLiuguangVariant();
            displayTitle = NormalizeOfficialTitleMarkup(_rawTitle);
        }
        _displayTitlePlain = displayTitle;
        bool hasTitle = !string.IsNullOrEmpty(displayTitle);
        // An explicit effect id from SetTitleEffect wins over the id resolved from the title text.
        // With no title and no liuguang sprite the id is 0, which leaves no effect layers after
        // the rebuild.
        int wantedEffectId = hasTitle || usingLiuguang
            ? (_explicitTitleEffectId > 0 ? _explicitTitleEffectId : OfficialTitleEffectCatalog.ResolveAutoEffectId(displayTitle))
            : 0;

        // Special effects carry their own title font size and colour. Otherwise both are reset to
        // 16 and the default title colour, so a previous special style does not linger.
        if (OfficialTitleEffectCatalog.TryGetSpecialTitleNameParam(wantedEffectId, out var titleParam))
        {
            _titleLabel.SetFontSize(titleParam.TitleFontSize);
            _titleLabel.SetDefaultColor(titleParam.TitleColor);
        }
        else
        {
            _titleLabel.SetFontSize(16);
            _titleLabel.SetDefaultColor(ClassicColorRules.OFFICIAL_LABEL_TITLE);
        }
        _nameLabel.SetDefaultColor(heroColor);
        _titleLabel.SetText(displayTitle);

        // 名字经 OfficialRichNameHelper 规范化后再交给富文本显示。
        string cleanName = Lordemex.Client.UI.OfficialRichNameHelper.NormalizeForRichText(nm);
        _nameLabel.SetText(cleanName);

        // The liuguang sprite replaces the text title, so the label is hidden while that sprite is
        // in use.
        _titleLabel.Visible = hasTitle && !usingLiuguang;
        _nameLabel.Visible  = hasName;
        RebuildTitleEffectNodes(wantedEffectId);
        // Runs last, after text, visibility and effect layers are final.
        RefreshNameLabelPosition();
    }

    public void SetTitleEffect(int effectId)
    {
        // Non-positive ids are stored as 0, which means "resolve automatically from the title".
        _explicitTitleEffectId = effectId > 0 ? effectId : 0;
        // Works from the title stored by the last SetCharacterInfo call. Before any title is set,
        // and with no active liuguang sprite, the wanted id is 0.
        int wanted = (!string.IsNullOrEmpty(_displayTitlePlain) || HasActiveLiuguangTitle)
            ? (_explicitTitleEffectId > 0 ? _explicitTitleEffectId : OfficialTitleEffectCatalog.ResolveAutoEffectId(_displayTitlePlain))
            : 0;
        // _titleLabel is null-checked because this can run before SetCharacterInfo has created the
        // labels.
        if (_titleLabel != null && OfficialTitleEffectCatalog.TryGetSpecialTitleNameParam(wanted, out var titleParam))
        {
            _titleLabel.SetFontSize(titleParam.TitleFontSize);
            _titleLabel.SetDefaultColor(titleParam.TitleColor);
        }
        else if (_titleLabel != null)
        {
            _titleLabel.SetFontSize(16);
            _titleLabel.SetDefaultColor(ClassicColorRules.OFFICIAL_LABEL_TITLE);
        }
        RebuildTitleEffectNodes(wanted);
        RefreshNameLabelPosition();
    }

    public void ApplyOfficialTitleEffect(int effectId) => SetTitleEffect(effectId);

    private void EnsureTitleEffectRoot()
    {
        // The root is recreated if it was freed. It sits at z 9, under the labels at 10; the
        // liuguang sprite uses an absolute z of 11, so it draws above them.
        if (_titleEffectRoot != null && GodotObject.IsInstanceValid(_titleEffectRoot)) return;
        _titleEffectRoot = new Node2D { Name = "TitleEffectRoot", ZIndex = 9, Visible = _desiredVisible };
        AddChild(_titleEffectRoot);
    }

    private bool TryActivateLiuguangVariant(OfficialTitleEffectCatalog.LiuguangVariantSpec spec)
    {
        var reader = OfficialTitleEffectCatalog.LoadTcpReader(spec.PackKey);
        // An unusable reader clears any previous variant, so the caller falls back to the text
        // title.
        if (reader == null || !reader.IsValid || reader.FrameNum <= 0)
        {
            ClearLiuguangVariant();
            return false;
        }
        EnsureTitleEffectRoot();
        if (_liuguangSprite == null || !GodotObject.IsInstanceValid(_liuguangSprite))
        {
            _liuguangSprite = new Sprite2D
            {
                Name = $"LiuguangTitleSprite",
                Centered = false,
                ZIndex = 11,
                ZAsRelative = false,
            };
            _titleEffectRoot!.AddChild(_liuguangSprite);
        }
        _activeLiuguangSpec = spec;
        _liuguangReader = reader;
        // Restarts at frame 0 and renders immediately, so the sprite is never blank until the next
        // tick.
        _liuguangElapsed = 0;
        _liuguangSprite.Visible = true;
        RenderLiuguangFrame(0);
        return true;
    }

    private void ClearLiuguangVariant()
    {
        _activeLiuguangSpec = null;
        _liuguangReader = null;
        _liuguangElapsed = 0;
        // The sprite node is kept for reuse; it is only hidden and its texture dropped.
        if (_liuguangSprite != null && GodotObject.IsInstanceValid(_liuguangSprite))
        {
            _liuguangSprite.Visible = false;
            _liuguangSprite.Texture = null;
        }
    }

    private void ClearTitleEffectLayers()
    {
        // QueueFree frees the sprites later, but the list is cleared now so no render pass touches
        // them again.
        foreach (var layer in _titleEffectLayers)
        {
            if (GodotObject.IsInstanceValid(layer.Sprite))
                layer.Sprite.QueueFree();
        }
        _titleEffectLayers.Clear();
        _activeTitleEffectSpec = null;
        _activeTitleEffectId = 0;
        _titleEffectElapsed = 0;
    }

    private void RebuildTitleEffectNodes(int effectId)
    {
        // Layers are always cleared first, so a zero, negative or unknown id leaves the entity
        // with no effect.
        ClearTitleEffectLayers();
        if (effectId <= 0) return;
        if (!OfficialTitleEffectCatalog.TryGetEffect(effectId, out var spec)) return;
        EnsureTitleEffectRoot();
        int valid = 0;
        for (int i = 0; i < spec.Layers.Count; i++)
        {
            var layerSpec = spec.Layers[i];
            var reader = OfficialTitleEffectCatalog.LoadTcpReader(layerSpec.PackKey);
            // Layers whose pack fails to load are skipped. Names keep the spec index i, so the
            // numbering can have gaps.
            if (reader == null || !reader.IsValid || reader.FrameNum <= 0) continue;
            var sprite = new Sprite2D
            {
                Name = $"TitleFx_{effectId}_{i}",
                Centered = false,
            };
            _titleEffectRoot!.AddChild(sprite);
            _titleEffectLayers.Add(new TitleEffectLayerNode
            {
                Spec = layerSpec,
                Reader = reader,
                Sprite = sprite,
            });
            valid++;
        }
        // If no layer loaded, the spec stays null and the id stays 0, so TickTitleEffects does
        // nothing.
        if (valid == 0) return;
        _activeTitleEffectSpec = spec;
        _activeTitleEffectId = effectId;
        _titleEffectElapsed = 0;
        RenderTitleEffectFrames();
    }

    private void TickTitleEffects(double delta)
    {
        if (_activeLiuguangSpec != null && _liuguangReader != null && _liuguangSprite != null && _liuguangSprite.Visible)
        {
            _liuguangElapsed += delta;
            // Seconds per frame = Speed ticks ÷ TITLE_EFFECT_TICKS_PER_SEC, with Speed below 1
            // treated as 1. E.g. Speed 3 at 30 ticks per second gives 0.1 s per frame.
            double liuguangSecPerFrame = Math.Max(1, _activeLiuguangSpec.Speed) / TITLE_EFFECT_TICKS_PER_SEC;
            int liuguangFrame = (int)(_liuguangElapsed / liuguangSecPerFrame) % _liuguangReader.FrameNum;
            RenderLiuguangFrame(liuguangFrame);
        }
        if (_activeTitleEffectSpec == null || _titleEffectLayers.Count == 0) return;
        _titleEffectElapsed += delta;
        RenderTitleEffectFrames();
    }

    private void RenderLiuguangFrame(int frame)
    {
        if (_liuguangReader == null || _liuguangSprite == null || !GodotObject.IsInstanceValid(_liuguangSprite)) return;
        int wrappedFrame = frame % Math.Max(1, _liuguangReader.FrameNum);
        var (tex, offX, offY) = LayeredWasStack.GetCachedFrameTextureWithOffset(_liuguangReader, 0, wrappedFrame);
        if (tex == null) return;
        _liuguangSprite.Texture = tex;
        _liuguangSprite.Offset = new Godot.Vector2(-offX, -offY);
    }

    private void RenderTitleEffectFrames()
    {
        var spec = _activeTitleEffectSpec;
        if (spec == null || _titleEffectLayers.Count == 0) return;
        // restFrames turns IntervalTicks into hidden pause frames at the same speed. E.g.
        // IntervalTicks 10 with Speed 2 gives 5 rest frames.
        double secPerFrame = Math.Max(1, spec.Speed) / TITLE_EFFECT_TICKS_PER_SEC;
        int elapsedFrames = (int)(_titleEffectElapsed / secPerFrame);
        int restFrames = spec.IntervalTicks > 0
            ? Math.Max(0, spec.IntervalTicks / Math.Max(1, spec.Speed))
            : 0;
        // The first layer's frame count sets the cycle length for every layer. Each layer still
        // wraps by its own count.
        int baseFrames = Math.Max(1, _titleEffectLayers[0].Reader.FrameNum);
        float scale = FlightScale;
        for (int layerIndex = 0; layerIndex < _titleEffectLayers.Count; layerIndex++)
        {
            var layer = _titleEffectLayers[layerIndex];
            if (!GodotObject.IsInstanceValid(layer.Sprite)) continue;
            int frameCount = Math.Max(1, layer.Reader.FrameNum);
            bool visible = true;
            int frame;
            switch (spec.Mode)
            {
                case OfficialTitleEffectCatalog.MountMode.OnDuijiao:
                {
                    // OnDuijiao runs two plays and then a rest: even layers show during the first
                    // play, odd layers during the second, and all hide during the rest. E.g. 8
                    // base frames and 4 rest frames give a 20-frame cycle; at elapsed 13, odd
                    // layers show frame 5.
                    int cycle = baseFrames * 2 + restFrames;
                    int localCycle = cycle > 0 ? (elapsedFrames % cycle) : 0;
                    bool forward = (layerIndex % 2 == 0);
                    if (localCycle < baseFrames)
                    {
                        visible = forward;
                        frame = localCycle % frameCount;
                    }
                    else if (localCycle < baseFrames * 2)
                    {
                        visible = !forward;
                        frame = (localCycle - baseFrames) % frameCount;
                    }
                    else
                    {
                        visible = false;
                        frame = 0;
                    }
                    break;
                }
                case OfficialTitleEffectCatalog.MountMode.OnFire:
                {
                    int cycle = baseFrames + restFrames;
                    int localCycle = cycle > 0 ? (elapsedFrames % cycle) : 0;
                    if (localCycle < baseFrames)
                    {
                        visible = true;
                        // OnFire shifts each layer three frames later than the previous one, so
                        // stacked layers animate out of phase. E.g. layer 1 at local frame 2 of 6
                        // shows frame 5.
                        frame = (localCycle + layerIndex * 3) % frameCount;
                    }
                    else
                    {
                        visible = false;
                        frame = 0;
                    }
                    break;
                }
                default:
                {
                    // Default mode plays all layers in step through the base frames, then hides
                    // them all for the rest frames.
                    int cycle = baseFrames + restFrames;
                    int localCycle = cycle > 0 ? (elapsedFrames % cycle) : 0;
                    if (localCycle < baseFrames)
                    {
                        visible = true;
                        frame = localCycle % frameCount;
                    }
                    else
                    {
                        visible = false;
                        frame = 0;
                    }
                    break;
                }
            }
            layer.Sprite.Visible = visible;
            if (!visible) continue;
            var (tex, offX, offY) = LayeredWasStack.GetCachedFrameTextureWithOffset(layer.Reader, 0, frame);
            if (tex == null)
            {
                // A missing texture hides the layer for this frame instead of showing a stale
                // image.
                layer.Sprite.Visible = false;
                continue;
            }
            layer.Sprite.Texture = tex;
            layer.Sprite.Offset = new Godot.Vector2(-offX, -offY);
            float sx = scale;
            float sy = scale;
            // A resize target stretches the texture to that size on top of FlightScale. E.g. a 64
            // px wide texture with ResizeW 32 at scale 1 gives sx 0.5.
            if (layer.ResizeW > 0 && layer.ResizeH > 0)
            {
                var texSize = tex.GetSize();
                if (texSize.X > 0 && texSize.Y > 0)
                {
                    sx *= layer.ResizeW / texSize.X;
                    sy *= layer.ResizeH / texSize.Y;
                }
            }
            layer.Sprite.Scale = new Godot.Vector2(sx, sy);
            // Positions are rounded to whole pixels so the effect does not shimmer between
            // sub-pixel positions.
            layer.Sprite.Position = FlightPosition(layer.BaseAnchor).Round();
        }
    }

    /// <summary>头顶名字/称谓用的富文本标签：定宽单行、不描边、1px 阴影，
    /// 默认色未指定时用 ClassicColorRules.OFFICIAL_LABEL_HERO。</summary>
    public static RichTextDisplay MakeHeadRich(int size)
        => MakeHeadRich(size, default);

    /// <summary>
    /// The one-argument overload passes a null colour, so both overloads fall back to the hero
    /// colour.
    /// </summary>
    public static RichTextDisplay MakeHeadRich(int size = 16, Color? defaultColor = null)
    {
        var rt = new RichTextDisplay
        {
            ZIndex = 10,
            // 头顶标签只负责显示；不能吃掉对目标人物的点击/右键命中。
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
        };
        rt.SetInteractive(false);
        rt.SetFontSize(size);
        // 定宽标签而不是按文字撑宽的普通 Label。
        rt.SetFixedWidth(260);
        rt.SetSingleLine(true);
        rt.SetDefaultColor(defaultColor ?? ClassicColorRules.OFFICIAL_LABEL_HERO);
        // 不描边，仅加 1px 阴影
        rt.SetOutline(ClassicColorRules.TRANSPARENT, 0);
        rt.SetShadow(ClassicColorRules.OFFICIAL_LABEL_SHADOW, new Vector2I(1, 1));
        return rt;
    }

    /// <summary>换层集时清名牌头顶测量缓存。</summary>
    private void InvalidateBubbleHeadTopCache()
    {
        // Clearing these values forces the next bubble or name placement to measure the head top
        // again.
        _cachedBubbleHeadLocalTopY = null;
        _cachedComponentBubbleKey = null;
        _cachedComponentBubbleTopY = null;
    }

    // ── 内部工具 ──

    private void LoadWas()
    {
        // 换层集即清名牌头顶测量缓存
        InvalidateBubbleHeadTopCache();

        // ModelKey 优先：模型未到（异步请求队列中）→ placeholder reader，模型到达后回调 ReloadModel 换回真资源
        if (!string.IsNullOrEmpty(ModelKey))
        {
            // 换武器时 LoadWas 重载身体 → 优先使用武器决定的身体基底
            string key = _equippedBaseBody ?? ModelKey;
            // A trailing "_普通" suffix is removed to form baseKey. baseKey is also tried for HD
            // and, with the suffix added back, for the non-HD directory.
            string baseKey = key.EndsWith("_普通", StringComparison.Ordinal) ? key[..^3] : key;

            // ① HD 外观：依次尝试 EntityKey / char:{CharacterId} / key / baseKey
            var hdLayers = OfficialModelLoader.TryLoadOverworld(new[] { EntityKey, CharacterId > 0 ? $"char:{CharacterId}" : null!, key, baseKey },
                                                               out var hdSet);
            // A missing HD walk set gives an empty list. Weapon readers from the HD set fill only
            // empty slots, so weapons already loaded are kept.
            if (hdLayers)
            {
                _idleLayers = hdSet.Idle.ToBodyLayers();
                _walkLayers = hdSet.Walk?.ToBodyLayers() ?? new List<WasReader>();
                if (_wpnIdle == null) _wpnIdle = hdSet.Idle.Weapon;
                if (_wpnWalk == null && hdSet.Walk is { Weapon: { } ww }) _wpnWalk = ww;
                if (_wpn2Idle == null) _wpn2Idle = hdSet.Idle.SecondaryWeapon;
                if (_wpn2Walk == null && hdSet.Walk is { SecondaryWeapon: { } w2w }) _wpn2Walk = w2w;
                SyncAnimToMoving();
                ShowFrame(_currentDir, _currentFrame);
                return;
            }

            // ② 非 HD 的 .was 目录：站立（无则待机）+ 行走
            string wasDir = BattleUnitModel.ResolveAllowedNonHdDir(key)
                ?? BattleUnitModel.ResolveAllowedNonHdDir(baseKey + "_普通");
            // The non-HD source counts as loaded if either the idle or walk set has layers;
            // otherwise loading falls through to the next source.
            if (wasDir != null)
            {
                _idleLayers = LayeredWasStack.LoadLayers(wasDir, "站立");
                if (_idleLayers.Count == 0)
                    _idleLayers = LayeredWasStack.LoadLayers(wasDir, "待机");
                _walkLayers = LayeredWasStack.LoadLayers(wasDir, "行走");
                if (_idleLayers.Count > 0 || _walkLayers.Count > 0)
                {
                    SyncAnimToMoving();
                    ShowFrame(_currentDir, _currentFrame);
                    return;
                }
            }
            // ③ 服务端绑定的模型：先 EntityKey，再 char:{CharacterId}；都不可用则用占位图。
            if (AllowPlaceholder)
            {
                LoadedModelAction mediaModel = null;
                string modelToken = null;
                if (!string.IsNullOrEmpty(EntityKey) && DORSAREN.Net.ModelBindingClient.TryResolveToken(EntityKey, out _))
                    modelToken = EntityKey;
                else if (CharacterId > 0
                    && DORSAREN.Net.ModelBindingClient.TryResolveToken($"char:{CharacterId}", out _))
                    modelToken = $"char:{CharacterId}";
                // The callback reruns LoadWas once the real model arrives. IsInstanceValid keeps
                // it from touching a freed node.
                if (modelToken != null
                    && OfficialModelLoader.TryLoadOrPlaceholder(modelToken, modelToken, "stand", null, out var downloaded, out _, () =>
                    {
                        if (GodotObject.IsInstanceValid(this)) LoadWas();
                    }))
                {
                    mediaModel = downloaded;
                    _idleLayers = mediaModel.ToBodyLayers();
                    _walkLayers = new List<WasReader>();
                    SyncAnimToMoving();
                    ShowFrame(_currentDir, _currentFrame);
                    return;
                }
                else
                {
                    // With no bound token, or if the load call fails, a single placeholder reader
                    // stands in as the idle set.
                    _idleLayers = new List<WasReader>
                    {
                        PlaceholderSpriteFactory.GetOrCreatePlaceholderReader(),
                    };
                    _walkLayers = new List<WasReader>();
                    SyncAnimToMoving();
                    ShowFrame(_currentDir, _currentFrame);
                    return;
                }
            }
        }
        // 兜底：直接从 WDF 按 WasKey 加载（如未传 ModelKey 的旧调用点）。
        if (!System.IO.File.Exists(WdfPath)) return;
        var wdf = new WdfReader(WdfPath);
        if (!wdf.IsValid) return;

        var raw = wdf.GetRaw(WasKey);
        if (raw is null) return;

        var reader = WasReader.FromBytes(raw);
        if (!reader.IsValid) return;
        _idleLayers = new List<WasReader> { reader };
        _walkLayers = new List<WasReader>();
        SyncAnimToMoving();
        ShowFrame(_currentDir, _currentFrame);
    }

    /// <summary>按当前 _moving 把身体层集与帧序号对齐到动作。</summary>
    private void SyncAnimToMoving()
    {
        // Setting _wasMoving here means _Process sees no transition and does not swap the layers
        // again.
        _bodyShowingWalk = _moving && _walkLayers.Count > 0;
        _body?.SetLayers(ActiveSet());
        _wasMoving = _moving;
        if (_body != null && _body.FrameNum > 0) _currentFrame %= _body.FrameNum;
    }

    /// <summary>当前动作层集：只在「行走中且 walk 集非空」时用 walk。
    /// 待机用 stand · stand 集为空时退回 walk。</summary>
    private List<WasReader> ActiveSet()
    {
        // E.g. with an empty stand set but a loaded walk set, walk frames are shown even while
        // standing.
        if (_bodyShowingWalk && _walkLayers.Count > 0) return _walkLayers;
        return _idleLayers.Count > 0 ? _idleLayers : _walkLayers;
    }

    public override void _ExitTree()
    {
        // 取消订阅并作废在途穿戴加载 · 防止关场景后回调已释放节点。
        OfficialComponentRuntime.ViewScopesChanged -= RefreshComponentScope;
        CancelWardrobeLoad();
        _componentVersion++;
        ClearComponents(clearTarget: true);
        // The shadow lives under the game root's ShadowLayer, not under this node, so it must be
        // freed here explicitly.
        if (_shadow != null && GodotObject.IsInstanceValid(_shadow))
        {
            _shadow.QueueFree();
            _shadow = null;
        }
    }

    private void SetupShadow()
    {
        var gameRoot = SceneManager.GetGameRoot();
        if (gameRoot is null) return;

        // With no game root or ShadowLayer, the entity simply has no shadow; _Process null-checks
        // it.
        var shadowLayer = gameRoot.GetNodeOrNull<Node2D>("ShadowLayer");
        if (shadowLayer is null) return;

        _shadow = ShadowResource.MakeShadowSprite(Vector2.Zero);
        if (_shadow == null) { GameLog.E("[CharacterEntity] 阴影资源加载失败 · 跳过 shadow setup"); return; }
        _shadow.Name = "Shadow_" + Name;
        shadowLayer.AddChild(_shadow);
        _shadow.Visible = _desiredVisible;
    }

    /// <summary>显示身体帧，并独立渲染主/副武器层（见 RenderWeaponFrame）。</summary>
    private void ShowFrame(int dir, int frame)
    {
        // Component playback owns the body only when it was loaded for the current direction and
        // action. Otherwise drawing falls through to the layered body.
        if (_componentPlayback != null
            && _componentLoadedDirection == _currentDir
            && _componentLoadedAction == ComponentAction())
        {
            if (_componentPlayback.UsesEquippedWeapon)
            {
                // Weapons follow the primary node's track frame, and negative values clamp to
                // frame 0.
                int weaponFrame = _componentPlayback.Tracks.Frame(_componentPlayback.PrimaryNode);
                if (weaponFrame < 0) weaponFrame = 0;
                RenderWeaponFrame(_currentDir, weaponFrame, _wpnIdle, _wpnWalk, _wpnSprite);
                RenderWeaponFrame(_currentDir, weaponFrame, _wpn2Idle, _wpn2Walk, _wpn2Sprite);
            }
            return;
        }
        if (_body is null || !_body.HasLayers) return;
        _body.ShowFrame(dir, frame);
        RenderWeaponFrame(dir, frame, _wpnIdle, _wpnWalk, _wpnSprite);
        RenderWeaponFrame(dir, frame, _wpn2Idle, _wpn2Walk, _wpn2Sprite);
    }

}
