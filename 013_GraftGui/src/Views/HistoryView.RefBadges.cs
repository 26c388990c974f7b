/*
 * Builds the controls that show a commit's refs in the history list. CreateRefBadge makes one
 * bordered badge template whose style classes, owner icons and name text all come from bindings on
 * its data context, so it serves every ref. The owner icons share a panel that is shown only when
 * an option on the nearest ancestor ListBox's data context is on. Icon shapes are looked up as
 * resources from this view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Graft.Gui;
using Graft.Gui.Localization;
using Graft.Gui.ViewModels;
using Graft.Core.Model;

namespace Graft.Gui.Views
{
    /// <summary>
    /// Code-behind for history view. 
    /// </summary>
    public partial class HistoryView : UserControl
    {
        /// <summary>
        /// Creates the horizontal panel that holds the ref badges of a commit.
        /// </summary>
        private static Panel CreateRefsPanel()
        {
            return new StackPanel { Orientation = Orientation.Horizontal };
        }

        /// <summary>
        /// Creates the badge shown for a single branch, tag or stash ref.
        /// </summary>
        private Control CreateRefBadge()
        {
            var badge = new Border();
            badge.Classes.Add("ref");
            // Each BindClass adds or removes a style class from a boolean on the ref, so classes
            // stack; a ref with both IsRemote and IsTag true gets "ref", "remote" and "tag".
            badge.BindClass("head", new Binding("IsHead"), null);
            badge.BindClass("remote", new Binding("IsRemote"), null);
            badge.BindClass("tag", new Binding("IsTag"), null);
            badge.BindClass("stash", new Binding("IsStash"), null);
            badge.BindClass("grouped", new Binding("IsAgentBranch"), null);

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4d
            };
            badge.Child = content;

            var ownerIcons = new Panel();
            // FallbackValue false hides the icons when no ListBox ancestor or option resolves, for
            // example before the badge is attached.
            ownerIcons.Bind(Visual.IsVisibleProperty, new Binding("DataContext.Options.ShowBranchOwnerIcons")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) },
                FallbackValue = false
            });
            content.Children.Add(ownerIcons);

            var agentIcon = CreateOwnerIcon("Icon.Agent");
            agentIcon.Bind(Visual.IsVisibleProperty, new Binding("IsAgentBranch"));
            SetLocalizedTip(agentIcon, "Branches.AgentBranch");
            ownerIcons.Children.Add(agentIcon);

            var humanIcon = CreateOwnerIcon("Icon.Person");
            humanIcon.Bind(Visual.IsVisibleProperty, new Binding("IsHumanBranch"));
            SetLocalizedTip(humanIcon, "Branches.HumanBranch");
            ownerIcons.Children.Add(humanIcon);

            var name = new TextBlock { FontSize = 11d };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            content.Children.Add(name);

            return badge;
        }

        private Path CreateOwnerIcon(string resourceKey)
        {
            var icon = new Path
            {
                Width = 12d,
                Height = 12d
            };
            icon.Classes.Add("icon");
            icon.Classes.Add("refmark");
            // If the key is not found, the path keeps no Data and draws nothing, yet stays in the
            // panel.
            if (this.TryFindResource(resourceKey, out var geometry))
            {
                // Using "as" leaves Data null when the resource is not a Geometry.
                icon.Data = geometry as Geometry;
            }
            return icon;
        }

        private static void SetLocalizedTip(Control target, string key)
        {
            var tip = new T(key).ProvideValue(null!);
            // A binding is attached so the tip can follow later changes; any other value is set
            // once.
            if (tip is BindingBase binding)
            {
                target.Bind(ToolTip.TipProperty, binding);
            }
            else
            {
                ToolTip.SetTip(target, tip);
            }
        }
    }
}
