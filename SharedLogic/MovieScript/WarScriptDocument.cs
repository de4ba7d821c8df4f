namespace Lordemex.SharedLogic.MovieScript;

public class WarScriptDocument
{
}
