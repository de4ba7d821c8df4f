using Godot;

namespace Lordemex.Client.MovieScript;

/// <summary>📷 单个 ParType 后处理材质的广义镜头体状态。</summary>
public sealed record MovieParticleShaderStateSnapshot(
	int ParType,
	double RemainSec,
	bool HasAutoRestore = true);
