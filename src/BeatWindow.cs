/*
 * Runs a tray-icon application context that opens the game served by a BeatServer in a Microsoft
 * Edge app-mode window and shuts down once that window is gone. The constructor builds the tray
 * menu, opens the game window right away, and then starts a timer that looks for the game window.
 * Leaving the thread, through the menu or the timer, stops polling, removes the tray icon and
 * disposes the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal sealed class BeatWindow : ApplicationContext {
    private delegate bool EnumWindowProc(IntPtr handle, IntPtr argument);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowProc callback, IntPtr argument);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetWindowText(IntPtr handle, StringBuilder title, int count);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint process);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr handle);
    private readonly BeatServer server;
    private readonly NotifyIcon tray;
    private Process browser;
    private readonly Timer poll;
    private bool sawGameWindow;
    private int missingWindowTicks;
    /// <summary>
    /// A window counts only if it is visible, its title contains "BEAT.exe" (case-insensitive) and
    /// its owning process is named msedge; returning false from the callback stops enumeration at
    /// the first match.
    /// </summary>
    private static bool HasGameWindow() {
        bool found = false;
        EnumWindows(delegate(IntPtr handle, IntPtr arg) {
            if (!IsWindowVisible(handle)) return true;
            StringBuilder title = new StringBuilder(512);
            GetWindowText(handle, title, title.Capacity);
            if (title.ToString().IndexOf("BEAT.exe", StringComparison.OrdinalIgnoreCase) < 0) return true;
            uint process;
            GetWindowThreadProcessId(handle, out process);
            // GetProcessById throws when the process is no longer running, and such windows are
            // skipped rather than failing the scan.
            try {
                if (Process.GetProcessById((int)process).ProcessName.Equals("msedge", StringComparison.OrdinalIgnoreCase)) {
                    found = true;
                    return false;
                }
            } catch { }
            return true;
        }, IntPtr.Zero);
        return found;
    }
    public BeatWindow(BeatServer server, string dataDirectory) {
        this.server = server;
        tray = new NotifyIcon();
        tray.Icon = System.Drawing.SystemIcons.Application;
        tray.Text = "节拍失控！BEAT.exe";
        tray.Visible = true;
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("打开游戏", null, delegate { Open(dataDirectory); });
        menu.Items.Add("退出 BEAT.exe", null, delegate { ExitThread(); });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += delegate { Open(dataDirectory); };
        // If the first launch fails, for example because Edge is missing, the tray icon is
        // disposed before rethrowing so it does not linger.
        try { Open(dataDirectory); } catch { tray.Dispose(); throw; }
        poll = new Timer();
        // The app exits only after the game window has been seen once and then missed on 4
        // consecutive ticks, about 6 seconds at 1500 ms. If the window never appears, the app
        // stays in the tray.
        poll.Interval = 1500;
        poll.Tick += delegate {
            if (HasGameWindow()) {
                sawGameWindow = true;
                missingWindowTicks = 0;
            } else if (sawGameWindow && ++missingWindowTicks >= 4) {
                ExitThread();
            }
        };
        poll.Start();
    }
    private void Open(string dataDirectory) {
        // Returns early when a game window already exists, so a double-click or the menu does not
        // start a second copy.
        if (HasGameWindow()) return;
        // The Program Files (x86) install path is tried first, then the plain Program Files one.
        string edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft\\Edge\\Application\\msedge.exe");
        if (!File.Exists(edge)) {
            edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft\\Edge\\Application\\msedge.exe");
        }
        if (!File.Exists(edge)) throw new FileNotFoundException("Windows 本地版需要 Microsoft Edge。请安装 Edge，或使用 HTML 版。 ");
        // Starts Edge in app mode at the server URL, with its own profile under the data
        // directory. The autoplay flag lets audio start without a click.
        browser = Process.Start(new ProcessStartInfo(edge, "--app=" + server.Url + " --user-data-dir=\"" + Path.Combine(dataDirectory, "browser-profile") + "\" --no-first-run --disable-background-mode --autoplay-policy=no-user-gesture-required") { UseShellExecute = false, CreateNoWindow = true });
    }
    protected override void ExitThreadCore() {
        if (poll != null) poll.Stop();
        tray.Visible = false;
        tray.Dispose();
        server.Dispose();
        base.ExitThreadCore();
    }
}
