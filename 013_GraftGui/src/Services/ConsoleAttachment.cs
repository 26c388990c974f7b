using System.Runtime.InteropServices;

namespace Graft.Gui.Services;

/// <summary>
/// A Windows GUI executable starts without a console; help and argument errors are written to the
/// console of the shell that started it. Elsewhere the standard streams are already there.
/// </summary>
internal static class ConsoleAttachment
{
    private const int AttachParentProcess = -1;

    /// <summary>Attaches to the parent's console on Windows; does nothing elsewhere.</summary>
    public static void Attach()
    {
        if (!OperatingSystem.IsWindows())
            return;
        if (AttachConsole(AttachParentProcess))
        {
            // The streams were set up before the console existed: open them again on it.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AttachConsole(int processId);
}
