using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;

namespace Graft.Gui.ViewModels;

// The about body: its version, where its log and data live, what it is made of.
// The details block is plain text to copy into a bug report.
public sealed class AboutViewModel : ViewModelBase
{
    private const string NoticesResource = "Graft.Gui.THIRD_PARTY_NOTICES.md";
    private const string ProductName = "Graft";

    public AboutViewModel(string environment, string logDirectory, string dataDirectory)
    {
        // A null here would otherwise surface later as "Logs: " with nothing after it in a copied
        // report, so all three are checked up front.
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(logDirectory);
        ArgumentNullException.ThrowIfNull(dataDirectory);

        Environment = environment;
        LogDirectory = logDirectory;
        DataDirectory = dataDirectory;
        Version = AppVersion.Text(typeof(AboutViewModel).Assembly);
        // One item per line, for example "Graft 1.2.3", then the environment line, then the two
        // folders, in the platform's line ending.
        Details = string.Join(
            System.Environment.NewLine, $"{ProductName} {Version}", environment, $"Logs: {logDirectory}", $"Data: {dataDirectory}");
        Notices = ReadNotices();
    }

    // The self-updater the About view drives; absent for a build that has none.
    public UpdatesViewModel? Updates { get; init; }

    public bool HasUpdates => Updates is not null;

    public string Version { get; }

    public string Environment { get; }

    public string LogDirectory { get; }

    public string DataDirectory { get; }

    public string Details { get; }

    public string Notices { get; }

    // Whether the details were just copied — the button's transient confirmation.
    public bool Copied
    {
        get => _copied;
        set => SetProperty(ref _copied, value);
    }

    private bool _copied;

    // The toolchain plus OS line that goes into the details block and the report.
    public static string CurrentEnvironment() => $".NET {System.Environment.Version.ToString(3)}, " +
        $"Avalonia {typeof(Avalonia.Application).Assembly.GetName().Version?.ToString(3) ?? "?"}, " +
        $"{RuntimeInformation.OSDescription}";

    /// <summary>
    /// Read once, at construction. A build without the embedded notices fails here rather than
    /// showing an empty notices pane.
    /// </summary>
    private static string ReadNotices()
    {
        using Stream stream = typeof(AboutViewModel).Assembly.GetManifestResourceStream(NoticesResource)
            ?? throw new InvalidDataException("The third-party notices are not embedded in the assembly.");
        using StreamReader reader = new(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
