/*
 * Drives a battle unit's per-frame motions, each gated by its own flag: advance, return, protect,
 * knockback, knock-up, dodge and self-destruct blinking. Advance and return step toward 移动坐标 at
 * 移动速度 × 25 pixels per second scaled by _currentDelta, while protect, knockback, knock-up and
 * dodge move fixed amounts per call. Handlers that finish clear their flag and unregister their
 * Lifecycles entry; knockback with 死亡参数 1 hands off to knock-up by setting 击飞开关. The same entity
 * also lays out its head title and name labels, handles hover colour and tooltip, draws the
 * selection flash in _Draw, and plays official actions.
 */
using System;
using Godot;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Client.Battle;

/// <summary>
/// 战斗单位实体 —— 逐帧移动 / 返回 / 保护 / 击退 / 击飞 / 躲避 / 自爆表现，
/// 以及头顶称谓与名字布局、悬停高亮、提示框与官方动作播放。
/// </summary>
public partial class BattleUnitEntity : Node2D
{
    // ============================================================
    // 移动事件
    // -- 把当前位置按 移动速度 逐帧步长趋近 移动坐标
    // ============================================================
    private void 移动事件()
    {
        // With sub-class 14 and no protect move in progress, the unit only turns toward the target
        // and the move ends at once.
        if (WeaponSubClass == 14 && !保护开关)
        {
            int 走跳方向 = 单位方向(Position, 移动坐标);
            方向 = 走跳方向;
            换方向(方向);
            移动开关 = false;
            Lifecycles.Unregister("movement");
            ClientDiag.V($"[BattleUnitEntity·移动事件·弓弩跳走] #{UnitNumber}({UnitName}) " +
                $"WeaponSubClass=14 · 0 上前 · 仅旋方向={方向} · 沿千界 战斗单位类.lua:1399-1406 · " +
                $"Lifecycle 'movement' Unregister");
            return;
        }
        // When 动作 is not "跑去", the action is reset, the "跑去" frame rate is set to 0.04 and the
        // unit faces 初始方向.
        if (动作 != "跑去")
        {
            换动作("");
            _model?.置帧率("跑去", 0.04f);
            方向 = 初始方向;
            换方向(方向);
            ClientDiag.V($"[BattleUnitEntity·移动事件·Q4·切'跑去'] #{UnitNumber} " +
                $"方向={方向}(沿 PM Q4 拍 去时保持初始方向 · IsEnemy={IsEnemy} · 初始方向={初始方向}) · 帧率=0.04");
        }
        _移动经过秒 += _currentDelta;
        // Example: 移动速度 8 gives 200 px/s; at a delta of 0.016 s the step is 3.2 px.
        float 速度像素秒 = 移动速度 * 25f;
        float 距离 = Position.DistanceTo(移动坐标);
        float 本帧步长 = 速度像素秒 * (float)_currentDelta;
        bool 本帧会抵达 = 本帧步长 >= 距离;
        // When this frame's step would reach or pass the target, the position is not stepped; it
        // is snapped below, which avoids overshooting past the target.
        if (!本帧会抵达)
        {
            Vector2 方向单位 = (移动坐标 - Position).Normalized();
            Position = Position + 方向单位 * 本帧步长;
        }
        float 剩余距离 = 本帧会抵达 ? 0f : Position.DistanceTo(移动坐标);
        if (MovementPrintAllowed())
        {
            ClientDiag.V($"[BattleUnitEntity·移动事件·帧] #{UnitNumber}({UnitName}) " +
                $"cur=({Position.X:F0},{Position.Y:F0}) " +
                $"速度={速度像素秒:F0}px/s 步长={本帧步长:F1}px distBefore={距离:F0} willReach={本帧会抵达} " +
                $"累={_移动经过秒:F3}s → target=({移动坐标.X:F0},{移动坐标.Y:F0}) 余={剩余距离:F0}px");
        }
        // The unit also counts as arrived when within BATTLE_TITLE_LINE_GAP pixels, the same
        // constant the head-label layout uses for spacing.
        if (本帧会抵达 || 剩余距离 <= BATTLE_TITLE_LINE_GAP)
        {
            Position = 移动坐标;
            // 到位：方向换回初始方向，移动开关 = false。
            方向 = 初始方向;
            换方向(方向);
            移动开关 = false;
            Lifecycles.Unregister("movement");
            ClientDiag.V($"[BattleUnitEntity·移动事件·到位] #{UnitNumber} " +
                $"方向={方向}(强制初始方向) 移动开关=false " +
                $"willReach={本帧会抵达} 步长={本帧步长:F1}px " +
                $"总耗={_移动经过秒:F3}s @ ({Position.X:F0},{Position.Y:F0}) · " +
                $"沿千界 速度真核(BUG 4)+防越界横跳(2026-06-12) · Lifecycle 'movement' Unregister");
        }
    }

