/*
 * Builds two Avalonia control trees in code: an account card and a row for one Git installation.
 * Neither builder sets a DataContext. Every data binding is a path resolved against whatever
 * DataContext the returned control inherits, using members of AccountItem or GitInstanceItem.
 * Theme brushes and the mono font come from GetResourceObservable, so they follow resource lookups
 * once the control is in the tree instead of being read once. Localized strings come from the T
 * markup extension's ProvideValue and pass through ApplyLocalized, which handles either a binding
 * or a plain value coming back.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Graft.Gui.Localization;
using Graft.Gui.ViewModels;
using Graft.Sdk.Ui.Controls;

namespace Graft.Gui;

public sealed partial class SettingsWindow : Window
{
    private partial class RowBuilders
    {
        /// <summary>
        /// Lays out three grid columns: a fixed-size avatar, a star-sized details column that takes
        /// the leftover width, and a sign-out button sized to its content. Each call creates a new
        /// tree, so cards never share controls.
        /// </summary>
        public static object BuildAccountCard(IServiceProvider serviceProvider)
        {
            var card = new FrameBorder
            {
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };
            card.Classes.Add("card");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            card.Child = grid;

            // A 36 by 36 border with a corner radius of 18, half its side, renders as a circle.
            var avatar = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                VerticalAlignment = VerticalAlignment.Center
            };
            avatar.Bind(Border.BackgroundProperty, avatar.GetResourceObservable("Brush.AccentSoft"));
            grid.Children.Add(avatar);

            var initials = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.Bold
            };
            initials.Bind(TextBlock.ForegroundProperty, initials.GetResourceObservable("Brush.Accent"));
            // Binding paths resolve against the inherited DataContext. nameof only keeps the path
            // text in step with the AccountItem member names.
            initials.Bind(TextBlock.TextProperty, new Binding(nameof(AccountItem.Initial)));
            avatar.Child = initials;

            var details = new StackPanel
            {
                Margin = new Thickness(14, 0, 0, 0),
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 1 is the star column, so long login or detail text is squeezed here rather
            // than pushing the button off the card.
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            details.Children.Add(header);

            var login = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            login.Bind(TextBlock.TextProperty, new Binding(nameof(AccountItem.Login)));
            header.Children.Add(login);

            var hostChip = new Border();
            hostChip.Classes.Add("chip");
            header.Children.Add(hostChip);

            var hostLabel = new TextBlock();
            hostLabel.Bind(TextBlock.TextProperty, new Binding(nameof(AccountItem.Host)));
            hostChip.Child = hostLabel;

            var detailsText = new TextBlock
            {
                FontSize = 12
            };
            detailsText.Classes.Add("dim");
            detailsText.Bind(TextBlock.TextProperty, new Binding(nameof(AccountItem.Details)));
            details.Children.Add(detailsText);

            var signOut = new Button
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            signOut.Classes.Add("outline");
            Grid.SetColumn(signOut, 2);
            // The button runs whatever command the bound item exposes. No click handler is
            // attached here, so sign-out behaviour lives entirely in that command.
            signOut.Bind(Button.CommandProperty, new Binding(nameof(AccountItem.SignOutCommand)));
            ApplyLocalized(signOut, ContentControl.ContentProperty,
                new T("Accounts.SignOut").ProvideValue(serviceProvider));
            grid.Children.Add(signOut);

            return card;
        }

        /// <summary>
        /// The path fills the star column, and the version and the too-old warning sit in Auto
        /// columns to its right, so only the path gives up width when space is short.
        /// </summary>
        public static object BuildGitInstanceRow(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
            };

            // Trimming with a prefix ellipsis cuts from the front, so the end of a long path stays
            // visible. The tooltip bound below shows the full path.
            var path = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.PrefixCharacterEllipsis
            };
            path.Bind(TextBlock.FontFamilyProperty, path.GetResourceObservable("Font.Mono"));
            path.Bind(TextBlock.TextProperty, new Binding(nameof(GitInstanceItem.Path)));
            path.Bind(ToolTip.TipProperty, new Binding(nameof(GitInstanceItem.Path)));
            grid.Children.Add(path);

            var version = new TextBlock
            {
                Margin = new Thickness(12, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            version.Classes.Add("dim");
            Grid.SetColumn(version, 1);
            version.Bind(TextBlock.TextProperty, new Binding(nameof(GitInstanceItem.Version)));
            grid.Children.Add(version);

            var gitTooOld = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            gitTooOld.Classes.Add("dim");
            Grid.SetColumn(gitTooOld, 2);
            // The warning text is set whether or not it is shown. The visibility binding after it
            // decides when it appears.
            ApplyLocalized(gitTooOld, TextBlock.TextProperty,
                new T("Settings.GitTooOld").ProvideValue(serviceProvider));
            // The "!" prefix negates the bound value, so this warning shows only while
            // IsSupported is false.
            gitTooOld.Bind(Visual.IsVisibleProperty, new Binding("!" + nameof(GitInstanceItem.IsSupported)));
            grid.Children.Add(gitTooOld);

            return grid;
        }

        /// <summary>
        /// A BindingBase is bound, so the property keeps following its source, for example when the
        /// bound text changes later. Any other value is assigned once with SetValue. Both builders
        /// pass the result of T through here, so they accept either form.
        /// </summary>
        private static void ApplyLocalized(AvaloniaObject target, AvaloniaProperty property, object value)
        {
            if (value is BindingBase binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
