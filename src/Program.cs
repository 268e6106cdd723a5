using System;
using System.Runtime.InteropServices;
using System.Threading;
using Velopack;

namespace IxriTro;

/// <summary>
/// The agent's entry point. Velopack's install and update hooks run first, then the process
/// becomes per-monitor DPI aware and makes sure it is the only agent of this installation,
/// before the WPF application starts.
/// </summary>
public static class Program
{
    /// <summary>What Windows answered when asked for per-monitor-v2 DPI awareness, for the log
    /// and the portal's diagnostics.</summary>
    public static string DpiAwarenessResult { get; private set; } = "not asked";

    private static readonly IntPtr DpiAwarenessContextPerMonitorAwareV2 = new(-4);
    private const int ErrorAccessDenied = 5;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [STAThread]
    public static void Main()
    {
        // Velopack's hooks may end the process here, while installing, updating or uninstalling.
        VelopackApp.Build().Run();
        // Before any window exists: ConnectionPanel converts with the DPI of the monitor it is on.
        DpiAwarenessResult = SetPerMonitorV2();

        // One agent per installation; the name follows the data directory (AgentEnvironment).
        using var mutex = new Mutex(true, AgentEnvironment.SingleInstanceName, out var first);
        if (!first)
        {
            AgentLog.Write("Another Ixreto Connect Agent is already running for this installation; exiting.");
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    private static string SetPerMonitorV2()
    {
        try
        {
            if (SetProcessDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2)) return "per-monitor v2";
            var error = Marshal.GetLastWin32Error();
            // Access denied: the awareness was set already, by the manifest or the host.
            return error == ErrorAccessDenied
                ? "already set (per-monitor v2 refused)"
                : "per-monitor v2 refused (error " + error + ")";
        }
        catch (EntryPointNotFoundException)
        {
            return "per-monitor v2 not supported by this Windows";
        }
    }
}
