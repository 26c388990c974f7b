using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Threading;
using Graft.Gui.Themes;
using Graft.Gui.ViewModels;
using Iciclecreek.Terminal;
using XTerm.Options;

namespace Graft.Gui.Views
{
    /// <summary>
    /// The integrated terminal: a real interactive shell. The view owns the
    /// process so a view model stays testable; the only wire between them is
    /// the view model's <see cref="TerminalViewModel.RestartRequested"/> event.
    /// </summary>
    public partial class TerminalPanel : UserControl
    {
        private TerminalViewModel? _model;
        private Avalonia.Application? _application;
        private string? _launchedDirectory; // what the live process was opened in

        /// <summary>
        /// Set while we are replacing a live shell ourselves (closed, or a
        /// directory change). Its eventual ProcessExited then reports a
        /// replacement rather than the end of the session, and does not push
        /// the panel closed over the one we are about to open.
        /// </summary>
        private bool _replacing;

        public TerminalPanel()
        {
            InitializeComponent();

            // A shell that ends on its own closes the panel through the model,
            // like any other close.
            Terminal.ProcessExited += (_, _) => Dispatcher.UIThread.Post(OnShellExited);
        }

        /// <summary>Whether the live process is the panel's to send input to.</summary>
        public bool IsShellLive => Terminal.IsLive;

        /// <summary>
        /// Send text to the shell as if typed: for the agent's terminal tools,
        /// driving the same process the user sees and can take over at any
        /// moment.
        /// </summary>
        public Task SendInputAsync(string text, CancellationToken cancellationToken)
            => Terminal.SendInputAsync(text, cancellationToken);

        /// <summary>Give the terminal the keyboard, as opening it should.</summary>
        public void FocusInput()
            => Dispatcher.UIThread.Post(
                () => Terminal.Focus(),
                Avalonia.Threading.DispatcherPriority.Input);

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Unhook the previous model first so a replaced DataContext cannot still trigger
            // restarts on this panel.
            if (_model != null)
            {
                _model.PropertyChanged -= OnModelChanged;
                _model.RestartRequested -= OnRestartRequested;
            }
            _model = DataContext as TerminalViewModel;
            if (_model != null)
            {
                _model.PropertyChanged += OnModelChanged;
                _model.RestartRequested += OnRestartRequested;
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // The application is kept so detaching unsubscribes from the same instance it
            // subscribed to.
            if (Avalonia.Application.Current is { } app)
            {
                _application = app;
                app.ResourcesChanged += OnResourcesChanged;
            }
            ApplyPalette();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            if (_application != null)
            {
                _application.ResourcesChanged -= OnResourcesChanged;
                _application = null;
            }
            // The resource handler is removed before End so no palette update runs against a panel
            // that is being torn down.
            End(); // the tab closed: so the shell does, leaving no orphan behind
            base.OnDetachedFromVisualTree(e);
        }

        private void OnResourcesChanged(object? sender, ResourcesChangedEventArgs e) => ApplyPalette();

        /// <summary>
        /// The terminal is the one thing on screen the theme's own styling does not
        /// reach: a terminal paints a colour to every cell. The palette is read off
        /// the live resources so a switch recolours what is open.
        /// </summary>
        private void ApplyPalette()
        {
            if (Avalonia.Application.Current is not { } app)
                return;

            var colours = new Dictionary<string, Avalonia.Media.Color>(ThemeTokens.Required.Count, StringComparer.Ordinal);
            foreach (var token in ThemeTokens.Required)
            {
                if (app.TryFindResource("Color." + ThemeTokens.Pascal(token), out var found)
                    && found is Avalonia.Media.Color colour)
                    colours[token] = colour;
            }
            // A partial palette is skipped rather than mixed with defaults; the next
            // ResourcesChanged retries once every required token resolves.
            if (colours.Count != ThemeTokens.Required.Count)
                return; // mid-switch, or a theme this control was not built against

            var theme = ToThemeOptions(TerminalPalette.From(colours));
            // Reusing the existing Options object keeps any other settings on it and only swaps
            // the theme.
            if (Terminal.Options is { } options)
                options.Theme = theme;
            else
                Terminal.Options = new() { Theme = theme };
        }

