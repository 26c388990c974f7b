using System.Collections.ObjectModel;
using Graft.Core.Text;

namespace Graft.Modules.Agents.Tasks;

// One column per status, in the user's order; a status with no task is an empty column, which is
// exactly what makes "drop a task here to change its state" possible.
public sealed class AgentTaskColumn
{
    /// <summary>
    /// Columns hold no state of their own; the caller fills Tasks, so a column with no tasks still
    /// exists as a drop target.
    /// </summary>
    public AgentTaskColumn(AgentTaskStatus status) => Status = status;

    public AgentTaskStatus Status { get; }

    /// <summary>
    /// Key follows the enum member name, so renaming a status member changes the key along with the
    /// text lookup below.
    /// </summary>
    public string Key => Status.ToString();

    /// <summary>
    /// The text key is built from the enum name, so every status needs an
    /// "Agents.Status.&lt;name&gt;" entry or the column shows no proper name.
    /// </summary>
    public string Name => Texts.Get("Agents.Status." + Status);

    // The column's drop target is the whole column, whatever is below it, tooltip says what it does.
    public string MoveHereText => Texts.Format("Agents.MoveTo", Name);

    public ObservableCollection<AgentTaskItem> Tasks { get; } = [];
}
