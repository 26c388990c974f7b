namespace Graft.Application.Modules;

/// <summary>
/// The outcome of <see cref="ModuleAdder.Add"/>.
/// </summary>
/// <param name="Status">Whether the manifest was added, and if not, which check refused it.</param>
/// <param name="Detail">Why, when <paramref name="Status"/> isn't <see cref="ModuleAddStatus.Succeeded"/> — a name, path, or reason to show verbatim.</param>
/// <param name="Module">Set only when <paramref name="Status"/> is <see cref="ModuleAddStatus.Succeeded"/>.</param>
public sealed record ModuleAddResult(ModuleAddStatus Status, string? Detail = null, ModuleInfo? Module = null);
