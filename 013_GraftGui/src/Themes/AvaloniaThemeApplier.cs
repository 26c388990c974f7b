using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Styling;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.Themes;

/// <summary>
/// Applies the current theme of the running instance to the Avalonia application,
/// so that every dynamic brush resource of the views follows the changes.
/// </summary>
public sealed partial class AvaloniaThemeApplier
{
    /// <summary>
    /// The class put on every window while a CLI theme is applied.
    /// </summary>
    public const string CliClass = "cli";

    private readonly ThemeService themes;
    private readonly ILogger<AvaloniaThemeApplier> logger;
    private ResourceDictionary? applied;
    private StyleInclude? cli;
    private bool isCli;

    /// <summary>Create the applier.</summary>
    /// <param name="themes">The theme service.</param>
    /// <param name="logger">The telemetry of the themes.</param>
    public AvaloniaThemeApplier(ThemeService themes, ILogger<AvaloniaThemeApplier> logger)
    {
        this.themes = themes;
        this.logger = logger;
        this.themes.Changed += (_, _) => this.Apply();
        // Windows opened after a theme change pick up the CLI class from the last applied state.
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => window.Classes.Set(CliClass, this.isCli));
    }

    /// <summary>Apply the current theme on the running Avalonia application.</summary>
    public void Apply()
    {
        Avalonia.Application? app = Avalonia.Application.Current;
        if (app is null)
        {
            return;
        }

        ThemeDefinition theme = this.themes.Current;
        var dictionary = new ResourceDictionary();
        foreach ((string token, object value) in ThemeResourceBuilder.Build(theme))
        {
            dictionary[token] = value;
        }

        // The variant is set first, so that the controls' own resources follow the theme's
        // darkness.
        app.RequestedThemeVariant = theme.IsDark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
        if (this.applied is not null)
        {
            // Only the dictionary this applier added is removed, so the resources others merged
            // stay, and repeated applies do not stack.
            app.Resources.MergedDictionaries.Remove(this.applied);
        }

        app.Resources.MergedDictionaries.Add(dictionary);
        this.applied = dictionary;
        // Called on every apply, so switching away from a CLI theme drops its class and its
        // styles.
        this.ApplyCliStyles(app, theme.IsCli);
        this.LogApplied(theme.Id);
    }

    private void ApplyCliStyles(Avalonia.Application app, bool on)
    {
        // Stored before the windows are updated, so that windows opened later get the same value.
        this.isCli = on;
        if (app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            foreach (Window window in desktop.Windows)
            {
                window.Classes.Set(CliClass, on);
            }
        }

        // The style include is created once and kept while a CLI theme lasts, so repeated applies
        // do not add it twice.
        if (on && this.cli is null)
        {
            this.cli = new StyleInclude(new Uri("avares://graft-gui/"))
            {
                Source = new Uri("/Themes/Cli.axaml", UriKind.Relative),
            };
            app.Styles.Add(this.cli);
        }
        else if (!on && this.cli is not null)
        {
            app.Styles.Remove(this.cli);
            this.cli = null;
        }
    }

    [LoggerMessage(8110, LogLevel.Debug, "Theme {Theme} applied", EventName = "Gui.ThemeApplied")]
    private partial void LogApplied(string theme);
}
