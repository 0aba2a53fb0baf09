using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace JalteTo.App.Services;

/// <summary>
/// One JalteTo per Windows session: the first launch holds a named mutex for its lifetime; a
/// second launch finds it taken, brings the running window forward and exits.
/// </summary>
public static class SingleInstance
{
    private const string MutexName = @"Local\JalteTo.SingleInstance";

    /// <summary>True when this process now owns the instance mutex (returned in
    /// <paramref name="mutex"/>, to be held until exit); false when another instance has it.</summary>
    public static bool TryClaim(out Mutex? mutex)
    {
        var m = new Mutex(true, MutexName, out bool createdNew);
        if (!createdNew)
        {
            // An instance that ended without releasing it leaves the mutex abandoned: that one is
            // ours to take.
            try { createdNew = m.WaitOne(0); }
            catch (AbandonedMutexException) { createdNew = true; }
        }
        if (createdNew) { mutex = m; return true; }
        m.Dispose();
        mutex = null;
        return false;
    }

    /// <summary>Restores and focuses the main window of the instance already running, if it has one.</summary>
    public static void ActivateExisting()
    {
        using var self = Process.GetCurrentProcess();
        foreach (var p in Process.GetProcessesByName(self.ProcessName))
        {
            using (p)
            {
                if (p.Id == self.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, SwRestore);
                SetForegroundWindow(p.MainWindowHandle);
                return;
            }
        }
    }

    private const int SwRestore = 9;
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
}
