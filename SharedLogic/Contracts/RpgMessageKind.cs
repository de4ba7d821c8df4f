/*
 * Three message severities for RPG messages, Info through Error.
 */
namespace Lordemex.Contracts;

public enum RpgMessageKind
{
    Info,
    Warning,
    Error,
}
