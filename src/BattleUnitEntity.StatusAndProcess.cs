/*
 * Drives a battle unit's per-frame visuals: a diagonal shake of the whole node, status overlays
 * kept in _状态特效, an arrow sprite flown toward this unit, and the model's fade, tint and jitter.
 * _Process is the hub. Each frame it applies alpha, ends attack lifecycles at the right animation
 * frames, runs whichever motion flags are set, then shake, overlay placement and tint, and finally
 * writes the shake offset into Position. The status methods edit the dictionary and raise 状态变化 for
 * listeners. The shake methods share 法术坐标 and _物理抖动基点 with _Process, and 设置弓弩 starts an arrow that
 * 弓弩处理 advances each frame until it lands.
 */
using System;
using System.Collections.Generic;
using Godot;
using Lordemex.Client.Battle.Visual;
using static Godot.Vector2;

public partial class BattleUnitEntity : Node2D
{
    /// <summary>
    /// Advances the shake only when it is on, its bound lifecycle (if any) is alive and the start
    /// delay has run out. The timer grows by _抖动步长 per 60 Hz frame, scaled by delta so real-time
    /// speed does not depend on FPS. The offset's sign flips whenever the timer's floor changes
    /// parity: with step 0.18 the timer passes 1.0 after about 6 frames at 60 fps, and 3 frames at
    /// 30 fps give the same elapsed time.
    /// </summary>
    void 物理抖动(double delta)
    {
        // The 木桩 model never shakes, and clearing the switch also stops _Process from calling
        // here.
        if (this.ModelKey == "木桩") { 物理抖动开关 = false; return; }
        if (!物理抖动开关)
        {
            return;
        }
        // With a bound id that is no longer alive, the offset stays at its last value instead of
        // being reset; the OnLifecycleEnded handler is what restores the base.
        if (!string.IsNullOrEmpty(_物理抖动绑定) && !Lifecycles.Alive(_物理抖动绑定)) { return; }
        if (_物理抖动起始延迟剩余 > 0f)
        {
            _物理抖动起始延迟剩余 -= (float)delta;
            return;
        }
        if (this.动作 != "挨打") { this.换动作("", false, false); }
        _物理抖动计时 += _抖动步长 * (float)(delta * 60);
        // Example: timer 2.3 gives floor 2, which is even, so the offset is (+amp,+amp); timer 3.1
        // gives (-amp,-amp).
        法术坐标 = (int)Mathf.Floor(_物理抖动计时) % 2 == 0
            ? new Vector2(物理抖动幅度, 物理抖动幅度)
            : new Vector2(-物理抖动幅度, -物理抖动幅度);
    }

    public void 开启物理抖动(float amplitudePx, int periodFrames, string boundTo = "")
    {
        物理抖动开关 = true;
        // A shake still running has moved the unit by its offset, which is not part of the base.
        _物理抖动基点 = this.Position - 法术坐标;
        // A non-positive amplitude falls back to 1 px, and a non-positive period falls back to 4
        // frames.
        物理抖动幅度 = amplitudePx > 0 ? amplitudePx : 1f;
        物理抖动周期帧 = periodFrames > 0 ? periodFrames : 4;
        _物理抖动计时 = 0f;
        _物理抖动起始延迟剩余 = 物理抖动起始延迟;
        _抖动步长 = 0.18f;
        // The offset is zeroed only after the base is captured, so the first _Process write puts
        // the unit back on its base.
        法术坐标 = Vector2.Zero;
        _物理抖动绑定 = boundTo ?? string.Empty;

        // Any handler left from an earlier shake is removed first, so a restart never leaves two
        // subscriptions that would both call 关物理抖动.
        if (_shakeOnLifecycleEnded != null) { Lifecycles.OnLifecycleEnded -= _shakeOnLifecycleEnded; _shakeOnLifecycleEnded = null; }
        if (!string.IsNullOrEmpty(_物理抖动绑定))
        {
            // The handler compares against this local copy, so it reacts only to the id this shake
            // was bound to.
            string capturedBoundTo = _物理抖动绑定;
            _shakeOnLifecycleEnded = (endedId) =>
            {
                if (endedId == capturedBoundTo)
                {
                    this.关物理抖动();
                    ClientDiag.V($"[BattleUnitEntity·T19·物理抖动·bound_end] #{this.UnitNumber}({this.UnitName}) bound_to='{capturedBoundTo}' 主 end → 关物理抖动");
                }
            };
            Lifecycles.OnLifecycleEnded += _shakeOnLifecycleEnded;
        }
        ClientDiag.V($"[BattleUnitEntity·T19·开启物理抖动] #{this.UnitNumber}({this.UnitName}) amplitude={物理抖动幅度} bound_to='{_物理抖动绑定}' · 实测FPS={Godot.Engine.GetFramesPerSecond()}(花好基准60·已delta归一锁真实频率)");
    }

