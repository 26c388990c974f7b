namespace Graft.Hosting.Providers;

/// <summary>
/// The aggregated state of a pipeline's CI checks.
/// </summary>
/// <param name="Passed">The number of checks that passed.</param>
/// <param name="Failed">The number of checks that failed.</param>
/// <param name="Running">The number of checks yet to complete.</param>
public sealed record ChecksSummary(int Passed, int Failed, int Running)
{
    /// <summary>
    /// The number of checks there are altogether.
    /// </summary>
    public int Total =>
        this.Passed + this.Failed + this.Running;

    /// <summary>
    /// The summary for no checks at all.
    /// </summary>
    public static ChecksSummary None { get; } =
        new(Passed: 0, Failed: 0, Running: 0);

    /// <summary>
    /// Summarises a set of check statuses.
    /// </summary>
    /// <param name="statuses">The individual checks.</param>
    /// <returns>The aggregate.</returns>
    public static ChecksSummary From(
        IEnumerable<PipelineStatus> statuses)
    {
        ArgumentNullException.ThrowIfNull(statuses);

        var passed = 0;
        var failed = 0;
        var running = 0;

        // The sequence is enumerated once; an empty one gives the same counts as None.
        foreach (var status in statuses)
        {
            switch (status)
            {
                // Pending and Running both count as still running.
                case PipelineStatus.Pending:
                case PipelineStatus.Running:
                    running++;
                    break;

                // Cancelled checks count as failed, so a run with one cancelled check shows Failed
                // = 1.
                case PipelineStatus.Failed:
                case PipelineStatus.Canceled:
                    failed++;
                    break;

                // Any status other than the four named ones counts as passed, so a newly added
                // status value lands in Passed unless it gets its own case here.
                default:
                    passed++;
                    break;
            }
        }

        return new ChecksSummary(passed, failed, running);
    }
}
