/*
 * Wraps one parser catalog entry for the installation list and compares its version with the
 * installed one to choose the action text and whether installing is allowed. The install command
 * hands this item to a caller-supplied callback.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Graft.Application.Parsers;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>One installable module (one parser) in the installation section.</summary>
public sealed class CatalogModuleItem : ViewModelBase
{
  private bool _isBusy;

  public CatalogModuleItem(ParserCatalogEntry entry, string? installedVersion,
      Func<CatalogModuleItem, Task> install)
  {
    Entry = entry;
    InstalledVersion = installedVersion;
    // Enabled only when not busy and the installed version differs from the catalog version.
    InstallCommand = new AsyncRelayCommand(() => install(this), () => !_isBusy && !IsCurrent);
  }

  public ParserCatalogEntry Entry { get; }

  public string? InstalledVersion { get; }

  public string Name => Entry.Name;

  public string VersionText => Entry.Version;

  public string Description => Entry.Description;

  public bool HasDescription => !string.IsNullOrEmpty(Entry.Description);

  public string ExtensionsText => string.Join("  ", Entry.Extensions);

  public bool IsCurrent => InstalledVersion == Entry.Version;

  /// <summary>
  /// No installed version gives Install, an equal version gives Installed, and any other version
  /// gives Update.
  /// </summary>
  public string ActionText => InstalledVersion is null ? Localizer.Current["Modules.Install"]
            : IsCurrent ? Localizer.Current["Modules.Installed"] : Localizer.Current["Modules.Update"];

  public bool IsBusy
  {
    get => _isBusy;
    set
    {
      // Only a real change re-queries CanExecute, so bound buttons update.
      if (SetProperty(ref _isBusy, value))
        InstallCommand.RaiseCanExecuteChanged();
    }
  }

  public AsyncRelayCommand InstallCommand { get; }
}
