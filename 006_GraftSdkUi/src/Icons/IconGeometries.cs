using Avalonia.Controls;
using Avalonia.Media;

namespace Graft.Sdk.Ui.Icons;

/// <summary>
/// The shared line icons under their <c>Icon.*</c> keys, drawn on a 16 by 16 grid to be stroked
/// (a <c>Path</c> of class <c>icon</c>). A host merges it into its resources, or a module into its
/// styles, and controls look the icons up by key.
/// </summary>
public sealed class IconGeometries : ResourceDictionary
{
    private static readonly (string Key, string Data)[] _icons =
    [
        ("Icon.Folder", "M1.5,3.5 L6,3.5 L7.5,5 L14.5,5 L14.5,13 L1.5,13 Z"),
        ("Icon.File", "M3.5,1.5 L9.5,1.5 L12.5,4.5 L12.5,14.5 L3.5,14.5 Z M9.5,1.5 L9.5,4.5 L12.5,4.5"),
        ("Icon.Plus", "M8,2 L8,14 M2,8 L14,8"),
        ("Icon.Minus", "M2,8 L14,8"),
        ("Icon.Check", "M2.5,8.5 L6,12 L13.5,4"),
        ("Icon.Chevron", "M4,6 L8,10 L12,6"),
        ("Icon.Trash", "M2.5,4 L13.5,4 M6,4 L6,2.5 L10,2.5 L10,4 M4,4 L4.8,14 L11.2,14 L12,4"),
        ("Icon.Warning", "M8,1.5 L15,14 L1,14 Z M8,6 L8,9.5 M8,11.5 L8,12.5"),
        ("Icon.Branch", "M4.5,2 L4.5,14 M11.5,6 C11.5,9.5 4.5,8.5 4.5,12 M13.5,4 A2,2 0 1 1 9.5,4 A2,2 0 1 1 13.5,4 Z"),
        ("Icon.PullRequest", "M4,2 L4,14 M12,14 L12,6 C12,4.5 11,4 9.5,4 L7,4 M8.5,2.5 L7,4 L8.5,5.5"),
    ];

    public IconGeometries()
    {
        foreach (var (key, data) in _icons)
        {
            Add(key, Geometry.Parse(data));
        }
    }
}
