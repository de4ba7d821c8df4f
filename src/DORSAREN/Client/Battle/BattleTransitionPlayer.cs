/*
 * Draws full-screen black overlays on a high canvas layer that hide the scene before a battle and
 * uncover it afterwards, using one of seven animated effects. _Ready builds one root control, and
 * every play method uses it, so _Ready must run first. Each public entry point frees the root's
 * children, adds fresh ColorRects, tweens them for half a second and awaits the tween's Finished
 * signal. A cover leaves its black nodes in place, and the reveal that follows clears them before
 * drawing its own fully covered starting state. CoverInstant blacks the screen in the same call,
 * with no await.
 */
using System;
using System.Threading.Tasks;
using Godot;

namespace DORSAREN.Client.Battle
{
    /// <summary>
    /// 战斗转场 7 类(Fade / 左右分割 / 上下分割 / 随机条 / 百叶窗 / 溶解 / 缩放)。
    /// 纵深层级:本身 CanvasLayer=100 · 最高层 · 盖在大地图+战斗界面之上(先黑屏再开战斗)。
    /// 本类只提供"播放接口":CoverInstant / PlayCoverAsync / PlayRevealAsync。
    /// </summary>
    public partial class BattleTransitionPlayer : CanvasLayer
    {
        /// <summary>
        /// PickRandom draws from every member, so a new member also needs a case in both switches;
        /// a value with no case falls through and plays no animation.
        /// </summary>
        public enum EffectType { Fade, SplitHorizontal, SplitVertical, RandomBars, Blinds, Dissolve, Zoom }
        /// <summary>
        /// Each cover or reveal lasts this long, so a cover followed by a reveal takes one second
        /// in total.
        /// </summary>
        private const float HALF_DURATION = 0.5f;
        /// <summary>
        /// Number of horizontal strips for RandomBars and Blinds; on a 720-pixel-high viewport each
        /// strip is 90 pixels.
        /// </summary>
        private const int BAR_COUNT = 8;

        private Control _root;
        private EffectType _effect;
        /// <summary>
        /// Shared by all instances; it feeds PickRandom and the per-bar delays in RandomBars.
        /// </summary>
        private static readonly Random _rand = new Random();

        // Dissolve shader(canvas_item · 160×90 网格 · hash 采样)
        private static Shader _dissolveShader;
        /// <summary>
        /// Built lazily and shared by all instances. The shader splits UV into 160×90 cells and
        /// gives each cell a pseudo-random n in [0,1). step(n, progress) turns a cell fully black
        /// once progress reaches n, so the black share grows with progress.
        /// </summary>
        private static Shader DissolveShader => _dissolveShader ??= new Shader
        {
            Code = "\nshader_type canvas_item;\nuniform float progress : hint_range(0.0, 1.0) = 0.0; // 0=全透明 1=全黑\nfloat hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }\nvoid fragment() {\n    float n = hash(floor(UV * vec2(160.0, 90.0)));\n    COLOR = vec4(0.0, 0.0, 0.0, step(n, progress));\n}"
        };

        public override void _Ready()
        {
            Layer = 100;
            _root = ClassicPanelTemplate.Node();
            _root.Name = "TransitionRoot";
            // With Stop and full-rect anchors, the root takes mouse input across the whole
            // viewport, so the scene underneath can't be clicked while this layer is shown.
            _root.MouseFilter = Control.MouseFilterEnum.Stop;
            _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            AddChild(_root);
        }

        /// <summary>
        /// 随机选取一种转场特效。
        /// </summary>
        public static EffectType PickRandom()
        {
            EffectType[] kinds = (EffectType[])Enum.GetValues(typeof(BattleTransitionPlayer.EffectType));
            return kinds[_rand.Next(kinds.Length)];
        }

        public void CoverInstant()
        {
            // QueueFree only takes effect at the end of the frame, but the new rect is added after
            // the old children, so it draws above them meanwhile.
            ClearRoot();
            var rect = NewFullRect(ClassicColorRules.BLACK);
            _root.AddChild(rect);
            GameLog.D("[BattleTransitionPlayer·COVER-INSTANT] 瞬间全黑 · 同步盖大地图(0 await)");
        }

        public async Task PlayCoverAsync(EffectType effect)
        {
            _effect = effect;
            // Removes the previous cover's nodes so the effects don't stack.
            ClearRoot();
            GameLog.D($"[BattleTransitionPlayer·COVER·START] effect={effect} · dur={HALF_DURATION}s");
            switch (effect)
            {
                case EffectType.Fade: await Fade(0f, 1f); break;
                case EffectType.SplitHorizontal: await SplitHorizontal(true); break;
                case EffectType.SplitVertical: await SplitVertical(true); break;
                case EffectType.RandomBars: await RandomBars(true); break;
                case EffectType.Blinds: await Blinds(true); break;
                case EffectType.Dissolve: await Dissolve(true); break;
                case EffectType.Zoom: await Zoom(true); break;
            }
            GameLog.D($"[BattleTransitionPlayer·COVER·DONE] effect={effect}");
        }

