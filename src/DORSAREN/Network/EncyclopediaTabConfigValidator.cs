/*
 * Checks a tabs configuration JSON and extracts its enabled tabs together with the raw default
 * index. Entries that are explicitly disabled are skipped without further checks. Any other entry
 * must carry a non-blank id, name and source_type, and a single bad entry rejects the whole
 * configuration.
 */
using System.Text.Json;

namespace DORSAREN.Network;

/// <summary>图鉴分页配置结构校验；禁用项可为 <c>{"enabled":false}</c>，与登录成功 / 热修复共用同一稳定契约。</summary>
public static class EncyclopediaTabConfigValidator
{
    public readonly record struct ParsedTabEntry(string Id, string Name, string SourceType);
    public static bool TryParseTabsJson(
        string? tabsConfigJson,
        out List<ParsedTabEntry> parsedTabs,
        out int parsedDefaultTabIdx)
    {
        // The outputs are assigned up front, so every failure path returns an empty list and index
        // 0.
        parsedTabs = new List<ParsedTabEntry>();
        parsedDefaultTabIdx = 0;

        if (string.IsNullOrWhiteSpace(tabsConfigJson))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(tabsConfigJson);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object)
                return false;
            if (!r.TryGetProperty("tabs", out var ta) || ta.ValueKind != JsonValueKind.Array)
                return false;

            var defaultIdx = 0;
            // The index is not checked against the tab count, so a default_tab of 5 with two tabs
            // still parses. A non-integer value makes GetInt32 throw, and the catch then returns
            // false.
            if (r.TryGetProperty("default_tab", out var def) && def.ValueKind == JsonValueKind.Number)
                defaultIdx = def.GetInt32();

            var list = new List<ParsedTabEntry>();
            foreach (var el in ta.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object)
                    return false;
                // Only a literal false skips an entry; true, a missing flag or a string value goes
                // through full validation.
                if (el.TryGetProperty("enabled", out var enEl) && enEl.ValueKind == JsonValueKind.False)
                    continue;
                if (!el.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String)
                    return false;
                var id = idEl.GetString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(id))
                    return false;

                if (!el.TryGetProperty("name", out var nameEl) || nameEl.ValueKind != JsonValueKind.String)
                    return false;
                var name = nameEl.GetString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                    return false;

                if (!el.TryGetProperty("source_type", out var stEl) || stEl.ValueKind != JsonValueKind.String)
                    return false;
                var st = stEl.GetString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(st))
                    return false;

                list.Add(new ParsedTabEntry(id, name, st));
            }

            // A list where every entry is disabled counts as invalid.
            if (list.Count == 0)
                return false;

            parsedTabs = list;
            parsedDefaultTabIdx = defaultIdx;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
