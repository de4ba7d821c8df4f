using Godot;
using FileAccess = Godot.FileAccess;

/// <summary>资源路径统一入口，避免各处硬编码相对目录。</summary>
public static class AssetPaths
{
    /// <summary>神兵灵石镶嵌音效键（SfxManager.Play），与底座宝石镶嵌同用「强化洗石宝石」。</summary>
    public const string SfxSacredJewelSocket = "强化洗石宝石";

    /// <summary>
    /// Filled on the first Root access and never cleared, so it keeps the directory computed at
    /// that moment.
    /// </summary>
    private static string _root;

    /// <summary>分支覆盖：未写入时为 null，走「编辑器开、导出关」默认。</summary>
    private static bool? _overlayEnabledOverride;
    /// <summary>
    /// Stored with forward slashes and no trailing slash, or as null, so WdfOverlayDir can append
    /// "/" plus a file name directly.
    /// </summary>
    private static string _overlayDirOverride;

    /// <summary>
    /// 是否启用 <see cref="WdfOverlayDir"/> 对 <c>client/assets/wdf/*.wdf</c> 的物理替换。
    /// 未覆盖时：编辑器中开，导出包中关。
    /// </summary>
    public static bool IsBranchWdfOverlayEnabled =>
        _overlayEnabledOverride ?? OS.HasFeature("editor");

    /// <summary>
    /// 覆盖目录：未指定时为 <c>{Root}_var/wdf_overlay</c>。
    /// </summary>
    public static string WdfOverlayDir =>
        string.IsNullOrEmpty(_overlayDirOverride)
            ? Root + "_var/wdf_overlay"
            : _overlayDirOverride;

    /// <summary>测试用；传入 null 恢复未覆盖状态。</summary>
    public static void SetBranchWdfOverlayOverrideForTest(bool? enabled, string overlayDir = null)
    {
        _overlayEnabledOverride = enabled;
        // An empty string counts as null and restores the Root-based default; for example, "C:\x\"
        // is stored as "C:/x".
        _overlayDirOverride = string.IsNullOrEmpty(overlayDir)
            ? null
            : overlayDir.Replace('\\', '/').TrimEnd('/');
    }

    /// <summary>
    /// 若开启覆盖且存在 <c>WdfOverlayDir/{wdf文件名}</c>，返回该完整路径，否则 null。
    /// 仅用于 <c>client/assets/wdf/foo.wdf</c> 这一支路。
    /// </summary>
    public static string TryResolveBranchWdfOverlay(string wdfFileName)
    {
        // Only a bare .wdf file name qualifies. After leading slashes are stripped, a name such as
        // "sub/foo.wdf", or one not ending in .wdf (case-insensitive), returns null.
        if (!IsBranchWdfOverlayEnabled || string.IsNullOrEmpty(wdfFileName))
            return null;
        string name = wdfFileName.Replace('\\', '/').TrimStart('/');
        if (name.IndexOf('/') >= 0 || !name.EndsWith(".wdf", System.StringComparison.OrdinalIgnoreCase))
            return null;
        string candidate = WdfOverlayDir + "/" + name;
        // Checks the real file system, so a missing overlay file yields null and callers fall back
        // to the normal path.
        return System.IO.File.Exists(candidate) ? candidate : null;
    }

    /// <summary>可执行文件（或编辑器时项目）所在目录。</summary>
    public static string Root
    {
        get
        {
            if (_root != null) return _root;
            // Both branches end with a separator, so callers append relative segments such as
            // "client/assets/" without adding one.
            _root = OS.HasFeature("editor")
                ? ProjectSettings.GlobalizePath("res://")
                : OS.GetExecutablePath().GetBaseDir() + "/";
            return _root;
        }
    }

