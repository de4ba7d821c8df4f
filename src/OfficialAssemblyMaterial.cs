/*
 * Builds Godot canvas-item shader materials for official sprites: a palette shader that lightens
 * red and green, a plain premultiplied-alpha material, and a battle variant that adds masking,
 * tinting and fading under premultiplied blending. The light-gold snippet appears as the same text
 * in the constant and in both battle shaders, so a change to one must be copied to the others.
 */
using Godot;

/// <summary>
/// Canvas shader materials for official sprites.  The light-gold stage lightens
/// red/green as min(rg + k, rg * m) on the 0..255 scale; blue and alpha are
/// copied from the source.
/// </summary>
public static class OfficialAssemblyMaterial
{
    /// <summary>
    /// Cached material returned by Premultiplied; every caller gets this same instance.
    /// </summary>
    private static ShaderMaterial? _premultiplied;
    /// <summary>
    /// The shader is compiled once and shared, but BattlePalette creates a new material on each
    /// call, so each caller can set its own uniform values.
    /// </summary>
    private static Shader? _battlePalette;
    /// <summary>
    /// Matches the uniform name declared in the snippet below and in both battle shaders.
    /// </summary>
    public const string LightGoldParameter = "official_light_gold";
    /// <summary>
    /// Worked case: red 0.5 becomes floor(127.5 + 0.5) = 128; with x = 20 and y = 1.2 it is
    /// min(148, 153.6) = 148, which is 148/255 ≈ 0.580. Any x at or below zero returns the colour
    /// unchanged.
    /// </summary>
    public const string LightGoldFunction = """

uniform vec2 official_light_gold = vec2(0.0);
vec3 apply_official_light_gold(vec3 rgb) {
    if (official_light_gold.x <= 0.0) return rgb;
    vec2 rg = floor(rgb.rg * 255.0 + 0.5);
    return vec3(min(vec2(255.0), min(rg + official_light_gold.x, rg * official_light_gold.y)) / 255.0, rgb.b);
}

""";

    public static ShaderMaterial BattlePalette()
    {
        var material = new ShaderMaterial();
        _battlePalette ??= new Shader
        {
            Code = """

shader_type canvas_item;

uniform vec2 official_light_gold = vec2(0.0);
vec3 apply_official_light_gold(vec3 rgb) {
    if (official_light_gold.x <= 0.0) return rgb;
    vec2 rg = floor(rgb.rg * 255.0 + 0.5);
    return vec3(min(vec2(255.0), min(rg + official_light_gold.x, rg * official_light_gold.y)) / 255.0, rgb.b);
}

varying vec4 draw_color;
void vertex() { draw_color = COLOR; }
void fragment() {
    vec4 c = texture(TEXTURE, UV);
    COLOR = vec4(apply_official_light_gold(c.rgb), c.a) * draw_color;
}
"""
        };
        material.Shader = _battlePalette;
        return material;
    }

    public static ShaderMaterial Premultiplied()
    {
        if (_premultiplied != null) return _premultiplied;
        // Multiplies the vertex colour by its own alpha so that it matches blend_premul_alpha.
        _premultiplied = new ShaderMaterial { Shader = new Shader { Code = """

shader_type canvas_item;
render_mode blend_premul_alpha;
void vertex() {
    COLOR.rgb *= COLOR.a;
}
""" }
        };
        return _premultiplied;
    }

    public static ShaderMaterial BattlePremultiplied()
    {
        // Builds a new shader and material on every call. Texels are divided by alpha and clamped,
        // lightened, then multiplied back, and fully transparent texels skip this step so alpha is
        // never used as a zero divisor.
        return new ShaderMaterial { Shader = new Shader { Code = """

shader_type canvas_item;
render_mode blend_premul_alpha;

uniform vec2 official_light_gold = vec2(0.0);
vec3 apply_official_light_gold(vec3 rgb) {
    if (official_light_gold.x <= 0.0) return rgb;
    vec2 rg = floor(rgb.rg * 255.0 + 0.5);
    return vec3(min(vec2(255.0), min(rg + official_light_gold.x, rg * official_light_gold.y)) / 255.0, rgb.b);
}

uniform float mask_alpha : hint_range(0.0, 1.0) = 0.0;
uniform float stealth_alpha : hint_range(0.0, 1.0) = 1.0;
uniform vec4 tint_col : source_color = vec4(1.0);
uniform float tint_strength : hint_range(0.0, 1.0) = 0.0;
varying vec4 draw_color;
void vertex() {
    draw_color = COLOR;
}
void fragment() {
    vec4 c = texture(TEXTURE, UV);
    vec3 source_rgb = c.rgb;
    if (official_light_gold.x > 0.0 && c.a > 0.0)
        source_rgb = apply_official_light_gold(clamp(c.rgb / c.a, vec3(0.0), vec3(1.0))) * c.a;
    vec3 rgb = mix(source_rgb, vec3(c.a), mask_alpha);
    rgb = mix(rgb, tint_col.rgb * c.a, tint_strength);
    COLOR = vec4(rgb * draw_color.rgb * draw_color.a, c.a * draw_color.a) * stealth_alpha;
}
"""}
        };
    }
}
