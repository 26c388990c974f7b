// Stand-in for XTerm.Options.ThemeOptions (the terminal library is not served by any registry),
// written from its one caller, Graft.Gui's TerminalPanel: the '#RRGGBB' colours it sets.
namespace XTerm.Options;

/// <summary>The terminal's colours, each a '#RRGGBB' string.</summary>
public sealed class ThemeOptions
{
    public string? Background { get; set; }
    public string? Foreground { get; set; }
    public string? Cursor { get; set; }
    public string? CursorAccent { get; set; }
    public string? Selection { get; set; }
    public string? SelectionInactive { get; set; }
    public string? Black { get; set; }
    public string? Red { get; set; }
    public string? Green { get; set; }
    public string? Yellow { get; set; }
    public string? Blue { get; set; }
    public string? Magenta { get; set; }
    public string? Cyan { get; set; }
    public string? White { get; set; }
    public string? BrightBlack { get; set; }
    public string? BrightRed { get; set; }
    public string? BrightGreen { get; set; }
    public string? BrightYellow { get; set; }
    public string? BrightBlue { get; set; }
    public string? BrightMagenta { get; set; }
    public string? BrightCyan { get; set; }
    public string? BrightWhite { get; set; }
}
