namespace Graft.Core.Git;

//The filesystem operations the git locator needs to inspect the candidate locations.
public interface IGitDiscoveryFileSystem
{
    //True when the path is a file that can be executed. On Linux this checks the execute permission; interpreter
    //availability is verified separately by actually running the executable.
    bool IsExecutableFile(string path);

    //The names of the immediate subdirectories of the parent directory whose name starts with the prefix. The
    //comparison follows the platform's filesystem casing rules, so 'bin' and 'Bin' are the same directory on a case-
    //insensitive volume and distinct on a case-sensitive one.
    IReadOnlyList<string> SubdirectoriesStartingWith(string parent, string prefix);
}
