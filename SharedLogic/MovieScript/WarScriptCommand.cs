namespace Lordemex.SharedLogic.MovieScript;

public class WarScriptCommand
{
}
