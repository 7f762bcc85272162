// Stand-in for the WebView2 browser engine (Microsoft.Web.WebView2), which cannot run here:
// it is a Windows browser engine. Only the members MainAppForm uses. The control renders no
// page: it shows, and prints to standard output, the address it was told to navigate to.
// The download and new-window events are raised only by a real engine, so they never fire here.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

#pragma warning disable CS0067 // events a real engine raises

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        internal readonly Label AddressLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public WebView2() { Controls.Add(AddressLabel); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // Unlike WebView2, which starts a browser process from the given environment, this
            // stub ignores the environment and builds the core object at once.
            CoreWebView2 = CoreWebView2 ?? new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Both folders are ignored here, whereas WebView2 builds its environment from them.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2
    {
        private readonly WebView2 _control;
        internal CoreWebView2(WebView2 control) { _control = control; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void Navigate(string uri)
        {
            _control.AddressLabel.Text = uri;
            Console.WriteLine("WebView2 stand-in navigated to " + uri);
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
        public CoreWebView2DownloadOperation DownloadOperation { get; set; }
        public CoreWebView2Deferral GetDeferral() => new CoreWebView2Deferral();
    }

    public class CoreWebView2Deferral
    {
        /// <summary>
        /// Empty in this stub; in WebView2 it resumes the deferred download event.
        /// </summary>
        public void Complete() { }
    }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public class CoreWebView2DownloadOperation
    {
        public CoreWebView2DownloadState State { get; set; }
        public event EventHandler<object> StateChanged;
    }
}
