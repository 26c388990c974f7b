/*
 * Hands a module the logger factory and app, and collects the formats, branch groups and commands
 * it adds.
 */
using Graft.Core.Formats;
using Microsoft.Extensions.Logging;

namespace Graft.Sdk;

public interface IModuleBuilder
{
    ILoggerFactory LoggerFactory { get; }

    IGraftApp App { get; }

    void AddFormat(IFileFormat format);

    void AddBranchGroup(BranchGroupContribution group);

    void AddCommand(CommandContribution command);
}
