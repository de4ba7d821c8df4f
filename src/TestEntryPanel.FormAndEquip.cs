/*
 * Builds parts of a test panel in Godot. Small static factories create containers and kit controls
 * at fixed sizes. An item form turns its edited fields back into a JSON object and sends it with
 * an item id and quantity. An equipment form runs a dropdown cascade (level → slot type → weapon
 * type → style), where each step refills the next and tries to keep the earlier choice. The
 * confirm handler reads the chosen style's id from _eqStyleIds, a list kept in step with the style
 * dropdown, and the dual-axe style list is built lazily from the catalog and then cached.
 */
using System.Collections.Generic;
using System.Linq;
using DORSAREN.Client;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Character.Data;

public partial class TestEntryPanel : BasePanel
{
    #region 辅助
    /// <summary>表单行：左侧字段标签 + 字段控件（步进器自带尺寸，其余控件统一定宽定高）。</summary>
    private static Godot.HBoxContainer EqRow(string label, Godot.Control field)
    {
        // The 8 px gap separates label and field, and the label takes FormLabelWidth. Steppers are
        // left unsized here because MakeStepper already sets their height and input width.
        var row = MakeHBox(8);
        AddFieldLabel(row, label, FormLabelWidth);
        #region UGUI
        if (field is not OfficialNumberStepper)
        {
            OfficialSkinPresets.ApplyBox(field, 0, 0, FormFieldWidth, 28);
        }
        row.AddChild(field);
        #endregion
        return row;
    }
    #endregion

    #region C 道具测试-购买
    /// <summary>重组生成 JSON 字符串：编辑框 按 字段类型 转 JSON（数字不合法→0；布尔→bool；文本→字符串；对象/数组→JSON.Parse；下拉→字符串）。</summary>
    private string? ReassembleGenJson()
    {
        // With no generated fields this returns null, so OnGenSend logs "无" and passes null as the
        // instance JSON.
        if (_genEdits.Count == 0 && _genDrops.Count == 0) return null;
        var obj = new System.Text.Json.Nodes.JsonObject();
        // Dropdown values go in first, so an edit box with the same key overwrites them.
        foreach (var kv in _genDrops) obj[kv.Key] = kv.Value.GetItemText(kv.Value.Selected);
        foreach (var kv in _genEdits)
        {
            // A null value becomes an empty string, so an empty Number field fails both parses and
            // is sent as 0.
            var s = kv.Value.GetValue() ?? "";
            // Each edit key must have an entry in _genKinds, and this lookup runs before the try
            // block.
            var k = _genKinds[kv.Key];
            try
            {
                if (k == System.Text.Json.JsonValueKind.Number)
                {
                    // "12" becomes the long 12, "1.5" fails the long parse and becomes the double
                    // 1.5, and "abc" becomes 0.
                    if (long.TryParse(s, out long lv)) obj[kv.Key] = lv;
                    else if (double.TryParse(s, out double dv)) obj[kv.Key] = dv;
                    else obj[kv.Key] = 0;
                }
                else if (k == System.Text.Json.JsonValueKind.True || k == System.Text.Json.JsonValueKind.False)
                    obj[kv.Key] = bool.TryParse(s, out var b) && b;
                else if (k == System.Text.Json.JsonValueKind.Object || k == System.Text.Json.JsonValueKind.Array)
                    obj[kv.Key] = System.Text.Json.Nodes.JsonNode.Parse(s);
                else
                    obj[kv.Key] = s;
            }
            catch { obj[kv.Key] = s; }   // 解析不合法 → 原样作为字符串发送
        }
        // The result is the compact JSON text of the rebuilt object, one property per field.
        return obj.ToJsonString();
    }

    private void OnGenSend()
    {
        // Without a selected item nothing is sent and the status line asks for a search first.
        if (_genItemId <= 0) { _genStatus?.SetContent("先搜索+选道具"); return; }
        var gameJson = ReassembleGenJson();
        // 客户端传 ItemId 与重组出的 gameJson 给 Grant
        var quantity = (int)_genQty.Value;
        GameLog.D($"[TestEntryPanel] 发送道具 · id={_genItemId} · 数量={quantity} · 目标账号={TargetAccount()} · 实例={gameJson ?? "无"}");
        #region UGUI
        // The grant call is not awaited, so the status text below is set at once whatever the
        // outcome.
        ServiceLocator.Get<ICharacterService>().GrantRawItemAsync(TargetAccount(), _genItemId, quantity, gameJson);
        #endregion
        _genStatus?.SetContent("已发送(看 toast/控制台)");
    }
    #endregion