    /// <summary>
    /// Position is restored to the base only when an offset is nonzero. With a zero offset, the
    /// last _Process write already left the node on its base. The handler is unsubscribed so a
    /// later lifecycle end cannot close a new shake.
    /// </summary>
    public void 关物理抖动()
    {
        物理抖动开关 = false;
        _抖动步长 = 0.18f;
        _物理抖动计时 = 0f;
        if (!Godot.Mathf.IsZeroApprox(法术坐标.X) || !Godot.Mathf.IsZeroApprox(法术坐标.Y))
        {
            this.Position = _物理抖动基点;
            法术坐标 = Vector2.Zero;
        }
        if (_shakeOnLifecycleEnded != null) { Lifecycles.OnLifecycleEnded -= _shakeOnLifecycleEnded; _shakeOnLifecycleEnded = null; }
        _物理抖动绑定 = string.Empty;
    }

    /// <summary>
    /// Starts an unbound shake with a faster step of 0.23. The delay is given in 60 fps frames, so
    /// 12 frames wait 0.2 s. A 5 s timer closes whatever shake is still on when it fires, even if a
    /// later shake has started since then.
    /// </summary>
    public void 开启法术受击抖动(float amplitudePx, int periodFrames, int 抖动延时帧)
    {
        开启物理抖动(amplitudePx, periodFrames, "");
        _抖动步长 = 0.23f;
        _物理抖动起始延迟剩余 = 抖动延时帧 / 60f;
        var st = GetTree()?.CreateTimer(5.0, true, false, false);
        if (st != null) st.Timeout += () => { if (物理抖动开关) { 关物理抖动(); ClientDiag.V($"[法术受击抖动·5s兜底] #{UnitNumber}({UnitName}) 端点漏关 → 强清(异常)"); } };
        ClientDiag.V($"[法术受击抖动·F1] #{UnitNumber}({UnitName}) amp={amplitudePx} 对角往复 步长0.23 起始延迟={抖动延时帧}帧({抖动延时帧/60f:F2}s)");
    }

    public void 取消受击抖动预备()
    {
        // Read before 关物理抖动, because that call clears the switch but leaves the action as it is.
        var _wasHurt = this.物理抖动开关 && this.动作 == "挨打";
        if (this.物理抖动开关) { 关物理抖动(); }
        if (_wasHurt) { this.换动作("", false, true); }
        ClientDiag.V($"[免伤·受击反馈取消] #{UnitNumber}({UnitName}) 关抖动 已进挨打姿={_wasHurt} → 待战");
    }

    public void 取消变相()
    {
        _model?.取消高亮();
    }

