/*
 * Holds one atmosphere preset's identifiers, category, tint, vignette and shader settings as
 * immutable data.
 */
namespace Lordemex.Client.ContentPlay;

/// <summary>
/// Record equality compares all eleven fields by value.
/// </summary>
public sealed record AtmospherePresetMeta(
    string Id,
    string NameZh,
    AtmosphereCategory Category,
    string CategoryZh,
    string DescZh,
    string TintHex,
    float TintAlpha,
    float VignetteStrength,
    string OfficialAuraName,
    string OfficialWeatherName,
    int ShaderMode
);
