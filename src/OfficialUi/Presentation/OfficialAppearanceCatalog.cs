/*
 * Loads a JSON catalog of window decoration tables and resolves a WindowAppearance from a global
 * UI style plus a per-window style. Load checks the header fields and passes the root to the
 * constructor, which keeps clones of the tables and defaults objects. Resolve reads each value
 * through Entry or GlobalValue, which use the defaults object whenever a style has no entry of its
 * own.
 */
using System.Text.Json;

namespace OfficialUi.Presentation;

/// <summary>Data-driven main-client appearance catalog.</summary>
public sealed class OfficialAppearanceCatalog
{
    private readonly JsonElement tables;
    private readonly JsonElement defaults;

    private OfficialAppearanceCatalog(JsonElement root)
    {
        // Clone detaches these elements from the JsonDocument that Load disposes on return;
        // without it they could not be read afterwards.
        tables=root.GetProperty("tables").Clone();
        defaults=root.GetProperty("pc_code_defaults").Clone();
    }

    public static OfficialAppearanceCatalog Load(string json)
    {
        using var document=JsonDocument.Parse(json);
        var root=document.RootElement;
        // Only schema 1 from the main client is accepted; a missing property here makes
        // GetProperty throw KeyNotFoundException instead of this ArgumentException.
        if(root.GetProperty("schema").GetInt32()!=1
            || root.GetProperty("source").GetProperty("client").GetString()!="main")
            throw new ArgumentException("Expected the pinned main-client appearance catalog.");
        return new OfficialAppearanceCatalog(root);
    }

    public WindowAppearance Resolve(AppearanceSelection selection,string? windowStyle)
    {
        if(selection is null||selection.Font is null||selection.UiStyle is null)
            throw new ArgumentException("Appearance selection is required.");
        // A global style counts as registered only if DialogTitleAdjust has a key for it; a style
        // present only in other tables is rejected.
        if(!tables.GetProperty("DialogTitleAdjust").TryGetProperty(selection.UiStyle,out _))
            throw new ArgumentException("Unregistered global UI style: "+selection.UiStyle);
        if(string.IsNullOrEmpty(windowStyle))throw new ArgumentException("Window style is required independently of global UI style.");
        var title=Entry("DialogTitleAdjust",selection.UiStyle,windowStyle);
        var close=Entry("DialogCloseBtnConfig",selection.UiStyle,windowStyle);
        // GetInt32 or GetString on an element of the wrong JSON kind throws, so the close tuple
        // must be a string followed by two integers and the title tuple six integers.
        if(title.GetArrayLength()!=6||close.GetArrayLength()!=3)throw new ArgumentException("Invalid official decoration tuple.");
        var result=new WindowAppearance(
            selection,windowStyle,
            new TitleAdjustment(title[0].GetInt32(),title[1].GetInt32(),title[2].GetInt32(),title[3].GetInt32(),title[4].GetInt32(),title[5].GetInt32()),
            new CloseButtonSpec(close[0].GetString()!,close[1].GetInt32(),close[2].GetInt32()),
            Entry("DialogTitleFont",selection.UiStyle,windowStyle).GetString()!,
            Entry("DialogTitleColor",selection.UiStyle,windowStyle).GetString()!,
            GlobalValue("DialogTitleMinWidth",selection.UiStyle),
            GlobalValue("DialogTitleMinWidth2",selection.UiStyle));
        Console.WriteLine($"[OfficialAppearance] global='{selection.UiStyle}' window='{windowStyle}' font_role='{result.TitleFontRole}' font_face='{selection.Font.FilePath??"host-current-system"}' close='{result.Close.AssetName}' offset=({result.Close.RightOffset},{result.Close.Y}) title_y={result.Title.TextY}");
        return result;
    }

    /// <summary>
    /// If either the global style or the window style is missing, the table's whole default value
    /// is used, not another value under the same global style.
    /// </summary>
    private JsonElement Entry(string table,string uiStyle,string windowStyle)
    {
        return tables.GetProperty(table).TryGetProperty(uiStyle,out var groupDirect)
            && groupDirect.TryGetProperty(windowStyle,out var direct)?direct:defaults.GetProperty(table);
    }
    /// <summary>
    /// Values here are keyed by global style alone, one integer per style, with the table's default
    /// as fallback.
    /// </summary>
    private int GlobalValue(string table,string uiStyle)
        =>tables.GetProperty(table).TryGetProperty(uiStyle,out var value)?value.GetInt32():defaults.GetProperty(table).GetInt32();
}