    /// <summary>
    /// Adds or replaces one status entry and spawns its overlay. 护体灵盾 is stored as 护盾, so both
    /// names share one entry. Cp comes from the argument or from EffectOffsetTable by side, and Py
    /// comes from the table and 高度. Listeners are notified even when no overlay could be spawned.
    /// </summary>
    public void 增加状态(string 名称, int 回合 = 0, int 护盾值 = 0, int 层数 = 0, bool 永久 = false, Dictionary<string, string> fields = null, int 来源技能Id = 0, bool? cp = null)
    {
        if (string.IsNullOrEmpty(名称)) return;
        if (名称 == "护体灵盾") 名称 = "护盾";

        // Re-adding a status frees the old overlay first; the dictionary slot is overwritten next,
        // so without this the old node would stay on screen untracked.
        if (_状态特效.TryGetValue(名称, out var 旧状态) && 旧状态?.动画 != null && IsInstanceValid(旧状态.动画))
        {
            旧状态.动画.QueueFree();
            ClientDiag.V("[V2-STATUS-DEDUP] 增加状态 重入清旧 · 名称=" + 名称 + " · 旧动画 QueueFree (沿 PM Q13 修)");
        }

        var 状态 = new StatusVisualState
        {
            Cp = cp ?? EffectOffsetTable.GetStatusCp(名称, !IsEnemy),
            Py = EffectOffsetTable.GetStatus(名称, 高度),
            回合 = 回合,
            护盾值 = 护盾值,
            层数 = 层数,
            永久 = 永久,
            Fields = fields,
            来源技能Id = 来源技能Id,
        };
        if (名称 == "自矜") 状态.加速 = 0.03f;
        // 盾气 gets an extra offset mirrored by side: an enemy gets +(35,25) and an ally gets
        // -(35,-25) applied as (-35,-25).
        if (名称 == "盾气") 状态.Py += IsEnemy ? new Vector2(35f, 25f) : new Vector2(-35f, -25f);
        _状态特效[名称] = 状态;

        // The effect key defaults to 状态_ plus the name; only 混元伞, 护盾 and 盾气 pick a per-side key.
        string fxKey = "状态_" + 名称;
        if (名称 == "混元伞")
        {
            fxKey = IsEnemy ? "状态_混元伞_敌方" : "状态_混元伞_我方";
            ClientDiag.V($"[V2-STATUS-FX-HUNYUAN] 混元伞敌我翻转 · IsEnemy={IsEnemy} · fxKey={fxKey} (沿千界 战斗单位类.lua:653-660 字面)");
        }
        else if (名称 == "护盾")
        {
            fxKey = IsEnemy ? "状态_护盾_敌方" : "状态_护盾_我方";
            ClientDiag.V($"[V2-STATUS-FX-护盾] 护盾敌我别 · IsEnemy={IsEnemy} · fxKey={fxKey}(护盾括号.wdf · 我方0x00F9DAAB/敌方0x0056ACAB)");
        }
        else if (名称 == "盾气")
        {
            fxKey = IsEnemy ? "状态_盾气_敌方" : "状态_盾气_我方";
            ClientDiag.V($"[V2-STATUS-FX-盾气] 盾气敌我别 · IsEnemy={IsEnemy} · fxKey={fxKey}(状态动画.wdf · 我方0x866EF702/敌方0x28C53E46)");
        }

        bool 无图可缺 = 名称 switch
        {
            "防御中" or "保护中" or "被保护" or "机制鬼调度器" or "血煞护盾" or "真身破绽" or "执念增伤" or "执念卸甲"
                or "冥镜阳面" or "冥镜阴面" or "饕餮饥甲" or "吃撑眩晕" or "惜财待逃" or "纸人替死" or "双生同命" => true,
            _ => false,
        };
        // Only the listed statuses may go without art: they skip spawning when the registry lacks
        // the key. All other statuses always call SpawnStatusAt.
        bool 跳过特效 = 无图可缺 && !BattleVisualRegistry.Has(fxKey);
        状态.动画 = 跳过特效 ? null : BattleEffectPlayer.SpawnStatusAt(this, GlobalPosition, fxKey);

        if (状态.动画 != null && IsInstanceValid(状态.动画) && _model != null && IsInstanceValid(_model))
        {
            // Non-Cp overlays draw behind the unit. They are moved to the lower index of the model
            // and TimelineActor, so they are drawn before both siblings and those siblings shift
            // up one slot.
            if (!状态.Cp)
            {
                状态.动画.ShowBehindParent = true;
                状态.动画.ZIndex = -1;
                int targetIdx = _model.GetIndex();
                var timelineActor = GetNodeOrNull("TimelineActor");
                if (timelineActor != null && IsInstanceValid(timelineActor))
                {
                    targetIdx = Math.Min(targetIdx, timelineActor.GetIndex());
                }
                if (targetIdx >= 0)
                {
                    MoveChild(状态.动画, targetIdx);
                    ClientDiag.V($"[V2-STATUS-LAYER] 增加状态(cp=false Z=-1+MoveChild) · {名称} · targetIdx={targetIdx} · fxIdx={状态.动画.GetIndex()}");
                }
            }
            else
            {
                ClientDiag.V("[V2-STATUS-LAYER] 增加状态(cp=true 不动) · " + 名称 + " · 后 AddChild 已在顶层 · 沿 F9 字面");
            }
        }
        通知状态变化();
    }

    public void 取消状态(string 名称)
    {
        if (string.IsNullOrEmpty(名称)) return;
        if (名称 == "护体灵盾") 名称 = "护盾";
        // Unknown names are ignored, but listeners are still notified.
        if (_状态特效.TryGetValue(名称, out var 状态))
        {
            if (状态?.动画 != null && IsInstanceValid(状态.动画))
            {
                状态.动画.QueueFree();
            }
            _状态特效.Remove(名称);
        }
        // These four statuses alter the model's look, so removing any of them also clears the
        // model highlight.
        if (名称 == "修罗隐身" || 名称 == "楚楚可怜" || 名称 == "金刚护法" || 名称 == "分身术")
        {
            取消变相();
        }
        通知状态变化();
    }

