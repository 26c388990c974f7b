using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;

namespace Graft.Gui.Views;

/// <summary>Pull requests view: each entry shows title, author, comment count, modified date and state.</summary>
public partial class PullRequestsView : UserControl
{
}
