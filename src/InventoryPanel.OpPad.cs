/*
 * Small helper objects that hold captured state for inventory panel event callbacks.
 * RiderStoneOpScope pairs a character id with a stone slot and redraws the owner's grid after a
 * rider-stone remove or inlay call. WornSlotVisual drives hover highlight, tooltip and click
 * forwarding for one worn-equipment slot laid out from JSON. EquipSlotHandlers maps left and right
 * clicks on an equip slot either to the pickup controller or to an unequip through the panel's
 * view model.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class InventoryPanel
{
    private sealed partial class RiderStoneOpScope
    {
        internal long charId;
        internal InventoryPanel owner;
        internal Lordemex.SharedLogic.Network.Dto.Save.InventorySlotDto stoneSlot;

        /// <summary>
        /// The grid is redrawn only after the network call completes. An exception from the call
        /// skips the redraw.
        /// </summary>
        internal async Task RemoveRiderStoneAndRefresh()
        {
            await MountNetClient.RemoveRiderStoneAsync(charId);
            owner.PopulateItemGrid();
        }

        /// <summary>
        /// stoneSlot must be set before this is called, because its Uid identifies the stone to
        /// inlay.
        /// </summary>
        internal async Task InlayRiderStoneAndRefresh()
        {
            await MountNetClient.InlayRiderStoneAsync(charId, stoneSlot.Uid);
            owner.PopulateItemGrid();
        }
    }

    private sealed class WornSlotVisual
    {
        /// <summary>
        /// Each key maps to a two-integer array that LayoutVec turns into a position.
        /// </summary>
        public JsonElement layout;

        public bool hasWorn;

        public JsonElement? wjCap;

        public TextureRect img;

        public CanvasItemMaterial additive;

        public TextureRect glow;

        public int part;

        public string nmCap;

        public JsonElement? worn;

        public bool explicitBound;

        public Control btn;

        public Action<InputEvent, int, JsonElement?> input;

        /// <summary>
        /// A value such as [10, 20] becomes Vec(10, 20). A missing key or a shorter array throws
        /// from JsonElement.
        /// </summary>
        internal Vector2 LayoutVec(string key)
        {
            JsonElement jsonElement = layout.GetProperty(key);
            return OfficialSkinPresets.Vec(jsonElement[0].GetInt32(), jsonElement[1].GetInt32());
        }

        internal void OnHoverEnter()
        {
            // Empty slots and slots without a capture element get no glow or tooltip.
            if (!hasWorn || !wjCap.HasValue)
                return;
            JsonElement value = wjCap.Value;
            img.Material = additive;
            glow.Visible = true;
            GameLog.D($"[NativeYupo] hover part={part} worn={hasWorn} image={img.Position} highlight={glow.Position}");
            string text = ItemInstanceTooltip.Build(value, nmCap);
            var (bound, locked) = ItemInstanceTooltip.ResolveLockFlags(value);
            // The bound badge shows when either the item's own flags or explicitBound say so.
            TooltipManager.Instance?.Show(ItemTooltipFactory.ItemContent(nmCap, text, null, ItemBadgeKit.ResolveQuality(worn), null, 0L, false, bound || explicitBound, locked), btn.GetGlobalRect());
        }

        /// <summary>
        /// Resets unconditionally, which does nothing harmful when OnHoverEnter returned early.
        /// </summary>
        internal void OnHoverExit()
        {
            img.Material = null;
            glow.Visible = false;
            TooltipManager.Instance?.HideTooltip();
        }

        internal void OnGuiInput(InputEvent e)
        {
            // Any pressed mouse button is forwarded with this slot's part and worn item. Accepting
            // the event keeps it from reaching other controls.
            if (e is InputEventMouseButton { Pressed: true })
            {
                input(e, part, worn);
                btn.AcceptEvent();
            }
        }
    }

    private sealed class EquipSlotHandlers
    {
        public string partName;

        public OfficialItemSlot slot;

        public int part;

        public bool hasWorn;

        public string wornName;

        public ClientStore store;

        public InventoryPanel owner;

        internal object BuildEmptyTooltip()
        {
            return ItemTooltipFactory.Info(partName, "(未穿戴)");
        }

        /// <summary>
        /// Left click drops an active pickup onto this part, or otherwise picks up the worn item.
        /// Right click cancels an active pickup, or otherwise unequips the worn item.
        /// </summary>
        internal void OnSlotInput(InputEvent e)
        {
            if (e is not InputEventMouseButton { Pressed: true } inputEventMouseButton)
            {
                return;
            }
            slot.AcceptEvent();
            EquipPickupController instance = EquipPickupController.Instance;
            if (inputEventMouseButton.ButtonIndex == MouseButton.Left)
            {
                if (instance != null && instance.Active)
                {
                    instance.OnTargetWornSlot(part);
                }
                else if (hasWorn && instance != null)
                {
                    instance.PickWorn(part, wornName);
                }
                return;
            }
            if (inputEventMouseButton.ButtonIndex != MouseButton.Right)
            {
                return;
            }
            if (instance != null && instance.Active)
            {
                instance.Cancel();
                return;
            }
            if (!hasWorn)
            {
                return;
            }
            var characters = store?.Characters;
            // The first stored character serves as the leader. With no characters, id stays 0 and
            // nothing is unequipped.
            long id = characters != null && characters.Count > 0 ? store.Characters[0].Id : 0L;
            if (id > 0)
            {
                GameLog.D($"[InventoryPanel] 右击卸下 · part={part}({partName}) · leader={id} · 沿 VM.TryUnequip");
                var (ok, message) = owner._vm.TryUnequip(part);
                // A failure without a message produces no feedback.
                if (!ok && !string.IsNullOrEmpty(message))
                {
                    Feedback.Emit(FeedbackEvent.Fail, "行囊", message, null);
                }
            }
        }
    }
}
