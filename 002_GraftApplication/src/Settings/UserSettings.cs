using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

using Graft.Hosting.Accounts;

namespace Graft.Application.Settings;

/// <summary>User-level preferences persisted across application sessions.</summary>
public sealed record UserSettings
{
    private readonly string? gitExecutablePath;
    private readonly string? lastOpenedRepository;
    private readonly string? theme;
    private readonly string? activeRepository;
    private readonly string? language;
    private readonly double? uiScale;
    private readonly bool? closeToTray;
    private readonly ImmutableArray<string> hiddenBranchGroups;
    private readonly ImmutableArray<string> customModules;
    private readonly ImmutableArray<string> disabledModules;
    private readonly ImmutableArray<string> customParsers;
    private readonly ImmutableArray<string> disabledParsers;
    private readonly LoggingSettings logging;
    private readonly UpdateSettings updates;
    private readonly ImmutableArray<string> openRepositories;
    private readonly ImmutableArray<RecentRepository> recentRepositories;
    private readonly ImmutableArray<WorkspaceSettings> workspaces;
    private readonly string? activeWorkspace;
    private readonly IReadOnlyList<HostingAccount> accounts;
    private readonly IReadOnlyDictionary<string, string> repositoryAccounts;
    private readonly IReadOnlyDictionary<string, string> oauthClientIds;

    public UserSettings(
        string? GitExecutablePath = null,
        LoggingSettings? Logging = null,
        string? LastOpenedRepository = null,
        string? Theme = null,
        ImmutableArray<string> OpenRepositories = default,
        string? ActiveRepository = null,
        ImmutableArray<RecentRepository> RecentRepositories = default,
        IReadOnlyList<HostingAccount>? Accounts = null,
        IReadOnlyDictionary<string, string>? RepositoryAccounts = null,
        IReadOnlyDictionary<string, string>? OAuthClientIds = null,
        string? Language = null,
        ImmutableArray<string> CustomParsers = default,
        ImmutableArray<string> DisabledParsers = default,
        double? UiScale = null,
        ImmutableArray<string> CustomModules = default,
        ImmutableArray<string> DisabledModules = default,
        bool? CloseToTray = null,
        ImmutableArray<string> HiddenBranchGroups = default,
        ImmutableArray<WorkspaceSettings> Workspaces = default,
        string? ActiveWorkspace = null,
        UpdateSettings? Updates = null)
    {
        gitExecutablePath = GitExecutablePath;
        lastOpenedRepository = LastOpenedRepository;
        theme = Theme;
        activeRepository = ActiveRepository;
        language = Language;
        uiScale = UiScale;
        closeToTray = CloseToTray;
        hiddenBranchGroups = HiddenBranchGroups;
        if (!CustomModules.IsDefault)
        {
            customModules = CustomModules;
        }
        else
        {
            // Parser names written before modules existed become modules only when no module list
            // was given. For example, CustomParsers ["a.dll"] with CustomModules unset gives
            // CustomModules ["a.dll"]. The parser field itself stays default, so the legacy key is
            // never written back.
            customModules = CustomParsers.IsDefault ? ImmutableArray<string>.Empty : CustomParsers;
        }
        if (!DisabledModules.IsDefault)
        {
            disabledModules = DisabledModules;
        }
        else
        {
            // The same fallback applies to the disabled list. An explicit DisabledModules, even an
            // empty one, wins over DisabledParsers.
            disabledModules = DisabledParsers.IsDefault ? ImmutableArray<string>.Empty : DisabledParsers;
        }
        logging = Logging ?? new LoggingSettings();

        updates = Updates ?? new UpdateSettings();
        // These legacy arrays are kept as given, default included. WhenWritingDefault only drops a
        // default array, so normalising to Empty here would write "[]" for these keys.
        openRepositories = OpenRepositories;
        recentRepositories = RecentRepositories;

        // Workspaces is normalised to Empty so callers can test IsEmpty and index it without first
        // checking IsDefault.
        workspaces = Workspaces.IsDefault ? ImmutableArray<WorkspaceSettings>.Empty : Workspaces;
        activeWorkspace = ActiveWorkspace;
        // Collections are never null after construction, so Equals and SameEntries can read Count
        // and enumerate them without a null check.
        accounts = Accounts ?? [];
        repositoryAccounts = RepositoryAccounts ?? FrozenDictionary<string, string>.Empty;
        oauthClientIds = OAuthClientIds ?? FrozenDictionary<string, string>.Empty;
    }

