using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Graft.Application.Reports;

namespace Graft.Cli;

/// <summary>
/// AOT-safe source-generated metadata for the report DTOs the CLI serializes
/// (<c>--json</c> output). Replaces runtime reflection-based System.Text.Json
/// metadata so a Native AOT build can serialize without
/// <c>JsonSerializerIsReflectionEnabledByDefault</c>.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Graft.Application.Reports.StatusReport))]
[JsonSerializable(typeof(Graft.Application.Reports.BranchesReport))]
[JsonSerializable(typeof(Graft.Application.Reports.LocksReport))]
[JsonSerializable(typeof(Graft.Application.Reports.DiffReport))]
[JsonSerializable(typeof(Graft.Application.Reports.ConflictsReport))]
[JsonSerializable(typeof(Graft.Application.Reports.ShowReport))]
[JsonSerializable(typeof(Graft.Application.Reports.MergeReport))]
[JsonSerializable(typeof(Graft.Application.Reports.VersionReport))]
[JsonSerializable(typeof(Graft.Application.Reports.CloneReport))]
[JsonSerializable(typeof(Graft.Application.Reports.GitInstancesReport))]
[JsonSerializable(typeof(AccountListReport))]
[JsonSerializable(typeof(AccountReport))]
[JsonSerializable(typeof(AccountTestReport))]
[JsonSerializable(typeof(Graft.Application.Reports.OperationReport))]
[JsonSerializable(typeof(Graft.Application.Reports.StashListReport))]
[JsonSerializable(typeof(Graft.Application.Reports.StashShowReport))]
[JsonSerializable(typeof(Graft.Application.Reports.TagListReport))]
[JsonSerializable(typeof(Graft.Application.Reports.ReflogReport))]
[JsonSerializable(typeof(Graft.Application.Reports.BlameReport))]
[JsonSerializable(typeof(Graft.Application.Reports.LogReport))]
[JsonSerializable(typeof(Graft.Application.Reports.UndoReport))]
[JsonSerializable(typeof(Graft.Application.Reports.ErrorReport))]
[JsonSerializable(typeof(Graft.Application.Reports.FeatureOperationReport))]
[JsonSerializable(typeof(Graft.Application.Reports.RebasePlanReport))]
[JsonSerializable(typeof(Graft.Application.Reports.RebaseReport))]
[JsonSerializable(typeof(Graft.Application.Reports.BisectReport))]
[JsonSerializable(typeof(Graft.Application.Reports.SubmodulesReport))]
[JsonSerializable(typeof(Graft.Application.Reports.PatchSourceReport))]
[JsonSerializable(typeof(Graft.Application.Reports.CommitReport))]
[JsonSerializable(typeof(Graft.Application.Reports.BranchReport))]
[JsonSerializable(typeof(Graft.Application.Reports.SwitchReport))]
[JsonSerializable(typeof(Graft.Application.Reports.SyncReport))]
[JsonSerializable(typeof(Graft.Application.Reports.ValueDto))]
internal sealed partial class CliJsonContext : JsonSerializerContext {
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

    // Returns the same compact instance on every call, so its options are built only once. For
    // example, a report with property BranchName serializes to a single line that starts
    // {"branchName":...
    public static CliJsonContext Output {
        get {
            return _output;
        }
    }

    // Returns the shared indented instance. It writes "\n" between lines on every platform, so the
    // same report produces the same text on Windows and on Unix.
    public static CliJsonContext Pretty {
        get {
            return _pretty;
        }
    }
}