    // ============================================================
    // 返回事件
    // -- 逐帧步进回 移动坐标，到位后归 HomePosition 并切回待战
    // ============================================================
    private void 返回事件()
    {
        // With sub-class 14 and no protect move in progress, the unit skips the walk back and
        // snaps straight to HomePosition.
        if (WeaponSubClass == 14 && !保护开关)
        {
            返回开关 = false;
            击退开关 = false;
            换动作("");
            换方向(初始方向);
            Position = HomePosition;
            Lifecycles.Unregister("return");
            ClientDiag.V($"[BattleUnitEntity·返回事件·弓弩跳走] #{UnitNumber}({UnitName}) " +
                $"WeaponSubClass=14 · 0 走返回 · 直接切'待战'+归位 · 沿 PM OPT-3 + 千界 1399-1406 · " +
                $"Lifecycle 'return' Unregister");
            return;
        }
        if (动作 != "返回")
        {
            换动作("");
            // 返回时按 IsEnemy 翻转方向（己方 0 / 敌方 2）。
            int 返回方向 = IsEnemy ? 2 : 0;
            方向 = 返回方向;
            换方向(返回方向);
            ClientDiag.V($"[BattleUnitEntity·返回事件·Q4·切'返回'] #{UnitNumber} " +
                $"方向={返回方向}(沿 PM Q4 拍 返回方向相反 · IsEnemy={IsEnemy} · 初始方向={初始方向})");
        }
        _移动经过秒 += _currentDelta;
        float 速度像素秒 = 移动速度 * 25f;
        float 距离 = Position.DistanceTo(移动坐标);
        float 本帧步长 = 速度像素秒 * (float)_currentDelta;
        bool 本帧会抵达 = 本帧步长 >= 距离;
        if (!本帧会抵达)
        {
            Vector2 方向单位 = (移动坐标 - Position).Normalized();
            Position = Position + 方向单位 * 本帧步长;
        }
        float 剩余距离 = 本帧会抵达 ? 0f : Position.DistanceTo(移动坐标);
        if (MovementPrintAllowed())
        {
            ClientDiag.V($"[BattleUnitEntity·返回事件·帧] #{UnitNumber}({UnitName}) " +
                $"cur=({Position.X:F0},{Position.Y:F0}) " +
                $"速度={速度像素秒:F0}px/s 步长={本帧步长:F1}px distBefore={距离:F0} willReach={本帧会抵达} " +
                $"累={_移动经过秒:F3}s → Home=({移动坐标.X:F0},{移动坐标.Y:F0}) 余={剩余距离:F0}px");
        }
        // Arrival uses a 20 px tolerance. The unit then snaps to HomePosition rather than 移动坐标,
        // restores the "攻击" and "暴击" frame rates to 0.11, and also clears 击退开关.
        if (本帧会抵达 || 剩余距离 <= 20f)
        {
            _model?.置帧率("攻击", 0.11f);
            _model?.置帧率("暴击", 0.11f);
            返回开关 = false;
            击退开关 = false;
            换动作("");
            换方向(初始方向);
            Position = HomePosition;
            Lifecycles.Unregister("return");
            ClientDiag.V($"[BattleUnitEntity·返回事件·到位] #{UnitNumber} " +
                $"返回开关=false 切'待战' 总耗={_移动经过秒:F3}s @ Home({HomePosition.X:F0},{HomePosition.Y:F0}) · " +
                $"沿千界 速度真核(BUG 4) · Lifecycle 'return' Unregister");
        }
    }

