using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace Graft.Gui.Services;

/// <summary>
/// One main window per executable and data folder. The first start holds a lock file in the data
/// folder and listens on a named pipe; a second start finds the lock taken, knocks on the pipe so
/// the first brings its window forward, and ends.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly FileStream _lock;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstance(FileStream held, string pipeName)
    {
        _lock = held;
        _pipeName = pipeName;
    }

    /// <summary>
    /// Whether this start should hand over to a running window: not when <c>--new-instance</c> or
    /// <c>GRAFT_NEW_INSTANCE</c> (1 or true) asks for another copy.
    /// </summary>
    public static bool IsWanted(bool newInstance)
    {
        if (newInstance)
            return false;
        var variable = Environment.GetEnvironmentVariable("GRAFT_NEW_INSTANCE");
        return !(variable == "1" || string.Equals(variable, "true", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Takes the instance for <paramref name="executablePath"/> and <paramref name="dataDirectory"/>;
    /// null when another copy holds it (that copy has been asked to come forward).
    /// </summary>
    public static SingleInstance? TryAcquire(string executablePath, string dataDirectory)
    {
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Path.GetFullPath(executablePath) + "\n" + Path.GetFullPath(dataDirectory))))[..16].ToLowerInvariant();
        var pipeName = "graft-gui-" + key;
        Directory.CreateDirectory(dataDirectory);
        try
        {
            var held = new FileStream(
                Path.Combine(dataDirectory, "instance-" + key + ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            return new SingleInstance(held, pipeName);
        }
        catch (IOException)
        {
            Signal(pipeName);
            return null;
        }
    }

    /// <summary>Calls <paramref name="bringForward"/> (on a worker thread) each time a later start knocks.</summary>
    public void Listen(Action bringForward)
    {
        ArgumentNullException.ThrowIfNull(bringForward);
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(
                        _pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                    bringForward();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                    // A broken knock; wait for the next one.
                }
            }
        });
    }

    public void Dispose()
    {
        _stop.Cancel();
        _lock.Dispose();
        _stop.Dispose();
    }

    /// <summary>Knocks on the running copy's pipe; a copy that does not answer in time is left alone.</summary>
    private static void Signal(string pipeName)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            client.Connect(2000);
            client.WriteByte(1);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The holder is starting or stuck; this start ends either way.
        }
    }
}
