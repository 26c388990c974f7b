/*
 * Wraps a hosted repository for a list row, passing its name, description and privacy flag through
 * and adding a relative last-updated text.
 */
using Graft.Hosting.Providers;

namespace Graft.Gui.ViewModels;

public sealed class HostedRepositoryItem
{
    public HostedRepositoryItem(HostedRepository repository)
    {
        this.Repository = repository;
    }

    public HostedRepository Repository { get; }

    public string Name => this.Repository.FullName;

    public string Description => this.Repository.Description;

    public bool HasDescription => !string.IsNullOrWhiteSpace(this.Repository.Description);

    public bool IsPrivate => this.Repository.IsPrivate;

    /// <summary>
    /// Worked out again against the current clock on every read; a repository with no Updated value
    /// shows an empty string.
    /// </summary>
    public string UpdatedText => this.Repository.Updated is DateTimeOffset updated
        ? RelativeDate.ForList(updated, DateTimeOffset.Now)
        : string.Empty;
}
