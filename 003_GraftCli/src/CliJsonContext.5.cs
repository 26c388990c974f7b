using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Graft.Application.Reports;

namespace Graft.Cli;

/// <summary>
/// Source-generated JSON metadata for every CLI report document, written with
/// camel-case property names. No type is reached through the reflection-based
/// <see cref="JsonSerializerOptions"/> path, which the Native AOT trimmer rejects.
///
/// MAINTENANCE: add a <see cref="JsonSerializableAttribute"/> line below whenever a new
/// CLI command emits a new report/DTO type; a missing type will not fail at compile
/// time on CoreCLR — it only fails under Native AOT.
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
