/*
 * Builds and refreshes a progress table panel that lists the battle units, each with an avatar,
 * its last action (command icon, then arrow and target face), speed, progress percent and action
 * count, with a formation summary block above the header. Row nodes come from a pool of persistent
 * node sets made by CreateTableRowSlot. RefreshProgressTable sizes the panel, header, scroll
 * viewport and scroll bar from the unit count and position mode, then binds pooled rows to
 * _latestUnits by index. Each row caches the keys and markup it last applied, so textures and text
 * reload only on change. Table hover state and the history-track hover (_hoveredCmdIdx) share one
 * tooltip, so each hides it only when the other is idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;

namespace Lordemex.Client.Battle.UI
{
public partial class OfficialBattleActionBar : Control
{
	// ---------------- 表格数据池 [常驻单套节点] ----------

	/// <summary>创建一行表格槽位：头像 / 命令图标 / 箭头 / 目标头像 / 命中框 / 数值列。</summary>
	private TableRowSlot CreateTableRowSlot(int idx)
	{
		// The row root does not block input; within the row only CmdHitBox is created with
		// blockInput true, so row hover is detected through that box alone.
		var root = CreateSlice("TableRow_" + idx, string.Empty, 0, Vector4I.Zero, blockInput: false);
		// The row is attached to the rows host at once; RefreshProgressTable places it later at y
		// = index × rowH.
		_tableRowsHost.AddChild(root);

		// ① 头像框
		var colAvatar = CreateSlice("ColAvatar", string.Empty, 0, Vector4I.Zero, blockInput: false);
		root.AddChild(colAvatar);
		var avatarBg = CreateSlice("AvatarBg", _specAllyLargeFrame, 3, new Vector4I(3, 3, 3, 3), blockInput: false);
		colAvatar.AddChild(avatarBg);
		// 【点击穿透】头像使用不拦截输入的槽位，避免吃掉下层控件的点击。
		var avatarFace = CreateNonBlockingSlot("AvatarFace");
		colAvatar.AddChild(avatarFace);
		// The slot number badge starts hidden; RefreshProgressTable shows it only when the unit's
		// display formation slot is above zero.
		var slotNumBg = CreateSlice("TableSlotNumBg", _specSectPill, 3, Vector4I.Zero, blockInput: false);
		slotNumBg.Visible = false;
		colAvatar.AddChild(slotNumBg);
		
		// The badge label is non-interactive and hidden until a positive slot number is assigned;
		// its box is set to 14×12 during refresh.
		var slotNumLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
			"res://client/scripts/ui/official_kit/OfficialRichText.tscn");
		slotNumLabel.Name = "TableSlotNumLabel";
		slotNumLabel.SingleLine = true;
		slotNumLabel.AlignMode = 1;
		slotNumLabel.VerticalBoundAlign = 3;
		slotNumLabel.BoundHeight = 12f;
		slotNumLabel.FontSize = 11;
		slotNumLabel.DefaultColorRgb = 0xFFD966;
		slotNumLabel.EdgeColorRgb = 0x1A120B;
		slotNumLabel.EdgeLen = 1;
		slotNumLabel.Interactive = false;
		slotNumLabel.Visible = false;
		colAvatar.AddChild(slotNumLabel);

		// The last-action column holds the command ring and icon, the arrow, the target ring and
		// face, and a "--" placeholder; BindTableRowLastAction switches between the icons and the
		// placeholder.
		var colLastAction = CreateSlice("ColLastAction", string.Empty, 0, Vector4I.Zero, blockInput: false);
		root.AddChild(colLastAction);
		var cmdRing = CreateSlice("CmdRing", _specAllyRing, 3, new Vector4I(3, 3, 3, 3), blockInput: false);
		colLastAction.AddChild(cmdRing);
		var cmdIcon = CreateNonBlockingSlot("CmdIcon"); // 同上：图标绝不能吃命中
		colLastAction.AddChild(cmdIcon);
		var arrowSlot = CreateNonBlockingSlot("Arrow");
		colLastAction.AddChild(arrowSlot);
		var targetRing = CreateSlice("TargetRing", _specEnemyRing, 3, new Vector4I(3, 3, 3, 3), blockInput: false);
		colLastAction.AddChild(targetRing);
		var targetFace = CreateNonBlockingSlot("TargetFace"); // 同上：目标图标绝不能吃命中
		colLastAction.AddChild(targetFace);
		var emptyLbl = CreateTableLabel("EmptyActionLabel", 1, rowH: 28, fontSize: 16, colorRgb: 0xF5EED8);
		emptyLbl.SetContent("--");
		colLastAction.AddChild(emptyLbl);
		
		// The hit box is a child of the row root, not of the last-action column, so its box (x 0,
		// width 112 from BindTableRowLastAction) spans the 28px avatar column, the 6px gap and the
		// first 78px of the last-action column.
		var cmdHitBox = CreateSlice("CmdHitBox", string.Empty, 0, Vector4I.Zero, blockInput: true);
		// The handlers report the pool index, not a unit; RefreshProgressTable later checks which
		// unit that row is bound to before showing or keeping a tooltip.
		int captured = idx;
		cmdHitBox.MouseEntered += () => OnTableCmdMouseEntered(captured);
		cmdHitBox.MouseExited += () => OnTableCmdMouseExited(captured);
		root.AddChild(cmdHitBox);
		
		var colSpeed = CreateTableLabel("ColSpeed", 1, rowH: 28, fontSize: 16, colorRgb: 0xFFFFFF);
		root.AddChild(colSpeed);
		
		var colProgress = CreateTableLabel("ColProgress", 1, rowH: 28, fontSize: 16, colorRgb: 0xFFFFFF);
		root.AddChild(colProgress);
		
		var colActionCount = CreateTableLabel("ColActionCount", 1, rowH: 28, fontSize: 16, colorRgb: 0xF5EED8);
		root.AddChild(colActionCount);

		// The cache fields (LastAvatarKey, LastSpeedMarkup and so on) are left at their defaults,
		// so the first refresh of a new row always applies content.
		return new TableRowSlot
		{
			Root = root,
			ColAvatar = colAvatar,
			AvatarBg = avatarBg,
			AvatarFace = avatarFace,
			SlotNumBg = slotNumBg,
			SlotNumLabel = slotNumLabel,
			ColSpeed = colSpeed,
			ColProgress = colProgress,
			ColActionCount = colActionCount,
			ColLastAction = colLastAction,
			CmdRing = cmdRing,
			CmdIcon = cmdIcon,
			Arrow = arrowSlot,
			TargetRing = targetRing,
			TargetFace = targetFace,
			CmdHitBox = cmdHitBox,
			EmptyActionLabel = emptyLbl,
		};
	}

	/// <summary>刷新进度表格：外框布局、各行数据与悬停提示。</summary>
	private void RefreshProgressTable()
	{
		// If any required node is missing, the method returns without touching visibility or hover
		// state.
		if (_tablePanel == null || _tableHeaderRow == null || _tableHeaderDivider == null
			|| _tableScroll == null || _tableRowsHost == null)
		{
			return;
		}

		// Hidden path: the panel stops blocking input and the formation detail closes. Table hover
		// is cleared, but the shared tooltip is hidden only if the history track is not hovered.
		if (!_tableVisible || _latestUnits.Count == 0)
		{
			_tablePanel.Visible = false;
			_tablePanel.BlockInput = false;
			HideFormationSideDetail();
			if (_hoveredTableCmdIdx >= 0)
			{
				_hoveredTableCmdIdx = -1;
				_hoveredTableCmdUnitNumber = 0;
				_hoveredTableCmdSig = string.Empty;
				if (_hoveredCmdIdx < 0)
				{
					TooltipManager.Instance?.HideTooltip();
				}
			}
			return;
		}

		float rowH = 28f;
		const float iconW = 28f;
		const float rowHeaderH = 24f;

		int n = _latestUnits.Count;
		float chartW = 300f;

		ResolveBattleAreaWidth();
		// footerH is the formation block height laid out at width chartW; zero means no formation
		// block is drawn.
		float areaH = ResolveBattleAreaHeight() - 26f;
		float footerH = LayoutFormationFooter(chartW);
		float topConstraint;
		// topConstraint is the tallest the panel may be. Left mode uses the area height; Bottom
		// mode uses the space above this control's own Y. Each has a floor (140, or 120 for other
		// modes).
		if (_positionMode == BattleActionBarPosition.Left)
		{
			topConstraint = Math.Max(140f, areaH - 12f - LeftBarTopY);
		}
		else if (_positionMode == BattleActionBarPosition.Bottom)
		{
			topConstraint = Math.Max(140f, base.Position.Y - 10f - LeftBarTopY);
		}
		else
		{
			topConstraint = Math.Max(120f, areaH - 12f - LeftBarTopY);
		}

		// 排版顺序：顶部阵法 → 分隔线 → 表头 → 行
		float headerTop = footerH > 0f ? (8f + footerH + 6f + 2f + 6f) : 8f;
		float rowsTop = headerTop + rowHeaderH + 4f + 2f;
		float contentTop = rowsTop + 8f;
		// Example: 10 units give rowsH 280 and fullRowsH 380. With topConstraint 300, needsScroll
		// is true, curRowsH is 300 and viewportH is 200. The rowH floor keeps at least one row of
		// viewport.
		float rowsH = n * rowH;
		float fullRowsH = contentTop + rowsH;

		bool needsScroll = fullRowsH > topConstraint;
		float curRowsH = Math.Min(fullRowsH, topConstraint);
		float viewportH = Math.Max(rowH, curRowsH - contentTop);

		// The panel is 320 wide, or 340 when a scroll bar needs room to the right of the rows.
		float outerW = chartW + 20f + (needsScroll ? 20f : 0f);
		float outerH = curRowsH;

		// ========== 外框定位 ==========
		float outerX, outerY;
		// In Left and Bottom modes the panel sits at absolute (10, LeftBarTopY), turned into local
		// coordinates by subtracting this control's Position. Otherwise it sits just right of the
		// bar.
		if (_positionMode == BattleActionBarPosition.Left || _positionMode == BattleActionBarPosition.Bottom)
		{
			float barX = 10f;
			float barY = LeftBarTopY;
			outerX = barX - base.Position.X;
			outerY = barY - base.Position.Y;
		}
		else
		{
			outerX = _currentBarWidth + 14f;
			outerY = 0f;
		}

		OfficialSkinPresets.ApplyBox(_tablePanel, outerX, outerY, outerW, outerH);

		if (_tableFormationDivider != null && _tableFormationFooter != null)
		{
			if (footerH > 0f)
			{
				// The divider y matches the headerTop formula: footer from 8 to 8 + footerH, a 6px
				// gap, then the 2px divider.
				float divY = 8f + footerH + 6f;
				OfficialSkinPresets.ApplyBox(_tableFormationFooter, 10f, 8f, chartW, footerH);
				OfficialSkinPresets.ApplyBox(_tableFormationDivider, 10f, divY, chartW, 2f);
				_tableFormationFooter.Visible = true;
				_tableFormationDivider.Visible = true;
			}
			else
			{
				_tableFormationDivider.Visible = false;
				_tableFormationFooter.Visible = false;
			}
		}

		OfficialSkinPresets.ApplyBox(_tableHeaderRow, 10f, headerTop, chartW, rowHeaderH);
		OfficialSkinPresets.ApplyBox(_tableHeaderDivider, 10f, headerTop + rowHeaderH + 1f, chartW, 2f);
		OfficialSkinPresets.ApplyBox(_tableScroll, 10f, rowsTop, chartW, viewportH);
		// The rows host sits at the scroll origin with the full unscrolled height; the scroll node
		// clips it to viewportH.
		OfficialSkinPresets.ApplyBox(_tableRowsHost, 0f, 0f, chartW, rowsH);
		if (_tableScrollBar != null)
		{
			if (needsScroll)
			{
				OfficialModalHelper.ConfigureVerticalScrollBar(_tableScrollBar, 10f + chartW + 6f, rowsTop, viewportH, 14f);
				_tableScrollBar.Visible = true;
				_tableScroll.BindScrollBar(_tableScrollBar);
			}
			else
			{
				_tableScrollBar.Visible = false;
				// Without scrolling, the offset is reset to 0 so rows are not left scrolled out of
				// view after the list shrinks.
				_tableScroll.ScrollToOffset(0f);
			}
		}

		// The pool is grown to at least n; any slots beyond n are hidden in the loop below.
		EnsureTableRowPoolSize(n);

		float accX, lastAbsX, spdX, progX, cntX;
		// Column x offsets use 6px gaps: avatar 0–28, last action from 34, speed after it (54
		// wide), then progress and count.
		accX = 0f;
		lastAbsX = accX + iconW + 6f;
		spdX = lastAbsX + TableColLastActW + 6f;
		progX = spdX + 54f + 6f;
		cntX = progX + TableColProgressW + 6f;

		// With rowH 28: the frame is 24, the inner face is 20 (clamped to 12–20), faceX = faceY =
		// 2, and the inner offset is 2.
		float faceFrameDim = Math.Min(24f, rowH);
		float faceInnerDim = Math.Min(20f, Math.Max(12f, faceFrameDim - 4f));
		float faceX = (iconW - faceFrameDim) / 2f;
		float faceY = (rowH - faceFrameDim) / 2f;
		float faceInnerOffset = (faceFrameDim - faceInnerDim) / 2f;

		for (int rowSlotIndex = 0; rowSlotIndex < _tableRowPool.Count; rowSlotIndex++)
		{
			TableRowSlot tRow = _tableRowPool[rowSlotIndex];
			// Surplus slots are hidden and unbound, so the hover check below treats them as
			// invalid.
			if (rowSlotIndex >= n)
			{
				tRow.Root.Visible = false;
				tRow.BoundUnit = null;
				continue;
			}

			UnitEntry unit = _latestUnits[rowSlotIndex];
			tRow.BoundUnit = unit;
			tRow.Root.Visible = true;

			float rowX = 0f;
			float rowY = rowSlotIndex * rowH;
			OfficialSkinPresets.ApplyBox(tRow.Root, rowX, rowY, chartW, rowH);
			// BoundHeight is reapplied every pass so label vertical alignment follows rowH.
			tRow.ColSpeed.BoundHeight = rowH;
			tRow.ColProgress.BoundHeight = rowH;
			tRow.ColActionCount.BoundHeight = rowH;
			tRow.EmptyActionLabel.BoundHeight = rowH;

			OfficialSkinPresets.ApplyBox(tRow.ColAvatar, accX, 0f, iconW, rowH);
			OfficialSkinPresets.ApplyBox(tRow.AvatarBg, faceX, faceY, faceFrameDim, faceFrameDim);
			OfficialSkinPresets.ApplyBox(tRow.AvatarFace, faceX + faceInnerOffset, faceY + faceInnerOffset, faceInnerDim, faceInnerDim);
			OfficialSkinPresets.ApplyBox(tRow.ColLastAction, lastAbsX, 0f, TableColLastActW, rowH);
			OfficialSkinPresets.ApplyBox(tRow.ColSpeed, spdX, 0f, 54f, rowH);
			OfficialSkinPresets.ApplyBox(tRow.ColProgress, progX, 0f, TableColProgressW, rowH);
			OfficialSkinPresets.ApplyBox(tRow.ColActionCount, cntX, 0f, TableColActCountW, rowH);

			string frameSpec = unit.IsEnemy ? _specEnemyLargeFrame : _specAllyLargeFrame;

			// The frame is swapped only when the unit's side changes between enemy and ally.
			if (tRow.LastAvatarFrameSpec != frameSpec)
			{
				tRow.LastAvatarFrameSpec = frameSpec;
				tRow.AvatarBg.SetFrames(FramesOrEmpty(frameSpec));
			}

			// 头像：按模型与名字缓存，仅在变化时重新加载并做圆形遮罩。
			string profileKey = "20|" + unit.ModelKey + "|" + unit.UnitName;
			// The avatar reloads only when model or name changes. It is masked to faceInnerDim,
			// and the unmasked texture is used if the mask returns null.
			if (tRow.LastAvatarKey != profileKey)
			{
				tRow.LastAvatarKey = profileKey;
				ImageTexture? fullUnit32 = OfficialBattleAssetResolver.LoadUnitFace32(
					unit.ModelKey, unit.UnitName, preferNewPhoto: true);
				ImageTexture? avatarFrame = OfficialBattleAssetResolver.MakeCircularMaskTexture(fullUnit32, (int)faceInnerDim, 28) ?? fullUnit32;
				tRow.AvatarFace.SetRuntimeTexture(avatarFrame, 0f);
			}

			// A positive slot puts the badge in the bottom-right corner: with rowH 28 it sits at
			// (14, 16), size 14×12. Text is set only when the number changes.
			int rowLocalIndex = ResolveDisplayFormationSlot(unit);
			if (rowLocalIndex > 0)
			{
				float slotX = Math.Max(0f, iconW - 14f);
				float slotY = Math.Max(0f, rowH - 12f);
				OfficialSkinPresets.ApplyBox(tRow.SlotNumBg, slotX, slotY, 14f, 12f);
				OfficialSkinPresets.ApplyBox(tRow.SlotNumLabel, slotX, slotY, 14f, 12f);
				tRow.SlotNumLabel.DefaultColorRgb = unit.IsEnemy ? 0xFFD966 : 0xFFFFFF;
				tRow.SlotNumBg.Visible = true;
				tRow.SlotNumLabel.Visible = true;
				string slotNumText = rowLocalIndex.ToString();
				if (tRow.LastSlotNumText != slotNumText)
				{
					tRow.LastSlotNumText = slotNumText;
					tRow.SlotNumLabel.SetContent(slotNumText);
				}
			}
			else
			{
				tRow.SlotNumBg.Visible = false;
				tRow.SlotNumLabel.Visible = false;
				tRow.LastSlotNumText = string.Empty;
			}
			// 上一次行为列：命令 -> 目标
			BindTableRowLastAction(tRow, unit, rowH);

			// 速度：敌方不显示
			string spdDisplay = unit.IsEnemy ? "--" : unit.Speed.ToString();
			// Enemy speed is shown as "--" in white; the markup is compared before setting
			// content.
			string spd = ClassicColorRules.Rich(ClassicColorRules.WHITE, spdDisplay);
			if (tRow.LastSpeedMarkup != spd)
			{
				tRow.LastSpeedMarkup = spd;
				tRow.ColSpeed.SetContent(spd);
			}

			// 进度
			int percent = (int)MathF.Round(unit.ActionRatio * 100f);
			string progTxt = $"{percent}%";
			string progRich = ClassicColorRules.Rich(unit.ActionRatio < 0f ? ClassicColorRules.RED : ClassicColorRules.WHITE, progTxt);
			if (tRow.LastProgressMarkup != progRich)
			{
				tRow.LastProgressMarkup = progRich;
				tRow.ColProgress.SetContent(progRich);
			}

			// 行动计数
			string cntRich = ClassicColorRules.Rich(ClassicColorRules.TEXT_PRIMARY, $"{Math.Max(0, unit.ActionCount)}次");
			if (tRow.LastCountMarkup != cntRich)
			{
				tRow.LastCountMarkup = cntRich;
				tRow.ColActionCount.SetContent(cntRich);
			}
		}

		// Content height is given explicitly, then child visibility and scroll metrics are synced
		// after all rows are laid out.
		_tableScroll.PrecomputedContentHeight = rowsH;
		_tableScroll.SyncStaticChildrenVisibility();
		_tableScroll.RefreshScrollMetrics();
		_tablePanel.Visible = true;
		// A visible panel blocks input; the hidden path above turns this off again.
		_tablePanel.BlockInput = true;

		// 悬停提示校验：悬停行已失效则关闭，单位或文案变化则刷新
		if (_hoveredTableCmdIdx >= 0)
		{
			if (_hoveredTableCmdIdx >= n || _hoveredTableCmdIdx >= _tableRowPool.Count)
			{
				_hoveredTableCmdIdx = -1;
				_hoveredTableCmdUnitNumber = 0;
				_hoveredTableCmdSig = string.Empty;
				// 仅当历史槽条也未悬停时 Hide（避免历史 hover 中误关）
				if (_hoveredCmdIdx < 0)
				{
					TooltipManager.Instance?.HideTooltip();
				}
			}
			else
			{
				TableRowSlot verifyRow = _tableRowPool[_hoveredTableCmdIdx];
				if (!verifyRow.Root.Visible || verifyRow.BoundUnit == null || !verifyRow.CmdHitBox.Visible)
				{
					_hoveredTableCmdIdx = -1;
					_hoveredTableCmdUnitNumber = 0;
					_hoveredTableCmdSig = string.Empty;
					// 仅当历史槽条也未悬停时 Hide（避免历史 hover 中误关）
					if (_hoveredCmdIdx < 0)
					{
						TooltipManager.Instance?.HideTooltip();
					}
				}
				else if (verifyRow.BoundUnit.UnitNumber != _hoveredTableCmdUnitNumber
					|| verifyRow.LastActionSig != _hoveredTableCmdSig)
				{
					// 去抖：单位切换 或 动作文案变化 才刷新；否则保持当前 tooltip
					_hoveredTableCmdUnitNumber = verifyRow.BoundUnit.UnitNumber;
					_hoveredTableCmdSig = verifyRow.LastActionSig;
					ShowTableActionTooltip(verifyRow.BoundUnit, verifyRow.CmdHitBox);
				}
			}
		}
	}

	// ---------------- 表格「上一次行为」列 ----------------

	// 上一次行为：命令图标 + 箭头 + 目标头像
	private void BindTableRowLastAction(TableRowSlot tRow, UnitEntry unit, float rowH)
	{
		// The hit box is sized and shown even when there are no records, so "--" rows still raise
		// hover events.
		const float hitBoxW = 112f;
		OfficialSkinPresets.ApplyBox(tRow.CmdHitBox, 0f, 0f, hitBoxW, rowH);
		tRow.CmdHitBox.Visible = true;

		// With no records the placeholder fills the column and the signature is cleared, so the
		// first real record forces a texture reload.
		if (!_actionRecords.TryGetValue(unit.UnitNumber, out var records) || records.Count == 0)
		{
			tRow.CmdRing.Visible = false;
			tRow.CmdIcon.Visible = false;
			tRow.Arrow.Visible = false;
			tRow.TargetRing.Visible = false;
			tRow.TargetFace.Visible = false;
			tRow.EmptyActionLabel.Visible = true;
			OfficialSkinPresets.ApplyBox(tRow.EmptyActionLabel, 0f, 0f, TableColLastActW, rowH);
			tRow.LastActionSig = string.Empty;
			return;
		}

		// Only the latest record is drawn; a TargetNumber above zero means it had a target.
		UnitActionRecord lastRecord = records[records.Count - 1];
		bool hasTarget = lastRecord.TargetNumber > 0;

		// 水平排布：[命令环] [2px] [箭头 12] [2px] [目标环]
		float fullScale = Math.Min(20f, rowH);
		float innerDim = Math.Min(16f, Math.Max(10f, fullScale - 4f));
		float innerOffset = (fullScale - innerDim) / 2f;
		const float IconX = 8f;
		float arrowX = IconX + fullScale + 2f;
		float targetX = arrowX + 12f + 2f;
		float targetYInner = (rowH - fullScale) / 2f;
		float arrowY = (rowH - 10f) / 2f;

		tRow.EmptyActionLabel.Visible = false;
		tRow.CmdRing.Visible = true;
		tRow.CmdIcon.Visible = true;
		OfficialSkinPresets.ApplyBox(tRow.CmdRing, IconX, targetYInner, fullScale, fullScale);
		OfficialSkinPresets.ApplyBox(tRow.CmdIcon, IconX + innerOffset, targetYInner + innerOffset, innerDim, innerDim);
		tRow.Arrow.Visible = hasTarget;
		tRow.TargetRing.Visible = hasTarget;
		tRow.TargetFace.Visible = hasTarget;
		if (hasTarget)
		{
			OfficialSkinPresets.ApplyBox(tRow.Arrow, arrowX, arrowY, 12f, 10f);
			if (_arrowRightTexture != null)
			{
				tRow.Arrow.SetRuntimeTexture(_arrowRightTexture, 0f);
			}
			OfficialSkinPresets.ApplyBox(tRow.TargetRing, targetX, targetYInner, fullScale, fullScale);
			OfficialSkinPresets.ApplyBox(tRow.TargetFace, targetX + innerOffset, targetYInner + innerOffset, innerDim, innerDim);
		}

		// Positions are applied every call, but textures reload only when the signature built from
		// the unit and its records changes.
		string sig = BuildActionRecordsSignature(unit, records);
		if (tRow.LastActionSig != sig)
		{
			tRow.LastActionSig = sig;
			string ringSpec = unit.IsEnemy ? _specEnemyRing : _specAllyRing;
			tRow.CmdRing.SetFrames(FramesOrEmpty(ringSpec));
			ImageTexture? iconTex = OfficialBattleAssetResolver.LoadActionCommandIcon(
				lastRecord.ActionKind, lastRecord.SkillOrItemId, lastRecord.ActionName);
			// The command icon is masked to 16px, falling back to the unmasked texture if masking
			// returns null.
			ImageTexture? iconFace = OfficialBattleAssetResolver.MakeCircularMaskTexture(iconTex, 16, 28) ?? iconTex;
			tRow.CmdIcon.SetRuntimeTexture(iconFace, 0f);
			if (hasTarget)
			{
				string targetRingSpec = lastRecord.TargetIsAlly ? _specAllyRing : _specEnemyRing;
				tRow.TargetRing.SetFrames(FramesOrEmpty(targetRingSpec));
				ImageTexture? targetTex = OfficialBattleAssetResolver.LoadUnitFace32(
					lastRecord.TargetModelKey, lastRecord.TargetName, preferNewPhoto: true);
				ImageTexture? targetFace = OfficialBattleAssetResolver.MakeCircularMaskTexture(targetTex, 16, 28) ?? targetTex;
				tRow.TargetFace.SetRuntimeTexture(targetFace, 0f);
			}
			else
			{
				// With no target, the stale target face is cleared so a later target change cannot
				// show an old image.
				tRow.TargetFace.SetRuntimeTexture(null, 0f);
			}
		}
	}

	/// <summary>把最近一条行动记录应用到指定的历史轨槽位。</summary>
	private void ApplyActionRecordToSlot(
		RowSlot slot, UnitEntry actor,
		IReadOnlyList<UnitActionRecord> records, bool playSpark)
	{
		// An empty or null list hides the wrapper and clears the signature so the next record
		// reloads textures.
		if (records == null || records.Count == 0)
		{
			slot.HistoryWrap.Visible = false;
			slot.LastActionSig = string.Empty;
			return;
		}
		UnitActionRecord last = records[records.Count - 1];
		slot.HistoryWrap.Visible = false;

		string sig = BuildActionRecordsSignature(actor, records);
		// The old signature is compared before being overwritten; sigChanged alone gates the
		// texture reloads below.
		bool sigChanged = slot.LastActionSig != sig;
		slot.LastActionSig = sig;

		bool hasTarget = last.TargetNumber > 0;
		float frameDim = _currentFrameDim;
		// cellOffset centres a HistoryCircleDim circle horizontally in the frame width.
		float cellOffset = (frameDim - HistoryCircleDim) / 2f;
		// The command icon sits at y 33. With a target, the hit box spans y 0–54 to cover the
		// target circle, the arrow and the command circle stacked vertically; otherwise it covers
		// only the command circle.
		const float IconRowY = 33f;
		OfficialSkinPresets.ApplyBox(slot.CmdRing, cellOffset, IconRowY, HistoryCircleDim, HistoryCircleDim);
		OfficialSkinPresets.ApplyBox(slot.CmdIcon, cellOffset + 2f, IconRowY + 2f, HistoryInnerDim, HistoryInnerDim);
		OfficialSkinPresets.ApplyBox(slot.CmdSpark, cellOffset, IconRowY, HistoryCircleDim, HistoryCircleDim);
		if (hasTarget)
		{
			OfficialSkinPresets.ApplyBox(slot.CmdHitBox, cellOffset, 0f, HistoryCircleDim, 54f);
		}
		else
		{
			OfficialSkinPresets.ApplyBox(slot.CmdHitBox, cellOffset, IconRowY, HistoryCircleDim, HistoryCircleDim);
		}

		slot.TargetRing.Visible = hasTarget;
		slot.TargetFace.Visible = hasTarget;
		slot.Arrow.Visible = hasTarget;
		if (hasTarget)
		{
			// The 16×10 arrow is centred in the frame at y 22, between the target circle at the
			// top and the command circle below, and uses the up-arrow texture.
			float arrowCellOffset = (frameDim - 16f) / 2f;
			const float BottomRowY = 22f;
			OfficialSkinPresets.ApplyBox(slot.TargetRing, cellOffset, 0f, HistoryCircleDim, HistoryCircleDim);
			OfficialSkinPresets.ApplyBox(slot.TargetFace, cellOffset + 2f, 2f, HistoryInnerDim, HistoryInnerDim);
			OfficialSkinPresets.ApplyBox(slot.TargetSpark, cellOffset, 0f, HistoryCircleDim, HistoryCircleDim);
			OfficialSkinPresets.ApplyBox(slot.Arrow, arrowCellOffset, BottomRowY, 16f, 10f);
			if (_arrowUpTexture != null)
			{
				slot.Arrow.SetRuntimeTexture(_arrowUpTexture, 0f);
			}
		}

		if (sigChanged)
		{
			string ringSpec = actor.IsEnemy ? _specEnemyRing : _specAllyRing;
			slot.CmdRing.SetFrames(FramesOrEmpty(ringSpec));
			ImageTexture? iconTex = OfficialBattleAssetResolver.LoadActionCommandIcon(
				last.ActionKind, last.SkillOrItemId, last.ActionName);
			ImageTexture? iconFace = OfficialBattleAssetResolver.MakeCircularMaskTexture(iconTex, 17, 28);
			slot.CmdIcon.SetRuntimeTexture(iconFace, 0f);
			if (hasTarget)
			{
				string targetRingSpec = last.TargetIsAlly ? _specAllyRing : _specEnemyRing;
				slot.TargetRing.SetFrames(FramesOrEmpty(targetRingSpec));
				ImageTexture? targetTex = OfficialBattleAssetResolver.LoadUnitFace32(
					last.TargetModelKey, last.TargetName, preferNewPhoto: true);
				ImageTexture? targetFace = OfficialBattleAssetResolver.MakeCircularMaskTexture(targetTex, 17, 28);
				slot.TargetFace.SetRuntimeTexture(targetFace, 0f);
			}
			else
			{
				slot.TargetFace.SetRuntimeTexture(null, 0f);
			}
		}
	}

	/// <summary>
	/// Each label carries the side it stands for: hover shows that side's detail anchored to the
	/// label, leaving hides it, and a click passes the side to the callback if one is set.
	/// </summary>
	private OfficialRichText CreateFormationClickableLabel(string name, int colorRgb, int side)
	{
		var lbl = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
			"res://client/scripts/ui/official_kit/OfficialRichText.tscn");
		lbl.Name = name;
		lbl.FontSize = 16;
		lbl.AutoWidth = true;
		lbl.SingleLine = true;
		lbl.DefaultColorRgb = colorRgb;
		lbl.EdgeColorRgb = 0x1A120B;
		lbl.EdgeLen = 1;
		lbl.Interactive = true;

		lbl.MouseEntered += () => ShowFormationSideDetail(side, lbl);
		lbl.MouseExited += HideFormationSideDetail;
		lbl.Clicked += () => _onFormationSideClicked?.Invoke(side);

		return lbl;
	}

	/// <summary>
	/// A blank or null name becomes "普通", which gets no level. Otherwise ("A", 5) gives "【A·Lv5】"
	/// and ("A", 25) gives "【A·Lv25+30%】".
	/// </summary>
	private static string FormatFormationSideTag(string? formationName, int level)
	{
		var name = string.IsNullOrWhiteSpace(formationName) ? "普通" : formationName.Trim();
		if (name == "普通")
			return "【普通】";
		if (level < 20)
			return "【" + name + "·Lv" + level + "】";
		return "【" + name + "·Lv" + level + "+30%】";
	}

	/// <summary>接入阵法显示数据与阵法点击回调，刷新摘要；表格显示中时随即重排。</summary>
	public void SetFormationData(FormationDisplayData data, Action<int> onSideClicked)
	{
		// The callback is stored for the clickable labels; the table is re-laid out only when
		// shown, since the footer height may change.
		_formationData = data;
		_onFormationSideClicked = onSideClicked;
		UpdateFormationSummaryText();
		if (_tableVisible)
			RefreshProgressTable();
	}

	/// <summary>按住 E 键期间显示进度表格（固定显示时不受影响）。</summary>
	public void SetProgressTableEKeyHeld(bool held)
	{
		// The table stays visible while pinned or while E is held. Refresh runs either way, so
		// releasing E runs the hidden path.
		_eKeyTableHeld = held;
		_tableVisible = _tablePinned || _eKeyTableHeld;
		RefreshProgressTable();
	}

	private void UpdateFormationSummaryText()
	{
		// Without formation data the summary is cleared.
		if (_formationData == null)
		{
			FormationSummaryText = string.Empty;
			return;
		}

		// Missing summary data gives level 0. The counter line comes from Side1 only, with a fixed
		// default when it is blank.
		int lv1 = _formationData.Summary?.Side1?.FormationLevel ?? 0;
		int lv2 = _formationData.Summary?.Side2?.FormationLevel ?? 0;
		string tag1 = FormatFormationSideTag(_formationData.Side1, lv1);
		string tag2 = FormatFormationSideTag(_formationData.Side2, lv2);

		string counterTxt = !string.IsNullOrWhiteSpace(_formationData.Summary?.Side1?.CounterText)
			? _formationData.Summary.Side1.CounterText!
			: "克制效果：无克制";

		// The result has two lines: "我方[tag] VS 对方[tag]" and the counter text.
		FormationSummaryText = $"我方{tag1} VS 对方{tag2}\n{counterTxt}";
	}
}
}
