/*
 * Shows a texture that ignores the mouse and is drawn with nearest filtering, scaled to fit and
 * centred while keeping its aspect ratio. Of can instead draw it at the texture's own size.
 */
using Godot;

/// <summary>
/// <ClassicImage/> —— 图片展示，用容器布局定位。
/// 用法：ClassicImage.Of(texture)
/// </summary>
[GlobalClass]
public partial class ClassicImage : TextureRect
{
    public ClassicImage()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        StretchMode = StretchModeEnum.KeepAspectCentered;
        TextureFilter = TextureFilterEnum.Nearest;
    }

    /// <summary>按纹理创建；keepAspect=false 时按原尺寸显示。</summary>
    public static ClassicImage Of(Texture2D tex, bool keepAspect = true)
    {
        var img = new ClassicImage { Texture = tex };
        if (!keepAspect) img.StretchMode = StretchModeEnum.Keep;
        return img;
    }
}
