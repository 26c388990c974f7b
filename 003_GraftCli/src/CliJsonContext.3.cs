/*
 * Declares a compile-time System.Text.Json serialization context for the CLI's report types and
 * ValueDto, so the source generator emits their metadata instead of the serializer reflecting over
 * them at runtime. Property names are written in camelCase.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Graft.Application.Reports;

namespace Graft.Cli;

// Each JsonSerializable attribute asks the generator for metadata on one type. A new report type
// needs its own entry here, or in another part of this partial class; otherwise this context has
// no metadata for it. The class is partial and has no body because the generator supplies its
// members.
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
internal sealed partial class CliJsonContext : JsonSerializerContext;