    /// <summary>Explicit Git executable path, or null to resolve from PATH.</summary>
    public string? GitExecutablePath
    {
        get => gitExecutablePath;
        init => gitExecutablePath = value;
    }

    /// <summary>Reopen this repository at startup when nothing else is pending. Legacy key.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? LastOpenedRepository
    {
        get => lastOpenedRepository;
        init => lastOpenedRepository = value;
    }

    /// <summary>Selected color theme, or null for default.</summary>
    public string? Theme
    {
        get => theme;
        init => theme = value;
    }

    /// <summary>The repository shown in this session. Legacy key; kept to read older files.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? ActiveRepository
    {
        get => activeRepository;
        init => activeRepository = value;
    }

    /// <summary>Selected display language, as BCP-47 (`en`, `fr`), or null for the default.</summary>
    public string? Language
    {
        get => language;
        init => language = value;
    }

    /// <summary>UI scale factor, or null for the default.</summary>
    public double? UiScale
    {
        get => uiScale;
        init => uiScale = value;
    }

    /// <summary>
    /// Whether closing the window hides Graft behind the tray icon instead of
    /// quitting. Null means the platform default: on, except on Linux.
    ///
    /// Written only when set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? CloseToTray
    {
        get => closeToTray;
        init => closeToTray = value;
    }

    /// <summary>
    /// Stable keys of the collapsed branch sidebar groups.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<string> HiddenBranchGroups
    {
        get => hiddenBranchGroups;
        init => hiddenBranchGroups = value;
    }

    /// <summary>User-supplied module assembly file names.</summary>
    public ImmutableArray<string> CustomModules
    {
        get => customModules;
        init => customModules = value;
    }

    /// <summary>Modules the user turned off.</summary>
    public ImmutableArray<string> DisabledModules
    {
        get => disabledModules;
        init => disabledModules = value;
    }

    /// <summary>
    /// User-supplied parser assembly file names written before modules existed.
    /// Kept so an older settings file still loads.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<string> CustomParsers
    {
        get => customParsers;
        init => customParsers = value;
    }

    /// <summary>See <see cref="CustomParsers"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<string> DisabledParsers
    {
        get => disabledParsers;
        init => disabledParsers = value;
    }

    /// <summary>Diagnostic logging settings.</summary>
    public LoggingSettings Logging
    {
        get => logging;
        init => logging = value;
    }

    /// <summary>The update feed and the check at startup.</summary>
    public UpdateSettings Updates
    {
        get => updates;
        init => updates = value;
    }

