using System;
using System.Collections.Generic;
using Graft.Sdk;

namespace Graft.Application.Modules;

/// <summary>
/// An activated module: its manifest metadata and its <see cref="IGraftModule"/> instance.
/// </summary>
/// <param name="Info">The parsed manifest metadata.</param>
/// <param name="Module">The module's activation instance.</param>
public sealed record ActiveModule(ModuleInfo Info, IGraftModule Module)
{
    /// <summary>
    /// Every loadable type in the assembly of the module instance's concrete type
    /// (see <see cref="ModuleAssemblies.LoadableTypes"/>).
    /// </summary>
    public IEnumerable<Type> Types() => ModuleAssemblies.LoadableTypes(Module.GetType().Assembly);
}
