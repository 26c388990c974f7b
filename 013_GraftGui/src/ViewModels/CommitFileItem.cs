using Graft.Core.Git;

namespace Graft.Gui.ViewModels;

/// <summary>
/// One file a commit changed, as a row of its list: icon, name and line counts.
/// </summary>
public sealed class CommitFileItem
{
    public CommitFileItem(GitCommitFile file, bool? isStructured = null)
    {
        File = file;
        Label = file.Kind switch
        {
            GitChangeKind.Added => Localization.Localizer.Current["Status.Added"],
            GitChangeKind.Deleted => Localization.Localizer.Current["Status.Deleted"],
            GitChangeKind.Renamed => Localization.Localizer.Current["Status.Renamed"],
            GitChangeKind.TypeChanged => Localization.Localizer.Current["Status.TypeChanged"],
            _ => Localization.Localizer.Current["Status.Modified"]
        };
        // Only A, D and R have their own letter; TypeChanged and every other kind show as M.
        StatusLetter = file.Kind switch
        {
            GitChangeKind.Added => "A",
            GitChangeKind.Deleted => "D",
            GitChangeKind.Renamed => "R",
            _ => "M"
        };
        // The arrow form is only for display; FileName and Folder come from the new path.
        Path = file.OldPath is null ? file.Path : file.OldPath + " → " + file.Path;
        // One pass for the file name and its folder, no intermediate list and strings.
        var trimmed = file.Path.TrimEnd('/');
        var separator = trimmed.LastIndexOf('/');
        FileName = separator < 0 ? trimmed : trimmed[(separator + 1)..];
        Folder = separator < 0 ? string.Empty : trimmed[..separator];
        TypeTag = FileTypeTag.For(file.Path);
        // A classification from the session takes priority; without one, the decision falls back
        // to the file's format tag.
        IsAsset = isStructured ?? FileTypeTag.HasFormatTag(file.Path);
    }

    public GitCommitFile File { get; }

    public string Label { get; }

    /// <summary>The one-letter status — M, A, D, R.</summary>
    public string StatusLetter { get; }

    /// <summary>The path as the commit writes it — old → new on a rename.</summary>
    public string Path { get; }

    public string FileName { get; }

    public string Folder { get; }

    /// <summary>The quiet right-edge tag on a row — FBX, UASSET, RST — empty
    /// when the file has no telling extension.</summary>
    public string TypeTag { get; }

    /// <summary>Whether the file is a structured asset — decides the category icon.</summary>
    public bool IsAsset { get; }

    public bool IsAddedFile => File.Kind == GitChangeKind.Added;

    public bool IsDeletedFile => File.Kind == GitChangeKind.Deleted;

    /// <summary>
    /// Zero additions still show "+0", but zero deletions show nothing; unknown counts, as for
    /// binary files, show nothing on either side.
    /// </summary>
    public string AddedText => File.Additions is { } additions ? "+" + additions.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;

    public string RemovedText => File.Deletions is > 0 and var deletions ? "−" + deletions.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>Whether the row is the first of its folder, so the folder caption shows above it.</summary>
    public bool StartsFolder { get; internal set; }

    /// <summary>The folder the file lives in, shown as a per-folder caption run like the working-copy list.</summary>
    public string FolderCaption => Folder.Length == 0 ? "/" : Folder;
}
