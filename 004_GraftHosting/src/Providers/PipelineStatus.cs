/*
 * Status of a pipeline run or of one of its jobs.
 */
namespace Graft.Hosting.Providers;

public enum PipelineStatus
{
    Pending,
    Running,
    Success,
    Failed,
    Canceled,
    Skipped,
    Unknown,
}