    /// <summary>
    /// Only a live 护盾 entry is updated. Its total is recomputed as the sum of the parts, for
    /// example [(a,30),(b,20)] gives 50. If the entry is absent, the call is only logged.
    /// </summary>
    public void 更新护盾分量(List<(string, int)> 分量)
    {
        if (_状态特效.TryGetValue("护盾", out var 状态))
        {
            状态.护盾分量 = 分量;
            状态.护盾值 = 0;
            foreach (var 项 in 分量)
            {
                状态.护盾值 += 项.Item2;
            }
            通知状态变化();
            GameLog.D($"[护盾·shield_sync] #{UnitName} 分量数={分量.Count} 总盾={状态.护盾值}");
            return;
        }
        GameLog.D("[护盾·shield_sync·跳] #" + UnitName + " 无护盾状态(已破盾?)·忽略");
    }

    public StatusVisualState 取状态(string 名称)
    {
        if (string.IsNullOrEmpty(名称)) return null;
        return _状态特效.TryGetValue(名称, out var 状态) ? 状态 : null;
    }

    /// <summary>
    /// Returns a fresh copy, so callers may iterate it while statuses are added or removed.
    /// </summary>
    public IReadOnlyCollection<string> 当前状态名列表 => new List<string>(_状态特效.Keys);

    /// <summary>
    /// Updates only the turn count. An unknown name creates a bare entry with no overlay, default
    /// Cp and a zero Py.
    /// </summary>
    public void 同步状态信息(string 名称, int 回合)
    {
        if (string.IsNullOrEmpty(名称)) return;
        if (_状态特效.TryGetValue(名称, out var 状态) && 状态 != null)
        {
            状态.回合 = 回合;
        }
        else
        {
            _状态特效[名称] = new StatusVisualState { 回合 = 回合 };
        }
        通知状态变化();
    }

    /// <summary>
    /// Sets the same data as 增加状态, including the 自矜 and 盾气 adjustments, but never spawns or frees
    /// an overlay.
    /// </summary>
    public void 同步状态信息(string 名称, int 回合, int 护盾值, int 层数, bool 永久, Dictionary<string, string> fields = null, int 来源技能Id = 0, bool? cp = null)
    {
        if (string.IsNullOrEmpty(名称)) return;
        if (名称 == "护体灵盾") 名称 = "护盾";
        if (!_状态特效.TryGetValue(名称, out var 状态) || 状态 == null)
        {
            状态 = new StatusVisualState();
            _状态特效[名称] = 状态;
        }
        状态.Cp = cp ?? EffectOffsetTable.GetStatusCp(名称, !IsEnemy);
        状态.Py = EffectOffsetTable.GetStatus(名称, 高度);
        状态.回合 = 回合;
        状态.护盾值 = 护盾值;
        状态.层数 = 层数;
        状态.永久 = 永久;
        状态.Fields = fields;
        状态.来源技能Id = 来源技能Id;
        if (名称 == "自矜") 状态.加速 = 0.03f;
        if (名称 == "盾气") 状态.Py += IsEnemy ? new Vector2(35f, 25f) : new Vector2(-35f, -25f);
        通知状态变化();
    }

    /// <summary>
    /// A read-only view over the live dictionary, not a copy.
    /// </summary>
    public IReadOnlyDictionary<string, StatusVisualState> 状态特效字典 => _状态特效;

    public event Action 状态变化;

    public void 通知状态变化()
    {
        状态变化?.Invoke();
    }

    public bool 取停止移动()
    {
        return !移动开关 && !影子移动;
    }
    /// <summary>
    /// Returns true when the unit is hidden or no motion flag is set.
    /// </summary>
    public bool 取状态()
    {
      if (!是否显示) return true;
      if (移动开关 || 击退开关 || 倒地开关 || 返回开关 || 躲避开关 || 飞镖开关 || 弓弩开关 || 掉血开关 || 影子返回 || 影子移动)
      {
        return false;
      }
      return true;
    }

    public bool 取进攻完毕()
    {
        return 取状态() && 动作 != "攻击" && 动作 != "暴击";
    }

    /// <summary>
    /// Returns true without a model. Otherwise it is true once playback is ready and 取间隔 has
    /// reached 取中间 plus 攻击帧.
    /// </summary>
    public bool 取物理攻击中()
    {
        if (_model == null) return true;
        return _model.IsPlaybackReady && !(_model.取间隔() < _model.取中间() + 攻击帧);
    }

