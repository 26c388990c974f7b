/*
 * Declares an enum with three named values for a parser's origin.
 */
namespace Graft.Core.Formats.Plugins;

public enum ParserOrigin
{
    BuiltIn,
    Official,
    Custom
}
