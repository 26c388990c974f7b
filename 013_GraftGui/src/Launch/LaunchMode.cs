/*
 * Names the four modes the GUI can launch in, including Invalid.
 */
namespace Graft.Gui.Launch;

public enum LaunchMode
{
    Main,
    Diff,
    Help,
    Invalid,
}
