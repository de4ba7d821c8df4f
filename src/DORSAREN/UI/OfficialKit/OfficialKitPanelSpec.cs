/*
 * An immutable positional record bundles a panel's identifier, scene path, default group and page
 * indices, and named maps and arrays of target, list, tab, category and part specs. Nothing here
 * checks that the indices fall within PageGroups or that any collection is non-null.
 */
using System;
using System.Collections.Generic;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// Record equality compares each member with its default comparer, so specs holding equal contents
/// in different array or dictionary instances are unequal. A with expression shares those
/// collection references rather than copying them.
/// </summary>
public sealed record OfficialKitPanelSpec(
    string PanelId,
    string ScenePath,
    int DefaultGroupIndex,
    int DefaultPageIndex,
    OfficialKitPageGroupSpec[] PageGroups,
    IReadOnlyDictionary<string, OfficialKitTargetSpec> Fields,
    IReadOnlyDictionary<string, OfficialKitTargetSpec> Actions,
    IReadOnlyDictionary<string, OfficialKitTargetSpec> Clicks,
    IReadOnlyDictionary<string, OfficialKitTargetSpec> Progress,
    IReadOnlyDictionary<string, OfficialKitTargetSpec> Selections,
    IReadOnlyDictionary<string, OfficialKitTargetSpec> Toggles,
    IReadOnlyDictionary<string, OfficialKitTargetSpec> Inputs,
    IReadOnlyDictionary<string, OfficialKitTargetSpec> Choices,
    IReadOnlyDictionary<string, OfficialKitTargetSpec> Ranges,
    IReadOnlyDictionary<string, OfficialKitListSpec> Lists,
    OfficialKitDisabledTabSpec[] DisabledTabs,
    OfficialKitTargetSpec[] HiddenControls,
    OfficialKitTargetSpec[] DisabledControls,
    OfficialKitCategorySpec[] Categories,
    OfficialKitWornPartSpec[] WornParts);
