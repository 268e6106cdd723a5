using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Resources;
using Microsoft.Win32;
using H.NotifyIcon;
using IxriTro.Linking;
using IxriTro.Signaling;
using IxriTro.Updates;

namespace IxriTro
{
    public partial class App : Application
    {
        /// <summary>The production portal.</summary>
        public const string ProductionOrigin = "https://portal.example";

        /// <summary>The device portal. Overridable at launch (`IXRETO_AGENT_PORTAL`).</summary>
        public static string PortalOrigin =>
            (Environment.GetEnvironmentVariable("IXRETO_AGENT_PORTAL") ?? ProductionOrigin).TrimEnd('/');

        /// <summary>The agent's version, without build metadata.</summary>
        public static string Version =>
            (typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
             ?? typeof(App).Assembly.GetName().Version?.ToString(3)
             ?? "0.0.0")
            .Split('+')[0];

        /// <summary>
        /// All of these are assigned in Application_Startup and are null before it runs.
        /// </summary>
        private TaskbarIcon _tray;
        private AgentIdentity _identity;
        private SignalingClient _signaling;
        private LocalLinkServer _linkServer;
        private AgentUpdater _updater;
        private ConnectionPanel _connectionPanel;

        // The small-icon size the tray draws at — queried live, not assumed (see `LoadTrayIcon`).
        private const int SM_CXSMICON = 49;
        private const int SM_CYSMICON = 50;

        /// <summary>The title prefix of the portal's own tab — what the agent focuses rather
        /// than spawning a second window.</summary>
        private const string PortalWindowTitle = "Ixreto Connect";

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AgentLog.Write($"Ixreto Connect Agent {Version} starting ({Environment.ProcessPath})");
            AgentLog.Write("DPI awareness: " + Program.DpiAwarenessResult);
            // A test instance must not touch the real install's auto-start.
            if (!AgentEnvironment.IsIsolatedTestInstance) SetAutoStart();

            Streaming.VideoEncoding.WarmUp();

            _tray = (TaskbarIcon)FindResource("TrayIcon");
            _tray.Icon = LoadTrayIcon();
            // An icon declared in resources is only created on request; false keeps Windows from
            // putting an agent that streams the screen into Efficiency Mode.
            _tray.ForceCreate(false);

            _identity = AgentIdentity.Load();
            _signaling = new SignalingClient(_identity);
            _connectionPanel = new ConnectionPanel();
            // Panel and signaling handlers are attached before _signaling.Start, so no early
            // status or connection update goes unheard.
            _connectionPanel.EndRequested += id => _signaling.EndSession(id);
            _connectionPanel.ControlAllowedChanged += (id, allowed) => _signaling.SetControlAllowed(id, allowed);
            _connectionPanel.DisplaySwitchAllowedChanged += (id, allowed) => _signaling.SetDisplaySwitchAllowed(id, allowed);
            // Handlers hop to the dispatcher, so the panel and tray are only touched on the UI
            // thread.
            _signaling.ConnectionsChanged += list => Dispatcher.BeginInvoke(() => _connectionPanel.UpdateConnections(list));
            _signaling.StatusChanged += () => Dispatcher.BeginInvoke(UpdateTray);
            _identity.Changed += () =>
            {
                // Runs on whichever thread called Save; only the tray update is marshalled.
                _signaling.Reconnect();
                Dispatcher.BeginInvoke(UpdateTray);
            };
            _signaling.Start();

            _linkServer = new LocalLinkServer(_identity);
            _linkServer.Start();

            _updater = new AgentUpdater(_identity, () => _signaling.IsIdle, PrepareForRestart);
            // The portal can ask for an update check.
            _signaling.UpdateCheckRequested += () => _updater?.CheckNow();
            _updater.Start();

            UpdateTray();
        }

