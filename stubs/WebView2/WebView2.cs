// Stand-in for WebView2 (namespaces Microsoft.Web.WebView2.WinForms and .Core), used off Windows:
// a renderer is not rebuilt. It renders nothing and shows the address it was sent to; it prints
// what the program sends to the page (navigate:, post:, script:) and, once the core exists, reads
// the page's messages from standard input, one JSON object a line, so a user or a test plays the
// page at the terminal. Only the members InstallationApp calls are here.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor { get; set; } = 1.0;

        /// <summary>
        /// Called on the UI thread, whose context then carries the core's events.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(SynchronizationContext.Current ?? new SynchronizationContext(), this);
            }
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// Like WebView2, keeps its data in an EBWebView folder inside the user data folder, and
        /// fails when that folder cannot be made.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(Path.Combine(userDataFolder, "EBWebView"));
                return new CoreWebView2Environment();
            });
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;

        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

        public bool IsSuccess { get; }
    }

    public class CoreWebView2
    {
        private readonly SynchronizationContext _uiContext;
        private readonly Control _view;

        internal CoreWebView2(SynchronizationContext uiContext, Control view)
        {
            _uiContext = uiContext;
            _view = view;
            new Thread(ReadPageMessages) { IsBackground = true, Name = "WebView2 page messages" }.Start();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Takes only an absolute URI, as WebView2 does, and throws for anything else, a plain path
        /// among them; succeeds when it is a file URL (a query is allowed) whose file exists.
        /// </summary>
        public void Navigate(string uri)
        {
            if (!Uri.IsWellFormedUriString(uri, UriKind.Absolute))
                throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
            Console.WriteLine("navigate: " + uri);
            var parsed = new Uri(uri);
            bool isSuccess = parsed.IsFile && File.Exists(parsed.LocalPath);
            _uiContext.Post(_ =>
            {
                _view.Text = uri;
                _view.Invalidate();
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
            }, null);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.WriteLine("post: " + webMessageAsJson);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("script: " + javaScript);
            return Task.FromResult("null");
        }

        private void ReadPageMessages()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var message = new CoreWebView2WebMessageReceivedEventArgs(line.Trim());
                _uiContext.Post(_ => WebMessageReceived?.Invoke(this, message), null);
            }
        }
    }
}
