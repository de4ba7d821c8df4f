/*
 * Mutable row for one encyclopedia status, filled by JSON deserialization; strings and arrays
 * default to empty so rows built in code need no null checks. The catalog trims Id, fills null
 * Sources and Aliases, and uses Category for grouping when Group is blank.
 */
namespace Lordemex.SharedLogic.Encyclopedia;

/// <summary>状态百科总表的一条状态。</summary>
public sealed class StatusEncyclopediaEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public string Category { get; set; } = "";
    public string DevelopmentStatus { get; set; } = "";
    public string Desc { get; set; } = "";
    public string DescSource { get; set; } = "";
    public string RawStateLabel { get; set; } = "";
    public string VisualSource { get; set; } = "";
    public bool HasAnimation { get; set; }
    public bool Dispellable { get; set; }
    public int OfficialPid { get; set; }
    public int ProjectStatusId { get; set; }
    public int LinkedSkillId { get; set; }
    public string[] Sources { get; set; } = Array.Empty<string>();
    public string[] Aliases { get; set; } = Array.Empty<string>();
    public string DugulangRef { get; set; } = "";
    public string Huaji2Ref { get; set; } = "";
}