    /// <summary>The repositories open in this session. Legacy key.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<string> OpenRepositories
    {
        get => openRepositories;
        init => openRepositories = value;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<RecentRepository> RecentRepositories
    {
        get => recentRepositories;
        init => recentRepositories = value;
    }

    /// <summary>User-curated workspaces. Empty in settings written before this key existed.</summary>
    public ImmutableArray<WorkspaceSettings> Workspaces
    {
        get => workspaces;
        init => workspaces = value;
    }

    /// <summary>The selected workspace. Null reads as the first one.</summary>
    public string? ActiveWorkspace
    {
        get => activeWorkspace;
        init => activeWorkspace = value;
    }

    /// <summary>Hosting provider accounts.</summary>
    public IReadOnlyList<HostingAccount> Accounts
    {
        get => accounts;
        init => accounts = value;
    }

    /// <summary>
    /// Which account each repository uses, keyed by the repository's path,
    /// valued by account ID.
    /// </summary>
    public IReadOnlyDictionary<string, string> RepositoryAccounts
    {
        get => repositoryAccounts;
        init => repositoryAccounts = value;
    }

    /// <summary>
    /// OAuth client IDs per hosting service, keyed by the service's URL root.
    /// </summary>
    public IReadOnlyDictionary<string, string> OAuthClientIds
    {
        get => oauthClientIds;
        init => oauthClientIds = value;
    }

    /// <summary>True when the effective tray behavior is on, resolving the unset (null) default per platform.</summary>
    [JsonIgnore]
    public bool ClosesToTray
    {
        get
        {
            // An explicit user choice always wins over the platform default.
            if (CloseToTray is { } closesToTray)
            {
                return closesToTray;
            }
            // When unset, the tray is on everywhere except Linux.
            return !OperatingSystem.IsLinux();
        }
    }

    /// <summary>The workspace the UI shows: the selected one, else the first.</summary>
    [JsonIgnore]
    public WorkspaceSettings? ActiveWorkspaceSettings
    {
        // An ActiveWorkspace that names no existing workspace, or is null, falls back to the first
        // workspace. When Workspaces is empty this is null.
        get => Workspaces.FirstOrDefault(w => w.Id == ActiveWorkspace)
            ?? Workspaces.FirstOrDefault();
    }

    /// <summary>
    /// Moves settings written before workspaces existed into the form the UI reads:
    /// one workspace with the ID "main" that opens every repository the old keys remembered.
    /// </summary>
    public UserSettings MigrateToWorkspaces()
    {
        var workspaces = Workspaces;
        // Workspaces are built from the legacy keys only when the file has none. Once any
        // workspace exists, the legacy keys are ignored here.
        if (workspaces.IsEmpty)
        {
            // OpenRepositories may be default when its key was absent from the file. Treating that
            // as empty keeps the IsEmpty test and the collection expression from throwing.
            var open = OpenRepositories.IsDefault ? ImmutableArray<string>.Empty : OpenRepositories;
            var active = ActiveRepository;
            // LastOpenedRepository is the oldest key. It seeds the workspace only when no open
            // list exists. A blank or whitespace path is not treated as a repository.
            if (open.IsEmpty && !string.IsNullOrWhiteSpace(LastOpenedRepository))
            {
                open = [LastOpenedRepository];
                // An explicit ActiveRepository wins over LastOpenedRepository.
                active ??= LastOpenedRepository;
            }

            // After this step workspaces holds at least one entry, so the workspaces[0] below
            // cannot go out of range.
            workspaces =
            [
                new WorkspaceSettings("main", string.Empty, open, active, RecentRepositories),
            ];
        }

        // A stale or null selection is pinned to the first workspace's ID. For example,
        // ActiveWorkspace "x" with workspaces ["main"] gives "main".
        var activeWorkspace = workspaces.Any(w => w.Id == ActiveWorkspace)
            ? ActiveWorkspace
            : workspaces[0].Id;
        // Returns a copy. This instance is unchanged, so calling this again on the result changes
        // nothing further.
        return this with
        {
            Workspaces = workspaces,
            ActiveWorkspace = activeWorkspace,
        };
    }

    /// <summary>
    /// Mirrors the active workspace into the legacy keys, so readers that predate
    /// workspaces see the active workspace instead of whatever the keys held before.
    /// Never persist the result: it would resurrect the keys
    /// <see cref="ForStorage"/> writes as defaults.
    /// </summary>
    public UserSettings WithLegacyView()
    {
        var active = ActiveWorkspaceSettings;
        // The active workspace is resolved once, so all four legacy keys describe the same
        // workspace. With no workspaces they are cleared rather than kept.
        return this with
        {
            OpenRepositories = active?.OpenRepositories ?? [],
            ActiveRepository = active?.ActiveRepository,
            LastOpenedRepository = active?.ActiveRepository,
            RecentRepositories = active?.RecentRepositories ?? [],
        };
    }

    /// <summary>
    /// The form to write to disk: workspaces, with the legacy per-session keys
    /// reset to their defaults so they are not written.
    /// </summary>
    public UserSettings ForStorage()
    {
        // Migration has to run before the legacy keys are reset. Otherwise a file holding only
        // legacy keys would be saved with neither its repositories nor a workspace holding them.
        return MigrateToWorkspaces() with
        {
            OpenRepositories = default,
            ActiveRepository = null,
            LastOpenedRepository = null,
            RecentRepositories = default,
        };
    }

    public bool Equals(UserSettings? other)
    {
        if (other is null)
        {
            return false;
        }

        // Default and empty arrays compare equal here, so a freshly loaded file and a migrated
        // copy are not treated as different only because a key was absent. Dictionaries compare by
        // entries, not by reference or type.
        return GitExecutablePath == other.GitExecutablePath
            && Logging == other.Logging
            && Updates == other.Updates
            && LastOpenedRepository == other.LastOpenedRepository
            && Theme == other.Theme
            && Language == other.Language
            && (OpenRepositories.IsDefault ? ImmutableArray<string>.Empty : OpenRepositories).SequenceEqual(
                other.OpenRepositories.IsDefault ? ImmutableArray<string>.Empty : other.OpenRepositories)
            && ActiveRepository == other.ActiveRepository
            && (RecentRepositories.IsDefault ? ImmutableArray<RecentRepository>.Empty : RecentRepositories).SequenceEqual(
                other.RecentRepositories.IsDefault ? ImmutableArray<RecentRepository>.Empty : other.RecentRepositories)
            && Accounts.SequenceEqual(other.Accounts)
            && SameEntries(RepositoryAccounts, other.RepositoryAccounts)
            && SameEntries(OAuthClientIds, other.OAuthClientIds)
            && CustomModules.SequenceEqual(other.CustomModules)
            && DisabledModules.SequenceEqual(other.DisabledModules)
            && UiScale == other.UiScale
            && CloseToTray == other.CloseToTray
            && (HiddenBranchGroups.IsDefault ? ImmutableArray<string>.Empty : HiddenBranchGroups).SequenceEqual(
                other.HiddenBranchGroups.IsDefault ? ImmutableArray<string>.Empty : other.HiddenBranchGroups)
            && (Workspaces.IsDefault ? ImmutableArray<WorkspaceSettings>.Empty : Workspaces).SequenceEqual(
                other.Workspaces.IsDefault ? ImmutableArray<WorkspaceSettings>.Empty : other.Workspaces)
            && ActiveWorkspace == other.ActiveWorkspace;
    }

    /// <summary>
    /// Every field hashed here is also compared by Equals, so equal instances hash alike. Accounts
    /// contributes only its count, because a list's own hash is by reference.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(GitExecutablePath, Logging, LastOpenedRepository, Theme, Accounts.Count);
    }

