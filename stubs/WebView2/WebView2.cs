// Sostituto di Microsoft.Web.WebView2 (controllo WinForms e Core) per le build fuori da Windows.
// Il controllo vero sotto Mono chiude il processo al primo disegno (user32 BeginPaint); qui
// CreateAsync fallisce come su un PC senza il runtime WebView2, e App.Main apre la pagina in Edge.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            var t = new TaskCompletionSource<CoreWebView2Environment>();
            t.SetException(new WebView2RuntimeNotFoundException("Runtime WebView2 non installato"));
            return t.Task;
        }
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string messaggio) : base(messaggio) { }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public string Uri { get; set; }
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public void Navigate(string uri) { throw new InvalidOperationException("Nessun runtime WebView2"); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public Core.CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(Core.CoreWebView2Environment environment = null)
        {
            return Task.FromException(new Core.WebView2RuntimeNotFoundException("Runtime WebView2 non installato"));
        }
    }
}