    /// <summary>
    /// 保护：被保护方前的肉盾移动。设保护开关=true + 保护移动速度=步长（缺省 10）+ 目标坐标，
    /// 需要时切到 animAction；随后由 保护事件 逐帧步进。
    /// </summary>
    public void 开启保护(Vector2 dest, int 步长, string animAction)
    {
        // A step of 0 or less falls back to 10 px per call. The move itself is driven by 保护事件.
        保护开关 = true;
        保护移动速度 = 步长 > 0 ? 步长 : 10f;  // 缺省 10px/帧
        移动坐标 = dest;
        if (!string.IsNullOrEmpty(animAction) && 动作 != animAction)
        {
            换动作(animAction);
        }
        ClientDiag.V($"[BattleUnitEntity·开启保护] #{UnitNumber}({UnitName}) " +
            $"dest=({dest.X:F0},{dest.Y:F0}) 步长={保护移动速度} action='{(string.IsNullOrEmpty(animAction) ? "<沿当前>" : animAction)}' · " +
            $"沿千界 战斗类.lua:907-910 + 战斗单位类.lua:1460-1475");
    }

    /// <summary>
    /// 保护事件：保护移动专属逐帧路径。
    /// 距离 ≥ 20px = 单位向量 × 保护移动速度 + Position，并朝向目标；距离 &lt; 20px = 保护开关=false 收尾。
    /// </summary>
    private void 保护事件()
    {
        Vector2 当前 = Position;
        float 距离 = 当前.DistanceTo(移动坐标);
        if (MovementPrintAllowed())
        {
            ClientDiag.V($"[BattleUnitEntity·保护事件·帧] #{UnitNumber}({UnitName}) " +
                $"cur=({当前.X:F0},{当前.Y:F0}) → target=({移动坐标.X:F0},{移动坐标.Y:F0}) 余={距离:F0}px");
        }
        // Moves a fixed 保护移动速度 pixels per call, not scaled by delta. Example: distance 55 at speed
        // 10 goes 45, 35, 25, 15 and then stops, with no snap, so the unit can end up to 20 px
        // short of the target.
        if (距离 >= 20f)
        {
            Vector2 方向单位 = (移动坐标 - 当前).Normalized();
            Position = 当前 + 方向单位 * 保护移动速度;
            方向 = 单位方向(当前, 移动坐标);
            换方向(方向);
            return;
        }
        // 到位收尾（保护开关=false + 移动开关=false + 移动坐标=Vector2.Zero）
        保护开关 = false;
        移动开关 = false;
        // 移动坐标 is zeroed on finish, so a later advance or return must set a new target.
        移动坐标 = Vector2.Zero;
        ClientDiag.V($"[BattleUnitEntity·保护事件·到位] #{UnitNumber} " +
            $"保护开关=false @ ({Position.X:F0},{Position.Y:F0}) · 沿千界 战斗单位类.lua:1471-1473");
    }

