/*
 * A quest objective view that carries only its id, empty by default.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

public class QuestObjectiveViewDto
{
    public string Id { get; set; } = "";
}
