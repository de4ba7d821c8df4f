/*
 * Shows a dialogue choice prompt and waits asynchronously for the player to pick an option. It
 * first fills the speaker and body text and shows companion banter or an interject. It then parses
 * the "options" JSON array into clickable rows, each with a hidden selection background, a bullet
 * and coloured text, plus a glow strip for options unlocked by an interject. Hover and activation
 * handlers update the shared _hovered and _selected fields and complete the _pick task source with
 * the option id. The method awaits that task, records the pick and hides the choice UI.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay;

public partial class ContentDialogueBar : Node
{
    /// <summary>
    /// Resolves to the id of the chosen option. "options" and "cancel_policy" are read with the
    /// indexer rather than TryGetValue, so item.Params must contain both keys.
    /// </summary>
    private async Task<string> PresentChoiceAsync(bool inBattleScoped, string runId, PresentItemDto item)
    {
        _inBattleScoped = inBattleScoped;
        StopVoiceOver();
        NotifyHardStopSkip("choice");
        // Existing panel contents survive only when the same non-empty run id continues. For
        // example, "r1" followed by "r1" keeps the text, while "r1" followed by "r2", or any empty
        // runId, clears the body, speaker, portrait and dual-stage state.
        if (!(_runId == runId && !string.IsNullOrEmpty(runId)))
        {
            _dualStage.Reset();
            _bodyText = "";
            _text.SetText("");
            _speakerText = "";
            _name.SetContent("");
            _name.Visible = false;
            if (_portrait != null)
                _portrait.Visible = false;
        }

        _runId = runId;
        _style = "window";
        _position = "bottom";
        _typeCooldown = 0f;
        _typeHanziCount = 0;
        _plainRevealText = "";
        bool hasInterject;
        string interject;
        // An explicit "speaker" takes priority over "speaker_source". If neither is given, the
        // speaker from a continued run stays, because _speakerText is only reset in the block
        // above.
        if (item.Params.TryGetValue("speaker", out var speaker) && !string.IsNullOrWhiteSpace(speaker))
        {
            _speakerText = NameOf(speaker);
            _name.SetContent(_speakerText);
            _name.Visible = _speakerText.Length > 0;
        }
        else if (item.Params.TryGetValue("speaker_source", out var speakerSource) && string.Equals(speakerSource?.Trim(), "player", StringComparison.OrdinalIgnoreCase))
        {
            _speakerText = ResolvePlayerDisplayName();
            _name.SetContent(_speakerText);
            _name.Visible = _speakerText.Length > 0;
        }

        // With no usable "text" param, the body keeps whatever the reset step left: the previous
        // run's text or an empty string.
        if (item.Params.TryGetValue("text", out var body) && !string.IsNullOrWhiteSpace(body))
        {
            _bodyText = StripPosTags(body);
            _text.SetText(_bodyText);
        }

        _text.SetRevealChars(-1);
        if (item.CompanionBanter is { Count: > 0 })
            ShowCompanionBanters(item.CompanionBanter);
        hasInterject = item.Params.TryGetValue("companion_interject", out interject) && !string.IsNullOrWhiteSpace(interject);
        if (hasInterject)
            PresentEmbeddedCompanionInterject(item, interject);
        // Read after banter and the interject are shown, so a dual stage they switch on counts as
        // active here.
        bool dualActive = _dualStage.IsActive;
        if (dualActive)
        {
            if (_portrait != null)
                _portrait.Visible = false;
            _dualStage.Activate();
        }
        else
        {
            _dualStage.HideVisuals();
        }

        ClearChoiceRows();
        _choiceEmojiSec = EmojiFrameSeconds(item);
        _optionIds.Clear();
        _optionDisplayLabels.Clear();
        // Every list filled in the loop grows once per option, so index rowIdx addresses the same
        // option in _optionIds, _optionRows, _optionTexts and the other lists.
        string json = item.Params["options"];
        using JsonDocument jsonDocument = JsonDocument.Parse(json);
        int rowCounter = 0;
        using (JsonElement.ArrayEnumerator arrayEnumerator = jsonDocument.RootElement.EnumerateArray().GetEnumerator())
        {
            while (arrayEnumerator.MoveNext())
            {
                JsonElement current = arrayEnumerator.Current;
                // rowIdx is a fresh local in each iteration, so each row's handlers capture their
                // own index rather than the shared counter.
                int rowIdx = rowCounter++;
                // GetProperty throws if "id" or "text" is missing. A JSON null falls back to
                // "opt_N" for the id, and to the id for the text.
                string optionId = current.GetProperty("id").GetString() ?? $"opt_{rowIdx}";
                string raw = current.GetProperty("text").GetString() ?? optionId;
                bool isSpecialBreakthrough = ContentDialogueDualStage.LooksLikeSpecialBreakthroughOption(optionId, raw);
                bool explicitUnlocked = _dualStage.IsOptionUnlockedByInterject(optionId, raw, out var companionCheckProfile);
                // A row counts as a quest highlight when its text carries one of these markers, or
                // when an interject has unlocked it.
                bool quest = raw.StartsWith("($1)", StringComparison.Ordinal) || raw.StartsWith("[\u4efb\u52a1]", StringComparison.Ordinal) || raw.Contains("\u3010\u4efb\u52a1\u3011", StringComparison.Ordinal) || explicitUnlocked;
                // Removes a "($X)" prefix only when exactly one character sits between "($" and
                // ")". "($1) Go" becomes "Go", while "($12) Go" stays whole because raw[3] is '2'.
                string unprefixed = (raw.StartsWith("($", StringComparison.Ordinal) && raw.Length > 4 && raw[3] == ')') ? raw.Substring(4, raw.Length - 4).TrimStart() : raw;
                string label = StripPosTags(unprefixed);
                // The coloured tag is prepended to the display text only. _optionDisplayLabels
                // receives the plain label without it.
                string displayText = (explicitUnlocked ? (OfficialSkinPresets.WrapColor(companionCheckProfile?.CheckColorRgb ?? OptionQuestGoldRgb, "[\u501f\u52bf\u5df2\u7834\u5c40]", "#D") + " " + label) : label);
                _optionIds.Add(optionId);
                _optionDisplayLabels.Add(label);
                OfficialButton row = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", "ChoiceRow" + rowIdx);
                row.FramePaths = Array.Empty<string>();
                row.CheckMode = 0;
                row.CaptionText = "";
                if (explicitUnlocked)
                {
                    OfficialNineSlice unlockGlow = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "UnlockGlow" + rowIdx);
                    unlockGlow.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
                    unlockGlow.StretchFlag = 1;
                    unlockGlow.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
                    unlockGlow.AlphaByte = 220;
                    unlockGlow.MouseFilter = Control.MouseFilterEnum.Ignore;
                    OfficialSkinPresets.ApplyBox(unlockGlow, 0f, 2f + 24f, TextWidth, 2f);
                    row.AddChild(unlockGlow);
                    unlockGlow.RefreshVisual();
                }

                OfficialNineSlice bg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "SelectBg" + rowIdx);
                bg.FramePaths = OfficialSkinPresets.Frames(DialogueOptionSelectAsset);
                bg.StretchFlag = 3;
                bg.PatchMargins = DialogueOptionSelectPatch;
                bg.TileCenter = false;
                bg.MouseFilter = Control.MouseFilterEnum.Ignore;
                // The selection background starts hidden. It is kept in _optionSelectBgs so
                // selection styling can reach it later.
                bg.Visible = false;
                if (explicitUnlocked && companionCheckProfile != null)
                {
                    bg.TintRgb = companionCheckProfile.CheckColorRgb;
                }

                OfficialSkinPresets.ApplyBox(bg, 0f, 0f, MathF.Min(TextWidth, 480f), 28f);
                row.AddChild(bg);
                bg.RefreshVisual();
                OfficialNineSlice bullet = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "Bullet" + rowIdx);
                bullet.FramePaths = OfficialSkinPresets.Frames(DialogueOptionBulletAsset);
                bullet.StretchFlag = 0;
                bullet.TileCenter = false;
                bullet.MouseFilter = Control.MouseFilterEnum.Ignore;
                OfficialSkinPresets.ApplyBox(bullet, 8f, 5f, 20f, 17f);
                row.AddChild(bullet);
                bullet.RefreshVisual();
                // Colour priority is: unlocked (profile colour, else quest gold), then quest gold,
                // then the fixed special-breakthrough colour, otherwise the normal red.
                int baseColorRgb = (explicitUnlocked ? (companionCheckProfile?.CheckColorRgb ?? OptionQuestGoldRgb) : (quest ? OptionQuestGoldRgb : (isSpecialBreakthrough ? 9077884 : OptionNormalRedRgb)));
                RichTextDisplay txt = new RichTextDisplay
                {
                    Name = $"ChoiceText{rowIdx}"
                };
                txt.SetFontSize(16);
                txt.SetDefaultColor(OfficialKitAssets.Rgb(baseColorRgb));
                txt.EmojiFrameSeconds = _choiceEmojiSec;
                txt.SetInteractive(false);
                txt.SetText(displayText);
                row.AddChild(txt);
                row.MouseEntered +=  delegate
                {
                    _hovered = rowIdx;
                    ApplyChoiceSelection();
                };
                // Hover is cleared only if this row is still the hovered one, so a late exit event
                // cannot erase another row's newer hover.
                row.MouseExited +=  delegate
                {
                    if (_hovered == rowIdx)
                        _hovered = -1;
                    ApplyChoiceSelection();
                };
                row.Activated +=  delegate
                {
                    _selected = rowIdx;
                    // _pick may already be null after the await finishes, and TrySetResult ignores
                    // repeat activations, so extra clicks have no effect.
                    _pick?.TrySetResult(_optionIds[rowIdx]);
                };
                _choices.ContentRoot.AddChild(row);
                _optionRows.Add(row);
                _optionSelectBgs.Add(bg);
                _optionTexts.Add(txt);
                _optionHighlights.Add(quest);
                _optionUnlocked.Add(explicitUnlocked);
                _optionBaseColorRgbs.Add(baseColorRgb);
            }
        }

        // Preselects the first interject-unlocked option, or nothing when no option is unlocked.
        int index = _optionUnlocked.FindIndex((bool u) => u);
        _selected = ((index >= 0) ? index : (-1));
        _hovered = -1;
        _selectionChanged = _selected >= 0 && _optionRows.Count > 0;
        ApplyChoiceSelection();
        _choices.Visible = true;
        _cancelPolicy = item.Params["cancel_policy"];
        ConfigureChoiceTimeout(item);
        HideRedAnnotation();
        // _pick is assigned before Show so the row handlers can complete it.
        // RunContinuationsAsynchronously keeps the rest of this method from running inline inside
        // the click handler.
        TaskCompletionSource<string> taskCompletionSource = (_pick = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously));
        Show();
        LayoutChoiceTimeoutBar();
        if (dualActive)
            _dualStage.Layout(_windowBoxRect, UIManager.GAME_W, UIManager.GAME_H);
        GameLog.D("[ContentMessage] choice run=" + runId + " options=" + _optionIds.Count + " cancel=" + _cancelPolicy + $" timeoutSec={_choiceTimeoutTotal:F1} style={_choiceTimeoutStyle} dual={dualActive}");
        string result;
        try
        {
            result = await taskCompletionSource.Task;
        }
        finally
        {
            // Clears _pick only if a newer prompt has not already replaced it with its own task
            // source.
            if (_pick == taskCompletionSource)
                _pick = null;
        }
        // These cleanup steps run only when the task yields a result; a faulted or cancelled task
        // leaves this method through the finally block alone.
        RecordChoicePickedToBacklog(result);
        HideChoiceTimeoutBar();
        _choices.Visible = false;
        _choiceBar.Visible = false;
        return result;
    }
}
