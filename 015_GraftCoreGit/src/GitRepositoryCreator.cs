/*
 * Creates a Git repository in a target directory by validating the path as for a clone and then
 * running git init through the process runner. The command runs from the temporary folder, since
 * the target may not exist yet. A rejected path and a finished run are each logged once through
 * LogCreated before the result is returned.
 */
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

// git init through the process runner.
public sealed partial class GitRepositoryCreator
{
    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitRepositoryCreator> _logger;

    public GitRepositoryCreator(GitProcessRunner runner, ILogger<GitRepositoryCreator> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    public async Task<GitOperationResult> CreateAsync(string targetDirectory, CancellationToken cancellationToken)
    {
        // The target is validated as for a clone.
        var target = GitCloner.ValidateTarget(targetDirectory);
        if (!target.IsValid)
        {
            // The raw input is logged, as an empty string when null, because no validated full
            // path exists.
            LogCreated(targetDirectory ?? string.Empty, GitOperationStatus.InvalidPath);
            return new(GitOperationStatus.InvalidPath, target.Error);
        }

        // "--" keeps the path from being read as an option; Git creates the
        // folder itself.
        var result = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["init", "--", target.FullPath],
            WorkingDirectory = System.IO.Path.GetTempPath(),
        }, cancellationToken).ConfigureAwait(false);

        // Success maps to the shared GitOperationResult.Success, and any failure carries Git's
        // standard error as its details.
        var outcome = result.Succeeded
            ? GitOperationResult.Success
            : new GitOperationResult(GitOperationStatus.Failed, Graft.Core.Text.Texts.Get("Git.RepositoryCreator.52"),
                result.StandardError);
        LogCreated(target.FullPath, outcome.Status);
        return outcome;
    }

    [LoggerMessage(EventId = 1960, EventName = "Git.RepositoryCreated", Level = LogLevel.Information,
        Message = "git init of {Path}: {Status}")]
    private partial void LogCreated(string path, GitOperationStatus status);
}