    // ============================================================
    // 击退处理
    // -- 偏移类型 1 去程（等待帧内 0.1 步进，之后按 击退速度系数 加速）/ 2 回程线性减速；
    //    死亡参数==1 去程末转击飞
    // ============================================================
    private void 击退处理()
    {
        if (MovementPrintAllowed())
        {
            ClientDiag.V($"[BattleUnitEntity·击退处理·帧·G1] #{UnitNumber}({UnitName}) " +
                $"cur=({Position.X:F0},{Position.Y:F0}) 偏移类型={_偏移类型} 计时器={击退计时器} " +
                $"附加=({附加.X:F1},{附加.Y:F1}) 死亡参数={死亡参数}");
        }
        // Phase 1 moves 附加 out toward 击退目的地: each step is 0.1 px until 击退等待帧数 frames have passed,
        // then 击退速度系数 × the frame counter. Example: a coefficient of 0.5 at frame 10 gives 5 px.
        if (_偏移类型 == 1)
        {
            击退计时器 += 1;
            float 步进 = 击退计时器 < 击退等待帧数
                ? 0.1f
                : 击退速度系数 * 击退计时器;
            附加 = 附加.MoveToward(击退目的地, 步进);
            // In spin mode the body stays at 击退坐标 and only turns; the offset still advances so the
            // phase timing is unchanged.
            if (_香蕉转圈)
            {
                Position = 击退坐标;
                香蕉转圈切向();
            }
            else
            {
                Position = 击退坐标 + 附加;
            }
            // The destination counts as reached once it is within one step.
            if (附加.DistanceTo(击退目的地) <= 步进)
            {
                if (死亡参数 == 1)
                {
                    // 目的地定格后转入击飞：清击退态、启击飞开关并注销当前击退生命周期，
                    // 从下一帧起由击飞处理推进。
                    附加 = 击退目的地;
                    // The offset is pinned to the destination first, so the knock-up starts from
                    // the exact end of the outward path.
                    Position = 击退坐标 + 附加;
                    _偏移类型 = 0;
                    击退开关 = false;
                    撞击次数 = 0;
                    击飞开关 = true;
                    Lifecycles.Unregister(_currentKnockbackLifecycleId);
                    ClientDiag.V($"[BattleUnitEntity·死亡参数=1·启击飞·G1] #{UnitNumber}({UnitName}) " +
                        $"去程末=({Position.X:F0},{Position.Y:F0}) " +
                        $"速度=({速度.X:F1},{速度.Y:F1}) max={_maxCollisions} · 线性加速去程→击飞 · PM");
                    return;
                }
                _偏移类型 = 2;
            }
        }
        else if (_偏移类型 == 2)
        {
            击退计时器 += 1;
            // The counter is not reset between phases, so phase 2 continues from phase 1's frame
            // count; at frame 20 the step is 2 px.
            float 减速 = 0.1f * 击退计时器;
            附加 = 附加.MoveToward(Vector2.Zero, 减速);
            if (_香蕉转圈)
            {
                Position = 击退坐标;
                香蕉转圈切向();
            }
            else
            {
                Position = 击退坐标 + 附加;
            }
            // Once the offset is within one step of zero, it is zeroed and the unit is placed
            // exactly on 击退坐标.
            if (附加.Length() <= 减速)
            {
                附加 = Vector2.Zero;
                Position = 击退坐标;
                if (_香蕉转圈)
                {
                    _香蕉转圈 = false;
                    _model?.SetDirection(_香蕉转圈起始方向);
                    动作 = "待战";
                    换动作("");
                    ClientDiag.V($"[BattleUnitEntity·香蕉转圈·完] #{UnitNumber}({UnitName}) " +
                        $"复原方向={_香蕉转圈起始方向}+待战·同击退回完点 lifecycle='{_currentKnockbackLifecycleId}'");
                }
                _偏移类型 = 0;
                击退开关 = false;
                Lifecycles.Unregister(_currentKnockbackLifecycleId);
                ClientDiag.V($"[BattleUnitEntity·T19v2·击退回完·Unregister] #{UnitNumber}({UnitName}) " +
                    $"lifecycle='{_currentKnockbackLifecycleId}' · PM 2026-05-21 方案 2");
                // 先关物理抖动，再处理倒地 / 待战。
                if (物理抖动开关)
                {
                    关物理抖动();
                    ClientDiag.V($"[BattleUnitEntity·T19v2·击退完·兼容期·关物理抖动] " +
                        $"#{UnitNumber}({UnitName})");
                }
                // 死亡参数 2 leaves the unit down and stops its updates. Otherwise a unit still in
                // "挨打" returns to "待战" only when 死亡参数 is 0.
                if (死亡参数 == 2)
                {
                    倒地开关 = true;
                    停止更新 = true;
                    ClientDiag.V($"[BattleUnitEntity·件A·死亡参数=2·倒地] #{UnitNumber}({UnitName}) " +
                        $"倒地开关=true 停止更新=true(沿千界 L1115-1130)· " +
                        $"0 调死亡处理 0 client 算 0 client 调音 · " +
                        $"沿 receipt SwitchAction(死亡)+PlaySfx(death) 已演");
                }
                else if (动作 == "挨打")
                {
                    // 服务端已判死（倒地/击飞）时保持挨打静帧交给死亡视觉，否则切回待战。
                    if (死亡参数 != 0)
                    {
                        ClientDiag.V($"[FREEZE-DIAG·挨打卡帧·SKIP_DEAD] #{UnitNumber}({UnitName}) " +
                            $"死亡参数={死亡参数}(服务端判死·2倒地/1击飞)·保持挨打静帧·等死亡视觉接管");
                    }
                    else
                    {
                        动作 = "待战";
                        换动作("");
                        ClientDiag.V($"[FREEZE-DIAG·挨打卡帧·击退完切待战] #{UnitNumber}({UnitName}) 气血={气血} · 挨打→待战 OK(走击退回完路径)");
                    }
                }
            }
        }
    }

