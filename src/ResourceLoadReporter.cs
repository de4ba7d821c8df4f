/*
 * Reports each missing resource once per name and kind pair for the life of the process. Skill
 * icons get only a debug line; every other kind gets an error log and a system chat message.
 */
using System.Collections.Generic;
using DORSAREN.Autoload;

public static class ResourceLoadReporter
{
    private static readonly HashSet<string> _reported = new HashSet<string>();

    public static void Missing(string name, string kindLabel)
    {
        if (string.IsNullOrEmpty(name))
        {
            name = "未知";
        }
        string key = name + "|" + kindLabel;
        if (!_reported.Add(key))
        {
            return;
        }
        if (kindLabel == "技能图标")
        {
            GameLog.D("[资源缺失·技能图标·降级] 「" + name + "」无图标(走首字兜底·不报错)");
            return;
        }
        GameLog.E($"[资源缺失] 找不到「{name}」的{kindLabel}(包+散装均无)");
        NetworkAutoload.Instance?.PushSystemChat($"#R找不到「{name}」的{kindLabel}资源#W");
    }
}
