using System.Globalization;
using Graft.Core.Git;

namespace Graft.Gui.ViewModels;

/// <summary>
/// A lock, in the shape its row displays.
/// </summary>
/// <remarks>
/// This carries <see cref="Info"/> along unchanged.
/// </remarks>
public sealed class LockRowItem
{
    public LockRowItem(LockInfo info)
    {
        this.Info = info;

        // Shown in local time.
        this.Since = info.LockedAt is { } at
            ? at.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    public LockInfo Info { get; }

    public string Path => this.Info.Path;

    public string Owner => this.Info.Owner;

    public string Since { get; }

    public bool? IsMine => this.Info.IsMine;

    /// <summary>IsMine as a plain switch, unknown counting as not mine.</summary>
    public bool IsMineLock => this.Info.IsMine == true;

    /// <summary>
    /// Lock paths are split on '/' only; a path without one gives the whole path as the file name.
    /// </summary>
    public string FileName => this.Path[(this.Path.LastIndexOf('/') + 1)..];

    public string Folder
    {
        get
        {
            var end = this.Path.LastIndexOf('/');
            // A slash at index 0, as in "/a.txt", gives an empty folder rather than "/".
            return end <= 0 ? string.Empty : this.Path[..end];
        }
    }

    /// <summary>The avatar's letter.</summary>
    public string Initial => this.Owner.Length == 0 ? "?" : this.Owner[..1].ToUpperInvariant();
}
