using System.Text.Json;
using System.Text.Json.Serialization;
using Graft.Application.Reports;

namespace Graft.Cli;

// Source-generated serializer context. The `graft` CLI is a Native AOT
// executable, so the runtime's reflection-based JsonSerializer.Serialize
// is unavailable — every report type the CLI emits with `--json` must
// be registered here so the generator pre-emits metadata + serialization
// code at build time.
//
// The CamelCase naming policy matches the legacy reflection-based
// `JsonSerializerOptions { PropertyNamingPolicy = CamelCase }` setting;
// switching to source generation preserves that wire shape so consumers
// reading the JSON output don't see breaking changes.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(StatusReport))]
// Account reports (`graft account list --json` — Task #61)
[JsonSerializable(typeof(AccountReport))]
[JsonSerializable(typeof(AccountListReport))]
// `graft account auth test --json` (Task #61 follow-up)
[JsonSerializable(typeof(AccountTestReport))]
[JsonSerializable(typeof(BranchesReport))]
[JsonSerializable(typeof(LocksReport))]
[JsonSerializable(typeof(DiffReport))]
[JsonSerializable(typeof(ConflictsReport))]
[JsonSerializable(typeof(ShowReport))]
[JsonSerializable(typeof(MergeReport))]
[JsonSerializable(typeof(VersionReport))]
[JsonSerializable(typeof(CloneReport))]
[JsonSerializable(typeof(GitInstancesReport))]
[JsonSerializable(typeof(OperationReport))]
[JsonSerializable(typeof(StashListReport))]
[JsonSerializable(typeof(StashShowReport))]
[JsonSerializable(typeof(TagListReport))]
[JsonSerializable(typeof(ReflogReport))]
[JsonSerializable(typeof(BlameReport))]
[JsonSerializable(typeof(LogReport))]
[JsonSerializable(typeof(UndoReport))]
[JsonSerializable(typeof(ErrorReport))]
// Feature DAG operations (graft feature start/finish/park/resume/status)
[JsonSerializable(typeof(FeatureOperationReport))]
[JsonSerializable(typeof(PatchSourceReport))]
[JsonSerializable(typeof(CommitReport))]
[JsonSerializable(typeof(BranchReport))]
// Per-artifact-command Tier-0 wrappers + new composer DTOs (Phase 1).
[JsonSerializable(typeof(SwitchReport))]
[JsonSerializable(typeof(SyncReport))]
// `graft config get`/`--value-json`.
[JsonSerializable(typeof(ValueDto))]
// `graft rebase plan/start/continue/abort` and `graft bisect <op>`
// (machine JSON for agents/editor plugins; needs AOT-safe serialization).
[JsonSerializable(typeof(RebasePlanReport))]
[JsonSerializable(typeof(RebaseReport))]
[JsonSerializable(typeof(BisectReport))]
// `graft submodule <init|update|status>` (machine JSON for agents/editor
// plugins; needs AOT-safe serialization).
[JsonSerializable(typeof(SubmodulesReport))]
internal sealed partial class CliJsonContext : JsonSerializerContext;
