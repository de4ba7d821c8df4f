/*
 * Takes a detached copy of the try-on controls' state so later edits to the live collections don't
 * change what was captured. Capture takes one tuple and copies each array and dictionary into a
 * new snapshot. Any null collection becomes an empty default. Each dictionary is rebuilt with an
 * ordinal key comparer, whatever comparer the source used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class OfficialMallPanel : DataBoundPanel
{
    private sealed partial class TryOnControlsSnapshot
    {
        public OfficialWardrobeLibrary.ActionChoice[] Actions { get; init; } =
            Array.Empty<OfficialWardrobeLibrary.ActionChoice>();

        /// <summary>
        /// The default holds ten zeros, and Capture uses the same default for null input. A
        /// non-null input keeps its own length, so a six-entry input stays six entries.
        /// </summary>
        public int[] DyeSegments { get; init; } = new int[10];

        /// <summary>
        /// Keys compare ordinally, so "Gold" and "gold" are separate presets.
        /// </summary>
        public Dictionary<string, OfficialDunhuangPresetDto> DunhuangPresets { get; init; } =
            new(StringComparer.Ordinal);

        public OfficialMountAccessoryStyleDto[] MountAccessoryStyles { get; init; } =
            Array.Empty<OfficialMountAccessoryStyleDto>();

        public OfficialWeaponStyleDto[] WeaponStyles { get; init; } =
            Array.Empty<OfficialWeaponStyleDto>();

        public string[] WeaponStyleItems { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Keys match ordinally, the same as in the captured source after Capture rebuilds it.
        /// </summary>
        public Dictionary<string, string> Selection { get; init; } = new(StringComparer.Ordinal);

        /// <summary>
        /// The nested WeaponSelection tuple is unpacked field by field into the snapshot's flat
        /// properties.
        /// </summary>
        public static TryOnControlsSnapshot Capture((
            OfficialWardrobeLibrary.ActionChoice[] Actions,
            int[] DyeSegments,
            int MountSaturationMax,
            Dictionary<string, OfficialDunhuangPresetDto> DunhuangPresets,
            OfficialMountAccessoryStyleDto[] MountAccessoryStyles,
            int WeaponSaturationMax,
            OfficialWeaponStyleDto[] WeaponStyles,
            (string[] WeaponStyleItems, Dictionary<string, string> Selection, bool IsWarRide) WeaponSelection) declared)
        {
            // ToArray and the dictionary copy constructors make new containers, but the DTO
            // elements inside are shared references with the caller's collections.
            return new TryOnControlsSnapshot
            {
                Actions = declared.Actions is null ? Array.Empty<OfficialWardrobeLibrary.ActionChoice>() : declared.Actions.ToArray(),
                DyeSegments = declared.DyeSegments is null ? new int[10] : declared.DyeSegments.ToArray(),
                MountSaturationMax = declared.MountSaturationMax,
                DunhuangPresets = declared.DunhuangPresets is null ? new Dictionary<string, OfficialDunhuangPresetDto>(StringComparer.Ordinal) : new Dictionary<string, OfficialDunhuangPresetDto>(declared.DunhuangPresets, StringComparer.Ordinal),
                MountAccessoryStyles = declared.MountAccessoryStyles is null ? Array.Empty<OfficialMountAccessoryStyleDto>() : declared.MountAccessoryStyles.ToArray(),
                WeaponSaturationMax = declared.WeaponSaturationMax,
                WeaponStyles = declared.WeaponStyles is null ? Array.Empty<OfficialWeaponStyleDto>() : declared.WeaponStyles.ToArray(),
                WeaponStyleItems = declared.WeaponSelection.WeaponStyleItems is null ? Array.Empty<string>() : declared.WeaponSelection.WeaponStyleItems.ToArray(),
                Selection = declared.WeaponSelection.Selection is null ? new Dictionary<string, string>(StringComparer.Ordinal) : new Dictionary<string, string>(declared.WeaponSelection.Selection, StringComparer.Ordinal),
                IsWarRide = declared.WeaponSelection.IsWarRide
            };
        }
    }
}
