/*
 * A generic two-pane panel: a row list on the left and a detail container on the right that the
 * subclass draws. _Ready sets the panel flags, builds the shell and both panes, then defers a
 * fit-to-content pass. The items are read once from GetItems while building, and each one becomes
 * one list row. Picking a row, by click or by the automatic first selection, stores the index,
 * highlights it and rebuilds the detail pane through RenderDetail.
 */
using Godot;
using System;
using System.Linq;

namespace Client.Scripts.Ui
{
	/// <summary>
	/// 左右分栏面板基类:
	/// 左侧 ClassicListView 行项目列表(类似背包),右侧详情渲染。
	/// 子类实现 PanelTitle / GetItems / GetItemLabel / RenderDetail 即可。
	/// </summary>
	public abstract partial class ListDetailBasePanel<TItem> : BasePanel
	{
		protected abstract string PanelTitle { get; }
		/// <summary>左侧列表最小宽度</summary>
		protected virtual int ListMinWidth => 120;
		/// <summary>右侧详情最小宽度</summary>
		protected virtual int DetailMinWidth => 240;
		/// <summary>左侧列表面板高度</summary>
		protected virtual int ListPanelHeight => 200;

		ClassicListView _list;
		TItem[] _items = Array.Empty<TItem>();
		int _selectedIdx = -1;
		Godot.VBoxContainer _detailRoot;

		protected abstract TItem[] GetItems();
		protected abstract string GetItemLabel(TItem item);
		protected virtual string GetItemSuffix(TItem item) => "";
		protected virtual string GetItemBadge(TItem item) => "";
		protected abstract void RenderDetail(TItem selected, Godot.Container detailRoot);

		public sealed override void _Ready()
		{
			Tier = ContainerTier.T1_Core;
			HasTitleBar = true;
			IsDraggable = true;
			IsCloseable = true;
			// The tier, title bar, drag and close flags are all assigned before base._Ready()
			// runs.
			base._Ready();

			BuildShellAndPanes();
			// Deferred to idle time, so the fit runs after the rows and the first detail have been
			// added in this same call.
			CallDeferred(nameof(DoFitSize));
		}

		void BuildShellAndPanes()
		{
			// 外壳 + HBox 两栏
			var (_, body) = ClassicPanelTemplate.BuildShell(this, PanelTitle, OnCloseRequested);
			var hbox = ClassicPanelTemplate.HBox();
			ClassicPanelTemplate.ApplyConstant(hbox, "separation", 8);
			hbox.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
			hbox.MouseFilter = MouseFilterEnum.Ignore;
			body.AddChild(hbox);

			// 左侧:ClassicListView 行项目列表
			_list = new ClassicListView();
			_list.CustomMinimumSize = new Vector2(ListMinWidth, 0);
			_list.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
			_list.SizeFlagsVertical = SizeFlags.ShrinkBegin;
			var c1 = new ClassicListView.Column();
			c1.Width = 0;
			c1.Align = HorizontalAlignment.Left;
			// There is one column with width 0, rows 26 pixels high, and the visible row count is
			// ListPanelHeight / 26, at least 1. With the default height of 200 that gives 7 rows.
			_list.Configure(new[] { c1 }, false, 26,
				Math.Max(1, ListPanelHeight / 26));
			_list.RowSelected += SelectItem;
			hbox.AddChild(_list);

			// 右侧:详情容器
			_detailRoot = ClassicPanelTemplate.VBox();
			ClassicPanelTemplate.ApplyConstant(_detailRoot, "separation", 4);
			_detailRoot.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
			_detailRoot.SizeFlagsVertical = SizeFlags.ShrinkBegin;
			_detailRoot.CustomMinimumSize = new Vector2(DetailMinWidth, 0);
			hbox.AddChild(_detailRoot);

			// A null result counts as an empty list. Items are read only here, so later data
			// changes do not show up in the list.
			_items = GetItems() ?? Array.Empty<TItem>();
			foreach (var item in _items)
			{
				var suffix = GetItemSuffix(item);
				var badge = GetItemBadge(item);
				// Empty parts are dropped. For example, label "Sword", suffix "x3" and badge "New"
				// give "Sword x3  New", with two spaces before the badge.
				_list.AddRow(new[] { GetItemLabel(item) + (suffix.Length > 0 ? " " + suffix : "") + (badge.Length > 0 ? "  " + badge : "") });
			}
			// With no items _selectedIdx stays -1, so RefreshDetail returns early and the detail
			// pane stays empty.
			if (_items.Length > 0)
				SelectItem(0);
		}

		void SelectItem(int idx)
		{
			_selectedIdx = idx;
			_list.SetSelected(idx);
			RefreshDetail();
		}

		protected void RefreshDetail()
		{
			// Subclasses may call this to redraw the current item. The guard makes calls before
			// the build, or with no valid selection, do nothing.
			if (_detailRoot is null || _selectedIdx < 0 || _selectedIdx >= _items.Length) return;
			// QueueFree frees the nodes at the end of the frame, so the old children are still
			// present while RenderDetail adds the new ones.
			foreach (var child in _detailRoot.GetChildren())
				child.QueueFree();
			RenderDetail(_items[_selectedIdx], _detailRoot);
		}

		void DoFitSize() => ClassicPanelTemplate.FitToContent(this);

	}
}
