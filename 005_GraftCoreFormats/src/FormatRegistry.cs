using Graft.Core.Text;

namespace Graft.Core.Formats;

/// <summary>
/// The set of known file formats, looked up by file extension.
///
/// A format registers itself by implementing <see cref="IFileFormat"/>; the app never names a concrete format.
/// </summary>
/// <remarks>
/// An extension claimed by two different formats is resolved neither by guessing nor by last-writer-wins — the
/// first registration keeps the extension, and the collision is <see cref="Problems">reported</see>.
///
/// The public surface is deliberately minimal: one success-shaped read. The underlying format list and the problem
/// report are exposed for the concerns that genuinely need them (listing formats in the UI, and surfacing
/// registration problems in the log) — the dictionary backing the extension lookup is not exposed, because nothing
/// outside this class needs it.
/// </remarks>
public sealed class FormatRegistry
{
    /// <summary>
    /// Each reload swaps in a whole new snapshot, and volatile makes the new reference visible to
    /// other threads. A single read of the field therefore never sees a half-built registry.
    /// </summary>
    private volatile Snapshot _snapshot;

    public FormatRegistry(IEnumerable<IFileFormat> formats, IEnumerable<string>? problems = null)
    {
        _snapshot = Snapshot.Build(formats, problems);
    }

    /// <summary>The formats that successfully claimed at least one extension — those reachable by extension today.</summary>
    public IReadOnlyList<IFileFormat> Formats => _snapshot.Formats;

    /// <summary>Human-readable registration problems (an extension two formats both claimed), for the startup log.</summary>
    public IReadOnlyList<string> Problems => _snapshot.Problems;

    /// <summary>
    /// Raised after <see cref="Reload"/> has replaced the registry contents.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>Replace the immutable extension snapshot.</summary>
    public void Reload(IEnumerable<IFileFormat> formats, IEnumerable<string>? problems = null)
    {
        // Changed is raised only after the new snapshot is in place, so handlers read the new
        // formats.
        _snapshot = Snapshot.Build(formats, problems);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The format that claims this path's extension, matched case-insensitively, or <c>null</c> when none does.
    /// </summary>
    public IFileFormat? Find(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var extension = Path.GetExtension(path);
        // A path with no extension returns null before any lookup, so an empty key never matches.
        // The dictionary ignores case, so "A.SBS" finds ".sbs".
        return extension.Length > 0 && _snapshot.ByExtension.TryGetValue(extension, out var format) ? format : null;
    }

    private sealed record Snapshot(
        IReadOnlyDictionary<string, IFileFormat> ByExtension,
        IReadOnlyList<IFileFormat> Formats,
        IReadOnlyList<string> Problems)
    {
        public static Snapshot Build(IEnumerable<IFileFormat> formats, IEnumerable<string>? problems)
        {
            ArgumentNullException.ThrowIfNull(formats);

            // Clashes are found with this same case-insensitive comparer, so ".SBS" and ".sbs"
            // count as one extension.
            var byExtension = new Dictionary<string, IFileFormat>(StringComparer.OrdinalIgnoreCase);
            var registered = new List<IFileFormat>();
            var issues = new List<string>();

            foreach (var format in formats)
            {
                ArgumentNullException.ThrowIfNull(format);

                // A second format may not steal a claimed extension, and
                // "last writer wins" would just be an accident of
                // registration order. The clash is reported as a
                // registration problem instead.
                var clashing = format.Extensions.Where(byExtension.ContainsKey).ToList();
                // The clashing extensions are left out, so the first format to register keeps
                // them. Its remaining extensions are still claimed.
                foreach (var extension in format.Extensions.Except(clashing, StringComparer.OrdinalIgnoreCase))
                {
                    byExtension[extension] = format;
                }

                if (clashing.Count > 0)
                {
                    issues.Add(Texts.Format("Formats.FormatRegistry.1", format.DisplayName, string.Join(", ", clashing)));
                }

                // A format whose every extension clashed owns nothing; it would only add a dud row to the
                // UI's list.
                if (clashing.Count < format.Extensions.Count)
                {
                    // A format counts as registered if it claimed at least one extension. For
                    // example, a format with two extensions where one clashed is still listed.
                    registered.Add(format);
                }
            }

            // Problems passed in by the caller come after the clash reports, and a null list adds
            // nothing.
            issues.AddRange(problems ?? []);

            return new Snapshot(byExtension, registered, issues);
        }
    }
}
