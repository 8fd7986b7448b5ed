// Plain stand-in for the Edge WebView2 control (Microsoft.Web.WebView2), used off Windows where
// Edge cannot run. Only the members the shell calls. It renders nothing: initialisation succeeds,
// navigation records the URL and raises NavigationCompleted on the UI thread, scripts are recorded
// and answer "null", DevTools calls answer "{}". For runs and tests: WebView2.All, Scripts,
// PostFromPage.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }
    public class CoreWebView2Environment { }
    public class CoreWebView2Settings { public bool AreDevToolsEnabled = true, IsStatusBarEnabled = true; }
    public class CoreWebView2Profile { public CoreWebView2PreferredColorScheme PreferredColorScheme; }
    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get { return true; } }
        public Exception InitializationException { get { return null; } }
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get { return true; } } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled; public string Uri = ""; }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        public CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }
    public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs { public string ParameterObjectAsJson = "{}"; }
    public class CoreWebView2DevToolsProtocolEventReceiver
    {
        // Nothing is rendered, so no DevTools event ever arrives.
        public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived { add { } remove { } }
    }

    public class CoreWebView2
    {
        readonly Microsoft.Web.WebView2.WinForms.WebView2 view;
        readonly List<string> history = new List<string>();
        int current = -1;
        public readonly CoreWebView2Settings Settings = new CoreWebView2Settings();
        public readonly CoreWebView2Profile Profile = new CoreWebView2Profile();
        /// <summary>
        /// Handlers are dropped here, so NewWindowRequested never fires; the real control raises it
        /// when a page asks to open a new window.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
        internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 view) { this.view = view; }

        public string Source { get { return current >= 0 ? history[current] : "about:blank"; } }
        /// <summary>
        /// Always empty in this stub; the real property gives the title of the loaded document.
        /// </summary>
        public string DocumentTitle { get { return ""; } }
        public void Navigate(string uri)
        {
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(new Uri(uri).AbsoluteUri);
            current = history.Count - 1;
            view.RaiseNavigated();
        }
        public void Reload() { view.RaiseNavigated(); }
        internal void Go(int step)
        {
            if (current + step < 0 || current + step >= history.Count) return;
            current += step;
            view.RaiseNavigated();
        }
        public Task<string> ExecuteScriptAsync(string js) { view.Scripts.Add(js); return Task.FromResult("null"); }
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string js) { view.Scripts.Add(js); return Task.FromResult("null"); }
        public Task<string> CallDevToolsProtocolMethodAsync(string method, string json) { return Task.FromResult("{}"); }
        public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string name) { return new CoreWebView2DevToolsProtocolEventReceiver(); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class CoreWebView2CreationProperties { public string UserDataFolder { get; set; } }

    public class WebView2 : Control
    {
        /// <summary>Every view made, in order.</summary>
        public static readonly List<WebView2> All = new List<WebView2>();
        /// <summary>Every script this view ran or added, in order.</summary>
        public readonly List<string> Scripts = new List<string>();
        TaskCompletionSource<bool> init;
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public WebView2() { lock (All) All.Add(this); }

        // Runs on this control's UI thread, after what was queued before it.
        void OnUi(Action a)
        {
            if (IsDisposed) return;
            if (!IsHandleCreated) CreateHandle();
            BeginInvoke(a);
        }

        /// <summary>
        /// The environment argument and CreationProperties are ignored here. The real control
        /// builds its browser from them, user data folder included.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (init != null) return init.Task;
            init = new TaskCompletionSource<bool>();
            OnUi(() => {
                CoreWebView2 = new CoreWebView2(this);
                var h = CoreWebView2InitializationCompleted;
                if (h != null) h(this, new CoreWebView2InitializationCompletedEventArgs());
                init.TrySetResult(true);
            });
            return init.Task;
        }

        /// <summary>Like the real control: setting it starts initialisation, then navigates.</summary>
        public Uri Source
        {
            get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Source); }
            set { var u = value.AbsoluteUri; EnsureCoreWebView2Async(); OnUi(() => CoreWebView2.Navigate(u)); }
        }
        public Task<string> ExecuteScriptAsync(string js)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 not initialized");
            return CoreWebView2.ExecuteScriptAsync(js);
        }
        public void GoBack() { if (CoreWebView2 != null) CoreWebView2.Go(-1); }
        public void GoForward() { if (CoreWebView2 != null) CoreWebView2.Go(1); }
        public void Reload() { if (CoreWebView2 != null) CoreWebView2.Reload(); }

        internal void RaiseNavigated()
        {
            OnUi(() => { var h = NavigationCompleted; if (h != null) h(this, new CoreWebView2NavigationCompletedEventArgs()); });
        }
        /// <summary>What the page's chrome.webview.postMessage(text) would raise.</summary>
        public void PostFromPage(string text)
        {
            var h = WebMessageReceived;
            if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(text));
        }
    }
}
