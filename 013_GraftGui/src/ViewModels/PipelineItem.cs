using System;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;
using Graft.Hosting.Providers;

namespace Graft.Gui.ViewModels
{
    /// <summary>
    /// List item for the Pipelines tab. Wraps a provider-neutral
    /// <see cref="PipelineRunInfo"/> and exposes display-friendly
    /// properties (status label, short SHA, formatted duration, relative
    /// started time) plus the per-run actions.
    /// </summary>
    public sealed class PipelineItem : ViewModelBase
    {
        public PipelineItem(PipelineRunInfo run, DateTimeOffset now)
        {
            Run = run;
            // StartedText is computed once against the supplied now and does not refresh. Rebuild
            // the item to update the relative time. A run with no start time shows an empty
            // string.
            StartedText = run.StartedAt is DateTimeOffset started
                ? RelativeDate.ForList(started, now)
                : string.Empty;
            // CanExecute checks the captured run's Url, which never changes for this item, so the
            // command is enabled or disabled for its whole lifetime.
            OpenInBrowserCommand = new RelayCommand(
                () => ShellOpener.Open(run.Url),
                () => run.Url is not null);
        }

        public PipelineRunInfo Run { get; }

        public string StartedText { get; private init; } = string.Empty;

        public string Name { get => Run.Name; }

        /// <summary>
        /// The resource key is built from the enum name, for example "Pipeline.Running", so every
        /// PipelineStatus member needs a matching localized entry.
        /// </summary>
        public string StatusText => Localizer.Current[$"Pipeline.{Run.Status}"];

        public string? Branch { get => Run.Branch; }

        public string ShortSha
        {
            get
            {
                var sha = Run.CommitSha;
                // Truncates to 8 characters. A shorter SHA is shown whole, and a null SHA shows an
                // empty string.
                return sha is { Length: >= 8 } ? sha[..8] : Run.CommitSha ?? string.Empty;
            }
        }

        public string DurationText => FormatDuration(Run.Duration);

        /// <summary>
        /// Format a duration for display: <c>NN s</c>, <c>NN m SS s</c>, or
        /// <c>NN h MM m</c> depending on magnitude. Returns an empty string
        /// when the duration is unknown (still-running pipelines).
        /// </summary>
        public static string FormatDuration(TimeSpan? duration) => duration switch
        {
            null => string.Empty,
            { TotalHours: >= 1 } d => $"{(int)d.TotalHours} h {d.Minutes} m",
            { TotalMinutes: >= 1 } d => $"{(int)d.TotalMinutes} m {d.Seconds} s",
            var d => $"{d!.Value.Seconds} s",
        };

        /// <summary>
        /// Pending counts as running, so a queued run can be cancelled but not rerun.
        /// </summary>
        public bool CanCancel => IsRunning;

        public bool CanRerun => !IsRunning;

        public bool IsSuccess => Run.Status == PipelineStatus.Success;
        public bool IsFailed => Run.Status == PipelineStatus.Failed;
        public bool IsRunning => Run.Status is PipelineStatus.Pending or PipelineStatus.Running;
        /// <summary>
        /// Catches every status that is not success, failed, pending or running, so the template
        /// always has exactly one flag true.
        /// </summary>
        public bool IsOther { get => !IsSuccess && !IsFailed && !IsRunning; }

        private bool _isSelected;

        public bool IsSelected
        {
            get => _isSelected;
            internal set => SetProperty(ref _isSelected, value);
        }

        public RelayCommand OpenInBrowserCommand { get; }
    }
}
