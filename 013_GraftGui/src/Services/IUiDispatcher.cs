namespace Graft.Gui.Services;

/// <summary>Marshals work onto the UI thread.</summary>
public interface IUiDispatcher
{
    /// <summary>
    /// Queues the action for the UI thread rather than running it inline, so callers must not rely
    /// on it completing before Post returns.
    /// </summary>
    void Post(Action action);
}
