using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Hosting.Providers;

namespace Graft.Gui.ViewModels
{
    /// <summary>
    /// List item for the pipeline details column. Wraps a provider-neutral
    /// <see cref="PipelineJob"/> with display-friendly status label, duration,
    /// and per-status flags so the template's DataTriggers can stay simple.
    /// </summary>
    public sealed class PipelineJobItem : ViewModelBase
    {
        public PipelineJobItem(PipelineJob job) => Job = job;

        public PipelineJob Job { get; }

        public string Name { get => Job.Name; }

        public string? Stage { get => Job.Stage; }

        /// <summary>
        /// Views bind to this flag to hide the stage label when a job has no stage.
        /// </summary>
        public bool HasStage => Job.Stage is not null;

        public string StatusText => Localizer.Current[$"Pipeline.{Job.Status}"];
        /// <summary>
        /// Shares the run formatter, so a job still in progress with no Duration shows an empty
        /// string.
        /// </summary>
        public string DurationText => PipelineItem.FormatDuration(Job.Duration);

        public bool IsSuccess => Job.Status == PipelineStatus.Success;
        public bool IsFailed => Job.Status == PipelineStatus.Failed;
        /// <summary>
        /// Pending is grouped with running, matching PipelineItem.IsRunning, so both lists style
        /// queued work the same way.
        /// </summary>
        public bool IsRunning => Job.Status is PipelineStatus.Pending or PipelineStatus.Running;

        private bool _isSelected;

        public bool IsSelected
        {
            get => _isSelected;
            internal set => SetProperty(ref _isSelected, value);
        }
    }
}
