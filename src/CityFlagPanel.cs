/*
 * Shows a teleport-point picker for a crafted flag item. The static Open asks the server for the
 * flag's points and stores the reply in static fields. It then toggles the window, and OnOpened
 * copies that stored state into the instance and builds the content. BuildContent loads a minimap
 * for the scene and reads the scene's map size to scale each point's grid coordinates onto it. It
 * adds one clickable dot per point, and clicking a dot sends a teleport request with the stored
 * bag and slot and closes the window on success. ApplyChromeAndLayout resizes the window around
 * the map and recentres it after every build.
 */
using Godot;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// W39 合成旗传送小地图：点击小地图红点传送。
///
/// 流程：查询传送点 → 打开窗口显示小地图与红点 → 点红点 → 请求传送(pointIdx)
///       → 成功后关窗。
/// </summary>
public partial class CityFlagPanel : BasePanel
{
	public const int WINDOW_ID = 39;

	// 合成旗背包格定位（由 Open 传入；-1=未知）
	private int _bagIdx = -1;
	private int _slotIdx = -1;

	// 仅承载回调，防止 async 竞态（同 PetFightSelectPanel 做法）
	private static int _pendingBag = -1;
	private static int _pendingSlot = -1;
	private static CityFlagPointsResponseDto _pendingResp;

	// 旗子地标：wdf/补充资源/飞行符世界地图/合成旗传送点标记.was
	private static readonly string DOT_WAS = AssetPaths.ClientAsset("wdf/补充资源/飞行符世界地图/合成旗传送点标记.was");
	private static Texture2D _dotTex;

	private ClassicImageCanvas _canvas;
	private OfficialRichText _titleLabel, _statusLabel;
	private OfficialNineSlice _mapInset;
	private OfficialButton _closeBtn;

	protected override bool ShowTierBorder => false;
	protected override bool ShowTierBackground => false;

	/// <summary>静态入口：发起查询并等结果（对齐宠物选择的 OpenAsync 风格）。</summary>
	public static async void Open(int bagIdx, int slotIdx)
	{
		var resp = await CityFlagClient.QueryPointsAsync(bagIdx, slotIdx);
		if (resp == null || !resp.Success)
			return;
		_pendingBag = bagIdx;
		_pendingSlot = slotIdx;
		_pendingResp = resp;
		var wm = WindowManager.Instance;
		if (wm == null) { GameLog.E("[CityFlagPanel] WindowManager null"); return; }
		// Closing a visible window first means the following toggle opens it again, so OnOpened
		// runs with the new reply instead of the toggle hiding the window.
		if (wm.IsWindowVisible(WINDOW_ID)) wm.CloseWindow(WINDOW_ID);
		wm.ToggleWindow(WINDOW_ID);
	}

	public override void _Ready()
	{
		HasTitleBar = false;
		Name = nameof(CityFlagPanel);
		WindowId = WINDOW_ID;
		Tier = ContainerTier.T1_Core;
		IsDraggable = true;
		IsCloseable = true;
		// 支持拖标题栏；地图区内红点用 Control 接收点击即可
		MouseFilter = MouseFilterEnum.Stop;
		base._Ready();
		// 初始窗口尺寸
		const float winW = 328f;
		const float winH = 300f;
		OfficialModalHelper.BuildWindowChrome(this, winW, winH, "合成旗 · 选择传送点", OnCloseRequested,
			out _titleLabel, plateW: 192f);

		// 提示标签
		_statusLabel = OfficialModalHelper.CreateRichLabel(this, "StatusLabel",
			16, 36, winW - 32, 26, "", 16, 1, true, 0xFFD966, 1);

		// 背景框初始宽高（打开后按小地图尺寸重排）
		const float mapW = 280f;
		const float mapH = 190f;
		_mapInset = OfficialModalHelper.CreateDarkInset(this, "MapInset",
			16f, 66f, mapW, mapH);

		_canvas = new ClassicImageCanvas();
		_mapInset.AddChild(_canvas);

		_closeBtn = OfficialModalHelper.CreatePresetButton(this, "CloseFooterBtn", "关 闭",
			(winW - 84f) * 0.5f, winH - 6f - 28f, 84f, 28f, OnCloseRequested);

		// 建 UI 后同步窗框 & 边界布局（Chrome + center）
		ApplyChromeAndLayout(mapW, mapH);
		GameLog.D("[CityFlagPanel] _Ready");
	}

