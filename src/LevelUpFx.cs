/*
 * Plays a one-shot level-up effect at the party leader's position. Play finds the leader and its
 * parent, adds a LevelUpFxNode beside the leader, places it and calls Start with the effect file
 * path, then plays the matching sound. The node loads the WAS file and shows the direction-0
 * frames one after another, one every 0.06 s in _Process. It frees itself after the last frame, or
 * at once if the file is missing, invalid or has no frames.
 */
using System.IO;
using Godot;

/// <summary>升级特效：挂官方 wdf 升级 WAS，只在队长身上单次播放一次。</summary>
public static class LevelUpFx
{
    private static string WAS_PATH => AssetPaths.ClientAsset("特效/升级.was");

    public static void Play()
    {
        var leader = PartyManager.Instance?.Leader;
        var parent = leader?.GetParent();
        if (leader is null || parent is null || !GodotObject.IsInstanceValid(leader))
        { GameLog.D("[LevelUpFx] 0 大地图队长 · 跳过升级特效"); return; }
        var fx = new LevelUpFxNode();
        // The node goes under the leader's parent rather than under the leader, so its position is
        // copied once below and does not follow the leader afterwards.
        parent.AddChild(fx);
        fx.GlobalPosition = leader.GlobalPosition;
        fx.ZIndex = 60;
        fx.Start(WAS_PATH);
        SfxManager.Instance?.Play("升级");
        GameLog.D($"[LevelUpFx] 升级特效+音效 · 队长 pos={leader.GlobalPosition}");
    }
}

/// <summary>一次性播完方向 0 的所有帧并销毁自己（帧自带渲染中心偏移）。</summary>
public partial class LevelUpFxNode : Node2D
{
    private WasReader? _was;
    private Sprite2D? _sprite;
    private int _frame;
    private float _timer;
    private const float FRAME_INTERVAL = 0.06f;
    public void Start(string wasPath)
    {
        _sprite = new Sprite2D { Centered = false };
        AddChild(_sprite);
        if (!File.Exists(wasPath)) { GameLog.D("[LevelUpFxNode] 缺 " + wasPath); QueueFree(); return; }
        _was = new WasReader(File.ReadAllBytes(wasPath));
        if (_was == null || !_was.IsValid || _was.FrameNum == 0) { QueueFree(); return; }
        ShowFrame(0);
    }
    public override void _Process(double delta)
    {
        if (_was == null) return;
        _timer += (float)delta;
        if (_timer < FRAME_INTERVAL) return;
        // Subtracting the interval instead of zeroing the timer keeps leftover time. With delta
        // 0.15 the timer reaches 0.15, one frame advances and 0.09 remains, so the next call
        // advances again and the animation catches up.
        _timer -= FRAME_INTERVAL;
        _frame++;
        // With FrameNum 10, frames 0 to 9 are shown and the node frees itself when _frame reaches
        // 10, about 0.6 s after Start.
        if (_frame >= _was.FrameNum) { QueueFree(); return; }
        ShowFrame(_frame);
    }
    private void ShowFrame(int f)
    {
        var fd = _was!.GetFrame(0, f);
        if (fd == null || fd.Value.Img == null) return;
        var d = fd.Value;
        _sprite!.Texture = ImageTexture.CreateFromImage(d.Img);
        // Centered=false → Offset 是图像左上角相对节点原点的偏移。
        // 官方描述的 X/Y（渲染起点 = center − (X,Y)）→ 左上角 offset = −(X,Y)。
        _sprite.Offset = new Vector2(-d.X, -d.Y);
    }
}
