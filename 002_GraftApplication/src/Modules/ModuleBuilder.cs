/*
 * Gathers what a module contributes (file formats, commands and branch groups) into three lists as
 * its Add methods are called, and exposes them as read-only views alongside the logger factory and
 * app given at construction.
 */
using System;
using System.Collections.Generic;
using Graft.Core.Formats;
using Graft.Sdk;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Modules;

/// <summary>
/// The <see cref="IModuleBuilder"/> passed to a module's <see cref="IGraftModule.Configure"/>:
/// collects the module's contributions so the host can merge them into the running application.
/// </summary>
internal sealed class ModuleBuilder : IModuleBuilder
{
    private readonly List<IFileFormat> _formats = new();
    private readonly List<CommandContribution> _commands = new();
    private readonly List<BranchGroupContribution> _branchGroups = new();

    public ModuleBuilder(ILoggerFactory loggerFactory, IGraftApp app)
    {
        LoggerFactory = loggerFactory;
        App = app;
    }

    public ILoggerFactory LoggerFactory { get; }
    public IGraftApp App { get; }
    /// <summary>
    /// These return the live lists, not copies, so a reader holding one sees entries added
    /// afterwards.
    /// </summary>
    public IReadOnlyList<IFileFormat> Formats => _formats;
    public IReadOnlyList<CommandContribution> Commands => _commands;
    public IReadOnlyList<BranchGroupContribution> BranchGroups => _branchGroups;

    public void AddBranchGroup(BranchGroupContribution group)
    {
        // Null is rejected before adding, so the lists never hold null entries; duplicates are
        // kept, in call order.
        ArgumentNullException.ThrowIfNull(group);
        _branchGroups.Add(group);
    }

    public void AddFormat(IFileFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);
        _formats.Add(format);
    }

    public void AddCommand(CommandContribution command)
    {
        ArgumentNullException.ThrowIfNull(command);
        _commands.Add(command);
    }
}
