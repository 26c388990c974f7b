/*
 * Registers the Unreal asset format with the host. The format is built from the default readers
 * using the builder's logger factory, and a null builder throws.
 */
using System;
using Graft.Sdk;

namespace Graft.Modules.Unreal;

/// <summary>
/// Unreal Engine asset formats.
/// </summary>
public sealed class UnrealModule : IGraftModule
{
    public const string Id = "unreal";

    public ModuleDescriptor Descriptor { get; } = new(Id, "Unreal Engine", Author: "Graft");

    public void Configure(IModuleBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.AddFormat(DefaultReaders.CreateUnrealFormat(builder.LoggerFactory));
    }
}
