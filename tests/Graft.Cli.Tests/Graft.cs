using System.Diagnostics;
using System.Text.Json;
using Graft.Core.Git.Tests;

namespace Graft.Cli.Tests;

/// <summary>
/// Runs the built <c>graft</c> program from its start, as a user does, with a temporary data
/// folder and git reading no global or system config.
/// </summary>
internal static class Graft
{
    public sealed record Run(int Exit, string Out, string Err)
    {
        public JsonElement Json => JsonDocument.Parse(Out).RootElement;
    }

    private static readonly string DataDir = Directory.CreateTempSubdirectory("graft-cli-data-").FullName;

    public static Run In(TempRepo repo, params string[] args) => At(repo.WorkTree, repo.Environment, null, args);

    public static Run At(string folder, IReadOnlyDictionary<string, string>? environment, string? input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
        };
        // The test project's runtime config: with the in-process stand-in server it takes the
        // ASP.NET framework, whose Microsoft.Extensions assemblies then are not copied beside graft.dll.
        start.ArgumentList.Add("exec");
        start.ArgumentList.Add("--runtimeconfig");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Graft.Cli.Tests.runtimeconfig.json"));
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "graft.dll"));
        foreach (var argument in args)
        {
            start.ArgumentList.Add(argument);
        }

        start.Environment["GRAFT_DATA_DIR"] = DataDir;
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
        {
            start.Environment[key] = value;
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (input is not null)
        {
            process.StandardInput.Write(input);
        }

        process.StandardInput.Close();
        Assert.True(process.WaitForExit(120_000), "graft did not finish");
        return new Run(process.ExitCode, output.Result, error.Result);
    }
}
