using System.Diagnostics;

namespace Graft.Tests;

/// <summary>
/// stubs/HostingServer started from its build output (the test's own configuration and framework)
/// on a free 127.0.0.1 port, reading pull request heads from the bare repositories under
/// <see cref="GitRoot"/>; ended, and its folder removed, on dispose.
/// </summary>
internal sealed class StandInServer : IDisposable
{
    private readonly Process _server;

    public StandInServer()
    {
        GitRoot = Directory.CreateTempSubdirectory("graft-hosted-").FullName;
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var argument in new[] { Path.Combine(root, "stubs", "HostingServer", "bin", output.Parent.Name, output.Name, "HostingServer.dll"), "--urls", "http://127.0.0.1:0", "--git-root", GitRoot })
        {
            start.ArgumentList.Add(argument);
        }

        _server = Process.Start(start)!;
        Url = _server.StandardOutput.ReadLine()!.Split(' ').Last();
    }

    /// <summary>The server's address, e.g. <c>http://127.0.0.1:40123</c>.</summary>
    public string Url { get; }

    /// <summary>Where bare repositories <c>&lt;owner&gt;/&lt;repo&gt;.git</c> are read from.</summary>
    public string GitRoot { get; }

    public void Dispose()
    {
        _server.Kill(entireProcessTree: true);
        _server.Dispose();
        Directory.Delete(GitRoot, true);
    }
}
