/*
 * Builds in code the visual tree for one discussion entry of the pull request view. Each call
 * returns a new tree whose text and chip visibility come from bindings resolved against the
 * DataContext the entry is later given.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Graft.Gui.Views;

public partial class PullRequestsView : UserControl
{
    /// <summary>One thread entry: avatar initial, author and age, an optional reference chip and the wrapped body.</summary>
    private static Control BuildThreadEntry()
    {
        // The Auto column fits the 28-pixel avatar and the star column gives the remaining width
        // to the body. The bottom margin of 14 spaces consecutive entries apart.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 14),
        };

        var avatar = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The brush comes from a resource lookup rather than a fixed colour, so it follows
        // whichever resource is in scope once the control is attached.
        avatar.Bind(Border.BackgroundProperty, avatar.GetResourceObservable("Brush.AccentSoft"));
        var initial = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold,
        };
        initial.Bind(TextBlock.ForegroundProperty, initial.GetResourceObservable("Brush.Accent"));
        // These paths name properties on the bound item: Initial, Author, Age, HasRef, Ref and
        // Body.
        initial.Bind(TextBlock.TextProperty, new Binding("Initial"));
        avatar.Child = initial;
        root.Children.Add(avatar);

        var body = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0),
            Spacing = 4,
        };
        // Without this the body would overlap the avatar in column 0.
        Grid.SetColumn(body, 1);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        var author = new TextBlock { FontWeight = FontWeight.SemiBold };
        author.Bind(TextBlock.TextProperty, new Binding("Author"));
        header.Children.Add(author);
        var age = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        age.Classes.Add("faint");
        age.Bind(TextBlock.TextProperty, new Binding("Age"));
        header.Children.Add(age);
        body.Children.Add(header);

        var chip = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        chip.Classes.Add("chip");
        // When HasRef is false the hidden chip takes no space in the StackPanel, so no gap is
        // left.
        chip.Bind(Visual.IsVisibleProperty, new Binding("HasRef"));
        var reference = new TextBlock();
        reference.Bind(TextBlock.FontFamilyProperty, reference.GetResourceObservable("Font.Mono"));
        reference.Bind(TextBlock.TextProperty, new Binding("Ref"));
        chip.Child = reference;
        body.Children.Add(chip);

        // Wrapping takes effect because the star column limits the body's width.
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding("Body"));
        body.Children.Add(message);

        root.Children.Add(body);
        return root;
    }
}
