using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Timeline;

/// <summary>
/// PAN-11 拆分 partial：学派量表与 QTE 提示视觉（school_gauge / qte_prompt）。
/// </summary>
public partial class TimelinePlayer
{
    /// <summary>PAN-11 snapshot state exposed for tests / debug overlay.</summary>
    public Pan11SchoolQteSpeedupState Pan11State => _pan11State;

    /// <summary>PAN-11 persistent-visual flag.</summary>
    public bool HasPan11Persistent => _pan11HasPersistent;

    /// <summary>Reset timeline-time bookkeeping at the start of a timeline session.</summary>
    public void BeginPan11TimelineSession()
    {
        // Both the QTE start tick and the state's session bookkeeping reset together, so timings
        // from an earlier session do not carry over.
        _pan11QteStartedOpTick = null;
        _pan11State.BeginTimelineSession();
    }

    /// <summary>
    /// PAN-11: routes a legacy resource op carrying a <c>hud_widget</c> to the school gauge path.
    /// Returns true when the op was consumed there.
    /// </summary>
    public bool TryHandlePan11LegacyResourceOp(TimelineOp op)
    {
        string widget = TryReadPan11String(op, "hud_widget");
        // Without a hud_widget the op is not consumed, and the caller handles it as a normal
        // resource op.
        if (string.IsNullOrEmpty(widget))
        {
            return false;
        }

        Pan11SchoolGaugeMode mode = Pan11SchoolQteSpeedupState.ParseGaugeMode(null, null, widget);
        // Generic-mode widgets are left to the caller. Only school modes are consumed here.
        if (mode == Pan11SchoolGaugeMode.Generic)
        {
            return false;
        }

        int unitId = TryReadPan11Int(op, "unit") ?? 0;
        int value = TryReadPan11Int(op, "value") ?? 0;
        // max_value is preferred, then total, then 0.
        int total = TryReadPan11Int(op, "max_value") ?? TryReadPan11Int(op, "total") ?? 0;
        string assetId = TryReadPan11String(op, "resource_id");
        Pan11SchoolGaugeUpdateResult legacyResult = _pan11State.ApplyLegacyResourceGauge(unitId, widget, value, total, op.T, assetId);
        // When the state rejects the update, the op is reported as not consumed so the caller's
        // path runs.
        if (!legacyResult.Applied)
        {
            return false;
        }

        if (legacyResult.ShouldRender && legacyResult.Entry is not null)
        {
            RenderPan11SchoolGauge(legacyResult.Entry, legacyResult.UseImmediateVisual, legacyResult.PlayAnimatedCue);
        }

        // Synced even when rendering was skipped, for example on a deduplicated update, because
        // the state may still have changed.
        SyncPan11PersistenceFlag();
        GameLog.I(
            $"[Timeline.PAN11_LEGACY_RESOURCE] t={op.T} unit={unitId} widget='{widget}' val={value} " +
            $"dedup={legacyResult.Deduplicated} render={legacyResult.ShouldRender} anim={legacyResult.PlayAnimatedCue}");
        return true;
    }

    public void ApplySchoolGaugeOp(TimelineOp op)
    {
        SchoolGaugeOpPayload payload = op.ReadPayload<SchoolGaugeOpPayload>();
        // Unit 0 means no target, and the op is ignored before touching state.
        if (payload.Unit == 0)
        {
            return;
        }

        Pan11SchoolGaugeUpdateResult gaugeResult = _pan11State.ApplySchoolGaugeOp(payload, op.T);
        if (!gaugeResult.Applied || gaugeResult.Entry is null)
        {
            return;
        }

        if (gaugeResult.ShouldRender)
        {
            RenderPan11SchoolGauge(gaugeResult.Entry, gaugeResult.UseImmediateVisual, gaugeResult.PlayAnimatedCue);
        }

        SyncPan11PersistenceFlag();
        GameLog.I(
            $"[Timeline.PAN11_SCHOOL_GAUGE] t={op.T} unit={payload.Unit} mode={gaugeResult.Entry.Mode} "
            + $"school='{gaugeResult.Entry.SchoolKey}' val={gaugeResult.Entry.Value}/{gaugeResult.Entry.MaxValue} "
            + $"vis={gaugeResult.Entry.Visible} dedup={gaugeResult.Deduplicated} imm={gaugeResult.UseImmediateVisual}");
    }

    public void ApplyQtePromptOp(TimelineOp op)
    {
        QtePromptOpPayload payload = op.ReadPayload<QtePromptOpPayload>();
        // An explicit zero or negative window is skipped before state changes, so it neither shows
        // nor replaces a prompt. Cancels bypass this check.
        if (!payload.Cancel && IsExplicitZeroOrNegativeQteWindow(op))
        {
            GameLog.I($"[Timeline.PAN11_QTE_PROMPT] t={op.T} op=skip_zero_window prompt_id='{payload.PromptId}' unit={payload.Unit}");
            return;
        }
        Pan11QteUpdateResult qteResult = _pan11State.ApplyQtePromptOp(payload);
        // A cancel for a prompt that is no longer active leaves the current prompt and its visual
        // in place.
        if (qteResult.IgnoredStaleCancel)
        {
            GameLog.I($"[Timeline.PAN11_QTE_PROMPT] t={op.T} op=ignore_stale_cancel prompt_id='{payload.PromptId}'");
            return;
        }

        if (qteResult.Cancelled)
        {
            _pan11QteStartedOpTick = null;
            HideAndFreePan11QteVisual();
            SyncPan11PersistenceFlag();
            GameLog.I(
                $"[Timeline.PAN11_QTE_PROMPT] t={op.T} op=cancel prompt_id='{qteResult.RemovedPrompt?.PromptId}'");
            return;
        }

        if (!qteResult.Accepted || qteResult.ActivePrompt is null)
        {
            return;
        }

        // The start tick is recorded only during playback. When not playing it stays null.
        _pan11QteStartedOpTick = IsPlaying ? op.T : null;
        RenderPan11QteVisual(qteResult.ActivePrompt);
        SyncPan11PersistenceFlag();
        GameLog.I(
            $"[Timeline.PAN11_QTE_PROMPT] t={op.T} op=show prompt_id='{qteResult.ActivePrompt.PromptId}' " +
            $"unit={qteResult.ActivePrompt.Unit} dur={qteResult.ActivePrompt.TotalDurationSeconds:F2}s replaced={qteResult.ReplacedSameId}");
    }
}
