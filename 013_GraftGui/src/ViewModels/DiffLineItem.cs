using System.Globalization;
using Graft.Core.Git;
using Graft.Gui.Localization;

namespace Graft.Gui.ViewModels;

/// <summary>
/// Eine Zeile des eingebetteten Diff-Viewers: je eine Spalte für alte und neue
/// Zeilennummer, die Zeile selbst mit vorangestelltem Diff-Zeichen (<c>+</c>, <c>-</c>,
/// Leerzeichen) – so sind hinzugefügte und entfernte Zeilen auch ohne
/// Hintergrundfarben unterscheidbar – sowie die Flags, nach denen die
/// Oberfläche einfärbt. Nicht gesetzte Spalten bleiben leer.
/// </summary>
public sealed record DiffLineItem
{
    private DiffLineItem(
        string oldNumber,
        string newNumber,
        string text,
        bool isAdded,
        bool isRemoved,
        bool isHeader)
    {
        OldNumber = oldNumber;
        NewNumber = newNumber;
        Text = text;
        IsAdded = isAdded;
        IsRemoved = isRemoved;
        IsHeader = isHeader;
    }

    /// <summary>Alte Zeilennummer; leer für Kopfzeilen und Zeilen ohne Vorgänger (hinzugefügt).</summary>
    public string OldNumber { get; }

    /// <summary>Neue Zeilennummer; leer für Kopfzeilen und entfernte Zeilen.</summary>
    public string NewNumber { get; }

    /// <summary>Anzeigetext inklusive vorangestelltem Diff-Zeichen (Kopfinformation bei Kopfzeilen).</summary>
    public string Text { get; }

    /// <summary>Hinzugefügte Datei-Zeile.</summary>
    public bool IsAdded { get; }

    /// <summary>Entfernte Datei-Zeile.</summary>
    public bool IsRemoved { get; }

    /// <summary>Kopfzeile eines Hunks (<c>@@ … @@ Bezeichnung</c>).</summary>
    public bool IsHeader { get; }

    /// <summary>
    /// Inhaltszeile eines Hunks (gesetzt für jede Zeile eines geparsten Diffs außer den Kopfzeilen).
    /// </summary>
    public bool HasMarker { get; private init; }

    /// <summary>
    /// Index des Hunks im geparsten Diff (<c>-1</c> für Zeilen aus einfachem Text).
    /// </summary>
    public int HunkIndex { get; private init; } = -1;

    /// <summary>
    /// Zeilenindex innerhalb des Hunks im geparsten Diff (<c>-1</c> für Kopfzeilen und nicht-Hunk-Zeilen).
    /// </summary>
    public int LineIndex { get; private init; } = -1;

    /// <summary>Hinzugefügte oder entfernte Zeile.</summary>
    public bool IsChange => IsAdded || IsRemoved;

    /// <summary>
    /// Zerlegt einfachen Text (Datei-Inhalt oder Diff ohne geparste Hunks) zeilenweise
    /// für den eingebetteten Viewer. Die abschließende Leerzeile eines newline-endenden
    /// Textes wird nicht eingereiht; eine Leerzeile in der Mitte oder eine
    /// Datei nur aus Leerzeilen bleibt.
    /// </summary>
    public static IReadOnlyList<DiffLineItem> Plain(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // CRLF is normalized first so that no stray carriage return stays at the end of each shown
        // line.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // A text ending in a newline splits into one extra empty element, which is dropped; e.g.
        // "a\nb\n" gives three parts but two rows. A lone empty part is kept, so an empty text
        // still yields one blank row numbered 1.
        var count = lines.Length > 1 && lines[^1].Length == 0 ? lines.Length - 1 : lines.Length;
        var result = new DiffLineItem[count];
        for (var i = 0; i < count; i++)
        {
            // Plain rows only fill the new-number column and keep HunkIndex and LineIndex at -1,
            // so they can never be picked for staging.
            result[i] = new DiffLineItem(
                string.Empty,
                (i + 1).ToString(CultureInfo.InvariantCulture),
                lines[i],
                isAdded: false,
                isRemoved: false,
                isHeader: false);
        }
        return result;
    }

    /// <summary>
    /// Flache Zeilenliste eines geparsten Diffs: je Hunk eine Kopfzeile und die Inhaltszeilen.
    /// </summary>
    public static IReadOnlyList<DiffLineItem> From(IReadOnlyList<GitDiffHunk> hunks)
    {
        var rows = new List<DiffLineItem>();
        for (var hunkIndex = 0; hunkIndex < hunks.Count; hunkIndex++)
        {
            var hunk = hunks[hunkIndex];
            // The invariant culture keeps the numbers in the header free of culture-specific digit
            // formatting.
            var header = string.Create(
                CultureInfo.InvariantCulture,
                $"@@ -{hunk.OldStart},{hunk.OldCount} +{hunk.NewStart},{hunk.NewCount} @@ {hunk.Section}");
            // The header row carries the hunk index but LineIndex stays -1; selecting it means the
            // whole hunk.
            rows.Add(new DiffLineItem(string.Empty, string.Empty, header, false, false, true) { HunkIndex = hunkIndex });
            for (var lineIndex = 0; lineIndex < hunk.Lines.Count; lineIndex++)
            {
                var line = hunk.Lines[lineIndex];
                // The sign is prefixed to the text so that added and removed lines differ even
                // without colors.
                var sign = line.Kind switch
                {
                    GitDiffLineKind.Added => "+",
                    GitDiffLineKind.Removed => "-",
                    _ => " " // unverändert
                };
                // The no-newline marker is appended to the display text only; staging uses the
                // indices, not this text.
                var suffix = line.NoNewlineAtEndOfFile ? Localizer.Current["Diff.NoNewline"] : string.Empty;
                rows.Add(new DiffLineItem(
                    Format(line.OldLineNumber),
                    Format(line.NewLineNumber),
                    sign + line.Text + suffix,
                    isAdded: line.Kind == GitDiffLineKind.Added,
                    isRemoved: line.Kind == GitDiffLineKind.Removed,
                    isHeader: false)
                { HasMarker = true, HunkIndex = hunkIndex, LineIndex = lineIndex });
            }
        }
        return rows;
    }

    private static string Format(int? number)
        => number?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
}
