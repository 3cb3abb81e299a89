/*
 * Holds an update's version, title, notes and download URL, each starting as an empty string.
 */
namespace CodexLauncher
{
    internal sealed class UpdateInfo
    {
        public string Version = "";
        public string Title = "";
        public string Notes = "";
        public string DownloadUrl = "";
    }
}
