/*
 * Builds a centered modal for one pet codex entry, with a portrait near the top and a scrollable
 * rich label below it. Entries in the other-model category show only their category. All other
 * entries show a star rating from AttrTotal, a species suffix when AttrSpecies is positive, and
 * the required battle level. The scroll metrics are refreshed last, after the label is set to fit
 * its text.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Net;
using DORSAREN;

// Another version of the pet codex detail: it needs OfficialModalHelper.BuildCenteredModal, OfficialScroll,
// BaseModelData, UIColors and PetCodexEntry.AttrSpecies/AttrTotal, which exist nowhere (no species data in the codex);
// ShowPetDetail opens OpenPetCodexDetailAsync (EncyclopediaPanel.GrantsAndPetDetail.cs). Kept out of the build (see README).
public partial class EncyclopediaPanel : BasePanel
{
    private async System.Threading.Tasks.Task ShowPetDetailAsync(PetCodexEntry e)
    {
        float w = 360f, h = 420f;
        var modal = OfficialModalHelper.BuildCenteredModal(
            null, "PetDetail", w, h, $"【{e.Name}】详情", () => { });
        var root = modal.ShellRoot;

        var big = OfficialAvatarLoader.BuildPetPortraitControl(e.Model ?? e.Name, 110, mutated: false);
        // (w - 110) / 2 centers the 110-pixel portrait: with w = 360 it sits at x = 125, y = 54.
        big.Position = new Vector2((w - 110) / 2f, 54);
        root.AddChild(big);

        var info = OfficialSkinPresets.InstantiateKit<OfficialScroll>(OfficialSkinPresets.OFFICIAL_SCROLL_SCENE, "PetInfoScroll");
        info.ShowHorizontalScrollbar = false;
        info.ShowVerticalScrollbar = true;
        info.ScrollSpeed = 58;
        // The box keeps an 18-pixel margin on both sides and starts at y = 170, just under the
        // portrait (54 + 110 = 164). With h = 420 it is 324 wide and 206 tall.
        OfficialSkinPresets.ApplyBox(info, 18f, 170f, w - 36f, h - 214f);
        root.AddChild(info);

        bool isOtherInfo = PetCodexSource.IsOtherModelCategory(e.Category);
        string subtitleLine;
        if (isOtherInfo)
        {
            subtitleLine = "类别：其他模型（仅图鉴预览）";
        }
        else
        {
            // A species of 0 or less adds no suffix, so the line ends after the rating.
            string speciesLabel = e.AttrSpecies > 0 ? $"  ·  {BaseModelData.SpeciesName(e.AttrSpecies)}族" : "";
            subtitleLine = $"评级：{BaseModelData.StarRating(e.AttrTotal)}{speciesLabel}";
        }
        var infoText = string.Join("\n", new[]
        {
            $"名称：{e.DisplayName}",
            subtitleLine,
            isOtherInfo
                ? $"类别：{e.Category}"
                : $"参战等级：{e.ReqLevel}",
        });
        var label = OfficialModalHelper.CreateRichLabel(
            info.ContentRoot,
            "PetInfoLabel",
            0f,
            0f,
            info.ContentWidth,
            0f,
            infoText,
            32,
            0,
            true,
            UIColors.Gold);
        label.WrapMode = TextServer.AutowrapMode.WordSmart;
        label.FitContent = true;
        label.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        // Runs after the label is set to fit its content, so the scroll measures the final text
        // size.
        info.RefreshScrollMetrics();
    }
}
