/*
 * Returns appearance descriptor results. These are raw JSON for actions, the descriptor and icons,
 * per-slice BundleDescriptors, a SelectionJson, dye and style options for garments, mount and
 * weapon, and Success or Reason. AppearanceBundleDescriptorDto pairs each action, direction and
 * loop slice with its own descriptor JSON, matching AppearanceBundleSliceDto on the request side.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AppearanceDescriptorResponseDto
{
    /// <summary>大于 0 时服务端要求稍后重试。</summary>
    public int RetryAfterMs { get; set; }
    /// <summary>
    /// A JsonElement field left unset keeps the default element, whose ValueKind is Undefined, so
    /// check ValueKind before reading Actions, Descriptor or Icons.
    /// </summary>
    public JsonElement Actions { get; set; }
    public JsonElement Descriptor { get; set; }
    public AppearanceBundleDescriptorDto[]? BundleDescriptors { get; set; }
    /// <summary>
    /// SelectionJson defaults to an empty JSON object string rather than an empty string.
    /// </summary>
    public string SelectionJson { get; set; } = "{}";
    /// <summary>
    /// These array fields default to empty arrays, so they can be iterated without null checks.
    /// WeaponStyles, WeaponStyleItems, BundleDescriptors and DunhuangPresets are nullable instead.
    /// </summary>
    public int[] GarmentDyeSegments { get; set; } = Array.Empty<int>();
    public int MountBodyDyeSegments { get; set; }
    public int MountBodyDyeSaturationMax { get; set; }
    public OfficialMountAccessoryStyleDto[] MountAccessoryStyles { get; set; } = Array.Empty<OfficialMountAccessoryStyleDto>();
    public bool[] WeaponDyeParts { get; set; } = Array.Empty<bool>();
    public int WeaponDyeSaturationMax { get; set; }
    public OfficialWeaponStyleDto[]? WeaponStyles { get; set; }
    public string[]? WeaponStyleItems { get; set; }
    public Dictionary<string, OfficialDunhuangPresetDto>? DunhuangPresets { get; set; }
    public bool IsWarRide { get; set; }
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public JsonElement Icons { get; set; }
}

/// <summary>批量外观描述中的一段（动作 × 方向 × 循环）。</summary>
public class AppearanceBundleDescriptorDto
{
    public string Action { get; set; } = "";
    public int Direction { get; set; }
    public bool Loop { get; set; }
    public JsonElement Descriptor { get; set; }
}
