/*
 * Writes one line per submodule in the style of git submodule status, or a single message when
 * there are none.
 */
using Graft.Application.Reports;
using Graft.Core.Text;

namespace Graft.Cli;

/// <summary>Git's submodule status vocabulary in text: a marker, the short commit, then the path,
/// its description and any URL.</summary>
internal static class SubmodulesTextFormatter
{
    public static void Write(TextWriter output, SubmodulesReport report)
    {
        if (report.Submodules.Count == 0)
        {
            output.WriteLine(Texts.Get("Cli.SubmodulesTextFormatter.171"));
            return;
        }
        foreach (SubmoduleDto submodule in report.Submodules)
        {
            // Any other status string gets a space marker.
            char marker = submodule.Status switch
            {
                "notInitialized" => '-', "modifiedCommit" => '+', "conflict" => 'U', _ => ' '
            };
            string describe = submodule.Describe is null ? string.Empty : " (" + submodule.Describe + ")";
            string url = submodule.Url is null ? string.Empty : " " + submodule.Url;
            // The commit is cut to its first twelve characters, and the description and URL parts
            // stay empty when null.
            output.WriteLine($"{marker}{submodule.Commit[..Math.Min(12, submodule.Commit.Length)]} {submodule.Path}{describe}{url}");
        }
    }
}
