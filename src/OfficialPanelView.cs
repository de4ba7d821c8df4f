/*
 * Builds a Godot panel from an entry in a JSON panel catalog. It reads the panel and prefab
 * metadata synchronously, sizes the host, and for Dialog windows draws the frame, the title
 * decorations and the close button straight away. The prefab content is built later in queued
 * steps on a PanelBuildQueue: first the main prefab, then components and pages, then layout
 * binding, fonts and revealing the hidden body. Anything that goes through the view (fields,
 * pages, title changes) needs the first step to have run. Size is shared state, enlarged by
 * content growth and by right-side extensions, and each change is pushed to the canvas and the
 * host.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Linq;
using Godot;
using OfficialUi.Presentation;
using FileAccess = Godot.FileAccess;

/// <summary>Project adapter around the framework-neutral official prefab view.</summary>
public sealed class OfficialPanelView : IDisposable {
	/// <summary>
	/// Stays null until the first queued build step runs, so the accessors below that use view!
	/// fail if they are called before then.
	/// </summary>
	private OfficialPrefabView? view;
	private readonly PanelBuildQueue buildQueue;
	private readonly Control body, frame;
	/// <summary>
	/// This is MainMap's height before any growth, and content growth is always added to it rather
	/// than to the current Size.
	/// </summary>
	private readonly int baseHeight;
	private readonly Control host;
	private readonly RichTextDisplay? title;
	private readonly Control canvas;
	private readonly string? windowStyle;
	private readonly WindowAppearance appearance;
	private readonly int width, titleWidth;
	private readonly string prefab;
	/// <summary>
	/// Indexed as [group][page] in catalog order, and turns positions into the prefab ids used as
	/// field-key prefixes and lazy-page ids.
	/// </summary>
	private readonly string[][] pagePrefabs;
	private readonly string[] auxiliaryPrefabs;
	public Task Ready => buildQueue.Completion;
	public Control Root => host;
	public OfficialPrefabView Controls => view!;
	public Vector2 Size { get; private set; }

	public OfficialPanelView(Control host, string panelId, Action close,
			IReadOnlyDictionary<string, string[]>? optionSources = null) {
		this.host = host;
		var timer = Stopwatch.StartNew();
		var data = OfficialUiCatalog.Load("res://client/data/ui/official_project_panels.json").RootElement;
		// First throws if no panel in the catalog has this id.
		var panel = data.GetProperty("panels").EnumerateArray().First(p => p.GetProperty("id").GetString() == panelId);
		prefab = panel.GetProperty("prefab").GetString()!;
		auxiliaryPrefabs = panel.GetProperty("auxiliary_prefabs").EnumerateArray()
			.Select(x => x.GetString()!).ToArray();
		pagePrefabs = panel.GetProperty("page_groups").EnumerateArray()
			.Select(g => g.GetProperty("pages").EnumerateArray().Select(p => p.GetProperty("prefab").GetString()!).ToArray()).ToArray();
		var prefabData = data.GetProperty("prefabs").GetProperty(prefab);
		var document = prefabData.GetProperty("document");
		// Layout metadata sits under mhxy_data when that property exists, and otherwise is read
		// from the document itself.
		var metadata = document.TryGetProperty("mhxy_data", out var mhxy) ? mhxy : document;
		var main = metadata.GetProperty("MainMap");
		width = main.GetProperty("Width").GetInt32(); baseHeight = main.GetProperty("Height").GetInt32();
		Size = new(width, baseHeight); host.CustomMinimumSize = host.Size = Size;
		string windowType = main.GetProperty("Type").GetString()!;
		// Only Dialog windows get a style and an appearance; other types leave both null, so the
		// frame, title, decorations and close button are skipped for them.
		windowStyle = windowType == "Dialog" ? main.GetProperty("Filename").GetString()! : null;
		var skin = data.GetProperty("global_skin").GetString()!;
		appearance = windowType == "Dialog"
			? OfficialUiCatalog.Appearance.Resolve(
				new AppearanceSelection(skin,
					FontFaceSelection.CurrentSystem), windowStyle)
			: null!;
		titleWidth = main.TryGetProperty("TitleWidth", out var tw) ? tw.GetInt32() : 80;
		string titleText = panel.TryGetProperty("title", out var t) ? t.GetString()!
			: windowType == "Dialog" ? main.GetProperty("Title").GetString()! : "";
		// Time spent on the synchronous metadata read, logged at the end as shell_ms next to the
		// full build time.
		double metadataMs = timer.Elapsed.TotalMilliseconds;
		canvas = ClassicPanelTemplate.Node();
		canvas.Name = "OfficialPanelCanvas";
		canvas.MouseFilter = Control.MouseFilterEnum.Ignore;
		canvas.Size = Size;
		host.AddChild(canvas);
		if (windowType == "Dialog") {
			// The title font size is taken from the trailing digits of the font role name, so a
			// role ending in 14 gives size 14; int.Parse throws if there are no trailing digits.
			int titleSize = int.Parse(Regex.Match(appearance.TitleFontRole, @"(\d+)$").Value);
			frame = ClassicPanelTemplate.MakeOfficialWindowFrame(windowStyle!, Size);
			canvas.AddChild(frame);
			title = ClassicText.Rich(appearance.TitleColorCode + titleText, titleSize, null, 0, false);
			title.SetFixedWidth(width);
			var plan = WindowTitleLayout.Compute(appearance, width, titleWidth,
				(int)title.ContentWidth, OfficialTitleAttributes.None);
			var style = OfficialUiCatalog.Load("res://client/data/ui/official_window_frames.json").RootElement
				.GetProperty("styles").GetProperty(windowStyle!)
				.GetProperty("decorations");
			// Each visible part is matched to a decoration by its source_name. margins_lrtb is
			// stored as left, right, top, bottom and is reordered into the Vector4I as left, top,
			// right, bottom.
			foreach (var part in plan.Parts.Where(x => x.Visible)) {
				var source = style.EnumerateObject().First(x =>
					x.Value.GetProperty("source_name").GetString() == part.AssetName).Value;
				var margins = source.GetProperty("margins_lrtb");
				var art = new Vector4I(margins[0].GetInt32(), margins[2].GetInt32(),
					margins[1].GetInt32(), margins[3].GetInt32());
				var slice = ClassicPanelTemplate.MakeSourceNineSlice(
					source.GetProperty("resource").GetString()!, art,
					new(part.Width != 0 ? part.Width : source.GetProperty("width").GetInt32(),
						source.GetProperty("height").GetInt32()));
				slice.Position = new(part.X, part.Y);
				canvas.AddChild(slice);
			}
			title.Position = new(plan.TextPosition.X, plan.TextPosition.Y);
			title.Size = new(title.ContentWidth, title.ContentHeight);
			canvas.AddChild(title);
		}
		body = ClassicPanelTemplate.Node();
		body.MouseFilter = Control.MouseFilterEnum.Ignore;
		// The body stays hidden until the last build step, so partly built content is never shown.
		body.Hide();
		canvas.AddChild(body);
		buildQueue = new PanelBuildQueue { Name = "PanelBuildQueue" };
		host.AddChild(buildQueue);
		(host as BasePanel)?.WaitForContent(Ready);
		// The later steps are enqueued from inside this callback, so they are only added after
		// view exists and the main prefab is attached to body.
		buildQueue.Add(() => {
			// The panel entry is reparsed into a mutable JsonObject so its components and
			// page_groups can be handed over as JsonArray nodes.
			var selected = JsonNode.Parse(panel.GetRawText())!.AsObject();
			var dependencies = new JsonObject();
			foreach (var dependency in panel.GetProperty("dependencies").EnumerateArray()) {
				dependencies[dependency.GetString()!] = JsonNode.Parse(data.GetProperty("prefabs")
					.GetProperty(dependency.GetString()!).GetRawText());
			}
			// The view receives only the prefabs listed in the panel's dependencies, plus
			// whichever of the shared sections are present.
			var shared = new JsonObject { ["prefabs"] = dependencies };
			foreach (string part in new[] { "font_labels", "skin_profiles", "global_skin", "component_theme" }) {
				if (data.TryGetProperty(part, out var value))
					shared[part] = JsonNode.Parse(value.GetRawText());
			}
			view = new OfficialPrefabView(shared, skin, optionSources, buildQueue);
			view.TitleChanged += SetTitle;
			// Growth is an offset from the base width and height, so repeated events replace the
			// earlier growth instead of adding up; frame is null for non-Dialog windows.
			view.ContentGrowthChanged += growth => {
				Size = new(width + growth.X, baseHeight + growth.Y);
				canvas.Size = Size;
				if (frame != null) frame.Size = Size;
				host.CustomMinimumSize = host.Size = Size;
				(host as BasePanel)?.SyncBackgroundNow();
				GameLog.D($"[OfficialPanelLayout] size={Size} content_growth={growth}");
			};
			var built = view.Build(prefab);
			body.AddChild(built);
			buildQueue.Add(() => {
				if (selected["components"] is JsonArray components)
					view!.BuildComponents(built, components, prefab);
				if (selected["page_groups"] is JsonArray pageGroups)
					view!.BuildPages(built, pageGroups, prefab);
			});
			buildQueue.Add(() => {
				// Last step: bind layouts, apply fonts to the whole body tree, reveal it and
				// request a deferred relayout, then log timing and any missing items.
				view!.BindLayouts();
				FontRegistry.Instance?.ApplyFontToTree(body);
				body.Show();
				(host as BasePanel)?.CallDeferred(BasePanel.MethodName.Relayout);
				GameLog.I($"[OfficialOpenPerf] panel={panelId} shell_ms={metadataMs:F1} complete_ms={timer.Elapsed.TotalMilliseconds:F1} created={view.Created} missing={view.Missing.Count}");
				foreach (string missing in view.Missing) GameLog.E("[OfficialPanelView] " + missing);
			});
		});
		// The close button is added after body, so it comes later in the canvas's child order and
		// is drawn above the content.
		if (windowType == "Dialog") {
			string? closeName = main.TryGetProperty("CloseBtnName", out var cn) ? cn.GetString() : null;
			// A close hotspot is only passed when both CloseBtnX and CloseBtnY are present.
			PixelPoint? closeHotspot = main.TryGetProperty("CloseBtnX", out var cx) && main.TryGetProperty("CloseBtnY", out var cy)
				? new PixelPoint(cx.GetInt32(), cy.GetInt32()) : null;
			var closePlan = CloseButtonLayout.Compute(appearance, width, windowStyle!, closeName, closeHotspot);
			var closeButton = ClassicPanelTemplate.MakeOfficialSpriteButton(closePlan.AssetName, closeBtn: false, onPressed: close);
			closeButton.Name = "OfficialCloseButton";
			closeButton.Position = new(closePlan.X, closePlan.Y);
			canvas.AddChild(closeButton);
		}
		GameLog.I($"[OfficialPanelShell] panel={panelId} shell_ms={timer.Elapsed.TotalMilliseconds:F1}");
	}


	private void SetTitle(string text) {
		// Non-Dialog panels have no title, so title changes from the view are ignored.
		if (title == null) return;
		title.SetText(appearance.TitleColorCode + text);
		// The layout is recomputed because the new text can change the title's content width.
		var p = WindowTitleLayout.Compute(appearance, width, titleWidth, (int)title.ContentWidth, OfficialTitleAttributes.None);
		title.Position = new(p.TextPosition.X, p.TextPosition.Y);
		title.Size = new(title.ContentWidth, title.ContentHeight);
	}

	/// <summary>Adds compatible window geometry through outset 9-slice art.</summary>
	/// <param name="content">Already decoded and bound window content.</param>
	/// <param name="minimumWidth">Minimum width for the extension band.</param>
	public void AppendRight(Control content, float minimumWidth) {
		// Needs a Dialog panel, because windowStyle is null otherwise. The frames file is read
		// again on every call.
		using var document = JsonDocument.Parse(FileAccess.GetFileAsString("res://client/data/ui/official_window_frames.json"));
		var frames = document.RootElement.GetProperty("styles").GetProperty(windowStyle!);
		var margins = frames.GetProperty("margins_lrtb");
		int left = margins[0].GetInt32(), right = margins[1].GetInt32(), top = margins[2].GetInt32(), bottom = margins[3].GetInt32();
		float mainHeight = Size.Y;
		var desired = content.GetCombinedMinimumSize();
		// Example: content minimum 120x80 with minimumWidth 150 and margins of 10, 10, 30 and 12
		// gives an extension of 170x122.
		Vector2 extensionSize = new(Mathf.Max(desired.X, minimumWidth) + left + right, desired.Y + top + bottom);
		var frame = ClassicPanelTemplate.MakeOfficialWindowFrame(windowStyle!, extensionSize);
		// The extension is placed at the current right edge, so appending again stacks further to
		// the right.
		frame.Position = new(Size.X, 0);
		canvas.AddChild(frame);
		var inset = ClassicPanelTemplate.Margin(0);
		inset.Position = frame.Position;
		inset.Size = extensionSize;
		inset.AddThemeConstantOverride("margin_left", left);
		inset.AddThemeConstantOverride("margin_right", right);
		inset.AddThemeConstantOverride("margin_top", top);
		inset.AddThemeConstantOverride("margin_bottom", bottom);
		inset.AddChild(content);
		canvas.AddChild(inset);
		// The width grows by the extension, and the height becomes the taller of the panel and the
		// extension.
		Size = new(Size.X + extensionSize.X, Mathf.Max(Size.Y, extensionSize.Y));
		canvas.Size = Size;
		content.MinimumSizeChanged += () => {
			var current = content.GetCombinedMinimumSize();
			Vector2 next = new(Mathf.Max(current.X, minimumWidth) + left + right, current.Y + top + bottom);
			// Unchanged sizes are skipped, which avoids resizing the host when nothing moved.
			if (next == extensionSize) return;
			extensionSize = next;
			frame.Size = inset.Size = next;
			// Width is rebuilt from the right edge and the height from the height captured at
			// append time, so repeated resizes replace the extension's share instead of adding to
			// it.
			Size = new(frame.Position.X + next.X, Mathf.Max(mainHeight, next.Y));
			canvas.Size = Size;
			host.CustomMinimumSize = host.Size = Size;
			GameLog.D($"[OfficialPanelView] extension resized={next} total={Size}");
		};
		GameLog.I($"[OfficialPanelView] extension content={content.Name} size={extensionSize} total={Size}");
	}


	/// <summary>
	/// True while the page's prefab is still waiting for its lazy build.
	/// </summary>
	public bool IsPagePending(int group, int page) => view!.HasLazyPage(pagePrefabs[group][page]);
	public void WhenPageReady(int group, int page, Action bind) {
		string id = pagePrefabs[group][page];
		// This local Ready unsubscribes itself before calling bind, so bind runs once. The direct
		// call just after subscribing covers a page that is already built.
		void Ready() {
			if (view!.HasLazyPage(id)) return;
			view.PageBuilt -= Ready;
			bind();
		}
		view!.PageBuilt += Ready;
		Ready();
	}
	public string PagePrefab(int group, int page) => pagePrefabs[group][page];

	public string AuxiliaryPrefab(int index) => auxiliaryPrefabs[index];


	/// <summary>
	/// Field keys are the prefab id, a dot, then the field name.
	/// </summary>
	public Control Field(string name) => view!.Fields[prefab + "." + name];

	public Control Field(int group, int page, string name) => view!.Fields[pagePrefabs[group][page] + "." + name];

	public void SetText(int group, int page, string name, string value, Color? color = null) {
		SetText(Field(group, page, name), value, color);
	}

	public void SetText(Control field, string value, Color? color = null) {
		var display = (RichTextDisplay)field;
		// Without a colour, the stored official_pre_text prefix is applied again. With a colour,
		// "#c" plus the RRGGBB hex is used; ToHtml(false) leaves out alpha.
		string ansi = color == null ? display.GetMeta("official_pre_text").AsString() : "#c" + color.Value.ToHtml(false);
		display.SetText(ansi + value);
	}

	public void SetProgress(int group, int page, string name, long value, long maximum) {
		SetProgress(Field(group, page, name), value, maximum);
	}

	public void SetProgress(Control progress, long value, long maximum) {
		// The clip width is the bar width times value/maximum, clamped to 0..1. For example, 30 of
		// 120 on a 200-wide bar gives 50. A maximum of 0 or less gives 0.
		progress.GetNode<Control>("OfficialProgressClip").Size = new(maximum > 0 ? progress.Size.X * Mathf.Clamp((float)value / maximum, 0f, 1f) : 0, progress.Size.Y);
	}

	/// <summary>Renders text into a control's built-in non-editable value text.</summary>
	/// <param name="field">Audited decoded control.</param>
	/// <param name="text">Display text.</param>
	/// <param name="textColor">Optional text colour override.</param>
	public void SetReadOnlyValue(Control field, string text, Color? textColor = null) {
		// The value label is created on first use and found by name afterwards.
		var value = field.GetNodeOrNull<RichTextDisplay>("OfficialValue");
		if (value == null) {
			// The packed colour takes its high byte as red, its middle byte as green and its low
			// byte as blue, so 0xFF8000 gives (1, 0.5, 0).
			int bgr = field.GetMeta("official_text_color").AsInt32();
			value = ClassicText.Rich("", field.GetMeta("official_font_size").AsInt32(),
				new Color((bgr >> 16 & 255) / 255f, (bgr >> 8 & 255) / 255f, (bgr & 255) / 255f), 0, false, field.Size.X);
			value.Name = "OfficialValue";
			value.Position = field.GetMeta("official_text_offset").AsVector2();
			value.MouseFilter = Control.MouseFilterEnum.Ignore;
			field.AddChild(value);
		}
		int color = field.GetMeta("official_text_color").AsInt32();
		value.SetDefaultColor(textColor ?? new Color((color >> 16 & 255) / 255f, (color >> 8 & 255) / 255f, (color & 255) / 255f));
		value.SetText(text);
		value.SetFixedWidth(field.Size.X);
		value.CustomMinimumSize = Vector2.Zero;
		// The height is at least the field's height. Taller text gets a negative y offset, so it
		// overflows evenly above and below the field.
		float height = Mathf.Max(field.Size.Y, value.ContentHeight);
		value.SetHeight(height);
		value.Size = new Vector2(field.Size.X, height);
		value.Position = new(0, (field.Size.Y - height) / 2);
		value.SetHorizontalCenter(true);
		value.SetVerticalCenter(true);
	}

	/// <summary>
	/// Frees the build queue node and disposes the view if it has been created.
	/// </summary>
	public void Dispose() { buildQueue.QueueFree(); view?.Dispose(); }
}
