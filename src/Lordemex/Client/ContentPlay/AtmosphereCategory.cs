/*
 * Names the groups that atmosphere presets are sorted into.
 */
namespace Lordemex.Client.ContentPlay;

/// <summary>氛围预设分类。</summary>
public enum AtmosphereCategory
{
    WeatherSeason,
    LightDust,
    FantasyCrisis,
    MindMontage,
}
