/*
 * Prints a conflicts report as plain text. With no conflicts it writes a single message line;
 * otherwise it writes a count line, then one line per file with its code, its path passed through
 * displayPath, and a structural marker for asset files.
 */
using Graft.Application.Reports;
using System;
using System.IO;
using Graft.Core.Text;

namespace Graft.Cli;

internal static class ConflictsTextFormatter
{
    public static void Write(TextWriter writer, ConflictsReport report, Func<string, string>? displayPath = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(report);
        // With no mapping supplied, paths print unchanged.
        displayPath ??= path => path;
        if (!report.HasConflicts)
        {
            writer.WriteLine(Texts.Get("Cli.ConflictsTextFormatter.99"));
            return;
        }

        writer.WriteLine(Texts.FormatInvariant(
            "Cli.ConflictsTextFormatter.100", report.Files.Count));
        foreach (var file in report.Files)
        {
            writer.WriteLine($"{file.Code} {displayPath(file.Path)}{(file.IsAsset ? Texts.Get("Cli.Conflicts.Structural") : string.Empty)}");
        }
    }

}
