// Stand-in for XTerm.Options.TerminalOptions (the terminal library is not served by any registry),
// written from its one caller, Graft.Gui's TerminalPanel: only the theme is set.
namespace XTerm.Options;

/// <summary>The terminal's settings: here only its colours.</summary>
public sealed class TerminalOptions
{
    public ThemeOptions? Theme { get; set; }
}
