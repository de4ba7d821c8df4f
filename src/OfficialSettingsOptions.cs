/*
 * Builds the display labels for each settings dropdown, keyed by setting id, from fixed preset
 * tables and the bundled font folder. Each font label is the family name that a JSON table lists
 * for that file, or else the file name without its extension. Labels that come out identical get a
 * suffix so the entries stay distinguishable.
 */
using Godot;
using System; using System.IO;
using System.Collections.Generic; using System.Linq; using System.Text.Json;
public static class OfficialSettingsOptions
{
    public static readonly int[] CameraZoom = [80, 90, 100, 110, 120, 130, 140, 150];
    public static readonly int[] FormationScale = [60, 65, 70, 75, 80, 85, 90, 95, 100, 105, 110, 115, 120];
    /// <summary>
    /// Keeps only .ttf and .otf files, matching the extension case-insensitively, and returns bare
    /// file names sorted ignoring case; the label array built later follows this order index for
    /// index.
    /// </summary>
    public static string[] FontFiles() => [.. Directory.EnumerateFiles(AssetPaths.ClientAsset("fonts")).Where(static path => { string extension = Path.GetExtension(path).ToLowerInvariant(); return extension is ".ttf" or ".otf"; }).Select(Path.GetFileName).OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)];
    public static IReadOnlyDictionary<string, string[]> Load(string[]? files = null)
    {
        files ??= FontFiles();
        using var document = JsonDocument.Parse(Godot.FileAccess.GetFileAsString("res://client/data/ui/official_fonts.json"));
        // A repeated "file" entry makes ToDictionary throw, and a missing property makes
        // GetProperty throw.
        var names = document.RootElement.GetProperty("fonts").EnumerateArray().ToDictionary(static font => font.GetProperty("file").GetString()!, static font => font.GetProperty("family").GetString()!);
        var labels = files.Select(file => names.TryGetValue(file, out var family) ? family : Path.GetFileNameWithoutExtension(file)).ToArray();
        // 为重名字体追加服务器标记
        var dups = labels.GroupBy(static label => label).Where(static group => group.Count() > 1).Select(static group => group.Key).ToHashSet();
        // Example: if "x_client0.ttf" and "x.ttf" both map to family F, both labels start as F;
        // the first gets the first suffix and the second gets the other.
        for (int i = 0; i < labels.Length; i++) if (dups.Contains(labels[i])) labels[i] += files[i].Contains("client0") ? "（畅玩）" : "（主服）";
        return new Dictionary<string, string[]>
        {
            ["project_resolution"] = [.. ResolutionPresets.All.Select(static preset => preset.ToString())],
            ["project_camera_zoom"] = [.. CameraZoom.Select(static value => value + "%")],
            ["project_ui_scale"] = [.. UIManager.UI_SCALE_PCTS.Select(static value => value <= 0 ? "自动（推荐）" : value + "%")],
            ["project_formation_scale"] = [.. FormationScale.Select(static value => value + "%")],
            ["directory_fonts"] = labels
        };
    }
}
