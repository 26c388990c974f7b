using System.Collections.Immutable;
using Graft.Core.Text;

namespace Graft.Application.Settings;

/// <summary>
/// One named set of open projects and its recent list. Graft is multi-project,
/// so a saved workspace is a peer of the current one rather than a replacement:
/// switching to it reopens its projects as tabs and re-resolves their identity.
/// </summary>
public sealed record WorkspaceSettings
{
    /// <summary>
    /// The permanent project with no filter — which, to the user, is exactly what
    /// a project on its own is. Hence "main": it is not a fixed set of projects,
    /// it is just the one that cannot be removed. It was the migration's
    /// prepopulated workspace and is now the workspace every install has.
    /// The spelling stays so a stored file naming it still means the same thing.
    /// </summary>
    public const string MainId = "main";

    public WorkspaceSettings(string Id, string Name,
        ImmutableArray<string> OpenRepositories = default, string? ActiveRepository = null,
        ImmutableArray<RecentRepository> RecentRepositories = default)
    {
        this.Id = Id;
        this.Name = Name;
        this.ActiveRepository = ActiveRepository;
        // A default array would throw on most members, so both lists are normalised to empty here
        // and are never default after construction.
        this.OpenRepositories = OpenRepositories.IsDefault ? [] : OpenRepositories;
        this.RecentRepositories = RecentRepositories.IsDefault ? [] : RecentRepositories;
    }

    public string Id { get; init; }

    public string Name { get; init; }

    public string? ActiveRepository { get; init; }

    public ImmutableArray<string> OpenRepositories { get; init; }

    public ImmutableArray<RecentRepository> RecentRepositories { get; init; }

    /// <summary>
    /// How the workspace is shown. The main workspace without a name of its own
    /// takes the localised default name.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName =>
        Id == MainId && string.IsNullOrWhiteSpace(Name) ? Texts.Get("App.Workspace.Main") : Name;

    /// <summary>
    /// Compares by content.
    /// </summary>
    public bool Equals(WorkspaceSettings? other) =>
        other is not null && Id == other.Id && Name == other.Name &&
        OpenRepositories.SequenceEqual(other.OpenRepositories) &&
        ActiveRepository == other.ActiveRepository &&
        RecentRepositories.SequenceEqual(other.RecentRepositories);

    /// <summary>
    /// Content agrees with <see cref="Equals"/>.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Name,
        OpenRepositories.Length, RecentRepositories.Length);

    /// <summary>
    /// Spelled out by hand because the record has an explicit constructor instead of a positional
    /// parameter list, so the compiler generates no deconstructor.
    /// </summary>
    public void Deconstruct(out string Id, out string Name,
        out ImmutableArray<string> OpenRepositories, out string? ActiveRepository,
        out ImmutableArray<RecentRepository> RecentRepositories)
    {
        Id = this.Id;
        Name = this.Name;
        OpenRepositories = this.OpenRepositories;
        ActiveRepository = this.ActiveRepository;
        RecentRepositories = this.RecentRepositories;
    }
}