    /// <summary>客户端素材目录下的完整路径：<c>./client/assets/{rel}</c>。</summary>
    public static string ClientAsset(string rel)
    {
        // Only rel values under wdf/ are redirected. For example, "wdf/foo.wdf" becomes "foo.wdf"
        // and returns {WdfOverlayDir}/foo.wdf if that file exists. "wdf/a/b.wdf" still contains a
        // slash, so it falls through to the plain path.
        if (!string.IsNullOrEmpty(rel) && IsBranchWdfOverlayEnabled)
        {
            string slash = rel.Replace('\\', '/').TrimStart('/');
            const string pfx = "wdf/";
            if (slash.StartsWith(pfx, System.StringComparison.OrdinalIgnoreCase))
            {
                string o = TryResolveBranchWdfOverlay(slash.Substring(pfx.Length));
                if (o != null)
                    return o;
            }
        }
        return Root + "client/assets/" + rel;
    }

    /// <summary>客户端数据目录下的完整路径：<c>./client/data/{rel}</c>。</summary>
    public static string ClientData(string rel) => Root + "client/data/" + rel;

    /// <summary>WDF 文件（装备 WAS 等）：<c>./client/assets/wdf/{file}</c>。</summary>
    public static string Wdf(string file)
    {
        string o = TryResolveBranchWdfOverlay(file);
        if (o != null)
            return o;
        return Root + "client/assets/wdf/" + file;
    }

    public static string FromRes(string resPath)
    {
        if (string.IsNullOrEmpty(resPath))
            return resPath;
        string legacyFontRel = null;
        if (resPath.StartsWith("res://client/assets/经典风格/字体/", System.StringComparison.OrdinalIgnoreCase))
            legacyFontRel = resPath.Substring("res://client/assets/经典风格/字体/".Length);
        else if (resPath.StartsWith("client/assets/经典风格/字体/", System.StringComparison.OrdinalIgnoreCase))
            legacyFontRel = resPath.Substring("client/assets/经典风格/字体/".Length);
        if (legacyFontRel != null)
        {
            string flatPath = Root + "client/assets/fonts/classic/" + legacyFontRel;
            if (System.IO.File.Exists(flatPath))
                return flatPath;
            return Root + "client/assets/经典风格/字体/" + legacyFontRel;
        }
        if (!resPath.StartsWith("res://"))
            return resPath;
        return Root + resPath.Substring("res://".Length);
    }

    /// <summary>资源包「场景地图」中存在，或对应 .map 文件存在。</summary>
    public static bool MapExists(int sceneId) => MapExists($"maps/{sceneId}.map");

    /// <summary>
    /// 依次检查：资源包内「场景地图」键、原路径真文件、<c>FromRes</c> 转换后的真文件、
    /// 以及相对键在 client 素材目录下的真文件。
    /// </summary>
    public static bool MapExists(string pathOrRel)
    {
        if (string.IsNullOrEmpty(pathOrRel))
            return false;
        // The pack key comes from the original argument and is reused for the client-asset attempt
        // below. A key that stays rooted skips that attempt.
        string foldRel = ResourcePackRegistry.KeyFromAssetPath(pathOrRel);
        if (ResourcePackRegistry.Has("场景地图", foldRel))
            return true;
        if (FileAccess.FileExists(pathOrRel))
            return true;
        string after = FromRes(pathOrRel);
        if (after != pathOrRel && FileAccess.FileExists(after))
            return true;
        // 相对键再按 client 素材目录试一次
        if (!System.IO.Path.IsPathRooted(foldRel))
        {
            string clientFull = ClientAsset(foldRel);
            // Skips a path identical to one already tried.
            if (clientFull != pathOrRel && clientFull != after && FileAccess.FileExists(clientFull))
                return true;
        }
        return false;
    }

