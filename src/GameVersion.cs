using Godot;

/// <summary>
/// 客户端版本 v号统一来源 (读 project.godot 的 application/config/version)
///
/// 用法:
///   Label.Text = GameVersion.Current;   // "v1.0.0.2"
///   tmp += $"  {GameVersion.Current}";
/// </summary>
public static class GameVersion
{
    /// <summary>形如 "v1.0.0.2"。</summary>
    public static string Current
    {
        get
        {
            // The setting is read on every access; a missing setting gives "v0.0.0".
            var raw = ProjectSettings.GetSetting("application/config/version", "0.0.0").AsString();
            return raw.StartsWith("v") ? raw : "v" + raw;
        }
    }
}
