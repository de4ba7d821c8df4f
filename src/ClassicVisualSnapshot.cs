/*
 * Captures the on-screen pixels of a Control and saves them as a PNG named by a tag inside
 * SNAPSHOT_DIR. It reads the whole viewport image and crops it to the control's global rectangle.
 * It returns quietly when the control is invalid or outside the tree, when there is no image, or
 * when the size is zero. Exceptions are logged, not rethrown.
 */
using Godot;
using System;

/// <summary>经典面板快照</summary>
public static class ClassicVisualSnapshot
{
    public const string SNAPSHOT_DIR = "user://snapshots/";
    public static void Capture(Control panel, string tag)
    {
        if (panel == null || !GodotObject.IsInstanceValid(panel) || !panel.IsInsideTree()) return;
        Viewport vp = panel.GetViewport();
        if (vp == null) return;
        try
        {
            var vpTexture = vp.GetTexture();
            if (vpTexture == null) return;
            var vpImg = vpTexture.GetImage();
            if (vpImg == null || vpImg.IsEmpty()) return;
            var rect = panel.GetGlobalRect();
            // A rect under one pixel in either dimension would truncate to a zero-sized image, so
            // capture stops here.
            if (rect.Size.X < 1f || rect.Size.Y < 1f) return;
            var crop = Image.CreateEmpty((int)rect.Size.X, (int)rect.Size.Y, false, vpImg.GetFormat());
            crop.BlitRect(vpImg, new Rect2I((int)rect.Position.X, (int)rect.Position.Y, (int)rect.Size.X, (int)rect.Size.Y), Vector2I.Zero);
            DirAccess.MakeDirAbsolute(SNAPSHOT_DIR);
            // Reusing a tag writes to the same file, e.g. tag shop gives shop.png inside
            // SNAPSHOT_DIR.
            string path = SNAPSHOT_DIR + tag + ".png";
            if (crop.SavePng(path) == Error.Ok) GameLog.D($"[VisualSnapshot · {tag}] PNG saved · {path} · {rect.Size}");
        }
        catch (Exception e) { GameLog.E($"[VisualSnapshot · {tag}] capture fail · " + e.Message); }
    }
}
