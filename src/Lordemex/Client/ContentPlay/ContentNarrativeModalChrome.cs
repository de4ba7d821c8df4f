/*
 * Builds the shared modal shell for narrative content: a canvas layer, a full-screen
 * input-stopping overlay, a dimming scrim and a centered nine-slice window with title chrome. It
 * returns the created nodes so callers can fill and remove them. A companion handler closes on
 * right-click or Escape, but offers Escape to the content player's abort confirmation first.
 */
#nullable enable
using System;
using Godot;
using DORSAREN.UI.OfficialKit;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 对白式 / 影院式 / 选项式共用的全屏遮罩 + 居中 NineSlice 窗壳（标题行等外壳一致）。
/// </summary>
internal static class ContentNarrativeModalChrome
{
    public sealed class ShellRefs
    {
        public CanvasLayer Layer { get; init; } = null!;
        public Control Overlay { get; init; } = null!;
        public OfficialNineSlice Scrim { get; init; } = null!;
        public OfficialNineSlice Window { get; init; } = null!;
        public OfficialRichText TitleLabel { get; init; } = null!;
    }

    /// <summary>
    /// 创建层级 91、满屏遮罩、居中窗。遮罩仅吸收输入，不响应左键关闭（避免全屏推进等场景误触）。
    /// </summary>
    public static ShellRefs Build(
        Node parent,
        string namePrefix,
        float winW,
        float winH,
        string title,
        Action onCloseRequest)
    {
        // A non-positive game size falls back to 1050x600, so the overlay and the centering math
        // still get a usable box.
        int gw = UIManager.GAME_W > 0 ? UIManager.GAME_W : 1050;
        int gh = UIManager.GAME_H > 0 ? UIManager.GAME_H : 600;

        var layer = new CanvasLayer { Name = namePrefix + "Layer", Layer = 91 };
        parent.AddChild(layer);

        var overlay = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        overlay.Name = namePrefix + "Overlay";
        // Stop plus full focus lets the overlay swallow clicks and take keyboard focus, keeping
        // input away from whatever lies underneath.
        overlay.MouseFilter = Control.MouseFilterEnum.Stop;
        overlay.FocusMode = Control.FocusModeEnum.All;
        OfficialSkinPresets.ApplyBox(overlay, 0, 0, gw, gh);
        layer.AddChild(overlay);

        var scrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(overlay, namePrefix + "Scrim");
        scrim.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
        scrim.StretchFlag = 3;
        scrim.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
        scrim.AlphaByte = 190;
        scrim.BlockInput = true;
        OfficialSkinPresets.ApplyBox(scrim, 0, 0, gw, gh);
        scrim.RefreshVisual();

        // Centers with a rounded offset: a 600-wide window in a 1050 screen gives wx = round(450 *
        // 0.5) = 225.
        float wx = Mathf.Round((gw - winW) * 0.5f);
        float wy = Mathf.Round((gh - winH) * 0.5f);
        var window = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(overlay, namePrefix + "Window");
        window.AlphaByte = 255;
        window.BlockInput = true;
        OfficialSkinPresets.ApplyBox(window, wx, wy, winW, winH);
        window.RefreshVisual();

        OfficialModalHelper.BuildWindowChrome(window, winW, winH, title, onCloseRequest, out var titleLabel);

        return new ShellRefs
        {
            Layer = layer,
            Overlay = overlay,
            Scrim = scrim,
            Window = window,
            TitleLabel = titleLabel,
        };
    }

    /// <summary>右键或 ESC 触发关闭（推进中状态应传入 false）。调用方在 HandleOverlayInput 开头先判断是否吸收输入。</summary>
    public static void HandleRightClickOrEsc(InputEvent ev, Control owner, bool allowClose, Action onClose)
    {
        // While the abort confirmation is up, this handler leaves every event untouched.
        if (ContentDialogueBar.SuppressInputForAbortConfirm)
            return;
        if (ev is InputEventMouseButton mb && mb.Pressed)
        {
            if (mb.ButtonIndex == MouseButton.Right && allowClose)
                onClose();
            // Every pressed mouse button is consumed, even when it does not close, so clicks
            // cannot fall through the modal.
            owner.AcceptEvent();
            return;
        }

        if (ev is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
        {
            // When the player opens an abort confirmation, Escape is consumed there and does not
            // also close the modal.
            if (ContentPlayer.Instance != null && ContentPlayer.Instance.RequestAbortWithConfirm())
            {
                owner.AcceptEvent();
                return;
            }

            if (allowClose)
                onClose();
            owner.AcceptEvent();
        }
    }
}
