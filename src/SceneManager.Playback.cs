/*
 * Drives a full-screen colour tint and a desaturation fade for content presentation, advanced one
 * step per Tick. Begin builds a CanvasLayer on the scene root on first use, holding a grayscale
 * shader rect beneath a tint rect, and records the frame count and the gray start and end values.
 * Tick then hands a countdown to Apply until Done. Clear frees the layer, so the next Begin
 * rebuilds it.
 */
using Godot;
using Lordemex.SharedLogic;
using Lordemex.SharedLogic.ContentProcess;
using Lordemex.SharedLogic.Network.Dto.Dialogue;
using Lordemex.SharedLogic.Network.Dto.Game;


/// <summary>
/// 内容演出用的全屏色调叠加与去色渐变,按帧推进。
/// </summary>
internal sealed class SourceTonePlayback
{
    /// <summary>
    /// Converts each screen pixel to luma with fixed weights and mixes toward it by amount, where 0
    /// leaves the image unchanged and 1 is fully gray; output alpha is forced to 1.
    /// </summary>
    private const string DesaturateShader = @"shader_type canvas_item;
uniform sampler2D screen_tex : hint_screen_texture, filter_linear;
uniform float amount = 0.0;
void fragment() {
    vec4 c = texture(screen_tex, SCREEN_UV);
    float g = dot(c.rgb, vec3(0.299, 0.587, 0.114));
    COLOR = vec4(mix(c.rgb, vec3(g), amount), 1.0);
}";

    private CanvasLayer _layer;
    private ColorRect _toneRect;
    private ColorRect _grayRect;
    private ShaderMaterial _grayMaterial;
    private int _total;
    private int _left;
    private bool _targetZero;
    private float _grayFrom, _grayTo;
    public bool Done => _left <= 0;

    public void Begin(Node host, int r, int g, int b, int gray, int frames)
    {
        // The validity check also triggers a rebuild when the layer was freed by something other
        // than Clear.
        if (_layer == null || !GodotObject.IsInstanceValid(_layer))
        {
            _layer = new CanvasLayer { Name = "ContentTone", Layer = 17 };
            host.GetTree().Root.AddChild(_layer);
            _grayMaterial = new ShaderMaterial { Shader = new Shader { Code = DesaturateShader } };
            _grayRect = ClassicPanelTemplate.MakeTintMask(ClassicColorRules.WHITE);
            _grayRect.Material = _grayMaterial;
            _grayRect.Visible = false;
            _grayRect.Size = new Vector2(UIManager.GAME_W, UIManager.GAME_H);
            _toneRect = ClassicPanelTemplate.MakeTintMask(ClassicColorRules.With(ClassicColorRules.BLACK, 0f));
            _toneRect.Size = new Vector2(UIManager.GAME_W, UIManager.GAME_H);
            _layer.AddChild(_grayRect);
            _layer.AddChild(_toneRect);
        }

        _total = _left = frames;
        // An all-zero colour means restore: the tint keeps its previous RGB and only its alpha
        // changes.
        _targetZero = r == 0 && g == 0 && b == 0;
        if (!_targetZero) _toneRect.Color = new Color(
            Mathf.Clamp(r,0,255)/255f, Mathf.Clamp(g,0,255)/255f,
            Mathf.Clamp(b,0,255)/255f, _toneRect.Color.A);
        // Reading the shader's current amount lets a new fade continue from wherever the previous
        // one stopped.
        _grayFrom = (float)_grayMaterial.GetShaderParameter("amount");
        _grayTo = Mathf.Clamp(gray, 0, 255) / 255f;
        _grayRect.Visible = _grayFrom > 0f || _grayTo > 0f;
        GameLog.D($"[SourceTone] target=({r},{g},{b},{gray}) frames={frames} restore={_targetZero}");
        if (_total <= 0) Apply(0);
    }

    public void Tick()
    {
        if (_left <= 0) return;
        Apply(_left--);
    }

    private void Apply(int remaining)
    {
        _toneRect.Color = new Color(_toneRect.Color.R, _toneRect.Color.G, _toneRect.Color.B,
            ContentPresentationConstants.ToneOverlayAlpha(remaining, _total, _targetZero) / 255f);
        // Example with frames = 4: Tick passes remaining 4, 3, 2, 1, giving progress 0.25, 0.5,
        // 0.75, 1, so the last tick lands exactly on the target. With zero frames, Begin applies
        // progress 1 at once.
        float progressed = _total <= 0 ? 1f : 1f - (remaining - 1) / (float)_total;
        float gray = Mathf.Lerp(_grayFrom, _grayTo, Mathf.Clamp(progressed, 0f, 1f));
        _grayMaterial.SetShaderParameter("amount", gray);
        _grayRect.Visible = gray > 0.001f;
    }

    public void Clear()
    {
        _left = 0;
        if (_layer != null && GodotObject.IsInstanceValid(_layer)) _layer.QueueFree();
        _layer = null;
    }
}
