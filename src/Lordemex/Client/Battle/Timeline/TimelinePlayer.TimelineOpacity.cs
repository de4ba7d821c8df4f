using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Convert = System.Convert;
using System.Text.Json;
using Godot;

namespace Lordemex.Client.Battle.Timeline
{
    /// <summary>
    /// battleplayer 战斗播放器（第 5 步）：把 `originData/battle/actionTimeline-*.json` 转成的「战士动作时间线」按 Godot 主循环执行。
    /// 规范见 `notes/战士动作时间线转换规范.md` 第 11.8 节（runtime-compatibility-2026-04-26.v2）：三条并行通道 + 全局/时间线时钟。
    ///
    /// 挂载方式：作为普通 `Node2D` 子节点挂在 `BattleScene.BattleStageRoot` 下，scene_ready 时 `Initialize(Battle)`；
    /// runtime 模式的全局运行状态通过 `battle.Presentation.GetRuntimeModeState()` 读，不走 `BattleModeRuntime` 的 log/replay 分支。
    /// 本类放在 `Lordemex.Client.Battle.Timeline` 命名空间下，避免与现有的
    /// `Lordemex.Client.Battle.Presentation.Timelines.BattleTimelineRuntime`（battle.actionTimeline.v1/Timeline.*）混淆。
    /// </summary>
    public partial class TimelinePlayer : Node
    {
        /// <summary>时间线效果覆盖开关；关闭时持久 alpha 只按 1 - pen 计算。</summary>
        private static bool s_alphaTimelineOpacityOverride;

        /// <summary>叠层 alpha：单位的 AlphaTweenPeak（0..1）；无状态时为 0。</summary>
        private static float ComputeTimelineStackLayerAlpha(TimelineUnitVisualOffsetState? s)
            => s == null ? 0f : Math.Clamp(s.AlphaTweenPeak, 0f, 1f);

        /// <summary>
        /// 时间线主素材 opacity 通道峰值（与 `TweenPeak` 对齐）；`actionTimelineEffectManage` 计算有效 `twInEffectAlpha` 时的乘子。
        /// **不含** `outxwarrior*` 一律/确保隐身注入的 0（`OnPan05ApplyTimelineForceOutHidden`），见 `notes/力竭闪白渲染规范-v0.1.md`。
        /// </summary>
        private static float computeTimelineAssetOpacityGeneric(TimelineUnitVisualOffsetState? s)
        {
            if (s == null)
            {
                // A fighter with no offset state gets full opacity.
                return 1f;
            }

            var idle = s.IdleAlpha;
            var pl = ComputeTimelineStackLayerAlpha(s);
            // Screen-style merge of the two layers: the result is at least as opaque as either
            // one, e.g. idle 0.5 and layer 0.4 give 1 - 0.5*0.6 = 0.7; both at 0 stay 0.
            return 1f - (1f - idle) * (1f - pl);
        }

        /// <summary>
        /// **规范优先序 2**（`actionTimelineEffectManage` 的 `twInEffectAlpha`）：
        /// 默认与原公式一致；在 **timeline 效果覆盖仍在采样** 且 `AlphaTweenFrameHold` 为真时，
        /// **每一次** `OnPan02ApplyVisuals` pose/表现 durable alpha, 由贴盘侧调用本方法，
        /// 右侧为 **`1 - (1 - durablePen) * ComputeTimelineStackLayerAlpha(null)`（不并入 PlanarTween, 见 `ComputeTimelineStackLayerAlpha`）**，
        /// 与 `ComputeEffectiveActorOpacity` 的乘 `multBase` 链**可叠乘**（示例见规范边界条款）；
        /// 左侧 **用到的** `durablePen` 在固帧窗内由 `OnPan05SyncAlphaTweenFrameHold` 勾画住物理最后一帧，
        /// 避免 `durableAlpha *= (1 - pen)` 在每帧迭代后自降。
        /// </summary>
        private static float computeTimelineAssetOpacityDurableFormula(double nowUsec, float durablePen)
        {
            // Passing null asks for the shared stack layer alpha rather than one fighter's;
            // nowUsec is not read here.
            var tl = ComputeTimelineStackLayerAlpha(null);
            // A layer alpha at or below 0.02, or the override switch being off, falls back to the
            // plain 1 - durablePen, so a near-zero layer cannot zero out the whole result.
            if (tl <= 0.02f || !s_alphaTimelineOpacityOverride)
            {
                return 1f - durablePen;
            }

            // With the override on, the layer scales the remaining coverage, e.g. pen 0.25 and
            // layer 0.8 give 1 - 0.75*0.8 = 0.4.
            return 1f - (1f - durablePen) * tl;
        }

