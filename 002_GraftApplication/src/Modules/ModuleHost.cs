using System.Text.Json;
using Graft.Core.Formats;
using Graft.Core.Formats.Plugins;
using Graft.Application.Settings;
using Graft.Core.Text;
using Graft.Sdk;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Modules;

/// <summary>
/// Discovers the modules — the built-in ones, the folders inside the app's
/// <c>parsers/official</c> folder and the profile's own <c>plugins</c> folder,
/// and the custom folders recorded in the settings — and hands their format
/// parsers to the registry.
/// </summary>
/// <remarks>
/// <para>
/// A module folder is one that isn't hidden and holds a <c>module.json</c>
/// or a <c>plugin.json</c>. A module whose manifest, code or parser fails
/// to load is skipped (and named in the registry's problems) rather than
/// taking the rest down with it; it keeps its place in the list, with the
/// error.
/// </para>
/// <para>
/// A module's code runs inside the app's process, with the same trust the
/// rest of the application has. What the host protects is itself: every
/// fault in a module — a dll that won't load, a manifest it can't read, a
/// parser that fails, a configuration that throws — fails the module, not
/// the host.
/// </para>
/// </remarks>
public sealed partial class ModuleHost
{
	public const string FolderName = "parsers";
	public const string OfficialFolderName = "official";
	private const long MaxTextsBytes = 4 * 1024 * 1024;

	private readonly FormatRegistry _registry;
	private readonly IReadOnlyList<IGraftModule> _builtIn;
	private readonly string _dataDirectory;
	private readonly UserSettingsStore _store;
	private readonly ILoggerFactory _loggerFactory;
	private readonly ILogger<ModuleHost> _logger;
	private readonly IGraftApp _app;
	private readonly Lock _gate = new();
	private IReadOnlyList<ModuleInfo> _modules = [];
	private IReadOnlyList<ActiveModule> _active = [];
	private IReadOnlyList<CommandContribution> _commands = [];
	private IReadOnlyList<BranchGroupContribution> _branchGroups = [];

	public ModuleHost(
		FormatRegistry registry,
		IReadOnlyList<IGraftModule> builtIn,
		string dataDirectory,
		UserSettingsStore store,
		ILoggerFactory loggerFactory,
		IGraftApp? app = null)
	{
		ArgumentNullException.ThrowIfNull(registry);
		ArgumentNullException.ThrowIfNull(builtIn);
		ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
		ArgumentNullException.ThrowIfNull(store);
		ArgumentNullException.ThrowIfNull(loggerFactory);
		_registry = registry;
		_builtIn = builtIn;
		_dataDirectory = dataDirectory;
		_store = store;
		_loggerFactory = loggerFactory;
		_logger = loggerFactory.CreateLogger<ModuleHost>();
		_app = app ?? DetachedApp.Instance;
	}

	public FormatRegistry Registry => _registry;

	/// <summary>The folder that ships with the app — empty in an installation that has none.</summary>
	public string OfficialFolder => Path.Combine(_dataDirectory, FolderName, OfficialFolderName);

	/// <summary>
	/// The modules found, most recent <see cref="Reload"/>.
	/// </summary>
	public IReadOnlyList<ModuleInfo> Modules
	{
		get { lock (_gate) return _modules; }
	}

	/// <summary>
	/// The modules whose code is running right now: the enabled ones that
	/// bring code, as of the most recent <see cref="Reload"/>.
	/// </summary>
	public IReadOnlyList<ActiveModule> ActiveModules
	{
		get { lock (_gate) return _active; }
	}

	/// <summary>The palette commands the active modules contributed.</summary>
	public IReadOnlyList<CommandContribution> Commands
	{
		get { lock (_gate) return _commands; }
	}

	/// <summary>The branch-panel groups the active modules contributed.</summary>
	public IReadOnlyList<BranchGroupContribution> BranchGroups
	{
		get { lock (_gate) return _branchGroups; }
	}

