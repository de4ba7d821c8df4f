/*
 * Puts an image on the OS clipboard by saving it as a temporary PNG and running a platform tool
 * that reads that file. Copy picks the tool from OS.GetName and the Wayland environment variable.
 * Run executes the tool and waits for it, and exit code 0 counts as success.
 */
using System;
using System.IO;
using Godot;

namespace DORSAREN.Autoload;

/// <summary>
/// 把图片放进系统剪贴板（Godot 只提供读取图片剪贴板）：先存临时 PNG，再交给各平台自带工具写入。
/// </summary>
public static class ClipboardImage
{
    /// <summary>成功写入剪贴板返回 true。</summary>
    public static bool Copy(Image image)
    {
        if (image == null || image.IsEmpty())
            return false;
        // The file name is fixed, so each call overwrites the previous temporary PNG.
        string path = Path.Combine(Path.GetTempPath(), "dorsaren_clipboard.png");
        try
        {
            if (image.SavePng(path) != Error.Ok)
                return false;
            string os = OS.GetName();
            if (os == "Windows")
            {
                string ps = "Add-Type -AssemblyName System.Windows.Forms,System.Drawing; " +
                            $"$img=[System.Drawing.Image]::FromFile('{path.Replace("'", "''")}'); " +
                            "[System.Windows.Forms.Clipboard]::SetImage($img); $img.Dispose()";
                // -STA is needed because the Windows Forms clipboard requires a single-threaded
                // apartment.
                return Run("powershell", "-NoProfile", "-STA", "-Command", ps);
            }
            if (os == "macOS")
                return Run("osascript", "-e", $"set the clipboard to (read (POSIX file \"{path}\") as «class PNGf»)");
            // Linux/BSD: Wayland first, then X11.
            if (!string.IsNullOrEmpty(OS.GetEnvironment("WAYLAND_DISPLAY"))
                && Run("sh", "-c", $"wl-copy --type image/png < '{path.Replace("'", "'\\''")}'"))
                return true;
            // Reached when WAYLAND_DISPLAY is unset or wl-copy failed; xclip then targets X11.
            return Run("xclip", "-selection", "clipboard", "-t", "image/png", "-i", path);
        }
        catch (Exception e)
        {
            GameLog.W($"[ClipboardImage] 写入剪贴板失败 · {e.Message}");
            return false;
        }
    }

    private static bool Run(string exe, params string[] args)
    {
        var output = new Godot.Collections.Array();
        // The true argument makes the call block until the tool exits.
        int code = OS.Execute(exe, args, output, true);
        if (code != 0)
            GameLog.D($"[ClipboardImage] {exe} 退出码={code}");
        return code == 0;
    }
}
