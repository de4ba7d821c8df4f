using Godot;

/// <summary>
/// 经典角色 / 宠物形象框 · native 2 画法 = 沿 avatar.was 原生帧（96×96 一帧）+ 一个传入的
/// 形象图。沿 native shop.exe 0x41b602（宠物，`pet.was`）/ 0x4627dd（人物，`avatar.was`）。
///
/// 图片接线接 <see cref="AvatarWasPath"/>（native 游戏数据里读不出每人形象，只能外部传入。
/// Polygon C1：外部传入 = 给常量赋值，沿用 0.005° Polygon 约定）。空 = 仅出框。
///
/// 阶段 3-4 装进窗口时 = 状态条（GamePanel）+ 各区域人物/宠物像（SocialModal 三栏
/// 「闯荡江湖 / 风土人情 / 生老病死」普度式）。
/// </summary>
public partial class ClassicAvatarFrame : Control
{
    /// <summary>人物 还是 宠物 形象框。</summary>
    public enum FrameType { Character, Pet }

    /// <summary>人物 / 宠物 类型。</summary>
    [Export] public FrameType Type { get; set; } = FrameType.Character;

    /// <summary>传入的形象 was 资产路径（native 游戏数据读不出每人形象 · Polygon C1）。空 = 仅出框</summary>
    [Export] public string AvatarWasPath { get; set; } = "";

    private TextureRect _frameBg = null!;
    private TextureRect _avatar = null!;

    public override void _Ready()
    {
        // The frame ignores mouse input, and so do both children, so clicks pass through to
        // whatever lies beneath.
        MouseFilter = MouseFilterEnum.Ignore;

        _frameBg = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,     // 框 保持比例居中铺满
        };
        _frameBg.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_frameBg);

        _avatar = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            StretchMode = TextureRect.StretchModeEnum.KeepCentered,     // 形象 原尺寸居中
        };
        // The Center preset pins the anchors to the middle with zero size, and KeepCentered draws
        // the texture at its native size around that point.
        _avatar.SetAnchorsPreset(Control.LayoutPreset.Center);
        AddChild(_avatar);

        // Refresh runs only after both children exist. Calling Bind before _Ready would
        // dereference the null texture fields.
        Refresh();
        GameLog.D($"[ClassicAvatarFrame] _Ready · type={Type} · avatar={AvatarWasPath}");
    }

    /// <summary>切换 人物 / 宠物框 + 传新形象图 · 之后 Refresh。</summary>
    public void Bind(FrameType type, string avatarWasPath)
    {
        Type = type;
        AvatarWasPath = avatarWasPath;
        Refresh();
    }

    /// <summary>字段 <see cref="Type"/> / <see cref="AvatarWasPath"/> 变了之后重绘（Polygon C2
    /// 手调同款 · Godot Inspector setter scene-embed instance 不调 · ClassicAvatarFrame 是字段/方法 API 风）</summary>
    private void Refresh()
    {
        // 框 = native avatar.was / pet.was 资产 · 经 ClassicPanelTemplate 解析路径
        ClassicAssetLoader.WasAsset frame = ClassicAssetLoader.LoadWas(
            ClassicPanelTemplate.NativeClassicPath(Type == FrameType.Pet ? "pet" : "avatar"));
        if (frame.Valid)
        {
            _frameBg.Texture = frame.Frames[0, 0];
            // 沿 Frame was = avatar 的 fixed 容器 · set MinimumSize = was 尺寸让父 layout (ClassicSocial Vbox/Hbox)
            // 给精确空间 · 否则 0×0 minimum 撑不出 self-height = 父 layout 不预留 frame height → 跨容器错位
            if (CustomMinimumSize == Vector2.Zero)
                CustomMinimumSize = new Vector2(frame.Width, frame.Height);
        }

        if (!string.IsNullOrEmpty(AvatarWasPath))
        {
            ClassicAssetLoader.WasAsset avatar = ClassicAssetLoader.LoadWas(AvatarWasPath);
            // If the asset fails to load, the previous avatar texture is left in place but still
            // shown.
            if (avatar.Valid)
                _avatar.Texture = avatar.Frames[0, 0];
            _avatar.Visible = true;
        }
        else
        {
            _avatar.Visible = false;                            // 没传形象图 = 只出框
        }
    }
}
