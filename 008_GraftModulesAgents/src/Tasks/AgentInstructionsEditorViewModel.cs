using System.ComponentModel;
using Graft.Core.Text;

namespace Graft.Modules.Agents.Tasks;

/// <summary>
/// Editor for the *Agent Tasks* instructions file — the Tasks window's second tab.
/// <para>
/// The file is the contract every task's agent reads next, edited here instead of in any
/// particular editor.
/// </para>
/// <para>
/// The editor shows the file's path rather than hiding it. Saving to an unwritable path
/// lands as an honest message; saving an emptied file is refused, because a file without a
/// contract leaves every later task nothing to be held to.
/// </para>
/// </summary>
public sealed class AgentInstructionsEditorViewModel : INotifyPropertyChanged
{
    private readonly string _path;
    private readonly string _template;

    /// <summary>
    /// Dirty means this differs from _diskText, the text last read or saved, not the file's current
    /// content.
    /// </summary>
    private string _text;
    private string _diskText;
    private string? _message;
    private bool _isDirty;
    private bool _isRestoreConfirmOpen;
    private bool _isCloseConfirmOpen;
    private bool _isExternalChange;
    private bool _closeConfirmed;

    /// <param name="path">The instructions file.</param>
    public AgentInstructionsEditorViewModel(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        AgentsTexts.EnsureRegistered();
        _path = path;
        _template = Texts.Get("Agents.Instructions");
        // Read may set Message, which raises PropertyChanged before any view subscribes; the error
        // is then shown once bound.
        _text = Read();
        _diskText = _text;
        // Only a dirty editor can save; SetDirty re-raises this command's state.
        SaveCommand = new AgentCommand(() => Save(), () => _isDirty);
        // Restore only opens the confirmation; ConfirmRestoreCommand does the replacement.
        RestoreTemplateCommand = new AgentCommand(() => IsRestoreConfirmOpen = true);
        ConfirmRestoreCommand = new AgentCommand(RestoreTemplate);
        CancelRestoreCommand = new AgentCommand(() => IsRestoreConfirmOpen = false);
        ReloadCommand = new AgentCommand(Reload);
        SaveAndCloseCommand = new AgentCommand(SaveAndClose);
        CloseWithoutSavingCommand = new AgentCommand(Close);
        CancelCloseCommand = new AgentCommand(() => IsCloseConfirmOpen = false);
        DismissExternalChangeCommand = new AgentCommand(() => IsExternalChange = false);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised once the window may actually close.</summary>
    public event EventHandler? CloseRequested;

    public AgentsStrings Strings => AgentsStrings.Instance;
    public string WindowTitle => Texts.Get("Agents.TasksInstructions") + " · " + Path.GetFileName(_path) + (_isDirty ? " •" : string.Empty);
    public string FilePath => _path;

    /// <summary>The instructions text; a change marks the editor dirty until saved.</summary>
    public string Text
    {
        get => _text;
        set
        {
            // Null is stored as empty so the text comparisons never meet null.
            if (!Set(ref _text, value ?? string.Empty, nameof(Text)))
            {
                return;
            }
            Message = null;
            // Editing back to the disk text clears dirty again.
            SetDirty(_text != _diskText);
        }
    }

    public bool IsDirty
    {
        get => _isDirty;
        private set => SetDirty(value);
    }

    /// <summary>Set when the file on disk differs from what was last read or saved — saving would lose the other writer.</summary>
    public bool IsExternalChange
    {
        get => _isExternalChange;
        private set => Set(ref _isExternalChange, value, nameof(IsExternalChange));
    }

    /// <summary>Restoring the template replaces the text, so it asks first — and like the name editor, in-window.</summary>
    public bool IsRestoreConfirmOpen
    {
        get => _isRestoreConfirmOpen;
        set => Set(ref _isRestoreConfirmOpen, value, nameof(IsRestoreConfirmOpen));
    }

    public bool IsCloseConfirmOpen
    {
        get => _isCloseConfirmOpen;
        set => Set(ref _isCloseConfirmOpen, value, nameof(IsCloseConfirmOpen));
    }

    public string? Message
    {
        get => _message;
        private set { if (Set(ref _message, value, nameof(Message))) Raise(nameof(HasMessage)); }
    }
    public bool HasMessage => _message is not null;

    public AgentCommand SaveCommand { get; }
    public AgentCommand RestoreTemplateCommand { get; }
    public AgentCommand ConfirmRestoreCommand { get; }
    public AgentCommand CancelRestoreCommand { get; }
    public AgentCommand ReloadCommand { get; }
    public AgentCommand SaveAndCloseCommand { get; }
    public AgentCommand CloseWithoutSavingCommand { get; }
    public AgentCommand CancelCloseCommand { get; }

    /// <summary>Keeps this editor's text over the other writer's without saving yet.</summary>
    public AgentCommand DismissExternalChangeCommand { get; }

    public bool Save()
    {
        Message = null;
        // Whitespace-only text counts as emptied and is refused without touching the file.
        if (string.IsNullOrWhiteSpace(_text))
        {
            Message = Texts.Get("Agents.InstructionsEmpty");
            return false;
        }

        try
        {
            File.WriteAllText(_path, _text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message = ex.Message;
            return false;
        }

        _diskText = _text;
        IsDirty = false;
        // The save overwrote any other writer, so the disk now matches this editor.
        IsExternalChange = false;
        Message = Texts.Get("Agents.TaskSaved");
        return true;
    }

    /// <summary>The window's activation: notices a write that happened while it was open.</summary>
    public void CheckForExternalChange()
    {
        string disk;
        try
        {
            // A missing file reads as empty, the same way Read and Reload treat it.
            disk = File.Exists(_path) ? File.ReadAllText(_path) : string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed check keeps the flag as it was rather than guessing.
            return;
        }
        // The flag is set here and never cleared; only Save and Reload clear it.
        if (disk != _diskText)
        {
            IsExternalChange = true;
        }
    }

    /// <summary>Whether the window may close now — a dirty editor asks first, and the ask stays open until the reviewer answers.</summary>
    public bool CanClose()
    {
        // After a confirmed close the window's closing hook calls this again, and it must not ask
        // twice.
        if (!_isDirty || _closeConfirmed)
        {
            return true;
        }
        IsCloseConfirmOpen = true;
        return false;
    }

    private void RestoreTemplate()
    {
        IsRestoreConfirmOpen = false;
        // Goes through Text, so the restored template marks the editor dirty unless it equals the
        // disk text.
        Text = _template;
    }

    private void Reload()
    {
        Message = null;
        try
        {
            _diskText = File.Exists(_path) ? File.ReadAllText(_path) : string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message = ex.Message;
            return;
        }
        // The text is set directly rather than through Text, which would clear the message and
        // recompute dirty.
        if (_text != _diskText)
        {
            _text = _diskText;
            Raise(nameof(Text));
        }
        IsDirty = false;
        IsExternalChange = false;
    }

    private void SaveAndClose()
    {
        // A refused or failed save keeps the window open with its message showing.
        if (Save())
        {
            Close();
        }
    }

    private void Close()
    {
        // Set before raising, so CanClose lets the resulting close through.
        _closeConfirmed = true;
        IsCloseConfirmOpen = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private string Read()
    {
        try
        {
            return File.Exists(_path) ? File.ReadAllText(_path) : string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message = ex.Message;
            return string.Empty;
        }
    }

    private void SetDirty(bool dirty)
    {
        if (!Set(ref _isDirty, dirty, nameof(IsDirty)))
        {
            return;
        }
        Raise(nameof(WindowTitle));
        SaveCommand.RaiseCanExecuteChanged();
    }

    private bool Set<T>(ref T field, T value, string property)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        Raise(property);
        return true;
    }

    private void Raise(string? property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
