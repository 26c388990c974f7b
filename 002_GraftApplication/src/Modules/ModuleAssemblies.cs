using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Graft.Core.Text;
using Graft.Sdk;

namespace Graft.Application.Modules;

/// <summary>
/// Loads a module assembly and finds its <see cref="IGraftModule"/> entry point — the one
/// public, concrete <see cref="IGraftModule"/> implementation with a parameterless constructor
/// in the assembly. Each assembly is loaded through its own <see cref="ModuleLoadContext"/>.
/// </summary>
internal static class ModuleAssemblies
{
    // Activation results, one per canonical absolute path (case-insensitive on Windows): the
    // module instance on success, or the failure reason.
    private static readonly ConcurrentDictionary<string, Lazy<(IGraftModule? Module, string? FailureReason)>> _loaded
        = new ConcurrentDictionary<string, Lazy<(IGraftModule? Module, string? FailureReason)>>(
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// Loads the module assembly at <paramref name="assemblyPath"/> and returns its
    /// <see cref="IGraftModule"/> entry point — or, on failure, a human-readable reason
    /// (the file is missing, the assembly doesn't carry exactly one entry point, or it is
    /// not loadable). The result is cached per canonical path, so repeated calls return the
    /// same outcome.
    /// </summary>
    public static (IGraftModule? Module, string? FailureReason) Load(string assemblyPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(assemblyPath);
        // Canonicalizing first makes relative and absolute spellings of the same file share one
        // cache entry.
        string canonical = Path.GetFullPath(assemblyPath);
        // The Lazy makes concurrent callers for the same path share one LoadCore run, so an
        // assembly isn't loaded into two contexts at once.
        return _loaded.GetOrAdd(canonical,
            key => new Lazy<(IGraftModule? Module, string? FailureReason)>(() => LoadCore(key))).Value;
    }

    private static (IGraftModule? Module, string? FailureReason) LoadCore(string path)
    {
        if (!File.Exists(path))
            return (null, Texts.Format("App.ModuleAssemblies.180", Path.GetFileName(path)));
        try
        {
            // The catch covers only the listed exception types; any other failure propagates to
            // the caller, and the Lazy caches that exception for this path.
            var matches = LoadableTypes(new ModuleLoadContext(path).LoadFromAssemblyPath(path))
                .Where(type => type != null && type.IsClass && !type.IsAbstract && type.IsPublic &&
                    typeof(IGraftModule).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                .ToList();
            // Zero and several candidates both fail, reporting the count found; the host never
            // picks among several entry points.
            if (matches.Count != 1)
                return (null, Texts.Format("App.ModuleAssemblies.181", matches.Count));

            return ((IGraftModule)Activator.CreateInstance(matches[0])!, null);
        }
        catch (Exception ex) when (ex is IOException or BadImageFormatException or TypeLoadException or
            TargetInvocationException or MissingMethodException or UnauthorizedAccessException)
        {
            // A throwing module constructor surfaces wrapped in TargetInvocationException, so its
            // inner message is the useful one.
            string detail = (ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message;
            return (null, Texts.Format("App.ModuleAssemblies.182", detail));
        }
    }

    /// <summary>
    /// Every type in <paramref name="assembly"/> that can be loaded — when
    /// <see cref="Assembly.GetTypes"/> throws <see cref="ReflectionTypeLoadException"/> because
    /// some types fail to load, the types that did load are returned anyway.
    /// </summary>
    public static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types that failed to load appear as null in ex.Types and are filtered out.
            return ex.Types.Where(type => type != null).Cast<Type>();
        }
    }
}
