namespace Graft.Sdk.Ui;

using System;
using Avalonia.Controls;

/// <summary>
/// An additional group returned by the <c>git.sections</c> contribution point,
/// rendered after the built-in Staged / Changes / Untracked / Conflicted sections
/// and before each repository's stash group (appended to
/// <see cref="ChangesSections.ReplaceSections"/> in contributed order, built-ins
/// first). Owned vocabulary but advisory: the compiled core cannot price it (its
/// decode admits only this nominal record), and a bad value cannot license
/// anything, since the produced section merely rides the replacement list, bound
/// to the view already on screen.
/// </summary>
/// <param name="Id">An identifier stable across refreshes, which is what lets a
/// collapsed state survive one.</param>
/// <param name="Title">What the group is called.</param>
/// <param name="CreateView">Where the group's files go.</param>
/// <param name="ToolTip">What the header button reads on hover; <c>null</c> shows
/// the title.</param>
/// <param name="BeforeBuiltIn">Whether the group sorts above the built-in groups
/// rather than below; several groups sharing a setting keep their contributed order
/// (stably).</param>
public sealed record SectionContribution(
	string Id,
	Func<string> Title,
	Func<Control> CreateView,
	Func<string>? ToolTip = null,
	bool BeforeBuiltIn = false);