	public override void OnOpened()
	{
		base.OnOpened();
		// Copying into instance fields means a teleport click uses the bag and slot this window
		// was opened with, even if a later Open overwrites the statics.
		_bagIdx = _pendingBag;
		_slotIdx = _pendingSlot;
		GameLog.D($"[CityFlagPanel] OnOpened · 旗格 bag={_bagIdx} slot={_slotIdx}");
		BuildContent(_pendingResp);
	}

	public override void OnClosed()
	{
		GameLog.D("[CityFlagPanel] OnClosed");
	}

	/// <summary>
	/// 窗体尺寸变化后重排窗框与子控件，并 CenterOnGameArea。
	/// 地图为动态尺寸；传入实际小地图尺寸（无小地图时传默认尺寸）。
	/// </summary>
	private void ApplyChromeAndLayout(float mapW, float mapH)
	{
		const float side = 16f;
		const float mapPadX = 6f;
		const float mapPadY = 6f;
		const float mapTop = 36f;
		// This is 36 + 26 + 4 = 66, the same top as the map inset created in _Ready.
		float innerBottom = mapTop + 26f + 4f;
		// The inset has a minimum size of 280×120. For a 300×200 minimap, insetW = max(280, 312) =
		// 312 and insetH = 212. The window is then 344 wide and 66 + 212 + 6 + 44 = 328 tall.
		float insetW = Mathf.Max(280f, mapW + mapPadX * 2f);
		float insetH = Mathf.Max(120f, mapH + mapPadY * 2f);
		const float closeW = 84f;
		const float closeH = 28f;
		float footer = closeH + 16f;

		float w = insetW + side * 2f;
		float h = innerBottom + insetH + 6f + footer;
		CustomMinimumSize = OfficialSkinPresets.Vec(w, h);
		Size = OfficialSkinPresets.Vec(w, h);

		var shell = GetNodeOrNull<OfficialNineSlice>("WindowShell");
		if (shell != null)
			OfficialSkinPresets.ApplyBox(shell, 0, 0, w, h);

		var titleBarNine = GetNodeOrNull<OfficialNineSlice>("TitleBar");
		if (titleBarNine != null)
			OfficialSkinPresets.ApplyBox(titleBarNine, 0, 0, w, titleBarNine.Size.Y > 0 ? titleBarNine.Size.Y : 32);

		var plateNine = GetNodeOrNull<OfficialNineSlice>("TitlePlate");
		if (plateNine != null)
		{
			float plateW = plateNine.Size.X > 0 ? plateNine.Size.X : 190f;
			OfficialSkinPresets.ApplyBox(plateNine, (w - plateW) * 0.5f, 0, plateW,
				plateNine.Size.Y > 0 ? plateNine.Size.Y : 28);
		}
		if (_titleLabel != null)
			OfficialSkinPresets.ApplyBox(_titleLabel, side * 2f, 3, w - side * 4f, 26);

		var closeBtn = GetNodeOrNull<OfficialButton>("CloseBtn");
		if (closeBtn != null)
			OfficialSkinPresets.ApplyBox(closeBtn, w - side - 10, 6, 18, 18);

		OfficialSkinPresets.ApplyBox(_statusLabel, side, mapTop, w - side * 2f, 26);
		OfficialSkinPresets.ApplyBox(_mapInset, side, innerBottom, insetW, insetH);
		// This centres the canvas inside the inset. A minimap narrower than the minimum width gets
		// side margins: a 200 px map in a 280 px inset sits at x = 40.
		_canvas.Position = OfficialSkinPresets.Vec((insetW - mapW) * 0.5f, (insetH - mapH) * 0.5f);
		OfficialSkinPresets.ApplyBox(_closeBtn, (w - closeW) * 0.5f, innerBottom + insetH + 6f, closeW, closeH);

		SyncBackgroundNow();
		CenterOnGameArea();
	}

