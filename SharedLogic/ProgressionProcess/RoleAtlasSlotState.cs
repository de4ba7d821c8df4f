namespace Lordemex.SharedLogic.ProgressionProcess;

public class RoleAtlasSlotState
{
}