    // ============================================================
    // 躲避事件
    // -- 躲避类型 1 → 外移至离 Home ≥ 停止躲避；
    //    躲避类型 2 → 回移至离 Home ≤ 5 → 归 Home + 躲避开关=false
    // ============================================================
    private void 躲避事件()
    {
        if (躲避类型 == 1)
        {
            // Each call moves 躲避坐标 pixels along both axes, so with 躲避坐标 3 the unit moves about
            // 4.24 px diagonally. Phase 1 moves out until at least 停止躲避 from HomePosition, and
            // phase 2 moves back.
            Position += new Vector2(躲避坐标, 躲避坐标);
            if (Position.DistanceTo(HomePosition) >= 停止躲避)
            {
                躲避类型 = 2;
            }
        }
        else if (躲避类型 == 2)
        {
            Position -= new Vector2(躲避坐标, 躲避坐标);
            // The return finishes within 5 px of HomePosition, then snaps home and clears the
            // dodge, bleed and knockback flags.
            if (Position.DistanceTo(HomePosition) <= 5f)
            {
                Position = HomePosition;
                躲避类型 = 0;
                躲避开关 = false;
                掉血开关 = false;
                击退开关 = false;
            }
        }
    }

    // ============================================================
    // 自爆闪烁事件
    // ============================================================
    /// <summary>
    /// 配置自爆闪烁参数 + 启计时；非正值沿用当前设置。
    /// </summary>
    public void 配置自爆(float 闪烁间隔, float 持续)
    {
        // Values of 0 or less keep the previous interval or duration. The timers and visibility
        // are reset every time.
        if (闪烁间隔 > 0f) _自爆闪烁间隔 = 闪烁间隔;
        if (持续 > 0f) _自爆持续 = 持续;
        _自爆开关 = true;
        _自爆计时 = 0f;
        _上次闪烁切 = 0f;
        _闪烁可见 = true;
        ClientDiag.V($"[BattleUnitEntity·配置自爆·启] #{UnitNumber} " +
            $"闪烁间隔={_自爆闪烁间隔} 持续={_自爆持续} · _自爆开关=true · 沿 receipt 真值演 · 0 entity 内死亡 type 判");
    }

    /// <summary>
    /// 自爆处理：每个闪烁间隔切 alpha 1↔0；到达持续时间后透明并隐藏。
    /// </summary>
    private void 自爆处理(float delta)
    {
        if (!_自爆开关) return;
        _自爆计时 += delta;
        // Alpha toggles between 1 and 0 once per interval. Example: interval 0.1 s and duration 1
        // s give about ten toggles before the unit is hidden.
        if (_自爆计时 - _上次闪烁切 >= _自爆闪烁间隔)
        {
            _上次闪烁切 = _自爆计时;
            _闪烁可见 = !_闪烁可见;
            Modulate = new Color(ClassicColorRules.WHITE, _闪烁可见 ? 1f : 0f);
        }
        if (_自爆计时 >= _自爆持续)
        {
            _自爆开关 = false;
            Modulate = new Color(ClassicColorRules.WHITE, 0f);
            ClientDiag.V($"[BattleUnitEntity·自爆处理·销毁] #{UnitNumber} 计时={_自爆计时:F2}s ≥ 持续={_自爆持续:F2}s · 隐藏");
            Visible = false;
        }
    }

