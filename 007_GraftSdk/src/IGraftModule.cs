/*
 * Contract for a module: it describes itself and registers contributions through the builder
 * passed to Configure.
 */
namespace Graft.Sdk;

public interface IGraftModule
{
    ModuleDescriptor Descriptor { get; }

    void Configure(IModuleBuilder builder);
}

public sealed record ModuleDescriptor(string Id, string Name,
    string? Version = null, string? Author = null, string? Description = null);