	/// <summary>拉 .was 小地图缩略图，按比例把红点画上去（点击有效）。</summary>
	private void BuildContent(CityFlagPointsResponseDto resp)
	{
		_canvas.ClearHotspots();
		if (resp == null || !resp.Success)
		{
			_titleLabel?.SetContent("合成旗 · 选择传送点");
			_statusLabel?.SetContent("无法读取传送点");
			// A failed or empty reply still lays out a default-sized empty map area, so the status
			// text has a window to show in.
			ApplyChromeAndLayout(280f, 120f);
			return;
		}
		_titleLabel?.SetContent(resp.FlagName);
		_statusLabel?.SetContent("点击小地图红点即可传送");

		// 小地图：wdf/补充资源/{scene}_地名.was
		var tex = LoadMinimap(resp.Scene);
		if (tex == null)
		{
			_statusLabel?.SetContent($"缺 {resp.Scene} 小地图");
			GameLog.E($"[CityFlagPanel] 缺小地图 scene={resp.Scene}");
			ApplyChromeAndLayout(280f, 120f);
			return;
		}
		_canvas.SetBackground(tex);

		// 地图格 grid（来自 .map 头部，像素/20）→ 小地图缩放比 = 小地图尺寸 / (格数 × 20)。
		var (cols, rows) = ReadMapGrid(resp.Scene);
		// Map cells are 20 px, so the scale is minimap pixels per map pixel. For a 400 px wide
		// minimap of a 4000 px map, cols = 200 and scaleX = 0.1, so a point at X = 50 lands at 50
		// × 20 × 0.1 = 100. With no map file, cols is 0 and the scale falls back to 1.
		float scaleX = cols > 0 ? tex.GetSize().X / (cols * 20f) : 1f;
		float scaleY = rows > 0 ? tex.GetSize().Y / (rows * 20f) : 1f;
		GameLog.D($"[CityFlagPanel] scene={resp.Scene} mini={tex.GetSize()} grid={cols}x{rows} scale=({scaleX:F3},{scaleY:F3}) 点{resp.Points.Count}");

		var dot = DotTex();
		foreach (var p in resp.Points)
		{
			float x = p.X * 20f * scaleX;
			float y = p.Y * 20f * scaleY;
			// Copying the index into a loop-local variable gives each click callback its own point
			// index.
			int idx = p.Index;
			_canvas.AddHotspot(dot, OfficialSkinPresets.Vec(x, y), () => OnPointPressed(idx), true);
		}

		// 窗口自适应小地图尺寸（Chrome+center）
		var mSz = tex.GetSize();
		ApplyChromeAndLayout(mSz.X, mSz.Y);
	}

	private async void OnPointPressed(int pointIndex)
	{
		GameLog.D($"[CityFlagPanel] 点红点 [{pointIndex}] · 旗格 bag={_bagIdx} slot={_slotIdx}");
		// The window stays open when the request reports failure, so another point can be tried.
		bool ok = await CityFlagClient.TeleportAsync(_bagIdx, _slotIdx, pointIndex);
		if (ok)
			WindowManager.Instance?.CloseWindow(WINDOW_ID);
	}

	// ===================== 资源工具 =====================

	/// <summary>优先 补充资源/{id}_*.was，然后回退 GameData.TryGetScene 的地名。</summary>
	private static Texture2D LoadMinimap(int scene)
	{
		// The first file matching "{scene}_*.was" wins. The scene-name lookup below is used only
		// when no file matches.
		string path = System.Linq.Enumerable
			.FirstOrDefault(ModelFS.GetFiles(AssetPaths.ClientAsset("wdf/补充资源"), $"{scene}_*.was"));
		if (string.IsNullOrEmpty(path) && GameData.Instance != null
			&& GameData.Instance.TryGetScene(scene, out var mapName) && !string.IsNullOrWhiteSpace(mapName))
		{
			string candidate = AssetPaths.ClientAsset("wdf/补充资源/" + scene + "_" + mapName + ".was");
			if (ModelFS.Exists(candidate))
				path = candidate;
		}
		if (string.IsNullOrEmpty(path))
			return null;
		return LayeredWasStack.GetCachedFrameTexture(LayeredWasStack.LoadCachedReader(path), 0, 0);
	}

	/// <summary>从 .map 头部读地图格 grid(w/20, h/20)。</summary>
	private static (int cols, int rows) ReadMapGrid(int scene)
	{
		using var mf = MapSliceFile.Open($"maps/{scene}.map");
		if (mf == null) return (0, 0);
		// The header is a 4-byte tag followed by two 32-bit pixel sizes. Integer division
		// truncates, so 810 px gives 40 cells.
		mf.GetBuffer(4);              // 跳过文件头标识
		uint w = mf.Get32();          // widthPixels
		uint h = mf.Get32();          // heightPixels
		return ((int)(w / 20), (int)(h / 20));
	}

	private static Texture2D DotTex()
	{
		// The dot texture is loaded once and shared by every panel instance through the static
		// field.
		if (_dotTex != null) return _dotTex;
		_dotTex = LayeredWasStack.GetCachedFrameTexture(LayeredWasStack.LoadCachedReader(DOT_WAS), 0, 0);
		return _dotTex;
	}
}
