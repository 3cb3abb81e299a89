using System;
using System.IO.Compression;
using System.Net.Http;
using System.Web.Script.Serialization;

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
