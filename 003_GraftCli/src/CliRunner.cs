/*
 * Dispatches a parsed command line to the handler for its kind. The handler runs against git,
 * hosting accounts or standalone files, and each outcome becomes an exit code plus either a text
 * view or one JSON document on stdout. RunAsync is the single entry point: it picks the JSON
 * context, opens a logging scope, and turns cancellation, git failures and any other exception
 * into error reports. ExecuteAsync answers commands that need no repository straight away and
 * opens a RepositorySession for the rest, disposing it once the handler finishes. Every handler
 * reports through WriteReport and Fail, which share the _context field set at the start of
 * RunAsync, and maps its outcome to the shared exit-code constants through small static mappers.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

using Graft.Application.Assets;
using Graft.Application.Reports;
using Graft.Application.Repositories;
using Graft.Core.Git;
using Graft.Core.Merge;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Cli;

/// <summary>
/// Executes a parsed command line and writes either the text view or the JSON report.
///
/// In JSON mode stdout carries exactly one JSON document per invocation; progress and any
/// unexpected exception stay on stderr, so a pipe never receives a truncated or partly
/// formatted report. Every command exits through here, so logging a command's outcome
/// once covers the whole tool without touching a single handler.
/// </summary>
internal sealed partial class CliRunner
{
    /// <summary>
    /// Exit codes are the tool's contract with scripts. NotDiffable and NotWritable share 4, so a
    /// script cannot tell an asset that cannot be compared from an unwritable save by the code alone; the JSON
    /// "code" field carries the difference.
    /// </summary>
    private const int Success = 0;
    private const int GenericFailure = 1;
    private const int UsageError = 2;
    private const int RepositoryError = 3;
    private const int NotDiffable = 4;
    private const int NotWritable = 4;
    private const int Internal = 5;
    private const int HostingError = 6;
    /// <summary>
    /// Exit code for a run cancelled through the token. 130 follows the shell convention of 128
    /// plus the interrupt signal number.
    /// </summary>
    private const int Interrupted = 130;

    /// <summary>
    /// Opens the repository that holds a directory. ExecuteAsync checks the result's Location and
    /// reports a repository failure when it is null.
    /// </summary>
    private readonly IRepositoryOpener _opener;
    /// <summary>
    /// Builds the session that every repository-bound handler works through. ExecuteAsync creates
    /// one per run and disposes it with await using.
    /// </summary>
    private readonly Func<RepositoryLocation, RepositorySession> _createSession;
    /// <summary>
    /// stdout carries the text view or, in JSON mode, exactly one document per run. RunAsync
    /// flushes it before returning.
    /// </summary>
    private readonly TextWriter _output;
    /// <summary>
    /// stderr takes error lines, hints, sign-in prompts and clone progress, so none of them mix
    /// into the JSON on stdout.
    /// </summary>
    private readonly TextWriter _error;
    private readonly string _version;
    private readonly ILogger<CliRunner> _logger;
    /// <summary>
    /// Resolved on first use only, so commands that never touch the invocation directory never
    /// resolve it.
    /// </summary>
    private readonly Lazy<string> _currentDirectory;
    /// <summary>
    /// Optional factories. Each handler that needs one calls it, and throws
    /// InvalidOperationException when it was not supplied.
    /// </summary>
    private readonly Func<StandaloneFileService>? _files;
    private readonly Func<GitCloner>? _cloner;
    private readonly Func<GitInstanceDiscovery>? _discovery;
    /// <summary>
    /// Bundles the account store, stdin reader, device-flow client and client-id lookup used by the
    /// account subcommands. When it is null, AccountAsync throws.
    /// </summary>
    private readonly AccountCommandServices? _accountServices;

    /// <summary>
    /// Handles the account subcommands. List, Remove and Test are matched explicitly; every other
    /// action falls to the default arm and is treated as adding an account. A hosting failure from
    /// any step is mapped by FailHosting to exit 2 or exit 6.
    /// </summary>
    private async Task<int> AccountAsync(CliCommand command, CancellationToken cancellationToken)
    {
        // The throw is caught by RunAsync's general handler, so a missing configuration surfaces
        // as an internal failure with exit 5.
        var services = _accountServices ?? throw new InvalidOperationException(
            "The account services are not configured.");
        var request = command.Account;
        var json = command.Json;
        switch (request.Action)
        {
            case AccountAction.List:
                var accounts = services.Accounts.List();
                // The JSON report always carries the full list. The text view prints a fixed
                // message when the list is empty, and otherwise one line per account.
                WriteReport(
                    json,
                    new AccountListReport(ReportSchema.Version, "account list",
                        [.. accounts.Select(ToDto)]),
                    static c => c.AccountListReport,
                    () =>
                    {
                        if (accounts.Count == 0)
                        {
                            _output.WriteLine(Texts.Get("Cli.CliRunner.Account.24"));
                        }

                        foreach (var account in accounts)
                        {
                            // Columns are separated by two spaces: id, lowercase provider, server
                            // URL, login, and the auth kind in parentheses, which AuthName makes
                            // either (oauth) or (pat).
                            _output.WriteLine(
                                $"{account.Id}  {ProviderName(account.Provider)}  {account.ServerUrl}  {account.Login}  ({AuthName(account.Auth)})");
                        }
                    });
                return Success;
            case AccountAction.Remove:
                // The null-forgiving operator means this path relies on AccountId being set for
                // remove. The same holds for test below.
                var removed = await services.Accounts.RemoveAsync(
                    request.AccountId!, cancellationToken).ConfigureAwait(false);
                // When Failure is set, Value is not read. The property pattern binds the failure
                // for FailHosting.
                if (removed.Failure is { } removeFailure)
                {
                    return FailHosting(removeFailure, json);
                }

                WriteReport(
                    json,
                    new AccountReport(ReportSchema.Version, "account remove", ToDto(removed.Value)),
                    static c => c.AccountReport,
                    () => _output.WriteLine(Texts.Format(
                        "Cli.CliRunner.Account.25", removed.Value.Login,
                        removed.Value.ServerUrl)));
                return Success;
            case AccountAction.Test:
                var verified = await services.Accounts.TestAsync(
                    request.AccountId!, cancellationToken).ConfigureAwait(false);
                if (verified.Failure is { } verifyFailure)
                {
                    return FailHosting(verifyFailure, json);
                }

                var user = verified.Value;
                WriteReport(
                    json,
                    new AccountTestReport(ReportSchema.Version, "account test", request.AccountId!, true,
                        user.Login, user.DisplayName),
                    static c => c.AccountTestReport,
                    () => _output.WriteLine(Texts.Format(
                        "Cli.CliRunner.Account.26", user.Login, user.DisplayName)));
                return Success;
            default:
                // Add is the fallthrough, so any action not listed above reaches AddAccountAsync.
                return await AddAccountAsync(request, services, json, cancellationToken)
                    .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Obtains a token either from stdin, as a personal access token, or through an OAuth
    /// device-flow sign-in, and then stores the account. The auth kind starts as Pat and switches
    /// to OAuth only on the device-flow path, so the stored account records how its token was
    /// obtained.
    /// </summary>
    private async Task<int> AddAccountAsync(
        AccountRequest request, AccountCommandServices services, bool json,
        CancellationToken cancellationToken)
    {
        // Provider is asserted present; .Value unwraps the nullable enum.
        var provider = request.Provider!.Value;
        string token;
        var auth = Graft.Hosting.Accounts.AccountAuthKind.Pat;
        if (request.TokenStdin)
        {
            // The whole of stdin is read and then trimmed. A token piped with a trailing newline,
            // such as "abc\n", is therefore stored as "abc".
            token = (await services.Input.ReadToEndAsync(cancellationToken).ConfigureAwait(false))
                .Trim();
            // Input that is empty or only whitespace trims to length 0. It is refused as a usage
            // error with exit 2, before any network call.
            if (token.Length == 0)
            {
                return Fail("usage", UsageError, Texts.Get("Cli.CliRunner.Account.27"),
                    json);
            }
        }
        else
        {
            auth = Graft.Hosting.Accounts.AccountAuthKind.OAuth;
            var signIn = await SignInWithDeviceFlowAsync(request, provider, services,
                cancellationToken).ConfigureAwait(false);
            if (signIn.Failure is { } failure)
            {
                return FailHosting(failure, json);
            }

            // Value is asserted non-null because SignInWithDeviceFlowAsync returns Ok only
            // together with a token.
            token = signIn.Value!;
        }

        // Server is passed to AddAsync exactly as the user gave it, possibly null. The device-flow
        // path normalizes it separately for its own use.
        var added = await services.Accounts.AddAsync(
            new Graft.Hosting.Accounts.AddAccountRequest(
                provider, request.Server, token, auth),
            cancellationToken).ConfigureAwait(false);
        if (added.Failure is { } addFailure)
        {
            return FailHosting(addFailure, json);
        }

        var account = added.Value;
        WriteReport(
            json,
            new AccountReport(ReportSchema.Version, "account add", ToDto(account)),
            static c => c.AccountReport,
            () => _output.WriteLine(Texts.Format(
                "Cli.CliRunner.Account.28", account.Login, account.ServerUrl, account.Id)));
        return Success;
    }

    /// <summary>
    /// Runs the OAuth device authorization flow. It normalizes the server, finds the provider's
    /// device endpoints, picks a client id, starts the flow, shows the user code on stderr and
    /// polls until the flow ends. Each early step returns a failed HostingResult instead of
    /// throwing, so AddAccountAsync maps all of them through FailHosting.
    /// </summary>
    private async Task<Graft.Hosting.HostingResult<string>> SignInWithDeviceFlowAsync(
        AccountRequest request, Graft.Hosting.Accounts.HostingProviderKind provider,
        AccountCommandServices services, CancellationToken cancellationToken)
    {
        var server = Graft.Hosting.Providers.HostingServer.Normalize(provider, request.Server);
        if (server.Failure is { } serverFailure)
        {
            return Graft.Hosting.HostingResult.Fail<string>(serverFailure);
        }

        // A null result means no device-flow endpoints exist for this provider and server. This
        // becomes NotSupported, which FailHosting turns into a usage error with exit 2.
        var endpoints = Graft.Hosting.OAuth.DeviceFlowEndpoints.For(provider, server.Value!);
        if (endpoints is null)
        {
            return Graft.Hosting.HostingResult.Fail<string>(
                Graft.Hosting.HostingFailureKind.NotSupported,
                Texts.Format(
                    "Cli.CliRunner.Account.29", ProviderName(provider)));
        }

        // A client id given on the command line wins. Otherwise one is looked up among the
        // configured ids for this provider and the normalized server, and a null result ends the
        // sign-in as NotSupported.
        var clientId = request.ClientId
            ?? Graft.Hosting.OAuth.OAuthClientIds.Resolve(
                services.ClientIds(), provider, server.Value!);
        if (clientId is null)
        {
            return Graft.Hosting.HostingResult.Fail<string>(
                Graft.Hosting.HostingFailureKind.NotSupported,
                Texts.Format(
                    "Cli.CliRunner.Account.30", server.Value!));
        }

        var started = await services.DeviceFlow.StartAsync(
            endpoints, clientId, cancellationToken).ConfigureAwait(false);
        if (started.Failure is { } startFailure)
        {
            return Graft.Hosting.HostingResult.Fail<string>(startFailure);
        }

        var device = started.Value!;
        // Sign-in instructions go to stderr so that, in JSON mode, stdout still carries only the
        // final report.
        _error.WriteLine(Texts.Format(
            "Cli.CliRunner.Account.31", device.VerificationUri, device.UserCode));
        // The complete verification URI is printed as an extra line only when the provider
        // returned one.
        if (device.VerificationUriComplete is { } complete)
        {
            _error.WriteLine(Texts.Format("Cli.CliRunner.Account.32", complete));
        }

        _error.WriteLine(Texts.Get("Cli.CliRunner.Account.33"));

        // PollAsync returns once the flow has ended. A token is taken only for Authorized; every
        // other status becomes Unauthorized, carrying the flow's message or a default text.
        var signIn = await services.DeviceFlow.PollAsync(
            endpoints, clientId, device, cancellationToken).ConfigureAwait(false);
        return signIn.Status == Graft.Hosting.OAuth.DeviceFlowStatus.Authorized
            ? Graft.Hosting.HostingResult.Ok(signIn.Token!)
            : Graft.Hosting.HostingResult.Fail<string>(
                Graft.Hosting.HostingFailureKind.Unauthorized,
                signIn.Message ?? Texts.Get("Cli.CliRunner.Account.34"));
    }

    /// <summary>
    /// Maps a hosting failure to a code and an exit value. InvalidInput and NotSupported count as
    /// caller mistakes and give "usage" with exit 2; every other kind gives "hosting" with exit 6.
    /// For example, a provider with no device-flow endpoints yields NotSupported and so exits 2.
    /// </summary>
    private int FailHosting(Graft.Hosting.HostingFailure failure, bool json)
    {
        var code = failure.Kind is Graft.Hosting.HostingFailureKind.InvalidInput or
            Graft.Hosting.HostingFailureKind.NotSupported
            ? "usage"
            : "hosting";
        var exit = code == "usage" ? UsageError : HostingError;
        return Fail(code, exit, failure.Message, json);
    }

    /// <summary>
    /// Flattens an account into the report shape, using the same lowercase provider name and auth
    /// name as the text view.
    /// </summary>
    private static AccountDto ToDto(Graft.Hosting.Accounts.HostingAccount account) =>
        new(account.Id, ProviderName(account.Provider), account.ServerUrl,
            account.Login, account.DisplayName, AuthName(account.Auth), account.Created);

    /// <summary>
    /// Lowercases the enum member name with the invariant culture, so the result does not depend on
    /// the user's locale.
    /// </summary>
    private static string ProviderName(Graft.Hosting.Accounts.HostingProviderKind kind) =>
        kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Only OAuth maps to "oauth"; every other kind prints as "pat".
    /// </summary>
    private static string AuthName(Graft.Hosting.Accounts.AccountAuthKind kind) =>
        kind == Graft.Hosting.Accounts.AccountAuthKind.OAuth ? "oauth" : "pat";

    /// <summary>
    /// Runs a bisect subcommand. "status" only reads state and always exits 0. "start", "reset" and
    /// the marks each return a GitBisectResult, which is mapped to one report and written before
    /// any error line, so JSON mode still gets its document when the step fails.
    /// </summary>
    private async Task<int> BisectAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var feature = command.Feature!;
        Graft.Core.Git.Bisect.GitBisectResult result;

        switch (feature.Action)
        {
            case "status":
                var state = await session.ReadBisectStateAsync(cancellationToken)
                    .ConfigureAwait(false);
                var status = BisectReportMapper.MapStatus(state);

                WriteReport(
                    command.Json,
                    status,
                    static c => c.BisectReport,
                    () => BisectTextFormatter.Write(_output, status));

                return Success;

            // The first operand is passed on its own and the remaining operands as a list. With
            // "start a b c", that is "a" and ["b", "c"].
            case "start":
                result = await session.StartBisectAsync(
                        feature.Operands[0], [.. feature.Operands.Skip(1)], cancellationToken)
                    .ConfigureAwait(false);
                break;

            case "reset":
                result = await session.ResetBisectAsync(cancellationToken).ConfigureAwait(false);
                break;

            default:
                // "good" and "bad" map directly; any other action that reaches this arm is treated
                // as Skip.
                var mark = feature.Action switch
                {
                    "good" => Graft.Core.Git.Bisect.GitBisectMark.Good,
                    "bad" => Graft.Core.Git.Bisect.GitBisectMark.Bad,
                    _ => Graft.Core.Git.Bisect.GitBisectMark.Skip,
                };
                // The revision to mark is optional; with no operand, null is passed.
                result = await session.MarkBisectAsync(
                        mark, feature.Operands.Count > 0 ? feature.Operands[0] : null,
                        cancellationToken)
                    .ConfigureAwait(false);
                break;
        }

        // The action name is passed with the result so the one report shape covers start, reset
        // and every mark.
        var report = BisectReportMapper.Map(feature.Action, result);

        WriteReport(
            command.Json,
            report,
            static c => c.BisectReport,
            () => BisectTextFormatter.Write(_output, report));

        // A failed result has already produced its report above. stderr then gets the prefix and
        // git's message, or a default text when there is none, and the run exits 3.
        if (!result.Succeeded)
        {
            _error.WriteLine(Texts.Get(
                "Cli.CliRunner.Bisect.35") + (result.Message ?? Texts.Get(
                "Cli.CliRunner.Bisect.36")));
        }

        return result.Succeeded ? Success : RepositoryError;
    }

    /// <summary>
    /// Reads the branch snapshot and renders it. There is no failure branch here, so any exception
    /// from the read propagates to RunAsync, which maps it to an exit code.
    /// </summary>
    private async Task<int> BranchesAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var snapshot = await session.ReadBranchesAsync(cancellationToken).ConfigureAwait(false);
        var report = BranchesReportMapper.Map(snapshot);

        WriteReport(
            command.Json,
            report,
            static c => c.BranchesReport,
            () => BranchesTextFormatter.Write(_output, report));

        return Success;
    }

    /// <summary>
    /// The optional services are stored before the null checks, and only the six required arguments
    /// are validated. A missing optional factory is reported later, when a command first needs it.
    /// </summary>
    public CliRunner(
        IRepositoryOpener opener,
        Func<RepositoryLocation, RepositorySession> createSession,
        TextWriter output,
        TextWriter error,
        string version,
        ILogger<CliRunner> logger,
        string? currentDirectory = null,
        Func<StandaloneFileService>? files = null,
        Func<GitCloner>? cloner = null,
        Func<GitInstanceDiscovery>? discovery = null,
        AccountCommandServices? accountServices = null)
    {
        _files = files;
        _cloner = cloner;
        _discovery = discovery;
        _accountServices = accountServices;
        ArgumentNullException.ThrowIfNull(opener);
        ArgumentNullException.ThrowIfNull(createSession);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(error);
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(logger);

        _opener = opener;
        _createSession = createSession;
        _output = output;
        _error = error;
        _version = version;
        _logger = logger;
        // The canonical directory is computed lazily, from the given directory or, when none is
        // given, from the process's current directory. It is then reused for every path resolution
        // in the run.
        _currentDirectory = new Lazy<string>(
            () => CanonicalPath.Resolve(
                currentDirectory ?? Directory.GetCurrentDirectory()));
    }

    /// <summary>
    /// Runs a command whose parsing already succeeded.
    /// </summary>
    public async Task<int> RunAsync(CliParseResult parsed, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parsed);

        // Used only for logging; a run with no parsed command logs under the name "invalid".
        var command = parsed.Command?.Name ?? "invalid";
        var json = parsed.JsonRequested;
        // Set before anything runs, because every WriteReport call in this run serializes through
        // the context chosen here.
        _context = parsed.PrettyRequested ? CliJsonContext.Pretty : CliJsonContext.Output;

        // The scope tags every log entry of this run with a short id: the first 8 hex characters
        // of a new GUID in "N" format, which has 32 digits and no hyphens.
        using var scope = _logger.BeginScope(
            new Dictionary<string, object> { ["OperationId"] = Guid.NewGuid().ToString("N")[..8] });

        // The timestamp is taken before the command starts, so the logged duration covers handling
        // and any error reporting.
        var started = Stopwatch.GetTimestamp();
        LogStarted(command, json);

        int exitCode;

        try
        {
            // A parse failure arrives here without a command. It is reported as a usage error with
            // the parser's message, or a default text, plus the short usage hint on stderr.
            exitCode = parsed.Command is { } runnable
                ? await ExecuteAsync(runnable, cancellationToken).ConfigureAwait(false)
                : Fail("usage", UsageError, parsed.Error ?? Texts.Get("Cli.CliRunner.66"), json,
                    UsageText.Hint);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The when filter limits exit 130 to a cancellation that was actually requested
            // through this token. An OperationCanceledException from any other source falls to the
            // general handler as an internal error.
            exitCode = Fail("interrupted", Interrupted, Texts.Get("Cli.CliRunner.67"), json);
        }
        catch (GitCommandFailedException exception)
        {
            // Git failures leave the handlers as exceptions. They are logged with the exception
            // attached and reported to the user with a fixed message and exit 3.
            LogGitFailed(command, exception);
            exitCode = Fail("repository", RepositoryError, Texts.Get("Cli.CliRunner.68"), json);
        }
        catch (Exception exception)
        {
            // Any other exception is logged in full, but only a generic message reaches the user.
            // This keeps stack traces out of stdout and out of the JSON report.
            LogUnexpected(command, exception);
            exitCode = Fail("internal", Internal, Texts.Get("Cli.CliRunner.69"), json);
        }

        // Flushed with CancellationToken.None so that output already written still reaches the
        // reader after a cancellation.
        await _output.FlushAsync(CancellationToken.None).ConfigureAwait(false);

        var elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;

        LogCompleted(command, exitCode, elapsed);

        return exitCode;
    }

    /// <summary>
    /// Routes a command in two stages. Help, version and the commands that work without a
    /// repository return from the first switch. Everything else resolves a repository, opens a
    /// session and dispatches by kind: commands carrying a Feature request go to FeatureAsync, and
    /// any remaining kind is treated as a diff.
    /// </summary>
    private async Task<int> ExecuteAsync(CliCommand command, CancellationToken cancellationToken)
    {
        switch (command.Kind)
        {
            case CliCommandKind.Help:
                // Help is always plain text, even when JSON was requested.
                _output.WriteLine(UsageText.Full);
                return Success;

            case CliCommandKind.Version:
                WriteReport(
                    command.Json,
                    new VersionReport(ReportSchema.Version, "version", _version),
                    static c => c.VersionReport,
                    () => _output.WriteLine("graft " + _version));
                return Success;

            // These two arrive as whole commands and finish the tool itself, because git
            // invokes them directly and never reaches the repository query commands.
            case CliCommandKind.Textconv:
                return await TextconvAsync(command, cancellationToken).ConfigureAwait(false);
            case CliCommandKind.Difftool:
                return await DifftoolAsync(command, cancellationToken).ConfigureAwait(false);
            case CliCommandKind.Clone:
                return await CloneAsync(command, cancellationToken).ConfigureAwait(false);
            case CliCommandKind.GitInstances:
                return await GitInstancesAsync(command, cancellationToken).ConfigureAwait(false);
            case CliCommandKind.Account:
                return await AccountAsync(command, cancellationToken).ConfigureAwait(false);
        }

        // An explicit repository path takes precedence over the invocation directory.
        var directory = command.Repository ?? CurrentDirectory;
        var opened = await _opener.OpenAsync(directory, cancellationToken)
            .ConfigureAwait(false);

        var location = opened.Location;
        if (location is null)
        {
            // Logged with the directory that was tried. The user sees the opener's own error when
            // it has one, otherwise a default text, with exit 3.
            LogRepositoryNotOpened(directory);
            return Fail("repository",
                RepositoryError,
                opened.Error ?? Texts.Get("Cli.CliRunner.70"),
                command.Json);
        }

        // The session is disposed when the switch expression below completes, after the chosen
        // handler has finished all of its awaits.
        await using var session = _createSession(location);

        return command.Kind switch
        {
            CliCommandKind.Status => await StatusAsync(command, session, cancellationToken)
                .ConfigureAwait(false),
            CliCommandKind.Branches => await BranchesAsync(command, session, cancellationToken)
                .ConfigureAwait(false),
            CliCommandKind.Locks => await LocksAsync(command, session, cancellationToken)
                .ConfigureAwait(false),
            CliCommandKind.Conflicts => await ConflictsAsync(command, session, cancellationToken)
                .ConfigureAwait(false),
            CliCommandKind.Show => await ShowAsync(command, session, cancellationToken)
                .ConfigureAwait(false),
            CliCommandKind.Merge => await MergeAsync(command, session, cancellationToken)
                .ConfigureAwait(false),
            CliCommandKind.GitClient => await GitClientAsync(command, session, cancellationToken)
                .ConfigureAwait(false),
            CliCommandKind.Write => await WriteAsync(command, session, cancellationToken)
                .ConfigureAwait(false),
            _ when command.Feature is not null => await FeatureAsync(command, session,
                    cancellationToken)
                .ConfigureAwait(false),
            _ => await DiffAsync(command, session, cancellationToken).ConfigureAwait(false),
        };
    }

    /// <summary>
    /// Dumps one file as text for git's textconv hook. The dumped text goes to stdout unchanged and
    /// the exit is 0. The missing-file error is always written in text form (json: false), because
    /// stdout here is the converted file content that git reads.
    /// </summary>
    private async Task<int> TextconvAsync(CliCommand command, CancellationToken cancellationToken)
    {
        // git never gives this a working directory, so the path is taken as the shell did:
        // relative to where graft was started. Saying so plainly beats a bare ENOENT when git
        // invokes the helper from a directory that holds no such file.
        var path = Path.GetFullPath(command.Path, CurrentDirectory);
        if (!File.Exists(path))
        {
            return Fail("usage", UsageError,
                Texts.Format(
                    "Cli.CliRunner.71", command.Path),
                json: false);
        }

        // Files() builds a new StandaloneFileService through the factory on each call.
        var dumped = await Files().DumpAsync(path, cancellationToken).ConfigureAwait(false);
        _output.Write(dumped.Text);
        return Success;
    }

    /// <summary>
    /// Compares the two files git hands a difftool, local first and then remote. Either side may be
    /// the null device, which git passes for a side that does not exist, so only the other paths
    /// are checked for existence before diffing.
    /// </summary>
    private async Task<int> DifftoolAsync(CliCommand command, CancellationToken cancellationToken)
    {
        var localPath = ResolveDifftoolSide(command.Path);
        var remotePath = ResolveDifftoolSide(command.Other);

        // Each side keeps the argument as given next to its resolved form, so the error names the
        // path the user or git supplied rather than the absolute one.
        foreach (var side in new[] { (Arg: command.Path, Resolved: localPath),
            (Arg: command.Other, Resolved: remotePath) })
        {
            if (!StandaloneFileService.IsNullDevice(side.Resolved) && !File.Exists(side.Resolved))
            {
                return Fail("usage", UsageError,
                    Texts.Format("Cli.CliRunner.71", side.Arg),
                    command.Json);
            }
        }

        var view =
            await Files().DiffFilesAsync(localPath, remotePath, cancellationToken).ConfigureAwait(false);

        // Report the path git named, not the temporary copy it was diffed through
        var reported = StandaloneFileService.IsNullDevice(command.Other)
            ? command.Path
            : command.Other;
        // Backslashes become forward slashes for the report's path, while the display path keeps
        // the original separators; for example, dir\a.txt is reported as dir/a.txt.
        return WriteDiff(command, reported.Replace('\\', '/'), reported, view, "difftool");
    }

    /// <summary>
    /// Clones a URL into a directory with progress streamed to stderr. A failed clone prints git's
    /// raw output and maps argument problems to exit 2 and everything else to exit 3. A successful
    /// clone reports the target, whether LFS is available and the time taken.
    /// </summary>
    private async Task<int> CloneAsync(CliCommand command, CancellationToken cancellationToken)
    {
        // The clone destination is resolved against the invocation directory, not the process
        // default.
        var cloner = _cloner?.Invoke() ?? throw new InvalidOperationException(
            "The clone service is not configured.");

        // Url and Path are asserted non-null, so this path relies on both being set for clone.
        var result = await cloner.CloneAsync(
            command.Url!,
            Path.GetFullPath(command.Path!, CurrentDirectory),
            new StderrCloneProgress(_error),
            cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            // git's own explanation helps
            if (result.RawOutput is { Length: > 0 })
            {
                _error.WriteLine(result.RawOutput.TrimEnd());
            }

            // Argument failures are the caller's mistake; everything else is git's,
            // and exits 3 like every other repository failure
            return result.Status is CloneStatus.InvalidUrl
                or CloneStatus.InvalidTarget or CloneStatus.DestinationNotEmpty
                ? Fail("usage", UsageError, result.Message!, command.Json)
                : Fail("repository", RepositoryError, result.Message!, command.Json);
        }

        // The cast truncates the elapsed milliseconds to a whole number; 1234.9 ms becomes 1234.
        var report = new CloneReport(
            ReportSchema.Version, "clone", result.TargetDirectory, result.LfsAvailable,
            (long)result.Elapsed.TotalMilliseconds);

        // A missing LFS is only a warning. It goes to stderr, and the clone still exits 0.
        if (!result.LfsAvailable)
        {
            _error.WriteLine(Texts.Get(
                "Cli.CliRunner.72"));
        }

        WriteReport(
            command.Json,
            report,
            static c => c.CloneReport,
            () => _output.WriteLine(Texts.Get(
                "Cli.CliRunner.73") + report.Path));
        return Success;
    }

    /// <summary>
    /// Lists the git installations found by discovery. The text view marks each one with "+" when
    /// it meets the minimum version and "-" otherwise, adds the reason on an indented line for
    /// those below the minimum, and ends with the minimum version. An empty result prints a single
    /// message instead. The run always exits 0.
    /// </summary>
    private async Task<int> GitInstancesAsync(
        CliCommand command, CancellationToken cancellationToken)
    {
        var discovery = _discovery?.Invoke() ?? throw new InvalidOperationException(
                "The git discovery service is not configured.");
        var instances = await discovery.DiscoverAsync(cancellationToken).ConfigureAwait(false);
        var report = GitInstancesReport.Create(instances);

        WriteReport(
            command.Json,
            report,
            static c => c.GitInstancesReport,
            () =>
            {
                if (report.Instances.Count == 0)
                {
                    _output.WriteLine(Texts.Get(
                        "Cli.CliRunner.74"));
                    return;
                }

                foreach (var instance in report.Instances)
                {
                    // Fixed-width columns: the version is left-aligned in 9 characters ("?" when
                    // unknown) and the origin in 14, followed by the path. Longer values push the
                    // later columns right rather than being cut.
                    _output.WriteLine(
                        $"{(instance.MeetsMinimum ? "+" : "-")} {instance.Version ?? "?",-9} {instance.Origin,-14} {instance.Path}");
                    if (!instance.MeetsMinimum)
                    {
                        _output.WriteLine("    " + instance.Message);
                    }
                }

                _output.WriteLine(Texts.Format(
                    "Cli.CliRunner.75", report.MinimumVersion));
            });
        return Success;
    }

    /// <summary>
    /// Throws when no factory was supplied; RunAsync turns that into an internal failure with exit
    /// 5.
    /// </summary>
    private StandaloneFileService Files() =>
        _files?.Invoke()
        ?? throw new InvalidOperationException("The file service is not configured.");

    /// <summary>
    /// Lists merge conflicts, with text-view paths shown relative to the invocation directory. The
    /// exit is 1 when any conflict remains, so a script can stop on it, and 0 otherwise.
    /// </summary>
    private async Task<int> ConflictsAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var conflicts = await session.ReadConflictsAsync(cancellationToken).ConfigureAwait(false);
        var report = ConflictsReportMapper.Map(session.Location.WorkTreeRoot, conflicts,
            session.IsStructured);

        WriteReport(
            command.Json,
            report,
            static c => c.ConflictsReport,
            () => ConflictsTextFormatter.Write(
                _output, report,
                p => RepositoryPath.ToDisplay(session.Location.WorkTreeRoot,
                    CurrentDirectory, p)));

        return report.HasConflicts ? GenericFailure : Success;
    }

    /// <summary>
    /// Merges one conflicted file structurally, optionally forcing a side per conflict through
    /// takes, and with --save writes the result. The steps run in order: resolve the path, merge,
    /// reject takes that name no conflict, report an unmergeable result, and then save only when
    /// the merge left nothing unresolved.
    /// </summary>
    private async Task<int> MergeAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var root = session.Location.WorkTreeRoot;
        // Null means the path lies outside the work tree. It is reported as a usage error before
        // any git call.
        var relative = RepositoryPath.TryRelativize(root, CurrentDirectory, command.Path);
        if (relative is null)
        {
            return Fail("usage", UsageError, Texts.Format(
                "Cli.CliRunner.Features.37", command.Path),
                command.Json);
        }

        var display = RepositoryPath.ToDisplay(root, CurrentDirectory, relative);
        // Takes map a conflict path to the chosen side; when none are given, an empty list is
        // used.
        var takes = command.Takes ?? [];

        var result = await session.MergeConflictAsync(
                relative, takes.ToDictionary(t => t.Key, t => t.Value, StringComparer.Ordinal),
                cancellationToken)
            .ConfigureAwait(false);

        // A null result means there is nothing to merge for this file. It is reported as a usage
        // error naming the display path.
        if (result is null)
        {
            return Fail("usage", UsageError, Texts.Format(
                "Cli.CliRunner.76",
                display), command.Json);
        }

        // --ours/--theirs may only name a side a conflict marks
        if (result.Merge is { } merge &&
            takes.FirstOrDefault(t => merge.Conflicts.All(c => c.Path.Value != t.Key)).Key is
                { } unmarked)
        {
            // Reached when a take names a path that none of the merge's conflicts carry. For
            // example, a take for a with conflicts only at b stops here, naming a, with exit 2.
            return Fail("usage", UsageError, Texts.Format(
                "Cli.CliRunner.77",
                unmarked), command.Json);
        }

        var report = MergeReportMapper.Map(relative, result);
        // The exit code is fixed from the report before any save, so a successful save never
        // changes it.
        var exitCode = MergeExitCode(report);

        // The pattern is true when there is no merge at all or when its kind is Unmergeable. In
        // every other case it binds mergeable for the text view below.
        if (result.Merge is not { Kind: not AssetMergeKind.Unmergeable } mergeable)
        {
            if (command.Json)
            {
                // JSON mode still gets the merge report as its one document. Text mode prints
                // nothing on stdout, only the stderr line.
                WriteReport(true, report, static c => c.MergeReport, static () =>
                {
                });
            }

            _error.WriteLine(Texts.Get(
                "Cli.CliRunner.Bisect.35") + (report.Message ?? Texts.Get(
                "Cli.CliRunner.78")));

            return exitCode;
        }

        var saved = false;
        // Saving happens only when the merge left no unresolved conflict, that is, exit 0. With
        // --save and unresolved conflicts, the merge is reported but nothing is written.
        if (command.Save && exitCode == Success)
        {
            // The same takes are passed again to the save call, rebuilt into a new ordinal
            // dictionary.
            var written = await session.SaveConflictMergeAsync(
                    relative, takes.ToDictionary(
                        t => t.Key, t => t.Value, StringComparer.Ordinal),
                    cancellationToken)
                .ConfigureAwait(false);

            if (!written.IsWritten)
            {
                // An unwritable target is reported under the "notWritable" code. Its exit value of
                // 4 is shared with NotDiffable.
                return Fail("notWritable", NotWritable, written.Problem ?? Texts.Get(
                    "Cli.CliRunner.79"), command.Json);
            }

            saved = true;
            // The copy with Saved set is what the final JSON carries; the text view reads the
            // local flag instead.
            report = report with { Saved = true };
        }

        WriteReport(
            command.Json,
            report,
            static c => c.MergeReport,
            () =>
            {
                MergeTextFormatter.Write(_output, display, mergeable, result.FormatName);
                if (saved)
                {
                    _output.WriteLine(Texts.Get(
                        "Cli.CliRunner.80"));
                }
            });

        return exitCode;
    }

    /// <summary>
    /// Examples: status "ok", a kind other than "unmergeable" and 2 unresolved conflicts gives 1;
    /// the same with 0 unresolved gives 0; any status other than "ok" gives 4 whatever the counts.
    /// </summary>
    internal static int MergeExitCode(Graft.Application.Reports.MergeReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (report.Status != "ok" || report.Kind == "unmergeable")
        {
            return NotDiffable;
        }

        return report.UnresolvedCount > 0 ? GenericFailure : Success;
    }

    /// <summary>
    /// Every read goes through the Lazy, so the canonical directory is computed at most once per
    /// runner.
    /// </summary>
    private string CurrentDirectory => _currentDirectory.Value;

    /// <summary>
    /// Reads the working-tree status once. The JSON report is built from the snapshot as an
    /// argument, while the text view formats the same snapshot with paths relative to the
    /// invocation directory. The run always exits 0.
    /// </summary>
    private async Task<int> StatusAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var snapshot = await session.ReadStatusAsync(cancellationToken).ConfigureAwait(false);

        WriteReport(
            command.Json,
            StatusReportMapper.Map(session.Location.WorkTreeRoot, snapshot,
                session.IsStructured),
            static c => c.StatusReport,
            () => StatusTextFormatter.Write(
                _output, snapshot,
                p => RepositoryPath.ToDisplay(session.Location.WorkTreeRoot,
                    CurrentDirectory, p)));

        return Success;
    }

    /// <summary>
    /// Diffs one file. With --from, the file is compared between revisions without consulting
    /// status. Otherwise the path is looked up in the working-tree status and diffed through that
    /// entry; a path with no entry is reported as unchanged, or refused when it is not on disk.
    /// </summary>
    private async Task<int> DiffAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var root = session.Location.WorkTreeRoot;
        var relative = RepositoryPath.TryRelativize(root, CurrentDirectory, command.Path);
        if (relative is null)
        {
            return Fail(
                "usage",
                UsageError,
                Texts.Format(
                    "Cli.CliRunner.Features.37", command.Path),
                command.Json);
        }

        var display = RepositoryPath.ToDisplay(root, CurrentDirectory, relative);

        // One named file compared across the two sides git names, with no status involved
        if (command.From is not null)
        {
            var view = await session.ReadRevisionsFileDiffAsync(
                    command.From, command.To, relative, cancellationToken)
                .ConfigureAwait(false);

            // To may be null and was passed through to the revisions read as given.
            return WriteDiff(command, relative, display, view);
        }

        var snapshot = await session.ReadStatusAsync(cancellationToken).ConfigureAwait(false);

        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var entry = snapshot.Entries.FirstOrDefault(
            e => string.Equals(e.Path, relative, comparison));

        if (entry is null)
        {
            // git reports nothing at all for a path with no pending change, and a pipeline
            // cannot tell that from a path that does not exist. Checking which of the two it
            // is keeps the old meaning for a typo while a clean file is a clean answer
            if (!File.Exists(Path.Combine(root, relative)))
            {
                return Fail("usage", UsageError, Texts.Format(
                    "Cli.CliRunner.71", display), command.Json);
            }

            // A clean file that exists yields an unchanged diff report and exit 0, not an error.
            var unchanged = DiffReportMapper.Unchanged(relative, "diff");
            WriteReport(
                command.Json,
                unchanged,
                static c => c.DiffReport,
                () => _output.WriteLine(unchanged.Message));
            return Success;
        }

        var diffed = await session.ReadFileDiffAsync(entry, cancellationToken)
            .ConfigureAwait(false);

        // The entry's own path is used for the report, so on Windows the stored casing wins over
        // the casing the user typed.
        return WriteDiff(command, entry.Path, RepositoryPath.ToDisplay(root, CurrentDirectory,
            entry.Path), diffed);
    }

    /// <summary>
    /// Shows a commit, or one file's change within it. The revision is resolved first, and a
    /// missing one exits 3. Without a path the whole commit is reported. With a path, the file is
    /// located among the commit's changed files and diffed, and a file the commit did not touch is
    /// reported as unchanged with exit 0.
    /// </summary>
    private async Task<int> ShowAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var commit = await session.ReadCommitAsync(command.Revision!, cancellationToken)
            .ConfigureAwait(false);

        if (commit is null)
        {
            return Fail("repository",
                RepositoryError,
                Texts.Format(
                    "Cli.CliRunner.Client.59", command.Revision!),
                command.Json);
        }

        var files =
            await session.ReadCommitFilesAsync(commit, cancellationToken).ConfigureAwait(false);

        if (command.Path is null)
        {
            var report = ShowReportMapper.Map(commit, files, session.IsStructured);

            WriteReport(
                command.Json,
                report,
                static c => c.ShowReport,
                () => ShowTextFormatter.Write(_output, report));

            return Success;
        }

        var root = session.Location.WorkTreeRoot;
        var relative = RepositoryPath.TryRelativize(root, CurrentDirectory, command.Path);
        if (relative is null)
        {
            return Fail("usage", UsageError, Texts.Format(
                "Cli.CliRunner.Features.37", command.Path),
                command.Json);
        }

        // Same case rule as in DiffAsync: case is ignored on Windows only.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var file = files.FirstOrDefault(f => string.Equals(f.Path, relative, comparison));

        if (file is null)
        {
            var unchanged = DiffReportMapper.Unchanged(relative, "show");
            WriteReport(
                command.Json,
                unchanged,
                static c => c.DiffReport,
                () => _output.WriteLine(unchanged.Message));
            return Success;
        }

        var view =
            await session.ReadCommitFileDiffAsync(commit, file, cancellationToken).ConfigureAwait(false);

        // Passing "show" makes WriteDiff exit 0 even when the file changed, because a commit's
        // change is the answer being asked for.
        return WriteDiff(command, file.Path,
            RepositoryPath.ToDisplay(root, CurrentDirectory, file.Path), view, "show");
    }

    /// <summary>
    /// Maps a file diff to a report, chooses the exit code and writes the output. For a report that
    /// is not "ok", JSON mode writes the report as its document, the message goes to stderr, and
    /// the text view is skipped.
    /// </summary>
    private int WriteDiff(
        CliCommand command, string path, string displayPath, FileDiffView view,
        string reportCommand = "diff")
    {
        var report = DiffReportMapper.Map(path, view, reportCommand);

        // Examples: "show" with status "ok" and an asset kind other than "unparsed" gives 0;
        // "diff" with the same report gives 1 when it has differences; "show" with an "unparsed"
        // asset falls to DiffExitCode and gives 4.
        var exitCode = reportCommand is "show" or "stash" && report.Status == "ok" && report.Asset?.Kind != "unparsed"
            ? Success
            : DiffExitCode(report);

        if (report.Status != "ok")
        {
            if (command.Json)
            {
                WriteReport(true, report, static c => c.DiffReport, static () =>
                {
                });
            }

            _error.WriteLine(Texts.Get(
                "Cli.CliRunner.Bisect.35") + report.Message);

            return exitCode;
        }

        // ShowAll reaches only the text formatter; the JSON report does not depend on it.
        WriteReport(
            command.Json,
            report,
            static c => c.DiffReport,
            () => DiffTextFormatter.Write(_output, displayPath, view, command.ShowAll));

        return exitCode;
    }

    /// <summary>
    /// 0 for no differences, 1 for reviewable differences, 3 when git could not be
    /// asked and 4 when something else made it impossible.
    /// </summary>
    internal static int DiffExitCode(Graft.Application.Reports.DiffReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // The checks run in order. A report with no Asset skips the unparsed check, because the
        // null-conditional yields null, and goes straight to the differences test.
        if (report.Status != "ok")
        {
            return report.Type == "failed" ? RepositoryError : NotDiffable;
        }

        // A side that is not a package (read as unparsed) cannot be compared structurally.
        if (report.Asset?.Kind == "unparsed")
        {
            return NotDiffable;
        }

        return report.HasDifferences ? GenericFailure : Success;
    }

    /// <summary>
    /// Writes either the JSON document or the text view, never both. The typeInfo selector picks
    /// the source-generated metadata for T from whichever context RunAsync chose, so serialization
    /// uses the generated metadata rather than reflection.
    /// </summary>
    private void WriteReport<T>(
        bool json,
        T report,
        Func<CliJsonContext, JsonTypeInfo<T>> typeInfo,
        Action writeText)
    {
        if (json)
        {
            _output.Write(JsonSerializer.Serialize(report, typeInfo(_context)));
            // A bare \n rather than WriteLine keeps the terminator identical on every platform,
            // because WriteLine uses the writer's NewLine.
            _output.Write('\n');
            return;
        }

        writeText();
    }

    /// <summary>
    /// Replaced at the start of every RunAsync; this default matters only for calls made outside a
    /// run.
    /// </summary>
    private CliJsonContext _context = CliJsonContext.Output;

    /// <summary>
    /// Reports a failure on stderr and, in JSON mode, as the single document stdout carries.
    /// A usage failure may add its one-line syntax line; anything else stays free of noise
    /// </summary>
    private int Fail(string code, int exitCode, string message, bool json, string? hint = null)
    {
        // The stderr line always appears, so a text-mode user sees the error even though nothing
        // is written to stdout. In JSON mode the ErrorReport carries the code string, exit code
        // and message, but not the hint. The method returns exitCode so callers can write return
        // Fail(...).
        _error.WriteLine(Texts.Get("Cli.CliRunner.Bisect.35") + message);

        if (hint is not null)
        {
            _error.WriteLine(hint);
        }

        if (json)
        {
            WriteReport(
                true,
                Application.Reports.ErrorReport.Create(code, exitCode, message),
                static c => c.ErrorReport,
                static () =>
                {
                });
        }

        return exitCode;
    }

    /// <summary>
    /// LoggerMessage partial methods are implemented by the logging source generator. The event ids
    /// in this class (7001 to 7006 and 7010) identify each CLI log event.
    /// </summary>
    [LoggerMessage(
        EventId = 7001,
        Level = LogLevel.Debug,
        EventName = "Cli.CommandStarted",
        Message = "Command {Command} started (json: {Json})")]
    partial void LogStarted(string command, bool json);

    [LoggerMessage(
        EventId = 7002,
        Level = LogLevel.Debug,
        EventName = "Cli.CommandCompleted",
        Message = "Command {Command} finished with exit code {ExitCode} in {ElapsedMs} ms")]
    partial void LogCompleted(string command, int exitCode, double elapsedMs);

    [LoggerMessage(
        EventId = 7003,
        Level = LogLevel.Warning,
        EventName = "Cli.RepositoryNotOpened",
        Message = "Repository {Directory} could not be opened")]
    partial void LogRepositoryNotOpened(string directory);

    /// <summary>
    /// The user sees only a generic message for an unexpected failure, so this Error-level entry is
    /// where the exception details are recorded.
    /// </summary>
    [LoggerMessage(
        EventId = 7005,
        Level = LogLevel.Error,
        EventName = "Cli.CommandFailed",
        Message = "Command {Command} failed unexpectedly")]
    partial void LogUnexpected(string command, Exception exception);

    // The cause travels in the exception, so the message does not repeat it.
    [LoggerMessage(
        EventId = 7004,
        Level = LogLevel.Warning,
        EventName = "Cli.GitFailed",
        Message = "Command {Command} failed in git")]
    partial void LogGitFailed(string command, Exception exception);

    /// <summary>
    /// Reached only for commands that carry a Feature request. Hunks, rebase, bisect and submodule
    /// have their own handlers; every other kind goes to PartialChangeAsync, which handles stage,
    /// unstage and discard.
    /// </summary>
    private Task<int> FeatureAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken) =>
        command.Kind switch
        {
            CliCommandKind.Hunks => HunksAsync(command, session, cancellationToken),
            CliCommandKind.Rebase => RebaseAsync(command, session, cancellationToken),
            CliCommandKind.Bisect => BisectAsync(command, session, cancellationToken),
            CliCommandKind.Submodule => SubmoduleAsync(command, session, cancellationToken),
            _ => PartialChangeAsync(command, session, cancellationToken),
        };

    /// <summary>
    /// Lists the hunks of one file, read from the staged side when Staged is set. When the patch
    /// source cannot be read, the refusal report is written and its status decides between exit 0
    /// for no changes and exit 3.
    /// </summary>
    private async Task<int> HunksAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var relative = RepositoryPath.TryRelativize(
            session.Location.WorkTreeRoot, CurrentDirectory, command.Path);
        if (relative is null)
        {
            return Fail("usage", UsageError, Texts.Format("Cli.CliRunner.Features.37", command.Path),
                command.Json);
        }

        var read = await session.ReadPatchSourceAsync(
                relative, command.Feature!.Staged, cancellationToken)
            .ConfigureAwait(false);

        if (read.Source is not { } source)
        {
            return Refused(command, PartialReportMapper.Map("hunks", relative, read),
                read.Status, read.Message);
        }

        // Only a successfully read source reaches this mapping, so the report always describes
        // actual hunks.
        var report = PartialReportMapper.Map(source);
        WriteReport(
            command.Json,
            report,
            static c => c.PatchSourceReport,
            () => PartialTextFormatter.Write(_output, report));
        return Success;
    }

    /// <summary>
    /// Applies hunk selections to one file by staging, unstaging or discarding them. The patch
    /// source is read first and the selections are then applied to that same source object.
    /// </summary>
    private async Task<int> PartialChangeAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var relative = RepositoryPath.TryRelativize(
            session.Location.WorkTreeRoot, CurrentDirectory, command.Path);
        if (relative is null)
        {
            return Fail("usage", UsageError, Texts.Format("Cli.CliRunner.Features.37", command.Path),
                command.Json);
        }

        var feature = command.Feature!;

        // Unstaging works from the staged side, so only Unstage reads it; stage and discard read
        // the unstaged side.
        var unstaged = command.Kind == CliCommandKind.Unstage;
        var read = await session.ReadPatchSourceAsync(relative, unstaged, cancellationToken)
            .ConfigureAwait(false);

        if (read.Source is not { } source)
        {
            return Refused(command, PartialReportMapper.Map(command.Name, relative, read),
                read.Status, read.Message);
        }

        // Any kind other than Stage and Unstage discards. Discarding also passes Confirmed, so the
        // session can refuse without --yes.
        var result = command.Kind switch
        {
            CliCommandKind.Stage =>
                await session.StageSelectionAsync(source, feature.Selections, cancellationToken)
                    .ConfigureAwait(false),
            CliCommandKind.Unstage => await session.UnstageSelectionAsync(source,
                    feature.Selections, cancellationToken)
                .ConfigureAwait(false),
            _ => await session.DiscardSelectionAsync(source, feature.Selections, feature.Confirmed,
                    cancellationToken)
                .ConfigureAwait(false),
        };

        if (!result.Succeeded)
        {
            // Refused for want of --yes is mistaken use; every other refusal is a state the
            // repository was left in, which a pipeline branches on rather than sees as a bug
            if (command.Kind == CliCommandKind.Discard && !feature.Confirmed)
            {
                // Without --yes the refusal is a usage error with exit 2, carrying the session's
                // message or a default text.
                return Fail("usage", UsageError, result.Message ??
                    Texts.Get(
                        "App.RepositorySession.Staging.75"),
                    command.Json);
            }

            // Any other failure goes through Refused: exit 0 for NoChanges and exit 3 for
            // everything else.
            return Refused(command, PartialReportMapper.Map(command.Name, relative, result),
                result.Status, result.Message);
        }

        var report = PartialReportMapper.Map(command.Name, relative, result);
        WriteReport(
            command.Json,
            report,
            static c => c.FeatureOperationReport,
            () => _output.WriteLine(SuccessText(command.Kind, relative)));
        return Success;
    }

    /// <summary>
    /// Stage and Unstage have their own texts; any other kind uses the discard text.
    /// </summary>
    private static string SuccessText(CliCommandKind kind, string path) => kind switch
    {
        CliCommandKind.Stage => Texts.Format("Cli.CliRunner.Features.38", path),
        CliCommandKind.Unstage => Texts.Format("Cli.CliRunner.Features.39", path),
        _ => Texts.Format("Cli.CliRunner.Features.40", path),
    };

    /// <summary>
    /// Writes a feature-operation report as the JSON document and adds a stderr line. NoChanges
    /// counts as a non-error: its line has no error prefix and the exit is 0. Every other status
    /// gets the prefix and exit 3.
    /// </summary>
    private int Refused(
        CliCommand command,
        Application.Reports.FeatureOperationReport report,
        GitOperationStatus status,
        string? message)
    {
        if (command.Json)
        {
            WriteReport(true, report, static c => c.FeatureOperationReport, static () =>
            {
            });
        }

        var prefix = status == GitOperationStatus.NoChanges
            ? string.Empty
            : Texts.Get("Cli.CliRunner.Bisect.35");
        _error.WriteLine(prefix + (message ?? Texts.Get("Cli.CliRunner.Bisect.36")));
        return status == GitOperationStatus.NoChanges ? Success : RepositoryError;
    }

    /// <summary>
    /// Dispatches the git client conveniences by command name; any name not listed runs log.
    /// </summary>
    private async Task<int> GitClientAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var request = command.Client!;

        return request.Command switch
        {
            "stash" => await StashAsync(command, request, session, cancellationToken)
                .ConfigureAwait(false),
            "tag" => await TagAsync(command, request, session, cancellationToken)
                .ConfigureAwait(false),
            "cherry-pick" or "revert" => await ReplayAsync(command, request, session,
                    cancellationToken)
                .ConfigureAwait(false),
            "reflog" => await ReflogAsync(command, request, session, cancellationToken)
                .ConfigureAwait(false),
            "undo" => await UndoAsync(command, request, session, cancellationToken)
                .ConfigureAwait(false),
            "blame" => await BlameAsync(command, request, session, cancellationToken)
                .ConfigureAwait(false),
            _ => await LogAsync(command, request, session, cancellationToken)
                .ConfigureAwait(false),
        };
    }

    /// <summary>
    /// Handles the stash subcommands. "list" and "push" need no existing entry. "show", "apply",
    /// "pop" and the default "drop" first look up the stash by index in a fresh list, and exit 3
    /// when that index does not exist.
    /// </summary>
    private async Task<int> StashAsync(
        CliCommand command, GitClientRequest request, RepositorySession session,
        CancellationToken cancellationToken)
    {
        var root = session.Location.WorkTreeRoot;

        switch (request.Action)
        {
            case "list":
                var entries = await session.ListStashesAsync(cancellationToken).ConfigureAwait(false);
                WriteReport(
                    command.Json,
                    GitClientReportMapper.MapStashes(entries),
                    static c => c.StashListReport,
                    () => GitClientTextFormatter.WriteStashes(_output, entries));
                return Success;

            case "push":
                var paths = new List<string>();
                // Every path is relativized before pushing. The first path outside the work tree
                // stops the command with exit 2, and nothing is stashed.
                foreach (var value in request.Paths)
                {
                    var relative = RepositoryPath.TryRelativize(root, CurrentDirectory, value);
                    if (relative is null)
                    {
                        return Fail("usage", UsageError, Texts.Format(
                                "Cli.CliRunner.Features.37",
                                value),
                            command.Json);
                    }

                    paths.Add(relative);
                }

                var pushed = await session.PushStashAsync(
                        request.Message, paths, request.IncludeUntracked, cancellationToken)
                    .ConfigureAwait(false);

                return WriteOperation(command,
                    GitClientReportMapper.MapOperation("stash", "push", pushed),
                    OperationExit(pushed),
                    Texts.Get(
                        "Cli.CliRunner.Client.41"));
        }

        var stashes = await session.ListStashesAsync(cancellationToken).ConfigureAwait(false);
        // The match uses each entry's own Index value, not its position in the list.
        var entry = stashes.FirstOrDefault(e => e.Index == request.Index);
        if (entry is null)
        {
            return Fail("repository", RepositoryError, Texts.Format(
                    "Cli.CliRunner.Client.42",
                    request.Index),
                command.Json);
        }

        switch (request.Action)
        {
            case "show":
                return await StashShowAsync(
                    command, request, session, entry, cancellationToken).ConfigureAwait(false);

            case "apply":
                var applied =
                    await session.ApplyStashAsync(entry, cancellationToken).ConfigureAwait(false);
                return WriteApply(command,
                    GitClientReportMapper.MapOperation("stash", "apply", applied), applied,
                    Texts.Get("Cli.CliRunner.Client.43"));

            case "pop":
                var popped =
                    await session.PopStashAsync(entry, cancellationToken).ConfigureAwait(false);
                return WriteApply(command,
                    GitClientReportMapper.MapOperation("stash", "pop", popped), popped,
                    Texts.Get("Cli.CliRunner.Client.44"));

            // Drop is the default action and passes --yes through. A NotAllowed refusal adds a
            // hint line to stderr.
            default:
                var removed =
                    await session.DropStashAsync(entry, request.Yes, cancellationToken)
                        .ConfigureAwait(false);
                return WriteOperation(command,
                    GitClientReportMapper.MapOperation("stash", "drop", removed),
                    OperationExit(removed),
                    Texts.Get(
                        "Cli.CliRunner.Client.45"),
                    removed.Status == GitOperationStatus.NotAllowed
                        ? Texts.Get("Cli.CliRunner.Client.46")
                        : null);
        }
    }

    /// <summary>
    /// Shows a stash. With no path the whole entry is reported; otherwise only the first path is
    /// diffed and any further paths are ignored. A path the stash does not touch is reported as
    /// unchanged with exit 0.
    /// </summary>
    private async Task<int> StashShowAsync(
        CliCommand command, GitClientRequest request, RepositorySession session,
        GitStashEntry entry, CancellationToken cancellationToken)
    {
        var files = await session.ReadStashFilesAsync(entry, cancellationToken)
            .ConfigureAwait(false);

        if (request.Paths.Count == 0)
        {
            var report = GitClientReportMapper.MapStash(entry, files, session.IsStructured);
            WriteReport(
                command.Json,
                report,
                static c => c.StashShowReport,
                () => GitClientTextFormatter.WriteStash(_output, report));
            return Success;
        }

        var root = session.Location.WorkTreeRoot;
        var relative = RepositoryPath.TryRelativize(root, CurrentDirectory, request.Paths[0]);
        if (relative is null)
        {
            return Fail("usage", UsageError, Texts.Format(
                    "Cli.CliRunner.Features.37",
                    request.Paths[0]),
                command.Json);
        }

        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var file = files.FirstOrDefault(f => string.Equals(f.File.Path, relative, comparison));

        if (file is null)
        {
            var unchanged = DiffReportMapper.Unchanged(relative, "stash");
            WriteReport(
                command.Json,
                unchanged,
                static c => c.DiffReport,
                () => _output.WriteLine(unchanged.Message));
            return Success;
        }

        var view =
            await session.ReadStashFileDiffAsync(entry, file, cancellationToken).ConfigureAwait(false);
        // "stash" makes WriteDiff exit 0 for an "ok" diff, as "show" does.
        return WriteDiff(command, file.File.Path,
            RepositoryPath.ToDisplay(root, CurrentDirectory, file.File.Path), view, "stash");
    }

    /// <summary>
    /// Tag subcommands are list, create, delete and, as the default, push. The operations report
    /// through WriteOperation, with the exit taken from OperationExit.
    /// </summary>
    private async Task<int> TagAsync(
        CliCommand command, GitClientRequest request, RepositorySession session,
        CancellationToken cancellationToken)
    {
        switch (request.Action)
        {
            case "list":
                var tags = await session.ListTagsAsync(cancellationToken).ConfigureAwait(false);
                WriteReport(
                    command.Json,
                    GitClientReportMapper.MapTags(tags),
                    static c => c.TagListReport,
                    () => GitClientTextFormatter.WriteTags(_output, tags));
                return Success;

            case "create":
                var created = await session.CreateTagAsync(
                        request.Name!, request.Revision, request.Message, cancellationToken)
                    .ConfigureAwait(false);
                return WriteOperation(command,
                    GitClientReportMapper.MapOperation("tag", "create", created),
                    OperationExit(created),
                    Texts.Format(
                        "Cli.CliRunner.Client.47", request.Name!));

            case "delete":
                // Deleting passes --yes through. When the session refuses with NotAllowed, a hint
                // is added to stderr.
                var deleted = await session.DeleteTagAsync(request.Name!, request.Yes,
                        cancellationToken)
                    .ConfigureAwait(false);
                return WriteOperation(command,
                    GitClientReportMapper.MapOperation("tag", "delete", deleted),
                    OperationExit(deleted),
                    Texts.Format(
                        "Cli.CliRunner.Client.48", request.Name!),
                    deleted.Status == GitOperationStatus.NotAllowed
                        ? Texts.Get("Cli.CliRunner.Client.49")
                        : null);

            default:
                // --all pushes every tag; otherwise only the named tag is pushed. Remote may be
                // null and is passed as given.
                var pushed = request.All
                    ? await session.PushAllTagsAsync(request.Remote, cancellationToken)
                        .ConfigureAwait(false)
                    : await session.PushTagAsync(request.Name!, request.Remote, cancellationToken)
                        .ConfigureAwait(false);
                return WriteOperation(command,
                    GitClientReportMapper.MapOperation("tag", "push", pushed),
                    OperationExit(pushed),
                    Texts.Get(
                        "Cli.CliRunner.Client.50"));
        }
    }

    /// <summary>
    /// Runs a cherry-pick or revert, or continues or aborts one in progress. Continue is checked
    /// before Abort, so a request with both flags set continues. The action name chosen here feeds
    /// both the report and the title.
    /// </summary>
    private async Task<int> ReplayAsync(
        CliCommand command, GitClientRequest request, RepositorySession session,
        CancellationToken cancellationToken)
    {
        var kind = request.Command == "revert"
            ? GitReplayKind.Revert
            : GitReplayKind.CherryPick;

        var (action, result) = request switch
        {
            { Continue: true } =>
                ("continue",
                    await session.ContinueReplayAsync(kind, cancellationToken)
                        .ConfigureAwait(false)),
            { Abort: true } =>
                ("abort",
                    await session.AbortReplayAsync(kind, cancellationToken)
                        .ConfigureAwait(false)),
            _ => ("start",
                await session.ReplayCommitAsync(
                        kind, request.Revision, request.Mainline, cancellationToken)
                    .ConfigureAwait(false)),
        };

        // Continue and abort use their own titles; a started replay uses the revert or the
        // cherry-pick title according to the kind.
        var title = action switch
        {
            "abort" => Texts.Get(
                "Cli.CliRunner.Client.51"),
            "continue" => Texts.Get(
                "Cli.CliRunner.Client.52"),
            _ => kind == GitReplayKind.Revert
                ? Texts.Get(
                    "Cli.CliRunner.Client.53")
                : Texts.Get(
                    "Cli.CliRunner.Client.54"),
        };

        // WriteApply takes its exit from ApplyExit, so conflicts exit 1 and mainline problems exit
        // 2.
        return WriteApply(command,
            GitClientReportMapper.MapOperation(request.Command, action, result),
            result, title);
    }

    /// <summary>
    /// Reads one page of reflog entries. It asks for Limit + 1 entries so it can tell whether more
    /// exist without a second query. With Limit 20, up to 21 are read; if 21 arrive, the page keeps
    /// the first 20 and is marked truncated.
    /// </summary>
    private async Task<int> ReflogAsync(
        CliCommand command, GitClientRequest request, RepositorySession session,
        CancellationToken cancellationToken)
    {
        var entries = await session.ReadReflogAsync(
                request.Branch, request.Skip, request.Limit + 1, cancellationToken)
            .ConfigureAwait(false);

        // Null is reported as a repository failure for the named branch, with exit 3.
        if (entries is null)
        {
            return Fail("repository", RepositoryError, Texts.Format(
                    "Cli.CliRunner.Client.55",
                    request.Branch!),
                command.Json);
        }

        var truncated = entries.Count > request.Limit;
        var page = truncated ? entries.Take(request.Limit).ToList() : entries;

        // With no branch given, the report names HEAD.
        var report = GitClientReportMapper.MapReflog(request.Branch ?? "HEAD", page, truncated);
        WriteReport(
            command.Json,
            report,
            static c => c.ReflogReport,
            () => GitClientTextFormatter.WriteReflog(_output, report));
        return Success;
    }

    private async Task<int> UndoAsync(
        CliCommand command, GitClientRequest request, RepositorySession session,
        CancellationToken cancellationToken)
    {
        // Any mode string other than soft, mixed or keep becomes null and is passed that way to
        // the session.
        var mode = request.Mode switch
        {
            "soft" => GitResetMode.Soft,
            "mixed" => GitResetMode.Mixed,
            "keep" => GitResetMode.Keep,
            _ => (GitResetMode?)null,
        };

        var result =
            await session.UndoLastOperationAsync(mode, request.Yes, cancellationToken)
                .ConfigureAwait(false);

        // Applied follows the actual outcome, independent of --json, so the JSON output never
        // reports that an undo succeeded when it turned out to be advice only
        var report = GitClientReportMapper.MapUndo(result) with { Applied = result.Succeeded };

        // Exit 0 for a completed undo or a no-op; exit 2 when a confirmation was needed but
        // was not given; exit 3 for everything else.
        var exitCode = result.Status switch
        {
            GitOperationStatus.Succeeded or GitOperationStatus.NoChanges => Success,
            GitOperationStatus.NotAllowed => UsageError,
            _ => RepositoryError,
        };

        // The report is written whatever the outcome. Failures add stderr lines after it, and a
        // NotAllowed refusal gets an extra hint line.
        WriteReport(
            command.Json,
            report,
            static c => c.UndoReport,
            () => GitClientTextFormatter.WriteUndo(_output, report));

        if (!result.Succeeded && result.Message is not null)
        {
            _error.WriteLine(Texts.Get(
                "Cli.CliRunner.Bisect.35") + result.Message);
            if (result.Status == GitOperationStatus.NotAllowed)
            {
                _error.WriteLine(Texts.Get(
                    "Cli.CliRunner.Client.56"));
            }
        }

        return exitCode;
    }

    /// <summary>
    /// Blames one file, optionally at a revision. On failure it separates a missing file from other
    /// errors. A Failed status with no revision and no file on disk is a usage error with exit 2;
    /// anything else is a repository error with exit 3.
    /// </summary>
    private async Task<int> BlameAsync(
        CliCommand command, GitClientRequest request, RepositorySession session,
        CancellationToken cancellationToken)
    {
        var root = session.Location.WorkTreeRoot;
        var relative = RepositoryPath.TryRelativize(root, CurrentDirectory, request.Paths[0]);
        if (relative is null)
        {
            return Fail("usage", UsageError, Texts.Format(
                    "Cli.CliRunner.Features.37",
                    request.Paths[0]),
                command.Json);
        }

        var result =
            await session.BlameAsync(relative, request.Revision, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            var missing = result.Status == GitOperationStatus.Failed &&
                          request.Revision is null &&
                          !File.Exists(Path.Combine(root, relative));

            // The message names the path as typed. When a revision was given, " @ " and the
            // revision are appended, as in a.txt @ HEAD~1. Statuses other than Failed use a fixed
            // text.
            return Fail(missing ? "usage" : "repository", missing ? UsageError : RepositoryError,
                result.Status == GitOperationStatus.Failed
                    ? Texts.Format(
                        "Cli.CliRunner.Client.57",
                        request.Paths[0], request.Revision is null
                            ? string.Empty
                            : " @ " + request.Revision)
                    : Texts.Get(
                        "Cli.CliRunner.Client.58"),
                command.Json);
        }

        var report = GitClientReportMapper.MapBlame(relative, request.Revision, result);
        WriteReport(
            command.Json,
            report,
            static c => c.BlameReport,
            () => GitClientTextFormatter.WriteBlame(_output, report));
        return Success;
    }

    /// <summary>
    /// Reads one page of commit history, filtered by author, text, date range, paths and --follow.
    /// Paths are relativized first, and an explicit revision is resolved to its commit before the
    /// history read.
    /// </summary>
    private async Task<int> LogAsync(
        CliCommand command, GitClientRequest request, RepositorySession session,
        CancellationToken cancellationToken)
    {
        var root = session.Location.WorkTreeRoot;

        var paths = new List<string>();
        foreach (var value in request.Paths)
        {
            var relative = RepositoryPath.TryRelativize(root, CurrentDirectory, value);
            if (relative is null)
            {
                return Fail("usage", UsageError, Texts.Format(
                        "Cli.CliRunner.Features.37",
                        value),
                    command.Json);
            }

            paths.Add(relative);
        }

        // Stays null when no revision was given; otherwise it holds that one commit's hash.
        IReadOnlyList<string>? include = null;
        if (request.Revision is not null)
        {
            // Resolve the revision before reporting against it, so a reference that does not
            // exist is reported rather than returned as an empty history
            var tip = await session.ReadCommitAsync(request.Revision, cancellationToken)
                .ConfigureAwait(false);
            if (tip is null)
            {
                return Fail("repository", RepositoryError, Texts.Format(
                    "Cli.CliRunner.Client.59", request.Revision), command.Json);
            }

            include = [tip.Hash];
        }

        // An empty path list is passed as null.
        var filter = new GitHistoryFilter(
            request.Author, request.Grep, request.Since, request.Until,
            paths.Count > 0 ? paths : null, request.Follow);

        // Skip and Limit select the page. Skip is passed to the mapper as well, alongside the
        // page.
        var page = await session.ReadHistoryPageAsync(
                include, filter, request.Skip, request.Limit, cancellationToken)
            .ConfigureAwait(false);

        var report = GitClientReportMapper.MapLog(page, request.Skip);
        WriteReport(
            command.Json,
            report,
            static c => c.LogReport,
            () => GitClientTextFormatter.WriteLog(_output, report));
        return Success;
    }

    /// <summary>
    /// Reports a convenience command whose outcome is one revision moving. The same document
    /// is used for success and refusal, so a pipeline reads the revision in either case.
    /// </summary>
    private int WriteOperation(
        CliCommand command,
        Application.Reports.OperationReport report,
        int exitCode,
        string successText,
        string? hint = null)
    {
        // In text mode stdout gets a line only on success: the report's message for "noChanges",
        // otherwise successText. A failure prints nothing on stdout.
        WriteReport(
            command.Json,
            report,
            static c => c.OperationReport,
            () =>
            {
                if (exitCode == Success)
                {
                    _output.WriteLine(report.Status == "noChanges" ? report.Message : successText);
                }
            });

        // A failure goes to stderr with the message, or with the bare status name when there is no
        // message, followed by the optional hint.
        if (exitCode != Success)
        {
            _error.WriteLine(Texts.Get(
                                 "Cli.CliRunner.Bisect.35") + (report.Message ?? report.Status));
            if (hint is not null)
            {
                _error.WriteLine(hint);
            }
        }

        return exitCode;
    }

    /// <summary>
    /// Reports an apply-style operation: stash apply or pop, cherry-pick or revert. In text mode,
    /// conflicted paths are listed as "U path" lines whether or not the operation succeeded, so the
    /// files to resolve appear next to the result.
    /// </summary>
    private int WriteApply(
        CliCommand command,
        Application.Reports.OperationReport report,
        Graft.Core.Git.GitApplyResult result,
        string successText)
    {
        var exitCode = ApplyExit(result);

        WriteReport(
            command.Json,
            report,
            static c => c.OperationReport,
            () =>
            {
                if (result.Status == GitApplyStatus.NothingToDo)
                {
                    _output.WriteLine(result.Message);
                }
                else if (result.Succeeded)
                {
                    _output.WriteLine(successText);
                }

                foreach (var path in result.Conflicts)
                {
                    _output.WriteLine($"U {path}");
                }
            });

        // NothingToDo is not an error, so it adds no stderr line.
        if (!result.Succeeded && result.Status != GitApplyStatus.NothingToDo)
        {
            _error.WriteLine(Texts.Get(
                "Cli.CliRunner.Bisect.35") + (result.Message ?? report.Status));
        }

        return exitCode;
    }

    /// <summary>
    /// Shared mapping: success or no change exits 0; a refusal the user can resolve (confirmation,
    /// dirty tree) exits 2; anything else exits 3.
    /// </summary>
    internal static int OperationExit(GitOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Any status not listed falls to exit 3.
        return result.Status switch
        {
            GitOperationStatus.Succeeded or GitOperationStatus.NoChanges => Success,
            GitOperationStatus.NotAllowed
                or GitOperationStatus.BlockedByLocalChanges => UsageError,
            _ => RepositoryError,
        };
    }

    /// <summary>
    /// Conflicts exit 1 like other "needs attention" results; NothingToDo exits 0 because the
    /// operation stopped as intended; a missing or wrong --mainline exits 2.
    /// </summary>
    internal static int ApplyExit(GitApplyResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // NotInProgress also exits 2, alongside the mainline problems. Any status not listed exits
        // 3.
        return result.Status switch
        {
            GitApplyStatus.Done or GitApplyStatus.NothingToDo => Success,
            GitApplyStatus.Conflicts => GenericFailure,
            GitApplyStatus.NotInProgress or GitApplyStatus.MainlineRequired
                or GitApplyStatus.InvalidMainline => UsageError,
            _ => RepositoryError,
        };
    }

    /// <summary>
    /// Refreshes the locks through the session's lock service. Any status other than Ok writes the
    /// locks report as the JSON document, prints the problem for that status on stderr, and exits
    /// 3.
    /// </summary>
    private async Task<int> LocksAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var result = await session.Locks.RefreshAsync(cancellationToken).ConfigureAwait(false);
        var report = LocksReportMapper.Map(result);

        if (result.Status != LockStatus.Ok)
        {
            if (command.Json)
            {
                WriteReport(true, report, static c => c.LocksReport, static () =>
                {
                });
            }

            _error.WriteLine(Texts.Get(
                "Cli.CliRunner.Bisect.35") + LockProblem(result.Status));
            return RepositoryError;
        }

        WriteReport(
            command.Json,
            report,
            static c => c.LocksReport,
            () => LocksTextFormatter.Write(_output, report));
        return Success;
    }

    /// <summary>
    /// Each known problem status has its own text; any other status uses a general text.
    /// </summary>
    private static string LockProblem(LockStatus status) => status switch
    {
        LockStatus.NoRemote => Texts.Get(
            "Cli.CliRunner.Locks.189"),
        LockStatus.LfsNotInstalled => Texts.Get(
            "Cli.CliRunner.Locks.190"),
        LockStatus.ServerError => Texts.Get(
            "Cli.CliRunner.Locks.192"),
        _ => Texts.Get(
            "Cli.CliRunner.Locks.191"),
    };

    /// <summary>
    /// Rebase subcommands. "plan" lists the commits a rebase would take, and "status" reads state
    /// and always exits 0. "start" reads a JSON plan file and runs it; any other action is
    /// continue, skip or, as the final default, abort.
    /// </summary>
    private async Task<int> RebaseAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var feature = command.Feature!;

        switch (feature.Action)
        {
            case "plan":
                return await RebasePlanAsync(command, session, cancellationToken)
                    .ConfigureAwait(false);

            case "status":
                var state = await session.ReadRebaseStateAsync(cancellationToken)
                    .ConfigureAwait(false);
                var status = Application.Reports.RebaseReportMapper.MapStatus(state);

                WriteReport(
                    command.Json,
                    status,
                    static c => c.RebaseReport,
                    () => RebaseTextFormatter.Write(_output, status));

                return Success;

            default:
                Graft.Core.Git.Rebase.GitRebaseResult result;
                if (feature.Action == "start")
                {
                    // A null plan has already been reported by ReadPlanAsync, so this returns exit
                    // 2 without writing anything more.
                    var plan = await ReadPlanAsync(command, cancellationToken).ConfigureAwait(false);
                    if (plan is null)
                    {
                        return UsageError;
                    }

                    result = await session.StartRebaseAsync(plan, feature.Autostash,
                        cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Any action other than continue and skip reaches the abort arm.
                    result = feature.Action switch
                    {
                        "continue" => await session.ContinueRebaseAsync(cancellationToken)
                            .ConfigureAwait(false),
                        "skip" => await session.SkipRebaseAsync(cancellationToken).ConfigureAwait(false),
                        _ => await session.AbortRebaseAsync(cancellationToken).ConfigureAwait(false),
                    };
                }

                var report = Application.Reports.RebaseReportMapper.Map(feature.Action, result);

                WriteReport(
                    command.Json,
                    report,
                    static c => c.RebaseReport,
                    () => RebaseTextFormatter.Write(_output, report));

                // Only Failed and Refused add a stderr line. A Stopped rebase is reported with
                // exit 1 and no error line.
                if (result.Outcome is Graft.Core.Git.Rebase.GitRebaseOutcome.Failed
                    or Graft.Core.Git.Rebase.GitRebaseOutcome.Refused)
                {
                    _error.WriteLine(Texts.Get(
                        "Cli.CliRunner.Bisect.35") + (result.Message ?? Texts.Get(
                        "Cli.CliRunner.Bisect.36")));
                }

                return RebaseExitCode(result.Outcome);
        }
    }

    /// <summary>
    /// Completed and Aborted exit 0, Stopped exits 1 so a script can resolve and continue, and
    /// every other outcome exits 3.
    /// </summary>
    internal static int RebaseExitCode(Graft.Core.Git.Rebase.GitRebaseOutcome outcome) => outcome switch
    {
        Graft.Core.Git.Rebase.GitRebaseOutcome.Completed
            or Graft.Core.Git.Rebase.GitRebaseOutcome.Aborted => Success,
        Graft.Core.Git.Rebase.GitRebaseOutcome.Stopped => GenericFailure,
        _ => RepositoryError,
    };

    /// <summary>
    /// Lists the commits for a rebase onto the first operand as upstream and maps them, with the
    /// optional --onto target, into a plan report. A listing failure exits 3 with the session's
    /// message or a default text.
    /// </summary>
    private async Task<int> RebasePlanAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var feature = command.Feature!;
        var upstream = feature.Operands[0];
        var listed = await session.ListRebaseCommitsAsync(upstream, cancellationToken)
            .ConfigureAwait(false);

        if (listed.Status != GitOperationStatus.Succeeded)
        {
            return Fail("repository", RepositoryError, listed.Message ?? Texts.Get(
                "Cli.CliRunner.Rebase.60"), command.Json);
        }

        var report = Application.Reports.RebaseReportMapper.MapPlan(
            upstream, feature.Onto, listed.Commits);

        WriteReport(
            command.Json,
            report,
            static c => c.RebasePlanReport,
            () => RebaseTextFormatter.Write(_output, report));

        return Success;
    }

    /// <summary>
    /// Reads the JSON plan file and turns it into a rebase plan; null when the file cannot
    /// be read or holds no usable plan, with the failure already reported.
    /// </summary>
    private async Task<Graft.Core.Git.Rebase.GitRebasePlan?> ReadPlanAsync(
        CliCommand command, CancellationToken cancellationToken)
    {
        // The plan path is resolved against the invocation directory, like the other file
        // arguments.
        var path = Path.GetFullPath(command.Feature!.PlanFile!, CurrentDirectory);
        Application.Reports.RebasePlanReport report;

        try
        {
            var text = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            // Deserialized with the Output context's generated metadata for the plan report shape.
            report = JsonSerializer.Deserialize(text, CliJsonContext.Output.RebasePlanReport)!;
        }
        catch (Exception exception) when (exception is IOException or
                                              UnauthorizedAccessException or JsonException)
        {
            // The user-facing failure is written first and the exception is logged afterwards.
            // Fail's return value is ignored because the caller returns UsageError itself.
            Fail("usage", UsageError, Texts.Format(
                "Cli.CliRunner.Rebase.61",
                command.Feature.PlanFile), command.Json);
            LogPlanUnreadable(exception, path);
            return null;
        }

        string? message = null;
        // A JSON null literal deserializes to null and counts as an unusable plan; ToPlan may set
        // a specific message through the out argument.
        var plan = report is null ? null : Application.Reports.RebaseReportMapper.ToPlan(report, out message);
        if (plan is null)
        {
            // ToPlan's own message is preferred when it gave one; otherwise a generic text names
            // the plan file.
            Fail("usage", UsageError, message ?? Texts.Format(
                "Cli.CliRunner.Rebase.62",
                command.Feature.PlanFile), command.Json);
        }

        return plan;
    }

    [LoggerMessage(
    EventId = 7010,
    Level = LogLevel.Warning,
    EventName = "Cli.RebasePlanUnreadable",
    Message = "Rebase plan file {File} could not be read")]
    partial void LogPlanUnreadable(Exception exception, string file);

    /// <summary>
    /// Submodule subcommands. "list" reports every submodule, recursively with --recursive, and
    /// exits 3 if listing fails. "update", and any other action, which runs sync, report a
    /// feature-operation result and exit 0 or 3.
    /// </summary>
    private async Task<int> SubmoduleAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        var feature = command.Feature!;

        if (feature.Action == "list")
        {
            var listed = await session.ListSubmodulesAsync(feature.Recursive, cancellationToken)
                .ConfigureAwait(false);
            if (listed.Status != GitOperationStatus.Succeeded)
            {
                return Fail("repository", RepositoryError, listed.Message ?? Texts.Get(
                    "Cli.CliRunner.Submodules.63"), command.Json);
            }

            var report = Application.Reports.SubmodulesReportMapper.Map(listed.Submodules);

            WriteReport(
                command.Json,
                report,
                static c => c.SubmodulesReport,
                () => SubmodulesTextFormatter.Write(_output, report));

            return Success;
        }

        // Operands are passed as given to either call; Init is passed only to update.
        var result = feature.Action == "update"
            ? await session.UpdateSubmodulesAsync(
                feature.Init, feature.Recursive, feature.Operands, cancellationToken).ConfigureAwait(false)
            : await session.SyncSubmodulesAsync(
                feature.Recursive, feature.Operands, cancellationToken).ConfigureAwait(false);

        // The command name is "submodule " plus the action, such as "submodule update", and the
        // status is written through EnumNames.Of.
        var operationReport = new Application.Reports.FeatureOperationReport(
            Application.Reports.ReportSchema.Version, "submodule " + feature.Action, Application.Reports.EnumNames.Of(result.Status),
            result.Message);

        // In text mode a failure is printed on stdout with the error prefix, and stderr also gets
        // its own line below.
        WriteReport(
            command.Json,
            operationReport,
            static c => c.FeatureOperationReport,
            () => _output.WriteLine(result.Succeeded
                ? (feature.Action == "update" ? Texts.Get(
                    "Cli.CliRunner.Submodules.64") : Texts.Get(
                    "Cli.CliRunner.Submodules.65"))
                : Texts.Get(
                    "Cli.CliRunner.Bisect.35") + result.Message));

        if (!result.Succeeded)
        {
            _error.WriteLine(Texts.Get(
                "Cli.CliRunner.Bisect.35") + (result.Message ?? Texts.Get(
                "Cli.CliRunner.Bisect.36")));
        }

        return result.Succeeded ? Success : RepositoryError;
    }

    /// <summary>
    /// Dispatches the write commands. Any name other than commit, branch and switch goes to
    /// SyncAsync, which covers fetch, pull and push.
    /// </summary>
    private Task<int> WriteAsync(
        CliCommand command, RepositorySession session, CancellationToken cancellationToken)
    {
        return command.Write.Command switch
        {
            "commit" => CommitAsync(command, command.Write, session, cancellationToken),
            "branch" => CreateBranchAsync(command, command.Write, session, cancellationToken),
            "switch" => SwitchAsync(command, command.Write, session, cancellationToken),
            _ => SyncAsync(command, command.Write, session, cancellationToken),
        };
    }

    /// <summary>
    /// Commits with the message, or amends with --amend. Nothing to commit exits 1 and any other
    /// refusal exits 3. In both cases a hint goes to stderr, and the nothing-to-commit hint carries
    /// no error prefix.
    /// </summary>
    private async Task<int> CommitAsync(
        CliCommand command, WriteCommandRequest request, RepositorySession session,
        CancellationToken cancellationToken)
    {
        var result = await session.CommitAsync(request.Message, cancellationToken, request.Amend)
            .ConfigureAwait(false);

        // Every refusal names what to do about it rather than handing git's output over bare
        var hint = result.Status switch
        {
            GitCommitStatus.Committed => null,
            GitCommitStatus.NothingToCommit => Texts.Get(
                "Cli.CliRunner.Write.204"),
            _ => Texts.Get(
                "Cli.CliRunner.Write.205"),
        };

        // Nothing staged exits 1, like other "nothing to do" answers.
        var exit = result.Status switch
        {
            GitCommitStatus.Committed => Success,
            GitCommitStatus.NothingToCommit => GenericFailure,
            _ => RepositoryError,
        };

        var report = WriteReportMapper.MapCommit(result, request.Amend, hint);

        WriteReport(
            command.Json,
            report,
            static c => c.CommitReport,
            () =>
            {
                // The text view prints only when a commit id exists, so a refusal leaves stdout
                // empty.
                if (report.Oid is { } oid)
                {
                    WriteTextFormatter.WriteCommit(_output, oid, request.Message, request.Amend);
                }
            });

        if (hint is not null)
        {
            _error.WriteLine(
                (result.Status == GitCommitStatus.NothingToCommit ? string.Empty : Texts.Get(
                    "Cli.CliRunner.Bisect.35")) + hint);
        }

        return exit;
    }

    /// <summary>
    /// Creates a branch, using the overload without a start point when none was given. The exit
    /// comes from OperationExit, so a NotAllowed or BlockedByLocalChanges refusal exits 2.
    /// </summary>
    private async Task<int> CreateBranchAsync(
        CliCommand command, WriteCommandRequest request, RepositorySession session,
        CancellationToken cancellationToken)
    {
        var result = request.StartPoint is null
            ? await session.CreateBranchAsync(request.Name, cancellationToken).ConfigureAwait(false)
            : await session.CreateBranchAsync(request.Name, request.StartPoint, cancellationToken)
                .ConfigureAwait(false);

        var report = WriteReportMapper.MapBranch(
            request.Action, request.Name, request.StartPoint, result);
        var exit = OperationExit(result);

        WriteReport(
            command.Json,
            report,
            static c => c.BranchReport,
            () =>
            {
                if (result.Succeeded)
                {
                    WriteTextFormatter.WriteBranch(_output, request.Name, request.StartPoint);
                }
            });

        if (!result.Succeeded)
        {
            _error.WriteLine(Texts.Get(
                "Cli.CliRunner.Bisect.35") + (result.Message ?? Texts.Get(
                "Cli.CliRunner.Bisect.36")));
        }

        return exit;
    }

    private async Task<int> SwitchAsync(
        CliCommand command, WriteCommandRequest request, RepositorySession session,
        CancellationToken cancellationToken)
    {
        var name = request.Name;
        var snapshot = await session.ReadBranchesAsync(cancellationToken).ConfigureAwait(false);

        // Local first; an exact remote name (origin/topic) is the detach path
        var branch = snapshot.Branches.FirstOrDefault(b => !b.IsRemote &&
            string.Equals(b.Name, name, StringComparison.Ordinal)) ??
            snapshot.Branches.FirstOrDefault(b => b.IsRemote &&
                string.Equals(b.Name, name, StringComparison.Ordinal));

        // Branch names are compared ordinally and case-sensitively on every platform, unlike file
        // paths, so Topic does not find topic. No match in either the local or the remote list
        // exits 3.
        if (branch is null)
        {
            return Fail("repository", RepositoryError, Texts.Format(
                "Git.BranchOperations.9",
                name), command.Json);
        }

        var result = await session.SwitchBranchAsync(branch, cancellationToken)
            .ConfigureAwait(false);

        // The report records whether a remote branch was chosen, which the existing comment above
        // names as the detaching case.
        var report = WriteReportMapper.MapSwitch(name, branch.IsRemote, result);
        var exit = OperationExit(result);

        WriteReport(
            command.Json,
            report,
            static c => c.SwitchReport,
            () =>
            {
                if (result.Succeeded)
                {
                    WriteTextFormatter.WriteSwitch(_output, name);
                }
            });

        if (!result.Succeeded)
        {
            _error.WriteLine(Texts.Get(
                "Cli.CliRunner.Bisect.35") + (result.Message ?? Texts.Get(
                "Cli.CliRunner.Bisect.36")));
        }

        return exit;
    }

    /// <summary>
    /// Runs fetch, pull or, as the default, push. A notice goes to stderr before the operation. On
    /// success the status is read again for the report, and a failure of that read only drops the
    /// status.
    /// </summary>
    private async Task<int> SyncAsync(
        CliCommand command, WriteCommandRequest request, RepositorySession session,
        CancellationToken cancellationToken)
    {
        _error.WriteLine(request.Command switch
        {
            "fetch" => Texts.Get(
                "Cli.CliRunner.Write.199"),
            "pull" => Texts.Get(
                "Cli.CliRunner.Write.200"),
            _ => Texts.Get(
                "Cli.CliRunner.Write.201"),
        });

        var result = request.Command switch
        {
            "fetch" => await session.FetchAsync(cancellationToken).ConfigureAwait(false),
            "pull" => await session.PullAsync(cancellationToken).ConfigureAwait(false),
            _ => await session.PushAsync(cancellationToken).ConfigureAwait(false),
        };

        // The status is read only after a success; a failed operation reports with no status.
        var status = result.Succeeded
            ? await ReadStatusOrNullAsync(session, request.Command, cancellationToken)
                .ConfigureAwait(false)
            : null;

        var report = WriteReportMapper.MapSync(request.Command, result, status);
        var exit = OperationExit(result);

        WriteReport(
            command.Json,
            report,
            static c => c.SyncReport,
            () =>
            {
                if (result.Succeeded)
                {
                    WriteTextFormatter.WriteSync(_output, report);
                }
            });

        if (!result.Succeeded)
        {
            _error.WriteLine(Texts.Get(
                "Cli.CliRunner.Bisect.35") + (result.Message ?? Texts.Get(
                "Cli.CliRunner.Bisect.36")));
        }

        return exit;
    }

    /// <summary>
    /// Reads the status once the operation has succeeded. A command already succeeded by the
    /// time the follow-up status runs, so a failure reading that status still reports the
    /// completed command rather than recasting the operation as failed.
    /// </summary>
    private async Task<Graft.Core.Git.Status.StatusSnapshot?> ReadStatusOrNullAsync(
        RepositorySession session, string command, CancellationToken cancellationToken)
    {
        try
        {
            return await session.ReadStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (GitCommandFailedException exception)
        {
            // Only GitCommandFailedException is absorbed; any other exception still reaches
            // RunAsync.
            LogStatusReadFailed(command, exception);
            return null;
        }
    }

    [LoggerMessage(
        EventId = 7006,
        Level = LogLevel.Warning,
        EventName = "Cli.StatusReadFailed",
        Message = "Command {Command} succeeded, but the status after it could not be read")]
    partial void LogStatusReadFailed(string command, Exception exception);

    private string ResolveDifftoolSide(string path)
    {
        // The null device is kept unchanged, because resolving it against a directory would turn
        // it into an ordinary path that File.Exists would then reject.
        return StandaloneFileService.IsNullDevice(path) ? path : Path.GetFullPath(path, CurrentDirectory);
    }
}
