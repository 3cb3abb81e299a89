// Stand-in for Microsoft.Web.WebView2 (the Edge renderer Windows provides), compiled only on non-Windows
// builds. It holds just the members CodexLink calls. The control shows no page: it lists every message the
// form posts to the page (and writes each to standard output), and its text line sends what is typed there
// (a page message, JSON) on Enter.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public sealed class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { _message = message; }
        public string TryGetWebMessageAsString() { return _message; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly Action<string> _show;
        internal CoreWebView2(Action<string> show) { _show = show; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }
        public void Navigate(string uri) { }
        public void NavigateToString(string htmlContent) { }
        public void PostWebMessageAsJson(string webMessageAsJson) { _show(webMessageAsJson); }

        internal void ReceiveFromPage(string message)
        {
            var handler = WebMessageReceived;
            if (handler != null) handler(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public sealed class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
        public string BrowserExecutableFolder { get; set; }
    }

    public class WebView2 : Control
    {
        private readonly ListBox _messages = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
        private readonly TextBox _input = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(_messages);
            Controls.Add(_input);
            _input.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                e.SuppressKeyPress = true;
                var text = _input.Text;
                _input.Clear();
                CoreWebView2.ReceiveFromPage(text);
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(message =>
            {
                _messages.Items.Add(message);
                Console.WriteLine(message);
            });
            return Task.FromResult(0);
        }
    }
}
