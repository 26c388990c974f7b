/*
 * Classifies node-graph entries into five kinds; Other is the zero default.
 */
using System.Text.Json;

namespace Graft.Gui.ViewModels;

public enum NodeGraphKind
{
    Other,
    Event,
    Function,
    Flow,
    Variable,
}
