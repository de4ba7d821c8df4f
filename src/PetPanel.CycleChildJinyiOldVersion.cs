using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using GodotFileAccess = Godot.FileAccess;

// First-commit version of CycleChildJinyiAsync of PetPanel.CosmeticDialogs.cs: it stops at the ends of the jinyi list and reads
// OfficialSummonCosmetics.ChildShapeIdSpace and ChildJinyiEntry.UnlockStage, which exist nowhere. The kept method is
// PetPanel.CycleAndRelease.cs's CycleChildJinyiAsync, which wraps around. Kept out of the build (see README).
public partial class PetPanel : DataBoundPanel, IPanelView<PetPanelViewModel>
{
    // Moves a child pet's jinyi forward/backward one form.
    private async Task CycleChildJinyiAsync(int step)
    {
        // Pets with no child cosmetic entry, or with an empty jinyi list, cannot be cycled.
        if (string.IsNullOrEmpty(_cosmeticBaseKey)
            || !OfficialSummonCosmetics.TryGetChild(_cosmeticBaseKey, out var ce)
            || ce.Jinyi.Length == 0) return;
        int cur = _modelPreview?.ChildJinyiShapeId ?? _currentPet?.ChildJinyiShapeId ?? 0;
        int idx = -1;
        for (int i = 0; i < ce.Jinyi.Length; i++)
            if (ce.Jinyi[i].Shape == cur) { idx = i; break; }
        const int Join = OfficialSummonCosmetics.ChildShapeIdSpace;
        int next;
        if (idx >= 0)
        {
            // The step is clamped to the ends of the list. At the first or last entry nextIdx
            // equals idx, next stays cur, and the check below returns without applying anything.
            int nextIdx = Mathf.Clamp(idx + step, 0, ce.Jinyi.Length - 1);
            // The next value comes from the clamped index times ChildShapeIdSpace, not from the
            // entry's Shape. For example, idx 0 and step +1 give 2 * Join.
            next = nextIdx == idx ? cur : (nextIdx + 1) * Join;
        }
        else
        {
            // The current shape is not in the list, which includes 0 (the base form). Stepping
            // forward gives the first entry's shape plus one, times Join, if its UnlockStage is 1
            // or less, and 0 otherwise. Stepping back always gives 2 * Join.
            next = step > 0
                ? (ce.Jinyi[0].UnlockStage <= 1 ? (ce.Jinyi[0].Shape + 1) * Join : 0)
                : 2 * Join;
        }
        // This skips a redundant apply, and the server call that comes with it, when the cycle
        // would land on the current shape.
        if (next == cur) return;
        await ApplyChildJinyiSelectionAsync(next);
    }
}