    #region UI 构件
    private static Godot.VBoxContainer MakeVBox(int gap)
    {
        var vb = (Godot.VBoxContainer)Godot.ClassDB.Instantiate(nameof(Godot.VBoxContainer)).AsGodotObject();
        // A negative gap keeps the default separation; otherwise the box gets its own Theme
        // holding only that constant.
        if (gap >= 0)
        {
            var theme = (Godot.Theme)Godot.ClassDB.Instantiate(nameof(Godot.Theme)).AsGodotObject();
            theme.SetConstant("separation", nameof(Godot.VBoxContainer), gap); vb.Theme = theme;
        }
        return vb;
    }
    private static Godot.HBoxContainer MakeHBox(int gap)
    {
        var hb = (Godot.HBoxContainer)Godot.ClassDB.Instantiate(nameof(Godot.HBoxContainer)).AsGodotObject();
        if (gap >= 0)
        {
            var theme = (Godot.Theme)Godot.ClassDB.Instantiate(nameof(Godot.Theme)).AsGodotObject();
            theme.SetConstant("separation", nameof(Godot.HBoxContainer), gap); hb.Theme = theme;
        }
        return hb;
    }
    private static Godot.GridContainer MakeGrid(int cols, int hGap, int vGap)
    {
        var g = (Godot.GridContainer)Godot.ClassDB.Instantiate(nameof(Godot.GridContainer)).AsGodotObject();
        g.Columns = cols;
        // The grid always gets a fresh Theme, even when both gaps are negative and nothing is set
        // on it.
        var theme = (Godot.Theme)Godot.ClassDB.Instantiate(nameof(Godot.Theme)).AsGodotObject();
        if (hGap >= 0) theme.SetConstant("h_separation", nameof(Godot.GridContainer), hGap);
        if (vGap >= 0) theme.SetConstant("v_separation", nameof(Godot.GridContainer), vGap);
        g.Theme = theme;
        return g;
    }
    private static OfficialButton CreateActionBtn(Godot.Node parent, string name, string caption, float w, float h, System.Action onClick, bool primaryRed = false)
    {
        #region UGUI
        // The preset button is placed at 0,0 inside its parent, and its font size is then forced
        // to 16.
        var b = OfficialModalHelper.CreatePresetButton(parent, name, caption, 0, 0, w, h, onClick, primaryRed);
        #endregion
        b.FontSize = 16;
        return b;
    }
    private static OfficialRichText MakeSectionTitle(Godot.Node parent, string text)
    {
        #region UGUI
        // The name is suffixed with the parent's current child count to tell titles apart, and the
        // width spans ScrollViewWidth.
        var l = OfficialModalHelper.CreateRichLabel(parent, $"SectionTitle_{parent.GetChildCount()}", 0, 0, ScrollViewWidth, 24, text, 16, 0, true, 16767334, 1);
        #endregion
        // Ignore lets clicks pass through the title to the controls under it.
        l.MouseFilter = Godot.Control.MouseFilterEnum.Ignore; return l;
    }
    private static OfficialRichText MakeStatusLabel(Godot.Node parent, string name)
    {
        #region UGUI
        // Starts with empty text, and callers fill it later through SetContent.
        var l = OfficialModalHelper.CreateRichLabel(parent, name, 0, 0, ScrollViewWidth, 24, "", 16, 0, true, 16117464, 1);
        #endregion
        l.MouseFilter = Godot.Control.MouseFilterEnum.Ignore; return l;
    }
    /// <summary>form 行内字段标签：富文本（不响应点击 → MouseFilter=Ignore）。</summary>
    private static void AddFieldLabel(Godot.Node parent, string text, float width)
    {
        #region UGUI
        OfficialModalHelper.CreateRichLabel(parent, "FieldLabel", 0, 0, width, 28, text, 16, 0, true, 16117464, 1).MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
        #endregion
    }
    /// <summary>分隔线：金色九宫格细线（不吃鼠标）。</summary>
    private static void MakeDivider(Godot.Node parent)
    {
        #region UGUI
        var d = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "SectionDivider");
        d.StretchFlag = 3;
        d.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
        // The divider is a 3 px high nine-slice stretched across ScrollViewWidth using the gold
        // divider patch margins.
        d.SetFrames(OfficialSkinPresets.Frames(@"res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204"));
        d.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(d, 0, 0, ScrollViewWidth, 3);
        parent.AddChild(d);
        #endregion
    }
    private static OfficialInput MakeInput(Godot.Node parent, string name, string placeholder, float width)
    {
        #region UGUI
        var input = OfficialSkinPresets.InstantiateKit<OfficialInput>("res://client/scripts/ui/official_kit/OfficialInput.tscn", name);
        input.BgFramePaths = OfficialSkinPresets.Frames(@"res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        input.BgStretchFlag = 3;
        input.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        // A null placeholder becomes an empty string.
        input.PlaceholderText = placeholder ?? "";
        input.FontSize = 16;
        input.ColorRgb = 16117464;
        input.EdgeColorRgb = 1708555;
        input.EdgeLen = 0;
        OfficialSkinPresets.ApplyBox(input, 0, 0, width, 28);
        // Parent may be null, in which case the caller must add the input itself.
        parent?.AddChild(input);
        #endregion
        return input;
    }
    private static OfficialNumberStepper MakeStepper(Godot.Node parent, string name, long min, long max, long step, long initial, float width)
    {
        #region UGUI
        var s = OfficialSkinPresets.InstantiateKit<OfficialNumberStepper>("res://client/scripts/ui/official_kit/OfficialNumberStepper.tscn", name);
        #endregion
        s.ShowMaxButton = false;
        s.ComponentHeight = 28;
        // Input width is the given width minus 56 and 12, never below 60: a width of 200 gives
        // 132, and a width of 100 gives 32, which is raised to 60.
        s.InputWidth = Godot.Mathf.Max(60, width - 56 - 12);
        // Min, max, step and initial value are all passed here, so the stepper starts inside its
        // range.
        s.SetRange(min, max, step, initial);
        parent?.AddChild(s);
        return s;
    }
    private static OfficialSelectButton MakeCheckBox(string name, string caption, bool initialSelected)
    {
        var cb = OfficialSkinPresets.InstantiateKit<OfficialSelectButton>("res://client/scripts/ui/official_kit/OfficialSelectButton.tscn", name);
        OfficialSkinPresets.ApplyBox(cb, 0, 0, CheckCellWidth, 24);
        const float BoxPx = 20;
        #region UGUI
        cb.IndicatorFrames = OfficialSkinPresets.Frames(@"res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
        cb.IndicatorSize = OfficialSkinPresets.Vec(BoxPx, BoxPx);
        cb.LabelGap = 6;
        cb.FontSize = 16;
        cb.TextColorRgb = 16117464;
        cb.EdgeColorRgb = 1708555;
        cb.EdgeLen = 1;
        #endregion
        // State and caption are set after styling, and RefreshAll then applies everything in one
        // pass.
        cb.IsSelected = initialSelected;
        cb.CaptionText = caption;
        cb.RefreshAll();
        return cb;
    }
    private static DropdownField MakeDropdown(Godot.Node parent, string name, string[] options, float width, int initialSelected = 0)
    {
        var dd = new DropdownField(parent, name, width, 28);
        // With null or empty options the dropdown has no items and Commit is never called.
        if (options != null && options.Length > 0)
        {
            // 先填全部选项，再 Commit(initial)
            foreach (var opt in options) dd.AddItem(opt);
            // All items must exist before Commit, because initialSelected is an index into them.
            dd.Commit(initialSelected);
        }
        return dd;
    }
    #endregion

    #region B 获取装备
    // 联动：级 → 类型 → (手武器)武器类型 → 造型；渠道参与手武器的级/造型筛选。
    /// <summary>装备需求等级：LevelLimit 为数字时取其值，否则按 0 级。</summary>
    private static int EqLvlOf(ItemData it)
    {
        // A LevelLimit that is not a JSON number counts as level 0, so such items are grouped
        // under 0级.
        if (it.LevelLimit.ValueKind != System.Text.Json.JsonValueKind.Number) return 0;
        return it.LevelLimit.GetInt32();
    }
    private void EqPopulateLevels()
    {
        // The previous level id is remembered so a channel change can keep the same level when it
        // still exists.
        int prevLevel = _eqLevel.Selected >= 0 ? _eqLevel.GetSelectedId() : -1;
        _eqLevel.Clear();
        // With no channel selected an empty channel string is used for the WeaponStyleMap lookups.
        var channel = _eqChannel.Selected >= 0 ? _eqChannel.GetItemText(_eqChannel.Selected) : "";
        var levels = new HashSet<int>();
        var catalog = GameData.Instance?.Items;
        if (catalog != null)
        {
            // 非手武器部位：目录中 Category 2 且子类属于 EQ_PARTS 的装备等级
            var validSubs = new HashSet<uint>(EQ_PARTS.Where(p => p.Item1 != 3).Select(p => (uint)p.Item1));
            foreach (var it in catalog.Values)
                if (it.Category == 2 && validSubs.Contains(it.SubCategory))
                    levels.Add(EqLvlOf(it));
        }
        // 手武器：各武器类型在当前渠道下的等级，外加巨斧款式等级
        foreach (var (wsub, _) in WeaponStyleMap.WeaponTypes())
            foreach (int lv in WeaponStyleMap.Levels(wsub, channel))
                levels.Add(lv);
        EnsureDualAxeStyles();
        if (_dualAxeStyles != null)
            foreach (var d in _dualAxeStyles) levels.Add(d.Item2);
        // Levels are added in ascending order, and each item's id is the level itself, so
        // IndexOfId can look a level up directly.
        foreach (int l in levels.OrderBy(x => x)) _eqLevel.AddItem(l + "级", l);
        const int DefaultChannelLevel = 60;
        // Fallback order: the previous level, then 60, then 10, then index 0. If 60 is gone after
        // a channel change but 10 exists, 10 is chosen.
        int keepIdx = prevLevel >= 0 ? _eqLevel.IndexOfId(prevLevel) : -1;
        if (keepIdx < 0) keepIdx = _eqLevel.IndexOfId(DefaultChannelLevel);
        if (keepIdx < 0) keepIdx = _eqLevel.IndexOfId(10);
        _eqLevel.Commit(keepIdx >= 0 ? keepIdx : 0);
        // Refilling the levels always refreshes the rest of the chain.
        EqPopulateTypes();
    }
    private void EqPopulateTypes()
    {
        int prevType = _eqType.Selected >= 0 ? _eqType.GetSelectedId() : -1;
        _eqType.Clear();
        // With no level, everything below it is cleared and the weapon-type row is hidden.
        if (_eqLevel.Selected < 0)
        {
            if (_eqWeaponTypeRow != null) _eqWeaponTypeRow.Visible = false;
            _eqWeaponType.Clear(); _eqStyle.Clear(); _eqStyleIds.Clear(); return;
        }
        int lv = _eqLevel.GetSelectedId();
        var channel = _eqChannel.Selected >= 0 ? _eqChannel.GetItemText(_eqChannel.Selected) : "";
        var catalog = GameData.Instance?.Items;
        EnsureDualAxeStyles();
        // 手武器：按 WeaponStyleMap 与巨斧款式判断该级是否有货；其余部位按目录判断
        foreach (var (sub, label) in EQ_PARTS)
        {
            if (sub == 3)
            {
                // The hand-weapon slot is offered when any weapon type lists this level for the
                // channel and has styles there, or when a dual-axe style has this level.
                bool hit = WeaponStyleMap.WeaponTypes().Any(w => WeaponStyleMap.Levels(w.Item1, channel).Contains(lv) && WeaponStyleMap.Styles(w.Item1, lv, channel).Count > 0);
                #region UGUI
                bool hitDual = _dualAxeStyles != null && _dualAxeStyles.Any(d => d.Item2 == lv);
                if (hit || hitDual) _eqType.AddItem(label, sub);
                #endregion
            }
            else if (catalog != null && catalog.Values.Any(it => it.Category == 2 && (int)it.SubCategory == sub && EqLvlOf(it) == lv))
                _eqType.AddItem(label, sub);
        }
        // 保留上次类型，否则选第一项
        int keepTypeIdx = prevType >= 0 ? _eqType.IndexOfId(prevType) : -1;
        // The previous type is kept if it is still offered; otherwise the first entry is chosen.
        _eqType.Commit(keepTypeIdx >= 0 ? keepTypeIdx : 0);
        if (_eqType.ItemCount > 0)
        {
            // OnEqTypeChanged carries the cascade on to weapon types or styles.
            OnEqTypeChanged();
            return;
        }
        // No slot has items at this level, so the lower lists are emptied.
        if (_eqWeaponTypeRow != null) _eqWeaponTypeRow.Visible = false;
        _eqWeaponType.Clear(); _eqStyle.Clear(); _eqStyleIds.Clear();
    }
    private void OnEqTypeChanged()
    {
        if (_eqType.Selected < 0)
        {
            if (_eqWeaponTypeRow != null) _eqWeaponTypeRow.Visible = false;
            _eqWeaponType.Clear(); _eqStyle.Clear(); _eqStyleIds.Clear(); return;
        }
        // Only slot id 3 uses the extra weapon-type step, and other slots go straight to their
        // styles.
        bool isWeapon = _eqType.GetSelectedId() == 3;
        if (_eqWeaponTypeRow != null) _eqWeaponTypeRow.Visible = isWeapon;
        if (isWeapon) EqPopulateWeaponTypes(); else EqPopulateStyles();
    }
    /// <summary>手武器的武器类型：当前级与渠道下有款式的类型，该级有巨斧款式时追加「双斧」。</summary>
    private void EqPopulateWeaponTypes()
    {
        int prev = _eqWeaponType.Selected >= 0 ? _eqWeaponType.GetSelectedId() : -1;
        _eqWeaponType.Clear();
        if (_eqLevel.Selected < 0) { _eqStyle.Clear(); _eqStyleIds.Clear(); return; }
        int lv = _eqLevel.GetSelectedId();
        var channel = _eqChannel.Selected >= 0 ? _eqChannel.GetItemText(_eqChannel.Selected) : "";
        foreach (var (wsub, wlabel) in WeaponStyleMap.WeaponTypes())
        {
            // This is the same per-type test that EqPopulateTypes uses to decide whether slot 3
            // appears.
            if (WeaponStyleMap.Levels(wsub, channel).Contains(lv) && WeaponStyleMap.Styles(wsub, lv, channel).Count > 0)
                _eqWeaponType.AddItem(wlabel, wsub);
        }
        EnsureDualAxeStyles();  // 巨斧款式
        if (_dualAxeStyles != null && _dualAxeStyles.Any(d => d.Item2 == lv))
            _eqWeaponType.AddItem("双斧", SUB_DUAL_AXE);
        int keep = prev >= 0 ? _eqWeaponType.IndexOfId(prev) : -1;
        _eqWeaponType.Commit(keep >= 0 ? keep : 0);
        // Styles are filled only when some weapon type exists; otherwise both style lists are
        // cleared.
        if (_eqWeaponType.ItemCount > 0) EqPopulateStyles();
        else { _eqStyle.Clear(); _eqStyleIds.Clear(); }
    }
    // 巨斧：目录中手武器(子类 3)且 SubSubCategory=26 的「(乾)」版，去后缀记款式名与等级
    private void EnsureDualAxeStyles()
    {
        // Once built, the list is reused as is, even if the catalog changes later.
        if (_dualAxeStyles != null) return;
        var catalog = GameData.Instance?.Items;
        // If the catalog is not loaded the field stays null, so a later call tries again.
        if (catalog == null) return;
        _dualAxeStyles = new List<(string, int)>();
        foreach (var kv in catalog)
        {
            var it = kv.Value;
            if (it.SubSubCategory == SUB_DUAL_AXE && it.SubCategory == 3
                && kv.Key.EndsWith("(乾)"))
                _dualAxeStyles.Add((kv.Key[..^3], EqLvlOf(it)));
        }
        // Entries are sorted by level, then by ordinal name, so the lists and the log keep a fixed
        // order.
        _dualAxeStyles.Sort((a, b) => a.Item2 != b.Item2 ? a.Item2 - b.Item2 : string.CompareOrdinal(a.Item1, b.Item1));
        GameLog.D($"[TestEntryPanel] 巨斧款式 {_dualAxeStyles.Count} 款: {string.Join(",", _dualAxeStyles.ConvertAll(x => $"{x.Item2}级{x.Item1}"))}");
    }
    private void EqPopulateStyles()
    {
        // _eqStyle and _eqStyleIds are parallel: the item at index i in the dropdown has the id at
        // index i, so every add below pushes to both.
        _eqStyle.Clear(); _eqStyleIds.Clear();
        if (_eqType.Selected < 0 || _eqLevel.Selected < 0) return;
        int sub = _eqType.GetSelectedId(), lv = _eqLevel.GetSelectedId();
        if (sub == 3)
        {
            if (_eqWeaponType.Selected < 0) return;
            int wsub = _eqWeaponType.GetSelectedId();
            if (wsub == SUB_DUAL_AXE)
            {
                // 巨斧款式：乾/坤 两份均列出
                EnsureDualAxeStyles();
                var catalog = GameData.Instance?.Items;
                if (_dualAxeStyles != null && catalog != null)
                    foreach (var d in _dualAxeStyles)
                        if (d.Item2 == lv)
                            foreach (var gender in new[] { "乾", "坤" })
                            {
                                // Both gendered keys are rebuilt from the stripped name, and only
                                // those present in the catalog are listed, so a style with only
                                // "(乾)" shows one row.
                                var k = d.Item1 + "(" + gender + ")";
                                if (catalog.TryGetValue(k, out var it)) { _eqStyle.AddItem(k); _eqStyleIds.Add(it.Id); }
                            }
            }
            else
            {
                var channel = _eqChannel.Selected >= 0 ? _eqChannel.GetItemText(_eqChannel.Selected) : "";
                foreach (var s in WeaponStyleMap.Styles(wsub, lv, channel)) { _eqStyle.AddItem(s.Name); _eqStyleIds.Add(s.Id); }
            }
        }
        else
        {
            var catalog = GameData.Instance?.Items;
            if (catalog == null) return;
            // Non-weapon slots list every Category 2 catalog entry with this subcategory and
            // level, shown by its catalog key.
            foreach (var kv in catalog.Where(kv => kv.Value.Category == 2 && (int)kv.Value.SubCategory == sub && EqLvlOf(kv.Value) == lv))
            {
                _eqStyle.AddItem(kv.Key); _eqStyleIds.Add(kv.Value.Id);
            }
        }
        // The first style is selected; when no style was added the list stays empty.
        _eqStyle.Commit(0);
    }

    private void OnGrantEquipConfirm()      // 级/类型/渠道/造型 已定 → Grant 装备
    {
        int sel = _eqStyle.Selected;
        // The bounds check against _eqStyleIds catches both "nothing selected" and a dropdown that
        // has run ahead of the id list.
        if (sel < 0 || sel >= _eqStyleIds.Count) { ToastManager.Instance?.ShowToast("获取装备", "请先选造型", 2.0f, 0.4f, true); return; }
        int dbId = _eqStyleIds[sel];
        // With no level selected, level 0 is sent.
        int lvId = _eqLevel.Selected >= 0 ? _eqLevel.GetSelectedId() : 0;
        var channel = _eqChannel.Selected >= 0 ? _eqChannel.GetItemText(_eqChannel.Selected) : "";
        int qty = (int)_eqQty.Value;
        GameLog.D($"[TestEntryPanel] 获取装备 · templateId={dbId} · 等级={lvId} · 渠道={channel} · 数量={qty} · 目标账号={TargetAccount()}");
        // A missing maximum-durability stepper sends 0 and a missing current-durability stepper
        // sends -1. The call is not awaited.
        ServiceLocator.Get<ICharacterService>().GrantEquipmentAsync(dbId, lvId, channel, qty, TargetAccount(), (int)(_eqDurMax?.Value ?? 0), (int)(_eqDurCur?.Value ?? -1));
    }

    #endregion

    #region 提示 色块
    private void ShowEntryTip(Godot.Control src, TestEntry e)
    {
        #region UGUI
        var c = OfficialSkinPresets.InstantiateKit<OfficialTooltipCard>("res://client/scripts/ui/official_kit/OfficialTooltipCard.tscn", "F2EntryTip");
        #endregion
        c.CardWidth = 360; c.ShowCloseButton = false;
        // The divider is shown only when there is a description under it.
        c.ShowDivider = !string.IsNullOrEmpty(e.Desc);
        // The #Y, #G and #n tokens are inline markup passed through to the card text. An empty
        // hotkey shows the "click to run now" line instead.
        c.Configure($"#Y序号 {e.Index} · {e.Name}#n",
            string.IsNullOrEmpty(e.Hotkey) ? "点击立即执行" : "#G快捷键：" + e.Hotkey + "#n",
            e.Desc ?? "", "", "");
        c.RefreshCard();
        // The tooltip is anchored to the source control's global rectangle.
        TooltipManager.Instance?.ShowTooltip(c, src.GetGlobalRect());
    }
    #endregion
}
