/*
 * Carries out pull-request work for the modules against the hosting provider of whichever
 * repository is open at the moment of each call. Every public operation starts with ConnectAsync,
 * which reads the current session through the supplied delegate and asks RepositoryHosting for a
 * connection. A missing session or a connection that is not ready skips the provider entirely and
 * comes back as an answer carrying a message. Opening a pull request also pushes the work tree and
 * finds the target branch by running git through the process runner. Provider failures are
 * returned as the answer's message rather than thrown.
 */
using Graft.Application.Hosting;
using Graft.Application.Repositories;
using Graft.Core.Git;
using Graft.Gui.Localization;
using Graft.Gui.ViewModels;
using Graft.Hosting;
using Graft.Hosting.Providers;
using Graft.Sdk;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.Modules;

/// <summary>
/// Gui's <see cref="IGraftHosting"/>, held by none of the services beside it -
/// those are scoped to a repository, and the module surface is registered once.
/// </summary>
public sealed class GraftHosting : IGraftHosting
{
    /// <summary>
    /// Invoked on each call, so every operation acts on the session current at that moment; null
    /// means no repository is open.
    /// </summary>
    private readonly Func<RepositorySession?> _session;
    private readonly RepositoryHosting _hosting;
    private readonly GitProcessRunner _runner;
    private readonly GitBranchOperations _branches;

    public GraftHosting(Func<RepositorySession?> session, RepositoryHosting hosting, GitProcessRunner runner, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(hosting);
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        _session = session;
        _hosting = hosting;
        _runner = runner;
        // Built here over the same runner, with a logger of its own from the factory.
        _branches = new GitBranchOperations(runner, loggerFactory.CreateLogger<GitBranchOperations>());
    }

    public async Task<HostingAnswer<PullRequestLink>> OpenPullRequestAsync(string workTreePath, string branch, string title, string body, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(workTreePath);
        ArgumentException.ThrowIfNullOrEmpty(branch);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(body);

        var (connection, problem) = await ConnectAsync(cancellationToken);

        // The session is read a second time here. If it became null after ConnectAsync succeeded,
        // problem is null, which is why the fallback message is applied.
        if (connection is null || _session() is not { } session)
        {
            return new(null, problem ?? Localizer.Current["Hosting.NoRemote"]);
        }

        // The push runs before the target branch is looked up, so a failed lookup still leaves the
        // branch pushed.
        GitOperationResult pushed = await _branches.PushAsync(workTreePath, cancellationToken);

        if (!pushed.Succeeded)
        {
            return new(null, pushed.Message ?? pushed.Status.ToString());
        }

        // The target is resolved from the session's work tree root, not from workTreePath, so the
        // main checkout's origin/HEAD or current branch decides it.
        string? target = await MainBranchAsync(session.Location.WorkTreeRoot, cancellationToken);

        if (target is null)
        {
            return new(null, Localizer.Current["Hosting.NoMainBranch"]);
        }

        HostingResult<PullRequestInfo> created = await connection.Provider.CreatePullRequestAsync(
            connection.Token, connection.Remote,
            new CreatePullRequestRequest(title, body, branch, target, Draft: false),
            cancellationToken);

        // Success needs both IsSuccess and a non-null value; anything else returns the provider's
        // failure message.
        return created.IsSuccess && created.Value is { } pullRequest
            ? new(new(pullRequest.Number, pullRequest.Url))
            : new(null, created.Failure.Message);
    }

    public async Task<HostingAnswer<PullRequestStatus>> GetPullRequestAsync(long number, CancellationToken cancellationToken)
    {
        var (connection, problem) = await ConnectAsync(cancellationToken);

        if (connection is null)
        {
            return new(null, problem!);
        }

        HostingResult<PullRequestInfo> fetched = await connection.Provider.GetPullRequestAsync(connection.Token, connection.Remote, number, cancellationToken);

        if (!fetched.IsSuccess || fetched.Value is not { } info)
        {
            return new(null, fetched.Failure.Message);
        }

        // The checks are a second call; if they are unavailable the status
        // still says how the pull request itself got on, which is the part that
        // decides what there is to do next.
        HostingResult<ChecksSummary> checksResult = await connection.Provider.GetChecksAsync(connection.Token, connection.Remote, info, cancellationToken);
        // A failed checks call or one with no value becomes ChecksSummary.None, and the status is
        // still returned.
        ChecksSummary checks = checksResult.IsSuccess && checksResult.Value is { } summary ? summary : ChecksSummary.None;

        // Any state other than Merged or Closed is reported as Open.
        PullRequestPhase phase = info.State switch
        {
            PullRequestState.Merged => PullRequestPhase.Merged,
            PullRequestState.Closed => PullRequestPhase.Closed,
            _ => PullRequestPhase.Open,
        };

        return new(new(info.Number, info.Url, phase, checks.Passed, checks.Failed, checks.Running));
    }

