/*
 * State and change kinds for a pull request and its files.
 */
namespace Graft.Hosting.Providers;

public enum PullRequestState
{
    Open,
    Merged,
    Closed,
}

public enum PullRequestFileChange
{
    Modified,
    Added,
    Removed,
    Renamed,
}
