/*
 * Carries one parsed feature command in an init-only record; list members start empty and switches
 * false, so a member left unset reads as empty or off, not null.
 */
using System.Collections.Generic;

using Graft.Core.Git.Staging;

namespace Graft.Cli;

/// <summary>
/// The parsed action, operands and switches of <c>graft feature …</c>.
/// </summary>
internal sealed record FeatureArguments
{
    /// <summary>
    /// Stays null unless set, as do PlanFile and Onto.
    /// </summary>
    public string? Action { get; init; }

    public IReadOnlyList<string> Operands { get; init; } = [];

    public IReadOnlyList<GitPatchSelection> Selections { get; init; } = [];

    public bool Staged { get; init; }

    public bool Confirmed { get; init; }

    public bool Init { get; init; }

    public bool Recursive { get; init; }

    public string? PlanFile { get; init; }

    public string? Onto { get; init; }

    public bool Autostash { get; init; }
}
