using Avalonia;
using Avalonia.Media;

namespace Graft.Gui.Syntax;

/// <summary>Language tokens produced by <see cref="SyntaxHighlighter"/> (for tests and debugging).</summary>
public enum SyntaxLanguage
{
    /// <summary>
    /// None means no colouring applies; every other value names a tokeniser.
    /// </summary>
    None,
    CLike,
    Ini,
    Json,
    Xml,
    Python,
    Shell,
    Yaml,
    Markdown,
}

/// <summary>Semantic token kinds produced by <see cref="SyntaxHighlighter"/>.</summary>
public enum SyntaxTokenKind
{
    /// <summary>
    /// Plain is the fallback for any text not matched to another kind.
    /// </summary>
    Plain,
    Keyword,
    Type,
    Quoted,
    Number,
    Comment,
    Preprocessor,
    Section,
    Key,
    Attribute,
}

/// <summary>A coloured span of one line: <paramref name="Length"/> characters from <paramref name="Start"/>.</summary>
public readonly record struct SyntaxToken(int Start, int Length, SyntaxTokenKind Kind);