    /// <summary>
    /// Comparing counts first, then checking every left key on the right, proves both dictionaries
    /// have the same key and value pairs regardless of their order or concrete type.
    /// </summary>
    private static bool SameEntries(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
    {
        return left.Count == right.Count
            && left.All(p => right.TryGetValue(p.Key, out var value) && value == p.Value);
    }

    /// <summary>
    /// The out parameters follow the constructor's parameter order, so positional deconstruction
    /// lines up with positional construction.
    /// </summary>
    public void Deconstruct(out string? GitExecutablePath, out LoggingSettings Logging, out string? LastOpenedRepository, out string? Theme, out ImmutableArray<string> OpenRepositories, out string? ActiveRepository, out ImmutableArray<RecentRepository> RecentRepositories, out IReadOnlyList<HostingAccount> Accounts, out IReadOnlyDictionary<string, string> RepositoryAccounts, out IReadOnlyDictionary<string, string> OAuthClientIds, out string? Language, out ImmutableArray<string> CustomParsers, out ImmutableArray<string> DisabledParsers, out double? UiScale, out ImmutableArray<string> CustomModules, out ImmutableArray<string> DisabledModules, out bool? CloseToTray, out ImmutableArray<string> HiddenBranchGroups, out ImmutableArray<WorkspaceSettings> Workspaces, out string? ActiveWorkspace, out UpdateSettings Updates)
    {
        GitExecutablePath = this.GitExecutablePath;
        Logging = this.Logging;
        LastOpenedRepository = this.LastOpenedRepository;
        Theme = this.Theme;
        OpenRepositories = this.OpenRepositories;
        ActiveRepository = this.ActiveRepository;
        RecentRepositories = this.RecentRepositories;
        Accounts = this.Accounts;
        RepositoryAccounts = this.RepositoryAccounts;
        OAuthClientIds = this.OAuthClientIds;
        Language = this.Language;
        CustomParsers = this.CustomParsers;
        DisabledParsers = this.DisabledParsers;
        UiScale = this.UiScale;
        CustomModules = this.CustomModules;
        DisabledModules = this.DisabledModules;
        CloseToTray = this.CloseToTray;
        HiddenBranchGroups = this.HiddenBranchGroups;
        Workspaces = this.Workspaces;
        ActiveWorkspace = this.ActiveWorkspace;
        Updates = this.Updates;
    }
}
