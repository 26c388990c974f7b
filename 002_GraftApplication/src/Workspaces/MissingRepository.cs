namespace Graft.Application.Workspaces;

// A saved repository location that is not a repository on disk.
public sealed record MissingRepository(string Path, string Error);
