namespace Lordemex.SharedLogic.Presentation;

public class Pan12SkillSkinIndex
{
}
