/*
 * Carries version, package URL, SHA-256 and executable name parsed from manifest JSON.
 */
namespace GenesisBootstrap
{
    sealed class LauncherManifest
    {
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public string exe { get; set; }
    }
}
