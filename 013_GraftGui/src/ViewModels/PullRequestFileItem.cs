/*
 * Turns one changed file of a pull request into a file-list row: name and folder are cut from the
 * path once; letter and counts come from the change on each read.
 */
using System.Globalization;
using Graft.Hosting.Providers;

namespace Graft.Gui.ViewModels;

/// <summary>
/// One line of the file list: the status letter and the changed lines.
/// </summary>
public sealed class PullRequestFileItem
{
    public PullRequestFileItem(PullRequestFile file)
    {
        File = file;

        // Split at the last slash: "src/a.cs" gives "a.cs" and "src"; a path without one is at the
        // root, with an empty folder.
        var slash = file.Path.LastIndexOf('/');
        FileName = slash < 0 ? file.Path : file.Path[(slash + 1)..];
        Folder = slash < 0 ? string.Empty : file.Path[..slash];
    }

    public PullRequestFile File { get; }

    public string FileName { get; }

    public string Folder { get; }

    public string StatusLetter => File.Change switch
    {
        PullRequestFileChange.Added => "A",
        PullRequestFileChange.Removed => "D",
        PullRequestFileChange.Renamed => "R",
        _ => "M",
    };

    public bool IsAdded => File.Change == PullRequestFileChange.Added;

    public bool IsRemoved => File.Change == PullRequestFileChange.Removed;

    /// <summary>
    /// A missing count shows nothing, not zero.
    /// </summary>
    public string AddedText => File.Additions is { } added ? "+" + added.ToString(CultureInfo.InvariantCulture) : string.Empty;

    public string RemovedText => File.Deletions is { } removed ? "−" + removed.ToString(CultureInfo.InvariantCulture) : string.Empty;
}
