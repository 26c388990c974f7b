/*
 * Declares a System.Text.Json source-generation context. At build time, the source generator emits
 * serialization metadata for each report type listed below and for the types reachable through
 * their properties, so these reports can be written as JSON without runtime reflection. Callers
 * serialize through the context's generated type-info properties. A type that is neither listed
 * nor reachable has no metadata here, and serializing it through this context fails instead of
 * falling back to reflection.
 */
using System.Text.Json.Serialization;

namespace Graft.Cli;

// The camel-case policy renames every serialized property of every listed type. For example, a
// property named ErrorCode is written as "errorCode" and PatchSource as "patchSource". JSON
// consumers therefore depend on this setting, and changing it renames every key in the output.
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