	/// <summary>
	/// Raised after every <see cref="Reload"/> and every management change
	/// (<see cref="AddCustom"/>, <see cref="RemoveCustom"/>,
	/// <see cref="SetEnabled"/>), on the thread that made it — the palette
	/// subscribes, so its commands appear as the modules turn on and off.
	/// </summary>
	public event EventHandler? Changed;

	/// <summary>
	/// Whether modules may be enabled at all; while it says no, every module
	/// is listed as disabled.
	/// </summary>
	public Func<bool> ModulesAllowed { get; set; } = static () => true;

	/// <summary>
	/// Collects the built-in modules, scans the shipped, the profile's own
	/// and the custom module folders, and hands their format parsers to the
	/// registry.
	/// </summary>
	public void Reload()
	{
		UserSettings settings = _store.Load();
		var disabled = settings.DisabledModules
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		bool allowed = ModulesAllowed();
		var moduleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var formatIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var modules = new List<ModuleInfo>();
		var formats = new List<IFileFormat>();
		var problems = new List<string>();
		var active = new List<ActiveModule>();
		var commands = new List<CommandContribution>();
		var branchGroups = new List<BranchGroupContribution>();

		bool Add(ModuleInfo info, IReadOnlyList<IFileFormat> moduleFormats,
			ModuleBuilder? contributions, IGraftModule? code)
		{
			// A duplicate module id is checked for every module, enabled or not; a format clash
			// only counts for an enabled one, since a disabled module contributes no formats.
			// Because the id is added to the set before the format check, a module rejected for a
			// format clash still reserves its id.
			string? clash = !moduleIds.Add(info.Id) ? info.Id
				: info.IsEnabled
				? moduleFormats.FirstOrDefault(f => formatIds.Contains(f.Id))?.Id
				: null;
			if (clash != null)
			{
				// Two modules with one id, or two enabled modules asking
				// for one format id, aren't permitted — the format could
				// be either one's, and picking isn't this core's job. The
				// first wins; the second keeps its place in the list, and
				// says why.
				string message = Texts.Format("App.ParserModules.60", clash);
				modules.Add(info with { Problem = message });
				problems.Add(Texts.Format("App.ParserModules.61",
					info.Folder ?? info.Id, message));
				return false;
			}

			modules.Add(info);
			if (info.IsEnabled)
			{
				formats.AddRange(moduleFormats);
				formatIds.UnionWith(moduleFormats.Select(f => f.Id));
				commands.AddRange(contributions?.Commands ?? []);
				branchGroups.AddRange(contributions?.BranchGroups ?? []);
				// A module with code is active only while it's enabled.
				if (code != null)
					active.Add(new(info, code));
			}
			return info.IsEnabled;
		}

		// The built-ins first, in their own order — on a repeated id the
		// first is the one that's kept, so a mistake in the host's list
		// can't steal a format from a module enabled later.
		foreach (IGraftModule module in _builtIn)
		{
			// Built-ins are trusted to configure without throwing; unlike folder modules,
			// Configure is not guarded here.
			ModuleDescriptor d = module.Descriptor;
			bool enabled = allowed && !disabled.Contains(d.Id);
			var builder = new ModuleBuilder(_loggerFactory, _app);
			// Only an enabled built-in is configured; a disabled one is
			// still listed by its descriptor, with no formats.
			if (enabled)
				module.Configure(builder);
			_ = Add(new(d.Id, d.Name, ParserOrigin.BuiltIn, null, enabled,
					Describe(builder.Formats), [],
					null, d.Version, d.Author, d.Description,
					null, false, true),
				builder.Formats, builder, module);
		}

		// The folder that ships with the app, then the profile's own — the
		// order matters: an official module's format is never the user's.
		// The folder's presence is what "ships with it" means; a repository
		// nobody installed one into has none, and reading nothing is how a
		// development checkout finds only the user's own.
		foreach (string folder in ModuleFolders(OfficialFolder))
			AddFolder(folder, ParserOrigin.Official, isInDataFolder: false);

		string custom = Path.Combine(_dataDirectory, "plugins");
		foreach (string folder in ModuleFolders(custom))
			AddFolder(folder, ParserOrigin.Custom, isInDataFolder: true);

		// Custom modules: the user's own folders, recorded in settings and
		// able to live anywhere. Loaded with everyone else's — code, texts
		// and all — but the module stays where it is; removing it forgets
		// the folder rather than deleting it.
		foreach (string folder in settings.CustomModules)
		{
			if (!Directory.Exists(folder))
			{
				// Gone since the last reload — shown as such rather than
				// quietly dropped, so the list reads true.
				string gone = NameOf(folder);
				// A missing custom folder is tracked in the disabled list by its path, not by an
				// id, because no manifest could be read to give one; RemoveCustom clears it by the
				// same path.
				modules.Add(new(gone, gone, ParserOrigin.Custom, folder,
					allowed && !disabled.Contains(folder), [], [],
					Problem: Texts.Get("App.ParserModules.62")));
				continue;
			}
			AddFolder(folder, ParserOrigin.Custom, isInDataFolder: false);
		}

		void AddFolder(string folder, ParserOrigin origin, bool isInDataFolder)
		{
			var (info, moduleFormats, problem, moduleCode) = LoadFolder(folder, origin);
			if (problem != null) problems.Add(problem);
			// Enablement is decided here by the manifest's id, overriding the true that LoadFolder
			// always sets, so a failed module's listing also reflects the disabled list and
			// ModulesAllowed.
			info = info with
			{
				IsEnabled = allowed && !disabled.Contains(info.Id),
				IsInDataFolder = isInDataFolder,
			};
			if (info.Problem != null)
			{
				// A module that failed to load keeps its place in the
				// list — with the error — and its texts are skipped too:
				// contributing those is what success means.
				modules.Add(info);
				return;
			}
			ModuleBuilder? builder = null;
			if (info.IsEnabled && moduleCode != null)
			{
				builder = new ModuleBuilder(_loggerFactory, _app);
				try
				{
					moduleCode.Configure(builder);
				}
				catch (Exception ex)
				{
					// A throwing Configure fails only this module: nothing it added to the builder
					// reaches the lists, because Add is never called.
					LogSkipped(folder, ex.Message);
					string failed = Texts.Format("App.ModuleAssemblies.182", ex.Message);
					modules.Add(info with { Problem = failed });
					problems.Add(Texts.Format("App.ModuleHost.178", folder, failed));
					return;
				}
				// Parsers the code adds come after the ones named in the manifest, and the list
				// shown in settings is rebuilt so it matches what goes to the registry.
				moduleFormats = moduleFormats.Concat(builder.Formats).ToList();
				info = info with { Formats = Describe(moduleFormats) };
			}
			if (Add(info, moduleFormats, builder, moduleCode))
				AddTexts(info);
		}

		// All four lists are swapped together under the lock, so a reader never sees commands from
		// one reload next to modules from another. The registry is updated after, outside the
		// lock.
		lock (_gate)
		{
			_modules = modules;
			_active = active;
			_commands = commands;
			_branchGroups = branchGroups;
		}
		_registry.Reload(formats, problems);
		int used = modules.Count(m => m.IsEnabled && m.Problem == null);
		LogReloaded(modules.Count, used, formats.Count);
		// Raised on the calling thread after the swap; subscribers that read Commands or
		// ActiveModules see the new lists.
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Adds a custom module — a folder anywhere on disk — and makes it load
	/// now. The folder is checked first: a manifest, a module that loads
	/// without error, and an id and format ids nobody else owns. Only after
	/// that does the module's folder go into the settings; everything else
	/// is the same scan an installed module takes.
	/// </summary>
	public ModuleAddResult AddCustom(string folder)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(folder);
		string full;
		// Surrounding quotes and spaces are stripped, which is how a path pasted from a shell
		// often arrives. A path that can't be made absolute is reported as not found rather than
		// thrown.
		try { full = Path.GetFullPath(folder.Trim().Trim('"')); }
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException or
			PathTooLongException)
		{ return new(ModuleAddStatus.NotFound); }
		if (!Directory.Exists(full)) return new(ModuleAddStatus.NotFound);
		if (!HasManifest(full)) return new(ModuleAddStatus.NoManifest);