        private static ThemeOptions ToThemeOptions(TerminalPalette palette)
        {
            // The terminal reads its theme as '#RRGGBB' strings, not as Avalonia Colors.
            static string Hex(Avalonia.Media.Color color) => string.Create(CultureInfo.InvariantCulture, $"#{color.R:X2}{color.G:X2}{color.B:X2}");
            var ansi = palette.Ansi;
            return new()
            {
                Background = Hex(palette.Background),
                Foreground = Hex(palette.Foreground),
                Cursor = Hex(palette.Cursor),
                CursorAccent = Hex(palette.Background),
                Selection = Hex(palette.Selection),
                SelectionInactive = Hex(palette.Selection),
                Black = Hex(ansi[0]),
                Red = Hex(ansi[1]),
                Green = Hex(ansi[2]),
                Yellow = Hex(ansi[3]),
                Blue = Hex(ansi[4]),
                Magenta = Hex(ansi[5]),
                Cyan = Hex(ansi[6]),
                White = Hex(ansi[7]),
                BrightBlack = Hex(ansi[8]),
                BrightRed = Hex(ansi[9]),
                BrightGreen = Hex(ansi[10]),
                BrightYellow = Hex(ansi[11]),
                BrightBlue = Hex(ansi[12]),
                BrightMagenta = Hex(ansi[13]),
                BrightCyan = Hex(ansi[14]),
                BrightWhite = Hex(ansi[15])
            };
        }

        private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(TerminalViewModel.IsOpen)
                              or nameof(TerminalViewModel.Directory))
                // After layout: the terminal's measure is its only chance to
                // size the pty, and a launch driven by a raised property
                // must not beat it.
                Dispatcher.UIThread.Post(Sync, Avalonia.Threading.DispatcherPriority.Loaded);
        }

        private void OnRestartRequested(object? sender, EventArgs e)
        {
            // End first so Sync never sees a live shell in the same directory and returns early; a
            // restart must always relaunch.
            End();
            Sync();
            FocusInput();
        }

        /// <summary>
        /// Reconcile the live process with the model: the shell runs in the
        /// open workspace's directory. A closed panel keeps its shell; there is
        /// none when the window has no shell directory to offer.
        /// </summary>
        private void Sync()
        {
            var directory = _model is { IsOpen: true, Directory: { } d } ? d : null;
            if (directory == null)
            {
                // A panel closed while a directory is still offered keeps its shell running; only
                // losing the directory ends it.
                if (_model?.Directory == null)
                    End();
                return;
            }
            // Re-raising IsOpen or an unchanged Directory must not restart a live shell; only a
            // dead process or a different folder does.
            if (Terminal.IsLive && string.Equals(_launchedDirectory, directory, StringComparison.Ordinal))
                return; // already the thing asked for
            End();
            _launchedDirectory = directory;
            // Clearing the directory here keeps the Ordinal check above from treating a killed or
            // failed shell as still running in the requested folder.
            Terminal.LaunchProcess(directory, _model!.Shell.Executable, _model.Shell.Arguments.ToArray());
        }

        private void End()
        {
            if (!Terminal.IsLive)
                return;
            // Set before Kill so the ProcessExited that follows is swallowed by OnShellExited and
            // does not execute CloseCommand over the shell Sync is about to launch.
            _replacing = true;
            _launchedDirectory = null;
            Terminal.Kill();
        }

        private void OnShellExited()
        {
            // Only one exit is absorbed per End; a later exit of the replacement shell falls
            // through and closes the panel.
            if (_replacing)
            {
                _replacing = false; // a replacement's goodbye, not the session's
                return;
            }
            _launchedDirectory = null;
            _model?.CloseCommand.Execute(null);
        }
    }
}
