using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web;

/// <summary>
/// Serves the game's files, built into BEAT.exe as resources named by their path, and its save on
/// loopback. It answers on thread-pool threads from the moment it is made, as server-only mode
/// runs no message loop.
/// </summary>
internal sealed class BeatServer : IDisposable {
    private readonly HttpListener listener = new HttpListener();
    private readonly string savePath;
    public string Url { get; private set; }
    public BeatServer(string dataDirectory, int port) {
        Directory.CreateDirectory(dataDirectory);
        // The port changes from run to run, so the browser's own storage can't carry the save;
        // this file in the data directory does.
        savePath = Path.Combine(dataDirectory, "save.json");
        if (port == 0) {
            // HttpListener takes no port 0, so a loopback TcpListener asks the system for a free one.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        listener.BeginGetContext(Serve, null);
    }
    private void Serve(IAsyncResult result) {
        try {
            HttpListenerContext context = listener.EndGetContext(result);
            // The next request is awaited before this one is answered, so a slow answer holds up no other.
            listener.BeginGetContext(Serve, null);
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string name = request.Url.AbsolutePath == "/" ? "index.html" : request.Url.AbsolutePath.Substring(1);
            if (name == "save.json" && request.HttpMethod == "PUT") {
                using (FileStream save = File.Create(savePath)) request.InputStream.CopyTo(save);
            } else {
                Stream body = name != "save.json" ? typeof(BeatServer).Assembly.GetManifestResourceStream(name) : File.Exists(savePath) ? File.OpenRead(savePath) : null;
                if (body == null) {
                    response.StatusCode = 404;
                } else {
                    using (body) {
                        response.ContentType = MimeMapping.GetMimeMapping(name);
                        response.ContentLength64 = body.Length;
                        body.CopyTo(response.OutputStream);
                    }
                }
            }
            response.Close();
        } catch (Exception) {
            // Dispose ends the pending wait with an exception, and a browser may drop a connection
            // mid-answer; neither may take the program down from a thread-pool thread.
        }
    }
    public void Dispose() {
        listener.Close();
    }
}