        /// <summary>
        /// Start with Windows, through two mechanisms: the per-user Run key and a shortcut in the
        /// Startup folder. Rewritten on every start, so a moved install repairs itself.
        /// </summary>
        private void SetAutoStart()
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) { AgentLog.Write("Auto-start skipped: no process path."); return; }
            try
            {
                using var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                // The path is quoted so one containing spaces still launches. The fixed value name
                // makes each start overwrite the same entry.
                run?.SetValue("IxriTro", $"\"{exe}\"");
            }
            catch (Exception ex) { AgentLog.Write("Auto-start (Run key) failed: " + ex.Message); }
            // Separate try blocks, so a failure in one mechanism still lets the other be written.
            try
            {
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Ixreto Connect Agent.lnk"), exe);
            }
            catch (Exception ex) { AgentLog.Write("Auto-start (Startup shortcut) failed: " + ex.Message); }
        }

        /// <summary>Create a .lnk pointing at the agent through WScript.Shell; does nothing when
        /// that COM component is not available.</summary>
        private static void CreateShortcut(string linkPath, string targetExe)
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return;
            // Late-bound COM through dynamic.
            dynamic shell = Activator.CreateInstance(shellType)!;
            try
            {
                dynamic link = shell.CreateShortcut(linkPath);
                link.TargetPath = targetExe;
                link.WorkingDirectory = Path.GetDirectoryName(targetExe);
                link.Description = "Ixreto Connect Remote Support Agent";
                link.Save();
            }
            finally
            {
                // Release the COM object now rather than at the next GC.
                Marshal.FinalReleaseComObject(shell);
            }
        }

        private static System.Drawing.Icon LoadTrayIcon()
        {
            try
            {
                StreamResourceInfo info = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/app.ico"));
                if (info != null)
                {
                    using Stream s = info.Stream;
                    // Ask the system what size it will draw the small icon at.
                    int w = GetSystemMetrics(SM_CXSMICON), h = GetSystemMetrics(SM_CYSMICON);
                    // GetSystemMetrics returns 0 on failure; 16x16 is used then.
                    if (w <= 0 || h <= 0) { w = 16; h = 16; }
                    return new System.Drawing.Icon(s, new System.Drawing.Size(w, h));
                }
            }
            // If the icon fails to load, fall back to the shell's own application icon.
            catch (Exception ex) { AgentLog.Write("Tray icon could not be loaded: " + ex.Message); }
            // Also reached when the resource stream is absent (info is null).
            return System.Drawing.SystemIcons.Application;
        }

        /// <summary>Shows the agent's state in the tray tooltip: the version, the signaling
        /// status and, when linked, whom this PC is linked to.</summary>
        private void UpdateTray()
        {
            var text = $"Ixreto Connect Agent {Version}\n{_signaling.Status}";
            if (_identity.IsLinked) text += $"\nLinked to {_identity.EmployeeName}";
            _tray.ToolTipText = text;
        }

        public static void OpenPortal()
        {
            // If a portal tab of any browser is already open, bring it to the front rather than
            // opening another window.
            if (BrowserTabs.TryFocus(PortalWindowTitle, TimeSpan.FromSeconds(3))) return;
            // UseShellExecute must be true for a URL to open in the default browser; .NET defaults
            // it to false.
            try { Process.Start(new ProcessStartInfo(PortalOrigin + "/") { UseShellExecute = true }); }
            catch (Exception ex) { AgentLog.Write("Could not open Ixreto Connect: " + ex.Message); }
        }

        /// <summary>About to exit so a pending update can replace the executable: stop serving the
        /// link API first, so nobody is handed access to a process that is going away.</summary>
        private void PrepareForRestart()
        {
            // The link server stops before signaling disconnects, so no new link request is served
            // during teardown.
            _linkServer?.Stop();
            _signaling?.Disconnect();
        }

        private void MenuOpenPortal_Click(object sender, RoutedEventArgs e) => OpenPortal();

        private void MenuCheckUpdates_Click(object sender, RoutedEventArgs e) => _updater?.CheckNow();

        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            PrepareForRestart();
            // Disposing removes the icon from the notification area now instead of leaving it
            // until the mouse passes over it.
            _tray.Dispose();
            // With ShutdownMode OnExplicitShutdown, closing windows never ends the app; only this
            // call does.
            Application.Current.Shutdown();
        }

    }

    /// <summary>
    /// Puts the portal's own tab in front of the other tabs. Windows only allows the active
    /// program to take the foreground, so SetForegroundWindow may be refused.
    ///
    /// UI Automation does the tab selection because the tab title is not necessarily the
    /// window title — a plain window-title search may find nothing.
    /// </summary>
    internal static class BrowserTabs
    {
        // Window classes a browser puts such a tab in: Chrome-family windows
        // (Chrome, Chromium, Edge, Brave, Vivaldi, Opera) and Firefox-family windows.
        private static readonly HashSet<string> BrowserWindowClasses = new() { "Chrome_WidgetWin_1", "MozillaWindowClass" };

        private delegate bool EnumWindowsProc(IntPtr window, IntPtr param);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr param);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, System.Text.StringBuilder text, int capacity);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextW")]
        private static extern int GetWindowTextW(IntPtr window, System.Text.StringBuilder text, int capacity);

        private const int SW_RESTORE = 9;

        /// <summary>Bring the first tab whose title starts with `titlePrefix` to the front.
        /// Returns false — leaving the window alone — when no such tab exists, or when Automation
        /// does not answer within `timeout`, so the caller can open it normally instead. Runs off
        /// the calling thread, with a bound: UI Automation can be slow. Never throws.</summary>
        public static bool TryFocus(string titlePrefix, TimeSpan timeout)
        {
            if (string.IsNullOrWhiteSpace(titlePrefix)) return false;
            try
            {
                // UI Automation runs on a pool thread. On timeout that task is not cancelled and
                // may still select a tab after false was returned.
                var task = System.Threading.Tasks.Task.Run(() => Focus(titlePrefix));
                // Result is only read after Wait succeeded, so it cannot block again.
                return task.Wait(timeout) && task.Result;
            }
            catch { return false; }
        }

        private static bool Focus(string titlePrefix)
        {
            try
            {
                var tab = new System.Windows.Automation.PropertyCondition(
                    System.Windows.Automation.AutomationElement.ControlTypeProperty,
                    System.Windows.Automation.ControlType.TabItem);

                foreach (var window in BrowserWindows())
                {
                    System.Windows.Automation.AutomationElementCollection tabs;
                    try
                    {
                        tabs = System.Windows.Automation.AutomationElement
                            .FromHandle(window).FindAll(System.Windows.Automation.TreeScope.Descendants, tab);
                    }
                    catch { continue; }   // a window with no UI Automation tree yet

                    foreach (System.Windows.Automation.AutomationElement element in tabs)
                    {
                        string? title;
                        try { title = element.Current.Name; } catch { continue; }
                        // Case-insensitive prefix match; the first matching tab in enumeration
                        // order wins.
                        if (title is null || !title.StartsWith(titlePrefix, StringComparison.OrdinalIgnoreCase)) continue;

                        // A tab that cannot be selected is skipped. Matching tabs later in the
                        // list are still tried.
                        try { ((System.Windows.Automation.SelectionItemPattern)element.GetCurrentPattern(
                            System.Windows.Automation.SelectionItemPattern.Pattern)).Select(); }
                        catch { continue; }   // a tab without the pattern is not grounds to skip the rest

                        // Restores a minimized window. SetForegroundWindow's result is ignored, so
                        // true is returned even if Windows refuses the foreground.
                        ShowWindow(window, SW_RESTORE);
                        SetForegroundWindow(window);
                        AgentLog.Write("Brought the open portal tab to the front: " + title);
                        return true;
                    }
                }
            }
            catch (Exception ex) { AgentLog.Write("Could not look for an open portal tab: " + ex.Message); }
            return false;
        }

        private static List<IntPtr> BrowserWindows()
        {
            var windows = new List<IntPtr>();
            // The buffers are reused for every window and cleared before each call. Names longer
            // than capacity minus one are cut off.
            var className = new System.Text.StringBuilder(256);
            var title = new System.Text.StringBuilder(512);

            // EnumWindows is synchronous, so the lambda only has to stay alive for this call.
            EnumWindows((window, _) =>
            {
                if (!IsWindowVisible(window)) return true;
                className.Clear();
                GetClassName(window, className, className.Capacity);
                if (!BrowserWindowClasses.Contains(className.ToString())) return true;
                title.Clear();
                // Browser windows with an empty title are left out.
                if (GetWindowTextW(window, title, title.Capacity) > 0) windows.Add(window);
                // Returning true continues the enumeration; false would stop it.
                return true;
            }, IntPtr.Zero);

            return windows;
        }
    }
}
