/*
 * Stand-in for the Microsoft Edge WebView2 runtime, which exists only on Windows. Pages are loaded
 * by AngleSharp and their scripts run in Jint through AngleSharp.Js. A host mapped to a folder is
 * served from it; every other http(s) address is fetched from the network. Every event is raised
 * on the thread that created the view, the window's thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom.Events;
using AngleSharp.Html.Parser;
using AngleSharp.Io;
using AngleSharp.Scripting;
using Jint;
using Jint.Native;
using Jint.Native.Json;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        // What WebView2 gives every page: window.chrome.webview.postMessage, and window.open as a
        // request for a new window.
        private const string HostScript =
            "window.chrome = { webview: { postMessage: function (m) { __webView2PostMessage(String(m)); } } };" +
            "window.open = function (url) { __webView2NewWindow(String(url)); return null; };";

        private readonly WinForms.WebView2 view;
        private readonly SynchronizationContext ui;
        private readonly Dictionary<string, string> hostFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> documentScripts = new List<string>();
        private readonly List<string> history = new List<string>();
        private readonly JsScriptingService scripting = new JsScriptingService();
        private readonly IBrowsingContext context;
        private int current = -1;
        private Task<IDocument> loading;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
            ui = SynchronizationContext.Current ?? new SynchronizationContext();
            scripting.External["__webView2PostMessage"] = new Action<string>(delegate(string message) {
                Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(message));
            });
            scripting.External["__webView2NewWindow"] = new Action<string>(delegate(string uri) {
                // Handled is never read after the handlers run, so nothing opens a second window
                // in this stub, and window.open always returns null; WebView2 opens a new window
                // when Handled is left false and no NewWindow is set.
                Raise(NewWindowRequested, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
            });
            IConfiguration config = Configuration.Default
                .With(new HostRequester(hostFolders))
                .WithDefaultLoader(new LoaderOptions { IsResourceLoadingEnabled = true })
                .With(scripting)
                .WithEventLoop()
                .With<IHtmlParser>(delegate(IBrowsingContext browsingContext) {
                    HtmlParser parser = new HtmlParser(new HtmlParserOptions { IsScripting = true }, browsingContext);
                    parser.Parsing += delegate(object sender, AngleSharp.Dom.Events.Event e) { RunDocumentScripts(((HtmlParseEvent)e).Document); };
                    return parser;
                });
            context = BrowsingContext.New(config);
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        /// <summary>
        /// None of these settings is read in this stub, so turning off scripts or web messages
        /// changes nothing, unlike WebView2, where they take effect.
        /// </summary>
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get { return current < 0 ? "about:blank" : history[current]; } }
        public bool CanGoBack { get { return current > 0; } }
        public bool CanGoForward { get { return current < history.Count - 1; } }

        /// <summary>The page that the latest navigation loaded, which the view paints.</summary>
        internal IDocument Document { get; private set; }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored here and every page may load from the mapped folder;
            // WebView2 uses it to decide what other origins may reach.
            hostFolders[hostName] = folderPath;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            lock (documentScripts)
            {
                documentScripts.Add(javaScript);
                return Task.FromResult(documentScripts.Count.ToString());
            }
        }

        /// <summary>
        /// Any string is accepted and put in history, unlike WebView2, whose Navigate throws for an
        /// address it cannot parse.
        /// </summary>
        public void Navigate(string uri)
        {
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(uri);
            current = history.Count - 1;
            Load();
        }

        public void GoBack()
        {
            if (CanGoBack) { current--; Load(); }
        }

        public void GoForward()
        {
            if (CanGoForward) { current++; Load(); }
        }

        public void Reload()
        {
            if (current >= 0) Load();
        }

        /// <summary>
        /// Runs in the page that the latest navigation loads, once it has loaded, and returns the
        /// result as JSON text: a string comes back quoted, undefined as null.
        /// </summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            IDocument document = await loading;
            Engine engine = scripting.GetOrCreateJint(document);
            JsValue json = new JsonSerializer(engine).Serialize(engine.Evaluate(javaScript));
            return json.IsUndefined() ? "null" : json.ToString();
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            // The picture is the control's own drawing of title and text, not the rendered page
            // that WebView2 captures.
            using (Bitmap picture = view.TakePicture())
            {
                picture.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.FromResult(0);
        }

        private async void Load()
        {
            // These args carry no address and no Cancel, so a handler cannot stop the load as it
            // can in WebView2.
            Raise(NavigationStarting, new CoreWebView2NavigationStartingEventArgs());
            Task<IDocument> load = context.OpenAsync(Source);
            loading = load;
            IDocument document = null;
            try { document = await load; } catch { }
            // A later navigation has replaced this one.
            if (load != loading) return;
            Document = document;
            view.Invalidate();
            bool loaded = document != null && (int)document.StatusCode < 400;
            Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = loaded });
        }

        private void RunDocumentScripts(IDocument document)
        {
            Engine engine = scripting.GetOrCreateJint(document);
            engine.Execute(HostScript);
            lock (documentScripts)
            {
                foreach (string script in documentScripts) engine.Execute(script);
            }
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null) ui.Post(delegate { handler(this, args); }, null);
        }

        /// <summary>Serves mapped hosts from their folders and hands every other address to the network.</summary>
        private sealed class HostRequester : BaseRequester
        {
            private readonly Dictionary<string, string> hostFolders;
            private readonly DefaultHttpRequester network = new DefaultHttpRequester();

            public HostRequester(Dictionary<string, string> hostFolders)
            {
                this.hostFolders = hostFolders;
            }

            public override bool SupportsProtocol(string protocol)
            {
                return network.SupportsProtocol(protocol);
            }

            protected override async Task<IResponse> PerformRequestAsync(Request request, CancellationToken cancel)
            {
                string folder;
                if (hostFolders.TryGetValue(request.Address.HostName, out folder))
                {
                    string path = Path.Combine(folder, Uri.UnescapeDataString(request.Address.Path));
                    if (File.Exists(path)) return Response(request, HttpStatusCode.OK, File.ReadAllBytes(path));
                    return Response(request, HttpStatusCode.NotFound, new byte[0]);
                }
                // The network requester answers null when the site cannot be reached.
                return await network.RequestAsync(request, cancel) ?? Response(request, HttpStatusCode.ServiceUnavailable, new byte[0]);
            }

            private static IResponse Response(Request request, HttpStatusCode status, byte[] content)
            {
                return new DefaultResponse { Address = request.Address, StatusCode = status, Content = new MemoryStream(content) };
            }
        }
    }
}
