using System.Reflection;
using System.Runtime.Loader;

namespace Graft.Application.Modules;

/// <summary>
/// The context one runtime module's assembly is loaded into.
///
/// Any assembly the default context can load is shared from it rather than copied into this one,
/// so the module and the host see the same types. Only what the default context cannot provide
/// is resolved from the module's own published deps.json next to the entry point.
/// </summary>
internal sealed class ModuleLoadContext : AssemblyLoadContext
{
    /// <summary>
    /// Not collectible, so once a module's assembly is loaded here it stays for the life of the
    /// process.
    /// </summary>
    private readonly AssemblyDependencyResolver _resolver;

    public ModuleLoadContext(string assemblyPath)
        : base(isCollectible: false, name: "module:" + Path.GetFileNameWithoutExtension(assemblyPath))
    {
        _resolver = new AssemblyDependencyResolver(assemblyPath);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Shared from the host whenever the host has it, so two contexts never hold two copies.
        try
        {
            // The host is asked first, so a module's private copy of an assembly the host also has
            // is never used.
            return Default.LoadFromAssemblyName(assemblyName);
        }
        catch (Exception e) when (e is FileNotFoundException or FileLoadException or BadImageFormatException)
        {
            // Not there or unusable — fall through and load the module's own copy.
        }

        // Returning null falls through to the default context's own probing.
        var path = _resolver.ResolveAssemblyToPath(assemblyName);
        // A null result lets the default context do its own probing.
        return path is null ? null : LoadFromAssemblyPath(path);
    }

    /// <summary>
    /// Returning zero lets the runtime fall back to its default native library search.
    /// </summary>
    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        return path is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
    }
}
