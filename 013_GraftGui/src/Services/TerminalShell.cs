namespace Graft.Gui.Services;

/// <summary>The shell the terminal panel and the agents run: its program and its arguments.</summary>
public sealed record TerminalShell(string Executable, IReadOnlyList<string> Arguments);