		(ModuleInfo info, IReadOnlyList<IFileFormat> moduleFormats, string? problem, IGraftModule? moduleCode)
			= LoadFolder(full, ParserOrigin.Custom);
		if (info.Problem != null)
			return new(ModuleAddStatus.Invalid, problem ?? info.Problem);
		string id = info.Id;
		var formatIds = moduleFormats.Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// A module asking for an id or a format the app already has — a
		// built-in's, or one an installed module brought — is declined, and
		// the name is enough to say what clashed.
		var clash = Modules.FirstOrDefault(m =>
			string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase)
			|| m.Formats.Any(f => formatIds.Contains(f.Id)));
		if (clash != null) return new(ModuleAddStatus.Duplicate, Detail: clash.Name);

		UserSettings settings = _store.Load();
		// Re-adding a folder that is already recorded saves the settings unchanged and just
		// reloads, so the list never holds the same path twice.
		UserSettings updated = settings.CustomModules.Contains(full, PathComparer)
			? settings // already there — make it load again, like removal-then-add
			: settings with { CustomModules = settings.CustomModules.Add(full) };
		_store.Save(updated);
		LogAdded(id);
		Reload();
		return new(ModuleAddStatus.Added, null,
			Modules.FirstOrDefault(m => m.Id == id));
	}

	/// <summary>
	/// Takes a custom module out again — forgets its folder, drops it from
	/// the disabled list too, and re-syncs. The module's files are never
	/// deleted; an installed module (<see cref="ParserOrigin.Official"/>)
	/// can't be removed this way at all — the settings aren't where it came
	/// from.
	/// </summary>
	public void RemoveCustom(string folder)
	{
		ArgumentNullException.ThrowIfNull(folder);
		UserSettings settings = _store.Load();
		_store.Save(settings with
		{
			CustomModules = [.. settings.CustomModules
				.Where(f => !PathComparer.Equals(f, folder))],
			DisabledModules = [.. settings.DisabledModules
				.Where(d => !PathComparer.Equals(d, folder))],
		});
		Reload();
	}

	/// <summary>Switches a module on or off — the setting, then a re-sync.</summary>
	public void SetEnabled(string id, bool enabled)
	{
		ArgumentException.ThrowIfNullOrEmpty(id);
		UserSettings settings = _store.Load();
		var disabled = settings.DisabledModules
			.Where(d => !string.Equals(d, id, StringComparison.OrdinalIgnoreCase))
			.ToList();
		// Any earlier entry for the id is removed first, so switching off twice leaves a single
		// entry and switching on clears it whatever its case.
		if (!enabled) disabled.Add(id);
		_store.Save(settings with { DisabledModules = [.. disabled] });
		Reload();
	}

	/// <summary>
	/// Deletes an <b>installed</b> module — one the app brought with it,
	/// named by its id, whose folder lies inside <see cref="OfficialFolder"/>.
	/// Built-ins, and anything the user brought, are refused.
	/// </summary>
	public bool RemoveOfficial(string id)
	{
		ArgumentException.ThrowIfNullOrEmpty(id);
		string? folder = Modules
			.FirstOrDefault(m => m.Origin == ParserOrigin.Official && m.Id == id)?.Folder;
		// The folder must lie within OfficialFolder by position, not by a matching prefix, before
		// anything is deleted recursively.
		if (folder == null || !IsInside(folder, OfficialFolder)) return false;
		try { Directory.Delete(folder, recursive: true); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
		Reload();
		return true;
	}

	/// <summary>
	/// Case handling for module paths: Windows is case-insensitive,
	/// Linux isn't.
	/// </summary>
	private static StringComparer PathComparer => OperatingSystem.IsWindows()
		? StringComparer.OrdinalIgnoreCase
		: StringComparer.Ordinal;

	private static bool HasManifest(string folder) =>
		File.Exists(Path.Combine(folder, "module.json"))
		|| File.Exists(Path.Combine(folder, "plugin.json"));

	/// <summary>
	/// The name a module shows by: its folder's name.
	/// </summary>
	private static string NameOf(string folder) =>
		Path.GetFileName(folder.TrimEnd('/', '\\'));

	/// <summary>
	/// The formats as the settings window lists them.
	/// </summary>
	private static IReadOnlyList<ModuleFormatInfo> Describe(
		IEnumerable<IFileFormat> formats)
	{
		return [.. formats.Select(f => new ModuleFormatInfo(
					f.Id, f.DisplayName, f.Extensions))];
	}

	/// <summary>
	/// Whether <paramref name="path"/> names something inside
	/// <paramref name="folder"/> — which is how the app's own-folder rule
	/// is known to hold by position, not just by letter.
	/// </summary>
	private static bool IsInside(string path, string folder)
	{
		string relative = Path.GetRelativePath(folder, path);
		// "." means the folder itself, and a rooted result means another drive; both count as
		// outside. For example "official/x" under "official" gives "x", which is inside.
		return relative != "." && !relative.StartsWith("..", StringComparison.Ordinal)
			&& !Path.IsPathRooted(relative);
	}

	/// <summary>
	/// The module folders directly inside <paramref name="folder"/>: the
	/// ones that aren't hidden and hold a manifest, in ordinal order — none
	/// when the folder doesn't exist.
	/// </summary>
	private static IEnumerable<string> ModuleFolders(string folder) =>
		!Directory.Exists(folder)
			? []
			: Directory.EnumerateDirectories(folder)
				.Where(d => !Path.GetFileName(d).StartsWith('.')
					&& HasManifest(d))
				.Order(StringComparer.Ordinal);

	/// <summary>
	/// A module's own strings: each of its locale files is added to the
	/// text table under the file's name — see <see cref="Texts.Add"/> and
	/// <see cref="ModuleInfo.Locales"/>. A bad file is skipped and said; its
	/// module is still there.
	/// </summary>
	private void AddTexts(ModuleInfo module)
	{
		foreach (string file in module.Locales ?? [])
		{
			try
			{
				// The ceiling before reading — a text table is a few
				// hundred lines; a file this size is a mistake, and
				// reading it whole would not be proportionate.
				if (new FileInfo(file).Length > MaxTextsBytes)
				{
					LogSkipped(file, "the text table is too big");
					continue;
				}
				using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file),
					new JsonDocumentOptions
					{
						CommentHandling = JsonCommentHandling.Skip,
						AllowTrailingCommas = true,
					});
				if (document.RootElement.ValueKind != JsonValueKind.Object)
				{
					LogSkipped(file, "a JSON object of strings is expected");
					continue;
				}
				var table = new Dictionary<string, string>(StringComparer.Ordinal);
				foreach (JsonProperty property in document.RootElement.EnumerateObject())
				{
					// Strings only — a number where a sentence belongs
					// is skipped, not guessed.
					if (property.Value.ValueKind == JsonValueKind.String)
						table[property.Name] = property.Value.GetString()!;
				}
				// The locale key is the file name lowercased without its extension, so "DE.json"
				// and "de.json" feed the same table.
				Texts.Add(Path.GetFileNameWithoutExtension(file).ToLowerInvariant(),
					table);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
				or JsonException)
			{
				LogSkipped(file, ex.Message);
			}
		}
	}

	/// <summary>
	/// One module folder → its <see cref="ModuleInfo"/>, its format parsers,
	/// and — when its manifest names an assembly and the module is not disabled — the module's code. A
	/// <c>module.json</c> is read first: it is the richer manifest (parsers
	/// plus code). Without it, the folder is loaded as a single parser
	/// through its <c>plugin.json</c> — no code of its own. Never throws: a
	/// failure is the returned problem, the module still gets a place in
	/// the list, and the code is returned as <c>null</c>.
	/// </summary>
	private (ModuleInfo Info, IReadOnlyList<IFileFormat> Formats, string? Problem, IGraftModule? Code)
		LoadFolder(string folder, ParserOrigin origin)
	{
		string name = NameOf(folder);
		string manifest = Path.Combine(folder, "module.json");
		if (!File.Exists(manifest))
		{
			var (loaded, problem) = PluginLoader.LoadOne(folder, origin, _loggerFactory);
			// A plugin.json folder is one parser with no code; its module id is the parser's id
			// and it has no author.
			return loaded is null
				? (Failed(problem!, default), [], problem, null)
				: (new(loaded.Id, loaded.DisplayName, origin, folder, true,
						Describe([loaded]), [], null,
						loaded.Manifest.Version, null, loaded.Manifest.Description,
						null, false, false),
					[loaded], null, null);
		}

		string text;
		try { text = File.ReadAllText(manifest); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			LogSkipped(folder, ex.Message);
			string unreadable = Texts.Format("App.ModuleHost.177", folder, "module.json");
			return (Failed(unreadable), [], unreadable, null);
		}

		var (moduleManifest, manifestProblem) = ModuleManifest.Parse(text, folder);
		if (moduleManifest == null)
		{
			LogSkipped(folder, manifestProblem!);
			return (Failed(manifestProblem!), [],
				Texts.Format("App.ModuleHost.178", folder, manifestProblem!), null);
		}

		IGraftModule? module = null;
		bool disabled = _store.Load().DisabledModules
			.Contains(moduleManifest.Descriptor.Id, StringComparer.OrdinalIgnoreCase);
		if (!disabled && moduleManifest.Assembly != null)
		{
			var (loaded, assemblyProblem) = ModuleAssemblies.Load(moduleManifest.Assembly);
			module = loaded;
			if (module == null)
			{
				LogSkipped(folder, assemblyProblem!);
				// An assembly that fails to load fails the whole module, and none of its parsers
				// are loaded either.
				return (Failed(assemblyProblem!, moduleManifest.Descriptor), [],
					Texts.Format("App.ModuleHost.178", folder, assemblyProblem!), null);
			}
		}

		var parsed = new List<IFileFormat>();
		foreach (string file in moduleManifest.Parsers)
		{
			var (loaded, problem) = PluginLoader.LoadOne(file, origin, _loggerFactory);
			// One broken parser fails the whole module; parsers loaded before it are dropped,
			// never half-registered.
			if (loaded is null)
				return (
					Failed(problem!, moduleManifest.Descriptor),
					[], problem, null);
			parsed.Add(loaded);
		}

		ModuleDescriptor descriptor = moduleManifest.Descriptor;
		return (new(descriptor.Id, descriptor.Name, origin, folder, true,
				Describe(parsed), moduleManifest.Themes,
				moduleManifest.Locales,
				descriptor.Version, descriptor.Author, descriptor.Description,
				null, false, moduleManifest.Assembly != null),
			parsed, null, module);

		// A module that couldn't be loaded keeps its place, with the error
		// — named by its descriptor where there is one, by its folder
		// otherwise.
		ModuleInfo Failed(string problem, ModuleDescriptor? moduleDescriptor = null) => new(
			moduleDescriptor?.Id ?? name, moduleDescriptor?.Name ?? name, origin, folder, true,
			[], [], null, moduleDescriptor?.Version, moduleDescriptor?.Author,
			moduleDescriptor?.Description, problem, false, false);
	}

	[LoggerMessage(EventId = 9020, EventName = "Modules.Reloaded", Level = LogLevel.Information,
		Message = "Modules reloaded: {Known} known, {Used} in use, {Formats} formats")]
	private partial void LogReloaded(int known, int used, int formats);

	[LoggerMessage(EventId = 9021, EventName = "Modules.CustomAdded", Level = LogLevel.Information,
		Message = "Custom module {ModuleId} added")]
	private partial void LogAdded(string moduleId);

	[LoggerMessage(EventId = 9022, EventName = "Modules.Skipped", Level = LogLevel.Warning,
		Message = "Module in {Folder} skipped: {Reason}")]
	private partial void LogSkipped(string folder, string reason);
}
