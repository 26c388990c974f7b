namespace Graft.Core.Git;

// The remote names of one repository, cached between reads until invalidated.
public sealed class GitRemoteList
{
    private readonly GitProcessRunner _runner;
    private readonly string _repositoryPath;

    // The cached read is shared between callers, so its cancellation must not
    // cancel the other's.
    private readonly System.Threading.Lock _gate = new();
    private Task<IReadOnlyList<string>>? _read;
    private int _version;
    private int _readVersion = -1;

    public GitRemoteList(GitProcessRunner runner, string repositoryPath)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        _runner = runner;
        _repositoryPath = repositoryPath;
    }

    public Task<IReadOnlyList<string>> GetAsync(CancellationToken cancellationToken)
    {
        Task<IReadOnlyList<string>> read;
        lock (_gate)
        {
            // A faulted or canceled read is never reused, so one failure does not stick; a version
            // bump since the read also forces a fresh one.
            if (_read is null || _readVersion != _version || _read.IsFaulted || _read.IsCanceled)
            {
                // CancellationToken.None keeps one caller's cancellation from ending the read the
                // others share.
                _read = GitRepositoryProbe.ListRemotesAsync(_runner, _repositoryPath, CancellationToken.None);
                _readVersion = _version;
            }
            read = _read;
        }
        // Each caller waits with its own cancellation.
        return read.WaitAsync(cancellationToken);
    }

    // The next read rereads from the repository.
    public void Invalidate()
    {
        lock (_gate)
        {
            // Only the counter moves here; a read already running finishes, but its result is
            // dropped at the next call.
            _version++;
        }
    }
}
