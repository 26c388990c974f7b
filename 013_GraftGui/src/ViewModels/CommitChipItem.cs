namespace Graft.Gui.ViewModels;

/// <summary>One row of the commit chip.</summary>
public sealed record CommitChipItem(string Text, bool IsAccent);