        public async Task PlayRevealAsync(EffectType effect)
        {
            _effect = effect;
            ClearRoot();
            // Measures the whole reveal, including the awaited tween, for the timing log below.
            var swReveal = System.Diagnostics.Stopwatch.StartNew();
            GameLog.D($"[BattleTransitionPlayer·REVEAL·START] effect={effect} · dur={HALF_DURATION}s · ClearRoot 清 cover 残留");
            switch (effect)
            {
                case EffectType.Fade: await Fade(1f, 0f); break;
                case EffectType.SplitHorizontal: await SplitHorizontal(false); break;
                case EffectType.SplitVertical: await SplitVertical(false); break;
                case EffectType.RandomBars: await RandomBars(false); break;
                case EffectType.Blinds: await Blinds(false); break;
                case EffectType.Dissolve: await Dissolve(false); break;
                case EffectType.Zoom: await Zoom(false); break;
            }
            swReveal.Stop();
            GameLog.D($"[IC-PERF-MEASURE·转场动画] PlayReveal({effect}) 时长={swReveal.ElapsedMilliseconds}ms(进战斗加载嫌疑3 · 故意演出)");
            GameLog.D($"[BattleTransitionPlayer·REVEAL·DONE] effect={effect}");
        }

        private async Task Fade(float fromAlpha, float toAlpha)
        {
            // Keeps the palette's black RGB and only sets the starting alpha: 0 for cover, 1 for
            // reveal.
            var rect = NewFullRect(new Color(ClassicColorRules.BLACK.R, ClassicColorRules.BLACK.G, ClassicColorRules.BLACK.B, fromAlpha));
            _root.AddChild(rect);
            var tw = CreateTween();
            // "color:a" tweens only the alpha channel of the rect's color.
            tw.TweenProperty(rect, "color:a", toAlpha, HALF_DURATION);
            await ToSignal(tw, Tween.SignalName.Finished);
        }

        private async Task SplitHorizontal(bool cover)
        {
            // The size is read once per call, so the bars don't follow a resize during the
            // animation.
            var size = GetViewport().GetVisibleRect().Size;
            float halfH = size.Y / 2f;
            var top = NewRect(new Vector2(size.X, halfH), ClassicColorRules.BLACK);
            var bottom = NewRect(new Vector2(size.X, halfH), ClassicColorRules.BLACK);
            // On a 1080-pixel-high screen halfH is 540. On cover, top slides from y=-540 to 0 and
            // bottom from 1080 to 540, meeting in the middle. Reveal runs the same path backwards.
            if (cover)
            {
                top.Position = new Vector2(0f, -halfH);
                bottom.Position = new Vector2(0f, size.Y);
            }
            else
            {
                top.Position = Vector2.Zero;
                bottom.Position = new Vector2(0f, halfH);
            }
            _root.AddChild(top); _root.AddChild(bottom);
            // Parallel mode runs both moves together, and Finished fires only after both end.
            var tw = CreateTween().SetParallel(true);
            var topTarget = cover ? Vector2.Zero : new Vector2(0f, -halfH);
            var bottomTarget = cover ? new Vector2(0f, halfH) : new Vector2(0f, size.Y);
            tw.TweenProperty(top, "position", topTarget, HALF_DURATION);
            tw.TweenProperty(bottom, "position", bottomTarget, HALF_DURATION);
            await ToSignal(tw, Tween.SignalName.Finished);
        }

        private async Task SplitVertical(bool cover)
        {
            var size = GetViewport().GetVisibleRect().Size;
            float halfW = size.X / 2f;
            var left = NewRect(new Vector2(halfW, size.Y), ClassicColorRules.BLACK);
            var right = NewRect(new Vector2(halfW, size.Y), ClassicColorRules.BLACK);
            // Same as SplitHorizontal on the X axis: at 1920 wide, left slides from -960 to 0 and
            // right from 1920 to 960.
            if (cover)
            {
                left.Position = new Vector2(-halfW, 0f);
                right.Position = new Vector2(size.X, 0f);
            }
            else
            {
                left.Position = Vector2.Zero;
                right.Position = new Vector2(halfW, 0f);
            }
            _root.AddChild(left); _root.AddChild(right);
            var tw = CreateTween().SetParallel(true);
            var leftTarget = cover ? Vector2.Zero : new Vector2(-halfW, 0f);
            var rightTarget = cover ? new Vector2(halfW, 0f) : new Vector2(size.X, 0f);
            tw.TweenProperty(left, "position", leftTarget, HALF_DURATION);
            tw.TweenProperty(right, "position", rightTarget, HALF_DURATION);
            await ToSignal(tw, Tween.SignalName.Finished);
        }

