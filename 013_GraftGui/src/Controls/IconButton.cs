using Avalonia.Controls;

namespace Graft.Gui.Controls;

/// <summary>
/// A button whose content is an icon only; its accessible name doubles as its tooltip (the
/// Settings window keeps the two in step). Styled as a <see cref="Button"/>.
/// </summary>
public class IconButton : Button
{
    protected override Type StyleKeyOverride => typeof(Button);
}
