/*
 * Runs the mount sub-page of the inventory panel: it keeps the current character's mount list
 * (capped at BAG_COUNT), the active ride id and the rider stone item id, fills them first from the
 * MountNetClient cache and then, when needed, from a network fetch. RenderMountSubpage redraws
 * every widget from that shared state. It runs on page show, on cache-update events for the
 * current character, and on row clicks that move _mountSelectedIdx. _mountPreviewSig keeps the
 * model preview from reloading when nothing it depends on changed, and _mountActionInFlight
 * disables the action buttons while a request runs. The tooltip builders read the same state at
 * hover time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel>
{
    /// <summary>
    /// Every node here is optional and a missing one is skipped. The Xiangrui slot's tooltip text
    /// lives in _mountXiangruiTipTitle and _mountXiangruiTipBody, which RenderXiangruiSlot
    /// rewrites, so this binding is done once.
    /// </summary>
    private void InitXiangruiControls(Control page)
    {
        _mountXiangruiSlot = page.GetNodeOrNull<OfficialItemSlot>("ItemXiangrui");
        if (_mountXiangruiSlot != null)
        {
            _mountXiangruiSlot.AllowSelect = false;
            _mountXiangruiSlot.HoverFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320");
            _mountXiangruiSlot.SelOffset = OfficialSkinPresets.ItemSlotOverlayOffset50;
            _mountXiangruiSlot.OverlaySize = OfficialSkinPresets.ItemSlotOverlaySize50;
            // The lambda reads the title and body fields when the mouse arrives, not when it is
            // bound, so later renders change the tooltip without rebinding.
            _mountXiangruiSlot.SlotHovered += () =>
            {
                TooltipManager.Instance?.Show(
                    ItemTooltipFactory.Info(_mountXiangruiTipTitle, _mountXiangruiTipBody),
                    new Rect2(_mountXiangruiSlot.GlobalPosition, _mountXiangruiSlot.Size));
            };
            _mountXiangruiSlot.SlotHoverExited += () => TooltipManager.Instance?.HideTooltip();
        }

        _mountViewBtn = page.GetNodeOrNull<OfficialButton>("ButtonView");
        if (_mountViewBtn != null)
        {
            OfficialSkinPresets.ApplyBox(_mountViewBtn, 246f, 356f, 68f, 26f);
            OfficialSkinPresets.StylePresetButton(_mountViewBtn,
                "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
                OfficialSkinPresets.BlueSecondaryButtonPatch, goldLightBg: false);
            _mountViewBtn.RefreshFont();
            _mountViewBtn.Activated += OnXiangruiViewClicked;
        }

        // Fetched as CanvasItem so the fly button is hidden whatever control type the page uses
        // for it.
        var mountFlyBtn = page.GetNodeOrNull<CanvasItem>("ButtonFly");
        if (mountFlyBtn != null) mountFlyBtn.Visible = false;
    }

    /// <summary>坐骑缓存更新：是当前角色的数据时按缓存重绘坐骑页。</summary>
    private void HandleMountDataUpdated(long charId)
    {
        // Updates for another character, for a detached panel or for a page that was never built
        // are ignored.
        if (!IsInsideTree() || _mountPage == null || charId != CurCharId()) return;
        ApplyMountCacheFor(charId);
    }

    /// <summary>坐骑页显示时刷新；隐藏时清掉模型预览，下次显示重新加载。</summary>
    private void OnMountSubpageVisibleChanged()
    {
        if (_mountPage == null) return;
        if (_mountPage.Visible) RefreshOfficialMountSubpage(false);
        else RenderMountPhotoPreview(null, null);
    }

    /// <summary>骑乘石槽操作钮：已镶嵌则取下，否则镶嵌背包里第一颗未锁定的玄灵珠。</summary>
    private Task OnRiderStoneOpClickedAsync() => OnMountSlotRightClick();

    /// <summary>
    /// The provider runs on every mouse entry, so the tooltip reflects state at that moment; a null
    /// result shows nothing, while leaving always hides the tooltip.
    /// </summary>
    private void BindDynamicTooltip(Control host, Func<ItemTooltipFactory.TooltipContent?> provider)
    {
        host.MouseEntered += () =>
        {
            var content = provider();
            if (content != null)
                TooltipManager.Instance?.Show(content, new Rect2(host.GlobalPosition, host.Size));
        };
        host.MouseExited += () => TooltipManager.Instance?.HideTooltip();
    }

    private void BindMountSubpageEvents(Control page)
    {
        // The flag makes repeated calls subscribe only once, so the handlers never fire twice per
        // event.
        if (_mountEventsBound) return;
        _mountEventsBound = true;
        MountNetClient.MountDataUpdated += HandleMountDataUpdated;
        page.VisibilityChanged += OnMountSubpageVisibleChanged;
        // The static MountNetClient event would otherwise keep calling into this panel after its
        // page is gone, so both handlers are removed when the page leaves the tree.
        page.TreeExiting += () =>
        {
            MountNetClient.MountDataUpdated -= HandleMountDataUpdated;
            page.VisibilityChanged -= OnMountSubpageVisibleChanged;
        };
    }

    /// <summary>
    /// Draws cached data at once, then fetches only when forced or when the cache for this
    /// character is not loaded yet, and only if no fetch is already running.
    /// </summary>
    private void RefreshOfficialMountSubpage(bool forceFetch = false)
    {
        if (_mountPage == null) return;
        long charId = CurCharId();
        // With no valid character (id 0 or below), all mount state is cleared and the empty list
        // is drawn.
        if (charId <= 0L)
        {
            _mountList.Clear();
            _mountActiveRideId = null;
            _mountRiderStoneItemId = 0;
            RenderMountSubpage();
            return;
        }
        // A character switch resets selection to the first row and clears the preview signature,
        // so the new character's preview always loads.
        if (charId != _mountLastCharId) { _mountLastCharId = charId; _mountSelectedIdx = 0; _mountPreviewSig = ""; }
        ApplyMountCacheFor(charId);
        // Example: forceFetch false with a loaded cache starts no fetch. A call made while a fetch
        // runs is dropped here; if the character changed meanwhile, the running fetch re-refreshes
        // from its finally block.
        if ((forceFetch || !MountNetClient.IsCacheLoaded(charId)) && !_mountFetchInFlight)
            _ = FetchMountListForSubpageAsync(charId, forceFetch);
    }

    private async Task FetchMountListForSubpageAsync(long charId, bool forceFetch)
    {
        // Set when the character changed during the await, so the result belongs to someone else
        // and a fresh refresh is needed afterwards.
        bool refetchForCurrent = false;
        _mountFetchInFlight = true;
        try
        {
            var r = await MountNetClient.GetMountsAsync(charId, forceFetch);
            // The panel left the tree while waiting, so no node is touched.
            if (!IsInsideTree()) return;
            if (charId != CurCharId()) { refetchForCurrent = true; return; }
            // On failure the previous list is kept, but the page is still re-rendered.
            if (r.Success)
            {
                // Capped to BAG_COUNT, matching the cache path, so both sources give lists of the
                // same shape.
                _mountList = r.Mounts.Take(BAG_COUNT).ToList();
                _mountActiveRideId = r.ActiveRideMountId;
                _mountRiderStoneItemId = MountNetClient.GetCachedRiderStoneItemId(charId);
            }
            RenderMountSubpage();
        }
        finally
        {
            // Cleared in finally so a throwing request cannot block later fetches, and before the
            // follow-up refresh so that refresh is allowed to start its own fetch.
            _mountFetchInFlight = false;
            if (refetchForCurrent) RefreshOfficialMountSubpage();
        }
    }

    /// <summary>
    /// Replaces all three state values from the cache for that character and redraws; used for the
    /// immediate draw and for cache-update events.
    /// </summary>
    private void ApplyMountCacheFor(long charId)
    {
        _mountList = MountNetClient.GetCachedMounts(charId).Take(BAG_COUNT).ToList();
        _mountActiveRideId = MountNetClient.GetCachedActiveRideId(charId);
        _mountRiderStoneItemId = MountNetClient.GetCachedRiderStoneItemId(charId);
        RenderMountSubpage();
    }

    /// <summary>
    /// The clamp guards against an index left over from a longer list, e.g. index 5 with 3 mounts
    /// yields index 2; an empty list yields null.
    /// </summary>
    private MountInfoDto? CurrentSelectedMount()
    {
        if (_mountList.Count == 0) return null;
        int i = Math.Clamp(_mountSelectedIdx, 0, _mountList.Count - 1);
        return _mountList[i];
    }

    private void RenderMountSubpage()
    {
        if (_mountPage == null) return;
        // Writing the clamped index back keeps the highlighted row and the selected mount in step
        // for every renderer below.
        if (_mountList.Count == 0) _mountSelectedIdx = 0;
        else _mountSelectedIdx = Math.Clamp(_mountSelectedIdx, 0, _mountList.Count - 1);

        MountInfoDto? selected = CurrentSelectedMount();
        // The active mount is searched only in the capped list, so it is null when there is no
        // ride id or that mount is beyond BAG_COUNT.
        MountInfoDto? activeMount = _mountActiveRideId.HasValue
            ? _mountList.FirstOrDefault(m => m.MountId == _mountActiveRideId.Value) : null;
        var ch = CurrentInventoryCharacter();

        RenderMountRowList();
        RenderMountPhotoPreview(selected, ch);
        RenderMountOrnamentSlot(selected);
        RenderMountRiderStone();
        RenderMountStatsAndButtons(selected);
        RenderXiangruiSlot(ch, activeMount);
    }

    private void RenderMountRowList()
    {
        if (_mountListScroll?.ContentRoot == null) return;
        Control content = _mountListScroll.ContentRoot;
        // Row width falls back to the scroll area's width and row height to 22 when the cell size
        // is unset (zero or less).
        float rowW = _mountListScroll.CellSize.X > 0 ? _mountListScroll.CellSize.X : _mountListScroll.Size.X;
        float rowH = _mountListScroll.CellSize.Y > 0 ? _mountListScroll.CellSize.Y : 22f;

        // With no mounts, all rows are removed and a single hint label is shown; it is created
        // lazily and recreated if it was freed.
        if (_mountList.Count == 0)
        {
            ClearMountListRows();
            if (_mountListEmptyRt == null || !GodotObject.IsInstanceValid(_mountListEmptyRt))
            {
                _mountListEmptyRt = OfficialModalHelper.CreateRichLabel(content, "MountEmptyHint", 6f, 6f,
                    Mathf.Max(60, rowW - 12f), 28f, text: "", fontSize: 16, edgeLen: 0, singleLine: true,
                    colorRgb: 2106166);
                _mountListEmptyRt.BoundHeight = 0;
            }
            _mountListEmptyRt.Visible = true;
            _mountListEmptyRt.SetContent(OfficialSkinPresets.WrapColor(2106166, "暂无坐骑(0/10)", "#D"));
            _mountListScroll.SyncStaticChildrenVisibility();
            // The content height is fixed at 24 for the hint, so the scroll metrics match one line
            // of text.
            _mountListScroll.PrecomputedContentHeight = 24f;
            _mountListScroll.RefreshScrollMetrics();
            return;
        }

        if (_mountListEmptyRt != null && GodotObject.IsInstanceValid(_mountListEmptyRt)) _mountListEmptyRt.Visible = false;

        // Rows are rebuilt only when the count changes; example: 3 to 4 mounts rebuilds all four,
        // while the same count only restyles the existing rows below.
        if (_mountListRows.Count != _mountList.Count)
        {
            ClearMountListRows();
            for (int i = 0; i < _mountList.Count; i++)
            {
                int rowIdx = i;
                Control row = CreateMountListRowControl(rowIdx, rowW, rowH);
                content.AddChild(row);
                _mountListRows.Add(row);
            }
            _mountListScroll.SyncStaticChildrenVisibility();
        }

        for (int i = 0; i < _mountList.Count; i++)
        {
            MountInfoDto mount = _mountList[i];
            Control row = _mountListRows[i];
            bool isSelected = i == _mountSelectedIdx;
            // A row counts as ridden if its id equals the cached active ride id or the mount's own
            // IsActiveRide flag is set; either one is enough.
            bool isRiding = (_mountActiveRideId.HasValue && _mountActiveRideId.Value == mount.MountId) || mount.IsActiveRide;

            var selBar = row.GetNodeOrNull<CanvasItem>("ImageSelected");
            if (selBar != null) selBar.Visible = isSelected;
            var nameRt = row.GetNodeOrNull<OfficialRichText>("RichLabelName");
            if (nameRt != null)
            {
                string nm = DisplayMountName(mount);
                // Ridden rows get a prefix tag in a second colour before the name.
                string body = isRiding
                    ? OfficialSkinPresets.WrapColor(1477166, "[骑]", "#D") +
                      OfficialSkinPresets.WrapColor(2106166, nm, "#D")
                    : OfficialSkinPresets.WrapColor(2106166, nm, "#D");
                nameRt.DefaultColorRgb = 2106166;
                nameRt.EdgeLen = 0;
                nameRt.SetContent(body);
            }
        }

        // Content height is count times row height, e.g. 4 rows of 22 give 88.
        _mountListScroll.PrecomputedContentHeight = _mountList.Count * rowH;
        _mountListScroll.RefreshScrollMetrics();
    }

    private void ClearMountListRows()
    {
        // Each row is detached before QueueFree so it leaves the content at once instead of
        // lingering until the deferred free; rows already freed are skipped.
        foreach (var old in _mountListRows) if (GodotObject.IsInstanceValid(old)) { old.GetParent()?.RemoveChild(old); old.QueueFree(); }
        _mountListRows.Clear();
    }

    /// <summary>
    /// Uses the row scene when one is set; otherwise a fallback with only a name label is built,
    /// whose missing hover and selection images make those lookups return null, and every use of
    /// them is guarded.
    /// </summary>
    private Control CreateMountListRowControl(int rowIdx, float rowW, float rowH)
    {
        Control row;
        if (_mountListRowScene != null)
        {
            row = _mountListRowScene.Instantiate<Control>(PackedScene.GenEditState.Disabled);
            row.Name = $"MountRow_{rowIdx}";
        }
        else
        {
            row = ClassicPanelTemplate.MakeOverlayLayer(true);
            row.Name = $"MountRow_{rowIdx}";
            OfficialModalHelper.CreateRichLabel(row, "RichLabelName", 6f, 1f, Mathf.Max(60, rowW - 6f), rowH - 2f,
                text: "", fontSize: 16, edgeLen: 0, singleLine: true, colorRgb: 2106166).Name = "RichLabelName";
        }
        row.MouseFilter = Control.MouseFilterEnum.Pass;
        // Rows are placed by absolute offset, e.g. row 2 with height 22 sits at y = 44.
        OfficialSkinPresets.ApplyBox(row, 0f, rowIdx * rowH, rowW, rowH);
        var hoverNode = row.GetNodeOrNull<CanvasItem>("ImageHover");
        if (hoverNode != null) hoverNode.Visible = false;
        var selBar = row.GetNodeOrNull<CanvasItem>("ImageSelected");
        if (selBar != null) selBar.Visible = false;
        var nameRt = row.GetNodeOrNull<OfficialRichText>("RichLabelName");
        if (nameRt != null)
        {
            nameRt.FontSize = 16;
            nameRt.SingleLine = true;
            nameRt.EdgeLen = 0;
            nameRt.DefaultColorRgb = 2106166;
            nameRt.BoundHeight = Mathf.Max(16f, rowH - 2f);
            nameRt.VerticalBoundAlign = 1;
            OfficialSkinPresets.ApplyBox(nameRt, 6f, 1f, Mathf.Max(60, rowW - 6f - 2f), rowH - 2f);
        }

        row.MouseEntered += () => { if (hoverNode != null) hoverNode.Visible = true; };
        row.MouseExited += () => { if (hoverNode != null) hoverNode.Visible = false; };
        // A left press selects this row and redraws the whole page; AcceptEvent keeps the click
        // from also reaching the parent controls.
        row.GuiInput += (ev) =>
        {
            if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                _mountSelectedIdx = rowIdx;
                RenderMountSubpage();
                row.AcceptEvent();
            }
        };
        return row;
    }

    /// <summary>
    /// The signature string records what the preview last loaded; the model reloads only when it
    /// changes, and hiding the page clears it so the next show reloads.
    /// </summary>
    private void RenderMountPhotoPreview(MountInfoDto? selected, CharacterDto? ch)
    {
        if (_mountModelPreview == null || _mountPage == null) return;
        if (!_mountPage.Visible) { _mountModelPreview.Visible = false; _mountPreviewSig = ""; return; }
        string sig;
        // An equipped Xiangrui on the character takes priority over the selected mount, and its
        // signature depends only on the character's id, model and appearance.
        if (MountNetClient.HasEquippedXiangrui(ch) && ch != null)
        {
            sig = $"xiangrui|{ch.Id}|{ch.Model}|{OfficialWardrobeStageRenderer.BuildAppearanceSignature(ch)}";
            _mountModelPreview.Visible = true;
            if (!string.Equals(sig, _mountPreviewSig, StringComparison.Ordinal))
            {
                _mountPreviewSig = sig;
                _mountModelPreview.LoadCharacter(ch);
            }
            return;
        }
        if (selected == null) { _mountModelPreview.Visible = false; _mountPreviewSig = ""; return; }
        string appSig = ch != null ? OfficialWardrobeStageRenderer.BuildAppearanceSignature(ch) : "";
        // The classic signature adds shape, ornament and dye, so changing any of them reloads the
        // model; the leading "xiangrui" or "classic" tag keeps the two modes from ever matching
        // each other.
        sig = $"classic|{ch?.Id ?? 0}|{ch?.Model}|{appSig}|{selected.ShapeId}|{selected.OrnamentItemId ?? 0}|{selected.DyeJson}";
        _mountModelPreview.Visible = true;
        if (!string.Equals(sig, _mountPreviewSig, StringComparison.Ordinal))
        {
            _mountPreviewSig = sig;
            _mountModelPreview.LoadClassicMount(ch, selected.ShapeId, selected.OrnamentItemId, selected.DyeJson);
        }
    }

    private void RenderMountOrnamentSlot(MountInfoDto? selected)
    {
        if (_mountOrnamentIcon == null) return;
        // An ornament counts only when its id is above zero; null or zero shows the empty slot.
        int orn = selected?.OrnamentItemId ?? 0;
        if (orn > 0)
        {
            var meta = MountNetClient.TryGetOrnament(orn);
            // With ornament metadata the icon is loaded by name, otherwise by item id; the
            // watermark shows whenever no icon came back.
            Texture2D? icon = meta != null ? ItemIconLoader.LoadItemIcon(meta.Name) : ItemIconLoader.LoadItemIconById(orn);
            _mountOrnamentIcon.Texture = icon;
            _mountOrnamentIcon.Visible = icon != null;
            if (_mountOrnamentWatermark != null) _mountOrnamentWatermark.Visible = icon == null;
        }
        else
        {
            _mountOrnamentIcon.Texture = null;
            _mountOrnamentIcon.Visible = false;
            if (_mountOrnamentWatermark != null) _mountOrnamentWatermark.Visible = true;
        }
    }

    private void RenderMountRiderStone()
    {
        if (_mountRiderPanel == null) return;
        // Only these two item ids count as a socketed stone; zero or any other value shows the
        // empty state.
        bool hasStone = _mountRiderStoneItemId is 13044 or 13045;
        if (hasStone)
        {
            if (_mountRiderHintRt != null) _mountRiderHintRt.Visible = false;
            if (_mountRiderNameBg != null) _mountRiderNameBg.Visible = true;
            if (_mountRiderNameRt != null) { _mountRiderNameRt.Visible = true; _mountRiderNameRt.SetContent(_mountRiderStoneItemId == 13044 ? "回春" : "破军"); }
            if (_mountRiderIconBox != null) _mountRiderIconBox.Visible = true;
            if (_mountRiderIconTex != null)
            {
                string stoneName = _mountRiderStoneItemId == 13044 ? "玄灵珠·回春" : "玄灵珠·破军";
                _mountRiderIconTex.Texture = ItemIconLoader.LoadItemIcon(stoneName) ?? ItemIconLoader.LoadItemIconById(_mountRiderStoneItemId);
            }
            // The operation button switches caption between remove and socket, and in both states
            // it is disabled while a mount action is in flight.
            if (_mountRiderOpBtn != null) { _mountRiderOpBtn.CaptionText = "取 下"; _mountRiderOpBtn.IsDisabled = _mountActionInFlight; }
        }
        else
        {
            if (_mountRiderIconBox != null) _mountRiderIconBox.Visible = false;
            if (_mountRiderIconTex != null) _mountRiderIconTex.Texture = null;
            if (_mountRiderNameBg != null) _mountRiderNameBg.Visible = false;
            if (_mountRiderNameRt != null) _mountRiderNameRt.Visible = false;
            if (_mountRiderHintRt != null) { _mountRiderHintRt.Visible = true; _mountRiderHintRt.SetContent("未镶嵌"); }
            if (_mountRiderOpBtn != null) { _mountRiderOpBtn.CaptionText = "镶 嵌"; _mountRiderOpBtn.IsDisabled = _mountActionInFlight; }
        }
    }

    private void RenderMountStatsAndButtons(MountInfoDto? selected)
    {
        // Without a selected mount both stats show "-".
        _mountFavorValRt?.SetContent(selected != null ? selected.Goodwill.ToString() : "-");
        _mountFullValRt?.SetContent(selected != null ? selected.Satiety.ToString() : "-");
        if (_mountRideBtn != null)
        {
            // Uses the same two-way ride test as the row list, so the caption matches the row's
            // tag.
            bool riding = selected != null &&
                          ((_mountActiveRideId.HasValue && _mountActiveRideId.Value == selected.MountId) || selected.IsActiveRide);
            _mountRideBtn.CaptionText = riding ? "下骑" : "骑乘";
            _mountRideBtn.IsDisabled = selected == null || _mountActionInFlight;
        }
        // The attribute button is never disabled, unlike the action buttons below.
        if (_mountAttrBtn != null) { _mountAttrBtn.CaptionText = "属性"; _mountAttrBtn.IsDisabled = false; }
        if (_mountTrainBtn != null) _mountTrainBtn.IsDisabled = _mountActionInFlight;
        if (_mountEatBtn != null) _mountEatBtn.IsDisabled = _mountActionInFlight;
    }

    private void RenderXiangruiSlot(CharacterDto? ch, MountInfoDto? activeMount)
    {
        if (_mountXiangruiSlot == null) return;
        if (MountNetClient.HasEquippedXiangrui(ch) && TryGetEquippedXiangruiId(ch, out string? xrGoodsId))
        {
            // The callback handles an icon that arrives later; it applies it only if this panel
            // and the slot still exist and the texture is not null.
            var info = ResolveXiangruiInfo(ch?.Model, xrGoodsId, (loadedTex) =>
            {
                if (IsInstanceValid(this) && IsInstanceValid(_mountXiangruiSlot) && loadedTex != null)
                    _mountXiangruiSlot.SetRuntimeTexture(loadedTex, 2f);
            });
            _mountXiangruiSlot.SetRuntimeTexture(info.Icon, 2f);
            _mountXiangruiTipTitle = info.Name;
            string flyTag = info.Flying ? "支持飞行 · " : "";
            // The speed line appears only when an active ride mount is in the list.
            string spdText = activeMount != null ? $"\n当前坐骑移速 +{activeMount.MoveSpeedBonusPct}%（仅队长生效）" : "";
            _mountXiangruiTipBody = flyTag + "已穿戴祥瑞\n预览与大地图优先展示祥瑞外观" + spdText + "\n点击【查看】前往霓裳宝阁更换";
        }
        else
        {
            _mountXiangruiSlot.SetRuntimeTexture(null, 4f);
            _mountXiangruiTipTitle = "祥瑞槽";
            _mountXiangruiTipBody = "未穿戴祥瑞（点击查看可打开霓裳宝阁）";
        }
    }

    /// <summary>
    /// The speed shown is the active mount's bonus, else the selected mount's, else 0; e.g. active
    /// 10 and selected 5 gives 10.
    /// </summary>
    private ItemTooltipFactory.TooltipContent BuildMountPhotoTooltip()
    {
        MountInfoDto? sel = CurrentSelectedMount();
        int spdPct = (_mountActiveRideId.HasValue ? _mountList.FirstOrDefault(m => m.MountId == _mountActiveRideId.Value) : null)?.MoveSpeedBonusPct ?? sel?.MoveSpeedBonusPct ?? 0;
        var ch = CurrentInventoryCharacter();
        bool hasXr = MountNetClient.HasEquippedXiangrui(ch);
        string suffix = $"点击转向 · 当前+{spdPct}%移速(仅队长生效)";
        if (hasXr && TryGetEquippedXiangruiId(ch, out string? xrId))
        {
            var info = ResolveXiangruiInfo(ch?.Model, xrId);
            return ItemTooltipFactory.Info("坐骑预览", $"{suffix}\n#Y已穿戴祥瑞【{info.Name}】（优先动态展示祥瑞）");
        }
        if (sel != null)
        {
            string kindName = MountNetClient.GetSpeciesName(sel.ShapeId);
            string dyeSummary = MountNetClient.ParseDyeSummary(sel.DyeJson).Item1;
            // The dye part is left out when the summary equals the default-colour text.
            string dyeSuffix = dyeSummary != "原色" ? $" · 染色:{dyeSummary}" : "";
            return ItemTooltipFactory.Info("坐骑预览", $"{suffix}\n#W{DisplayMountName(sel)}（{kindName}·{sel.Race}族{dyeSuffix}）");
        }
        return ItemTooltipFactory.Info("坐骑预览", $"{suffix}");
    }

    private ItemTooltipFactory.TooltipContent BuildOrnamentSlotTooltip()
    {
        MountInfoDto? sel = CurrentSelectedMount();
        int orn = sel?.OrnamentItemId ?? 0;
        if (orn > 0)
        {
            string title = MountNetClient.TryGetOrnament(orn)?.Name ?? $"坐骑装饰#{orn}";
            // sel is non-null here because orn > 0 needs a selected mount; a stored stat value
            // above zero wins, otherwise one is computed from the ornament's realm and stat type.
            int statValue = sel!.OrnamentStatValue > 0 ? sel.OrnamentStatValue : MountNetClient.GetOrnamentStatValue(sel.OrnamentRealm, sel.OrnamentStatType);
            // An empty stat type shows a pending line instead of a bonus.
            string statLine = string.IsNullOrEmpty(sel.OrnamentStatType) ? "属性加成：待选" : $"统御加成：{sel.OrnamentStatType} +{statValue}";
            return ItemTooltipFactory.Info(title,
                $"#Y境界：{sel.OrnamentRealm}/{8} 阶\n" +
                $"#W耐久：{sel.OrnamentDurability}/{100}\n" +
                $"#G{statLine}\n" +
                $"#W左键或右键点击可卸下该装饰");
        }
        return ItemTooltipFactory.Info("坐骑装饰槽",
            sel != null ? "未穿戴坐骑装饰\n在坐骑页签右键背包内对应坐骑装饰品即可装配" : "当前未选中坐骑");
    }

    private ItemTooltipFactory.TooltipContent BuildRiderStoneTooltip()
    {
        MountInfoDto? active = _mountActiveRideId.HasValue
            ? _mountList.FirstOrDefault(m => m.MountId == _mountActiveRideId.Value) : null;
        MountInfoDto? sel = CurrentSelectedMount();
        // Same fallback order as the photo tooltip: active mount, then selection, then 0.
        int spd = active?.MoveSpeedBonusPct ?? sel?.MoveSpeedBonusPct ?? 0;
        if (_mountRiderStoneItemId is 13044 or 13045)
        {
            string stoneName = _mountRiderStoneItemId == 13044 ? "玄灵珠·回春" : "玄灵珠·破军";
            // The stone's own attribute text comes first, then the rider-slot speed line is
            // appended.
            string attrRaw = ItemInstanceTooltip.Compose(stoneName);
            string speedLine = $"\n#Y[骑乘石槽] 当前骑乘移速 +{spd}%（仅担任队长骑乘时生效）";
            return ItemTooltipFactory.ItemContent(stoneName, attrRaw + speedLine);
        }
        string statusLine;
        // The status line picks the first that exists: active mount, selected mount, or neither
        // with +0%.
        if (active != null)
            statusLine = $"当前骑乘【{DisplayMountName(active)}】移速 +{active.MoveSpeedBonusPct}%（仅担任队长骑乘时生效）";
        else if (sel != null)
            statusLine = $"选中坐骑【{DisplayMountName(sel)}】骑乘移速 +{sel.MoveSpeedBonusPct}%（仅担任队长骑乘时生效）";
        else
            statusLine = $"当前尚未骑乘经典坐骑（移速 +0%）";
        return ItemTooltipFactory.Info("骑乘石槽（未镶嵌）", statusLine + "\n#W可点击【镶 嵌】或右键背包内玄灵珠（回春/破军）进行镶嵌", null);
    }

    /// <summary>
    /// Toggles riding: if the selected mount is ridden the target is null, which asks to dismount;
    /// otherwise the target is its id.
    /// </summary>
    private async Task OnMountRideClickedAsync()
    {
        // A second click while an action runs is ignored.
        if (_mountActionInFlight) return;
        long charId = CurCharId();
        MountInfoDto? sel = CurrentSelectedMount();
        if (charId <= 0L || sel == null)
        {
            ToastManager.Instance?.ShowToast("坐骑", "当前角色尚未拥有坐骑。", 2.5f, 0.4f, true);
            return;
        }
        bool riding = (_mountActiveRideId.HasValue && _mountActiveRideId.Value == sel.MountId) || sel.IsActiveRide;
        long? targetId = riding ? null : sel.MountId;
        await RunMountSlotActionAsync(charId, async () =>
        {
            await MountNetClient.RideMountAsync(charId, targetId);
            // The UI event carries the selected row and action code 0, and is raised only after
            // the ride request returns.
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.MountActionRequested, _mountSelectedIdx, 0);
        });
    }

    /// <summary>
    /// Unlike ride and feed there is no character check; with no selection the mount id passed is
    /// 0, and the event uses action code 1.
    /// </summary>
    private void OnMountDetailClicked()
    {
        long charId = CurCharId();
        long mountId = CurrentSelectedMount()?.MountId ?? 0;
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.MountActionRequested, _mountSelectedIdx, 1);
        MountDetailPanel.OpenFor(charId, mountId);
    }

    /// <summary>
    /// isSatiety is passed through to the feed view, which decides which feed it opens; without a
    /// character or a selected mount a toast is shown instead.
    /// </summary>
    private void OnMountFeedButtonClicked(bool isSatiety)
    {
        long charId = CurCharId();
        MountInfoDto? sel = CurrentSelectedMount();
        if (charId <= 0L || sel == null)
        {
            ToastManager.Instance?.ShowToast("坐骑", "当前角色尚未拥有坐骑。", 2.5f, 0.4f, true);
            return;
        }
        MountDetailPanel.OpenFeedFor(charId, sel.MountId, isSatiety);
    }
}
