/*
 * A draggable, closable panel for viewing and editing the server URL kept by ClientConfig. _Ready
 * sets the base panel flags, builds the layout, then defers sizing and centering to a later call.
 * Save trims the input, stores it and shows a hint that the change applies after a restart.
 * RefreshAndShow reloads the stored URL, clears the hint and re-centers the panel.
 */
using Godot;
using System;
using DORSAREN.Network;
using DORSAREN.UI.OfficialKit;

public partial class ServerConfigPanel : BasePanel
{
    private const float WIN_W = 446f;
    private const float WIN_H = 198f;

    private OfficialInput _urlInput = null!;
    private OfficialRichText _hintLabel = null!;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    public override void _Ready()
    {
        // These flags are assigned before base._Ready() so whatever setup the base runs there sees
        // them.
        HasTitleBar = false;
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        BuildLayout();
        // Deferred so sizing and centering run after _Ready has returned, rather than during the
        // first layout pass.
        CallDeferred(MethodName.FitAndCenter);
    }

    public void FitAndCenter()
    {
        CustomMinimumSize = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        Size = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        SyncBackgroundNow();
        var vp = GetViewportRect().Size;
        // Centers, then clamps to the screen: with a 1280-wide viewport, (1280-446)/2 = 417; with
        // a 400-wide one, -23 clamps to 0, pinning the panel to the left edge.
        var px = Mathf.Clamp((vp.X - Size.X) * 0.5f, 0f, Mathf.Max(0f, vp.X - Size.X));
        var py = Mathf.Clamp((vp.Y - Size.Y) * 0.5f, 0f, Mathf.Max(0f, vp.Y - Size.Y));
        Position = OfficialSkinPresets.Vec(px, py);
    }

    private void BuildLayout()
    {
        OfficialModalHelper.BuildWindowChrome(this, WIN_W, WIN_H, "服务器设置",
            OnCloseRequested, out _, 192f);
        CustomMinimumSize = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        Size = OfficialSkinPresets.Vec(WIN_W, WIN_H);

        const float padX = 24f;
        const float padTop = 36f;
        const float footerH = 28f;
        const float footerTop = footerH + 18f;
        float contentW = WIN_W - padX * 2f;
        // The inset is 446-48 = 398 wide and 198-36-46 = 116 high, leaving room for the footer
        // buttons below it.
        float contentH = WIN_H - padTop - footerTop;
        var inset = OfficialModalHelper.CreateDarkInset(this, "ContentInset", padX, padTop, contentW, contentH);

        const float innerX = 10f;
        float innerW = contentW - innerX * 2f;

        OfficialModalHelper.CreateRichLabel(inset, "DescLabel", innerX, innerX, innerW, 26f,
            "填入房主给的服务器地址 · 自己玩留空 = 连本机", 16, 0, true, 0xF5EED8, 1);

        // Input sits at 10+26+6 = 42 inside the inset; the hint below it at 42+28+6 = 76, ending
        // at 102, within the 116 height.
        float inputY = innerX + 26f + 6f;
        _urlInput = OfficialSkinPresets.InstantiateKit<OfficialInput>(
            "res://client/scripts/ui/official_kit/OfficialInput.tscn", "UrlInput");
        OfficialSkinPresets.ApplyBox(_urlInput, innerX, inputY, innerW, 28f);
        _urlInput.BgFramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        _urlInput.BgStretchFlag = 3;
        _urlInput.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        _urlInput.Multiline = false;
        _urlInput.PlaceholderText = "ws://地址:端口/ws";
        _urlInput.MaxLength = 128;
        _urlInput.FontSize = 16;
        _urlInput.ColorRgb = 0xFFFFFF;
        // A null stored URL is shown as an empty field.
        _urlInput.InitialText = ClientConfig.GetServerUrl() ?? "";
        inset.AddChild(_urlInput);

        float hintY = inputY + 28f + 6f;
        _hintLabel = OfficialModalHelper.CreateRichLabel(inset, "HintLabel", innerX, hintY, innerW, 26f,
            "", 16, 0, true, 0xFFD966, 1);

        const float footerBtnW = 84f;
        float footerTop2 = WIN_H - 6f - footerH;
        float closeBtnLeftStart = WIN_W - padX - footerBtnW;
        // Close starts at 446-24-84 = 338 and Save at 338-84-10 = 244, both at y = 198-6-28 = 164.
        float saveBtnLeft = closeBtnLeftStart - footerBtnW - 10f;

        OfficialModalHelper.CreatePresetButton(this, "SaveBtn", "保 存",
            saveBtnLeft, footerTop2, footerBtnW, footerH, OnSave, true);
        OfficialModalHelper.CreatePresetButton(this, "CloseFooterBtn", "关 闭",
            closeBtnLeftStart, footerTop2, footerBtnW, footerH, OnCloseRequested, false);
    }

    private void OnSave()
    {
        // Trimming makes whitespace-only input count as empty, which selects the local-connection
        // hint.
        var url = _urlInput.GetText().Trim();
        ClientConfig.SetServerUrl(url);
        _hintLabel.SetContent(string.IsNullOrEmpty(url)
            ? "已保存(空)· 重启游戏后连本机 localhost"
            : "已保存 · 重启游戏后连新地址生效");
        GameLog.D("[ServerConfigPanel] 保存 server_url=" + url);
    }

    public void RefreshAndShow()
    {
        // Reloading from config discards unsaved edits left from an earlier opening.
        _urlInput.SetText(ClientConfig.GetServerUrl() ?? "");
        _hintLabel.SetContent("");
        Visible = true;
        CallDeferred(MethodName.FitAndCenter);
    }
}