    /// <summary>
    /// The style becomes 暴击 if any effect is 力劈华山 or 暴击. Type 3 forces 暴击 and appends it to the
    /// caller's list, so ["x"] with type 3 leaves ["x","暴击"].
    /// </summary>
    public static string 物理特效处理(List<string> 流程特效, int 流程类型)
    {
        var style = "攻击";
        if (流程特效 != null)
        {
            foreach (var eff in 流程特效)
            {
                if (eff == "力劈华山" || eff == "暴击") { style = "暴击"; }
            }
        }
        if (流程类型 == 3 && style != "暴击")
        {
            style = "暴击";
            流程特效?.Add("暴击");
        }
        return style;
    }

    public static bool 浮空检测()
    {
        return false;
    }

    /// <summary>
    /// Quadrants by angle in Godot's Y-down space: right is 0, below (+Y) is 1, above is 3, and
    /// left is 2. Exactly left gives an Atan2 of π, which fails every test and falls through to 2.
    /// </summary>
    public static int 单位方向(Vector2 from, Vector2 to)
    {
        float angle = Mathf.Atan2(to.Y - from.Y, to.X - from.X);
        if (angle >= -Mathf.Pi / 4 && angle < Mathf.Pi / 4) return 0;
        if (angle >= Mathf.Pi / 4 && angle < 3 * Mathf.Pi / 4) return 1;
        if (angle >= -3 * Mathf.Pi / 4 && angle < -Mathf.Pi / 4) return 3;
        return 2;
    }

    public void 设置状态() { }

    public string GetModelCurrentAction()
    {
        return _model?.CurrentAction ?? "";
    }

    public bool GetModelFinished()
    {
        return _model?.IsActionFinished ?? false;
    }

    public int GetModelFrameIdx()
    {
        return _model?.取当前帧() ?? -1;
    }

    public int GetModelFrameCount()
    {
        // The null-conditional covers the +1, so a missing model yields 0 and otherwise the count
        // is the last frame index plus one.
        return _model?.取结束帧() + 1 ?? 0;
    }

    public float GetModelFps()
    {
        return _model?.GetFps() ?? 0f;
    }

    /// <summary>
    /// Clears the switches directly and then snaps to HomePosition. The shake switch is cleared
    /// without 关物理抖动, so its base and bound handler are left as they were.
    /// </summary>
    public void 强制清空状态()
    {
        移动开关 = false;
        击退开关 = false;
        返回开关 = false;
        躲避开关 = false;
        飞镖开关 = false;
        弓弩开关 = false;
        掉血开关 = false;
        影子返回 = false;
        影子移动 = false;
        击飞开关 = false;
        物理抖动开关 = false;
        弓弩Sprite释放();
        if (动作 != "死亡")
        {
            换动作("", false, false);
        }
        Position = HomePosition;
    }

