/*
 * Throttles clone progress lines to stderr by comparing each report's elapsed time with the last
 * one printed.
 */
using Graft.Core.Git;
using Graft.Core.Text;

namespace Graft.Cli;

/// <summary>Clone progress to the given stderr, at most one line every two seconds.</summary>
internal sealed class StderrCloneProgress : IProgress<CloneProgress>
{
    private static readonly TimeSpan _every = TimeSpan.FromSeconds(2);
    private readonly TextWriter _error;
    private TimeSpan _lastReported;

    public StderrCloneProgress(TextWriter error)
    {
        _error = error;
        // Starting at minus ten seconds lets the first report print at any non-negative elapsed
        // time.
        _lastReported = TimeSpan.FromSeconds(-10);
    }

    public void Report(CloneProgress value)
    {
        if (value.Elapsed - _lastReported < _every) return;
        _lastReported = value.Elapsed;
        // Bytes are shown in mebibytes.
        _error.WriteLine(Texts.Format("Cli.StderrCloneProgress.170", value.Elapsed.TotalSeconds, value.BytesOnDisk / 1_048_576.0));
    }
}
