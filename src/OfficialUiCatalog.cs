/*
 * Parses each JSON file only once and keeps the document, keyed by path, for the rest of the run.
 * The appearance catalog is built lazily from one such document's raw text the first time it is
 * accessed.
 */
using Godot;
using OfficialUi.Presentation;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using FileAccess = Godot.FileAccess;

public static class OfficialUiCatalog
{
    private static readonly Dictionary<string, JsonDocument> Documents = [];
    private static OfficialAppearanceCatalog? appearance;
    public static OfficialAppearanceCatalog Appearance => appearance ??=
        OfficialAppearanceCatalog.Load(Load("res://client/data/ui/official_appearance.json").RootElement.GetRawText());

    public static JsonDocument Load(string path)
    {
        // Callers share the cached instance, so disposing it would break later lookups.
        if (Documents.TryGetValue(path,out var loaded)) return loaded;
        var timer=Stopwatch.StartNew();
        loaded=JsonDocument.Parse(FileAccess.GetFileAsBytes(path));
        Documents.Add(path,loaded);
        GameLog.D($"[OfficialUiCatalog] loaded_once path={path} ms={timer.Elapsed.TotalMilliseconds:F1}");
        return loaded;
    }
}