    /// <summary>
    /// Only one arrow may fly at a time. The sprite first comes from the loader; if that fails, the
    /// first valid 子弹.was found in the weapon, model or data-model directory is used. With no
    /// usable frames nothing is started.
    /// </summary>
    public void 设置弓弩(Vector2 起点, BattleUnitEntity 攻击方)
    {
        if (弓弩开关) return;
        if (攻击方 == null)
        {
            ClientDiag.V("[BattleUnitEntity.设置弓弩] 攻击方 null · target=" + UnitName + " · 起箭失败");
            return;
        }
        string weaponKey = 攻击方.WeaponKey;
        OfficialModelLoader.TryLoadProjectile(攻击方.EntityKey, weaponKey, new[] { 攻击方.ModelKey, 攻击方.DataModel }, out WasReader reader);
        if (reader == null)
        {
            foreach (var 候选 in new[] { weaponKey, 攻击方.ModelKey, 攻击方.DataModel })
            {
                string dir = BattleUnitModel.ResolveAllowedNonHdDir(候选);
                if (string.IsNullOrEmpty(dir)) continue;
                string path = System.IO.Path.Combine(dir, "子弹.was");
                if (!ModelFS.Exists(path)) continue;
                reader = LayeredWasStack.LoadCachedReader(path);
                if (reader != null && reader.IsValid) break;
            }
        }
        if (reader == null || !reader.IsValid || reader.FrameNum == 0)
        {
            ClientDiag.V($"[BattleUnitEntity.设置弓弩] 子弹资源未下发或不可用 · entity={攻击方.EntityKey} weaponKey={weaponKey} · target={UnitName}");
            return;
        }

        // The start and end points are shifted by each model's current frame centre, falling back
        // to (0,-42.5) when a model is missing.
        Vector2 攻击方中心 = 攻击方._model?.取当前帧中心() ?? new Vector2(0f, -42.5f);
        Vector2 startPos = 起点 + 攻击方中心;
        Vector2 目标中心 = _model?.取当前帧中心() ?? new Vector2(0f, -42.5f);
        _弓弩飞行目标 = GlobalPosition + 目标中心;
        ClientDiag.V($"[BattleUnitEntity.设置弓弩·issue2·真帧中心] 攻击方={攻击方.UnitName} 帧中心偏移=({攻击方中心.X:F0},{攻击方中心.Y:F0}) → startPos=({startPos.X:F0},{startPos.Y:F0}) · target={UnitName} 帧中心偏移=({目标中心.X:F0},{目标中心.Y:F0}) → 落点=({_弓弩飞行目标.X:F0},{_弓弩飞行目标.Y:F0}) · 替写死 MODEL_H");
        _弓弩起点 = startPos;
        _弓弩经过秒 = 0.0;
        Vector2 方向 = _弓弩飞行目标 - startPos;
        float angle = Mathf.Atan2(方向.Y, 方向.X);

        // Frames are read from direction 0. Missing frames leave null slots, which 弓弩处理 skips when
        // cycling the texture.
        _弓弩Frames = new WasReader.FrameData[reader.FrameNum];
        _弓弩Textures = new ImageTexture[reader.FrameNum];
        for (int i = 0; i < reader.FrameNum; i++)
        {
            var frame = reader.GetFrame(0, i);
            if (!frame.HasValue) continue;
            _弓弩Frames[i] = frame.Value;
            if (frame.Value.Img != null)
            {
                _弓弩Textures[i] = ImageTexture.CreateFromImage(frame.Value.Img);
            }
        }
        _弓弩FrameIdx = 0;
        _弓弩FrameElapsed = 0.0;
        _弓弩Sprite = new Sprite2D();
        _弓弩Sprite.GlobalPosition = startPos;
        _弓弩Sprite.Texture = _弓弩Textures[0];
        _弓弩Sprite.Centered = true;
        _弓弩Sprite.Rotation = angle + Mathf.Pi;
        // The sprite is added to the parent, not to this unit, so it does not move with this
        // unit's shake.
        GetParent()?.AddChild(_弓弩Sprite);
        弓弩开关 = true;
        _弓弩攻击方 = 攻击方;
        ClientDiag.V($"[BattleUnitEntity.设置弓弩] 起箭 · target={UnitName} · attacker={攻击方.UnitName} · startPos={startPos} · 目标={_弓弩飞行目标} · Rotation={angle:F3}rad(沿 PM OPT-2) · frames={reader.FrameNum} · 武器={攻击方.WeaponKey}");
    }

    /// <summary>
    /// A missing sprite or texture array turns the arrow switch off. The frame index advances by at
    /// most one per call, since 0.1 s is subtracted only once.
    /// </summary>
    void 弓弩处理(double dt)
    {
        if (_弓弩Sprite == null || _弓弩Textures == null)
        {
            弓弩开关 = false;
            return;
        }
        _弓弩FrameElapsed += dt;
        if (_弓弩FrameElapsed >= 0.1)
        {
            _弓弩FrameElapsed -= 0.1;
            _弓弩FrameIdx = (_弓弩FrameIdx + 1) % _弓弩Textures.Length;
            if (_弓弩Textures[_弓弩FrameIdx] != null)
            {
                _弓弩Sprite.Texture = _弓弩Textures[_弓弩FrameIdx];
            }
        }
        _弓弩经过秒 += dt;
        // Progress is elapsed time over 弓弩飞行总耗时秒, clamped to 0–1. For example, with a 0.3 s total,
        // 0.15 s elapsed puts the sprite halfway along the straight line.
        float t = (float)Math.Clamp(_弓弩经过秒 / 弓弩飞行总耗时秒, 0.0, 1.0);
        _弓弩Sprite.GlobalPosition = _弓弩起点.Lerp(_弓弩飞行目标, t);
        if (t >= 1f)
        {
            ClientDiag.V($"[BattleUnitEntity.弓弩处理] 到位 · target={UnitName} · 经过={_弓弩经过秒:F3}s · t=1.0 · 沿 PM OPT-1 0.3s lerp");
            弓弩Sprite释放();
            弓弩开关 = false;
            // On arrival, the attacker's damage_landing is ended if still alive, so the hit lands
            // when the arrow arrives.
            if (_弓弩攻击方 != null && IsInstanceValid(_弓弩攻击方) && _弓弩攻击方.Lifecycles.Alive("damage_landing"))
            {
                _弓弩攻击方.Lifecycles.Unregister("damage_landing");
                ClientDiag.V($"[BattleUnitEntity·弓弩到位·damage_landing·UNREGISTER] target=#{UnitNumber}({UnitName}) caster=#{_弓弩攻击方.UnitNumber}({_弓弩攻击方.UnitName}) · 沿 PM 2026-05-20 v0.4 #5 子弹到位才触发 受击反馈");
            }
            _弓弩攻击方 = null;
        }
    }

