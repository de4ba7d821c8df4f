/*
 * Returns a dialogue node's state: Success and Closed flags with an optional Message, the node's
 * id, name, text and model view and bindings, its options, and optional wallet and inventory
 * updates. RefreshPets is a plain flag. RequiresRewardChoice goes with a quest name and a list of
 * reward choice options.
 */
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Quest;

namespace Lordemex.SharedLogic.Network.Dto.Dialogue;

/// <summary>对话节点视图（open / choose 的回包）。</summary>
public class DialogueShowDto
{
    public bool Success { get; set; }
    public bool Closed { get; set; }
    public string? Message { get; set; }
    public string? NodeId { get; set; }
    public string? Name { get; set; }
    public string? Text { get; set; }
    public string? Model { get; set; }
    public ModelEntityViewDto? ModelView { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
    public List<DialogueOptionDto>? Options { get; set; }
    public WalletDto? Wallet { get; set; }
    public InventoryDto? Inventory { get; set; }
    public bool RefreshPets { get; set; }
    public bool RequiresRewardChoice { get; set; }
    public string? RewardChoiceQuestName { get; set; }
    public List<QuestRewardChoiceOptionDto>? RewardChoices { get; set; }
}
