namespace Graft.Application.Reports;

/// <summary>
/// One submodule registration: its clean path and the descriptive metadata
/// (name, url, tracked branch or pinned commit, status and description).
/// </summary>
public sealed record SubmoduleDto(
    string Path,
    string Name,
    string Url,
    string Branch,
    string Commit,
    string Status,
    string Describe)
{
}
