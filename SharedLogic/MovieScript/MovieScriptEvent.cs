namespace Lordemex.SharedLogic.MovieScript;

/// <summary>
/// 剧本时间轴上的一条指令：在 AtMs 触发；同一时刻按 SourceFrame、Order 保序。
/// Command 为原始指令字，Oper 为子操作（CREATE / MOVE …），Args 为键值参数。
/// </summary>
public sealed class MovieScriptEvent
{
    public int AtMs { get; set; }
    public int SourceFrame { get; set; }
    public int Order { get; set; }
    public MovieScriptCommandKind Kind { get; set; }
    public string Command { get; set; } = "";
    public string? Oper { get; set; }
    public Dictionary<string, string> Args { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
