/*
 * Picks one of the numbered login backgrounds at random on first request, then returns that same
 * texture for the rest of the process.
 */
using Godot;

// 登录背景图：res://client/assets/login/login_bg_NN.png。
// 每次会话首次调用 GetSessionBackground() 随机挑一张，
// 进程生命周期会话级缓存 —— 之后所有 login panel 实例复用同一张；
// 进程退出缓存自然丢失，下次启动再随机挑一张。
// 无显式切换机制；不写磁盘。
public static class LoginBackgroundPicker
{
	const string BgDir = "res://client/assets/login/";
	const int BgCount = 7;

	static Texture2D _sessionBg;     // 会话级缓存(进程生命周期；进程复位即清空)
	static int _sessionIdx = -1;     // 本次会话选中的图号(1..7)，-1=未挑

	// 返回本次会话的登录背景图（首次取图才随机挑定并缓存；之后恒返回同一张）。
	// 进程退出代表会话结束，无需任何显式清除。
	public static Texture2D GetSessionBackground()
	{
		// A failed load leaves the field null, so the next call picks a new index and tries again.
		if (_sessionBg != null) return _sessionBg;
		// Randi() % 7 gives 0..6, and adding 1 gives 1..7, which is padded to two digits, e.g.
		// login_bg_03.png.
		_sessionIdx = (int)(GD.Randi() % BgCount) + 1;      // 1..BgCount
		string path = $"{BgDir}login_bg_{_sessionIdx:D2}.png";
		_sessionBg = AssetPaths.LoadTexture(path);
		if (_sessionBg != null) GameLog.D($"[LoginBg] 选定 #{_sessionIdx}: {path}");
		else GameLog.E("[LoginBg] 资源缺失: " + path + "，降级纯色");
		return _sessionBg;
	}

	// 进程生命周期会话级缓存；进程退出即清空，调用方毋须显式处理。
	// 保留本方法供调试/测试用（如需模拟“下次启动重新选”）：手动复位静态缓存等价于把进程内缓存丢弃。
	public static void ClearSession()
	{
		_sessionBg = null;
		_sessionIdx = -1;
		GameLog.D("[LoginBg] ClearSession");
	}

	// 本次会话选中的图号(1..BgCount，未挑返回-1)，仅供调试/截图回归取证用。
	public static int CurrentIndex => _sessionIdx;
}
