using Graft.Core.Formats.Plugins;
using Graft.Sdk;

namespace Graft.Application.Modules;

/// <summary>One module as the host sees it: its declared identity plus the folder it lives in.</summary>
public sealed record ModuleInfo(
    string Id,
    string Name,
    ParserOrigin Origin,
    string Folder,
    bool IsEnabled,
    IReadOnlyList<ModuleFormatInfo> Formats,
    IReadOnlyList<string> Themes,
    IReadOnlyList<string>? Locales = null,
    string? Version = null,
    string? Author = null,
    string? Description = null,
    string? Problem = null,
    bool IsInDataFolder = false,
    bool HasCode = false)
{
    /// <summary>Every extension the module claims, deduplicated in first-seen order.</summary>
    public IReadOnlyList<string> Extensions =>
        [.. Formats.SelectMany(f => f.Extensions).Distinct(StringComparer.OrdinalIgnoreCase)];
}