    public async Task<HostingAnswer<bool>> RerunChecksAsync(long number, CancellationToken cancellationToken)
    {
        var (connection, problem) = await ConnectAsync(cancellationToken);

        if (connection is null)
        {
            return new(false, problem!);
        }

        // A pull request names its head branch but not the run; the listing
        // says which run last ran that head.
        HostingResult<PullRequestInfo> fetched = await connection.Provider.GetPullRequestAsync(connection.Token, connection.Remote, number, cancellationToken);

        if (!fetched.IsSuccess || fetched.Value is not { } info)
        {
            return new(false, fetched.Failure.Message);
        }

        // Runs are looked up by the pull request's source branch and head commit.
        HostingResult<IReadOnlyList<PipelineRunInfo>> listed = await connection.Provider.ListPipelineRunsAsync(
            connection.Token, connection.Remote, info.SourceBranch, info.HeadSha, cancellationToken);

        if (!listed.IsSuccess || listed.Value is not { Count: > 0 } runs)
        {
            return new(false, listed.Failure?.Message ?? Localizer.Current["Hosting.NoRuns"]);
        }

        // Prefer the runs that failed ("re-run failed jobs"); if none has
        // failed, fall back to the newest run as-is.
        var failed = runs.Where(r => r.Status is PipelineStatus.Failed or PipelineStatus.Canceled).ToList();
        // Example: runs [A succeeded, B failed, C canceled] give targets B and C with failedOnly
        // true; if all of them succeeded, only A is re-run, with failedOnly false.
        IEnumerable<PipelineRunInfo> targets = failed.Count > 0 ? failed : [runs[0]];

        foreach (PipelineRunInfo run in targets)
        {
            // failedOnly is true only when re-running failed runs; the fallback re-runs the newest
            // run in full.
            HostingResult<bool> rerun = await connection.Provider.RerunAsync(connection.Token, connection.Remote, run, failedOnly: failed.Count > 0, cancellationToken);

            // Stops at the first failed re-run and answers false; any runs re-run before it are
            // not undone.
            if (!rerun.IsSuccess)
            {
                return new(false, rerun.Failure.Message);
            }
        }

        return new(true);
    }

    public async Task<HostingAnswer<bool>> MergePullRequestAsync(long number, CancellationToken cancellationToken)
    {
        var (connection, problem) = await ConnectAsync(cancellationToken);

        if (connection is null)
        {
            return new(false, problem!);
        }

        HostingResult<bool> merged = await connection.Provider.MergePullRequestAsync(connection.Token, connection.Remote, number, cancellationToken);

        return merged.IsSuccess ? new(true) : new(false, merged.Failure.Message);
    }

    /// <summary>
    /// Yields either a ready connection with no problem, or no connection together with the message
    /// that explains why.
    /// </summary>
    private async Task<(HostingConnection?, string?)> ConnectAsync(CancellationToken cancellationToken)
    {
        RepositorySession? session = _session();

        if (session is null)
        {
            return (null, Localizer.Current["Hosting.NoRemote"]);
        }

        HostingConnection connection = await _hosting.ConnectAsync(session, cancellationToken);

        return connection.IsReady ? (connection, null) : (null, HostingSectionState.Explain(connection));
    }

    /// <summary>
    /// What the work is proposed against: the branch <c>origin/HEAD</c> names,
    /// and otherwise the branch the checkout is on - which for work that started
    /// in the main checkout is the main branch itself.
    /// </summary>
    private async Task<string?> MainBranchAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        // The -q flag makes a missing origin/HEAD fail quietly, which ReadAsync turns into null.
        string? symbolic = await ReadAsync(repositoryPath, ["symbolic-ref", "--short", "-q", "refs/remotes/origin/HEAD"], cancellationToken);

        if (symbolic is not null)
        {
            // Example: "origin/main" has its separator at 6 and yields "main". With no slash, or
            // one at position 0, the lookup falls through to HEAD.
            int separator = symbolic.IndexOf('/', StringComparison.Ordinal);

            if (separator > 0)
            {
                return symbolic[(separator + 1)..];
            }
        }

        // The checkout's own branch. A detached HEAD makes symbolic-ref fail, giving null, which
        // the caller reports as having no main branch.
        return await ReadAsync(repositoryPath, ["symbolic-ref", "--short", "-q", "HEAD"], cancellationToken);
    }

    private async Task<string?> ReadAsync(string repositoryPath, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        GitResult result = await _runner.RunAsync(new() { Arguments = arguments, WorkingDirectory = repositoryPath, IsBackgroundRead = true }, cancellationToken);

        // A failed command and empty output both collapse to null, so callers only have to test
        // for null.
        string text = result.Succeeded ? result.StandardOutputText.Trim() : string.Empty;

        return text.Length == 0 ? null : text;
    }
}
