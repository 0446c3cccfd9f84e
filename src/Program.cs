/*
 * Fetches a JSON manifest, decides whether the launcher installed under
 * LocalApplicationData\Genesis\Launcher is current, and either starts it or downloads,
 * hash-checks, extracts and swaps in a new package before starting it. Main shows a ProgressWindow
 * first, and Run reports each phase to it through SetStatus, which pumps window messages on this
 * single thread. If the manifest cannot be fetched or validated, an already installed
 * GenesisClient.exe is started instead; other failures reach Main, which logs them to
 * bootstrap.log and shows a message box. The installed version lives in launcher-version.txt,
 * written only after the new folder is in place.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Security.Cryptography;

namespace GenesisBootstrap
{
    static class Program
    {
        /// <summary>
        /// Used only when neither the environment variable nor a --manifest argument supplies a
        /// URL.
        /// </summary>
        private const string DefaultManifestUrl = "https://updates.example/launcher/manifest.json";

        [STAThread]
        static void Main(string[] args)
        {
            // Set before any request is created, so both the WebClient manifest fetch and the
            // HttpWebRequest package download use TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            ProgressWindow window = new ProgressWindow();
            window.Show();
            // Main never calls Application.Run, so DoEvents is what paints the window before the
            // blocking network work starts.
            Application.DoEvents();

            try
            {
                string manifestUrl = GetManifestUrl(args);
                Run(window, manifestUrl);
            }
            catch (Exception ex)
            {
                // The log gets the full exception with inner exceptions, while the dialog shows
                // only the top-level message.
                Log("FATAL: " + ex.ToString());
                MessageBox.Show("Genesis Launcher could not be prepared.\n\n" + ex.Message, "Genesis", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Guarded so a failure while closing cannot escape Main after the error dialog.
                try { window.Close(); } catch { }
            }
        }

        private static void Run(ProgressWindow window, string manifestUrl)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string genesisRoot = Path.Combine(localAppData, "Genesis");
            string launcherRoot = Path.Combine(genesisRoot, "Launcher");
            string versionFile = Path.Combine(launcherRoot, "launcher-version.txt");
            // Only the Genesis root is created here; the Launcher folder itself appears when
            // Launcher.new is moved into place.
            Directory.CreateDirectory(genesisRoot);

            // Looked up with the default name before the manifest check, so a fallback exists if
            // the manifest stage throws.
            string launcherExe = FindLauncherExe(launcherRoot, "GenesisClient.exe");
            LauncherManifest manifest = null;

            try
            {
                window.SetStatus("Checking launcher...", 5);
                string json = DownloadText(manifestUrl);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                manifest = serializer.Deserialize<LauncherManifest>(json);
                ValidateManifest(manifest);
            }
            catch (Exception ex)
            {
                Log("Manifest error: " + ex.ToString());
                // Fallback: an unreachable server or bad manifest still lets an existing install
                // run.
                if (!string.IsNullOrEmpty(launcherExe) && File.Exists(launcherExe))
                {
                    window.SetStatus("Starting installed launcher...", 100);
                    StartLauncher(launcherExe);
                    return;
                }
                throw new InvalidOperationException("Cannot reach the Genesis update server and no installed launcher was found.", ex);
            }

            // An empty or whitespace exe field falls back to GenesisClient.exe.
            string exeName = string.IsNullOrWhiteSpace(manifest.exe) ? "GenesisClient.exe" : manifest.exe.Trim();
            string launcherExeFromManifest = FindLauncherExe(launcherRoot, exeName);
            // ReadTextSafe returns an empty string for a missing or unreadable file, so a first
            // run never matches a version and forces an install.
            string installedVersion = ReadTextSafe(versionFile).Trim();
            // Example: installed "1.2.0", manifest "1.2.0" and the exe present starts directly;
            // manifest "1.3.0" or a missing exe triggers a download. Only the installed value is
            // trimmed.
            bool needsUpdate = string.IsNullOrEmpty(launcherExeFromManifest) ||
                               !File.Exists(launcherExeFromManifest) ||
                               !string.Equals(installedVersion, manifest.version, StringComparison.OrdinalIgnoreCase);

            if (!needsUpdate)
            {
                window.SetStatus("Starting Genesis Launcher...", 100);
                StartLauncher(launcherExeFromManifest);
                return;
            }

            window.SetStatus("Downloading Genesis Launcher...", 10);
            // The GUID in "N" format makes the temp name unique per run, so parallel runs do not
            // share a download file.
            string downloadFile = Path.Combine(Path.GetTempPath(), "GenesisLauncher-" + Guid.NewGuid().ToString("N") + ".zip.part");
            string extractRoot = Path.Combine(genesisRoot, "Launcher.new");
            string backupRoot = Path.Combine(genesisRoot, "Launcher.old");

            SafeDeleteFile(downloadFile);
            // ZipFile.ExtractToDirectory throws if a target file already exists, so leftovers from
            // an earlier interrupted run are cleared first.
            SafeDeleteDirectory(extractRoot);

            try
            {
                // Maps download progress onto 10–75%. Example: 3 MB of 12 MB gives ratio 0.25,
                // 0.25 × 65 = 16.25, rounded to 16, so 26%. With an unknown length (total of -1)
                // it stays at 10, and Math.Min caps at 75 if more bytes arrive than announced.
                DownloadProgress progress = delegate(long downloaded, long total)
                {
                    int percent = 10;
                    if (total > 0)
                    {
                        double ratio = Math.Min(1.0, (double)downloaded / total);
                        percent = 10 + (int)Math.Round(ratio * 65.0, MidpointRounding.AwayFromZero);
                    }
                    window.SetStatus("Downloading Genesis Launcher...", percent);
                };

                DownloadFile(manifest.url, downloadFile, progress);

                window.SetStatus("Verifying launcher...", 78);
                string actualHash = Sha256(downloadFile);
                // Sha256 returns lowercase hex; the manifest value is trimmed and compared
                // ignoring case, so uppercase hex in the manifest also matches.
                if (!actualHash.Equals(manifest.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Launcher SHA-256 verification failed.");
                }

                window.SetStatus("Installing launcher...", 84);
                Directory.CreateDirectory(extractRoot);
                // Extraction happens only after the hash matched.
                ZipFile.ExtractToDirectory(downloadFile, extractRoot);

                // Checked before the swap, so a package without the executable never replaces a
                // working install.
                string newExe = FindLauncherExe(extractRoot, exeName);
                if (string.IsNullOrEmpty(newExe) || !File.Exists(newExe))
                {
                    throw new FileNotFoundException("GenesisClient.exe was not found inside the downloaded launcher package.");
                }

                // Swap order: the old install is moved aside before the new one is moved into
                // place, so launcherRoot is briefly absent but never mixed; if the second move
                // fails, the old install is moved back.
                SafeDeleteDirectory(backupRoot);
                bool movedAside = Directory.Exists(launcherRoot);
                if (movedAside) Directory.Move(launcherRoot, backupRoot);
                try { Directory.Move(extractRoot, launcherRoot); }
                catch { if (movedAside) Directory.Move(backupRoot, launcherRoot); throw; }
                // Written after the move succeeds; if anything before this fails, the old version
                // string remains and the next run tries the update again.
                File.WriteAllText(Path.Combine(launcherRoot, "launcher-version.txt"), manifest.version ?? "", Encoding.UTF8);
                // Deletion errors are swallowed; a leftover backup is cleared before the next
                // swap.
                SafeDeleteDirectory(backupRoot);

                // Resolved again because the executable now lives under launcherRoot instead of
                // extractRoot.
                string finalExe = FindLauncherExe(launcherRoot, exeName);
                if (string.IsNullOrEmpty(finalExe) || !File.Exists(finalExe))
                {
                    throw new FileNotFoundException("Installed GenesisClient.exe is missing.");
                }

                window.SetStatus("Starting Genesis Launcher...", 100);
                StartLauncher(finalExe);
            }
            finally
            {
                // Runs after success and after any failed hash, extraction or swap, removing the
                // temp zip and any remaining Launcher.new.
                SafeDeleteFile(downloadFile);
                SafeDeleteDirectory(extractRoot);
            }
        }

        /// <summary>
        /// Precedence is the GENESIS_LAUNCHER_MANIFEST variable (trimmed), then the first
        /// "--manifest &lt;url&gt;" pair (untrimmed), then the default. The loop bound i + 1 &lt;
        /// Length ignores a trailing --manifest that has no value.
        /// </summary>
        private static string GetManifestUrl(string[] args)
        {
            string env = Environment.GetEnvironmentVariable("GENESIS_LAUNCHER_MANIFEST");
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim();

            if (args != null)
            {
                for (int i = 0; i + 1 < args.Length; i++)
                {
                    if (string.Equals(args[i], "--manifest", StringComparison.OrdinalIgnoreCase))
                    {
                        return args[i + 1];
                    }
                }
            }
            return DefaultManifestUrl;
        }

        /// <summary>
        /// Throws InvalidDataException, which Run treats like a download failure. The hash check is
        /// length-only: 64 characters after trimming, matching 32 bytes as hex. The exe field is
        /// optional.
        /// </summary>
        private static void ValidateManifest(LauncherManifest manifest)
        {
            if (manifest == null) throw new InvalidDataException("Empty launcher manifest.");
            if (string.IsNullOrWhiteSpace(manifest.version)) throw new InvalidDataException("Manifest has no version.");
            if (string.IsNullOrWhiteSpace(manifest.url)) throw new InvalidDataException("Manifest has no launcher URL.");
            if (string.IsNullOrWhiteSpace(manifest.sha256) || manifest.sha256.Trim().Length != 64) throw new InvalidDataException("Manifest SHA-256 is invalid.");
        }

        private static string DownloadText(string url)
        {
            using (WebClient client = CreateWebClient())
            {
                return client.DownloadString(url);
            }
        }

        /// <summary>
        /// total is the response ContentLength, which is -1 when the server sends no length.
        /// </summary>
        private delegate void DownloadProgress(long downloaded, long total);

        /// <summary>
        /// Streams the response straight to disk in 128 KB chunks and reports after each chunk.
        /// FileMode.Create truncates any existing file. Timeout covers getting the response and
        /// ReadWriteTimeout covers each read or write; an HTTP error status throws WebException
        /// from GetResponse.
        /// </summary>
        private static void DownloadFile(string url, string destination, DownloadProgress progress)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = true;
            request.UserAgent = "GenesisBootstrap/1.0";
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                long total = response.ContentLength;
                long downloaded = 0;
                byte[] buffer = new byte[128 * 1024];
                while (true)
                {
                    int read = input.Read(buffer, 0, buffer.Length);
                    // Read returns 0 only at the end of the stream.
                    if (read <= 0) break;
                    output.Write(buffer, 0, read);
                    downloaded += read;
                    if (progress != null) progress(downloaded, total);
                }
            }
        }

        /// <summary>
        /// The caller disposes the client; Encoding sets how DownloadString turns the manifest
        /// bytes into text.
        /// </summary>
        private static WebClient CreateWebClient()
        {
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.UserAgent] = "GenesisBootstrap/1.0";
            client.Encoding = Encoding.UTF8;
            return client;
        }

        /// <summary>
        /// Produces 64 lowercase hex characters; "x2" pads each byte to two digits, so 0x0A becomes
        /// "0a".
        /// </summary>
        private static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Tries root\exeName first, then searches all subfolders. Returns null for a missing root,
        /// no match, or a search error such as denied access. With several matches, the first entry
        /// GetFiles returns is used.
        /// </summary>
        private static string FindLauncherExe(string root, string exeName)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return null;
            string direct = Path.Combine(root, exeName);
            if (File.Exists(direct)) return direct;
            try
            {
                string[] found = Directory.GetFiles(root, exeName, SearchOption.AllDirectories);
                if (found.Length > 0) return found[0];
            }
            catch { }
            return null;
        }

        private static void StartLauncher(string exe)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = exe;
            // Working directory is the executable's folder, so the launcher resolves relative
            // files from its install.
            info.WorkingDirectory = Path.GetDirectoryName(exe);
            info.UseShellExecute = true;
            // Not awaited: the bootstrapper returns and exits while the launcher keeps running.
            Process.Start(info);
        }

        /// <summary>
        /// Missing or unreadable files yield an empty string instead of an exception.
        /// </summary>
        private static string ReadTextSafe(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Best effort: a locked file is left behind silently.
        /// </summary>
        private static void SafeDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Recursive and best effort; errors are swallowed.
        /// </summary>
        private static void SafeDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }

        /// <summary>
        /// Every failure is swallowed, so logging inside Main's catch block cannot replace the
        /// original error. Lines are prefixed with a sortable local timestamp.
        /// </summary>
        private static void Log(string line)
        {
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Genesis");
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "bootstrap.log"), DateTime.Now.ToString("s") + " " + line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}
