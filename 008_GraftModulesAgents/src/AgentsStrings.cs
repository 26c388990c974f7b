using Graft.Core.Text;

namespace Graft.Modules.Agents;

/// <summary>
/// View-side accessor for the module's texts; a key is looked up under the <c>Agents.</c> prefix.
/// </summary>
public sealed class AgentsStrings
{
    /// <summary>The shared instance.</summary>
    public static AgentsStrings Instance { get; } = new();

    /// <summary>
    /// A key of "Section" reads the text "Agents.Section"; the view's key must omit the prefix.
    /// </summary>
    public string this[string key] => Texts.Get($"Agents.{key}");
}