    void 弓弩Sprite释放()
    {
        if (_弓弩Sprite != null)
        {
            _弓弩Sprite.QueueFree();
            _弓弩Sprite = null;
        }
        _弓弩Frames = null;
        _弓弩Textures = null;
        _弓弩FrameIdx = 0;
        _弓弩FrameElapsed = 0.0;
    }

    public override void _Process(double delta)
    {
        _currentDelta = delta;
        if (_model != null && IsInstanceValid(_model))
        {
            // 修罗隐身 or 楚楚可怜 set alpha to 100/255, about 0.39; the lower of that and the fade value
            // wins.
            float 隐身透明 = _状态特效.ContainsKey("修罗隐身") || _状态特效.ContainsKey("楚楚可怜") ? 100f / 255f : 1f;
            _model.StealthAlpha = Math.Min(隐身透明, 力辟渐隐);
            _model.染色色 = 视觉染色;
            _model.染色强度 = 视觉染色强度;
        }
        // Runs while fading and for one more frame after the fade returns to about 1, so the
        // shadow, blood bar and overlays get full alpha back.
        if (力辟渐隐 < 0.999f || _力辟渐隐已驱动)
        {
            bool 渐隐中 = 力辟渐隐 < 0.999f;
            var shadow = GetNodeOrNull<Node2D>("Shadow");
            if (shadow != null && IsInstanceValid(shadow))
            {
                shadow.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 力辟渐隐);
            }
            if (BloodBar != null && IsInstanceValid(BloodBar))
            {
                BloodBar.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 力辟渐隐);
            }
            foreach (var 状态 in _状态特效.Values)
            {
                if (状态?.动画 != null && IsInstanceValid(状态.动画))
                {
                    状态.动画.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 力辟渐隐);
                }
            }
            _力辟渐隐已驱动 = 渐隐中;
        }
        自爆处理((float)delta);
        if (停止更新 && _model != null && _model.IsActionFinished && 动作 == "死亡" && 倒地开关)
        {
            倒地开关 = false;
        }
        if (动作复原 && _model != null && _model.IsActionFinished)
        {
            动作复原 = false;
            换动作("", false, false);
        }
        // damage_landing ends once the frame reaches 中间 plus 攻击帧, or at the end frame if the
        // animation is shorter; attack_anim ends only at the end frame. With 中间=4, 攻击帧=2 and 结束=9,
        // the first ends at frame 6 and the second at frame 9.
        if (动作 == "攻击" || 动作 == "暴击" || 动作 == "攻击2")
        {
            if (_model?.IsPlaybackReady ?? false)
            {
                int 当前帧 = _model.取当前帧();
                int 中间帧 = _model.取中间();
                int 结束帧 = _model.取结束帧();
                bool 到伤害帧 = 当前帧 >= 中间帧 + 攻击帧;
                // A 结束帧 of 0 or less never counts as reached.
                bool 到结束帧 = 结束帧 > 0 && 当前帧 >= 结束帧;
                if (Lifecycles.Alive("damage_landing") && (到伤害帧 || 到结束帧))
                {
                    Lifecycles.Unregister("damage_landing");
                    string 依据 = 到伤害帧 ? $"中间帧={中间帧}+攻击帧={攻击帧}" : $"结束帧={结束帧}(兜底·ANIM 短于 中间+攻击)";
                    ClientDiag.V($"[BattleUnitEntity·伤害帧·damage_landing·UNREGISTER] caster=#{UnitNumber}({UnitName}) 动作={动作} WeaponSubClass={WeaponSubClass} 当前帧={当前帧} >= {依据} · Unregister 'damage_landing'(弓弩同近战·伤害帧射子弹)· 沿千界 战斗类.lua:725 + PM F5 弓弩时机修");
                }
                if (Lifecycles.Alive("attack_anim") && 到结束帧)
                {
                    Lifecycles.Unregister("attack_anim");
                    ClientDiag.V($"[BattleUnitEntity·BUG_4·attack_anim·UNREGISTER] caster=#{UnitNumber}({UnitName}) 动作={动作} 当前帧={当前帧} >= 结束帧={结束帧} · Unregister 'attack_anim' · UnitReturn 沿此 fire 切'返回' · 沿千界 流程 1.3→1.4→5 真核 attack ANIM 完后才 return");
                }
            }
        }
        if (移动开关) { 移动事件(); }
        if (击退开关) { 击退处理(); }
        if (返回开关) { 返回事件(); }
        if (保护开关) { 保护事件(); }
        if (躲避开关) { 躲避事件(); }
        if (击飞开关) { 击飞处理(); }
        if (弓弩开关) { 弓弩处理(delta); }
        // Jitter updates only in 待战 or 倒地; in other actions 抖动数据 keeps its last value.
        if (动作 == "待战" || 动作 == "倒地")
        {
            状态抖动();
        }
        if (物理抖动开关) { 物理抖动(delta); }
        更新状态特效CP双循环();
        更新状态着色();
        // The model gets jitter plus float offset, while the node itself is placed at shake base
        // plus offset below.
        if (_model != null) _model.Position = 抖动数据 + 浮空偏移;
        if (物理抖动开关) { this.Position = _物理抖动基点 + 法术坐标; }
    }

    /// <summary>
    /// Places overlays in two passes: non-Cp ones follow jitter, Py and the shake offset, while Cp
    /// ones follow jitter and Py only. Cp overlays are shown or hidden through 资源Overlay显隐. In
    /// either pass, a freed node is cleared to null so later frames skip it.
    /// </summary>
    void 更新状态特效CP双循环()
    {
        if (_状态特效.Count == 0) return;
        Vector2 spell = 法术坐标;
        foreach (var (_, 状态) in _状态特效)
        {
            if (状态 == null || 状态.动画 == null) continue;
            if (!IsInstanceValid(状态.动画))
            {
                状态.动画 = null;
            }
            else if (!状态.Cp)
            {
                状态.动画.Position = 抖动数据 + 状态.Py + spell;
            }
        }
        foreach (var (名称, 状态) in _状态特效)
        {
            if (状态 == null || 状态.动画 == null) continue;
            if (!IsInstanceValid(状态.动画))
            {
                状态.动画 = null;
            }
            else if (状态.Cp)
            {
                if (!资源Overlay显隐(名称))
                {
                    状态.动画.Visible = false;
                }
                else
                {
                    状态.动画.Visible = true;
                    状态.动画.Position = 抖动数据 + 状态.Py;
                }
            }
        }
    }

    void 更新状态着色()
    {
        if (_model == null || !IsInstanceValid(_model)) return;
        bool 修罗隐身 = _状态特效.ContainsKey("修罗隐身");
        bool 楚楚可怜 = _状态特效.ContainsKey("楚楚可怜");
        bool 金刚护法 = _状态特效.ContainsKey("金刚护法");
        // The stealth tint takes priority and returns early, so the 金刚护法 blink counter pauses
        // while stealth is active.
        if (修罗隐身 || 楚楚可怜)
        {
            _model.置颜色(0x64FFFFFFu);
            return;
        }
        // Blinks per frame: counts 1–14 apply the highlight and 15–30 clear it, then the counter
        // resets, giving a 30-frame cycle whose speed follows the frame rate.
        if (金刚护法)
        {
            色相变身++;
            if (色相变身 >= 15)
            {
                _model.取消高亮();
                if (色相变身 >= 30) 色相变身 = 0;
            }
            else
            {
                _model.置高亮模式(0xFF5A5A00u);
            }
        }
        else
        {
            _model.取消高亮();
            色相变身 = 0;
        }
    }

    void 状态抖动()
    {
        // While any confusion-type status exists, the first frame sets a small (-0.2,-0.2) offset,
        // and later frames pick random integer offsets in [-2,2] on each axis.
        bool 混乱类 = _状态特效.ContainsKey("疯狂") || _状态特效.ContainsKey("反间之计") || _状态特效.ContainsKey("错乱")
            || _状态特效.ContainsKey("落魄符") || _状态特效.ContainsKey("发瘟匣") || _状态特效.ContainsKey("混乱");
        if (混乱类)
        {
            if (!_状态抖动开关)
            {
                _状态抖动开关 = true;
                _状态抖动进程 = 1;
                抖动数据 = new Vector2(-0.2f, -0.2f);
                return;
            }
            _状态抖动进程++;
            抖动数据 = new Vector2(GD.RandRange(-2, 2), GD.RandRange(-2, 2));
            if (_状态抖动进程 >= 12) _状态抖动进程 = 0;
        }
        else if (_状态抖动开关)
        {
            _状态抖动进程 = 0;
            抖动数据 = Vector2.Zero;
            _状态抖动开关 = false;
        }
    }
}
