using Godot;

/// <summary>
/// 战斗客户端诊断输出 · 仅在 Verbose 打开时打印。
/// Verbose 默认取环境变量 MXY_BATTLE_VERBOSE == "1"。
/// </summary>
public static class ClientDiag {
    /// <summary>是否输出诊断日志 · 可在运行时改写。</summary>
    public static bool Verbose { get; set; } = OS.GetEnvironment("MXY_BATTLE_VERBOSE") == "1";
    /// <summary>
    /// The args go to GD.Print as one array, so nothing is built or printed when Verbose is off.
    /// </summary>
    public static void V(params object[] what) { if (Verbose) GD.Print(what); }
}
