/*
 * Draws a speech-bubble frame as a Node2D: Configure resolves an eid to a catalog entry, loads its
 * frame texture, sizes a lazily created NinePatchRect child and reports the body size and text
 * centre to the caller. UpdateHue can recolour the same frame later, and ClearSkin hides it and
 * zeroes the body size. The static loaders fetch icon and preview-stage textures through the same
 * sha lookup.
 */
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Wardrobe;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 官服冒泡框皮肤：按 eid 取目录条目，框图（静态 UI 清单 HUD 键 BubbleFrame{ResId}）九宫格纵向拉伸到文字高度，
/// 宽取框图宽；hue 经特效染色 shader 平移色相。框图缺失时 Configure 返回 false，调用方退回默认框。
/// </summary>
public partial class OfficialBubbleFrameView : Node2D
{
    private NinePatchRect _frame;
    private int _hueDegrees;
    private bool _allowColor;

    public float BodyWidth { get; private set; }
    public float BodyHeight { get; private set; }

    /// <summary>配置皮肤；textOffset 为文字框中心相对框体左上角的偏移。</summary>
    public bool Configure(int eid, int hueDegrees, float textHeight, out Vector2 textOffset)
    {
        textOffset = Vector2.Zero;
        if (!OfficialBubbleFrameCatalog.TryGet(eid, out var entry)) { ClearSkin(); return false; }
        var tex = LoadHudTexture("BubbleFrame" + entry.ResId);
        if (tex == null) { ClearSkin(); return false; }
        EnsureFrame();
        var size = tex.GetSize();
        // 上下各留三分之一作九宫格边，中段随文字拉伸
        int edgeV = (int)(size.Y / 3f), edgeH = (int)(size.X / 3f);
        _frame.Texture = tex;
        _frame.PatchMarginLeft = _frame.PatchMarginRight = edgeH;
        _frame.PatchMarginTop = _frame.PatchMarginBottom = edgeV;
        BodyWidth = size.X;
        // The body grows only when text plus both vertical margins exceeds the texture height; in
        // the 90×60 case text height 40 makes it 80, while shorter text keeps 60.
        BodyHeight = Mathf.Max(size.Y, textHeight + edgeV * 2f);
        _frame.Position = Vector2.Zero;
        _frame.Size = new Vector2(BodyWidth, BodyHeight);
        _frame.Visible = true;
        // Set before UpdateHue, which reads it.
        _allowColor = entry.AllowColor;
        UpdateHue(hueDegrees);
        // Centre of the body, e.g. (45, 40) for the 90×80 case.
        textOffset = new Vector2(BodyWidth * 0.5f, BodyHeight * 0.5f);
        return true;
    }

    /// <summary>改染色（0..359 度）；目录不允许染色的框保持原色。</summary>
    public void UpdateHue(int hueDegrees)
    {
        // C# % keeps the sign, so adding 360 before the second modulo turns −30 into 330.
        _hueDegrees = ((hueDegrees % 360) + 360) % 360;
        if (_frame == null) return;
        // 330° maps to round(233.75) = 234 on the 0..255 scale; frames that disallow colour pass
        // 0.
        int hue255 = _allowColor ? Mathf.RoundToInt(_hueDegrees * 255f / 360f) : 0;
        OfficialPerformEffectDyeShader.ApplyToCanvasItem(_frame, hue255, 0);
    }

    public void ClearSkin()
    {
        // Zeroed even when no frame exists yet, so the body size never keeps a stale value.
        BodyWidth = BodyHeight = 0f;
        if (_frame == null) return;
        _frame.Texture = null;
        _frame.Material = null;
        _frame.Visible = false;
    }

    private void EnsureFrame()
    {
        // Also rebuilds the frame if the earlier node was freed.
        if (_frame != null && GodotObject.IsInstanceValid(_frame)) return;
        _frame = new NinePatchRect { Name = "BubbleFrame", MouseFilter = Control.MouseFilterEnum.Ignore };
        AddChild(_frame);
    }

    private static Texture2D LoadHudTexture(string key) =>
        OfficialStaticUiAssets.TryGetHudSha(key, out var sha) ? OfficialUiTextureLoader.LoadBySha(sha) : null;

    /// <summary>冒泡框商品格 50px 图标。</summary>
    public static Texture2D LoadSlotIcon50(int eid) => LoadHudTexture("BubbleIcon50_" + eid);

    /// <summary>冒泡框详情 120px 图标。</summary>
    public static Texture2D LoadSlotIcon120(int eid) => LoadHudTexture("BubbleIcon120_" + eid);

    /// <summary>预览舞台第 index 张背景；越界或未登记返回 null。</summary>
    public static Texture2D LoadStageBackgroundTexture(int index)
    {
        var shas = OfficialBubbleFrameAssets.StageBackgroundShas;
        // Negative or too-large indices return null without reading the array.
        return index >= 0 && index < shas.Length ? OfficialUiTextureLoader.LoadBySha(shas[index]) : null;
    }
}
