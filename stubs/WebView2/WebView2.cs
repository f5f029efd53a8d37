// Plain stand-in for the WebView2 browser host (Microsoft.Web.WebView2.WinForms and .Core), with
// only the members the app's PaymentForm calls. There is no browser engine: it renders nothing,
// navigating loads nothing, and no page ever posts a message, so no payment is ever reported.
// Only a test's own call of CoreWebView2.PostWebMessageFromPage raises WebMessageReceived.
using System.ComponentModel;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        public string UserDataFolder { get; }

        /// <summary>
        /// The real CreateAsync finds a WebView2 runtime and fails if none is installed; this stub
        /// only creates the user data folder, when one is given, and completes at once.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Settings
    {
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsReputationCheckingRequired { get; set; } = true;
        public bool IsScriptEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;

        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        internal CoreWebView2(CoreWebView2Environment environment) => Environment = environment;

        public CoreWebView2Environment Environment { get; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>There is no engine: nothing is loaded.</summary>
        public void Navigate(string uri)
        {
        }

        /// <summary>For tests only: what a page's window.chrome.webview.postMessage would deliver to the host.</summary>
        public void PostWebMessageFromPage(string webMessageAsJson)
        {
            if (Settings.IsWebMessageEnabled)
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson));
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class CoreWebView2CreationProperties
    {
    }

    public class WebView2 : Control, ISupportInitialize
    {
        public bool AllowExternalDrop { get; set; }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public double ZoomFactor { get; set; } = 1D;

        [Browsable(false)]
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The real control creates a default environment when none is passed and starts the
        /// browser before the task ends. Here a null environment stays null, and CoreWebView2 is
        /// set at once and kept on later calls.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(environment);
            return Task.CompletedTask;
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2 = null;
            base.Dispose(disposing);
        }
    }
}