    /// <summary>
    /// <c>client/…</c> 或相对 <c>maps/…</c>、<c>pic/…</c> 时，先查资源包；
    /// 按键前缀分派到技能图标、立绘、道具、经典界面及登陆资源。
    /// </summary>
    private static byte[] TryReadTextureFromPack(string resPath)
    {
        string slash = resPath.Replace('\\', '/');
        bool packCapable = slash.IndexOf("client/assets/", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                           (!slash.StartsWith("res://", System.StringComparison.OrdinalIgnoreCase) &&
                            !System.IO.Path.IsPathRooted(slash) &&
                            !slash.StartsWith("client/", System.StringComparison.OrdinalIgnoreCase));
        if (!packCapable)
            return null;
        string fold = ResourcePackRegistry.KeyFromAssetPath(slash);
        if (string.IsNullOrEmpty(fold))
            return null;
        // A matching category returns its loader's result as is, even null, without trying the
        // classic UI loader.
        if (fold.StartsWith("经脉图标/", System.StringComparison.OrdinalIgnoreCase) ||
            fold.StartsWith("pic/经脉图标/", System.StringComparison.OrdinalIgnoreCase) ||
            fold.StartsWith("技能/", System.StringComparison.OrdinalIgnoreCase) ||
            fold.StartsWith("技能索引/", System.StringComparison.OrdinalIgnoreCase) ||
            fold.StartsWith("pic/技能补充/", System.StringComparison.OrdinalIgnoreCase) ||
            fold.StartsWith("wdf/补充资源/技能/", System.StringComparison.OrdinalIgnoreCase))
            return OfficialSkillIconLoader.ReadPackBytes(fold);
        if (fold.StartsWith("pic/角色立绘/", System.StringComparison.OrdinalIgnoreCase) ||
            fold.StartsWith("pic/对话立绘/", System.StringComparison.OrdinalIgnoreCase))
            return OfficialAvatarLoader.ReadPortraitPackBytes(fold);
        if (fold.StartsWith("道具/", System.StringComparison.OrdinalIgnoreCase))
            return ItemIconLoader.ReadItemPackBytes(fold);
        // Keys in no category go to the classic UI loader; the 登陆资源 pack is consulted only when
        // that yields null and the key starts with login/.
        var ui = OfficialUiTextureLoader.ReadClassicPackBytes(fold);
        if (ui == null && fold.StartsWith("login/", System.StringComparison.OrdinalIgnoreCase))
            ui = ResourcePackRegistry.Get("登陆资源", fold);
        return ui;
    }

    /// <summary>PNG / JPEG / WebP 由魔术字判定。</summary>
    private static Image DecodeImageFromBuffer(byte[] raw)
    {
        if (raw == null || raw.Length < 4)
            return null;
        var img = new Image();
        // 用有意义的非 OK 初值，避免读到未赋值
        Error perr = Error.Failed;
        // The three branches pick the PNG, JPEG or WebP loader from the leading bytes. The length
        // checks (4, 8, 12) keep the indexed reads in range.
        if (raw.Length >= 8 && raw[0] == 137 && raw[1] == 80 && raw[2] == 78 && raw[3] == 71)
            perr = img.LoadPngFromBuffer(raw);
        else if (raw[0] == 255 && raw[1] == 216)
            perr = img.LoadJpgFromBuffer(raw);
        else if (raw.Length >= 12 && raw[0] == 82 && raw[1] == 73 && raw[2] == 70 && raw[3] == 70
                                   && raw[8] == 87 && raw[9] == 69 && raw[10] == 66 && raw[11] == 80)
            perr = img.LoadWebpFromBuffer(raw);
        // A loader that reports Ok but produces a zero-sized image still counts as failure. The
        // Image is disposed before null is returned.
        if (perr == Error.Ok && img.GetWidth() > 0 && img.GetHeight() > 0)
            return img;
        img.Dispose();
        return null;
    }

    /// <summary>
    /// Uses pack bytes when they decode. Otherwise it loads the file at FromRes(resPath) from disk,
    /// returning null if that file is absent.
    /// </summary>
    public static Texture2D LoadTexture(string resPath)
    {
        if (string.IsNullOrEmpty(resPath))
            return null;
        byte[] pk = TryReadTextureFromPack(resPath);
        if (pk != null)
        {
            var img0 = DecodeImageFromBuffer(pk);
            if (img0 != null)
                return ImageTexture.CreateFromImage(img0);
        }
        string path = FromRes(resPath);
        if (!FileAccess.FileExists(path))
            return null;
        var img = Image.LoadFromFile(path);
        return img == null ? null : ImageTexture.CreateFromImage(img);
    }
}
