/*
 * Recolours effect sprites by rotating hue and optionally scaling saturation in HSV space inside a
 * canvas_item shader. Two shader variants are built lazily and shared: blend_mix and blend_add,
 * each the same body with a different render_mode header. CreateMaterial and ApplyToCanvasItem
 * clamp hue to 0–255 and the saturation index to the table. Undyed input gets a plain additive
 * material or no material. ApplyToCanvasItem reuses a matching ShaderMaterial already on the item
 * instead of allocating a new one.
 */
using Godot;

namespace Lordemex.Client.Battle.Visual;

/// <summary>
/// 特效的 HSV 染色：色相平移 hue/255，按饱和档缩放饱和度。
/// </summary>
public static class OfficialPerformEffectDyeShader
{
    public const string ParamHueShift = "hue_shift";
    public const string ParamSatScale = "sat_scale";
    public const string ParamUseSat = "use_sat";

    /// <summary>
    /// Pixels with alpha at or below 0.0001 are left unrecoloured. Every pixel is then multiplied
    /// by the vertex COLOR captured in vertex(), so modulate still applies.
    /// </summary>
    private const string SharedBody =
        "\nuniform float hue_shift = 0.0;\nuniform float sat_scale = 1.0;\nuniform bool use_sat = false;\n\nvarying vec4 draw_color;\n\nvoid vertex() {\n    draw_color = COLOR;\n}\n\nvec3 rgb2hsv(vec3 c) {\n    vec4 K = vec4(0.0, -1.0 / 3.0, 2.0 / 3.0, -1.0);\n    vec4 p = mix(vec4(c.bg, K.wz), vec4(c.gb, K.xy), step(c.b, c.g));\n    vec4 q = mix(vec4(p.xyw, c.r), vec4(c.r, p.yzx), step(p.x, c.r));\n    float d = q.x - min(q.w, q.y);\n    float e = 1.0e-10;\n    return vec3(abs(q.z + (q.w - q.y) / (6.0 * d + e)), d / (q.x + e), q.x);\n}\n\nvec3 hsv2rgb(vec3 c) {\n    vec4 K = vec4(1.0, 2.0 / 3.0, 1.0 / 3.0, 3.0);\n    vec3 p = abs(fract(c.xxx + K.xyz) * 6.0 - K.www);\n    return c.z * mix(K.xxx, clamp(p - K.xxx, 0.0, 1.0), c.y);\n}\n\nvoid fragment() {\n    vec4 c = texture(TEXTURE, UV);\n    if (c.a > 0.0001) {\n        vec3 hsv = rgb2hsv(c.rgb);\n        hsv.x = fract(hsv.x + hue_shift);\n        if (use_sat) {\n            hsv.y = clamp(hsv.y * sat_scale, 0.0, 1.0);\n        }\n        c.rgb = hsv2rgb(hsv);\n    }\n    COLOR = vec4(c.rgb * draw_color.rgb, c.a * draw_color.a);\n}\n";

    /// <summary>饱和档对应的饱和度倍率。</summary>
    private static readonly float[] SaturationScales = { 1f, 0.29411766f, 0.6f, 0.7490196f, 0.8980392f, 1.4117647f };

    /// <summary>
    /// Created on first use and then shared by every material of the same blend mode.
    /// </summary>
    private static Shader? _mixShader;
    private static Shader? _addShader;

    private static Shader GetShader(bool additive)
    {
        if (additive)
        {
            _addShader ??= new Shader { Code = "shader_type canvas_item;\nrender_mode blend_add;\n" + SharedBody };
            return _addShader;
        }

        _mixShader ??= new Shader { Code = "shader_type canvas_item;\nrender_mode blend_mix;\n" + SharedBody };
        return _mixShader;
    }

    public static float GetSaturationScale(int hsIndex)
    {
        // Out-of-range indices clamp to the ends of the table, so −1 reads index 0 and 9 reads the
        // last entry.
        int idx = Mathf.Clamp(hsIndex, 0, SaturationScales.Length - 1);
        return SaturationScales[idx];
    }

    /// <summary>不需要染色时返回 null；additive 时返回加色混合材质。</summary>
    public static Material? CreateMaterial(int hue, int hsIndex, bool additive = false)
    {
        int hueValue = Mathf.Clamp(hue, 0, 255);
        int satIndex = Mathf.Clamp(hsIndex, 0, SaturationScales.Length - 1);
        // Hue 0 with saturation index 0 means no recolouring, so only the blend mode matters.
        if (hueValue == 0 && satIndex == 0)
            return additive ? new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add } : null;

        var mat = new ShaderMaterial
        {
            Shader = GetShader(additive),
        };
        // Hue is passed as a fraction of a full turn, e.g. 128 becomes about 0.502, and fract
        // wraps it in the shader.
        mat.SetShaderParameter(ParamHueShift, hueValue / 255f);
        mat.SetShaderParameter(ParamSatScale, SaturationScales[satIndex]);
        // Index 0 skips saturation scaling even when only the hue changes.
        mat.SetShaderParameter(ParamUseSat, satIndex > 0);
        return mat;
    }

    public static void ApplyToSprite(Sprite2D sprite, int hue, int hsIndex, bool additive = false) =>
        ApplyToCanvasItem(sprite, hue, hsIndex, additive);

    public static void ApplyToCanvasItem(CanvasItem? item, int hue, int hsIndex, bool additive = false)
    {
        if (item is null || !GodotObject.IsInstanceValid(item))
            return;

        int hueValue = Mathf.Clamp(hue, 0, 255);
        int satIndex = Mathf.Clamp(hsIndex, 0, SaturationScales.Length - 1);
        if (hueValue == 0 && satIndex == 0)
        {
            item.Material = additive ? new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add } : null;
            return;
        }

        // 已持有同一 shader 的材质时只更新参数，不重建材质。
        var shader = GetShader(additive);
        // Reference equality works because GetShader returns the cached instance for each blend
        // mode.
        if (item.Material is ShaderMaterial existing && existing.Shader == shader)
        {
            existing.SetShaderParameter(ParamHueShift, hueValue / 255f);
            existing.SetShaderParameter(ParamSatScale, SaturationScales[satIndex]);
            existing.SetShaderParameter(ParamUseSat, satIndex > 0);
            return;
        }

        // Replaces any other material, including a ShaderMaterial built on the other blend
        // variant.
        item.Material = CreateMaterial(hueValue, satIndex, additive);
    }
}
