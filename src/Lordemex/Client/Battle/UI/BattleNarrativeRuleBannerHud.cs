/*
 * Drives the battle HUD layer for narrative rule battles: a rule banner, a weather badge, a night
 * or storm tint mask, animated rain and lightning, a full-screen colour-grade shader and a timed
 * monologue strip. Network pushes arrive through the static handlers, are stored in a shared
 * static banner and are applied to a single static instance, which is created or re-parented by
 * AttachTo. ApplyBanner and ApplyBattleAtmospherePreset only set targets and visibility, and
 * _Process eases the mask and grade toward those targets each frame. Each change in mask alpha or
 * grade strength is reported to the owning BattleLayer through NotifyBattleMaskArbitration, and a
 * hidden banner sends zeros to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Godot;
using DORSAREN.Network;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Serialization;

namespace Lordemex.Client.Battle.UI;

/// <summary>剧情规则战横幅 · 场外提示层</summary>
public sealed partial class BattleNarrativeRuleBannerHud : CanvasLayer
{
    /// <summary>
    /// Returns null once the stored node has been freed, so callers never get a disposed Godot
    /// object.
    /// </summary>
    public static BattleNarrativeRuleBannerHud Instance =>
        GodotObject.IsInstanceValid(_instance) ? _instance : null;

    /// <summary>
    /// Holds the last visible push from the server, or null; it survives instance recreation and is
    /// re-applied on _Ready and AttachTo.
    /// </summary>
    public static BattleRuleBannerPushDto LatestBanner => _latestBanner;

    /// <summary>
    /// Canvas layer index set both in _Ready and in AttachTo's initializer, so the HUD draws in
    /// front of canvas layers with a lower index.
    /// </summary>
    private const int HUD_LAYER = 9;
    /// <summary>
    /// Mask alphas are byte values (0–255) fed to AlphaByte; night targets 84 and storm targets the
    /// darker 124.
    /// </summary>
    private const int MASK_ALPHA_NIGHT = 84;
    private const int MASK_ALPHA_STORM = 124;
    /// <summary>
    /// Byte alpha shared by the banner shell, header bar and weather badge so they stay slightly
    /// translucent.
    /// </summary>
    private const int SHELL_ALPHA = 232;

    /// <summary>
    /// Single shared HUD; set by AttachTo and cleared by OnBattleExit or by this node's own
    /// _ExitTree.
    /// </summary>
    private static BattleNarrativeRuleBannerHud _instance;
    /// <summary>
    /// Written only by HandleBannerPush, which stores null instead of a push whose Visible flag is
    /// false.
    /// </summary>
    private static BattleRuleBannerPushDto _latestBanner;

    private OfficialNineSlice _envTintMask;
    private StormWeatherCanvas _stormCanvas;
    private OfficialNineSlice _bannerShell;
    private OfficialNineSlice _headerBar;
    private OfficialRichText _titleText;
    private OfficialRichText _bodyText;
    private OfficialNineSlice _weatherBadgeShell;
    private OfficialRichText _weatherBadgeText;
    private OfficialNineSlice _dramaStripShell;
    private ClassicImage _dramaPortrait;
    private OfficialRichText _dramaSpeakerRt;
    private OfficialRichText _dramaBodyRt;
    private OfficialRichText _dramaAnnoRt;
    /// <summary>
    /// Kept so that a new show or hide can Kill the running tween first; otherwise a fade-out could
    /// still hide a strip that was just shown again.
    /// </summary>
    private Tween _dramaStripTween;
    /// <summary>
    /// Seconds left before the monologue strip starts fading; zero or less means no countdown is
    /// running.
    /// </summary>
    private float _dramaHoldRemaining;
    /// <summary>
    /// Set at the start of EnsureBuilt, so the nodes are built once; _Process and
    /// RefreshWeatherFxEnabled do nothing until it is true.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Preferred target for arbitration calls; when null or freed, NotifyBattleMaskArbitration
    /// falls back to BattleLayer.ActiveInstance.
    /// </summary>
    private BattleLayer _ownerBattleLayer;
    /// <summary>
    /// Normalised environment key ("night", "storm" or any other lowercased value); "storm" turns
    /// on the ambient sound loop in _Process.
    /// </summary>
    private string _activeEnvKey = string.Empty;
    /// <summary>
    /// Floating alpha that _Process moves toward _targetMaskAlpha; it is rounded into
    /// _lastAppliedMaskAlpha before it reaches the node.
    /// </summary>
    private float _currentMaskAlpha;
    private float _targetMaskAlpha;
    /// <summary>
    /// Starts at -1 so the first rounded value always differs and is pushed to the mask; also used
    /// as the alpha reported in arbitration.
    /// </summary>
    private int _lastAppliedMaskAlpha = -1;
    /// <summary>
    /// Countdown to the next rain ambience; set to 0.05 when a storm starts, so the first loop
    /// plays almost at once.
    /// </summary>
    private float _ambientSfxTimer;

    /// <summary>
    /// Records the trimmed preset text last applied; reset to empty by "CLEAR"/"NONE" or when the
    /// banner is hidden.
    /// </summary>
    private string _activeAtmospherePreset = string.Empty;
    /// <summary>
    /// Screen-reading canvas shader: grade_mode picks a recolour, and the output is mix(src, dst,
    /// strength) with alpha equal to strength. Mode 0 or a strength of 0.005 or less gives a fully
    /// transparent pixel. Luminance uses the 0.299/0.587/0.114 weights, and vig grows toward the
    /// corners to darken the edges in modes 1, 2, 4 and 5. Only mode 3 reads time_sec, which moves
    /// its light rays.
    /// </summary>
    private const string BattleGradeShaderCode = """

shader_type canvas_item;
uniform sampler2D screen_tex : hint_screen_texture, filter_nearest;
uniform int grade_mode = 0; // 0=none, 1=A18抽色留红, 2=A19残阳如血, 3=A07圣辉破云, 4=night夜幕, 5=storm雷暴
uniform float strength = 0.0;
uniform float time_sec = 0.0;

void fragment() {
    if (grade_mode == 0 || strength <= 0.005) {
        COLOR = vec4(0.0);
    } else {
        vec3 src = texture(screen_tex, SCREEN_UV).rgb;
        float lum = dot(src, vec3(0.299, 0.587, 0.114));
        vec2 c = UV - vec2(0.5);
        float vig = smoothstep(0.26, 0.88, length(c * vec2(1.15, 1.0)));
        vec3 dst = src;

        if (grade_mode == 1) {
            // A18 惊骇抽色留红：强烈黑白墨影，仅保留鲜红血色
            float redExcess = max(0.0, src.r - max(src.g, src.b) * 1.08);
            float keepRed = smoothstep(0.07, 0.24, redExcess);
            vec3 inkBw = vec3(lum * 0.88, lum * 0.90, lum * 0.96);
            vec3 vividRed = vec3(min(1.0, src.r * 1.25 + 0.08), src.g * 0.45, src.b * 0.45);
            dst = mix(inkBw, vividRed, keepRed) * (1.0 - vig * 0.42);
        } else if (grade_mode == 2) {
            // A19 残阳如血：浓烈赤红暮橙暖调 + 右上斜照残阳光柱
            float sunGrad = smoothstep(1.15, 0.05, length(UV - vec2(0.84, 0.14)));
            vec3 sunset = vec3(
                min(1.0, src.r * 1.38 + 0.22 + sunGrad * 0.24),
                min(1.0, src.g * 0.72 + 0.06 + sunGrad * 0.10),
                src.b * 0.42
            );
            dst = mix(src, sunset, 0.74) * (1.0 - vig * 0.26);
        } else if (grade_mode == 3) {
            // A07 圣辉破云：左上金色丁达尔光柱 + 通透暖金圣光
            float angle = UV.x * 0.85 - UV.y * 0.55;
            float rays = 0.5 + 0.5 * sin(angle * 22.0 + time_sec * 0.8);
            float shaft = smoothstep(0.95, 0.05, length(UV - vec2(0.22, 0.08))) * (0.45 + 0.55 * rays);
            vec3 holy = vec3(
                min(1.0, src.r * 1.18 + 0.14 + shaft * 0.34),
                min(1.0, src.g * 1.14 + 0.11 + shaft * 0.28),
                min(1.0, src.b * 0.92 + 0.03 + shaft * 0.12)
            );
            dst = mix(src, holy, 0.68);
        } else if (grade_mode == 4) {
            vec3 nightCol = vec3(src.r * 0.62, src.g * 0.70, min(1.0, src.b * 0.96 + 0.05));
            dst = mix(src, nightCol, 0.55) * (1.0 - vig * 0.28);
        } else if (grade_mode == 5) {
            vec3 stormCol = vec3(src.r * 0.56, src.g * 0.66, min(1.0, src.b * 0.92 + 0.04));
            dst = mix(src, stormCol, 0.62) * (1.0 - vig * 0.35);
        }

        COLOR = vec4(mix(src, dst, clamp(strength, 0.0, 1.0)), clamp(strength, 0.0, 1.0));
    }
}

""";

    /// <summary>
    /// Full-screen image carrying the grade shader; it is added to this layer before the other
    /// built nodes and stays hidden while the grade is inactive.
    /// </summary>
    private ClassicImage _battleGradeOverlay;
    private ShaderMaterial _battleGradeMat;
    /// <summary>
    /// Shader grade_mode: 0 none, 1 A18, 2 A19, 3 A07, 5 storm (set by preset A02); mode 4 is
    /// defined in the shader but never set in this class.
    /// </summary>
    private int _gradeMode;
    /// <summary>
    /// Current shader strength; _Process steps it toward _targetGradeStrength. Presets set both
    /// values together, so no step occurs unless the two differ.
    /// </summary>
    private float _gradeStrength;
    private float _targetGradeStrength;
    /// <summary>
    /// Seconds accumulated while the grade is active; sent as time_sec to animate the mode-3 rays.
    /// </summary>
    private float _gradeElapsed;

    /// <summary>
    /// The layer index is set again here, and the stored banner is applied as soon as the node
    /// enters the tree, so a push that arrived before attachment still shows.
    /// </summary>
    public override void _Ready()
    {
        Layer = HUD_LAYER;
        EnsureBuilt();
        ApplyBanner(_latestBanner);
    }

    public override void _Process(double delta)
    {
        // Nothing to animate until EnsureBuilt has created the nodes.
        if (!_built) return;
        float dt = (float)delta;

        // 1. 色幕平滑过渡
        if (_envTintMask != null && MathF.Abs(_currentMaskAlpha - _targetMaskAlpha) > 0.4f)
        {
            // Moves at 160 alpha units per second; fading night in from 0 to 84 takes about 0.53
            // s, and the 0.4 threshold above stops the loop once it is close enough.
            _currentMaskAlpha = Mathf.MoveToward(_currentMaskAlpha, _targetMaskAlpha, dt * 160f);
            int nextAlpha = Mathf.RoundToInt(_currentMaskAlpha);
            // Only integer changes touch the node, which avoids a RefreshVisual and an arbitration
            // call on every frame of the fade.
            if (nextAlpha != _lastAppliedMaskAlpha)
            {
                _lastAppliedMaskAlpha = nextAlpha;
                _envTintMask.AlphaByte = nextAlpha;
                // During a fade-out the mask stays visible until the rounded alpha reaches 0.
                _envTintMask.Visible = nextAlpha > 0;
                _envTintMask.RefreshVisual();
                // Reports each new alpha, so the BattleLayer follows the fade step by step.
                NotifyBattleMaskArbitration();
            }
        }

        // 2. 雷鸣暴雨 SFX 定时环播
        if (_activeEnvKey == "storm")
        {
            // The ambience timer only runs while the UI reports an active battle, so it pauses
            // outside battle rather than piling up plays.
            var uiMgr = UIManager.Instance;
            if (uiMgr != null && uiMgr.IsInBattleForUi())
            {
                _ambientSfxTimer -= dt;
                if (_ambientSfxTimer <= 0f)
                {
                    // The rain ambience is re-triggered every 5.4 seconds.
                    _ambientSfxTimer = 5.4f;
                    PlayRainWindAmbiance();
                }
            }
        }

        // 3. 戏剧节拍独白倒计时淡出
        if (_dramaHoldRemaining > 0f)
        {
            // When the hold time runs out, HideDramaStrip starts a fade; the countdown does not
            // restart until ShowDramaBeat sets it again.
            _dramaHoldRemaining -= dt;
            if (_dramaHoldRemaining <= 0f)
                HideDramaStrip();
        }

        // 4. 战斗画面调色 shader 平滑过渡
        if (_battleGradeOverlay != null)
        {
            // Keeps updating while a mode is set or a leftover strength remains, so the shader
            // time advances and any difference between strength and target is stepped.
            bool active = _gradeMode > 0 || _gradeStrength > 0.005f;
            if (active)
            {
                // Feeds time_sec; it is never reset in this class, so the ray phase keeps running
                // across presets.
                _gradeElapsed += dt;
                if (MathF.Abs(_gradeStrength - _targetGradeStrength) > 0.005f)
                {
                    // Steps 3.2 units per second, so going from 0 to 0.96 would take about 0.3 s.
                    _gradeStrength = Mathf.MoveToward(_gradeStrength, _targetGradeStrength, dt * 3.2f);
                }
                // Sync also re-notifies arbitration, so this runs every frame while the grade is
                // active.
                SyncBattleGradeOverlay();
            }
        }
    }

    /// <summary>
    /// Clears the BattleLayer's narrative values and stops the storm before the static reference is
    /// dropped, so no tint or grade stays reported after the HUD leaves.
    /// </summary>
    public override void _ExitTree()
    {
        NotifyBattleMaskArbitration(forceClear: true);
        if (_stormCanvas != null && GodotObject.IsInstanceValid(_stormCanvas))
            _stormCanvas.SetStormActive(false);
        // A newer instance created after this one may already occupy the static slot, so it is
        // cleared only when it still points here.
        if (_instance == this) _instance = null;
        _ownerBattleLayer = null;
        base._ExitTree();
    }

    /// <summary>
    /// Re-reads the client weather-effects setting and turns the storm canvas on or off to match,
    /// leaving the rest of the banner state unchanged.
    /// </summary>
    public void RefreshWeatherFxEnabled()
    {
        if (!_built) return;
        bool enabled = ClientConfig.GetWeatherFxEnabled();
        bool stormActive = _activeEnvKey == "storm" && enabled;
        _stormCanvas?.SetStormActive(stormActive);
        // Restarts the ambience almost at once when effects are turned back on during a storm.
        if (stormActive) _ambientSfxTimer = 0.05f;
    }

    // ====================== 静态挂载管线 ======================
    public static BattleNarrativeRuleBannerHud AttachTo(Node host)
    {
        // Reuses the live instance: it adopts the host as owner when the host is a BattleLayer,
        // and re-applies the stored banner.
        if (GodotObject.IsInstanceValid(_instance))
        {
            var layer = host as BattleLayer;
            if (layer != null) _instance._ownerBattleLayer = layer;
            // Adds the instance only when it has no parent; an instance still parented to another
            // node is left where it is.
            if (_instance.GetParent() != host && _instance.GetParent() == null)
                host.AddChild(_instance);
            _instance.ApplyBanner(_latestBanner);
            return _instance;
        }
        // The initializer can set the private owner field because this code is inside the class;
        // _Ready then builds the nodes and applies the banner when AddChild puts it into the tree.
        var hud = new BattleNarrativeRuleBannerHud
        {
            Name = "BattleNarrativeRuleBannerHud",
            Layer = HUD_LAYER,
            _ownerBattleLayer = host as BattleLayer
        };
        // Published before AddChild, so HandleBannerPush calls made during _Ready already find
        // this instance.
        _instance = hud;
        host.AddChild(hud);
        return hud;
    }

    /// <summary>
    /// Null or freed hosts are ignored, so no HUD is created for them.
    /// </summary>
    public static void OnBattleEnter(Node battleHost)
    {
        if (battleHost != null && GodotObject.IsInstanceValid(battleHost))
            AttachTo(battleHost);
    }

    /// <summary>
    /// Forgets the stored banner first, so a later AttachTo starts with an empty HUD instead of the
    /// previous battle's rule.
    /// </summary>
    public static void OnBattleExit()
    {
        _latestBanner = null;
        if (GodotObject.IsInstanceValid(_instance))
        {
            _instance.ApplyBanner(null);
            // ApplyBanner(null) runs before QueueFree so the mask, grade, storm and arbitration
            // are cleared at once, not after the deferred free.
            _instance.QueueFree();
        }
        _instance = null;
    }

    /// <summary>
    /// Entry point for every banner source; a null or invisible push becomes null, which hides
    /// everything through ApplyBanner.
    /// </summary>
    public static void HandleBannerPush(BattleRuleBannerPushDto dto)
    {
        // Normalising to null here means LatestBanner never holds an invisible push.
        _latestBanner = dto != null && dto.Visible ? dto : null;
        if (GodotObject.IsInstanceValid(_instance))
            _instance.ApplyBanner(_latestBanner);
    }

    /// <summary>
    /// Deserialises a JsonElement payload with the shared network serializer and forwards it; a
    /// payload that yields null clears the banner.
    /// </summary>
    public static void HandleBannerPayload(JsonElement payload)
    {
        var dto = NetworkSerializer.DeserializePayload<BattleRuleBannerPushDto>(payload);
        HandleBannerPush(dto);
    }

    /// <summary>
    /// Blank JSON clears the banner; a literal "null" deserialises to null and clears it too, while
    /// malformed JSON makes JsonSerializer throw JsonException.
    /// </summary>
    public static void HandleBannerJson(string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            HandleBannerPush(null);
            return;
        }
        // Uses System.Text.Json defaults here, not the NetworkSerializer used for JsonElement
        // payloads.
        var dto = JsonSerializer.Deserialize<BattleRuleBannerPushDto>(payloadJson);
        HandleBannerPush(dto);
    }

    // ====================== 剧情/独白戏剧节拍 ======================
    public static void HandleDramaBeat(
        string speaker,
        string text,
        string portraitModel = null,
        string atmospherePreset = null,
        string emotionStyle = null,
        string redAnnotation = null,
        int holdMs = 2600)
    {
        // Beats with no text, or beats that arrive while no HUD exists, are dropped and not
        // queued.
        if (string.IsNullOrWhiteSpace(text)) return;
        if (!GodotObject.IsInstanceValid(_instance)) return;
        _instance.ShowDramaBeat(speaker, text, portraitModel, atmospherePreset, emotionStyle, redAnnotation, holdMs);
    }

    /// <summary>
    /// Shows the monologue strip: it applies an optional atmosphere preset, colours the speaker,
    /// body and annotation, loads a portrait, places the strip under whatever rule element is
    /// visible, then slides it in and starts the hold countdown.
    /// </summary>
    public void ShowDramaBeat(
        string speaker,
        string text,
        string portraitModel = null,
        string atmospherePreset = null,
        string emotionStyle = null,
        string redAnnotation = null,
        int holdMs = 2600)
    {
        EnsureBuilt();
        // The preset runs before the strip check, so a beat can change the grade even if the strip
        // nodes are missing.
        if (!string.IsNullOrWhiteSpace(atmospherePreset))
            ApplyBattleAtmospherePreset(atmospherePreset.Trim());

        // The strip is skipped if any label was not built; the grade change above still stays.
        if (_dramaStripShell == null || _dramaSpeakerRt == null || _dramaBodyRt == null || _dramaAnnoRt == null) return;

        string safeSpeaker = string.IsNullOrWhiteSpace(speaker) ? "战阵变奏" : speaker.Trim();
        // A missing style counts as "fury"; the match is case-insensitive, and any unknown style
        // falls to white body text.
        string emo = (emotionStyle ?? "fury").Trim().ToLowerInvariant();
        int bodyColor = emo switch
        {
            "fury" => 0xFFD966,     // 金黄愤怒感
            "whisper" => 0xF5EED8,  // 哑白窃窃私语
            "tremble" => 0xF5EED8,
            _ => 0xFFFFFF
        };

        // Speaker text is always in the gold colour and wrapped in square brackets; a blank
        // speaker uses the default label.
        _dramaSpeakerRt.ContentText = OfficialSkinPresets.WrapColor(0xFFD966, "【" + safeSpeaker + "】", "#D");
        _dramaBodyRt.ContentText = OfficialSkinPresets.WrapColor(bodyColor, text.Trim(), "#D");

        if (!string.IsNullOrWhiteSpace(redAnnotation))
        {
            _dramaAnnoRt.ContentText = OfficialSkinPresets.WrapColor(0xF81D1D, "【朱批】" + redAnnotation.Trim(), "#D");
            _dramaAnnoRt.Visible = true;
        }
        else
        {
            _dramaAnnoRt.Visible = false;
        }

        // 剧情差分半身像
        if (_dramaPortrait != null)
        {
            // Without a portrait model the speaker label is used as the lookup key; a null texture
            // hides the portrait.
            Texture2D faceTex = !string.IsNullOrWhiteSpace(portraitModel)
                ? OfficialAvatarLoader.LoadPortrait(portraitModel.Trim())
                : OfficialAvatarLoader.LoadPortrait(safeSpeaker);
            _dramaPortrait.Texture = faceTex;
            _dramaPortrait.Visible = faceTex != null;
        }

        // 自动调整层叠起始位置（在规则横幅或天象戳章下方）
        float gameW = UIManager.GAME_W > 0 ? UIManager.GAME_W : 1024f;
        // With GAME_W = 1024, the width is min(928, 602) = 602 and X = round(211) = 211; a GAME_W
        // of 0 or less falls back to 1024.
        float dramaW = MathF.Min(gameW - 96f, 602f);
        float dramaX = MathF.Round((gameW - dramaW) * 0.5f);

        float startY = 50f;
        // The weather badge wins when visible, because it sits below the banner; if neither is
        // visible the strip starts at Y 50.
        Control ruleShell = _weatherBadgeShell != null && _weatherBadgeShell.Visible ? _weatherBadgeShell : _bannerShell;
        if (ruleShell != null && ruleShell.Visible)
        {
            // The badge's height counts as at least 38; a badge at Y 119 and 28 high puts the
            // strip at 119 + 38 + 6 = 163.
            startY = ruleShell == _weatherBadgeShell
                ? _weatherBadgeShell.Position.Y + MathF.Max(_weatherBadgeShell.Size.Y, 38f) + 6f
                : _bannerShell.Position.Y + _bannerShell.Size.Y + 6f;
        }

        // 滑入淡现动画，并播放 Choose_brand 音效
        _dramaStripTween?.Kill();
        // Starts 36 px left of its final X with zero opacity; the tween below slides and fades it
        // in.
        _dramaStripShell.Position = OfficialSkinPresets.Vec(dramaX - 36f, startY);
        _dramaStripShell.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0f);
        _dramaStripShell.Visible = true;

        _dramaStripTween = CreateTween();
        // Parallel mode runs the 0.24 s cubic slide and the 0.20 s fade together rather than one
        // after the other.
        _dramaStripTween.SetParallel(true);
        _dramaStripTween.TweenProperty(_dramaStripShell, "position:x", dramaX, 0.24f)
                        .SetTrans(Tween.TransitionType.Cubic)
                        .SetEase(Tween.EaseType.Out);
        _dramaStripTween.TweenProperty(_dramaStripShell, "modulate:a", 1f, 0.20f);

        // Clamps to 1.4–6.5 seconds: 2600 ms holds 2.6 s, 500 ms becomes 1.4 s, and 10000 ms
        // becomes 6.5 s.
        _dramaHoldRemaining = Math.Clamp(holdMs / 1000f, 1.4f, 6.5f);

        SfxManager.Instance?.PlayOfficialEvent("ui/ui/Choose_brand");
    }

    /// <summary>
    /// Fades the strip out over 0.28 s and then hides it; it returns early if the strip is missing,
    /// freed or already hidden, so repeat calls do nothing.
    /// </summary>
    private void HideDramaStrip()
    {
        if (_dramaStripShell == null || !GodotObject.IsInstanceValid(_dramaStripShell) || !_dramaStripShell.Visible) return;
        _dramaStripTween?.Kill();
        _dramaStripTween = CreateTween();
        _dramaStripTween.TweenProperty(_dramaStripShell, "modulate:a", 0f, 0.28f);
        // Validity is checked again in the callback because the strip may be freed before the
        // tween ends.
        _dramaStripTween.TweenCallback(Callable.From(() =>
        {
            if (_dramaStripShell != null && GodotObject.IsInstanceValid(_dramaStripShell))
                _dramaStripShell.Visible = false;
        }));
    }

    /// <summary>
    /// Maps a preset code (case-insensitive) to a grade mode and strength that apply at once, with
    /// no fade-in; unknown codes only update _activeAtmospherePreset.
    /// </summary>
    private void ApplyBattleAtmospherePreset(string preset)
    {
        _activeAtmospherePreset = preset;
        string p = preset.ToUpperInvariant();

        // Each known preset sets strength and target to the same value and syncs at once; for
        // example A19 gives mode 2 at 0.96.
        if (p == "A19")
        {
            _gradeMode = 2;
            _targetGradeStrength = 0.96f;
            _gradeStrength = 0.96f;
            SyncBattleGradeOverlay();
        }
        else if (p == "A18")
        {
            _gradeMode = 1;
            _targetGradeStrength = 0.94f;
            _gradeStrength = 0.94f;
            SyncBattleGradeOverlay();
        }
        else if (p == "A07")
        {
            _gradeMode = 3;
            _targetGradeStrength = 0.92f;
            _gradeStrength = 0.92f;
            SyncBattleGradeOverlay();
        }
        else if (p == "A02")
        {
            // A02 also marks the environment as storm and starts the rain canvas if weather
            // effects are enabled; a later ApplyBanner recomputes the environment key from its own
            // push.
            _activeEnvKey = "storm";
            _gradeMode = 5;
            _targetGradeStrength = 0.85f;
            _gradeStrength = 0.85f;
            SyncBattleGradeOverlay();
            _stormCanvas?.SetStormActive(ClientConfig.GetWeatherFxEnabled());
        }
        else if (p is "CLEAR" or "NONE")
        {
            // Clears the recorded preset and drops the grade to zero at once, which hides the
            // overlay.
            _activeAtmospherePreset = string.Empty;
            _gradeMode = 0;
            _targetGradeStrength = 0f;
            _gradeStrength = 0f;
            SyncBattleGradeOverlay();
        }
    }

    /// <summary>
    /// Pushes mode, strength and elapsed time to the shader and re-notifies arbitration; it does
    /// nothing before EnsureBuilt has made the overlay and material.
    /// </summary>
    private void SyncBattleGradeOverlay()
    {
        if (_battleGradeOverlay == null || _battleGradeMat == null) return;
        // Needs both a mode and a strength above 0.005 to show the overlay; for example mode 0
        // with strength 0.5 stays hidden.
        bool active = _gradeMode > 0 && _gradeStrength > 0.005f;
        _battleGradeOverlay.Visible = active;
        _battleGradeMat.SetShaderParameter("grade_mode", _gradeMode);
        _battleGradeMat.SetShaderParameter("strength", _gradeStrength);
        _battleGradeMat.SetShaderParameter("time_sec", _gradeElapsed);
        NotifyBattleMaskArbitration();
    }

    /// <summary>
    /// Reports the current mask alpha and grade strength to a BattleLayer; forceClear sends (0, 0),
    /// for example on exit or when the banner is hidden.
    /// </summary>
    private void NotifyBattleMaskArbitration(bool forceClear = false)
    {
        var layer = (_ownerBattleLayer != null && GodotObject.IsInstanceValid(_ownerBattleLayer))
            ? _ownerBattleLayer
            : BattleLayer.ActiveInstance;
        if (layer == null || !GodotObject.IsInstanceValid(layer)) return;
        if (forceClear)
        {
            layer.SetNarrativeOverlayArbitration(0, 0f);
            return;
        }
        // Reports 0 while the mask is hidden even if the last alpha was higher; Math.Max also
        // keeps the starting -1 from being sent.
        int alpha = _envTintMask != null && _envTintMask.Visible ? Math.Max(0, _lastAppliedMaskAlpha) : 0;
        // Uses the same activity test as SyncBattleGradeOverlay, so the reported grade is 0
        // whenever the overlay is hidden.
        float grade = (_gradeMode > 0 && _gradeStrength > 0.005f) ? _gradeStrength : 0f;
        layer.SetNarrativeOverlayArbitration(alpha, grade);
    }

    // ====================== OfficialKit 组件装配 ======================
    private void EnsureBuilt()
    {
        // The flag is set first, so any re-entry during the build returns at once instead of
        // building twice.
        if (_built) return;
        _built = true;

        float w = UIManager.GAME_W;
        float h = UIManager.GAME_H;

        // 层级0 底层环境调色层
        _battleGradeMat = new ShaderMaterial { Shader = new Shader { Code = BattleGradeShaderCode } };
        // Covers the whole game area and ignores the mouse; its texture is only a surface for the
        // material to draw on.
        _battleGradeOverlay = new ClassicImage
        {
            Name = "BattleAtmosphereGradeOverlay",
            Texture = OfficialKitAssets.GetTexture("res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Material = _battleGradeMat,
            Visible = false
        };
        // Each full-screen or floating piece gets this meta flag so it ignores mouse input, as the
        // Ignore filters also do.
        _battleGradeOverlay.SetMeta("world_input_surface", true);
        OfficialSkinPresets.ApplyBox(_battleGradeOverlay, 0, 0, w, h);
        AddChild(_battleGradeOverlay);

        // Dark tinted mask with its alpha starting at 0; ApplyBanner later sets its tint and
        // target alpha for night or storm.
        _envTintMask = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "NarrativeEnvTintMask", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _envTintMask.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
        _envTintMask.StretchFlag = 3;
        _envTintMask.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
        _envTintMask.TintRgb = 0x04104A;
        _envTintMask.AlphaByte = 0;
        _envTintMask.BlockInput = false;
        _envTintMask.MouseFilter = Control.MouseFilterEnum.Ignore;
        _envTintMask.SetMeta("world_input_surface", true);
        _envTintMask.Visible = false;
        OfficialSkinPresets.ApplyBox(_envTintMask, 0, 0, w, h);
        _envTintMask.RefreshVisual();

        // Starts hidden; SetStormActive shows it only while a storm is active and weather effects
        // are enabled.
        _stormCanvas = new StormWeatherCanvas
        {
            Name = "StormWeatherCanvas",
            Visible = false
        };
        // Passes the thunder-sound callback so each lightning strike made by the canvas can play
        // audio.
        _stormCanvas.Configure(PlayThunderStrikeSound);
        AddChild(_stormCanvas);

        float bannerW = 470f;
        float bannerHeaderH = 35f;
        float bannerBodyH = 56f;
        // Banner height is 35 + 56 + 8 = 99; with w = 1024 the banner is centred at X = round(277)
        // = 277.
        float bannerH = bannerHeaderH + bannerBodyH + 8f;
        float bannerX = MathF.Round((w - bannerW) * 0.5f);
        float bannerBaseY = 18f;

        _bannerShell = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "NarrativeRuleBannerShell", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _bannerShell.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
        _bannerShell.StretchFlag = 3;
        _bannerShell.PatchMargins = OfficialSkinPresets.BattleSubpanelShellPatch;
        _bannerShell.AlphaByte = SHELL_ALPHA;
        _bannerShell.BlockInput = false;
        _bannerShell.MouseFilter = Control.MouseFilterEnum.Ignore;
        _bannerShell.SetMeta("world_input_surface", true);
        _bannerShell.Visible = false;
        OfficialSkinPresets.ApplyBox(_bannerShell, bannerX, bannerBaseY, bannerW, bannerH);
        _bannerShell.RefreshVisual();

        float panelInnerW = bannerW - 24f;
        float headerHPad = 12f;
        float headerHPatched = 4f;

        _headerBar = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_bannerShell, "BannerHeaderBar", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _headerBar.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8105f71d223e4c3d9371cdd811a7ef253e28c836a04ca7c6badc80ebc742b709.sp@官服原始_20261027_81:0x000000A7:2187");
        _headerBar.StretchFlag = 3;
        _headerBar.PatchMargins = OfficialSkinPresets.BattleBlueHeaderPlainPatch;
        _headerBar.AlphaByte = SHELL_ALPHA;
        _headerBar.BlockInput = false;
        _headerBar.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_headerBar, headerHPad, headerHPatched, panelInnerW, bannerHeaderH);
        _headerBar.RefreshVisual();

        _titleText = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(_headerBar, "BannerTitleText", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _titleText.FontSize = 16;
        _titleText.DefaultColorRgb = 0xFFD966;
        _titleText.EdgeColorRgb = 0x1A120B;
        _titleText.EdgeLen = 1;
        _titleText.AlignMode = 1;
        _titleText.SingleLine = true;
        _titleText.Interactive = false;
        _titleText.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_titleText, 10f, 4f, panelInnerW - 24f, bannerHeaderH - 4f);

        _bodyText = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(_bannerShell, "BannerBodyText", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _bodyText.FontSize = 16;
        _bodyText.DefaultColorRgb = 0xF5EED8;
        _bodyText.EdgeColorRgb = 0x1A120B;
        _bodyText.EdgeLen = 1;
        _bodyText.AlignMode = 1;
        _bodyText.SingleLine = false;
        _bodyText.Interactive = false;
        _bodyText.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_bodyText, headerHPad + 10f, bannerHeaderH + 4f, panelInnerW - 24f, bannerBodyH);

        // 天气戳章 (Weather Badge)
        float badgeW = 280f;
        float badgeH = 28f;
        float badgeX = MathF.Round((w - badgeW) * 0.5f);
        // Placed 2 px under the banner: 18 + 99 + 2 = 119.
        float badgeY = bannerBaseY + bannerH + 2f;

        _weatherBadgeShell = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "NarrativeWeatherBadgeShell", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _weatherBadgeShell.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/dddb8fb5d1e5a33af3a4d359f98be09485649968b96afc2b13b3e1123feda877.tp@官服原始_20261027_dd:0x000014FD:3552");
        _weatherBadgeShell.StretchFlag = 1;
        _weatherBadgeShell.PatchMargins = OfficialSkinPresets.DialogTitlePlatePatch;
        _weatherBadgeShell.AlphaByte = SHELL_ALPHA;
        _weatherBadgeShell.BlockInput = false;
        _weatherBadgeShell.MouseFilter = Control.MouseFilterEnum.Ignore;
        _weatherBadgeShell.SetMeta("world_input_surface", true);
        _weatherBadgeShell.Visible = false;
        OfficialSkinPresets.ApplyBox(_weatherBadgeShell, badgeX, badgeY, badgeW, badgeH);
        _weatherBadgeShell.RefreshVisual();

        _weatherBadgeText = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(_weatherBadgeShell, "NarrativeWeatherBadgeText", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _weatherBadgeText.FontSize = 16;
        _weatherBadgeText.DefaultColorRgb = 0xFFD966;
        _weatherBadgeText.EdgeColorRgb = 0x1A120B;
        _weatherBadgeText.EdgeLen = 1;
        _weatherBadgeText.AlignMode = 1;
        _weatherBadgeText.SingleLine = true;
        _weatherBadgeText.Interactive = false;
        _weatherBadgeText.MouseFilter = Control.MouseFilterEnum.Ignore;
        _weatherBadgeText.BoundHeight = badgeH;
        _weatherBadgeText.VerticalBoundAlign = 1;
        OfficialSkinPresets.ApplyBox(_weatherBadgeText, 10f, 0f, badgeW - 20f, badgeH);

        // 戏剧节拍朱批长尾框 (Drama Beat Strip)
        float dlgW = MathF.Min(w - 96f, 630f);
        float dlgH = 99.2f;
        float dlgX = MathF.Round((w - dlgW) * 0.5f);
        // Default strip Y is 119 + max(28, 40) + 10 = 169; ShowDramaBeat recomputes the position
        // each time it shows the strip.
        float dlgY = badgeY + MathF.Max(badgeH, 40f) + 10f;

        _dramaStripShell = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "BattleDramaBeatStrip", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _dramaStripShell.FramePaths = OfficialSkinPresets.Frames("res://client/assets/经典风格/官服新版经典/dialog_hd19/img_对话框_bg2.tcp");
        _dramaStripShell.StretchFlag = 3;
        // Nine-slice margins given in Vector4I order for this dialog frame.
        _dramaStripShell.PatchMargins = new Vector4I(20, 9, 29, 17);
        _dramaStripShell.AlphaByte = 248;
        _dramaStripShell.BlockInput = false;
        _dramaStripShell.MouseFilter = Control.MouseFilterEnum.Ignore;
        _dramaStripShell.SetMeta("world_input_surface", true);
        _dramaStripShell.Visible = false;
        OfficialSkinPresets.ApplyBox(_dramaStripShell, dlgX, dlgY, dlgW, dlgH);
        _dramaStripShell.RefreshVisual();

        // 顶部金色分隔线
        var drGold = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_dramaStripShell, "DramaTopGold", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        drGold.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
        drGold.StretchFlag = 3;
        drGold.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
        drGold.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(drGold, 6f, 2f, dlgW - 12f, 2f);
        drGold.RefreshVisual();

        _dramaPortrait = new ClassicImage
        {
            Name = "DramaBeatPortrait",
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false
        };
        // The portrait is a square of 99.2 − 20 = 79.2 px inset 10 px, and the text columns start
        // to its right.
        float dPortSize = dlgH - 20f;
        OfficialSkinPresets.ApplyBox(_dramaPortrait, 10f, 10f, dPortSize, dPortSize);
        _dramaStripShell.AddChild(_dramaPortrait);

        // With a strip 630 px wide, text starts at X 99.2 and is 630 − 99.2 − 10 = 520.8 px wide.
        float dTextX = dPortSize + 20f;
        float dTextW = dlgW - dTextX - 10f;
        
        // The speaker takes 48% of the text width and the annotation starts at 42%, so their two
        // ranges overlap by 6% of the width.
        _dramaSpeakerRt = OfficialModalHelper.CreateRichLabel(
            _dramaStripShell, "DramaSpeaker", dTextX, 6f, dTextW * 0.48f, 24f, string.Empty, 16, 0, true, 0xFFD966, 1);
        _dramaSpeakerRt.MouseFilter = Control.MouseFilterEnum.Ignore;

        _dramaAnnoRt = OfficialModalHelper.CreateRichLabel(
            _dramaStripShell, "DramaAnnotation", dTextX + dTextW * 0.42f, 6f, dTextW * 0.58f, 24f, string.Empty, 16, 2, true, 0xF81D1D, 1);
        _dramaAnnoRt.MouseFilter = Control.MouseFilterEnum.Ignore;
        _dramaAnnoRt.Visible = false;

        _dramaBodyRt = OfficialModalHelper.CreateRichLabel(
            _dramaStripShell, "DramaBody", dTextX, 32f, dTextW, dlgH - 24f - 15f, string.Empty, 16, 0, false, 0xF5EED8, 1);
        _dramaBodyRt.MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    // ====================== 横幅内容对齐 ======================
    private void ApplyBanner(BattleRuleBannerPushDto dto)
    {
        // Builds the nodes lazily, and only when there is a visible push; an empty push before the
        // build has nothing to clear.
        if (dto != null && dto.Visible && !_built) EnsureBuilt();
        if (!_built) return;

        // Hides everything at once without fading: mask, grade, storm, banner, badge and monologue
        // strip, including any countdown.
        if (dto == null || !dto.Visible)
        {
            _activeEnvKey = string.Empty;
            _targetMaskAlpha = 0f;
            _currentMaskAlpha = 0f;
            _lastAppliedMaskAlpha = 0;

            if (_envTintMask != null)
            {
                _envTintMask.AlphaByte = 0;
                _envTintMask.Visible = false;
            }

            _gradeMode = 0;
            _gradeStrength = 0f;
            _targetGradeStrength = 0f;
            SyncBattleGradeOverlay();

            if (_stormCanvas != null) _stormCanvas.SetStormActive(false);
            if (_bannerShell != null) _bannerShell.Visible = false;
            if (_weatherBadgeShell != null) _weatherBadgeShell.Visible = false;

            _activeAtmospherePreset = string.Empty;
            _dramaHoldRemaining = 0f;
            if (_dramaStripShell != null) _dramaStripShell.Visible = false;

            // A forced clear sends (0, 0) to the BattleLayer even when the mask or grade values
            // were already zero.
            NotifyBattleMaskArbitration(true);
            return;
        }

        // A preset in the push is applied before the environment, so storm preset A02 is then
        // settled by the push's own environment key.
        if (!string.IsNullOrWhiteSpace(dto.AtmospherePreset))
            ApplyBattleAtmospherePreset(dto.AtmospherePreset.Trim());

        string env = (dto.EnvironmentKey ?? string.Empty).Trim().ToLowerInvariant();
        // Accepts three storm spellings and folds them into "storm"; other keys are only trimmed
        // and lowercased.
        string normalizedEnv = env is "storm" or "rain_storm" or "thunder" ? "storm" : env;
        // Compared before overwriting, so the ambience restarts only when the storm key newly
        // appears.
        bool envChanged = !string.Equals(_activeEnvKey, normalizedEnv, StringComparison.Ordinal);
        _activeEnvKey = normalizedEnv;

        if (_envTintMask != null)
        {
            if (normalizedEnv == "night")
            {
                _envTintMask.TintRgb = 0x04104A;
                _targetMaskAlpha = MASK_ALPHA_NIGHT;
                // Night appears at full alpha at once when the mask is off; if it is already
                // visible the alpha fades over from its current value.
                if (_currentMaskAlpha <= 0f)
                {
                    _currentMaskAlpha = MASK_ALPHA_NIGHT;
                    _lastAppliedMaskAlpha = MASK_ALPHA_NIGHT;
                    _envTintMask.AlphaByte = MASK_ALPHA_NIGHT;
                }
                _envTintMask.Visible = true;
                _envTintMask.RefreshVisual();
            }
            else if (normalizedEnv == "storm")
            {
                _envTintMask.TintRgb = 0x202336;
                _targetMaskAlpha = MASK_ALPHA_STORM;
                if (_currentMaskAlpha <= 0f)
                {
                    // Storm starts at 60% of 124 = 74.4, rounded to 74, and _Process then darkens
                    // it to 124 in about 0.31 s.
                    _currentMaskAlpha = MASK_ALPHA_STORM * 0.6f;
                    _lastAppliedMaskAlpha = Mathf.RoundToInt(_currentMaskAlpha);
                    _envTintMask.AlphaByte = _lastAppliedMaskAlpha;
                }
                _envTintMask.Visible = true;
                _envTintMask.RefreshVisual();
            }
            else
            {
                _targetMaskAlpha = 0f;
                // Other environments fade out through _Process; only a mask that is already at
                // zero is hidden here at once.
                if (_currentMaskAlpha <= 0f)
                {
                    _lastAppliedMaskAlpha = 0;
                    _envTintMask.AlphaByte = 0;
                    _envTintMask.Visible = false;
                }
            }
            NotifyBattleMaskArbitration();
        }

        bool weatherFxOk = ClientConfig.GetWeatherFxEnabled();
        bool stormActive = normalizedEnv == "storm" && weatherFxOk;
        _stormCanvas?.SetStormActive(stormActive);
        // Pulling the timer to 0.05 makes the first rain ambience play on the next frames instead
        // of waiting 5.4 s.
        if (stormActive && envChanged) _ambientSfxTimer = 0.05f;

        if (_weatherBadgeShell != null && _weatherBadgeText != null)
        {
            // The badge shows for night or storm, or when the rule code is "day_night_storm" in
            // any case, even in a clear environment.
            bool shouldShowBadge = normalizedEnv == "night" || normalizedEnv == "storm"
                || string.Equals(dto.RuleCode, "day_night_storm", StringComparison.OrdinalIgnoreCase);

            if (shouldShowBadge)
            {
                // A label from the server wins; otherwise the text falls back by environment key.
                string badgeTxt = !string.IsNullOrWhiteSpace(dto.EnvironmentLabelZh)
                    ? "天象 · " + dto.EnvironmentLabelZh.Trim()
                    : normalizedEnv switch
                    {
                        "storm" => "天象 · 雷暴狂风骤起",
                        "night" => "天象 · 幽深夜幕降临",
                        _ => "天象 · 白昼山雨欲来"
                    };

                int badgeColor = normalizedEnv switch
                {
                    "storm" => 0xFFD966,
                    "night" => 0xB8C6E0,
                    _ => 0xF5EED8
                };

                _weatherBadgeText.ContentText = OfficialSkinPresets.WrapColor(badgeColor, badgeTxt, "#D");
                _weatherBadgeShell.Visible = true;
            }
            else
            {
                _weatherBadgeShell.Visible = false;
            }
        }

        if (_bannerShell == null || _titleText == null || _bodyText == null) return;
        string titleZh = string.IsNullOrWhiteSpace(dto.TitleZh) ? "特殊规则战" : dto.TitleZh.Trim();
        var titleBuilder = new StringBuilder();
        titleBuilder.Append(OfficialSkinPresets.WrapColor(0xFFD966, "【" + titleZh + "】", "#D"));
        if (dto.TargetRounds > 0)
        {
            // Rounds left never go below 0: target 3 with current 1 gives left = 2 and shows round
            // 2/3; current 3 gives left 0 and the completed form.
            int left = Math.Max(0, dto.TargetRounds - dto.CurrentRound);
            // The displayed round is current + 1 but never more than the target.
            string progTxt = left > 0 ? $"  第{Math.Min(dto.CurrentRound + 1, dto.TargetRounds)}/{dto.TargetRounds}回合（还需{left}回合）" : $"  已满{dto.TargetRounds}/{dto.TargetRounds}回合";
            titleBuilder.Append(OfficialSkinPresets.WrapColor(0xFFFFFF, progTxt, "#D"));
        }
        else if (dto.CurrentRound > 0)
            titleBuilder.Append(OfficialSkinPresets.WrapColor(0xFFFFFF, $"  已完成{dto.CurrentRound}回合", "#D"));

        if (!string.IsNullOrWhiteSpace(dto.EnvironmentLabelZh))
        {
            int markup = normalizedEnv == "storm" ? 0xAE5DFF : (normalizedEnv == "night" ? 0x72A3FF : 0xB8C6E0);
            titleBuilder.Append(OfficialSkinPresets.WrapColor(markup, " · " + dto.EnvironmentLabelZh, "#D"));
        }

        var descBuilder = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(dto.DescZh)) descBuilder.Append(dto.DescZh.Trim());
        if (!string.IsNullOrWhiteSpace(dto.ExtraHintZh))
        {
            if (descBuilder.Length > 0) descBuilder.Append("  ");
            descBuilder.Append(OfficialSkinPresets.WrapColor(0xFFD966, dto.ExtraHintZh.Trim(), "#D"));
        }
        // The settle-outcome label is only used when neither the description nor the extra hint
        // gave any text.
        if (descBuilder.Length == 0 && !string.IsNullOrWhiteSpace(dto.SettleOutcomeLabelZh))
            descBuilder.Append(dto.SettleOutcomeLabelZh);

        // The banner shell shows only with a title, description, target rounds or environment
        // label; an extra hint or settle label alone leaves it hidden.
        bool meaningful = !string.IsNullOrWhiteSpace(dto.TitleZh)
            || !string.IsNullOrWhiteSpace(dto.DescZh)
            || dto.TargetRounds > 0
            || !string.IsNullOrWhiteSpace(dto.EnvironmentLabelZh);

        _titleText.ContentText = titleBuilder.ToString();
        _bodyText.ContentText = descBuilder.ToString();
        _bannerShell.Visible = meaningful;
    }

    // ====================== 声音事件引流 ======================
    private static void PlayRainWindAmbiance()
    {
        // Plays the rain ambience if the catalog has it, else falls back to wind through leaves;
        // if neither exists nothing plays.
        var sfx = SfxManager.Instance;
        if (sfx == null) return;
        if (SfxManager.HasCatalogEvent("static/scene/amb_rain"))
            sfx.PlayOfficialEvent("static/scene/amb_rain");
        else if (SfxManager.HasCatalogEvent("static/scene/amb_wind_leaves"))
            sfx.PlayOfficialEvent("static/scene/amb_wind_leaves");
    }

    /// <summary>
    /// Thunder callback for the storm canvas: it plays only during battle and tries three catalog
    /// events in order.
    /// </summary>
    private static void PlayThunderStrikeSound()
    {
        var uiMgr = UIManager.Instance;
        if (uiMgr == null || !uiMgr.IsInBattleForUi()) return;
        var sfx = SfxManager.Instance;
        if (sfx == null) return;
        if (SfxManager.HasCatalogEvent("static/scene/amb_rain_thunder"))
            sfx.PlayOfficialEvent("static/scene/amb_rain_thunder");
        else if (SfxManager.HasCatalogEvent("static/scene/amb_lightning"))
            sfx.PlayOfficialEvent("static/scene/amb_lightning");
        else if (SfxManager.HasCatalogEvent("common_impact/common_impact/common_magic_thunder"))
            sfx.PlayOfficialEvent("common_impact/common_impact/common_magic_thunder");
    }

    // ====================== 狂风暴雨闪电 Canvas ======================
    private sealed partial class StormWeatherCanvas : Node2D
    {
        /// <summary>
        /// Rain drops are built once and reused; off-screen drops are moved back instead of being
        /// reallocated.
        /// </summary>
        private readonly List<RainDrop> _drops = new();
        private readonly List<Vector2[]> _lightningBolts = new();
        /// <summary>
        /// Randomized in Configure, so each run gets different drop positions and lightning timing.
        /// </summary>
        private readonly RandomNumberGenerator _rng = new();
        private bool _stormActive;
        private float _gustPhase;
        /// <summary>
        /// Seconds until the next lightning strike; reset to a random 4.2–7.8 s after each one.
        /// </summary>
        private float _lightningTimer;
        /// <summary>
        /// Full-screen flash opacity, recomputed each frame from the strike's progress while a bolt
        /// is active.
        /// </summary>
        private float _flashAlpha;
        private float _boltElapsed;
        /// <summary>
        /// Zero means no bolt is active; TriggerLightning sets it to 0.48 s.
        /// </summary>
        private float _boltDuration;
        /// <summary>
        /// Invoked once per strike; the HUD wires it to PlayThunderStrikeSound.
        /// </summary>
        private Action _onThunderStrike;

        /// <summary>
        /// Stored as a struct in a List, so _Process copies each drop out, edits it and writes it
        /// back.
        /// </summary>
        private struct RainDrop
        {
            public float X;
            public float Y;
            public float Speed;
            public float Length;
            public float Width;
            public int Layer;
        }

        /// <summary>
        /// Must run before the storm is shown: it stores the strike callback, seeds the generator
        /// and fills the drop list.
        /// </summary>
        public void Configure(Action onThunderStrike)
        {
            _onThunderStrike = onThunderStrike;
            _rng.Randomize();
            EnsureRainDrops();
        }

        /// <summary>
        /// Gated again by the weather-effects setting, so a true request is refused while effects
        /// are off; repeat calls with the same state return early.
        /// </summary>
        public void SetStormActive(bool active)
        {
            if (active && !ClientConfig.GetWeatherFxEnabled()) active = false;
            if (_stormActive == active) return;
            _stormActive = active;
            Visible = active;
            if (active)
            {
                EnsureRainDrops();
                // The first strike comes about 0.35 s after the storm is switched on.
                _lightningTimer = 0.35f;
                _flashAlpha = 0f;
                _boltElapsed = 0f;
                _boltDuration = 0f;
                _lightningBolts.Clear();
                QueueRedraw();
            }
            else
            {
                _flashAlpha = 0f;
                _boltDuration = 0f;
                _lightningBolts.Clear();
                QueueRedraw();
            }
        }

        private void EnsureRainDrops()
        {
            // Fills the list only once; drops keep the positions made for the game size at that
            // time.
            if (_drops.Count > 0) return;
            float w = Mathf.Max(UIManager.GAME_W, 1f);
            float h = Mathf.Max(UIManager.GAME_H, 1f);
            // 108 drops, each i % 3 picking a layer, give 36 drops per layer.
            for (int i = 0; i < 108; i++)
            {
                int layer = i % 3;
                // Layer 2 is the fastest, longest and widest: speed 1120 plus a random amount from
                // −40 to 90.
                float speed = layer switch { 0 => 560f, 1 => 820f, _ => 1120f } + _rng.RandfRange(-40f, 90f);
                float length = layer switch { 0 => 18f, 1 => 28f, _ => 42f } + _rng.RandfRange(0f, 8f);
                float width = layer switch { 0 => 1.0f, 1 => 1.4f, _ => 2.1f };
                _drops.Add(new RainDrop
                {
                    X = _rng.RandfRange(0f, w),
                    Y = _rng.RandfRange(0f, h),
                    Speed = speed,
                    Length = length,
                    Width = width,
                    Layer = layer
                });
            }
        }

        /// <summary>
        /// Moves rain, schedules lightning and shapes the flash each frame, then requests a redraw;
        /// it does nothing while the storm is inactive.
        /// </summary>
        public override void _Process(double delta)
        {
            if (!_stormActive) return;
            float dt = (float)delta;
            float w = Mathf.Max(UIManager.GAME_W, 1f);
            float h = Mathf.Max(UIManager.GAME_H, 1f);
            _gustPhase += dt * 1.9f;
            // Wind factor runs from −0.42 to −0.26, so drops drift left at 26–42% of their fall
            // speed.
            float gust = -0.34f - MathF.Sin(_gustPhase) * 0.08f;
            for (int i = 0; i < _drops.Count; i++)
            {
                var d = _drops[i];
                d.X += d.Speed * gust * dt;
                d.Y += d.Speed * dt;
                // A drop is reset once its top has passed the bottom edge by its own length, and
                // re-enters just above the screen.
                if (d.Y > h + d.Length)
                {
                    // Respawn X goes up to 1.25 × width, so some drops start off the right edge
                    // and drift in with the wind.
                    d.Y = -d.Length - _rng.RandfRange(0f, h * 0.1f);
                    d.X = _rng.RandfRange(0f, w * 1.25f);
                }
                else if (d.X < -d.Length)
                {
                    // A drop that leaves on the left wraps to the right, shifted by one width plus
                    // two lengths.
                    d.X += w + d.Length * 2f;
                }
                _drops[i] = d;
            }

            // Lightning keeps firing on its random schedule for as long as the storm is active.
            _lightningTimer -= dt;
            if (_lightningTimer <= 0f)
            {
                TriggerLightning(w, h);
                _lightningTimer = _rng.RandfRange(4.2f, 7.8f);
            }

            if (_boltDuration > 0f)
            {
                _boltElapsed += dt;
                if (_boltElapsed >= _boltDuration)
                {
                    _boltDuration = 0f;
                    _flashAlpha = 0f;
                    _lightningBolts.Clear();
                }
                else
                {
                    // Flash curve over normalised time: a rise until 0.16, a fall that ends at
                    // 0.48, an echo pulse between 0.28 and 0.62 peaking at 0.45, and a faint
                    // decaying tail.
                    float np = _boltElapsed / _boltDuration;
                    float hard = np < 0.16f ? np / 0.16f : Mathf.Max(0f, 1f - (np - 0.16f) / 0.32f);
                    float bounce = np > 0.28f && np < 0.62f ? (MathF.Sin((np - 0.28f) / 0.34f * MathF.PI) * 0.72f) : 0f;
                    float soft = Mathf.Max(0f, 1f - np) * 0.18f;
                    // At np 0.08, hard = 0.5 gives 0.29; at np 0.45 the echo gives 0.72 × 0.45 =
                    // 0.324; the result is capped at 0.62.
                    _flashAlpha = Mathf.Clamp(Mathf.Max(hard * 0.58f, Mathf.Max(bounce * 0.45f, soft)), 0f, 0.62f);
                }
            }

            QueueRedraw();
        }

        /// <summary>
        /// Starts a 0.48 s strike: a main bolt from the top edge plus two forks, then the thunder
        /// callback.
        /// </summary>
        private void TriggerLightning(float w, float h)
        {
            _lightningBolts.Clear();
            _boltElapsed = 0f;
            _boltDuration = 0.48f;
            _flashAlpha = 0.52f;

            float anchorX = _rng.RandfRange(w * 0.16f, w * 0.84f);
            float spanY = h * _rng.RandfRange(0.46f, 0.68f);
            // The main bolt spans 46–68% of the screen height over 8 jittered segments.
            var mainBolt = BuildJaggedBranch(anchorX, 0f, spanY, 8, w * 0.045f);
            _lightningBolts.Add(mainBolt);

            // With 8 segments the main bolt has 9 points, so both fork checks pass; the forks
            // start at points 4 and 3.
            if (mainBolt.Length >= 4)
            {
                var fork1 = mainBolt[mainBolt.Length / 2];
                var fork1b = BuildJaggedBranch(fork1.X, fork1.Y, spanY * 0.55f, 4, w * 0.06f);
                _lightningBolts.Add(fork1b);
            }
            if (mainBolt.Length >= 6)
            {
                var fork2 = mainBolt[mainBolt.Length / 3];
                var fork2b = BuildJaggedBranch(fork2.X, fork2.Y, spanY * 0.42f, 3, w * 0.05f);
                _lightningBolts.Add(fork2b);
            }

            _onThunderStrike?.Invoke();
        }

        /// <summary>
        /// Builds segs + 1 points going straight down in equal steps, each point shifted sideways
        /// by a random amount from the one before.
        /// </summary>
        private Vector2[] BuildJaggedBranch(float sx, float sy, float spanY, int segs, float jitterX)
        {
            var pts = new Vector2[segs + 1];
            pts[0] = OfficialSkinPresets.Vec(sx, sy);
            float cx = sx;
            // Max(1, segs) keeps zero segments from dividing by zero.
            float segDy = spanY / Mathf.Max(1f, segs);
            for (int i = 1; i <= segs; i++)
            {
                cx += _rng.RandfRange(-jitterX, jitterX);
                pts[i] = OfficialSkinPresets.Vec(cx, sy + segDy * i);
            }
            return pts;
        }

        /// <summary>
        /// Draws each rain line by layer colour, then the white screen flash and the bolts while
        /// the flash is above 0.005.
        /// </summary>
        public override void _Draw()
        {
            if (!_stormActive) return;
            float w = Mathf.Max(UIManager.GAME_W, 1f);
            float h = Mathf.Max(UIManager.GAME_H, 1f);
            // Uses the same wind formula as _Process, so the streaks lean with the drift.
            float gust = -0.34f - MathF.Sin(_gustPhase) * 0.08f;

            Color layer0 = OfficialKitAssets.Rgb(0xB8C6E0, 62);
            Color layer1 = OfficialKitAssets.Rgb(0xB8C6E0, 112);
            Color layer2 = OfficialKitAssets.Rgb(0xFFFFFF, 168);

            for (int i = 0; i < _drops.Count; i++)
            {
                var d = _drops[i];
                var p0 = OfficialSkinPresets.Vec(d.X, d.Y);
                // The tail end is offset by length × gust, so faster wind tilts the streak more.
                var p1 = OfficialSkinPresets.Vec(d.X + d.Length * gust, d.Y + d.Length);
                Color lineCol = d.Layer switch { 0 => layer0, 1 => layer1, _ => layer2 };
                DrawLine(p0, p1, lineCol, d.Width);
            }

            if (_flashAlpha > 0.005f)
            {
                // The flash fill uses 55% of the flash alpha; the peak value of 0.62 gives about
                // 0.34 opacity.
                DrawRect(new Rect2(Vector2.Zero, OfficialSkinPresets.Vec(w, h)), ClassicColorRules.With(ClassicColorRules.WHITE, _flashAlpha * 0.55f), true);
                // At flash 0.52 the core alpha is 176 and the white alpha is 218; the caps are 220
                // and 255.
                int coreA = Math.Clamp((int)(_flashAlpha * 340f), 0, 220);
                int whiteA = Math.Clamp((int)(_flashAlpha * 420f), 0, 255);
                var coreCol = OfficialKitAssets.Rgb(0xB8C6E0, coreA);
                var whiteCol = ClassicColorRules.With(ClassicColorRules.WHITE, whiteA / 255f);
                for (int b = 0; b < _lightningBolts.Count; b++)
                {
                    var poly = _lightningBolts[b];
                    if (poly.Length >= 2)
                    {
                        // The main bolt (index 0) is drawn thicker: a 5 px glow with a 2 px white
                        // core, against 3 px and 1.2 px for the forks.
                        float w1 = b == 0 ? 5.0f : 3.0f;
                        float w2 = b == 0 ? 2.0f : 1.2f;
                        DrawPolyline(poly, coreCol, w1);
                        DrawPolyline(poly, whiteCol, w2);
                    }
                }
            }
        }
    }
}
