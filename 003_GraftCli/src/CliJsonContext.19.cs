/*
 * Provides compile-time System.Text.Json serialization metadata for the report objects the
 * command-line tool writes as JSON, so they serialize without runtime reflection. The class is
 * partial and empty because the source generator fills in its members from the attributes below.
 */
using System.Text.Json.Serialization;

namespace Graft.Cli;

// The camel-case policy applies to every type listed, so a property named BranchName is written as
// "branchName". Each listed type gets its own generated type-info property on this context, and
// types reached through a listed type's properties are included too. A new report type must be
// added to this list, or this context will have no generated metadata for it.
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
internal sealed partial class CliJsonContext : JsonSerializerContext
{
}