        private async Task RandomBars(bool cover)
        {
            var size = GetViewport().GetVisibleRect().Size;
            float barH = size.Y / BAR_COUNT;
            var offsets = new float[BAR_COUNT];
            for (int i = 0; i < BAR_COUNT; i++)
            {
                // Each bar gets a start delay in [0, 0.2) seconds, so the strips fade at staggered
                // times.
                offsets[i] = (float)(_rand.NextDouble() * 0.2);
            }
            var tw = CreateTween().SetParallel(true);
            for (int i = 0; i < BAR_COUNT; i++)
            {
                var bar = NewRect(new Vector2(size.X, barH), ClassicColorRules.BLACK);
                bar.Position = new Vector2(0f, i * barH);
                float fromA = cover ? 0f : 1f;
                float toA = cover ? 1f : 0f;
                bar.Color = new Color(bar.Color.R, bar.Color.G, bar.Color.B, fromA);
                _root.AddChild(bar);
                // The fade is shortened by its delay, so every bar ends at exactly 0.5 s. For
                // example, an offset of 0.15 starts at 0.15 and fades over 0.35.
                tw.TweenProperty(bar, "color:a", toA, HALF_DURATION - offsets[i]).SetDelay(offsets[i]);
            }
            await ToSignal(tw, Tween.SignalName.Finished);
        }

        private async Task Blinds(bool cover)
        {
            var size = GetViewport().GetVisibleRect().Size;
            float barH = size.Y / BAR_COUNT;
            var tw = CreateTween().SetParallel(true);
            for (int i = 0; i < BAR_COUNT; i++)
            {
                // Cover bars start at zero height, centred in their slot. With barH 90, slot i=2
                // starts at y=225 and grows to y=180 with height 90. Reveal shrinks each bar back
                // to that centre line.
                var bar = NewRect(new Vector2(size.X, cover ? 0f : barH), ClassicColorRules.BLACK);
                float y = i * barH;
                bar.Position = new Vector2(0f, y + (cover ? barH / 2f : 0f));
                _root.AddChild(bar);
                var sizeTarget = cover ? new Vector2(size.X, barH) : new Vector2(size.X, 0f);
                var posTarget = cover ? new Vector2(0f, y) : new Vector2(0f, y + barH / 2f);
                tw.TweenProperty(bar, "size", sizeTarget, HALF_DURATION);
                // Size and position tween together, so the bar opens or closes symmetrically
                // around its centre.
                tw.TweenProperty(bar, "position", posTarget, HALF_DURATION);
            }
            await ToSignal(tw, Tween.SignalName.Finished);
        }

        private async Task Dissolve(bool cover)
        {
            // The shader writes COLOR itself, so this rect's white never shows; only the per-cell
            // alpha matters.
            var rect = NewFullRect(ClassicColorRules.WHITE);
            var mat = new ShaderMaterial { Shader = DissolveShader };
            // The start value matches the effect's opening state: 0 is transparent for cover, 1 is
            // fully black for reveal.
            mat.SetShaderParameter("progress", cover ? 0f : 1f);
            rect.Material = mat;
            _root.AddChild(rect);
            var tw = CreateTween();
            // "shader_parameter/progress" is the property path for tweening the uniform on the
            // material.
            tw.TweenProperty(mat, "shader_parameter/progress", cover ? 1f : 0f, HALF_DURATION);
            await ToSignal(tw, Tween.SignalName.Finished);
        }

        private async Task Zoom(bool cover)
        {
            var size = GetViewport().GetVisibleRect().Size;
            var rect = NewRect(size, ClassicColorRules.BLACK);
            rect.Position = Vector2.Zero;
            // Putting the pivot at the centre makes the rect grow from, or shrink toward, the
            // middle of the screen.
            rect.PivotOffset = size / 2f;
            rect.Scale = cover ? Vector2.Zero : Vector2.One;
            _root.AddChild(rect);
            var tw = CreateTween();
            // Ease Out makes the cover grow fast, then settle. Ease In makes the reveal shrink
            // slowly at first, then speed up.
            tw.SetEase(cover ? Tween.EaseType.Out : Tween.EaseType.In);
            tw.SetTrans(Tween.TransitionType.Quad);
            tw.TweenProperty(rect, "scale", cover ? Vector2.One : Vector2.Zero, HALF_DURATION);
            await ToSignal(tw, Tween.SignalName.Finished);
        }

        private ColorRect NewFullRect(Color color)
        {
            var r = ClassicPanelTemplate.ColorBox(color);
            // Each overlay rect also stops mouse input, so clicks are blocked even where it covers
            // the root.
            r.MouseFilter = Control.MouseFilterEnum.Stop;
            r.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            return r;
        }

        /// <summary>
        /// Uses no anchors, so Size and Position are plain pixels relative to the root's top-left
        /// corner.
        /// </summary>
        private ColorRect NewRect(Vector2 size, Color color)
        {
            var r = ClassicPanelTemplate.ColorBox(color);
            r.Size = size;
            r.MouseFilter = Control.MouseFilterEnum.Stop;
            return r;
        }

        private void ClearRoot()
        {
            foreach (var child in _root.GetChildren())
            {
                // Deletion is deferred to the end of the frame. On an empty root the loop does
                // nothing.
                child.QueueFree();
            }
        }
    }
}
