namespace Graft.Gui.ViewModels;

/// <summary>A language for the picker: its code and its name in itself.</summary>
public sealed record LanguageItem(string Code, string Name);
