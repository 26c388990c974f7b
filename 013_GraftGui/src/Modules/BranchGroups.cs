using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Graft.Application.Settings;
using Graft.Sdk;

namespace Graft.Gui.Modules;

/// <summary>
/// The user's filter over the named branch groups that the modules contribute.
///
/// <para>This is another filter over what is already loaded - it only changes
/// which references the graph draws, never the repository - so switching a
/// group never reloads. The hidden groups are kept in the user settings.</para>
/// </summary>
public sealed class BranchGroups
{
    private readonly Func<IReadOnlyList<BranchGroupContribution>> _groups;
    private readonly UserSettingsStore _store;
    private readonly HashSet<string> _hidden;

    public BranchGroups(Func<IReadOnlyList<BranchGroupContribution>> groups, UserSettingsStore store)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(store);

        _groups = groups;
        _store = store;
        ImmutableArray<string> hidden = store.Load().HiddenBranchGroups;
        // A settings record that never set the list holds a default ImmutableArray, and
        // enumerating that throws, so it is replaced with Empty.
        _hidden = new(hidden.IsDefault ? ImmutableArray<string>.Empty : hidden, StringComparer.Ordinal);
    }

    public event EventHandler? Changed;

    /// <summary>
    /// The groups the loaded repository offers right now.
    ///
    /// Evaluated at every use rather than held: a module decides when its
    /// matchers become valid, which is sometimes not before the repository has
    /// been opened.
    /// </summary>
    public IReadOnlyList<BranchGroupContribution> Groups => _groups();

    /// <inheritdoc cref="IGraftApp.HasBranchGroups"/>
    public bool HasGroups => Groups.Count > 0;

    public bool IsHidden(string id) => _hidden.Contains(id);

    public void SetHidden(string id, bool hidden)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);

        // Add or Remove returning false means the state is already the one asked for, so nothing
        // is saved and Changed is not raised.
        if (hidden ? !_hidden.Add(id) : !_hidden.Remove(id))
        {
            return;
        }

        try
        {
            // The settings are loaded fresh and only HiddenBranchGroups is replaced, so other
            // settings written since construction are kept.
            _store.Save(_store.Load() with
            {
                HiddenBranchGroups = _hidden.Count == 0 ? default : ImmutableCollectionsMarshal.AsImmutableArray(_hidden.Order(StringComparer.Ordinal).ToArray()),
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Worth keeping for this session; not worth failing over.
        }

        // Raised even when saving failed, because the in-memory filter changed either way.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The contribution that owns a branch, or null.
    ///
    /// <paramref name="isRemote"/> refs arrive as <c>origin/main</c>, and the
    /// name a module matches is the branch's own, without the remote's prefix.
    /// </summary>
    public BranchGroupContribution? GroupOf(string? branchName, bool isRemote = false)
    {
        if (string.IsNullOrEmpty(branchName))
        {
            return null;
        }

        string name = branchName;

        if (isRemote)
        {
            // Only the part up to the first slash is taken as the remote: "origin/feature/x"
            // matches as "feature/x".
            int separator = name.IndexOf('/', StringComparison.Ordinal);

            if (separator < 0)
            {
                return null;
            }

            name = name[(separator + 1)..];
        }

        // The first matching group wins, so contribution order decides ownership when two groups
        // match the same name.
        foreach (BranchGroupContribution group in Groups)
        {
            if (group.Matches(name))
            {
                return group;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether a reference is filtered away. Checking this before anything else
    /// is what keeps a hidden head out of the layout entirely.
    /// </summary>
    public bool IsBranchHidden(string? branchName, bool isRemote = false)
    {
        // Skips the group lookup entirely while nothing is hidden.
        if (_hidden.Count == 0)
        {
            return false;
        }

        BranchGroupContribution? group = GroupOf(branchName, isRemote);

        return group != null && _hidden.Contains(group.Id);
    }
}
