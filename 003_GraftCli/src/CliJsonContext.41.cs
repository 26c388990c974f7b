/*
 * Declares a compile-time System.Text.Json serializer context for the CLI's report types, so that
 * output can be written as JSON without runtime reflection. Each type listed in a JsonSerializable
 * attribute gets generated type metadata, reachable through the context's Default instance, for
 * example a StatusReport property. Types reachable from a listed type's properties get metadata as
 * well. A type with neither kind of metadata is not known to this context, so serializing it
 * through the context fails. A new report type therefore needs its own attribute line here before
 * it can be serialized this way.
 */
using System.Text.Json.Serialization;
using Graft.Application.Reports;

namespace Graft.Cli;

// The camelCase policy applies to every type this context generates, so a property named
// BranchName is written as "branchName". Any JSON consumer relies on that casing, so changing the
// policy renames every key in every report. The class is partial because the source generator
// emits its other half.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
// Status / branches / locks ------------------------------------------------
[JsonSerializable(typeof(StatusReport))]
[JsonSerializable(typeof(BranchesReport))]
[JsonSerializable(typeof(LocksReport))]
// Read-only inspection ------------------------------------------------------
[JsonSerializable(typeof(DiffReport))]
[JsonSerializable(typeof(ConflictsReport))]
[JsonSerializable(typeof(ShowReport))]
[JsonSerializable(typeof(MergeReport))]
// Single-instance report ----------------------------------------------------
[JsonSerializable(typeof(VersionReport))]
[JsonSerializable(typeof(CloneReport))]
[JsonSerializable(typeof(GitInstancesReport))]
// Accounts ------------------------------------------------------------------
[JsonSerializable(typeof(AccountListReport))]
[JsonSerializable(typeof(AccountReport))]
[JsonSerializable(typeof(AccountTestReport))]
// Mutating commands ---------------------------------------------------------
[JsonSerializable(typeof(OperationReport))]
[JsonSerializable(typeof(StashListReport))]
[JsonSerializable(typeof(StashShowReport))]
[JsonSerializable(typeof(TagListReport))]
// Provenance ----------------------------------------------------------------
[JsonSerializable(typeof(ReflogReport))]
[JsonSerializable(typeof(BlameReport))]
[JsonSerializable(typeof(LogReport))]
// Undo ----------------------------------------------------------------------
[JsonSerializable(typeof(UndoReport))]
// Standalone error document -------------------------------------------------
[JsonSerializable(typeof(ErrorReport))]
// Generic feature-operation shell -------------------------------------------
[JsonSerializable(typeof(FeatureOperationReport))]
// Commit graph + history rewriting ------------------------------------------
[JsonSerializable(typeof(RebasePlanReport))]
[JsonSerializable(typeof(RebaseReport))]
[JsonSerializable(typeof(BisectReport))]
// Submodules ----------------------------------------------------------------
[JsonSerializable(typeof(SubmodulesReport))]
// Patch-source analysis -----------------------------------------------------
[JsonSerializable(typeof(PatchSourceReport))]
// The verb-centric porcelain reports (commit/branch/switch/sync) ------------
[JsonSerializable(typeof(CommitReport))]
[JsonSerializable(typeof(BranchReport))]
[JsonSerializable(typeof(SwitchReport))]
[JsonSerializable(typeof(SyncReport))]
[JsonSerializable(typeof(ValueDto))]
internal sealed partial class CliJsonContext : JsonSerializerContext;
