using Graft.Core.Git;
using Graft.Core.Merge;

namespace Graft.Application.Reports;

/// <summary>
/// The report documents for the Git discovery and for the structured diff.
/// </summary>
public sealed record GitInstanceDto(string Path, string Origin, string? Version, string Status, bool MeetsMinimum, string Message);

/// <summary>The Git instances the host can see.</summary>
public sealed record GitInstancesReport(int SchemaVersion, string Command, string MinimumVersion,
    IReadOnlyList<GitInstanceDto> Instances)
{
    /// <summary>Builds the report from discovery results.</summary>
    public static GitInstancesReport Create(IReadOnlyList<GitInstance> instances)
        => new(ReportSchema.Version, "git-instances", GitRequirements.MinimumVersion.ToString(),
            [.. instances.Select(i => new GitInstanceDto(
                i.Path, EnumNames.Of(i.Origin), i.Version?.ToString(),
                EnumNames.Of(i.Installation.Status), i.MeetsMinimum, i.Installation.Message))]);
}

/// <summary>One hunk of a structured diff.</summary>
public sealed record HunkDto(int OldStart, int OldCount, int NewStart, int NewCount, string Section,
    IReadOnlyList<HunkLineDto> Lines);

/// <summary>One line of a hunk.</summary>
public sealed record HunkLineDto(string Kind, string Text, int? OldLine, int? NewLine);
