using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Graft.Application.Reports;

namespace Graft.Cli;

/// <summary>
/// Source-generated JSON serializer context for the <c>graft --format json</c> output paths. Property names are
/// camelCase. Two option-bound instances are kept: a compact one and an indented one that writes <c>\n</c> line
/// endings. Both use relaxed escaping, so the output is meant for a terminal or a pipe and not for embedding in HTML.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(StatusReport))]
[JsonSerializable(typeof(BranchesReport))]
[JsonSerializable(typeof(LocksReport))]
[JsonSerializable(typeof(DiffReport))]
[JsonSerializable(typeof(ConflictsReport))]
[JsonSerializable(typeof(ShowReport))]
[JsonSerializable(typeof(MergeReport))]
[JsonSerializable(typeof(VersionReport))]
[JsonSerializable(typeof(CloneReport))]
[JsonSerializable(typeof(GitInstancesReport))]
[JsonSerializable(typeof(AccountListReport))]
[JsonSerializable(typeof(AccountReport))]
[JsonSerializable(typeof(AccountTestReport))]
[JsonSerializable(typeof(OperationReport))]
[JsonSerializable(typeof(StashListReport))]
[JsonSerializable(typeof(StashShowReport))]
[JsonSerializable(typeof(TagListReport))]
[JsonSerializable(typeof(ReflogReport))]
[JsonSerializable(typeof(BlameReport))]
[JsonSerializable(typeof(LogReport))]
[JsonSerializable(typeof(UndoReport))]
[JsonSerializable(typeof(Graft.Application.Reports.ErrorReport))]
[JsonSerializable(typeof(FeatureOperationReport))]
[JsonSerializable(typeof(RebasePlanReport))]
[JsonSerializable(typeof(RebaseReport))]
[JsonSerializable(typeof(BisectReport))]
[JsonSerializable(typeof(SubmodulesReport))]
[JsonSerializable(typeof(PatchSourceReport))]
[JsonSerializable(typeof(CommitReport))]
[JsonSerializable(typeof(BranchReport))]
[JsonSerializable(typeof(SwitchReport))]
[JsonSerializable(typeof(SyncReport))]
[JsonSerializable(typeof(ValueDto))]
internal sealed partial class CliJsonContext : JsonSerializerContext
{
    /// <summary>Compact output: camelCase names, relaxed escaping, no indentation.</summary>
    private static readonly CliJsonContext _output = new(new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    });

    /// <summary>Indented output: camelCase names, relaxed escaping, <c>\n</c> line endings on every platform.</summary>
    private static readonly CliJsonContext _pretty = new(new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
        NewLine = "\n",
    });
}
