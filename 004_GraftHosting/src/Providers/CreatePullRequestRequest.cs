namespace Graft.Hosting.Providers;

/// <summary>
/// The information needed to open a change request.
/// </summary>
/// <param name="Title">The title.</param>
/// <param name="Body">The description.</param>
/// <param name="Head">The branch with the changes.</param>
/// <param name="Base">The branch it should merge into.</param>
/// <param name="Draft">Whether it opens as a draft.</param>
public sealed record CreatePullRequestRequest(
    string Title,
    string Body,
    string Head,
    string Base,
    bool Draft = false);
