namespace Lordemex.SharedLogic.MovieScript;

public class WarScriptMagicVictim
{
}
