/*
 * Resolves pet model layers and action lists by trying an official model source first and falling
 * back to summon appearance data. LoadPetLayers maps Chinese action names to slot names for the
 * official loader but passes the original name to the fallback. Lookups return empty results
 * rather than null when nothing matches.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 宠物模型资源加载服务
/// </summary>
public static class PetModelService
{
    public static List<WasReader> LoadPetLayers(
        string entityKeyOrModel,
        string action,
        bool isMutated,
        string? authSeed,
        int variantColorIndex = -1,
        int mengyingThemeId = 0,
        int childJinyiShapeId = 0,
        bool hasAccessory = false,
        int accessoryColorIndex = 0)
    {
        // Blank keys return an empty list without consulting either source.
        if (string.IsNullOrWhiteSpace(entityKeyOrModel)) return new List<WasReader>();
        if (OfficialModelLoader.TryLoadAction(entityKeyOrModel, MapActionToSlot(action), out var official))
            return official.ToCompositeLayers();
        return OfficialSummonCosmetics.TryLoadActionLayers(entityKeyOrModel, false, isMutated,
                variantColorIndex, authSeed, mengyingThemeId, childJinyiShapeId,
                action, out var layers, out _, out _, hasAccessory, accessoryColorIndex)
            ? layers : new List<WasReader>();
    }

    public static string[] GetAvailableActions(string modelKey, string? _resolvedDir = null)
    {
        if (string.IsNullOrWhiteSpace(modelKey)) return Array.Empty<string>();
        if (BaseModelHd.TryGetView(modelKey, out var view) && view?.AvailableActions is { Length: > 0 })
            return view.AvailableActions;
        // Model keys starting with 进阶 select the advanced body of the appearance entry.
        return OfficialSummonAppearances.TryGet(modelKey, out var entry) && entry.Body(modelKey.StartsWith("进阶", StringComparison.Ordinal)).Actions is { Length: > 0 } actions
            ? actions : Array.Empty<string>();
    }

    public static string ResolveDisplayModel(string? model, bool isAdvanced)
    {
        if (string.IsNullOrWhiteSpace(model)) return model ?? string.Empty;
        var baseModel = model.Trim();
        // The 进阶 prefix is stripped only when something follows it, so the bare prefix stays as
        // is.
        if (baseModel.StartsWith("进阶", StringComparison.Ordinal) && baseModel.Length > 2)
            baseModel = baseModel[2..];
        // The result is the trimmed name without the prefix whichever way the condition goes.
        return !isAdvanced || !BaseModelHd.TryGetView("pet_codex:" + baseModel, out var view) || view?.AdvancedShapeId == 0 ? baseModel : baseModel;
    }

    private static string MapActionToSlot(string action) => action switch
    {
        "站立" => "stand", "行走" => "walk",
        "待机" => "idle", "攻击" => "attack",
        "攻击二" => "attack2", "施法" => "magic",
        "施法二" => "magic2", "防御" => "defend",
        "挨打" => "hit",
        "死亡" => "die",
        _ => action,
    };
}