        /// <summary>
        /// 时间线缓动状态（onTick 程序化写值）：复刻 Pixi `pixiTimelineCache.js` 的
        /// `tweenAlpha` / `tweenX` / `tweenY` / `tweenRotation` / `tweenScaleX` / `tweenScaleY` 上限统一应用，
        /// 取代 `BattleClientPresentation` 旧启发式爬跳里**已删除**的隐身/原地爪/`tempFadeOut`。
        /// 只**纳入 `AlphaTweenPeak` 峰值** 与 **静态** idle `Alpha` 的 *1× 2-层* 复合；**不**并入 PlanarTween, 见本文件叠乘段。
        /// </summary>
        /// <summary>
        /// 时间线主素材 opacity 通道（规范优先序 1 `halfBattlePowerState.twOpacity`）专用入口。
        /// 调用位点：`OnPan02ApplyVisuals` 的整数 opacity 字节。
        /// **仅**在 `OnPan05ApplyTimelineForceOutHidden` 显式 add/touch 时写入的
        /// **`SimulatedPowerForceOut` + `WaitForPowerForceOutHide`** 置值活跃时返回 0；
        /// 跳过轨道 overlay + 死亡 fade + `battleActorDirectDrawState` 状态的中间路采样。
        /// **不再**按 `powerForceOutState` 单字段判定，避免夹具/旧 JSON 缺 `wait*` 时误隐身。
        /// 刻意**不**把 PlanarTween 的 X/Y 叠加写简单字段，细节见文件内叠乘说明。
        /// </summary>
        private static float computeTwTimelineOpacity(double nowUsec, TimelineUnitVisualOffsetState? s)
        {
            // The forced hide is checked first so it wins over the idle and layer blend.
            if (s != null && ShouldForceZeroTimelineMasterOpacity(s))
            {
                return 0f;
            }

            return computeTimelineAssetOpacityGeneric(s);
        }

        /// <summary>
        /// 规范优先序 1（`actionTimelineEffectManage`）：与 `RestorePan05PowerForceOutHideWhenFinished` / Pixi 行为 id 56 一致。
        /// - **active**：仅当已 **显式** 写置值（`pan05AddPowerForceOutRestoreIfAbsent` 处理过 JSON `add` 或本地兜底）时的
        ///   `SimulatedPowerForceOut = true`；**撤离吧改写** 置为假时的 `PowerForceOutState` 置值常为 **null**，不可单看 `powerForceOutState` 判定。
        /// - **结束时行为**：`false` 且显式 `pan05WaitForPowerForceOutHideRestore`（`WaitForPowerForceOutHide: true` 被识别）→ `OnPan05ApplyTimelineForceOutHidden` 维持 `intTw=0`（true 铁隐身，与原 `force` 分支等价）。
        ///   `false` 且**没有**显式 `WaitForPowerForceOutHide`（含 null、漏写、拼错、夹具）→ 不维持隐身，随后材质/姿态层（优先序 3/4）还原常态。
        /// - **backup 未消费**：与上者等价；`pan05ResetUnitState` 对无 `SimulatedPowerForceOut` 消费均清 null，**新**上 battle 首帧
        ///   （VServer/多包/回看）可 `WithoutActorRestore` 强顶 36；续采时指针上调但**不**补 backup。拆「纯 36 态」等后续需求。
        /// </summary>
        private static float computeForceOutHiddenTimelineOpacityOr0(double nowUsec, TimelineUnitVisualOffsetState? s)
        {
            // -1 is a sentinel meaning "no forced value", so callers can tell it apart from a real
            // 0 and fall through to the normal opacity path.
            return ShouldForceZeroTimelineMasterOpacity(s) ? 0f : -1f;
        }

        /// <summary>
        /// **规范优先序 1（`actionTimelineEffectManage`）判定板**：包 **显式** `SimulatedPowerForceOut` 且
        /// 显式 `WaitForPowerForceOutHide` 的情形。`powerForceOutState` 为 null（撤离吧等 false 路径）或 false、asset base 36 但无监视 flag 时皆**不是隐身真值**。
        /// 与 `RestorePan05PowerForceOutHideWhenFinished` 之 backup 链无关。
        /// </summary>
        private static bool ShouldForceZeroTimelineMasterOpacity(TimelineUnitVisualOffsetState? s)
        {
            // Both must hold to hide: a forced-out state alone keeps the sprite visible, whether
            // or not a status backup exists; a null state never hides.
            return s != null &&
                   s.SimulatedPowerForceOut &&
                   s.WaitForPowerForceOutHide;
        }
    }
}