    /// <summary>
    /// 召还 / 替换旧宠离场：闪动 3 次后透明隐藏，完成后回调 onDone。
    /// </summary>
    public void 闪动消失(Action onDone = null)
    {
        // Three dips of the unit's alpha to 物理抖动起始延迟 and back, at 0.12 s each, take 0.72 s. The
        // unit is then hidden and onDone runs.
        Tween tw = CreateTween();
        for (int i = 0; i < 3; i++)
        {
            tw.TweenProperty(this, "modulate:a", 物理抖动起始延迟, 0.12f);
            tw.TweenProperty(this, "modulate:a", 1.0, 0.12f);
        }
        tw.TweenCallback(Callable.From(() =>
        {
            Modulate = new Color(ClassicColorRules.WHITE, 0f);
            Visible = false;
            ClientDiag.V($"[BattleUnitEntity·闪动消失] #{UnitNumber}({UnitName}) 闪动3次后隐(召还/替换旧宠离场·PM 规格#1)");
            onDone?.Invoke();
        }));
    }

    /// <summary>
    /// 新召唤进场显现：带闪现时在原位播放闪现特效，否则直接显现。
    /// </summary>
    public void 闪现出现(bool 带闪现 = true)
    {
        // Opacity is forced to full, so a unit hidden by a blink-out or self-destruct becomes
        // visible again.
        SceneTree tree = GetTree();
        Visible = true;
        Modulate = new Color(ClassicColorRules.WHITE, 1f);
        if (带闪现)
        {
            PlayBlinkFx(tree, GlobalPosition, true);
        }
        ClientDiag.V($"[BattleUnitEntity·闪现出现] #{UnitNumber}({UnitName}) {(带闪现 ? "原位闪现入场(玩家宠)" : "直接显现入场(召唤怪·吊游607无flash)")}");
    }

    // ============================================================
    // 击飞处理
    // ============================================================
    /// <summary>每帧累速 + 每 0.005 秒 切方向 3..0 + 撞屏边反弹 + 撞击 ≥ max 终止并隐藏。</summary>
    private void 击飞处理()
    {
        // Velocity is added once per call without delta scaling. The facing cycles 3, 2, 1, 0, 3
        // each time at least 0.005 s of wall-clock time has passed; a baseline below 0 is set on
        // the first call.
        Position += 速度;
        double 现 = Godot.Time.GetUnixTimeFromSystem();
        if (_击飞计时基准 < 0) _击飞计时基准 = 现;
        if (现 - _击飞计时基准 >= 0.005)
        {
            方向 -= 1;
            if (方向 < 0) 方向 = 3;
            _击飞计时基准 = 现;
            换方向(方向);
        }
        Vector2 视口尺寸 = GetViewportRect().Size;
        // Each edge within 10 px of the viewport flips that velocity axis and counts a collision,
        // so a corner hit counts twice.
        if (Position.X < 10f) { 速度 = new Vector2(-速度.X, 速度.Y); 撞击次数++; }
        if (Position.Y < 10f) { 速度 = new Vector2(速度.X, -速度.Y); 撞击次数++; }
        if (Position.X > 视口尺寸.X - 10f) { 速度 = new Vector2(-速度.X, 速度.Y); 撞击次数++; }
        if (Position.Y > 视口尺寸.Y - 10f) { 速度 = new Vector2(速度.X, -速度.Y); 撞击次数++; }
        // Reaching _maxCollisions hides the unit and resets the timing baseline to -1 so the next
        // knock-up starts fresh.
        if (撞击次数 >= _maxCollisions)
        {
            // 撞击 ≥ max：终止击飞并隐藏。
            击飞开关 = false;
            是否显示 = false;
            Visible = false;
            _击飞计时基准 = -1.0;
            // 击飞出场即受击反馈结束，关闭物理抖动。
            if (物理抖动开关)
            {
                关物理抖动();
                ClientDiag.V($"[BattleUnitEntity·击飞出场·关法术受击抖动] #{UnitNumber}({UnitName}) " +
                    $"撞击>=max 出场 → 关随机震动(受击反馈生命周期结束)");
            }
            ClientDiag.V($"[BattleUnitEntity·击飞处理·终止] #{UnitNumber} " +
                $"撞击次数={撞击次数} >= maxCollisions={_maxCollisions}(沿 receipt 真值)沿千界 L1172-1175");
            // Exceptions from unregistering are swallowed, so the unit is still hidden even if the
            // unregister call throws.
            try { Lifecycles.Unregister(_currentKnockbackLifecycleId); } catch { }
        }
    }

