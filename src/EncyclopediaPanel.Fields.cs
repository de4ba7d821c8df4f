using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using DORSAREN.UI.OfficialKit;
using Godot;

public partial class EncyclopediaPanel : BasePanel
{
    private string _petFilter = "全部";
    private string _petSearch = "";
    private string _skillState = "全部";
    private string _statusState = "全部";
    /// <summary>
    /// Group rows carry a null Id in the category list, so readers check IsGroup before using Id;
    /// Label is the caption shown for the row.
    /// </summary>
    private readonly List<(bool IsGroup, string Id, string Label)> _catVirtualRows =
        new List<(bool, string, string)>();
    private string _petQuery = "";
    private string _petCodexNotice = "";

    /// <summary>
    /// Case-insensitive, so keys differing only in letter case count as one entry; a key cannot be
    /// in flight twice under different casing.
    /// </summary>
    private readonly HashSet<string> _petCodexInFlight =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _petCodexNoAvatar =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _petCodexVisibleKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private string _officialQuery = "";
    /// <summary>
    /// Ordinal comparison, so group names must match exactly; "增益状态" starts expanded.
    /// </summary>
    private readonly HashSet<string> _expandedStatusGroups =
        new HashSet<string>(StringComparer.Ordinal) { "增益状态" };
    private readonly List<StatusVirtualRow> _statusVirtualRows = new List<StatusVirtualRow>();
    private string _selectedStatusId = string.Empty;
}
