/*
 * Declares compile-time JSON serialization metadata for the command-line tool's report objects, so
 * they can be written as JSON without reflection-based type discovery at run time. The
 * System.Text.Json source generator fills in this partial class with metadata for each type named
 * in a JsonSerializable attribute, and for the types those reports reference. A report type that
 * is neither listed nor reachable from a listed type gets no metadata here, so a new report needs
 * its own attribute line.
 */
using System.Text.Json.Serialization;

namespace Graft.Cli;

// Camel case applies to every generated type in this context, so a property named BranchName is
// written as "branchName". Renaming a C# property therefore changes the JSON key consumers see.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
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
internal sealed partial class CliJsonContext : JsonSerializerContext;
