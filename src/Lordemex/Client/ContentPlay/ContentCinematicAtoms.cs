/*
 * Plays short cinematic effects on temporary CanvasLayers owned by one node: a freeze-frame
 * verdict card, a line of dialogue that is typed, backspaced and retyped, and a two-line crosscut
 * with a closing caption. Two further effects are passed on to ContentDarkCinemaOverlay. Each
 * local effect resets the shared _aborted flag, sets _playing, pushes a layer through PushLayer
 * and waits frame by frame through WaitSecondsAbortableAsync. Its finally block pops the layer and
 * clears _playing. CancelAll, also run from _ExitTree, sets _aborted, kills the tracked tween,
 * releases any pending input wait with "cancelled" and frees every tracked layer, so running
 * effects return "cancelled" at their next check.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.ContentProcess;
using FileAccess = Godot.FileAccess;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 电影特效原子 (Cinematic Atoms)。
///
/// 挂载于宿主节点下（单例）。提供以下脚本原子事件：
/// <list type="bullet">
///   <item><c>PlayColdOpenFreezeAsync</c> — 冷开场定帧 + 验示卡片。</item>
///   <item><c>PlaySubtextBackspaceAsync</c> — 表里不一退格改口（"换字连删"）。</item>
///   <item><c>PlayParallelCrosscutAsync</c> — 双线并行快切 + 剧尾大字。</item>
///   <item><c>PlayMotionComicPanelAsync</c> — 转交 <see cref="ContentDarkCinemaOverlay"/> 的卷轴运镜。</item>
///   <item><c>PlayRashomonGhostReplayAsync</c> — 转交 <see cref="ContentDarkCinemaOverlay"/> 的罗生门回放。</item>
/// </list>
///
/// 设计纪律：
///  1. 每个原子都是独立的 Async Task；
///  2. 不影响 <see cref="ContentPlayer"/> 生命周期 —— 自带蒙版 CanvasLayer；
///  3. 全部可中断 (<see cref="CancelAll"/>)；
///  4. 文案均可由参数覆盖，缺省时使用内置默认文案。
/// </summary>
public sealed partial class ContentCinematicAtoms : Node
{
    /// <summary>
    /// Backdrop used by the backspace effect's dialogue box, paired with DialogueBgPatch as its
    /// nine-slice margins.
    /// </summary>
    private const string DialogueBgAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_对话框_bg2.tcp";
    private static readonly Vector4I DialogueBgPatch = new Vector4I(20, 9, 29, 17);

    /// <summary>
    /// Assigned in _Ready, not in Ensure, and cleared in _ExitTree only while it still points at
    /// the leaving node, so a newer node is never unset by an older one.
    /// </summary>
    public static ContentCinematicAtoms? Instance { get; private set; }

    /// <summary>
    /// Holds every layer made by PushLayer, so CancelAll can free the layers of effects that are
    /// still awaiting; PopLayer drops an entry when its effect ends.
    /// </summary>
    private readonly List<CanvasLayer> _activeLayers = new();
    /// <summary>
    /// Pending wait for the click or key that ends the backspace effect; CancelAll completes it
    /// with "cancelled" so the awaiting method resumes and exits.
    /// </summary>
    private TaskCompletionSource<string>? _activeInputTcs;
    /// <summary>
    /// The cold open stores its card pop-in tween here, killing any earlier one first, so CancelAll
    /// can stop it mid-animation.
    /// </summary>
    private Tween? _activeTween;
    private bool _playing;
    /// <summary>
    /// Each effect sets this back to false on entry, so an abort raised before the effect started
    /// does not cancel it.
    /// </summary>
    private bool _aborted;

    /// <summary>当前是否有电影原子在播放。</summary>
    public bool IsPlaying => _playing;

    /// <summary>
    /// Returns the live Instance if there is one; otherwise creates a node, adds it under host and
    /// returns it.
    /// </summary>
    public static ContentCinematicAtoms Ensure(Node host)
    {
        // IsInstanceValid rejects a node that was freed while Instance still referenced it.
        if (Instance != null && GodotObject.IsInstanceValid(Instance)) return Instance;
        var c = new ContentCinematicAtoms { Name = "ContentCinematicAtoms" };
        host.AddChild(c);
        return c;
    }

    public override void _Ready()
    {
        base._Ready();
        Instance = this;
    }

    public override void _ExitTree()
    {
        // Cancels before Instance is cleared, so pending awaits are released and layers are freed
        // while the node leaves the tree.
        CancelAll();
        if (Instance == this) Instance = null;
        base._ExitTree();
    }

    /// <summary>中断所有当前原子并清理临时图层。</summary>
    public void CancelAll()
    {
        // Setting the flag first makes every WaitSecondsAbortableAsync loop stop on its next frame
        // and return false.
        _aborted = true;
        _playing = false;
        _activeTween?.Kill();
        _activeTween = null;
        // TrySetResult does nothing if a click already completed the wait, so cancelling after
        // input does not throw.
        _activeInputTcs?.TrySetResult("cancelled");
        _activeInputTcs = null;
        // QueueFree defers deletion to the end of the frame; IsInstanceValid skips layers that
        // were already freed elsewhere.
        foreach (var cl in _activeLayers)
            if (GodotObject.IsInstanceValid(cl)) cl.QueueFree();
        _activeLayers.Clear();
    }

    /// <summary>
    /// A higher Layer draws above a lower one: the backspace effect uses 92, the cold open 93 and
    /// the crosscut 95.
    /// </summary>
    private CanvasLayer PushLayer(string name, int layerOrder = 93)
    {
        var cl = new CanvasLayer { Name = name, Layer = layerOrder };
        AddChild(cl);
        _activeLayers.Add(cl);
        return cl;
    }

    /// <summary>
    /// A null layer is ignored. The layer is removed from the list before it is freed, so a later
    /// CancelAll does not queue it again.
    /// </summary>
    private void PopLayer(CanvasLayer? layer)
    {
        if (layer == null) return;
        _activeLayers.Remove(layer);
        if (GodotObject.IsInstanceValid(layer)) layer.QueueFree();
    }

    /// <summary>
    /// Falls back to GAME_W by GAME_H when there is no viewport or when either visible dimension is
    /// 1 pixel or less, so a 0×0 rect before layout still yields the game size.
    /// </summary>
    private static Godot.Vector2 ViewSize(Node node)
    {
        var vp = node.GetViewport();
        Godot.Vector2 s = vp?.GetVisibleRect().Size ?? OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);
        return s.X > 1f && s.Y > 1f ? s : OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);
    }

    /// <summary>
    /// Builds a plain Control, sizes it with ApplyBox and attaches it. Full-screen roots pass Stop,
    /// so clicks do not reach the scene underneath.
    /// </summary>
    private static Control MakeControl(Node parent, string name, float x, float y, float w, float h, Control.MouseFilterEnum filter)
    {
        var c = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        c.Name = name;
        c.MouseFilter = filter;
        OfficialSkinPresets.ApplyBox(c, x, y, w, h);
        parent.AddChild(c);
        return c;
    }

    /// <summary>
    /// Tries the classic asset loader first and returns frame [0,0] when the asset is valid, is not
    /// a fallback and has at least one direction and one frame. Otherwise it reads the raw pack
    /// bytes and decodes them as PNG. Returns null for a blank key, an asset found neither in the
    /// pack nor on disk, empty bytes, a failed decode, or an exception, which is logged.
    /// </summary>
    internal static Texture2D? TryLoadClassicUiPng(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        try
        {
            string pk = ResourcePackRegistry.KeyFromAssetPath(key);
            // The key must exist either as a pack asset or as a file path before any loading is
            // attempted.
            if (!OfficialUiTextureLoader.HasClassicPackAsset(pk) && !FileAccess.FileExists(key)) return null;
            ClassicAssetLoader.WasAsset was = OfficialUiTextureLoader.LoadClassicWas(key);
            if (was != null && was.Valid && !was.IsFallback && was.DirectionNum > 0 && was.FrameNum > 0)
                return was.Frames[0, 0];
            byte[]? bytes = OfficialUiTextureLoader.ReadClassicPackBytes(pk);
            if (bytes == null || bytes.Length == 0) return null;
            var img = new Image();
            if (img.LoadPngFromBuffer(bytes) == Error.Ok)
                return ImageTexture.CreateFromImage(img);
        }
        catch (Exception ex)
        {
            GameLog.D("[CinematicAtoms] ClassicUI PNG 加载回退 key=" + key + ": " + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Counts real frames: each ProcessFrame subtracts that frame's delta from the remaining time.
    /// The floor of 0.01s makes a zero or negative time wait at least one frame. At 60 fps (delta ≈
    /// 0.0167), 0.08s lasts 5 frames. Returns false on abort, or when the node is freed while
    /// waiting.
    /// </summary>
    private async Task<bool> WaitSecondsAbortableAsync(float seconds, Func<bool>? abortedCheck)
    {
        double remain = Math.Max(0.01f, seconds);
        while (remain > 0 && !_aborted && abortedCheck?.Invoke() != true)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // After the await the node may already be freed, so it is checked before
            // GetProcessDeltaTime is called on it.
            if (!IsInstanceValid(this)) return false;
            remain -= GetProcessDeltaTime();
        }
        // Checked again so that an abort raised during the last frame still counts as cancelled.
        return !_aborted && abortedCheck?.Invoke() != true;
    }

    // ============================================================
    // 1. 冷开场定帧 + 验示卡片 (PlayColdOpenFreeze)
    // ============================================================

    /// <summary>冷开场定帧。
    /// args: title / subtitle / verdict / duration_ms。
    /// 效果: 蒙版层 → FollowCamera 微转 + zoom 推 → A18 氛围 → verdict 卡片弹入 →
    ///       收束音效 → Tween 还原。返回 "completed" / "cancelled"。
    /// </summary>
    public async Task<string> PlayColdOpenFreezeAsync(IReadOnlyDictionary<string, string> args, Func<bool>? abortedCheck = null)
    {
        // Resets the shared flags; see _aborted for why an earlier abort does not carry over.
        _aborted = false;
        _playing = true;

        // 空串/空白同样回退到默认文案。
        string title = args.TryGetValue("title", out string? t) && !string.IsNullOrWhiteSpace(t) ? t : "东门暗闸 · 亥时三刻";
        string subtitle = args.TryGetValue("subtitle", out string? st) && !string.IsNullOrWhiteSpace(st) ? st : "「水鬼借潮 · 盐船失踪案」";
        string verdict = args.TryGetValue("verdict", out string? v) && !string.IsNullOrWhiteSpace(v) ? v : "一纸湿墨官账，牵出二十年渡口暗流";
        // A missing or unparsable value gives 1900 ms; parsed values are clamped to 1500–4500, so
        // "800" becomes 1500 and "9000" becomes 4500.
        int durationMs = args.TryGetValue("duration_ms", out string? dm) && int.TryParse(dm, out int dmi) ? Math.Clamp(dmi, 1500, 4500) : 1900;

        // 入场氛围: A18 昏黄湿冷东门暗闸档位
        var atmos = ContentAtmosphereCanvas.Ensure(this);
        // Captured before A18 is applied, so the previous preset can be restored both in the outro
        // and in finally.
        string? prevAtmosPresetId = atmos.CurrentPresetId;

        // 蒙版层
        var layer = PushLayer("ColdOpenFreezeLayer", 93);
        // The full-screen Stop root blocks input to the scene underneath for as long as the layer
        // exists.
        var root = MakeControl(layer, "ColdOpenRoot", 0, 0,
            ViewSize(this).X, ViewSize(this).Y, Control.MouseFilterEnum.Stop);

        var cam = FollowCamera.Instance;
        // Camera snapshot taken for restoration. Without a camera, neutral defaults are used. Zoom
        // is stored as a rounded integer percent, so Zoom2D 1.0 becomes 100.
        bool savedIgnoreRot = cam?.IgnoreRotation ?? true;
        float savedRot = cam?.Rotation ?? 0f;
        int savedZoomPct = cam != null ? (int)MathF.Round(cam.Zoom2D * 100f) : 100;

        try
        {
            atmos.ApplyPreset("A18");
            SfxManager.Instance?.PlayOfficialEvent("ui_huodong2/heiguqiehun/heiguqiehun_bullettime");
            SfxManager.Instance?.PlayOfficialEvent("static/scene/eff0018");

            if (cam != null && GodotObject.IsInstanceValid(cam))
            {
                // IgnoreRotation must be off for the small negative tilt to show on screen.
                cam.IgnoreRotation = false;
                cam.Rotation = -0.048f;
                // Pushes the zoom in by 14 points, clamped to 80–150: 100 becomes 114, 140 becomes
                // 150.
                cam.ApplyZoomPercent(Math.Clamp(savedZoomPct + 14, 80, 150));
            }

            // Verdict card — 宽底 .tcp 九宫格
            float cardW = MathF.Min(ViewSize(this).X - 96f, 546f);
            const float cardH = 140.8f;
            float cx = MathF.Round((ViewSize(this).X - cardW) / 2);
            float cy = MathF.Round((ViewSize(this).Y - cardH) * 0.44f);

            var card = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(root, "VerdictPaperCard", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            card.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084");
            card.StretchFlag = 3;

            card.PatchMargins = OfficialSkinPresets.LightPanelPatch;
            card.AlphaByte = 250;

            // Pivot at the card centre, so the starting 1.16 scale and the tilt act around its
            // middle while the tween shrinks the scale to 1.
            card.PivotOffset = new Godot.Vector2(cardW * 0.5f, cardH * 0.5f);
            card.Rotation = -0.032f; // 微倾
            card.Scale = new Godot.Vector2(1.16f, 1.16f);

            OfficialSkinPresets.ApplyBox(card, cx, cy, cardW, cardH);
            card.RefreshVisual();

            var topGold = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(card, "TopGoldTrim", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            topGold.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
            topGold.StretchFlag = 3;
            topGold.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
            // The trims sit 10 px in from each side, 6 px from the top and bottom edges, and are 2
            // px tall.
            OfficialSkinPresets.ApplyBox(topGold, 10, 6, cardW - 20, 2);
            topGold.RefreshVisual();

            var botGold = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(card, "BotGoldTrim", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            botGold.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
            botGold.StretchFlag = 3;
            botGold.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
            OfficialSkinPresets.ApplyBox(botGold, 10, cardH - 6 - 2, cardW - 20, 2);
            botGold.RefreshVisual();

            // AIGC 篆书验示印（卡片右侧）+ 三行标签
            const string yinyangVerdictSealPngKey = "经典风格/aigc_phase25/yinyang_verdict_seal.png";
            // The seal is optional: when it fails to load, the labels take the wider content width
            // instead.
            Texture2D? verdictSealTex = TryLoadClassicUiPng(yinyangVerdictSealPngKey);
            if (verdictSealTex != null)
            {
                // Diameter is 140.8 − 25.2 = 115.6. The scale fits the texture into that square on
                // each axis, and MathF.Max(1, …) keeps a zero-sized texture from dividing by zero.
                // Sprite2D is centred by default, so the position is the seal's centre.
                float sealDiameter = cardH - 25.2f;
                var sealSprite = new Sprite2D
                {
                    Name = "AigcVerdictSealStamp",
                    Texture = verdictSealTex,
                    Position = new Godot.Vector2(cardW - sealDiameter * 0.62f, cardH * 0.52f),
                    Scale = new Godot.Vector2(sealDiameter / MathF.Max(1f, verdictSealTex.GetWidth()), sealDiameter / MathF.Max(1f, verdictSealTex.GetHeight())),
                    Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.9f),
                };
                card.AddChild(sealSprite);
            }
            // Leaves room for the seal: with cardW 546, 546 − 133.76 − 24 = 388.24; without the
            // seal, 546 − 48 = 498.
            float contentW = verdictSealTex != null ? cardW - cardH * 0.95f - 24f : cardW - 48f;
            OfficialModalHelper.CreateRichLabel(card, "CardSub", 24f, 16f, contentW, 24f, subtitle, 16, 0, true, 0xF81D1D, 0);
            OfficialModalHelper.CreateRichLabel(card, "CardTitle", 24f, 40f, contentW, 38f, title, 28, 0, true, 0x121423, 0);
            OfficialModalHelper.CreateRichLabel(card, "CardVerdict", 24f, 78f, contentW, 28f, verdict, 16, 0, true, 0x5C3A1E, 0);

            // Card Tween: 0.22s back ease out，随后保持 duration_ms
            _activeTween?.Kill();
            // Tracked so CancelAll can kill it; the Back/Out pair overshoots slightly before
            // settling at scale 1.
            _activeTween = CreateTween();
            _activeTween.TweenProperty(card, "scale", Godot.Vector2.One, 0.22).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            // The hold starts with the 0.22s pop-in, so the pop-in is counted inside durationMs
            // rather than added to it.
            if (!await WaitSecondsAbortableAsync(durationMs / 1000f, abortedCheck)) return "cancelled";

            // 收束
            SfxManager.Instance?.PlayOfficialEvent("ui/ui/Choose_brand");
            // Runs the tilt reset, fade-out and camera rotation in parallel. This tween is not
            // stored in _activeTween.
            Tween outroT = CreateTween(); outroT.SetParallel(true);
            outroT.TweenProperty(card, "rotation", 0f, 0.36);
            outroT.TweenProperty(card, "modulate:a", 0f, 0.42);
            if (cam != null && GodotObject.IsInstanceValid(cam))
                outroT.TweenProperty(cam, "rotation", savedRot, 0.38);
            // The atmosphere is restored here so the fade-out plays over it; finally applies the
            // same restore again on every exit path.
            if (string.IsNullOrEmpty(prevAtmosPresetId)) atmos.ClearPreset();
            else atmos.ApplyPreset(prevAtmosPresetId);

            // 0.45s outlasts the longest outro track, the 0.42s fade.
            if (!await WaitSecondsAbortableAsync(0.45f, abortedCheck)) return "cancelled";
            return "completed";
        }
        finally
        {
            // Runs on completion, cancellation and exceptions alike. It snaps the camera to its
            // saved rotation, IgnoreRotation and zoom, even if the outro tween has not finished.
            if (cam != null && GodotObject.IsInstanceValid(cam))
            {
                cam.Rotation = savedRot;
                cam.IgnoreRotation = savedIgnoreRot;
                cam.ApplyZoomPercent(savedZoomPct);
            }
            if (string.IsNullOrEmpty(prevAtmosPresetId)) atmos.ClearPreset();
            else atmos.ApplyPreset(prevAtmosPresetId);
            // Freeing the layer also frees the card and labels built under it.
            PopLayer(layer);
            _playing = false;
        }
    }

    // ============================================================
    // 2. 表里不一退格 (PlaySubtextBackspace)
    // ============================================================

    /// <summary>表里不一退格（"换字连删"）。
    /// args:
    ///   speaker        — 说话人名字（例: "惊慌水手"）
    ///   portrait_model — 立绘模型；可选
    ///   prefix         — 共现前缀（真假共有的开头）
    ///   truth_word     — 真相句子（例: "看见孙管事提着黑匣悄悄开了三号水闸！"）
    ///   lie_word       — 改口后的谎言结尾（例: "一头扎在舱底睡大觉，半步都没敢踏出甲板！"）
    ///   pause_ms       — 打完真相后到退格前的停顿
    ///   type_ms        — 每字打字间隔（ms）
    ///   payload        — "speaker|prefix|truth_word|lie_word[|portrait_model]"
    /// 返回 "completed" / "cancelled"。
    /// </summary>
    public async Task<string> PlaySubtextBackspaceAsync(IReadOnlyDictionary<string, string> args, Func<bool>? abortedCheck = null)
    {
        _aborted = false;
        _playing = true;

        string speaker = args.TryGetValue("speaker", out string? sp) && !string.IsNullOrWhiteSpace(sp) ? sp : "惊慌水手";
        // An empty model skips the portrait. Unlike speaker, present-but-blank values of prefix,
        // truth_word and lie_word are used as given.
        string portraitModel = args.TryGetValue("portrait_model", out string? pm) ? pm : string.Empty;
        // When truth_word or lie_word is supplied and prefix is not, the prefix defaults to empty,
        // so custom sentences are not joined to the built-in opening.
        bool splitSentences = args.ContainsKey("truth_word") || args.ContainsKey("lie_word");
        string prefix = args.TryGetValue("prefix", out string? pr) ? pr : (splitSentences ? string.Empty : "昨夜亥时我确实……");
        string truthWord = args.TryGetValue("truth_word", out string? tw) ? tw : "看见孙管事提着黑匣悄悄开了三号水闸！";
        string lieWord = args.TryGetValue("lie_word", out string? lw) ? lw : "一头扎在舱底睡大觉，半步都没敢踏出甲板！";
        // Pause is clamped to 250–1500 ms (default 500), and per-character typing to 18–60 ms
        // (default 28).
        int pauseMs = args.TryGetValue("pause_ms", out string? pm2) && int.TryParse(pm2, out int pmi) ? Math.Clamp(pmi, 250, 1500) : 500;
        int typeMs = args.TryGetValue("type_ms", out string? tm) && int.TryParse(tm, out int tmi) ? Math.Clamp(tmi, 18, 60) : 28;

        // The payload replaces the separate keys only when it has at least four fields. "a|b|c"
        // leaves the earlier values in place, a fifth field sets the portrait, and any further
        // fields are ignored.
        if (args.TryGetValue("payload", out string? plp) && plp.Contains('|'))
        {
            // payload 单文本: "speaker|prefix|truth_word|lie_word"
            var p = plp.Split('|');
            if (p.Length >= 4) { speaker = p[0]; prefix = p[1]; truthWord = p[2]; lieWord = p[3]; if (p.Length >= 5) portraitModel = p[4]; }
        }

        var layer = PushLayer("SubtextBackspaceLayer", 92);
        var root = MakeControl(layer, "SubtextRoot", 0, 0,
            ViewSize(this).X, ViewSize(this).Y, Control.MouseFilterEnum.Stop);

        // The box is centred horizontally, with its bottom edge 36 px above the bottom of the
        // view.
        float dw = ContentPresentationConstants.MessageWindowWidth((int)ViewSize(this).X);
        const float dh = 174f;
        float dx = MathF.Round((ViewSize(this).X - dw) / 2);
        float dy = MathF.Round(ViewSize(this).Y - dh - 36f);

        var box = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(root, "SubtextDialogBack", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        box.FramePaths = OfficialSkinPresets.Frames(DialogueBgAsset);
        box.StretchFlag = 3;
        box.PatchMargins = DialogueBgPatch;
        box.BlockInput = true;
        OfficialSkinPresets.ApplyBox(box, dx, dy, dw, dh);
        box.RefreshVisual();

        // Placed at y −24, so the speaker name sits just above the box.
        OfficialModalHelper.CreateRichLabel(box, "SpeakerPlate", 24, -24, dw - 48, 24, speaker, 16, 0, true, 0xFFD966, 1);
        if (!string.IsNullOrWhiteSpace(portraitModel))
        {
            var portrait = OfficialAvatarLoader.LoadPortrait(portraitModel);
            if (portrait != null)
            {
                var pic = ClassicImage.Of(portrait);
                pic.Name = "SubtextPortrait";
                // Shifts the portrait left of the box by the smaller of 110 px and 45% of its
                // width.
                pic.Position = new Godot.Vector2(dx - MathF.Min(110f, portrait.GetWidth() * 0.45f), dy + dh - portrait.GetHeight());
                root.AddChild(pic);
            }
        }

        float textPad = 24f;
        float textW = dw - textPad - 24f;
        var bodyRt = OfficialModalHelper.CreateRichLabel(box, "SubtextBody", textPad, 18f, textW, dh - 36f - 24f, string.Empty, 16, 0, false, 0xFFFFFF, 1);
        var hintRt = OfficialModalHelper.CreateRichLabel(box, "SubtextHint", textPad, dh - 24 - 6, textW, 24, "（字句急促吐出……）", 16, 2, true, 0xFFD966, 1);

        // The first click or confirm key sets this flag, which the typing loops read to skip
        // ahead; a second press completes _activeInputTcs.
        bool fastForwardRequested = false;
        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // the input handler that completes the task.
        _activeInputTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Left click, Space, Enter and keypad Enter behave the same. Key echoes are ignored, so
        // holding a key does not count twice. Escape asks ContentPlayer to abort and consumes the
        // event only when that request returns true.
        Control.GuiInputEventHandler onInput = (InputEvent ev) =>
        {
            if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                if (!fastForwardRequested) { fastForwardRequested = true; }
                else { _activeInputTcs?.TrySetResult("completed"); }
                root.AcceptEvent();
            }
            else if (ev is InputEventKey key && key.Pressed && !key.Echo &&
                     (key.Keycode == Key.Space || key.Keycode == Key.Enter || key.Keycode == Key.KpEnter))
            {
                if (!fastForwardRequested) { fastForwardRequested = true; }
                else { _activeInputTcs?.TrySetResult("completed"); }
                root.AcceptEvent();
            }
            // ESC 跳过需二次确认
            else if (ev is InputEventKey escKey && escKey.Pressed && !escKey.Echo && escKey.Keycode == Key.Escape)
            {
                if (ContentPlayer.Instance?.RequestAbortWithConfirm() == true) root.AcceptEvent();
            }
        };

        // Attached to both root and box, so clicks on the input-blocking box count as well. The
        // handlers are freed along with the layer.
        root.GuiInput += onInput;
        box.GuiInput += onInput;

        try
        {
            // 阶段 A: 逐字打出 prefix + truth_word
            string truthFull = prefix + truthWord;
            // Phase A adds one character per step with a trailing cursor and plays a click every
            // third character; 20 characters at 28 ms take about 0.56s. Fast-forward shows the
            // whole sentence and stops.
            for (int i = 1; i <= truthFull.Length; i++)
            {
                if (_aborted || (abortedCheck != null && abortedCheck())) return "cancelled";
                if (fastForwardRequested) { bodyRt.SetContent(truthFull + "▏"); break; }
                bodyRt.SetContent(truthFull.Substring(0, i) + "▏");
                if (i % 3 == 0) SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
                if (!await WaitSecondsAbortableAsync(typeMs / 1000f, abortedCheck)) return "cancelled";
            }

            // 阶段 B: 停顿后退格抹去真相
            hintRt.SetContent("（……话到嘴边骤然一顿，目光闪躲！）");
            SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_message");
            // When fast-forwarded, the pause is skipped entirely.
            if (!fastForwardRequested && !await WaitSecondsAbortableAsync(pauseMs / 1000f, abortedCheck))
                return "cancelled";
            hintRt.SetContent("（急忙改口抹去敏感字眼……）");
            // Deletes back to the prefix length, one character per 36 ms. With a 5-character
            // prefix and a 20-character truthFull, this shows 19 down to 5 characters in 15 steps.
            // When fast-forwarded, all steps run in the same frame.
            for (int i = truthFull.Length - 1; i >= prefix.Length; i--)
            {
                if (_aborted || (abortedCheck != null && abortedCheck())) return "cancelled";
                bodyRt.SetContent(truthFull.Substring(0, i) + "▏");
                if (i % 2 == 0) SfxManager.Instance?.PlayOfficialEvent("ui_new/ui_new/ui_common_click_tick");
                if (!fastForwardRequested && !await WaitSecondsAbortableAsync(0.036f, abortedCheck)) return "cancelled";
            }

            // 阶段 C: 重新打出谎言结尾
            string lieFull = prefix + lieWord;
            // Starts at prefix.Length + 1, so the shared prefix stays on screen and is not
            // retyped. Fast-forward shows the full lie without the cursor.
            for (int i = prefix.Length + 1; i <= lieFull.Length; i++)
            {
                if (_aborted || (abortedCheck != null && abortedCheck())) return "cancelled";
                if (fastForwardRequested) { bodyRt.SetContent(lieFull); break; }
                bodyRt.SetContent(lieFull.Substring(0, i) + "▏");
                if (i % 3 == 0) SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
                if (!await WaitSecondsAbortableAsync(typeMs / 1000f, abortedCheck)) return "cancelled";
            }

            // The flag is forced to true so that the next click or key completes the wait instead
            // of only requesting fast-forward.
            bodyRt.SetContent(lieFull);
            fastForwardRequested = true;
            hintRt.SetContent("【已改口 · 点击或按空格继续】");

            // 等待用户输入继续（"点击或按空格继续"）
            string res = await _activeInputTcs.Task;
            if (res == "cancelled" || _aborted) return "cancelled";
            return "completed";
        }
        finally
        {
            // Cleared before the layer is freed, so CancelAll cannot complete a wait that has
            // already ended.
            _activeInputTcs = null;
            PopLayer(layer);
            _playing = false;
        }
    }

    // ============================================================
    // 3. 双线快切 + 剧尾大字 (PlayParallelCrosscut)
    // ============================================================

    /// <summary>双线并行快切 + 剧尾大字。
    /// args:
    ///   line_a      — A 线字幕（含时间/动作）
    ///   line_b      — B 线字幕
    ///   tail_text   — 剧尾大字
    ///   tempo_ms    — 快切节奏（ms / 每格）
    ///   loops       — A/B 交叉次数
    /// 返回 "completed" / "cancelled"。
    /// </summary>
    public async Task<string> PlayParallelCrosscutAsync(IReadOnlyDictionary<string, string> args, Func<bool>? abortedCheck = null)
    {
        _aborted = false;
        _playing = true;

        // payload 缺失时空串同样回退到默认文案。
        string lineA = args.TryGetValue("line_a", out string? a) && !string.IsNullOrWhiteSpace(a) ? a : "【弄堂】📨2023.08.21 财部·短信一条（丙线/谈论）。";
        string lineB = args.TryGetValue("line_b", out string? b) && !string.IsNullOrWhiteSpace(b) ? b : "【钱庄中庭】📨今晚找你爹，有了结果我会通知你。";
        string tailText = args.TryGetValue("tail_text", out string? tt) && !string.IsNullOrWhiteSpace(tt) ? tt : "三桩悬案，指向三份假口供 —— 一个马毅，一个诱饵，一个替罪羊。";
        // Tempo is clamped to 30–160 ms (default 80), and loops to 3–10 (default 6).
        int tempoMs = args.TryGetValue("tempo_ms", out string? tms) && int.TryParse(tms, out int tmi) ? Math.Clamp(tmi, 30, 160) : 80;
        int loops = args.TryGetValue("loops", out string? ls) && int.TryParse(ls, out int lsi) ? Math.Clamp(lsi, 3, 10) : 6;

        // A payload with at least four fields replaces both lines, the tail and the tempo; the
        // fifth field sets loops. An unparsable tempo gives 80 and unparsable loops give 6. These
        // values skip the clamping applied to the named keys.
        if (args.TryGetValue("payload", out string? pp) && pp.Contains('|'))
        {
            var p = pp.Split('|');
            if (p.Length >= 4) { lineA = p[0]; lineB = p[1]; tailText = p[2]; tempoMs = int.TryParse(p[3], out int tm4) ? tm4 : 80; if (p.Length >= 5) loops = int.TryParse(p[4], out int ls5) ? ls5 : 6; }
        }

        // 氛围：记录进入前的预设，收尾时还原
        var atmos = ContentAtmosphereCanvas.Ensure(this);
        // This effect applies no preset of its own; it only re-applies or clears the entry preset
        // before completing.
        string? prevAtmosPresetId = atmos.CurrentPresetId;

        var layer = PushLayer("ParallelCrosscutLayer", 95);
        var root = MakeControl(layer, "ParallelCrosscutRoot", 0, 0, ViewSize(this).X, ViewSize(this).Y,
            Control.MouseFilterEnum.Stop);

        // Panel geometry comes from the shared dialog rules, centred horizontally and raised by
        // the bottom margin.
        float panelW = OfficialBoxRules.ContentWidth(OfficialDialogRules.NormalFullWidth);
        float panelH = BoxFrameChromeRules.ClartoneUiMiddleHeight;
        float panelX = MathF.Round((ViewSize(this).X - panelW) / 2);
        float panelY = MathF.Round(ViewSize(this).Y - panelH - OfficialBoxRules.BottomMargin);

        var panelBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(root, "ParallelCutPanelBg", OfficialDialog.KIT_SCENE);
        panelBg.FramePaths = OfficialSkinPresets.Frames(OfficialDialog.DIALOG_BG_ASSET);
        panelBg.StretchFlag = 3;
        panelBg.PatchMargins = OfficialSkinPresets.DialogueBgPatch;
        panelBg.BlockInput = true;
        OfficialSkinPresets.ApplyBox(panelBg, panelX, panelY, panelW, panelH);
        panelBg.RefreshVisual();

        // The header shows both lines at once; the body label below alternates between them and
        // then shows the tail text.
        OfficialModalHelper.CreateRichLabel(panelBg, "CrosscutLine", 24, -24, panelW - 48, 24, lineA + "    然而：" + lineB, OfficialDialogRules.SpeakerFontSize, 0, true, UiColors.OriginGold, (int)BoxImageLayoutRules.HAlign.Center);
        var tailLabel = OfficialModalHelper.CreateRichLabel(panelBg, "CrosscutBody", 24f, OfficialDialogRules.BodyTop, panelW - 48f, OfficialDialogRules.BodyHeight, string.Empty, OfficialDialogRules.EmphasisWhisperFontSize, (int)BoxImageLayoutRules.VAlign.Center, true, UiColors.ActiveText, (int)BoxImageLayoutRules.HAlign.Center);

        try
        {
            // 快切：A → B → A → B ...
            for (int i = 0; i < loops; i++)
            {
                // Checked before each switch, so an abort stops the cut within one step.
                if (_aborted || (abortedCheck != null && abortedCheck())) return "cancelled";
                tailLabel.SetContent(lineA);
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
                if (!await WaitSecondsAbortableAsync(tempoMs / 1000f, abortedCheck)) return "cancelled";
                if (_aborted || (abortedCheck != null && abortedCheck())) return "cancelled";
                tailLabel.SetContent(lineB);
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
                if (!await WaitSecondsAbortableAsync(tempoMs / 1000f, abortedCheck)) return "cancelled";
            }

            SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_signal");
            // The reveal's result is not checked here; an abort during it is caught by the
            // following wait, which then returns "cancelled".
            await ContentDarkCinemaOverlay.PlayYinyangSubtitleTextRevealAsync(tailLabel, tailText, durationSeconds: 0.5, chunkChars: 1, abortedCheck: () => _aborted || (abortedCheck != null && abortedCheck()));

            // Holds the revealed tail, restores the atmosphere, then waits briefly before
            // returning "completed".
            if (!await WaitSecondsAbortableAsync(1200f / ContentPresentationConstants.NormalMsPerHungarianTick, abortedCheck)) return "cancelled";
            if (string.IsNullOrEmpty(prevAtmosPresetId)) atmos.ClearPreset();
            else atmos.ApplyPreset(prevAtmosPresetId);
            if (!await WaitSecondsAbortableAsync(400f / ContentPresentationConstants.NormalMsPerHungarianTick, abortedCheck)) return "cancelled";

            return "completed";
        }
        finally
        {
            // Frees the panel and labels; on cancellation the atmosphere is not restored here.
            PopLayer(layer);
            _playing = false;
        }
    }

    // ============================================================
    // 4. Motion Comic 运镜 (PlayMotionComicPanelAsync)
    //     转交 ContentDarkCinemaOverlay 的卷轴运镜。
    // ============================================================
    public Task<string> PlayMotionComicPanelAsync(IReadOnlyDictionary<string, string> args, Func<bool>? abortedCheck = null) =>
        ContentDarkCinemaOverlay.Ensure(this).PlayScrollCgPanAsync(args, abortedCheck);

    // ============================================================
    // 5. 罗生门 Ghost Replay (PlayRashomonGhostReplayAsync)
    //     转交 ContentDarkCinemaOverlay 的罗生门回放。
    // ============================================================
    public Task<string> PlayRashomonGhostReplayAsync(IReadOnlyDictionary<string, string> args, Func<bool>? abortedCheck = null) =>
        ContentDarkCinemaOverlay.Ensure(this).PlayRashomonEchoAsync(args, abortedCheck);
}