    /// <summary>
    /// 自爆消失：模型 alpha 闪烁 0.1s 每侧 ×3 后隐藏。
    /// </summary>
    public void 自爆消失()
    {
        // Blinks only the model, not the whole node: 3 × (0.1 s down + 0.1 s up) is 0.6 s, and
        // then the unit is hidden.
        if (_model == null) return;
        Tween tw = CreateTween();
        for (int i = 0; i < 3; i++)
        {
            tw.TweenProperty(_model, "modulate:a", 0f, 0.1f);
            tw.TweenProperty(_model, "modulate:a", 1.0, 0.1f);
        }
        tw.TweenCallback(Callable.From(() =>
        {
            是否显示 = false;
            Visible = false;
        }));
    }

    // ============================================================
    // 攻击帧 / 音效
    // ============================================================
    private static (int, float, int, bool) 取攻击帧(string modelKey)
    {
        return BattleUnitConfigRegistry.ResolveAttackFrame(modelKey);
    }

    /// <summary>这些模型的普攻音效取「暴击」，其余取「攻击」。</summary>
    public static string 取无修改音效(string 模型)
    {
        // These models use the "暴击" sound for a normal attack; every other model uses "攻击".
        if (模型 == "超级泡泡" || 模型 == "超级玉兔" || 模型 == "超级海豚" || 模型 == "超级灵狐" ||
            模型 == "超级神兔" || 模型 == "蚩尤" || 模型 == "进阶蚩尤" || 模型 == "小毛头" ||
            模型 == "小仙灵" || 模型 == "进阶小毛头" || 模型 == "进阶小仙灵")
        {
            return "暴击";
        }
        return "攻击";
    }

    // ============================================================
    // 点选 / 激活闪光
    // ============================================================
    public bool HitTest(Vector2 worldPos)
    {
        // The hit circle is centred 35 px above the unit origin with radius CIRCLE_R, the same
        // circle that _Draw flashes.
        Vector2 圆心 = GlobalPosition + new Vector2(0f, -35f);
        return worldPos.DistanceTo(圆心) <= CIRCLE_R;
    }

    public void SetActive(bool active)
    {
        // Any running flash is killed first, so toggling never stacks two tweens.
        _flashTween?.Kill();
        if (active)
        {
            // SetLoops(0) repeats the tween endlessly: _flashAlpha rises from 0 to 1.5 over 0.5 s
            // and falls back over 0.5 s.
            _flashTween = CreateTween().SetLoops(0);
            _flashTween.TweenMethod(Callable.From<float>(alpha =>
            {
                _flashAlpha = alpha;
                QueueRedraw();
            }), 0f, 1.5f, 0.5);
            _flashTween.TweenMethod(Callable.From<float>(alpha =>
            {
                _flashAlpha = alpha;
                QueueRedraw();
            }), 1.5f, 0f, 0.5);
            return;
        }
        // Turning the flash off clears the circle and resets the model's tint to white.
        _flashAlpha = 0f;
        if (_model != null)
        {
            _model.Modulate = ClassicColorRules.WHITE;
        }
        QueueRedraw();
    }

    // ============================================================
    // 头顶称谓 / 名字
    // ============================================================
    public void SetBattleTitle(string title)
    {
        _battleTitle = CharacterEntity.NormalizeOfficialTitleMarkup(title);
        // With no name label and the node outside the tree, only the title text is stored for
        // later.
        if (_nameLabel == null && !IsInsideTree()) return;
        bool 有称谓 = !string.IsNullOrEmpty(_battleTitle);
        // The title label is created lazily, and only when there is a title to show.
        if (有称谓 && _titleLabel == null)
        {
            _titleLabel = CharacterEntity.MakeHeadRich(16, ClassicColorRules.OFFICIAL_LABEL_TITLE);
            _titleLabel.Name = "TitleLabel";
            AddChild(_titleLabel);
        }
        if (_titleLabel != null)
        {
            _titleLabel.SetDefaultColor(ClassicColorRules.OFFICIAL_LABEL_TITLE);
            _titleLabel.SetText(_battleTitle);
            _titleLabel.Visible = 有称谓;
        }
        RefreshHeadLabelsLayout();
        ApplyNameLabelColor();
    }

    public void SetNameColorOverride(Color? color)
    {
        _nameColorOverride = color;
        ApplyNameLabelColor();
    }

