using Godot;

/// <summary>
/// 粒子类客户端动画的表现参数。
/// </summary>
public sealed record MovieParticleVisualSpec(
    int ParType,
    string ZhName,
    string Code,
    bool IsFollowDefault,
    int Amount,
    float LifetimeSec,
    float ExtentX,
    float ExtentY,
    float DirX,
    float DirY,
    float SpreadDeg,
    float VelMin,
    float VelMax,
    float GravityX,
    float GravityY,
    float ScaleMin,
    float ScaleMax,
    int ColorRgb,
    int AlphaByte,
    bool Additive = false,
    bool LocalCoords = false);
