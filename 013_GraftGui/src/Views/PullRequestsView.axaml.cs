/*
 * Builds, entirely in code, the visual row for one pull request. The row is a three-column Grid: a
 * fixed-width icon column, a stretching details column and an auto-sized side panel. Every text
 * and visibility value comes from a path-only Binding, so the row shows whatever object ends up as
 * its DataContext. Icon geometry and brushes are looked up by resource key. The draft label comes
 * from the T localization extension, using the service provider passed in.
 */
#pragma warning disable 105
#pragma warning disable 108

using System;
using System.Collections.Immutable;
using System.Runtime;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Graft.Gui.Localization;
using Graft.Gui.ViewModels;
namespace Graft.Gui.Views
{
    /// <summary>
    /// PullRequestsView
    /// </summary>
    public partial class PullRequestsView : UserControl
    {
        private partial class RowBuilders
        {
            /// <summary>
            /// Each call creates a new, unshared control tree, so the result is safe to use as one
            /// row instance. The serviceProvider is used only to resolve the localized draft label.
            /// </summary>
            public static object BuildPullRequestRow(IServiceProvider serviceProvider)
            {
                // The column widths are 26 pixels, one star and Auto. For example, if a row is 400
                // pixels wide and the side panel measures 80, the details column receives the
                // remaining 294 pixels.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(26.0, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    },
                    Margin = new Thickness(0.0, 10.0, 0.0, 10.0),
                };

                // The top alignment and the 1-pixel top margin keep the icon level with the first
                // text line instead of centering it across all three detail rows.
                var pullRequestIcon = new Path
                {
                    Width = 15.0,
                    Height = 15.0,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0.0, 1.0, 0.0, 0.0),
                };
                pullRequestIcon.Classes.Add("icon");
                // GetResourceObservable resolves "Icon.PullRequest" only once the path is attached
                // to a tree that can see that resource, and it updates if the resource changes.
                // Before that, Data stays unset.
                pullRequestIcon.Bind(Path.DataProperty, pullRequestIcon.GetResourceObservable("Icon.PullRequest"));
                pullRequestIcon.Bind(Shape.StrokeProperty, pullRequestIcon.GetResourceObservable("Brush.Added"));
                grid.Children.Add(pullRequestIcon);

                var details = new StackPanel
                {
                    Spacing = 5.0,
                    Margin = new Thickness(0.0, 0.0, 10.0, 0.0),
                };
                // Without SetColumn the panel would default to column 0 and overlap the icon.
                Grid.SetColumn(details, 1);
                grid.Children.Add(details);

                var titleRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8.0,
                };
                details.Children.Add(titleRow);

                var titleText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // These bindings have no Source, so they read from the DataContext inherited from
                // wherever the returned grid is placed.
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                titleRow.Children.Add(titleText);

                var draftChip = new Border();
                draftChip.Classes.Add("chip");
                // The chip appears only when IsDraft is true. A missing or non-boolean value
                // leaves the binding unable to make it visible.
                draftChip.Bind(Visual.IsVisibleProperty, new Binding("IsDraft"));
                var draftText = new TextBlock();
                // ProvideValue may return either a binding, which keeps the text live across
                // language changes, or a plain value.
                object draftLabel = new T("PullRequests.DraftChip").ProvideValue(serviceProvider);
                if (draftLabel is BindingBase draftBinding)
                {
                    draftText.Bind(TextBlock.TextProperty, draftBinding);
                }
                else
                {
                    // If the extension returns a plain value it is copied once. A null result
                    // leaves the text null.
                    draftText.Text = draftLabel?.ToString();
                }
                draftChip.Child = draftText;
                titleRow.Children.Add(draftChip);

                var sourceRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8.0,
                };
                details.Children.Add(sourceRow);

                var authorText = new TextBlock
                {
                    FontSize = 11.0,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                authorText.Classes.Add("faint");
                authorText.Bind(TextBlock.TextProperty, new Binding("Author"));
                sourceRow.Children.Add(authorText);

                var branchChip = new Border();
                branchChip.Classes.Add("chip");
                branchChip.Classes.Add("link");
                var branchText = new TextBlock();
                branchText.Bind(TextBlock.TextProperty, new Binding("Branch"));
                branchChip.Child = branchText;
                sourceRow.Children.Add(branchChip);

                var statusRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 14.0,
                };
                details.Children.Add(statusRow);

                var checksText = new TextBlock
                {
                    FontSize = 11.0,
                };
                checksText.Bind(TextBlock.TextProperty, new Binding("ChecksText"));
                checksText.Classes.Add("checks");
                // Each BindClass adds or removes its style class independently. If the data sets
                // more than one of ChecksPassed, ChecksFailed and ChecksRunning to true, several
                // classes apply together and styles decide which one wins.
                checksText.BindClass("passed", new Binding("ChecksPassed"), null);
                checksText.BindClass("failed", new Binding("ChecksFailed"), null);
                checksText.BindClass("running", new Binding("ChecksRunning"), null);
                statusRow.Children.Add(checksText);

                var reviewText = new TextBlock
                {
                    FontSize = 11.0,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                reviewText.Bind(TextBlock.TextProperty, new Binding("ReviewText"));
                reviewText.Classes.Add("review");
                // The "approved" and "changes" classes work the same way as the checks classes,
                // layered on the base "review" class.
                reviewText.BindClass("approved", new Binding("IsApproved"), null);
                reviewText.BindClass("changes", new Binding("ChangesRequested"), null);
                statusRow.Children.Add(reviewText);

                var sidePanel = new StackPanel
                {
                    Spacing = 6.0,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                // Column 2 is Auto-sized, so its width is that of its widest child, either the
                // updated text or the comments panel.
                Grid.SetColumn(sidePanel, 2);
                grid.Children.Add(sidePanel);

                var updatedText = new TextBlock
                {
                    FontSize = 11.0,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                updatedText.Classes.Add("faint");
                updatedText.Bind(TextBlock.TextProperty, new Binding("UpdatedText"));
                sidePanel.Children.Add(updatedText);

                var commentsPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4.0,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                // When HasComments is false the panel is not visible and takes no layout space, so
                // the updated text stands alone.
                commentsPanel.Bind(Visual.IsVisibleProperty, new Binding("HasComments"));
                sidePanel.Children.Add(commentsPanel);

                var commentIcon = new Path
                {
                    Width = 12.0,
                    Height = 12.0,
                };
                commentIcon.Classes.Add("icon");
                commentIcon.Bind(Path.DataProperty, commentIcon.GetResourceObservable("Icon.Comment"));
                commentsPanel.Children.Add(commentIcon);

                var commentCountText = new TextBlock
                {
                    FontSize = 11.0,
                };
                commentCountText.Classes.Add("faint");
                // CommentCount is shown through the binding's string conversion, whatever its
                // type.
                commentCountText.Bind(TextBlock.TextProperty, new Binding("CommentCount"));
                commentsPanel.Children.Add(commentCountText);

                // Only the root grid is returned. The caller decides the DataContext that all
                // bindings above resolve against.
                return grid;
            }
        }
    }
}
