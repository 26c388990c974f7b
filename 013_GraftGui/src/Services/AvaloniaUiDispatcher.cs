using Avalonia.Threading;

namespace Graft.Gui.Services;

/// <summary><see cref="IUiDispatcher"/> over Avalonia's UI thread dispatcher.</summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
