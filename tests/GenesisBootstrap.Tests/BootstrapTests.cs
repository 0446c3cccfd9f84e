/*
 * Drives the bootstrapper end to end through Bootstrap. Each test offers manifests and packages,
 * runs the process, then checks the requested paths, the Launcher contents, the recorded version,
 * the log and how many starts the client recorded. Install is the shared setup step: it offers a
 * version, expects a normal exit and confirms the version file, leaving an existing install for
 * later steps. The cases cover manifest source precedence, a first install, an upgrade, skipping a
 * download for the same version, offline runs, malformed manifests and packages that fail checks.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GenesisBootstrap.Tests
{
    public class BootstrapTests
    {
        /// <summary>
        /// The exe sits at the archive root under the name that Offer's default exe field gives.
        /// </summary>
        static readonly byte[] Package = Bootstrap.Zip(("GenesisClient.exe", Bootstrap.ClientExe));

        static void Install(Bootstrap b, string version, byte[] package = null)
        {
            b.Offer(version, package ?? Package);
            // False means the run did not end in the FATAL dialog.
            Assert.False(b.Run(b.BaseUrl + "manifest.json"));
            Assert.Equal(version, b.InstalledVersion);
        }

        [Fact]
        public void EnvironmentVariableWinsOverManifestArgument()
        {
            using Bootstrap b = new Bootstrap();
            b.Offer("1.0.0", Package);
            // Both names serve the same manifest, so only the request log shows which one was
            // read.
            b.Offer("1.0.0", Package, manifestName: "other.json");

            // With both the variable and --manifest set, only manifest.json is fetched. The second
            // run leaves the variable unset, so the argument is used.
            b.Run(b.BaseUrl + "manifest.json", "--manifest", b.BaseUrl + "other.json");
            Assert.Contains("/manifest.json", b.Requests);
            Assert.DoesNotContain("/other.json", b.Requests);

            b.Run(null, "--manifest", b.BaseUrl + "other.json");
            Assert.Contains("/other.json", b.Requests);
        }

        [Fact]
        public void FirstInstallDownloadsVerifiesExtractsAndStarts()
        {
            using Bootstrap b = new Bootstrap();
            // The hash is uppercased to show that verification ignores hex case.
            b.Offer("1.0.0", Package, Bootstrap.Sha256(Package).ToUpperInvariant());

            Assert.False(b.Run(b.BaseUrl + "manifest.json"));

            // Exactly two requests, in this order, with no retry.
            Assert.Equal(new[] { "/manifest.json", "/1.0.0.zip" }, b.Requests);
            Assert.True(File.Exists(Path.Combine(b.Launcher, "GenesisClient.exe")));
            Assert.Equal("1.0.0", b.InstalledVersion);
            Assert.Equal(1, b.Starts(b.Launcher, 1));
            // No leftover download part files in TMPDIR, and no folder other than Launcher under
            // Genesis.
            Assert.Empty(Directory.GetFiles(b.TempDir, "GenesisLauncher-*.zip.part"));
            Assert.Equal(new[] { "Launcher" }, Directory.GetDirectories(b.Genesis).Select(Path.GetFileName));
        }

        [Fact]
        public void NewVersionReplacesTheInstalledPackage()
        {
            using Bootstrap b = new Bootstrap();
            // The old.txt entry shows that the upgrade replaces the folder rather than extracting
            // over it. The single start expected below follows from this, because the first
            // start's record is removed with the old folder.
            Install(b, "1.0.0", Bootstrap.Zip(("GenesisClient.exe", Bootstrap.ClientExe), ("old.txt", new byte[] { 1 })));

            Install(b, "2.0.0");

            Assert.Contains("/2.0.0.zip", b.Requests);
            Assert.False(File.Exists(Path.Combine(b.Launcher, "old.txt")));
            Assert.Equal(1, b.Starts(b.Launcher, 1));
            Assert.Equal(new[] { "Launcher" }, Directory.GetDirectories(b.Genesis).Select(Path.GetFileName));
        }

        [Fact]
        public void SameVersionIgnoringCaseStartsWithoutDownload()
        {
            using Bootstrap b = new Bootstrap();
            Install(b, "1.0.0-RC");
            b.Requests.Clear();
            // The installed version is "1.0.0-RC" and the offered one is "1.0.0-rc". The run
            // fetches only the manifest, keeps the version file as it was and starts the client a
            // second time.
            b.Offer("1.0.0-rc", Package);

            Assert.False(b.Run(b.BaseUrl + "manifest.json"));

            Assert.Equal(new[] { "/manifest.json" }, b.Requests);
            Assert.Equal("1.0.0-RC", b.InstalledVersion);
            Assert.Equal(2, b.Starts(b.Launcher, 2));
        }

        [Fact]
        public void OfflineStartsInstalledLauncherElseFails()
        {
            using Bootstrap b = new Bootstrap();
            b.StopServer();
            // With no install and no server, the run ends in FATAL and no Launcher folder is
            // created.
            Assert.True(b.Run(b.BaseUrl + "manifest.json"));
            Assert.Contains("FATAL: System.InvalidOperationException: Cannot reach the Genesis update server", b.LogText);
            Assert.False(Directory.Exists(b.Launcher));

            using Bootstrap installed = new Bootstrap();
            Install(installed, "1.0.0");
            installed.StopServer();
            // With an install present, the unreachable server is only logged, and the installed
            // client is started again.
            Assert.False(installed.Run(installed.BaseUrl + "manifest.json"));
            Assert.Contains("Manifest error: System.Net.WebException", installed.LogText);
            Assert.Equal(2, installed.Starts(installed.Launcher, 2));
        }

        [Fact]
        public void InvalidManifestIsHandledAsOffline()
        {
            using Bootstrap b = new Bootstrap();
            Install(b, "1.0.0");
            string url = "\"url\":\"" + b.BaseUrl + "1.0.0.zip\"";
            string sha = "\"sha256\":\"" + Bootstrap.Sha256(Package) + "\"";
            (string Json, string Error)[] cases =
            {
                ("{\"version\":\"2.0.0\"," + url + ",\"sha256\":\"abc\"}", "Manifest SHA-256 is invalid."),
                ("{" + url + "," + sha + "}", "Manifest has no version."),
                ("{\"version\":\"2.0.0\"," + sha + "}", "Manifest has no launcher URL."),
            };
            // Each malformed manifest is logged as a manifest error and handled like being
            // offline, so the installed 1.0.0 is started each time.
            foreach ((string json, string error) in cases)
            {
                b.Serve("manifest.json", json);
                Assert.False(b.Run(b.BaseUrl + "manifest.json"));
                Assert.Contains("Manifest error: System.IO.InvalidDataException: " + error, b.LogText);
            }

            // One start from Install plus one for each of the three cases gives 4, while the only
            // package download is Install's.
            Assert.Equal(4, b.Starts(b.Launcher, 4));
            Assert.Equal(1, b.Requests.Count(r => r.EndsWith(".zip")));
            Assert.Equal("1.0.0", b.InstalledVersion);
        }

        [Fact]
        public void BadPackageLeavesPreviousInstallAndExeIsFoundByManifestName()
        {
            using Bootstrap b = new Bootstrap();
            Install(b, "1.0.0");

            // Sixty-four 'a' characters form a well-formed hash that does not match the package,
            // so the run ends in FATAL and 1.0.0 stays installed.
            b.Offer("2.0.0", Package, new string('a', 64));
            Assert.True(b.Run(b.BaseUrl + "manifest.json"));
            Assert.Contains("FATAL: System.IO.InvalidDataException: Launcher SHA-256 verification failed.", b.LogText);
            Assert.Equal("1.0.0", b.InstalledVersion);

            b.Offer("3.0.0", Bootstrap.Zip(("readme.txt", new byte[] { 1 })));
            Assert.True(b.Run(b.BaseUrl + "manifest.json"));
            Assert.Contains("was not found inside the downloaded launcher package.", b.LogText);
            Assert.Equal("1.0.0", b.InstalledVersion);
            // The Launcher folder keeps exactly its earlier files after both failures.
            Assert.Equal(new[] { "GenesisClient.exe", "launcher-version.txt", "started.txt" },
                Directory.GetFiles(b.Launcher).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Empty(Directory.GetFiles(b.TempDir, "GenesisLauncher-*.zip.part"));

            // The exe lies in a bin folder and the manifest gives only its file name. It is still
            // found, and it is started in its own folder, so the start is recorded in
            // Launcher/bin.
            b.Offer("4.0.0", Bootstrap.Zip(("bin/Other.exe", Bootstrap.ClientExe)), exe: "Other.exe");
            Assert.False(b.Run(b.BaseUrl + "manifest.json"));
            Assert.Equal("4.0.0", b.InstalledVersion);
            Assert.Equal(1, b.Starts(Path.Combine(b.Launcher, "bin"), 1));
        }
    }
}
