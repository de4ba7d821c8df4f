/*
 * Applies school gauge and QTE prompt timeline ops by passing each payload to the shared
 * _schoolQteState, rendering whatever entry or prompt it returns and then resyncing the
 * persistence flag. The state decides application, deduplication and whether to render; these
 * methods act on its result and log it. Legacy resource ops with a hud_widget go into the same
 * gauge state unless the widget parses to Generic. _qteStartedOpTick holds the op tick of the
 * shown prompt and is cleared at session start and on cancel.
 */
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Timeline;

/// <summary>
/// 拆分 partial：学派量表与 QTE 提示视觉（school_gauge / qte_prompt）。
/// </summary>
public partial class TimelinePlayer
{
    /// <summary>School gauge / QTE state exposed for tests / debug overlay.</summary>
    public SchoolQteSpeedupState SchoolQteState => _schoolQteState;

    /// <summary>School gauge / QTE persistent-visual flag.</summary>
    public bool HasSchoolQtePersistent => _schoolQteHasPersistent;

    /// <summary>Reset timeline-time bookkeeping at the start of a timeline session.</summary>
    public void BeginSchoolQteTimelineSession()
    {
        // Cleared together with the state, so a prompt tick from an earlier session does not carry
        // over.
        _qteStartedOpTick = null;
        _schoolQteState.BeginTimelineSession();
    }

    /// <summary>
    /// Routes a legacy resource op carrying a <c>hud_widget</c> to the school gauge path.
    /// Returns true when the op was consumed there.
    /// </summary>
    public bool TryHandleLegacyResourceOp(TimelineOp op)
    {
        string widget = TryReadSchoolQteString(op, "hud_widget");
        if (string.IsNullOrEmpty(widget))
        {
            return false;
        }

        // Only the widget is used to pick the mode. A Generic widget returns false, reporting the
        // op as not consumed.
        SchoolGaugeMode mode = SchoolQteSpeedupState.ParseGaugeMode(null, null, widget);
        if (mode == SchoolGaugeMode.Generic)
        {
            return false;
        }

        int unitId = TryReadSchoolQteInt(op, "unit") ?? 0;
        int value = TryReadSchoolQteInt(op, "value") ?? 0;
        // max_value is preferred, with total as the fallback. An op with only total=10 uses 10,
        // and one with neither uses 0.
        int total = TryReadSchoolQteInt(op, "max_value") ?? TryReadSchoolQteInt(op, "total") ?? 0;
        string assetId = TryReadSchoolQteString(op, "resource_id");
        SchoolGaugeUpdateResult legacyResult = _schoolQteState.ApplyLegacyResourceGauge(unitId, widget, value, total, op.T, assetId);
        // An op the state rejects is reported as not consumed, so nothing is rendered or logged.
        if (!legacyResult.Applied)
        {
            return false;
        }

        if (legacyResult.ShouldRender && legacyResult.Entry is not null)
        {
            RenderSchoolGauge(legacyResult.Entry, legacyResult.UseImmediateVisual, legacyResult.PlayAnimatedCue);
        }

        SyncSchoolQtePersistenceFlag();
        GameLog.I(
            $"[Timeline.PAN11_LEGACY_RESOURCE] t={op.T} unit={unitId} widget='{widget}' val={value} " +
            $"dedup={legacyResult.Deduplicated} render={legacyResult.ShouldRender} anim={legacyResult.PlayAnimatedCue}");
        return true;
    }

    public void ApplySchoolGaugeOp(TimelineOp op)
    {
        SchoolGaugeOpPayload payload = op.ReadPayload<SchoolGaugeOpPayload>();
        // Ops for unit 0 are dropped before the state is touched.
        if (payload.Unit == 0)
        {
            return;
        }

        SchoolGaugeUpdateResult gaugeResult = _schoolQteState.ApplySchoolGaugeOp(payload, op.T);
        if (!gaugeResult.Applied || gaugeResult.Entry is null)
        {
            return;
        }

        if (gaugeResult.ShouldRender)
        {
            RenderSchoolGauge(gaugeResult.Entry, gaugeResult.UseImmediateVisual, gaugeResult.PlayAnimatedCue);
        }

        SyncSchoolQtePersistenceFlag();
        GameLog.I(
            $"[Timeline.PAN11_SCHOOL_GAUGE] t={op.T} unit={payload.Unit} mode={gaugeResult.Entry.Mode} "
            + $"school='{gaugeResult.Entry.SchoolKey}' val={gaugeResult.Entry.Value}/{gaugeResult.Entry.MaxValue} "
            + $"vis={gaugeResult.Entry.Visible} dedup={gaugeResult.Deduplicated} imm={gaugeResult.UseImmediateVisual}");
    }

    public void ApplyQtePromptOp(TimelineOp op)
    {
        QtePromptOpPayload payload = op.ReadPayload<QtePromptOpPayload>();
        // A zero or negative window is skipped only for non-cancel ops, so cancels still reach the
        // state.
        if (!payload.Cancel && IsExplicitZeroOrNegativeQteWindow(op))
        {
            GameLog.I($"[Timeline.PAN11_QTE_PROMPT] t={op.T} op=skip_zero_window prompt_id='{payload.PromptId}' unit={payload.Unit}");
            return;
        }
        QteUpdateResult qteResult = _schoolQteState.ApplyQtePromptOp(payload);
        // A stale cancel leaves the current prompt and its visual untouched.
        if (qteResult.IgnoredStaleCancel)
        {
            GameLog.I($"[Timeline.PAN11_QTE_PROMPT] t={op.T} op=ignore_stale_cancel prompt_id='{payload.PromptId}'");
            return;
        }

        if (qteResult.Cancelled)
        {
            _qteStartedOpTick = null;
            HideAndFreeQteVisual();
            SyncSchoolQtePersistenceFlag();
            GameLog.I(
                $"[Timeline.PAN11_QTE_PROMPT] t={op.T} op=cancel prompt_id='{qteResult.RemovedPrompt?.PromptId}'");
            return;
        }

        if (!qteResult.Accepted || qteResult.ActivePrompt is null)
        {
            return;
        }

        // The start tick is recorded only while playing; a prompt shown outside playback stores
        // null.
        _qteStartedOpTick = IsPlaying ? op.T : null;
        RenderQteVisual(qteResult.ActivePrompt);
        SyncSchoolQtePersistenceFlag();
        GameLog.I(
            $"[Timeline.PAN11_QTE_PROMPT] t={op.T} op=show prompt_id='{qteResult.ActivePrompt.PromptId}' " +
            $"unit={qteResult.ActivePrompt.Unit} dur={qteResult.ActivePrompt.TotalDurationSeconds:F2}s replaced={qteResult.ReplacedSameId}");
    }
}