    private void RefreshHeadLabelsLayout()
    {
        bool 显示称谓 = _titleLabel != null && _titleLabel.Visible && !string.IsNullOrEmpty(_battleTitle);
        bool 显示名字 = !string.IsNullOrEmpty(UnitName);
        float 称谓Y = 6f;
        // The name moves down by BATTLE_TITLE_LINE_GAP when a title is shown, and the slot label
        // sits BATTLE_SLOT_GAP_BELOW_NAME below the name.
        float 名字Y = 显示称谓 ? 6f + BATTLE_TITLE_LINE_GAP : 6f;
        float 站位Y = 名字Y + BATTLE_SLOT_GAP_BELOW_NAME;
        if (_titleLabel != null)
        {
            // Labels are centred by half their content width, rounded to whole pixels.
            _titleLabel.Position = new Vector2(Mathf.Round(-_titleLabel.ContentWidth / 2f), 称谓Y);
        }
        if (_nameLabel != null)
        {
            _nameLabel.Visible = 显示名字;
            _nameLabel.Position = new Vector2(Mathf.Round(-_nameLabel.ContentWidth / 2f), 名字Y);
        }
        if (_formationSlotLabel != null)
        {
            _formationSlotLabel.Position = new Vector2(-50f, 站位Y);
        }
    }

    private void ApplyNameLabelColor()
    {
        if (_nameLabel == null) return;
        // The hover focus colour overrides any custom name colour, except on hidden units.
        if (IsHovered && !IsHidden)
        {
            _nameLabel.SetColorOverride(ClassicColorRules.OFFICIAL_LABEL_FOCUS);
            return;
        }
        _nameLabel.SetColorOverride(_nameColorOverride);
    }

    public override void _Draw()
    {
        if (_flashAlpha > 0f)
        {
            // The flash alpha of 0 to 1.5 is scaled into 0 to 0.55; at 1.5 the circle alpha is
            // 0.55 × 255, rounded to 140.
            float 透明度 = Mathf.Clamp(_flashAlpha / 1.5f, 0f, 1f) * 0.55f;
            DrawCircle(new Vector2(0f, -35f), CIRCLE_R, OfficialKitAssets.Rgb(0xFFFFFF, Mathf.RoundToInt(透明度 * 255f)));
        }
    }

    // ============================================================
    // 悬停 / 提示框
    // ============================================================
    public void SetHovered(bool hovered)
    {
        // Hidden units can never be hovered.
        if (IsHidden) hovered = false;
        // Even when nothing changed, the name colour is reapplied, so an override set meanwhile
        // takes effect.
        if (IsHovered == hovered)
        {
            ApplyNameLabelColor();
            return;
        }
        IsHovered = hovered;
        ApplyNameLabelColor();
        QueueRedraw();
        if (!hovered)
        {
            TooltipManager.Instance?.HideTooltip();
        }
    }

    public void ShowTooltip()
    {
        if (TooltipManager.Instance == null) return;
        // Anchors to the blood bar when present, otherwise to the unit. A missing bar shows HP and
        // MP as 100%.
        Vector2 锚点 = BloodBar?.GlobalPosition ?? GlobalPosition;
        Rect2 区域 = new Rect2(锚点 + new Vector2(-40f, 0f), new Vector2(80f, 20f));
        TooltipManager.Instance.Show(
            ItemTooltipFactory.Stats(
                new[] { UnitName, $"HP {(int)((BloodBar?.HpRatio ?? 1f) * 100f)}%", $"MP {(int)((BloodBar?.MpRatio ?? 1f) * 100f)}%" },
                new[] { ClassicColorRules.ACCENT_BD, ClassicColorRules.WHITE, ClassicColorRules.OUTLINE_DIM }),
            区域);
    }

    // ============================================================
    // 官方动作
    // ============================================================
    public void PlayOfficialAction(string action)
    {
        // Resets the movement flags so the new action plays visibly from the current direction.
        动作 = 规范动作名(action);
        动作复原 = false;
        停止更新 = false;
        是否显示 = true;
        攻击偏移 = Vector2.Zero;
        换方向(方向);
        _model.LoadAction(动作);
        GameLog.I($"[OfficialAction] unit={UnitNumber} action={动作} legacy_action_audio=false");
    }
}
