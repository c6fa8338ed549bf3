/*
 * Parses the command-line options, starts a BeatServer on the chosen data directory and port, and
 * then either keeps it running headless or hands it to a BeatWindow tray context. Any startup
 * exception ends in an error message box.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        try {
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BEAT-exe");
            int port = 0;
            bool serverOnly = false;
            foreach (string arg in args) {
                if (arg == "--server-only") serverOnly = true;
                // "--port=" is 7 characters, so "--port=8080" gives 8080. A non-numeric value
                // throws a FormatException, which is shown by the catch below.
                if (arg.StartsWith("--port=")) port = int.Parse(arg.Substring(7));
                if (arg.StartsWith("--data-dir=")) data = Path.GetFullPath(arg.Substring(11));
            }
            using (BeatServer server = new BeatServer(data, port)) {
                if (serverOnly) {
                    // Server-only mode blocks forever, so the server lives until the process is
                    // killed.
                    Thread.Sleep(Timeout.Infinite);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Run returns after BeatWindow calls ExitThread, and the using block then disposes
                // the server.
                Application.Run(new BeatWindow(server, data));
            }
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "BEAT.exe · 连接失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
