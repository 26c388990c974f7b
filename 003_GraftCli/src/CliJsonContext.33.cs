/*
 * Declares a System.Text.Json source-generated serializer context for the command-line report
 * types, so their JSON metadata is produced at compile time instead of through reflection. Each
 * root type that is serialized through this context needs its own JsonSerializable attribute, or
 * the context has no type info for it.
 */
using Graft.Application.Reports;
using System.Text.Json.Serialization;

namespace Graft.Cli;

// The generator fills in this empty partial class. The camel-case policy turns a property such as
// BranchName into "branchName" in every registered type's output.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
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
[JsonSerializable(typeof(ErrorReport))]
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
}
