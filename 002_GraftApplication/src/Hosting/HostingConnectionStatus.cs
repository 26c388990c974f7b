namespace Graft.Application.Hosting;

/// <summary>How the current project stands with respect to the hosting service.</summary>
public enum HostingConnectionStatus
{
    /// <summary>There is a repository, its remote points at the host, and an account was found for it.</summary>
    Ready,

    /// <summary>There is no remote to look at.</summary>
    NoRemote,

    /// <summary>The remote does not point at a known host; this view has nothing to say about it.</summary>
    UnsupportedRemote,

    /// <summary>There is nothing signed in for that host.</summary>
    NoAccount,

    /// <summary>
    /// Two accounts were found for the host and nothing says which is intended, so neither is used.
    /// </summary>
    ChooseAccount,

    /// <summary>
    /// The host could not be reached or refused. Distinct from <see cref="HostingConnectionStatus.NoAccount"/>
    /// because the remedy is different — signing in again would not fix a time-out.
    /// </summary>
    Failed,
}
