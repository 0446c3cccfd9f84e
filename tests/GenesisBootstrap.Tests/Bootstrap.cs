/*
 * Runs the built bootstrapper in isolation for each test. A new temporary root holds the data and
 * temp folders, and an HttpListener on a free loopback port serves byte arrays from a table keyed
 * by URL path. Tests fill that table through Offer or Serve, then call Run, which starts the exe
 * under mono with XDG_DATA_HOME and TMPDIR pointed into the root. Afterwards they read Requests,
 * which the listener thread appends to, and the files under Genesis and Launcher. Dispose closes
 * the listener and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GenesisBootstrap.Tests
{
    /// <summary>
    /// Serves manifests and packages on 127.0.0.1 and runs the built bootstrapper under mono with
    /// its own local application data and temp folders.
    /// </summary>
    sealed class Bootstrap : IDisposable
    {
        /// <summary>
        /// Resolved once, when the type is initialized. Both exe paths below depend on it, so the
        /// bootstrapper and the client must already be built in Debug for net48 before any test
        /// runs.
        /// </summary>
        static readonly string RepoRoot = FindRepoRoot();
        static readonly string BootstrapExe = Path.Combine(RepoRoot, "src", "bin", "Debug", "net48", "GenesisBootstrap.exe");
        public static readonly byte[] ClientExe = File.ReadAllBytes(Path.Combine(RepoRoot, "stubs", "GenesisClient", "bin", "Debug", "net48", "GenesisClient.exe"));

        readonly string _root = Directory.CreateTempSubdirectory("genesis-test-").FullName;
        /// <summary>
        /// Keys are absolute paths with a leading slash, such as "/1.0.0.zip". A later Offer or
        /// Serve to the same name replaces the body served there.
        /// </summary>
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        readonly HttpListener _listener = new HttpListener();
        public readonly List<string> Requests = new List<string>();
        public readonly string BaseUrl;

        public Bootstrap()
        {
            // Binding to port 0 makes the OS pick a free port. Its number goes into BaseUrl, and
            // the probe is stopped so that HttpListener can take the port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // A background thread, so a listener blocked in GetContext does not keep the test host
            // alive.
            new Thread(Listen) { IsBackground = true }.Start();
            // Run points TMPDIR here, so the folder must exist before the first run.
            Directory.CreateDirectory(TempDir);
        }

        public string Genesis => Path.Combine(_root, "data", "Genesis");
        public string Launcher => Path.Combine(Genesis, "Launcher");
        public string TempDir => Path.Combine(_root, "tmp");
        /// <summary>
        /// Trims a leading byte order mark, so a version file written with one still compares equal
        /// to a plain version string. Throws if nothing has been installed yet.
        /// </summary>
        public string InstalledVersion => File.ReadAllText(Path.Combine(Launcher, "launcher-version.txt")).Trim('\uFEFF');
        /// <summary>
        /// Returns an empty string before the first log exists, so Run can take its length as the
        /// starting offset.
        /// </summary>
        public string LogText => File.Exists(Path.Combine(Genesis, "bootstrap.log")) ? File.ReadAllText(Path.Combine(Genesis, "bootstrap.log")) : "";

        public static byte[] Zip(params (string Name, byte[] Data)[] entries)
        {
            MemoryStream stream = new MemoryStream();
            // The leaveOpen argument of true keeps the MemoryStream usable after the archive is
            // disposed. Disposing the archive writes the central directory, so ToArray must come
            // after the using block.
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                foreach ((string name, byte[] data) in entries)
                    using (Stream s = zip.CreateEntry(name).Open()) s.Write(data, 0, data.Length);
            return stream.ToArray();
        }

        /// <summary>
        /// Gives 64 lowercase hex characters. Tests pass an uppercased copy, or a made-up value,
        /// through Offer's sha256 argument.
        /// </summary>
        public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

        /// <summary>Serves the package at /{version}.zip and its manifest at /{manifestName}.</summary>
        public void Offer(string version, byte[] package, string sha256 = null, string exe = "GenesisClient.exe", string manifestName = "manifest.json")
        {
            _files["/" + version + ".zip"] = package;
            // The JSON is built by concatenation with no escaping, so version and exe must not
            // contain quotes or backslashes.
            Serve(manifestName, "{\"version\":\"" + version + "\",\"url\":\"" + BaseUrl + version + ".zip\",\"sha256\":\"" +
                (sha256 ?? Sha256(package)) + "\",\"exe\":\"" + exe + "\"}");
        }

        public void Serve(string name, string text) => _files["/" + name] = Encoding.UTF8.GetBytes(text);

        public void StopServer() => _listener.Stop();

        /// <summary>
        /// Runs the bootstrapper to its end; when it ends in its error dialog, waits for the FATAL
        /// line and then ends the process. Returns whether it ended in that dialog.
        /// </summary>
        public bool Run(string envManifest, params string[] args)
        {
            // UseShellExecute must be false for ArgumentList and Environment to take effect.
            ProcessStartInfo info = new ProcessStartInfo("mono") { UseShellExecute = false };
            info.ArgumentList.Add(BootstrapExe);
            foreach (string arg in args) info.ArgumentList.Add(arg);
            info.Environment["XDG_DATA_HOME"] = Path.Combine(_root, "data");
            info.Environment["TMPDIR"] = TempDir;
            // Removed first so that a value inherited from the test process never reaches the
            // bootstrapper. A null envManifest leaves the variable unset.
            info.Environment.Remove("GENESIS_LAUNCHER_MANIFEST");
            if (envManifest != null) info.Environment["GENESIS_LAUNCHER_MANIFEST"] = envManifest;
            // The log persists across runs in the same root, so only text appended by this run is
            // searched.
            int logStart = LogText.Length;
            using (Process process = Process.Start(info))
            {
                Stopwatch clock = Stopwatch.StartNew();
                // Polls every 200 ms. FATAL in the new text kills the process tree and returns
                // true. Passing 60 s kills it and throws. A normal exit returns false.
                while (!process.WaitForExit(200))
                {
                    if (LogText.Substring(logStart).Contains("FATAL")) { process.Kill(true); process.WaitForExit(); return true; }
                    if (clock.Elapsed > TimeSpan.FromSeconds(60)) { process.Kill(true); throw new TimeoutException("bootstrapper did not end"); }
                }
                return false;
            }
        }

        /// <summary>
        /// Counts the starts the launcher stand-in recorded in the folder it was started in,
        /// waiting up to ten seconds for the expected count, since it runs on after the bootstrapper.
        /// </summary>
        public int Starts(string folder, int expected)
        {
            string file = Path.Combine(folder, "started.txt");
            int count = 0;
            // Reads at most 100 times, 100 ms apart, and stops once the count reaches expected.
            // Each line is one start, so with expected 2 and one line the result is 1 after about
            // ten seconds.
            for (int i = 0; i < 100 && count < expected; i++)
            {
                if (i > 0) Thread.Sleep(100);
                count = File.Exists(file) ? File.ReadAllLines(file).Length : 0;
            }
            return count;
        }

        void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once StopServer or Dispose stops the listener, and returning
                // here ends the thread.
                try { context = _listener.GetContext(); } catch { return; }
                string path = context.Request.Url.AbsolutePath;
                lock (Requests) Requests.Add(path);
                if (_files.TryGetValue(path, out byte[] body))
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else context.Response.StatusCode = 404;
                // Closing sends the response, including a 404 with an empty body for unknown
                // paths.
                context.Response.Close();
            }
        }

        static string FindRepoRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src", "GenesisBootstrap.csproj"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public void Dispose()
        {
            _listener.Close();
            // Deletion errors are swallowed, for example when files are still held by a launched
            // client that keeps running.
            try { Directory.Delete(_root, true); } catch { }
        }
    }
}
