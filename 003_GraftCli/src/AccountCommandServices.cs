using Graft.Hosting.Accounts;
using Graft.Hosting.OAuth;

namespace Graft.Cli;

/// <summary>
/// Everything the <c>account</c> subcommand needs, bundled into one record.
/// </summary>
internal sealed record AccountCommandServices(
    AccountService Accounts,
    DeviceFlowClient DeviceFlow,
    Func<IReadOnlyDictionary<string, string>> ClientIds,
    TextReader Input);
