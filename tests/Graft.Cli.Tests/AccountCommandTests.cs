/*
 * Runs the built graft account commands as separate processes against a local hosting server. It
 * checks exit codes, JSON and text output, and what the system secret store holds afterwards. Each
 * test instance has its own temporary working folder and its own server. The server's URL filters
 * the listings, so accounts left by other runs are ignored. StoredToken asks secret-tool directly,
 * so the secret store is checked without going through graft.
 */
using System.Diagnostics;
using System.Text.Json;

using Graft.Tests;

namespace Graft.Cli.Tests;

/// <summary>
/// graft account add | list | test | remove against stubs/HostingServer (its build output, started
/// on a free 127.0.0.1 port) and the real Linux secret store (run under a session bus with an
/// unlocked gnome-keyring, as .ci/run does).
/// </summary>
public sealed class AccountCommandTests : IDisposable
{
    /// <summary>
    /// Used as the working directory of every graft run.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("graft-accounts-").FullName;
    private readonly StandInServer _server = new();

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// No extra environment is set; input, when given, is written to graft's standard input.
    /// </summary>
    private Graft.Run Account(string? input, params string[] args) => Graft.At(_folder, null, input, ["account", .. args]);

    /// <summary>
    /// The token goes through stdin with a trailing newline for --token-stdin, so it never appears
    /// among the arguments.
    /// </summary>
    private Graft.Run Add(string provider, string token) =>
        Account(token + "\n", "add", "--provider", provider, "--server", _server.Url, "--token-stdin", "--json");

    /// <summary>The accounts on this test's server, by id, from <c>account list --json</c>.</summary>
    private Dictionary<string, JsonElement> Listed() => Account(null, "list", "--json").Json.GetProperty("accounts")
        .EnumerateArray().Where(a => a.GetProperty("server").GetString() == _server.Url)
        .ToDictionary(a => a.GetProperty("id").GetString()!);

    /// <summary>The token secret-tool finds for an account id, or null.</summary>
    private static string? StoredToken(string id)
    {
        // Looks up the secret by the attributes service=graft and account=graft:<id>.
        var start = new ProcessStartInfo("secret-tool") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "lookup", "service", "graft", "account", "graft:" + id })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit, such as when nothing matches, gives null. The output is returned
        // unchanged, so the comparison with "alice-1" expects no trailing newline.
        return process.ExitCode == 0 ? output : null;
    }

    [Fact]
    public void TokenAccountsAreAddedListedTestedAndRemoved()
    {
        // The server accepts "alice-1" and reports the login alice; the account is stored with
        // auth "pat".
        var github = Add("github", "alice-1");
        Assert.Equal((0, "alice", "pat"), (github.Exit, github.Json.GetProperty("account").GetProperty("login").GetString(),
            github.Json.GetProperty("account").GetProperty("auth").GetString()));
        var githubId = github.Json.GetProperty("account").GetProperty("id").GetString()!;
        // Added without --json, so its id is taken from the listing instead.
        var gitlab = Account("bob-1\n", "add", "--provider", "gitlab", "--server", _server.Url, "--token-stdin");
        Assert.Equal(0, gitlab.Exit);
        var gitlabId = Listed().Single(a => a.Value.GetProperty("provider").GetString() == "gitlab").Key;
        Assert.Equal("alice-1", StoredToken(githubId));

        var text = Account(null, "list");
        Assert.Equal(0, text.Exit);
        // Text listing: id, provider, server, login and auth in parentheses, separated by two
        // spaces.
        Assert.Contains($"{githubId}  github  {_server.Url}  alice  (pat)", text.Out);
        Assert.Contains($"{gitlabId}  gitlab  {_server.Url}  bob  (pat)", text.Out);

        var test = Account(null, "test", gitlabId, "--json");
        Assert.Equal((0, true, "bob"), (test.Exit, test.Json.GetProperty("ok").GetBoolean(), test.Json.GetProperty("login").GetString()));

        foreach (var id in new[] { githubId, gitlabId })
        {
            var removed = Account(null, "remove", id, "--json");
            Assert.Equal((0, id), (removed.Exit, removed.Json.GetProperty("account").GetProperty("id").GetString()));
            // Removing an account also deletes its secret.
            Assert.Null(StoredToken(id));
        }

        Assert.Empty(Listed());
        // Testing an account that no longer exists exits with 6.
        Assert.Equal(6, Account(null, "test", githubId).Exit);
    }

    [Fact]
    public void DeviceSignInShowsTheCodeOnStderrThenAddsAnOAuthAccount()
    {
        var added = Account(null, "add", "--provider", "github", "--server", _server.Url, "--device", "--client-id", "x", "--json");

        Assert.Equal(0, added.Exit);
        // The device-code prompt goes to stderr, which keeps stdout as parseable JSON.
        Assert.Contains("Cli.CliRunner.Account.31", added.Err);
        var account = added.Json.GetProperty("account");
        Assert.Equal(("octocat", "oauth"), (account.GetProperty("login").GetString(), account.GetProperty("auth").GetString()));
        var id = account.GetProperty("id").GetString()!;
        // The stored OAuth token begins with "octocat-".
        Assert.StartsWith("octocat-", StoredToken(id));
        Assert.Equal(0, Account(null, "remove", id).Exit);
    }

    [Fact]
    public void RefusedTokensUnsupportedSignInAndMissingSecretStoreAddNoAccount()
    {
        // A token passed as an argument and device sign-in for bitbucket are both refused as usage
        // errors (exit 2).
        Assert.Equal(2, Account(null, "add", "--provider", "github", "--server", _server.Url, "--token", "alice-1").Exit);
        Assert.Equal(2, Account(null, "add", "--provider", "bitbucket", "--device").Exit);

        // The server rejects "bad-1"; graft exits 6 with the error code "hosting".
        var rejected = Add("gitlab", "bad-1");
        Assert.Equal((6, "hosting"), (rejected.Exit, rejected.Json.GetProperty("error").GetProperty("code").GetString()));

        // Pointing the session bus at a missing socket makes the secret store unreachable, so the
        // add fails with 6 and leaves no account listed.
        var noStore = Graft.At(_folder, new Dictionary<string, string> { ["DBUS_SESSION_BUS_ADDRESS"] = "unix:path=/nonexistent" },
            "carol-1\n", "account", "add", "--provider", "github", "--server", _server.Url, "--token-stdin");
        Assert.Equal(6, noStore.Exit);
        Assert.Empty(Listed());
    }
}
