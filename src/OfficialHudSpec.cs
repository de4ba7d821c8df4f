/*
 * Reads HUD control data from a JSON layout under its "controls" object and turns it into Godot
 * rectangles, strings and textures. The string lookups return a control's image, text-image or
 * sound name. Texture lookups either go from a purpose code to an asset path or from an image name
 * to a hash and then an asset path, and take the first frame of the loaded WAS asset. Image chains
 * these: control name, then image name, then texture, then the control's rectangle as position and
 * size.
 */
using System.Collections.Generic;
using System.Text.Json;
using Godot;

public static class OfficialHudSpec
{
    /// <summary>
    /// Each accessor reads this property again, so Load is called on every lookup; GetProperty
    /// throws KeyNotFoundException when a key is absent.
    /// </summary>
    static JsonElement Controls => OfficialUiCatalog.Load("res://client/data/ui/official_hud_layout.json").RootElement.GetProperty("controls");
    public static Rect2 Rect(string name) { var p = Controls.GetProperty(name);
        // Each field must be a JSON number that fits an int, or GetInt32 throws.
        return new Rect2(p.GetProperty("x").GetInt32(), p.GetProperty("y").GetInt32(), p.GetProperty("w").GetInt32(), p.GetProperty("h").GetInt32()); }
    public static string TextImage(string name) { var element = Controls; element = element.GetProperty(name); element = element.GetProperty("text_img"); return element.GetString(); }
    public static string Sound(string name) { var element = Controls; element = element.GetProperty(name); element = element.GetProperty("sound"); return element.GetString(); }

    public static string ImageName(string name) { var element = Controls; element = element.GetProperty(name); element = element.GetProperty("img"); return element.GetString(); }
    /// <summary>Official HUD texture selected by its purpose code.</summary>
    public static Texture2D Texture(OfficialStaticUiAssets.UiTex tex)
    { var path = OfficialStaticUiAssets.Describe(tex).AssetPath;
      return ClassicAssetLoader.LoadWas("res://" + path).Frames[0, 0]; }
    /// <summary>
    /// 按图片名取 HUD 静态贴图；若当前清单缺失则直接报错。
    /// </summary>
    public static Texture2D Texture(string name)
    { if(!OfficialStaticUiAssets.TryGetHudSha(name,out var sha)) throw new KeyNotFoundException("官服HUD静态贴图缺失："+name);
      // A missing image name fails here with the control name in the message rather than falling
      // back to a default texture.
      return ClassicAssetLoader.LoadWas("res://" + OfficialAssetLibrary.Describe(sha).AssetPath).Frames[0, 0]; }
    public static ClassicImage Image(string name)
    { var img = ClassicImage.Of(Texture(ImageName(name)), false); var r = Rect(name);
        img.Position = r.Position;
        img.Size = r.Size; return img; }
}
