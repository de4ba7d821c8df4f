/*
 * Plays full-screen cinematic effects over the game view from string-keyed script arguments: a
 * spotlight and letterbox dimmer that lasts across calls, and three awaitable modal sequences (a
 * panning wide artwork strip, a testimony card that flips to its truth side, an epilogue card that
 * flips and is stamped). Static helpers also tint portraits with a mood shader and reveal subtitle
 * text over time. One node, found or made through Ensure, owns every CanvasLayer it builds. Modal
 * sequences share _aborted, _isPlayingModal, the pending input task source and the Rashomon
 * advance action, through which _Input, buttons and ClearAllImmediate complete, advance or cancel
 * the running sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;
using CanvasLayer = Godot.CanvasLayer;
using Color = Godot.Color;
using Control = Godot.Control;
using Font = Godot.Font;
using GodotColor = Godot.Color;
using GodotObject = Godot.GodotObject;
using HorizontalAlignment = Godot.HorizontalAlignment;
using Image = Godot.Image;
using ImageTexture = Godot.ImageTexture;
using InputEvent = Godot.InputEvent;
using InputEventKey = Godot.InputEventKey;
using InputEventMouseButton = Godot.InputEventMouseButton;
using LineEdit = Godot.LineEdit;
using Key = Godot.Key;
using MouseButton = Godot.MouseButton;
using Node = Godot.Node;
using Rect2 = Godot.Rect2;
using Shader = Godot.Shader;
using ShaderMaterial = Godot.ShaderMaterial;
using Sprite2D = Godot.Sprite2D;
using Texture2D = Godot.Texture2D;
using TextureRect = Godot.TextureRect;
using Timer = Godot.Timer;
using Tween = Godot.Tween;
using Vector2 = Godot.Vector2;
using Vector3 = Godot.Vector3;
using Vector4I = Godot.Vector4I;

namespace Lordemex.Client.ContentPlay
{
    /// <summary>
    /// 暗色电影 POP 层：HUD 聚光遮幅、长幅 CG 慢摇卷轴、Rashomon 亮证翻页、影神图 epilogue，
    /// 以及立绘情绪 shader（silhouette / reveal_flash / cold_glare / blood_fury）。
    /// </summary>
    public sealed partial class ContentDarkCinemaOverlay : Node
    {
        /// <summary>
        /// Assigned in _Ready and cleared in _ExitTree only when it still points at this node, so
        /// it stays null until the node has entered the tree and become ready.
        /// </summary>
        public static ContentDarkCinemaOverlay Instance { get; private set; }

        /// <summary>
        /// True from the start of any Play* modal sequence until its finally block runs, and forced
        /// false by ClearAllImmediate; _Input only reacts to keys while this is set.
        /// </summary>
        public bool IsPlayingModal => _isPlayingModal;
        /// <summary>
        /// Reflects whether the spotlight dimmer is meant to be shown. It stays true during a
        /// fade-out until the tween's final callback clears it.
        /// </summary>
        public bool IsSpotlightActive => _spotlightActive;

        /// <summary>
        /// CanvasLayer order values: the modal layers (92 and 93) draw above the spotlight layer
        /// (85), so the dimmer never covers a running sequence, and the Rashomon and epilogue
        /// layers share 93.
        /// </summary>
        private const int SpotlightLayerOrder = 85;
        private const int ScrollPanLayerOrder = 92;
        private const int RitualLayerOrder = 93;
        /// <summary>
        /// Image key for the verdict seal stamped on both flip cards; when it fails to load, both
        /// sequences simply play without a seal.
        /// </summary>
        private const string VerdictSealKey =
            "经典风格/aigc_phase25/yinyang_verdict_seal.png";
        private const string WeatherPackDir =
            "client/assets/wdf/补充资源/天气/";
        /// <summary>
        /// Frame asset both flip sequences swap onto the inner card once it is turned edge-on,
        /// paired with SolidDarkDialogPatch as its margins.
        /// </summary>
        private const string SolidDarkDialogAsset =
            "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_对话框_bg2.tcp";

        // ——— 聚光 / 遮幅 ———
        private CanvasLayer _spotlightLayer;
        /// <summary>
        /// Full-viewport Control that parents the mask and both letterbox bars; it ignores the
        /// mouse so the dimmed scene underneath stays clickable.
        /// </summary>
        private Control _spotlightRoot;
        /// <summary>
        /// Image stretched over the whole viewport whose material is _spotlightMat; the shader
        /// computes its alpha, and it is hidden when the dim level is almost zero.
        /// </summary>
        private ClassicImage _spotlightMask;
        private ShaderMaterial _spotlightMat;
        /// <summary>
        /// Top and bottom letterbox bars; both start at zero height and UpdateSpotlightVisuals
        /// resizes them from _letterboxRatio every refresh.
        /// </summary>
        private OfficialNineSlice _topBar;
        private OfficialNineSlice _bottomBar;
        /// <summary>
        /// Current spotlight transition tween; killed before each new state so two tweens never
        /// write the animated fields at once.
        /// </summary>
        private Tween _spotlightTween;
        private bool _spotlightActive;
        /// <summary>
        /// Live animated values that UpdateSpotlightVisuals reads each refresh; the tween lerps
        /// them, and a new transition starts from wherever the previous one left them.
        /// </summary>
        private float _letterboxRatio;
        private float _dimAlpha;
        private float _spotRadiusPx;
        /// <summary>
        /// Starts at 110 to match the shader default; ApplyCinemaSpotlightState never lets it fall
        /// below 12.
        /// </summary>
        private float _softEdgePx = 110f;
        private bool _breathEnabled = true;
        /// <summary>
        /// Focus spec resolved on every refresh: "center", "player", "npc:&lt;map&gt;_&lt;npc&gt;"
        /// or "spawn:&lt;id&gt;".
        /// </summary>
        private string _focusTarget = "center";
        /// <summary>
        /// Seconds of visible, non-battle spotlight time; feeds the sine that makes the bars and
        /// radius breathe. It only grows in _Process, so breathing pauses while the layer is hidden
        /// in battle.
        /// </summary>
        private float _breathElapsed;

        // ——— Rashomon / 模态 ———
        private TaskCompletionSource<string> _activeInputTcs;
        /// <summary>
        /// Set only while the Rashomon card is up; the first call turns the card, later calls
        /// finish the sequence. Space/Enter prefer this over completing _activeInputTcs.
        /// </summary>
        private Action _activeRashomonAdvanceAction;
        private bool _isPlayingModal;
        /// <summary>
        /// Set by ClearAllImmediate and reset by each Play* method at its start; waits and frame
        /// loops check it to stop early.
        /// </summary>
        private bool _aborted;
        /// <summary>
        /// Every layer pushed by a modal sequence, so ClearAllImmediate can free any that are still
        /// alive even when their sequence never reached its finally block.
        /// </summary>
        private readonly List<CanvasLayer> _modalLayers = new();

        /// <summary>
        /// Samples the texture at UV * uv_scale + uv_offset, so a scale below 1 shows a sub-window
        /// of the image and the offset slides that window; clamping keeps each sample just inside
        /// the texture edges. Example: scale (1, 0.45) with offset (0, 0.55) shows the bottom 45%
        /// of the image.
        /// </summary>
        private const string ScrollUvPanShaderCode = @"
shader_type canvas_item;
uniform vec2 uv_scale = vec2(1.0, 0.65);
uniform vec2 uv_offset = vec2(0.0, 0.35);

void fragment() {
    vec2 sample_uv = clamp(UV * uv_scale + uv_offset, vec2(0.001), vec2(0.999));
    COLOR = texture(TEXTURE, sample_uv) * COLOR;
}
";

        /// <summary>
        /// Compiled lazily once and shared; each CreateScrollUvPanMaterial call still returns its
        /// own ShaderMaterial, so per-use parameters don't clash.
        /// </summary>
        private static Shader _scrollUvPanShader;

        /// <summary>
        /// Mood codes match ApplyPortraitMood's switch. Near-transparent texels are zeroed;
        /// silhouette maps luminance onto a dark blue ramp and can add two pulsing eye glows whose
        /// falloff is squeezed vertically by the 1.8 factor; reveal_flash blends toward warm white
        /// by flash_amount; cold_glare and blood_fury blend 62% and 65% toward a cool or a
        /// red-boosted grade.
        /// </summary>
        private const string PortraitMoodShaderCode = @"
shader_type canvas_item;
uniform int mood = 0; // 0=normal, 1=silhouette, 2=reveal_flash, 3=cold_glare, 4=blood_fury
uniform float flash_amount = 0.0;
uniform float eye_glow_enabled = 0.0;
uniform vec3 eye_glow_color = vec3(0.88, 0.18, 0.16);
uniform vec2 eye_left_uv = vec2(0.44, 0.31);
uniform vec2 eye_right_uv = vec2(0.56, 0.31);
uniform float time_sec = 0.0;

void fragment() {
    vec4 tex = texture(TEXTURE, UV);
    if (tex.a <= 0.01) {
        COLOR = vec4(0.0);
    } else {
        vec3 col = tex.rgb;
        float lum = dot(col, vec3(0.299, 0.587, 0.114));
        if (mood == 1) {
            col = mix(vec3(0.03, 0.03, 0.05), vec3(0.11, 0.13, 0.19), lum * 0.28);
            if (eye_glow_enabled > 0.5) {
                float dL = length((UV - eye_left_uv) * vec2(1.0, 1.8));
                float dR = length((UV - eye_right_uv) * vec2(1.0, 1.8));
                float pulse = 0.82 + 0.18 * sin(time_sec * 4.2);
                float glow = (exp(-dL * 44.0) + exp(-dR * 44.0)) * pulse;
                col += eye_glow_color * clamp(glow, 0.0, 1.4);
            }
        } else if (mood == 2) {
            col = mix(col, vec3(1.0, 0.97, 0.92), clamp(flash_amount, 0.0, 1.0));
        } else if (mood == 3) {
            vec3 cold = vec3(lum * 0.86, lum * 0.95, min(1.0, lum * 1.12 + 0.04));
            col = mix(col, cold, 0.62);
        } else if (mood == 4) {
            vec3 fury = vec3(min(1.0, col.r * 1.26 + 0.08), col.g * 0.72, col.b * 0.66);
            col = mix(col, fury, 0.65);
        }
        COLOR = vec4(col, tex.a) * COLOR;
    }
}
";

        /// <summary>
        /// Lazily compiled and shared by every portrait material, like the scroll shader.
        /// </summary>
        private static Shader _portraitMoodShader;

        /// <summary>白天冷白 ↔ A17 泛黄旧忆淡彩（纯观感）。</summary>
        private const string RashomonA17SepiaShaderCode = @"
shader_type canvas_item;
uniform sampler2D screen_tex : hint_screen_texture, filter_nearest;
uniform float sepia_mix = 0.0;
uniform float flash_white = 0.0;

void fragment() {
    vec3 src = texture(screen_tex, SCREEN_UV).rgb;
    float lum = dot(src, vec3(0.299, 0.587, 0.114));
    vec2 c = UV - vec2(0.5);
    float vig = smoothstep(0.25, 0.90, length(c * vec2(1.12, 1.0)));

    // 阳面冷白审讯滤镜 -> 翻页后切 A17 泛黄旧忆暖褐暗角
    vec3 coldSlate = vec3(lum * 0.72, lum * 0.78, lum * 0.90) * (1.0 - vig * 0.42);
    vec3 sepiaA17 = vec3(
        min(1.0, lum * 1.16 + 0.10),
        min(1.0, lum * 0.94 + 0.04),
        lum * 0.62
    ) * (1.0 - vig * 0.48);

    vec3 graded = mix(coldSlate, sepiaA17, clamp(sepia_mix, 0.0, 1.0));
    graded = mix(graded, vec3(1.0, 0.96, 0.90), clamp(flash_white, 0.0, 1.0));
    COLOR = vec4(graded, 0.88);
}
";

        /// <summary>
        /// 返回现有实例；不存在时在 host 下新建。
        /// </summary>
        public static ContentDarkCinemaOverlay Ensure(Node host)
        {
            // A freed instance can still be referenced by the static, so validity is checked, not
            // just null.
            if (Instance != null && GodotObject.IsInstanceValid(Instance))
            {
                return Instance;
            }
            // The new node does not assign Instance here; that happens in _Ready once AddChild
            // puts it in the tree.
            var overlay = new ContentDarkCinemaOverlay { Name = nameof(ContentDarkCinemaOverlay) };
            host.AddChild(overlay);
            return overlay;
        }
        public override void _Ready()
        {
            base._Ready();
            Instance = this;
        }

        public override void _ExitTree()
        {
            // Cancels any running sequence and frees its layers before the node leaves the tree,
            // so no awaiting caller is left hanging on a task source.
            ClearAllImmediate();
            if (Instance == this) Instance = null;
            base._ExitTree();
        }

        public override void _Process(double delta)
        {
            // Per-frame work is only needed for the breathing spotlight; everything else is driven
            // by tweens or awaited loops.
            if (!_spotlightActive || _spotlightLayer == null || !GodotObject.IsInstanceValid(_spotlightLayer))
            {
                return;
            }
            // Battle UI hides the whole spotlight layer each frame without changing
            // _spotlightActive, so it reappears by itself when the battle ends.
            var battle = UIManager.Instance?.IsInBattleForUi() ?? false;
            _spotlightLayer.Visible = !battle;
            if (battle)
            {
                return;
            }
            _breathElapsed += (float)delta;
            UpdateSpotlightVisuals();
        }

        /// <summary>
        /// 模态播放中：ESC 取消，空格 / 回车推进。
        /// </summary>
        public override void _Input(InputEvent input)
        {
            base._Input(input);
            // Only fresh presses count; held-key echo repeats are ignored so one press advances
            // one step.
            if (!_isPlayingModal || input is not InputEventKey keyEvent || !keyEvent.Pressed || keyEvent.Echo)
                return;

            // Escape cancels whichever sequence is waiting on _activeInputTcs. During the scroll
            // pan no task source is set, so that sequence handles Escape through its own GuiInput
            // handler.
            if (keyEvent.Keycode == Key.Escape)
            {
                _activeInputTcs?.TrySetResult("cancelled");
                GetViewport()?.SetInputAsHandled();
                return;
            }
            if (keyEvent.Keycode == Key.Space || keyEvent.Keycode == Key.Enter || keyEvent.Keycode == Key.KpEnter)
            {
                // While the Rashomon card is active, Space/Enter drive its two-step advance
                // instead of ending the sequence directly; otherwise the key completes the
                // epilogue's input task.
                if (_activeRashomonAdvanceAction != null)
                {
                    _activeRashomonAdvanceAction.Invoke();
                    GetViewport()?.SetInputAsHandled();
                }
                else if (_activeInputTcs != null)
                {
                    _activeInputTcs.TrySetResult("completed");
                    GetViewport()?.SetInputAsHandled();
                }
            }
        }

        /// <summary>
        /// 推进当前证词翻页 / 收卷；无活动证词时返回 false。
        /// </summary>
        public bool TriggerActiveRashomonFlip()
        {
            // Same path as Space/Enter and the card button: the first call turns the card, a later
            // call ends the sequence.
            if (_activeRashomonAdvanceAction == null) return false;
            _activeRashomonAdvanceAction.Invoke();
            return true;
        }

        /// <summary>
        /// 立即释放全部 POP 层与聚光。
        /// </summary>
        public void ClearAllImmediate()
        {
            // Marks everything aborted before tearing down, so awaited waits and frame loops see
            // it on their next check and return "cancelled".
            _aborted = true;
            _isPlayingModal = false;
            _activeInputTcs?.TrySetResult("cancelled");
            _activeInputTcs = null;

            // Hides the spotlight at once instead of fading; the mask and bar nodes are kept for
            // reuse.
            _spotlightTween?.Kill();
            _spotlightTween = null;
            _spotlightActive = false;
            if (_spotlightLayer != null && GodotObject.IsInstanceValid(_spotlightLayer))
            {
                _spotlightLayer.Visible = false;
            }

            // Layers are freed with QueueFree, so they vanish at frame end. The finally blocks of
            // interrupted sequences later call PopModalLayer on layers already removed here, which
            // the validity check tolerates.
            foreach (var layer in _modalLayers)
            {
                if (GodotObject.IsInstanceValid(layer))
                {
                    layer.QueueFree();
                }
            }
            _modalLayers.Clear();
        }

        // ——— 公共：视口 / 层栈 ———

        private static Vector2 GameViewportSize()
        {
            // Falls back to 1024×768 when the game size is not set yet, so layout math never
            // divides by or sizes with zero.
            float gw = UIManager.GAME_W > 0 ? UIManager.GAME_W : 1024f;
            float gh = UIManager.GAME_H > 0 ? UIManager.GAME_H : 768f;
            return OfficialSkinPresets.Vec(gw, gh);
        }

        /// <summary>
        /// Builds a root Control covering the game viewport. Modal roots use Stop so clicks don't
        /// reach the scene; the spotlight root uses Ignore.
        /// </summary>
        private static Control CreateViewportRoot(Node parent, string name, Control.MouseFilterEnum filter)
        {
            var vs = GameViewportSize();
            var root = new Control
            {
                Name = name,
                MouseFilter = filter
            };
            OfficialSkinPresets.ApplyBox(root, 0, 0, vs.X, vs.Y);
            parent.AddChild(root);
            return root;
        }

        /// <summary>
        /// Every modal layer goes through here so it is recorded in _modalLayers and can be torn
        /// down by ClearAllImmediate.
        /// </summary>
        private CanvasLayer PushModalLayer(string name, int order)
        {
            var layer = new CanvasLayer
            {
                Name = name,
                Layer = order
            };
            AddChild(layer);
            _modalLayers.Add(layer);
            return layer;
        }

        /// <summary>
        /// Null-safe and tolerant of layers already freed or already removed from the list.
        /// </summary>
        private void PopModalLayer(CanvasLayer layer)
        {
            if (layer == null) return;
            _modalLayers.Remove(layer);
            if (GodotObject.IsInstanceValid(layer))
            {
                layer.QueueFree();
            }
        }

        private async Task<bool> WaitSecondsAbortableAsync(float seconds, Func<bool> abortedCheck)
        {
            // At least 0.01 s, so even a zero wait yields one frame before returning.
            double remain = Mathf.Max(0.01f, seconds);
            // Counts down with each frame's process delta. Example: 0.2 s at 60 fps ends after
            // about 12 frames; a frame longer than the remaining time simply overshoots.
            while (remain > 0d && !_aborted && abortedCheck?.Invoke() != true)
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // The node can be freed while awaiting; returning false makes the caller treat it
                // as cancelled.
                if (!GodotObject.IsInstanceValid(this)) return false;
                remain -= GetProcessDeltaTime();
            }
            // True means the full time passed uninterrupted; callers return "cancelled" on false.
            return !_aborted && abortedCheck?.Invoke() != true;
        }

        // ——— HUD 聚光幕 ———

        private void EnsureSpotlightLayer()
        {
            // Builds the spotlight nodes once; later calls reuse them, and they live until this
            // node is freed.
            if (_spotlightLayer != null && GodotObject.IsInstanceValid(_spotlightLayer))
            {
                return;
            }

            var vs = GameViewportSize();
            _spotlightLayer = new CanvasLayer
            {
                Name = "DarkCinemaSpotlightLayer",
                Layer = SpotlightLayerOrder,
                Visible = false
            };
            AddChild(_spotlightLayer);

            // The layer starts hidden; ApplyCinemaSpotlightState shows it only for a non-clear
            // request outside battle.
            _spotlightRoot = CreateViewportRoot(_spotlightLayer, "SpotlightViewportRoot", Control.MouseFilterEnum.Ignore);

            // The shader darkens everything outside a soft circle: radial is 0 within spot_radius
            // and reaches 1 at spot_radius + soft_edge (at least 8 px), a vignette adds more
            // dimming toward the corners, and total alpha is capped at 0.92. A radius of 1 or less
            // turns the whole view into a flat dim.
            _spotlightMat = new ShaderMaterial
            {
                Shader = new Shader
                {
                    Code = @"
shader_type canvas_item;
uniform vec2 view_size = vec2(1024.0, 768.0);
uniform vec2 focus_px = vec2(512.0, 384.0);
uniform float spot_radius = 190.0;
uniform float soft_edge = 110.0;
uniform float dim_alpha = 0.62;
uniform float vignette_boost = 0.22;

void fragment() {
    vec2 px = UV * view_size;
    float dist = length(px - focus_px);
    float radial = spot_radius > 1.0
        ? smoothstep(spot_radius, spot_radius + max(8.0, soft_edge), dist)
        : 1.0;
    vec2 centered = (UV - vec2(0.5)) * vec2(1.15, 1.0);
    float vig = smoothstep(0.32, 0.92, length(centered)) * vignette_boost;
    float alpha = clamp(radial * dim_alpha + vig * dim_alpha, 0.0, 0.92);
    COLOR = vec4(0.02, 0.02, 0.04, alpha);
}
"
                }
            };

            var solidDarkTexture = OfficialKitAssets.GetTexture(
                "res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
            _spotlightMask = new ClassicImage
            {
                Name = "PureAlphaSpotlightMask",
                Texture = solidDarkTexture,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Material = _spotlightMat
            };
            OfficialSkinPresets.ApplyBox(_spotlightMask, 0, 0, vs.X, vs.Y);
            _spotlightRoot.AddChild(_spotlightMask);

            // EnsureKitChild gets or creates the named child, so the two bars are distinct nodes
            // under the spotlight root.
            _topBar = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_spotlightRoot, "CinemaLetterboxTop");
            _topBar.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
            _topBar.StretchFlag = 3;
            _topBar.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
            _topBar.TintRgb = 0x000000;
            _topBar.AlphaByte = 250;
            _topBar.BlockInput = false;
            _topBar.MouseFilter = Control.MouseFilterEnum.Ignore;
            // Zero-height at the top edge; height comes later from UpdateSpotlightVisuals.
            OfficialSkinPresets.ApplyBox(_topBar, 0, 0, vs.X, 0);
            _topBar.RefreshVisual();

            _bottomBar = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_spotlightRoot, "CinemaLetterboxBottom");
            _bottomBar.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
            _bottomBar.StretchFlag = 3;
            _bottomBar.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
            _bottomBar.TintRgb = 0x000000;
            _bottomBar.AlphaByte = 250;
            _bottomBar.BlockInput = false;
            _bottomBar.MouseFilter = Control.MouseFilterEnum.Ignore;
            // Anchored at the bottom edge with zero height; UpdateSpotlightVisuals moves it up by
            // the bar height.
            OfficialSkinPresets.ApplyBox(_bottomBar, 0, vs.Y, vs.X, 0);
            _bottomBar.RefreshVisual();
        }

        /// <summary>
        /// 电影聚光缓入 letterbox + vignette；ratio 与 dim 均为 0 时渐隐关闭。
        /// args: letterbox_ratio(0~0.35), dim_alpha, spot_radius, soft_edge, focus_target,
        /// breath(true/false), fade_ms, duration_ms
        /// </summary>
        public async Task<string> ApplyCinemaSpotlightAsync(IReadOnlyDictionary<string, string> args, Func<bool> abortedCheck = null)
        {
            // Missing or unparsable values fall back to these defaults; ApplyCinemaSpotlightState
            // clamps them afterwards.
            float ratio = ReadFloat(args, "letterbox_ratio", 0.125f);
            float dim = ReadFloat(args, "dim_alpha", 0.62f);
            float radius = ReadFloat(args, "spot_radius", 190f);
            float soft = ReadFloat(args, "soft_edge", 110f);
            // Fade is capped at 3 s and hold duration at 15 s; negative values become 0.
            int fadeMs = Math.Clamp(ReadInt(args, "fade_ms", 360), 0, 3000);
            int durationMs = Math.Clamp(ReadInt(args, "duration_ms", 0), 0, 15000);
            // Breathing is on unless the value is exactly "false" in any case; values such as "0"
            // or "no" leave it on.
            bool breath = !args.TryGetValue("breath", out var breathRaw) ||
                          !string.Equals(breathRaw, "false", StringComparison.OrdinalIgnoreCase);
            string focus = args.TryGetValue("focus_target", out var focusRaw) && !string.IsNullOrWhiteSpace(focusRaw)
                ? focusRaw.Trim()
                : "center";

            // Checked on the raw values, so a negative ratio with dim 0 is also a clear request,
            // matching the clamped check inside ApplyCinemaSpotlightState.
            bool clearRequest = ratio <= 0.001f && dim <= 0.001f;
            ApplyCinemaSpotlightState(ratio, dim, radius, soft, focus, breath, fadeMs);

            // A clear with a fade holds the caller for the fade length so the next step starts on
            // an unobstructed screen; otherwise duration_ms, if set, holds it; with neither, the
            // call returns as soon as the tween starts.
            if (clearRequest && fadeMs > 0)
            {
                await WaitSecondsAbortableAsync(fadeMs / 1000f, abortedCheck);
            }
            else if (durationMs > 0)
            {
                await WaitSecondsAbortableAsync(durationMs / 1000f, abortedCheck);
            }

            // The result depends only on the caller's abortedCheck, not on _aborted.
            return abortedCheck?.Invoke() == true ? "cancelled" : "completed";
        }

        public void ApplyCinemaSpotlightState(
            float targetRatio, float targetDim, float targetRadiusPx, float targetSoftEdgePx,
            string focusTarget, bool breath, int fadeMs)
        {
            // Lets callers apply a spotlight before any layer exists; the first call builds it.
            EnsureSpotlightLayer();
            // Killing the old tween leaves the fields at their mid-transition values, which become
            // the new start values below, so a reversed fade doesn't jump.
            _spotlightTween?.Kill();
            _spotlightTween = null;

            // Letterbox height is limited to 35% of the view per bar; radius can't go negative and
            // soft edge has a 12 px floor.
            float clampedRatio = Mathf.Clamp(targetRatio, 0f, 0.35f);
            float clampedDim = Mathf.Clamp(targetDim, 0f, 1f);
            float clampedRadius = MathF.Max(0f, targetRadiusPx);
            float clampedSoft = MathF.Max(12f, targetSoftEdgePx);
            bool clearRequest = clampedRatio <= 0.001f && clampedDim <= 0.001f;

            // Blank focus falls back to the viewport center.
            _focusTarget = string.IsNullOrWhiteSpace(focusTarget) ? "center" : focusTarget.Trim();
            _breathEnabled = breath;

            // Activation happens up front so the layer shows during a fade-in; for a clear request
            // it stays active until the fade ends.
            if (!clearRequest)
            {
                _spotlightActive = true;
                _spotlightLayer.Visible = UIManager.Instance?.IsInBattleForUi() != true;
            }

            // Outside the tree a tween cannot run, so the state is applied instantly, as it is for
            // a zero fade.
            if (fadeMs <= 0 || !IsInsideTree())
            {
                _letterboxRatio = clampedRatio;
                _dimAlpha = clampedDim;
                _spotRadiusPx = clampedRadius;
                _softEdgePx = clampedSoft;
                UpdateSpotlightVisuals();
                if (clearRequest)
                {
                    _spotlightActive = false;
                    if (_spotlightLayer != null)
                    {
                        _spotlightLayer.Visible = false;
                    }
                }
                return;
            }

            // Transitions start from the current animated values, not from the last target.
            float startRatio = _letterboxRatio;
            float startDim = _dimAlpha;
            // When the spotlight had no hole (radius ≤ 1), the radius starts at the target instead
            // of growing from 0; only dim and bars fade in.
            float startRadius = _spotRadiusPx > 1f ? _spotRadiusPx : clampedRadius;
            float startSoft = _softEdgePx;
            double dur = fadeMs / 1000d;

            // Tween parameter t runs 0→1 with cubic ease-in-out and all four fields lerp together.
            // Example: ratio 0→0.125 over 360 ms on a 768-px view gives bars of about 48 px at the
            // midpoint.
            _spotlightTween = CreateTween();
            _spotlightTween.TweenMethod(
                Callable.From((float t) =>
                {
                    _letterboxRatio = Mathf.Lerp(startRatio, clampedRatio, t);
                    _dimAlpha = Mathf.Lerp(startDim, clampedDim, t);
                    _spotRadiusPx = Mathf.Lerp(startRadius, clampedRadius, t);
                    _softEdgePx = Mathf.Lerp(startSoft, clampedSoft, t);
                    UpdateSpotlightVisuals();
                }),
                0f,
                1f,
                dur)
                .SetTrans(Tween.TransitionType.Cubic)
                .SetEase(Tween.EaseType.InOut);

            // For a clear, the layer is deactivated and hidden only after the lerp to zero has
            // finished, so the fade-out is visible.
            if (clearRequest)
            {
                _spotlightTween.TweenCallback(Callable.From(() =>
                {
                    _spotlightActive = false;
                    if (_spotlightLayer != null && GodotObject.IsInstanceValid(_spotlightLayer))
                    {
                        _spotlightLayer.Visible = false;
                    }
                }));
            }
        }

        public void ClearSpotlight(int fadeMs = 260)
        {
            // Nothing to clear when the spotlight is inactive and its layer is missing or already
            // hidden.
            if (!_spotlightActive && (_spotlightLayer == null || !_spotlightLayer.Visible))
            {
                return;
            }
            // Keeps the current radius, soft edge and focus so only dim and bars animate to zero,
            // and turns breathing off.
            ApplyCinemaSpotlightState(0f, 0f, _spotRadiusPx, _softEdgePx, _focusTarget, false, fadeMs);
        }

        private void UpdateSpotlightVisuals()
        {
            if (_spotlightRoot == null || _topBar == null || _bottomBar == null ||
                _spotlightMask == null || _spotlightMat == null)
            {
                return;
            }

            // The boxes are reapplied on every refresh so the overlay follows any change in the
            // game viewport size.
            var vs = GameViewportSize();
            OfficialSkinPresets.ApplyBox(_spotlightRoot, 0, 0, vs.X, vs.Y);
            OfficialSkinPresets.ApplyBox(_spotlightMask, 0, 0, vs.X, vs.Y);

            // Sine of about a 4.3 s period (2π/1.45), used to wobble bar height by ±3.5 px and the
            // radius by ±7 px.
            float breathOffset = _breathEnabled ? MathF.Sin(_breathElapsed * 1.45f) : 0f;
            // Example: 768 px view at ratio 0.125 gives 96 px bars, swinging between about 93 and
            // 100 px while breathing; below ratio 0.01 the wobble is removed so the bars don't
            // flicker in.
            float barH = MathF.Round(vs.Y * _letterboxRatio + breathOffset * (_letterboxRatio > 0.01f ? 3.5f : 0f));
            barH = MathF.Max(0f, barH);

            // Bars under half a pixel are hidden rather than drawn as slivers.
            bool letterboxVisible = barH > 0.5f;
            _topBar.Visible = letterboxVisible;
            _bottomBar.Visible = letterboxVisible;
            if (letterboxVisible)
            {
                OfficialSkinPresets.ApplyBox(_topBar, 0, 0, vs.X, barH);
                OfficialSkinPresets.ApplyBox(_bottomBar, 0, vs.Y - barH, vs.X, barH);
                _topBar.RefreshVisual();
                _bottomBar.RefreshVisual();
            }

            // The focus is resolved again each refresh, so a moving player or NPC stays in the
            // hole.
            Vector2 focusPx = ResolveFocusScreenPixel(_focusTarget, vs);
            // A radius of 1 or less is sent as 0, which the shader reads as no hole and dims
            // uniformly.
            float effectiveRadius = _spotRadiusPx > 1f ? _spotRadiusPx + breathOffset * 7f : 0f;
            _spotlightMat.SetShaderParameter("view_size", vs);
            _spotlightMat.SetShaderParameter("focus_px", focusPx);
            _spotlightMat.SetShaderParameter("spot_radius", effectiveRadius);
            _spotlightMat.SetShaderParameter("soft_edge", _softEdgePx);
            _spotlightMat.SetShaderParameter("dim_alpha", _dimAlpha);
            // The mask is hidden once dim is effectively zero, so a faded-out overlay costs
            // nothing to draw.
            _spotlightMask.Visible = _dimAlpha > 0.004f;
        }

        private static Vector2 ResolveFocusScreenPixel(string focusTarget, Vector2 vs)
        {
            // The center focus sits slightly above middle (48% of height), and is also the
            // fallback for any unknown or unresolved target.
            if (string.IsNullOrWhiteSpace(focusTarget) || focusTarget.Equals("center", StringComparison.OrdinalIgnoreCase))
            {
                return OfficialSkinPresets.Vec(vs.X * 0.5f, vs.Y * 0.48f);
            }

            Vector2? world = null;
            if (focusTarget.Equals("player", StringComparison.OrdinalIgnoreCase))
            {
                var pl = PartyLeader.Instance;
                if (pl != null && GodotObject.IsInstanceValid(pl))
                {
                    // Each world target is lifted 38 px so the light centers on the body rather
                    // than the feet.
                    world = pl.GlobalPosition + OfficialSkinPresets.Vec(0f, -38f);
                }
            }
            else if (focusTarget.StartsWith("npc:", StringComparison.OrdinalIgnoreCase))
            {
                // Expects "npc:<mapId>_<npcId>", e.g. "npc:12_34" → map 12, NPC 34; anything
                // non-numeric falls back to center.
                var parts = focusTarget[4..].Split('_');
                if (parts.Length >= 2 && int.TryParse(parts[0], out int mapId) && int.TryParse(parts[1], out int npcId))
                {
                    var entity = NpcManager.Instance?.FindEntity(mapId, npcId);
                    if (entity != null && GodotObject.IsInstanceValid(entity.Node))
                    {
                        world = entity.Node.GlobalPosition + OfficialSkinPresets.Vec(0f, -38f);
                    }
                }
            }
            else if (focusTarget.StartsWith("spawn:", StringComparison.OrdinalIgnoreCase))
            {
                var entity = ContentSpawnManager.Instance?.FindEntity(focusTarget[6..]);
                if (entity != null && GodotObject.IsInstanceValid(entity.Node))
                {
                    world = entity.Node.GlobalPosition + OfficialSkinPresets.Vec(0f, -38f);
                }
            }

            // World positions become screen pixels only through the follow camera; without one the
            // focus falls back to center.
            if (world.HasValue)
            {
                var cam = FollowCamera.Instance;
                if (cam != null && GodotObject.IsInstanceValid(cam))
                {
                    // Tiny or zero zoom is treated as 1 to avoid collapsing everything onto the
                    // screen center.
                    float zoom = cam.Zoom.X > 0.05f ? cam.Zoom.X : 1f;
                    Vector2 screenCenter = vs * 0.5f;
                    // Offset from the camera, scaled by zoom, around the screen center. Example:
                    // world (600,400), camera (500,380), zoom 1, view 1024×768 → (612,404); the
                    // result is then kept 40 px inside every edge.
                    Vector2 mapped = (world.Value - cam.GlobalPosition) * zoom + screenCenter;
                    return OfficialSkinPresets.Vec(
                        Mathf.Clamp(mapped.X, 40f, vs.X - 40f),
                        Mathf.Clamp(mapped.Y, 40f, vs.Y - 40f));
                }
            }
            return OfficialSkinPresets.Vec(vs.X * 0.5f, vs.Y * 0.48f);
        }

        // ——— 长幅 CG 慢摇卷轴 ———

        public static ShaderMaterial CreateScrollUvPanMaterial()
        {
            // Also used by the epilogue for its slow backdrop zoom.
            _scrollUvPanShader ??= new Shader { Code = ScrollUvPanShaderCode };
            return new ShaderMaterial { Shader = _scrollUvPanShader };
        }

        /// <summary>
        /// 长幅 CG 慢摇 POP（client_ui_effect：scroll_cg_pan）。
        /// args: image_key(WDF), pan_mode, duration_ms, caption_beats(JSON「[{\"at_pct\":0.08,\"text\":\"\"}]」), particle_preset
        /// </summary>
        public async Task<string> PlayScrollCgPanAsync(
            IReadOnlyDictionary<string, string> args,
            Func<bool> abortedCheck = null)
        {
            // Resets the abort flag left by any earlier ClearAllImmediate; otherwise this sequence
            // would stop on its first check.
            _aborted = false;
            _isPlayingModal = true;

            string imageKey = ReadFirst(args, "image_key", "wdf_key", "wdf_asset_id")
                ?? "经典风格/aigc_dark8/dark_scroll_peach_bones.png";
            string panMode = (ReadFirst(args, "pan_mode", "pan_dir") ?? "bottom_to_top").Trim().ToLowerInvariant();
            string particlePreset = (ReadFirst(args, "particle_preset", "preset_id") ?? "A03").Trim();
            // Duration is kept between 1.8 s and 14 s.
            int durationMs = Math.Clamp(ReadInt(args, "duration_ms", 5600), 1800, 14000);

            // Caption beats come from the caption_beats JSON or, failing that, from plain caption
            // fields; see ParseCaptionBeats.
            List<ScrollCaptionBeat> captionBeats = ParseCaptionBeats(args);

            var layer = PushModalLayer("DarkScrollCgPanLayer", ScrollPanLayerOrder);
            var vs = GameViewportSize();
            var root = CreateViewportRoot(layer, "ScrollCgRoot", Control.MouseFilterEnum.Stop);

            var backdrop = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(root, "ScrollBackdrop");
            backdrop.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
            backdrop.StretchFlag = 3;
            backdrop.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
            backdrop.TintRgb = 0x000000;
            backdrop.AlphaByte = 248;
            backdrop.BlockInput = true;
            OfficialSkinPresets.ApplyBox(backdrop, 0, 0, vs.X, vs.Y);
            backdrop.RefreshVisual();

            // 2.35:1 CG 长幅
            float artH = MathF.Round(vs.X / 2.35f);
            // The strip is 2.35:1 across the full width and set a little above vertical center.
            // Example: 1024×768 → artH round(435.7)=436, stripY round(332×0.46)=153.
            float stripY = MathF.Round((vs.Y - artH) * 0.46f);
            var cgTexture = ContentCinematicAtoms.TryLoadClassicUiPng(imageKey);
            ShaderMaterial panMat = null;
            Vector2 startScale = OfficialSkinPresets.Vec(1f, 0.64f);
            Vector2 endScale = OfficialSkinPresets.Vec(1f, 0.64f);
            Vector2 startOffset = OfficialSkinPresets.Vec(0f, 0.36f);
            Vector2 endOffset = OfficialSkinPresets.Vec(0f, 0f);

            // A missing image leaves only the dark backdrop, masks, captions and optional snow;
            // the pan loop still runs for the full duration.
            if (cgTexture != null)
            {
                panMat = CreateScrollUvPanMaterial();
                // visibleH is the fraction of image height that fills the strip without
                // stretching, kept between 45% and 72%; visibleW is the width fraction for
                // sideways pans, kept between 55% and 80%. Example: a 1024×2048 image gives
                // texAspect 0.5 against a strip aspect of about 2.35, so visibleH clamps to 0.45
                // and visibleW to 0.80.
                float texAspect = MathF.Max(0.1f, cgTexture.GetWidth() /
                    MathF.Max(1f, cgTexture.GetHeight()));
                float stripAspect = vs.X / MathF.Max(1f, artH);
                float visibleH = Mathf.Clamp(texAspect / stripAspect, 0.45f, 0.72f);
                float visibleW = Mathf.Clamp(stripAspect / texAspect, 0.55f, 0.80f);
                // Each mode fixes the UV window's start and end; scale and offset are in texture
                // UV, so offset 1 − visible puts the window at the far edge. Zoom modes shrink or
                // grow the window to 84% around its center.
                switch (panMode)
                {
                    case "top_to_bottom":
                        startScale = OfficialSkinPresets.Vec(1f, visibleH);
                        endScale = startScale;
                        startOffset = OfficialSkinPresets.Vec(0f, 0f);
                        endOffset = OfficialSkinPresets.Vec(0f, 1f - visibleH);
                        break;
                    case "left_to_right":
                        startScale = OfficialSkinPresets.Vec(visibleW, visibleH);
                        endScale = startScale;
                        startOffset = OfficialSkinPresets.Vec(0f, (1f - visibleH) * 0.5f);
                        endOffset = OfficialSkinPresets.Vec(1f - visibleW, (1f - visibleH) * 0.5f);
                        break;
                    case "right_to_left":
                        startScale = OfficialSkinPresets.Vec(visibleW, visibleH);
                        endScale = startScale;
                        startOffset = OfficialSkinPresets.Vec(1f - visibleW, (1f - visibleH) * 0.5f);
                        endOffset = OfficialSkinPresets.Vec(0f, (1f - visibleH) * 0.5f);
                        break;
                    case "zoom_in":
                        startScale = OfficialSkinPresets.Vec(1f, visibleH);
                        endScale = OfficialSkinPresets.Vec(0.84f, visibleH * 0.84f);
                        startOffset = OfficialSkinPresets.Vec(0f, (1f - visibleH) * 0.5f);
                        endOffset = OfficialSkinPresets.Vec(0.08f, (1f - visibleH * 0.84f) * 0.5f);
                        break;
                    case "zoom_out":
                        startScale = OfficialSkinPresets.Vec(0.84f, visibleH * 0.84f);
                        endScale = OfficialSkinPresets.Vec(1f, visibleH);
                        startOffset = OfficialSkinPresets.Vec(0.08f, (1f - visibleH * 0.84f) * 0.5f);
                        endOffset = OfficialSkinPresets.Vec(0f, (1f - visibleH) * 0.5f);
                        break;
                    // Default and "bottom_to_top": the window starts at the image bottom (offset 1
                    // − visibleH) and rises to the top. Example: visibleH 0.45 runs offset 0.55 →
                    // 0.
                    default:
                        startScale = OfficialSkinPresets.Vec(1f, visibleH);
                        endScale = startScale;
                        startOffset = OfficialSkinPresets.Vec(0f, 1f - visibleH);
                        endOffset = OfficialSkinPresets.Vec(0f, 0f);
                        break;
                }

                // Start values are set before the first frame so the art doesn't flash its full,
                // unpanned view.
                panMat.SetShaderParameter("uv_scale", startScale);
                panMat.SetShaderParameter("uv_offset", startOffset);

                var cgRect = new ClassicImage
                {
                    Name = "ScrollArtwork235",
                    Texture = cgTexture,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.Scale,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                    Material = panMat
                };
                OfficialSkinPresets.ApplyBox(cgRect, 0, stripY, vs.X, artH);
                root.AddChild(cgRect);
            }

            // 下雪 WDF 粒子（A03 / snow）
            var snowSprites = new List<Sprite2D>();
            WasReader snowReader = null;
            // Snow only plays for preset "A03" or "snow"; any other preset gives no particles.
            if (particlePreset.Equals("A03", StringComparison.OrdinalIgnoreCase)
                || particlePreset.Equals("snow", StringComparison.OrdinalIgnoreCase))
            {
                string snowKey = ResourcePackRegistry.KeyFromAssetPath(
                    "client/assets/wdf/补充资源/天气/天气特效_下雪.was");
                snowReader = OfficialUiTextureLoader.LoadClassicPackReader(snowKey);
                if (snowReader != null && snowReader.FrameNum > 0)
                {
                    // One sprite every 300 px from x=140, so a 1024-px view gets three (140, 440,
                    // 740).
                    for (float sx = 140f; sx < vs.X; sx += 300f)
                    {
                        var sp = new Sprite2D
                        {
                            Centered = false,
                            Position = OfficialSkinPresets.Vec(sx, stripY + 40f),
                            Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.72f)
                        };
                        root.AddChild(sp);
                        snowSprites.Add(sp);
                    }
                }
            }

            // 上下遮幅
            var topMask = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(root, "ScrollTopBarMask");
            // The masks are added after the art and snow, so by child order they draw on top and
            // crop anything outside the strip.
            topMask.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
            topMask.StretchFlag = 3;
            topMask.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
            topMask.TintRgb = 0x000000;
            topMask.AlphaByte = 255;
            topMask.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(topMask, 0, 0, vs.X, stripY);
            topMask.RefreshVisual();

            var botMask = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(root, "ScrollBotBarMask");
            botMask.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
            botMask.StretchFlag = 3;
            botMask.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
            botMask.TintRgb = 0x000000;
            botMask.AlphaByte = 255;
            botMask.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(botMask, 0, stripY + artH, vs.X, vs.Y - stripY - artH);
            botMask.RefreshVisual();

            // Thin gold lines frame the strip just above its top and at its bottom edge.
            AddGoldHairline(root, "StripGoldTop", stripY - 2f, vs.X, 0f);
            AddGoldHairline(root, "StripGoldBot", stripY + artH, vs.X, 0f);

            float capY = stripY + artH + 16f;
            // Caption box fills the space under the strip with at least 57.6 px. Example: 1024×768
            // → capY 605, capH max(57.6, 117)=117.
            float capH = MathF.Max(96f * 0.6f, vs.Y - capY - 28f - 18f);
            var caption = OfficialModalHelper.CreateRichLabel(
                root, "ScrollCaptionText", 48f, capY, vs.X - 96f, capH,
                string.Empty, 18, (int)HorizontalAlignment.Center, false, 0xFFD966, 1);
            caption.MouseFilter = Control.MouseFilterEnum.Ignore;

            var skipHint = OfficialModalHelper.CreateRichLabel(
                root, "ScrollSkipHint", 24f, vs.Y - 24f - 6f, vs.X - 48f, 24f,
                "【画卷慢摇中 · 点击或按空格继续】",
                16, (int)HorizontalAlignment.Center, true, 0xB8C6E0, 1);
            skipHint.MouseFilter = Control.MouseFilterEnum.Ignore;

            // Set from GUI input and read by the loop; the root and backdrop both forward clicks
            // and keys here.
            bool skipRequested = false;
            Control.GuiInputEventHandler onScrollInput = ev =>
            {
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                {
                    skipRequested = true;
                    root.AcceptEvent();
                }
                else if (ev is InputEventKey key && key.Pressed && !key.Echo)
                {
                    if (key.Keycode == Key.Space || key.Keycode == Key.Enter || key.Keycode == Key.KpEnter)
                    {
                        skipRequested = true;
                        root.AcceptEvent();
                    }
                    else if (key.Keycode == Key.Escape)
                    {
                        // Escape asks the content player for a confirmed abort; the event is
                        // consumed only when that request reports true.
                        if (ContentPlayer.Instance?.RequestAbortWithConfirm() == true)
                        {
                            root.AcceptEvent();
                        }
                    }
                }
            };
            root.GuiInput += onScrollInput;
            backdrop.GuiInput += onScrollInput;

            try
            {
                // The loop runs per frame until the duration passes, the overlay is aborted or the
                // caller's check fires.
                SfxManager.Instance?.PlayOfficialEvent("static/scene/eff0015");

                float totalSec = durationMs / 1000f;
                float elapsed = 0f;
                int activeBeatIdx = -1;
                int wasTick = 0;
                float wasAccum = 0f;

                while (elapsed < totalSec && !_aborted && abortedCheck?.Invoke() != true)
                {
                    // Skip requests are honoured only after 1.2 s so an early press can't cut the
                    // scene off at once; a skip still ends with "completed".
                    if (skipRequested && elapsed >= 1.2f) break;

                    float t = Mathf.Clamp(elapsed / totalSec, 0f, 1f);
                    // Smoothstep easing, so the pan starts and ends slowly. Example: t 0.25 →
                    // 0.156, t 0.5 → 0.5.
                    float eased = t * t * (3f - 2f * t); // smoothstep

                    if (panMat != null)
                    {
                        panMat.SetShaderParameter(
                            "uv_scale",
                            startScale.Lerp(endScale, eased));
                        panMat.SetShaderParameter(
                            "uv_offset",
                            startOffset.Lerp(endOffset, eased));
                    }

                    // Picks the last beat in list order whose start is at or before t; the list is
                    // not sorted, so a late entry with an early start can win over earlier ones.
                    int nextBeat = -1;
                    for (int i = 0; i < captionBeats.Count; i++)
                    {
                        if (t >= captionBeats[i].AtPct) nextBeat = i;
                    }
                    // Text changes only when the chosen beat changes; each new caption fades in
                    // from transparent over 0.36 s.
                    if (nextBeat != activeBeatIdx && nextBeat >= 0)
                    {
                        activeBeatIdx = nextBeat;
                        caption.SetContent(captionBeats[nextBeat].Text);
                        caption.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0f);
                        var fade = CreateTween();
                        fade.TweenProperty(caption, "modulate:a", 1f, 0.36);
                    }

                    // Snow advances one frame every 0.1 s (about 10 fps) regardless of display
                    // rate; the accumulator resets to 0 rather than carrying the remainder.
                    if (snowReader != null && snowSprites.Count > 0)
                    {
                        wasAccum += (float)GetProcessDeltaTime();
                        if (wasAccum >= 0.1f)
                        {
                            wasAccum = 0f;
                            wasTick++;
                            for (int i = 0; i < snowSprites.Count; i++)
                            {
                                // Each sprite is offset by three frames so the three flakes don't
                                // move in step.
                                int frame = (wasTick + i * 3) % snowReader.FrameNum;
                                var (tex, dw, dh) = LayeredWasStack.GetCachedFrameTextureWithOffset(snowReader, 0, frame);
                                if (tex != null)
                                {
                                    snowSprites[i].Texture = tex;
                                    // The frame's draw offsets are subtracted so each animation
                                    // frame stays anchored to the same point in the strip.
                                    snowSprites[i].Position =
                                        OfficialSkinPresets.Vec(140f + i * 300f - dw, stripY + 90f - dh);
                                }
                            }
                        }
                    }

                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    // The node may have been freed during the await; touching it afterwards is
                    // avoided.
                    if (!GodotObject.IsInstanceValid(this)) return "cancelled";
                    elapsed += (float)GetProcessDeltaTime();
                }

                // Reached after the full duration or an accepted skip; either counts as completed
                // unless an abort was seen.
                return _aborted || abortedCheck?.Invoke() == true ? "cancelled" : "completed";
            }
            finally
            {
                // Runs on every exit path, including the early return after the node became
                // invalid, so the layer never outlives the sequence.
                PopModalLayer(layer);
                _isPlayingModal = false;
            }
        }

        // ——— 立绘情绪 shader ———

        public static ShaderMaterial CreatePortraitMoodMaterial()
        {
            // Each call gets a fresh material on the shared shader, so moods on different
            // portraits don't affect each other.
            _portraitMoodShader ??= new Shader { Code = PortraitMoodShaderCode };
            return new ShaderMaterial { Shader = _portraitMoodShader };
        }

        /// <summary>
        /// 立绘情绪 POP：silhouette / reveal_flash / cold_glare / blood_fury。
        /// </summary>
        public static void ApplyPortraitMood(
            CanvasItem target,
            string moodName,
            string eyeGlowHex = null,
            string eyeOffsetUv = null,
            Node tweenHost = null)
        {
            if (target == null || !GodotObject.IsInstanceValid(target))
            {
                return;
            }

            // Null, blank, "normal", "clear" and "none" all restore the portrait; unrecognised
            // mood names do the same below.
            var moodKey = (moodName ?? "normal").Trim().ToLowerInvariant();
            if (moodKey is "" or "normal" or "clear" or "none")
            {
                ResetPortraitMood(target);
                return;
            }

            int moodCode = moodKey switch
            {
                "silhouette" => 1,
                "reveal_flash" => 2,
                "cold_glare" => 3,
                "blood_fury" => 4,
                _ => 0
            };
            if (moodCode == 0)
            {
                ResetPortraitMood(target);
                return;
            }

            // Whatever ShaderMaterial the target already has is reused and given the mood
            // parameters; only a target without one gets a new portrait material.
            var mat = target.Material as ShaderMaterial ?? CreatePortraitMoodMaterial();
            target.Material = mat;
            mat.SetShaderParameter("mood", moodCode);
            // time_sec is written only here, so the silhouette glow pulse holds this value until
            // the mood is applied again.
            mat.SetShaderParameter("time_sec", (float)(Time.GetTicksMsec() * 0.001));

            // Eye glow is enabled only when a color string is given; the shader uses it only in
            // silhouette mood.
            bool glowEnabled = !string.IsNullOrWhiteSpace(eyeGlowHex);
            mat.SetShaderParameter("eye_glow_enabled", glowEnabled ? 1f : 0f);
            if (glowEnabled)
            {
                // If parsing the color throws, the glow is switched back off rather than failing
                // the call.
                try
                {
                    var color = GodotColor.FromHtml(eyeGlowHex.Trim());
                    mat.SetShaderParameter("eye_glow_color", new Vector3(color.R, color.G, color.B));
                }
                catch
                {
                    mat.SetShaderParameter("eye_glow_enabled", 0f);
                }
            }

            // Eye positions are always written, falling back to the defaults in ParseEyeUvPair
            // when no override is given.
            ParseEyeUvPair(eyeOffsetUv, out Vector2 leftUv, out Vector2 rightUv);
            mat.SetShaderParameter("eye_left_uv", leftUv);
            mat.SetShaderParameter("eye_right_uv", rightUv);

            // reveal_flash starts fully white, plays a sound, fades to normal over 0.28 s and then
            // removes the mood entirely.
            if (moodCode == 2)
            {
                mat.SetShaderParameter("flash_amount", 1f);
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/Choose_brand");

                // The tween can be hosted by another node so it keeps running when the target is
                // freed; outside the tree no tween runs and flash_amount stays at 1.
                var host = tweenHost ?? target;
                if (host.IsInsideTree())
                {
                    var tw = host.CreateTween();
                    tw.TweenMethod(
                        Callable.From((float v) =>
                        {
                            if (GodotObject.IsInstanceValid(mat))
                            {
                                mat.SetShaderParameter("flash_amount", v);
                            }
                        }),
                        1f,
                        0f,
                        0.28)
                        .SetTrans(Tween.TransitionType.Cubic)
                        .SetEase(Tween.EaseType.Out);
                    // After the flash the material and modulate are cleared, leaving the portrait
                    // untinted.
                    tw.TweenCallback(Callable.From(() =>
                    {
                        if (GodotObject.IsInstanceValid(target))
                        {
                            ResetPortraitMood(target);
                        }
                    }));
                }
            }
            else
            {
                // Other moods must not keep a leftover flash from an earlier reveal_flash on a
                // reused material.
                mat.SetShaderParameter("flash_amount", 0f);
            }
        }

        /// <summary>
        /// 阴阳字幕逐段显字：每拍多显 chunkChars 个字，durationSeconds 内显完；中断或标签失效时返回 false。
        /// </summary>
        public static async Task<bool> PlayYinyangSubtitleTextRevealAsync(
            OfficialRichText label, string text, double durationSeconds = 0.5, int chunkChars = 1, Func<bool>? abortedCheck = null)
        {
            // Returns false only for an invalid label, an abort or a label freed mid-reveal; the
            // no-animation cases below return true.
            if (label == null || !GodotObject.IsInstanceValid(label))
            {
                return false;
            }
            // Content is set first so RevealTotal reflects the new text.
            label.SetContent(text ?? string.Empty);
            var display = label.Display;
            // Without a display or outside the tree the text is shown at once and counts as
            // success.
            if (display == null || !label.IsInsideTree())
            {
                return true;
            }
            int total = display.RevealTotal;
            int chunk = Math.Max(1, chunkChars);
            // Ceiling division into reveal steps spread evenly over the duration. Example: 10
            // characters, chunk 3 → 4 steps; 0.5 s → 0.125 s per step.
            int steps = (total + chunk - 1) / chunk;
            double stepSec = steps > 0 ? Math.Max(0.0, durationSeconds) / steps : 0.0;
            // Empty text or zero duration has nothing to animate; only a pending abort turns that
            // into false.
            if (total <= 0 || stepSec <= 0.0)
            {
                return abortedCheck?.Invoke() != true;
            }

            int shown = 0;
            double acc = 0.0;
            // Starts from nothing visible, then catches up by whole steps each frame, so a long
            // frame may reveal several chunks at once.
            display.SetRevealChars(0);
            while (shown < total)
            {
                if (abortedCheck?.Invoke() == true)
                {
                    return false;
                }
                await label.ToSignal(label.GetTree(), SceneTree.SignalName.ProcessFrame);
                if (!GodotObject.IsInstanceValid(label) || !GodotObject.IsInstanceValid(display))
                {
                    return false;
                }
                acc += label.GetProcessDeltaTime();
                // The leftover time is carried to the next frame so the total pace stays close to
                // the requested duration.
                while (acc >= stepSec && shown < total)
                {
                    acc -= stepSec;
                    shown = Math.Min(total, shown + chunk);
                }
                display.SetRevealChars(shown);
            }
            // Once every character is shown the display is handed -1 rather than the count.
            display.SetRevealChars(-1);
            return true;
        }

        /// <summary>
        /// Clears both material and tint; this removes any material the target had, not only a mood
        /// material.
        /// </summary>
        public static void ResetPortraitMood(CanvasItem target)
        {
            if (target == null || !GodotObject.IsInstanceValid(target))
            {
                return;
            }
            target.Material = null;
            target.Modulate = ClassicColorRules.WHITE;
        }

        private static void ParseEyeUvPair(string raw, out Vector2 leftUv, out Vector2 rightUv)
        {
            // Defaults sit at 34% of height, slightly below the shader's own defaults; these
            // values are always written.
            leftUv = OfficialSkinPresets.Vec(0.44f, 0.34f);
            rightUv = OfficialSkinPresets.Vec(0.56f, 0.34f);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            // Format "lx,ly;rx,ry": each side replaces its default only when it parses, so one bad
            // half keeps the other.
            if (raw.Contains(';', StringComparison.Ordinal))
            {
                var pair = raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (pair.Length >= 1 && TryParseUv(pair[0], out var l))
                {
                    leftUv = l;
                }
                if (pair.Length >= 2 && TryParseUv(pair[1], out var r))
                {
                    rightUv = r;
                }
                return;
            }

            // Format "lx,ly,rx,ry": all four must parse or nothing from this format applies; each
            // value is kept within 0.05–0.95.
            var parts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 4
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float lx)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float ly)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float rx)
                && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float ry))
            {
                leftUv = OfficialSkinPresets.Vec(Mathf.Clamp(lx, 0.05f, 0.95f), Mathf.Clamp(ly, 0.05f, 0.95f));
                rightUv = OfficialSkinPresets.Vec(Mathf.Clamp(rx, 0.05f, 0.95f), Mathf.Clamp(ry, 0.05f, 0.95f));
                return;
            }

            // Format "x,y": one eye given and the other mirrored across the vertical center.
            // Example: "0.4,0.3" → left (0.4,0.3), right (0.6,0.3).
            if (parts.Length == 2 && TryParseUv(raw, out var single))
            {
                leftUv = single;
                rightUv = OfficialSkinPresets.Vec(Mathf.Clamp(1f - single.X, 0.05f, 0.95f), single.Y);
            }
        }

        /// <summary>
        /// Parses "x,y" with invariant culture and clamps both into 0.05–0.95 so glows stay inside
        /// the portrait.
        /// </summary>
        private static bool TryParseUv(string token, out Vector2 uv)
        {
            uv = Vector2.Zero;
            var parts = token.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length != 2
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                return false;
            }
            uv = OfficialSkinPresets.Vec(Mathf.Clamp(x, 0.05f, 0.95f), Mathf.Clamp(y, 0.05f, 0.95f));
            return true;
        }

        // ——— 关键证词翻页（rashomon_echo） ———

        /// <summary>
        /// 关键证词翻页 POP（client_ui_effect：rashomon_echo）。
        /// args: title, lie_text, truth_text, contradict_label, stamp_text, portrait_model
        /// </summary>
        public async Task<string> PlayRashomonEchoAsync(
            IReadOnlyDictionary<string, string> args,
            Func<bool> abortedCheck = null)
        {
            // Resets the shared abort flag and marks a modal as playing before any layer is built.
            _aborted = false;
            _isPlayingModal = true;

            // Every text has a built-in fallback, so the card always has content even with empty
            // args.
            string title = ReadFirst(args, "title", "title_zh") ?? "证词虚实对质";
            string lieText = ReadFirst(args, "lie_text", "before_text") ?? "证词供述与现场物证不符。";
            string truthText = ReadFirst(args, "truth_text", "after_text") ?? "真相已现。";
            string contradictLabel = ReadFirst(args, "contradict_label", "contradict_clue") ?? "破绽已露";
            string stampText = ReadFirst(args, "stamp_text") ?? "伪证碎裂";
            string portraitModel = ReadFirst(args, "portrait_model", "suspect_portrait") ?? "巨魔王";

            // The layer is pushed before the try block, and the finally below pops it.
            var layer = PushModalLayer("DarkRashomonEchoLayer", RitualLayerOrder);
            var vs = GameViewportSize();
            var root = CreateViewportRoot(layer, "RashomonEchoRoot", Control.MouseFilterEnum.Stop);

            // A new shader per play; its parameters animate for this card only.
            var sepiaMat = new ShaderMaterial { Shader = new Shader { Code = RashomonA17SepiaShaderCode } };
            sepiaMat.SetShaderParameter("sepia_mix", 0f);
            sepiaMat.SetShaderParameter("flash_white", 0f);

            var gradeScrim = new ClassicImage
            {
                Name = "EchoSepiaGradeScrim",
                Texture = OfficialKitAssets.GetTexture(
                    "res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084"),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                MouseFilter = Control.MouseFilterEnum.Stop,
                Material = sepiaMat
            };
            OfficialSkinPresets.ApplyBox(gradeScrim, 0, 0, vs.X, vs.Y);
            root.AddChild(gradeScrim);

            // Card centered horizontally and a little above middle. Example: 1024×768 → width
            // min(928,714)=714, x 155, y 227; inner area 694×274.4.
            float cardW = MathF.Min(vs.X - 96f, 714f);
            float cardH = 294.4f;
            float cardX = MathF.Round((vs.X - cardW) * 0.5f);
            float cardY = MathF.Round((vs.Y - cardH) * 0.48f);

            var shell = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(root, "RashomonShellFrame");
            shell.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
            shell.StretchFlag = 3;
            shell.PatchMargins = OfficialSkinPresets.DialogShellPatch;
            shell.AlphaByte = 252;
            shell.BlockInput = true;
            // Pivot at the shell's center so scaling x toward zero folds the card around its
            // middle like a page turn.
            shell.PivotOffset = OfficialSkinPresets.Vec(cardW * 0.5f, cardH * 0.5f);
            OfficialSkinPresets.ApplyBox(shell, cardX, cardY, cardW, cardH);
            shell.RefreshVisual();

            float padding = 10f;
            float innerW = cardW - padding * 2f;
            float innerH = cardH - padding * 2f;
            var card = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(shell, "RashomonFlipCard");
            card.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084");
            card.StretchFlag = 3;
            card.PatchMargins = OfficialSkinPresets.LightPanelPatch;
            card.AlphaByte = 252;
            card.BlockInput = true;
            OfficialSkinPresets.ApplyBox(card, padding, padding, innerW, innerH);
            card.RefreshVisual();

            AddGoldHairline(card, "EchoTopGold", 6f, innerW - 20f, 10f);
            AddGoldHairline(card, "EchoBotGold", innerH - 6f - 2f, innerW - 20f, 10f);

            // The portrait column sits at the right; the text column takes the rest. Example:
            // inner width 694 → portrait 196 px, text width 694−48−196−10 = 440.
            float rightPad = 24f;
            float portraitW = 98f * 2.0f;
            float bodyTextW = innerW - rightPad * 2f - portraitW - 10f;

            // Falls back to a default portrait model; if neither loads the card has no portrait
            // and skips the mood changes.
            var suspectTex = OfficialAvatarLoader.LoadPortrait(portraitModel)
                ?? OfficialAvatarLoader.LoadPortrait("巨魔王");
            ClassicImage suspectImg = null;
            if (suspectTex != null)
            {
                suspectImg = new ClassicImage
                {
                    Name = "RashomonSuspectPortrait",
                    Texture = suspectTex,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    MouseFilter = Control.MouseFilterEnum.Ignore
                };
                float pLeft = innerW - rightPad - portraitW;
                float pTop = 20f * 2f;
                float pHeight = innerH - pTop - 14f * 2f - 16.2f * 2f;
                OfficialSkinPresets.ApplyBox(suspectImg, pLeft, pTop, portraitW, pHeight);
                card.AddChild(suspectImg);
                // The "lie" side shows the suspect in the cold grade; it switches to blood_fury
                // when the card turns.
                ApplyPortraitMood(suspectImg, "cold_glare", tweenHost: this);
            }

            var phaseBadge = OfficialModalHelper.CreateRichLabel(
                card, "EchoPhaseBadge", rightPad, 8f * 2f, innerW - rightPad * 2f, 12f * 2f,
                OfficialSkinPresets.WrapColor(255,
                    "【官面阳叙 · 冷白供词】  " + title, "#D"),
                16, (int)HorizontalAlignment.Left, true, 255, 0);

            var bodyRt = OfficialModalHelper.CreateRichLabel(
                card, "EchoBodyText", rightPad, 25f * 2f, bodyTextW, innerH - 65.6f * 2f,
                lieText, 18, (int)HorizontalAlignment.Left, false, 0x121423, 0);

            var clueHint = OfficialModalHelper.CreateRichLabel(
                card, "EchoClueHint", rightPad, innerH - 40f * 2f, bodyTextW, 14f * 2f,
                OfficialSkinPresets.WrapColor(0xFF0000, "破绽点：" + contradictLabel, "#D"),
                16, (int)HorizontalAlignment.Left, false, 0xFF0000, 0);

            Texture2D sealTexture = ContentCinematicAtoms.TryLoadClassicUiPng(VerdictSealKey);
            Sprite2D sealSprite = null;
            if (sealTexture != null)
            {
                float sealSide = 40f * 2f;
                sealSprite = new Sprite2D
                {
                    Name = "EchoVerdictSeal",
                    Texture = sealTexture,
                    Position = OfficialSkinPresets.Vec(
                        rightPad + bodyTextW - sealSide * 0.52f,
                        innerH * 0.56f),
                    Scale = OfficialSkinPresets.Vec(
                        sealSide / MathF.Max(1f, sealTexture.GetWidth()),
                        sealSide / MathF.Max(1f, sealTexture.GetHeight())),
                    Visible = false
                };
                card.AddChild(sealSprite);
            }

            // Continuations run asynchronously so completing a source from input handlers doesn't
            // run the rest of this method inside them.
            var flipTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var doneTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var inputTcs = _activeInputTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Two-step advance shared by the button, Space/Enter and TriggerActiveRashomonFlip:
            // the first call starts the turn, any later call completes the final wait, even while
            // the turn is still animating.
            _activeRashomonAdvanceAction = () =>
            {
                if (!flipTcs.Task.IsCompleted)
                {
                    flipTcs.TrySetResult(true);
                }
                else
                {
                    doneTcs.TrySetResult(true);
                }
            };

            float btnW = MathF.Max(126f * 2f, 129f * 2f);
            float btnH = 16f * 2f;
            // The button routes through the field, so after the finally clears it a late click
            // does nothing.
            var actionBtn = OfficialModalHelper.CreatePresetButton(
                card, "EchoActionBtn", "亮证翻页 · 戳破假供",
                MathF.Round((innerW - btnW) * 0.5f), innerH - 9f * 2f - btnH, btnW, btnH,
                () => _activeRashomonAdvanceAction?.Invoke(), true);

            try
            {
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/open");
                shell.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0f);
                var enterTween = CreateTween();
                enterTween.TweenProperty(shell, "modulate:a", 1f, 0.24);

                // Waits for either the first advance or an input result; a result from inputTcs
                // here can only be an Escape cancel.
                var completedTask = await Task.WhenAny(flipTcs.Task, inputTcs.Task);
                if (completedTask == inputTcs.Task || _aborted || abortedCheck?.Invoke() == true)
                {
                    return "cancelled";
                }

                // The button is disabled during the turn, though Space/Enter still reach the
                // advance action.
                actionBtn.SetDisabledState(true);

                SfxManager.Instance?.PlayOfficialEvent("static/scene/amb_lightning");
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/error_numbers");
                sepiaMat.SetShaderParameter("flash_white", 0.92f);

                // Fold: the shell narrows to 4% width with a slight tilt in 0.19 s while the white
                // flash fades over 0.28 s.
                var flipTween = CreateTween();
                flipTween.SetParallel(true);
                flipTween.TweenProperty(shell, "scale:x", 0.04f, 0.19).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
                flipTween.TweenProperty(shell, "rotation_degrees", 2f, 0.19);
                flipTween.TweenMethod(
                    Callable.From((float v) =>
                    {
                        if (GodotObject.IsInstanceValid(sepiaMat))
                        {
                            sepiaMat.SetShaderParameter("flash_white", v);
                        }
                    }),
                    0.92f, 0f, 0.28);

                // Content is swapped after 0.2 s, when the card is edge-on, so the change is
                // hidden by the fold.
                if (!await WaitSecondsAbortableAsync(0.2f, abortedCheck))
                {
                    return "cancelled";
                }

                // The screen grade switches fully to sepia at the same moment the card turns dark.
                sepiaMat.SetShaderParameter("sepia_mix", 1f);
                card.FramePaths = OfficialSkinPresets.Frames(SolidDarkDialogAsset);
                card.PatchMargins = SolidDarkDialogPatch;
                card.AlphaByte = 252;
                card.RefreshVisual();
                if (suspectImg != null)
                {
                    ApplyPortraitMood(suspectImg, "blood_fury", tweenHost: this);
                }

                phaseBadge.DefaultColorRgb = 0xF81D1D;
                phaseBadge.EdgeLen = 1;
                phaseBadge.SetContent(OfficialSkinPresets.WrapColor(
                    0xF81D1D,
                    "【A17旧忆覆页 · " + stampText + "】  " + title,
                    "#D"));

                bodyRt.DefaultColorRgb = 0xF5EED8;
                bodyRt.EdgeLen = 1;
                bodyRt.SetContent(truthText);
                clueHint.DefaultColorRgb = 0xFFD966;
                clueHint.EdgeLen = 1;
                clueHint.SetContent(OfficialSkinPresets.WrapColor(0xFFD966,
                    "朱笔已覆：" + stampText, "#D"));

                var flipBack = CreateTween();
                flipBack.SetParallel(true);
                flipBack.TweenProperty(shell, "scale:x", 1f, 0.21).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                flipBack.TweenProperty(shell, "rotation_degrees", 0f, 0.21);

                // The seal drops in from 1.55× scale with an overshooting ease while fading to 94%
                // opacity.
                if (sealSprite != null)
                {
                    var targetScale = sealSprite.Scale;
                    sealSprite.Visible = true;
                    sealSprite.Scale = targetScale * 1.55f;
                    sealSprite.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0f);
                    var sealTween = CreateTween();
                    sealTween.SetParallel(true);
                    sealTween.TweenProperty(sealSprite, "scale", targetScale, 0.24)
                        .SetTrans(Tween.TransitionType.Back)
                        .SetEase(Tween.EaseType.Out);
                    sealTween.TweenProperty(sealSprite, "modulate:a", 0.94f, 0.18);
                }

                // Short pause so the unfold and seal finish before the button offers the closing
                // step.
                if (!await WaitSecondsAbortableAsync(0.24f, abortedCheck))
                {
                    return "cancelled";
                }

                actionBtn.CaptionText = "真相已明 · 收卷";
                actionBtn.SetDisabledState(false);

                // The second advance ends with "completed"; Escape or any abort with "cancelled".
                var result = await Task.WhenAny(doneTcs.Task, inputTcs.Task);
                return result == inputTcs.Task || _aborted || abortedCheck?.Invoke() == true
                    ? "cancelled"
                    : "completed";
            }
            finally
            {
                // Clearing the action and input source here stops late key presses or clicks from
                // touching a finished card.
                _activeRashomonAdvanceAction = null;
                _activeInputTcs = null;
                PopModalLayer(layer);
                _isPlayingModal = false;
            }
        }

        // ——— 影神图 epilogue ———

        /// <summary>
        /// 影神图 epilogue：阳页翻至阴页并落印。
        /// args: bg_image_key?, yang_title, yang_text, yin_title, yin_poem, karma_side, stamp_label, duration_ms
        /// </summary>
        public async Task<string> PlayYingshentuEpilogueAsync(
            IReadOnlyDictionary<string, string> args,
            Func<bool> abortedCheck = null)
        {
            // Same start as the other modals: clear the abort flag and mark a modal as playing.
            _aborted = false;
            _isPlayingModal = true;

            string bgImageKey = ReadFirst(args, "bg_image_key", "image_key", "wdf_key")
                ?? "经典风格/aigc_dark8/dark_epilogue_ledger_lantern.png";

            string yangTitle = ReadFirst(args, "yang_title") ?? "阳册 · 官面结案";
            string yangText = ReadFirst(args, "yang_text") ?? "公文归档，尘埃落定。";
            string yinTitle = ReadFirst(args, "yin_title") ?? "阴册 · 朱笔血诗";
            string yinPoem = ReadFirst(args, "yin_poem") ?? "夜雨未散，孤灯犹明。";
            string stampLabel = ReadFirst(args, "stamp_label") ?? "阴册留魂";
            string karmaSide = (ReadFirst(args, "karma_side") ?? "yin").Trim().ToLowerInvariant();
            // Kept between 2.2 s and 15 s; it sets only the backdrop zoom length, while the card
            // timing uses fixed waits.
            int durationMs = Math.Clamp(ReadInt(args, "duration_ms", 5400), 2200, 15000);

            var layer = PushModalLayer("YingshentuEpilogueLayer", RitualLayerOrder);
            var vs = GameViewportSize();
            var root = CreateViewportRoot(layer, "YingshentuEpilogueRoot", Control.MouseFilterEnum.Stop);

            // 暗场
            var scrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(root, "EpilogueScrim");
            scrim.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
            scrim.StretchFlag = 3;
            scrim.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
            scrim.TintRgb = 0x000000;
            scrim.AlphaByte = 248;
            scrim.BlockInput = true;
            OfficialSkinPresets.ApplyBox(scrim, 0, 0, vs.X, vs.Y);
            scrim.RefreshVisual();

            // Art panel on the left, codex card on the right, both the same height. Example:
            // 1024×768 → height min(672,660)=660 at y 54; art 532 px wide, card 418 px wide at x
            // 578.
            float pad = 28f;
            float cardH = MathF.Min(vs.Y - 96f, 330f * 2f);
            float cardY = MathF.Round((vs.Y - cardH) * 0.5f);

            float artGap = 18f;
            float artW = MathF.Round((vs.X - pad * 2f - artGap) * 0.56f);
            float textX = pad;
            float cardW = vs.X - pad * 2f - artGap - artW;
            float cardOriginalH = cardH;
            float cardX = textX + artW + artGap;
            float cardOriginalY = cardY;

            // 背景图（Ken Burns 缓推）
            var artShell = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(root, "EpilogueArtShell");
            artShell.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
            artShell.StretchFlag = 3;
            artShell.PatchMargins = OfficialSkinPresets.DialogShellPatch;
            artShell.AlphaByte = 252;
            artShell.BlockInput = false;
            OfficialSkinPresets.ApplyBox(artShell, textX, cardY, artW, cardH);
            artShell.RefreshVisual();

            var bgTexture = ContentCinematicAtoms.TryLoadClassicUiPng(bgImageKey);
            // Without the background image the art shell stays empty and no zoom runs.
            if (bgTexture != null)
            {
                var bgMat = CreateScrollUvPanMaterial();
                bgMat.SetShaderParameter("uv_scale", OfficialSkinPresets.Vec(1f, 1f));
                bgMat.SetShaderParameter("uv_offset", OfficialSkinPresets.Vec(0f, 0f));
                var bgRect = new ClassicImage
                {
                    Name = "EpilogueBackdropArt",
                    Texture = bgTexture,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.Scale,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                    Material = bgMat
                };
                OfficialSkinPresets.ApplyBox(bgRect, 10f, 10f, artW - 20f, cardH - 20f);
                artShell.AddChild(bgRect);

                // Slow push-in: the UV window shrinks from 100% to 94% and stays centered, so at
                // the end a 3% inset is cut from every side.
                var kenBurns = CreateTween();
                kenBurns.TweenMethod(
                    Callable.From((float t) =>
                    {
                        float scale = Mathf.Lerp(1f, 0.94f, t);
                        float inset = (1f - scale) * 0.5f;
                        bgMat.SetShaderParameter("uv_scale", OfficialSkinPresets.Vec(scale, scale));
                        bgMat.SetShaderParameter("uv_offset", OfficialSkinPresets.Vec(inset, inset));
                    }),
                    0f,
                    1f,
                    durationMs / 1000d);
            }

            // 右侧影神图卡
            var cardShell = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(root, "EpilogueCodexShell");
            cardShell.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
            cardShell.StretchFlag = 3;
            cardShell.PatchMargins = OfficialSkinPresets.DialogShellPatch;
            cardShell.AlphaByte = 252;
            cardShell.BlockInput = true;
            // Pivot at the card's center so the page-turn scale folds around its middle.
            cardShell.PivotOffset = OfficialSkinPresets.Vec(cardW * 0.5f, cardOriginalH * 0.5f);
            OfficialSkinPresets.ApplyBox(cardShell, cardX, cardOriginalY, cardW, cardOriginalH);
            cardShell.RefreshVisual();

            float innerPad = 10f;
            float innerW = cardW - innerPad * 2f;
            float innerH = cardOriginalH - innerPad * 2f;
            var card = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(cardShell, "EpilogueCodexCard");
            card.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084");
            card.StretchFlag = 3;
            card.PatchMargins = OfficialSkinPresets.LightPanelPatch;
            card.AlphaByte = 252;
            card.BlockInput = true;
            OfficialSkinPresets.ApplyBox(card, innerPad, innerPad, innerW, innerH);
            card.RefreshVisual();

            AddGoldHairline(card, "CodexTopGold", 6f, innerW - 20f, 10f);
            AddGoldHairline(card, "CodexBotGold", innerH - 6f - 2f, innerW - 20f, 10f);

            float tPad = 24f;
            float tW = innerW - tPad * 2f;
            var entryTagRt = OfficialModalHelper.CreateRichLabel(
                card, "CodexEntryTag", tPad, tPad, tW, 12f * 2f,
                "《影神图 · 阳页》", 16, (int)HorizontalAlignment.Center, true, 0x5C3A1E, 0);

            var titleRt = OfficialModalHelper.CreateRichLabel(
                card, "CodexTitle", tPad, tPad + 14f * 2f + 4f, tW, 22.4f * 2f,
                yangTitle, 20, (int)HorizontalAlignment.Center, false, 0x121423, 0);

            var bodyRt = OfficialModalHelper.CreateRichLabel(
                card, "CodexBody", tPad, tPad + 41.6f * 2f, tW, innerH - 96f * 2f,
                yangText, 18, (int)HorizontalAlignment.Center, false, 0x5C3A1E, 0);

            var karmaRt = OfficialModalHelper.CreateRichLabel(
                card, "CodexKarmaFooter", tPad, innerH - 44.8f * 2f, tW, 14f * 2f,
                string.Empty, 16, (int)HorizontalAlignment.Center, false, 0xFFD966, 1);

            Texture2D sealTexture = ContentCinematicAtoms.TryLoadClassicUiPng(VerdictSealKey);
            Sprite2D sealSprite = null;
            if (sealTexture != null)
            {
                float sealSide = 36.8f * 2f;
                sealSprite = new Sprite2D
                {
                    Name = "EpilogueSealStamp",
                    Texture = sealTexture,
                    Position = OfficialSkinPresets.Vec(innerW - sealSide * 0.72f, innerH - 65.6f * 2f),
                    Scale = OfficialSkinPresets.Vec(
                        sealSide / MathF.Max(1f, sealTexture.GetWidth()),
                        sealSide / MathF.Max(1f, sealTexture.GetHeight())),
                    Visible = false
                };
                card.AddChild(sealSprite);
            }

            // 朱笔擦扫（-5°）
            float brushW = MathF.Min(cardW * 0.55f, vs.X * 0.35f);
            // Red stroke placed across the card at 44% of its height, tilted −5°, hidden until the
            // turn. Example with the sizes above: width min(229.9, 358.4)=229.9.
            var brushSlash = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(root, "CrimsonBrushSweep");
            brushSlash.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
            brushSlash.StretchFlag = 3;
            brushSlash.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
            brushSlash.TintRgb = 0xF81D1D;
            brushSlash.AlphaByte = 225;
            brushSlash.BlockInput = false;
            brushSlash.MouseFilter = Control.MouseFilterEnum.Ignore;
            brushSlash.RotationDegrees = -5f;
            brushSlash.Visible = false;
            OfficialSkinPresets.ApplyBox(brushSlash, cardX, cardOriginalY + cardOriginalH * 0.44f, brushW, 24f);
            brushSlash.RefreshVisual();

            // The task source is created before the close button, whose handler completes it;
            // Escape completes it with "cancelled", and Space/Enter with "completed" even before
            // the button appears.
            _activeInputTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            float btnW = MathF.Max(72f * 2f, 72f * 2f);
            float btnH = 16f * 2f;
            var closeBtn = OfficialModalHelper.CreatePresetButton(
                card, "EpilogueCloseBtn", "合卷归档",
                MathF.Round((innerW - btnW) * 0.5f), innerH - 9f * 2f - btnH, btnW, btnH,
                () => _activeInputTcs?.TrySetResult("completed"), false);
            // The close button stays hidden until the page has turned and settled.
            closeBtn.Visible = false;

            try
            {
                cardShell.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0f);
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/open");
                var enterTween = CreateTween();
                enterTween.TweenProperty(cardShell, "modulate:a", 1f, 0.30);

                // Holds on the light page for 1.25 s after the fade-in before the stroke and the
                // turn start.
                if (!await WaitSecondsAbortableAsync(1.25f, abortedCheck))
                {
                    return "cancelled";
                }

                SfxManager.Instance?.PlayOfficialEvent("ui/ui/Choose_brand");

                brushSlash.Visible = true;
                brushSlash.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.92f);
                // Stroke slides right to end flush with the card's right edge, never closer than
                // 20 px to the screen edge, fading out over the same 0.30 s. Example: min(774.1,
                // 766.1) = 766.1.
                float brushEndX = MathF.Min(vs.X - brushW - 20f, cardX + cardW - brushW);

                var brushTween = CreateTween();
                brushTween.SetParallel(true);
                brushTween.TweenProperty(brushSlash, "position:x", brushEndX, 0.30).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
                brushTween.TweenProperty(brushSlash, "modulate:a", 0f, 0.30).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);

                // 翻页：收窄后换阴页内容
                var flipTween = CreateTween();
                // Fold the card to 3% width; the content swap waits 0.23 s so it happens while the
                // card is edge-on.
                flipTween.TweenProperty(cardShell, "scale:x", 0.03f, 0.22).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
                if (!await WaitSecondsAbortableAsync(0.23f, abortedCheck))
                {
                    return "cancelled";
                }

                // Dark frame and light text colors make the turned page; the labels keep their
                // positions.
                card.FramePaths = OfficialSkinPresets.Frames(SolidDarkDialogAsset);
                card.PatchMargins = SolidDarkDialogPatch;
                card.AlphaByte = 252;
                card.RefreshVisual();

                entryTagRt.DefaultColorRgb = 0xFFD966;
                entryTagRt.EdgeLen = 1;
                entryTagRt.SetContent("《影神图 · 阴页》");
                titleRt.DefaultColorRgb = 0xF81D1D;
                titleRt.EdgeLen = 1;
                titleRt.SetContent(yinTitle);
                bodyRt.DefaultColorRgb = 0xF5EED8;
                bodyRt.EdgeLen = 1;
                bodyRt.SetContent(yinPoem);
                // "yang" and "split" have their own footer wording; any other value, including the
                // default "yin", uses the last form.
                string karmaLabel = karmaSide switch
                {
                    "yang" => "【阳册已记 · " + stampLabel + "】公门清誉留名，暗夜犹存余叹",
                    "split" => "【阴阳双落 · " + stampLabel + "】阳册结案，阴页留魂",
                    _ => "【阴册留魂 · " + stampLabel + "】《影神图》暗页已录此间因果",
                };
                karmaRt.SetContent(OfficialSkinPresets.WrapColor(0xFFD966, karmaLabel, "#D"));

                var flipBack = CreateTween();
                flipBack.TweenProperty(cardShell, "scale:x", 1f, 0.23).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);

                if (sealSprite != null)
                {
                    var targetScale = sealSprite.Scale;
                    sealSprite.Visible = true;
                    sealSprite.Scale = targetScale * 1.5f;
                    sealSprite.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0f);
                    var sealTween = CreateTween();
                    sealTween.SetParallel(true);
                    sealTween.TweenProperty(sealSprite, "scale", targetScale, 0.25).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
                    sealTween.TweenProperty(sealSprite, "modulate:a", 0.94f, 0.18);
                }

                SfxManager.Instance?.PlayOfficialEvent("ui_new/ui_new/ui_hud_achievement");

                // Lets the unfold and seal animation settle before the close control appears.
                if (!await WaitSecondsAbortableAsync(0.45f, abortedCheck))
                {
                    return "cancelled";
                }

                brushSlash.Visible = false;
                closeBtn.Visible = true;

                // Blocks until Escape, Space/Enter or the close button completes the task; a task
                // already completed earlier makes this return at once.
                return await _activeInputTcs.Task == "cancelled" || _aborted ? "cancelled" : "completed";
            }
            finally
            {
                // Clearing the shared source here keeps later key presses from completing a
                // finished task.
                _activeInputTcs = null;
                PopModalLayer(layer);
                _isPlayingModal = false;
            }
        }

        /// <summary>
        /// A 2-px gold divider; EnsureKitChild reuses a child with the same name under that parent.
        /// </summary>
        private static void AddGoldHairline(Node parent, string name, float y, float width, float x = 0f)
        {
            var line = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent, name);
            line.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
            line.StretchFlag = 3;
            line.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
            line.AlphaByte = 228;
            line.BlockInput = false;
            line.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(line, x, y, width, 2);
            line.RefreshVisual();
        }

        // ——— Vars / Args ———

        private sealed record ScrollCaptionBeat(float AtPct, string Text);

        /// <summary>
        /// Accepts a JSON array whose items are objects with at_pct and text (or caption), or plain
        /// strings. Items without a valid at_pct, and plain strings, start at index × 0.45, so the
        /// third is at 0.9; given values are clamped to 0–0.95. Blank items are skipped but still
        /// count toward the index.
        /// </summary>
        private static List<ScrollCaptionBeat> ParseCaptionBeats(IReadOnlyDictionary<string, string> args)
        {
            var list = new List<ScrollCaptionBeat>();
            // Invalid JSON or a non-array root yields no beats, which leads to the plain-field
            // fallback below.
            if (args.TryGetValue("caption_beats", out var jsonRaw) && !string.IsNullOrWhiteSpace(jsonRaw))
            {
                try
                {
                    using var doc = JsonDocument.Parse(jsonRaw);
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        int idx = 0;
                        foreach (var el in doc.RootElement.EnumerateArray())
                        {
                            if (el.ValueKind == JsonValueKind.Object)
                            {
                                float at = el.TryGetProperty("at_pct", out var atEl) && atEl.ValueKind == JsonValueKind.Number && atEl.TryGetSingle(out var atVal)
                                    ? Mathf.Clamp(atVal, 0f, 0.95f)
                                    : idx * 0.45f;
                                string text = null;
                                if (el.TryGetProperty("text", out var textEl) && textEl.ValueKind == JsonValueKind.String)
                                    text = textEl.GetString();
                                else if (el.TryGetProperty("caption", out var capEl) && capEl.ValueKind == JsonValueKind.String)
                                    text = capEl.GetString();
                                if (!string.IsNullOrWhiteSpace(text))
                                    list.Add(new ScrollCaptionBeat(at, text.Trim()));
                            }
                            else if (el.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(el.GetString()))
                            {
                                list.Add(new ScrollCaptionBeat(idx * 0.45f, el.GetString().Trim()));
                            }
                            idx++;
                        }
                    }
                }
                catch (JsonException)
                {
                    // 退化单条 caption
                }
            }

            // Fallback: up to two captions from plain fields, shown at 8% and 56% of the run.
            if (list.Count == 0)
            {
                string cap1 = ReadFirst(args, "caption1", "caption", "caption_zh", "text");
                string cap2 = ReadFirst(args, "caption2");
                if (!string.IsNullOrWhiteSpace(cap1)) list.Add(new ScrollCaptionBeat(0.08f, cap1.Trim()));
                if (!string.IsNullOrWhiteSpace(cap2)) list.Add(new ScrollCaptionBeat(0.56f, cap2.Trim()));
            }
            return list;
        }

        /// <summary>
        /// Returns the trimmed value of the first key with non-blank text, or null when none has
        /// any.
        /// </summary>
        private static string ReadFirst(IReadOnlyDictionary<string, string> args, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (args.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v))
                {
                    return v.Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Invariant culture so "0.5" parses the same on every locale; NaN and infinities fall back
        /// to the default.
        /// </summary>
        private static float ReadFloat(IReadOnlyDictionary<string, string> args, string key, float fallback)
        {
            if (args.TryGetValue(key, out var raw) &&
                float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
                float.IsFinite(value))
            {
                return value;
            }
            return fallback;
        }

        /// <summary>
        /// Integer parse with invariant culture; any failure, including overflow, returns the
        /// fallback.
        /// </summary>
        private static int ReadInt(IReadOnlyDictionary<string, string> args, string key, int fallback)
        {
            if (args.TryGetValue(key, out var raw) &&
                int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
            return fallback;
        }

        /// <summary>
        /// Patch margins paired with SolidDarkDialogAsset whenever a flip card is turned to its
        /// dark side.
        /// </summary>
        private static readonly Vector4I SolidDarkDialogPatch = new Vector4I(20, 9, 29, 17);
    }
}
