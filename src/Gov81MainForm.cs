/*
 * Hosts a WebView2 browser in a dark Windows Forms window that shows a local deck page served from
 * the runtime folder and can switch to live web portals. The constructor builds the toolbar and
 * starts a named-pipe listener; once the form is shown, InitializeWebViewAsync creates the
 * browser, injects a script bridge, loads the deck and then applies any start-up deep link. Page
 * scripts, toolbar buttons, keys and pipe messages all funnel into NavigateToDeck, OpenLiveUrl,
 * HandleDeepLinkUri and SafeStartExternal, and the first three do nothing until CoreWebView2
 * exists. In self-test mode the form checks the loaded deck, sets an exit code and closes itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace GarbeLia.Gov81
{
    internal sealed class Gov81MainForm : Form
    {
        /// <summary>
        /// Exit code available after the form closes. Self-test starts at 1, so a run that closes
        /// before finishing reports failure; 2 means browser start-up failed, 3 a failed deck
        /// check, 4 an exception during the check, 0 a pass. Normal runs stay at 0.
        /// </summary>
        public int ExitCode { get; private set; }
        /// <summary>
        /// The host in this address resolves only through the virtual host mapping set in
        /// InitializeWebViewAsync, which serves it from Bootstrap.RuntimeDir.
        /// </summary>
        private const string DeckOriginUrl = "https://gov81.sovereign.local/index.html";
        /// <summary>
        /// The listener reads one whole message per client connection on this pipe, inbound only.
        /// </summary>
        private const string PipeName = "GarbeLia.Gov81.Desktop.IPC.v5";

        private readonly Panel topBar;
        private readonly Button deckBtn, backBtn, fwdBtn, reloadBtn;
        private readonly Label locationPill;
        private readonly Button presidentBtn, govLiveBtn, libesBtn, browserBtn, fullScreenBtn;
        private readonly Panel progressStrip;
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 webView;

        /// <summary>
        /// Applied once, right after the first deck navigation, through HandleDeepLinkUri.
        /// </summary>
        private string initialUri;
        private bool selfTest, isFullScreen;
        /// <summary>
        /// Optional PNG path for a screenshot taken during self-test; empty or null skips the
        /// capture.
        /// </summary>
        private string selfTestShot;
        /// <summary>
        /// Saved when entering full screen and read back when leaving; meaningful only while
        /// isFullScreen is true.
        /// </summary>
        private FormWindowState prevWindowState;
        private FormBorderStyle prevBorderStyle;
        /// <summary>
        /// Volatile because FormClosing writes it on the UI thread while the pipe thread reads it.
        /// </summary>
        private volatile bool shuttingDown;

        public Gov81MainForm(string initialUri, bool selfTest, string selfTestShot)
        {
            this.initialUri = initialUri;
            this.selfTest = selfTest;
            this.selfTestShot = selfTestShot;
            ExitCode = selfTest ? 1 : 0;

            Text = "DN Gov 81 — Sovereign 81-Node Operating System (v5.0.0)";
            BackColor = Color.FromArgb(5, 9, 20);
            ForeColor = Color.FromArgb(241, 245, 249);
            MinimumSize = new Size(920, 620);
            Size = new Size(1380, 880);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            string icon = Path.Combine(Bootstrap.RuntimeDir, "gov81.ico");
            // The icon is optional: a missing or unreadable file leaves the default icon.
            if (File.Exists(icon))
            {
                try { Icon = new Icon(icon); } catch { }
            }

            topBar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(9, 15, 32), Padding = new Padding(10, 6, 10, 6) };
            deckBtn = MakeBtn("⬅ 81-Node Deck", Color.FromArgb(245, 158, 11), Color.FromArgb(5, 9, 20), 126, true);
            deckBtn.Click += delegate { NavigateToDeck(); };
            backBtn = MakeBtn("◀", Color.FromArgb(18, 28, 52), Color.FromArgb(203, 213, 225), 34, false);
            // Toolbar handlers check CoreWebView2 for null because the buttons are clickable
            // before the browser finishes starting.
            backBtn.Click += delegate { if (webView.CoreWebView2 != null && webView.CoreWebView2.CanGoBack) webView.CoreWebView2.GoBack(); };
            fwdBtn = MakeBtn("▶", Color.FromArgb(18, 28, 52), Color.FromArgb(203, 213, 225), 34, false);
            fwdBtn.Click += delegate { if (webView.CoreWebView2 != null && webView.CoreWebView2.CanGoForward) webView.CoreWebView2.GoForward(); };
            reloadBtn = MakeBtn("↻", Color.FromArgb(18, 28, 52), Color.FromArgb(103, 232, 249), 36, true);
            reloadBtn.Click += delegate { if (webView.CoreWebView2 != null) webView.CoreWebView2.Reload(); };

            locationPill = new Label
            {
                Text = "🔒 gov81.sovereign.local · 81/81 Nodes Synchronized (432 Hz)",
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.FromArgb(13, 22, 44),
                ForeColor = Color.FromArgb(167, 243, 208),
                Font = new Font("Consolas", 9.5f, FontStyle.Bold),
                Padding = new Padding(10, 0, 10, 0)
            };

            presidentBtn = MakeBtn("👑 N81 Apex", Color.FromArgb(32, 26, 14), Color.FromArgb(253, 230, 138), 102, true);
            // Live portal buttons pass a label that OpenLiveUrl shows in the location pill until
            // the navigation completes.
            presidentBtn.Click += delegate { OpenLiveUrl("https://president.garbelia.example/", "N81 Presidential Apex"); };
            govLiveBtn = MakeBtn("🏛️ Live /gov", Color.FromArgb(14, 34, 34), Color.FromArgb(110, 231, 183), 98, true);
            govLiveBtn.Click += delegate { OpenLiveUrl("https://garbelia.example/gov", "GarbeLia /gov"); };
            libesBtn = MakeBtn("🛍️ Libes", Color.FromArgb(14, 29, 45), Color.FromArgb(165, 243, 252), 84, true);
            libesBtn.Click += delegate { OpenLiveUrl("https://libes.garbelia.example/store", "Libes App Store"); };
            browserBtn = MakeBtn("🌐 Browser ↗", Color.FromArgb(18, 28, 52), Color.FromArgb(226, 232, 240), 102, false);
            browserBtn.Click += delegate { OpenCurrentInDefaultBrowser(); };
            fullScreenBtn = MakeBtn("⛶ F11", Color.FromArgb(18, 28, 52), Color.FromArgb(226, 232, 240), 64, false);
            fullScreenBtn.Click += delegate { ToggleFullScreen(); };

            topBar.Controls.AddRange(new Control[] {
                deckBtn, backBtn, fwdBtn, reloadBtn, locationPill,
                presidentBtn, govLiveBtn, libesBtn, browserBtn, fullScreenBtn
            });
            // Buttons use manual bounds rather than docking, so every resize of the bar reruns the
            // layout.
            topBar.Resize += delegate { LayoutTopBar(); };

            // Shown only between NavigationStarting and NavigationCompleted as a thin loading
            // indicator.
            progressStrip = new Panel { Dock = DockStyle.Top, Height = 2, BackColor = Color.FromArgb(245, 158, 11), Visible = false };

            webView = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(5, 9, 20) };
            // Docking is applied in reverse order of addition, so adding the fill view first and
            // the top bar last puts the bar at the very top, the strip under it and the browser in
            // the remaining space.
            Controls.Add(webView);
            Controls.Add(progressStrip);
            Controls.Add(topBar);

            // The DWM calls need a window handle, so they wait for HandleCreated.
            HandleCreated += delegate { ApplyWindows11DarkChrome(); };
            // Browser start-up is deferred until the window is visible and runs asynchronously on
            // the UI thread.
            Shown += async delegate {
                await InitializeWebViewAsync();
            };

            KeyDown += OnFormKeyDown;
            FormClosing += delegate { shuttingDown = true; };

            // Self-test runs never listen on the pipe, so they cannot take deep links meant for a
            // normal instance.
            if (!selfTest) StartIpcServer();
        }

        /// <summary>
        /// All buttons share a height of 30 to match LayoutTopBar; only width, colours and boldness
        /// vary.
        /// </summary>
        private Button MakeBtn(string text, Color bg, Color fg, int width, bool bold)
        {
            return new Button
            {
                Text = text, Width = width, Height = 30,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.FromArgb(38, 54, 88) },
                BackColor = bg, ForeColor = fg,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 8.8f, bold ? FontStyle.Bold : FontStyle.Regular)
            };
        }

        /// <summary>
        /// Places the left group from the left edge, the right group from the right edge, and
        /// stretches the location pill between them. Left group ends at x=262 and the right group
        /// takes 492 px from the right, so the pill width is client width minus 754; for a 1360 px
        /// bar that is 606 px.
        /// </summary>
        private void LayoutTopBar()
        {
            int y = 7, h = 30, gap = 6, left = 10;
            deckBtn.SetBounds(left, y, deckBtn.Width, h); left += deckBtn.Width + gap;
            backBtn.SetBounds(left, y, backBtn.Width, h); left += backBtn.Width + 4;
            fwdBtn.SetBounds(left, y, fwdBtn.Width, h); left += fwdBtn.Width + 4;
            reloadBtn.SetBounds(left, y, reloadBtn.Width, h); left += reloadBtn.Width + gap + 2;

            int rightEdge = topBar.ClientSize.Width - 10;
            fullScreenBtn.SetBounds(rightEdge - fullScreenBtn.Width, y, fullScreenBtn.Width, h); rightEdge -= fullScreenBtn.Width + gap;
            browserBtn.SetBounds(rightEdge - browserBtn.Width, y, browserBtn.Width, h); rightEdge -= browserBtn.Width + gap;
            libesBtn.SetBounds(rightEdge - libesBtn.Width, y, libesBtn.Width, h); rightEdge -= libesBtn.Width + gap;
            govLiveBtn.SetBounds(rightEdge - govLiveBtn.Width, y, govLiveBtn.Width, h); rightEdge -= govLiveBtn.Width + gap;
            presidentBtn.SetBounds(rightEdge - presidentBtn.Width, y, presidentBtn.Width, h); rightEdge -= presidentBtn.Width + gap + 2;

            // Below a client width of 894 the pill is held at 140 px and overlaps the right-hand
            // buttons rather than shrinking further.
            int pillW = Math.Max(140, rightEdge - left);
            locationPill.SetBounds(left, y, pillW, h);
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Asks DWM for a dark title bar and custom caption and border colours; returned error
        /// codes are ignored and any interop exception is swallowed, so the window simply keeps
        /// default chrome.
        /// </summary>
        private void ApplyWindows11DarkChrome()
        {
            try
            {
                int dark = 1;
                DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int)); // DWMWA_USE_IMMERSIVE_DARK_MODE
                int captionColor = 0x00140905; // BGR of #050914
                DwmSetWindowAttribute(Handle, 35, ref captionColor, sizeof(int)); // DWMWA_CAPTION_COLOR
                int borderColor = 0x00F9F5F1; // BGR of #F1F5F9
                DwmSetWindowAttribute(Handle, 36, ref borderColor, sizeof(int)); // DWMWA_BORDER_COLOR
            }
            catch { }
        }

        /// <summary>
        /// Must complete before any navigation method does anything, since each checks
        /// CoreWebView2. Errors end a self-test run with exit code 2 or show a message box in
        /// normal runs.
        /// </summary>
        private async Task InitializeWebViewAsync()
        {
            LayoutTopBar();
            try
            {
                // This flag lets pages start media without a user click.
                var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
                // Browser profile data is kept under Bootstrap.DataDir; the null argument selects
                // the installed WebView2 runtime.
                var env = await CoreWebView2Environment.CreateAsync(null, Bootstrap.DataDir, options);
                await webView.EnsureCoreWebView2Async(env);
                CoreWebView2 core = webView.CoreWebView2;

                core.Settings.IsScriptEnabled = true;
                core.Settings.IsWebMessageEnabled = true;
                core.Settings.AreDefaultScriptDialogsEnabled = true;
                core.Settings.AreDevToolsEnabled = true;
                core.Settings.IsStatusBarEnabled = false;
                // The appended suffix lets pages recognise this desktop host from the user agent.
                core.Settings.UserAgent = core.Settings.UserAgent + " LandaLioWindows/5.0.0 SovereignTriad";

                // Serves the runtime folder as the deck host, so DeckOriginUrl loads index.html
                // from disk.
                core.SetVirtualHostNameToFolderMapping(
                    "gov81.sovereign.local",
                    Bootstrap.RuntimeDir,
                    CoreWebView2HostResourceAccessKind.Allow);

                // Defines window.Gov81NativeBridge for page scripts; each call posts a JSON string
                // that OnWebMessageReceived decodes by its cmd field. launchPeerApp only opens its
                // fallback address as a live portal, using the package name as title.
                string bridgeScript = @"
(function(){
  window.Gov81NativeBridge = {
    platform: 'windows-x64',
    version: '5.0.0',
    hapticTick: function() {},
    openLivePortal: function(url, title) {
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(JSON.stringify({ cmd: 'openLivePortal', url: url, title: title || '' }));
      } else {
        window.location.href = url;
      }
    },
    openExternalBrowser: function(url) {
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(JSON.stringify({ cmd: 'openExternalBrowser', url: url }));
      }
    },
    returnToDeck: function() {
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(JSON.stringify({ cmd: 'returnToDeck' }));
      }
    },
    launchPeerApp: function(pkg, fallbackUrl) {
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(JSON.stringify({ cmd: 'openLivePortal', url: fallbackUrl || 'https://libes.garbelia.example/store', title: pkg }));
        return true;
      }
      return false;
    }
  };
})();";

                // Runs before page scripts on every document loaded in this view, including live
                // portal pages.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(bridgeScript);
                core.WebMessageReceived += OnWebMessageReceived;
                core.NavigationStarting += delegate { progressStrip.Visible = true; };
                // Each completed navigation refreshes the pill; in self-test mode it also starts
                // the check, which closes the form when done.
                core.NavigationCompleted += async delegate(object s, CoreWebView2NavigationCompletedEventArgs e) {
                    progressStrip.Visible = false;
                    UpdateLocationPill();
                    if (selfTest)
                    {
                        await RunAutomatedSelfTestAsync(e.IsSuccess);
                    }
                };
                // Suppresses pop-up windows and loads the requested address in this view instead.
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) {
                    e.Handled = true;
                    if (!string.IsNullOrWhiteSpace(e.Uri)) OpenLiveUrl(e.Uri, null);
                };

                // The deck loads first so a deep link can replace it or act on it.
                NavigateToDeck();
                if (!string.IsNullOrWhiteSpace(initialUri)) HandleDeepLinkUri(initialUri);
            }
            catch (Exception ex)
            {
                if (selfTest)
                {
                    Console.Error.WriteLine("SELFTEST_ERROR: " + ex.ToString());
                    ExitCode = 2;
                    Close();
                }
                else
                {
                    MessageBox.Show("Microsoft Edge WebView2 initialization error:\n" + ex.Message, "DN Gov 81", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Waits for the deck to settle, reads its data through script, optionally saves a
        /// screenshot, prints the result and sets ExitCode, then always closes the form.
        /// </summary>
        private async Task RunAutomatedSelfTestAsync(bool navSuccess)
        {
            try
            {
                // Gives page scripts 700 ms to build window.GOV81_DATA before it is read.
                await Task.Delay(700);
                string script = "JSON.stringify({ ok: !!(window.GOV81_DATA && window.GOV81_DATA.nodes), nodes: window.GOV81_DATA ? window.GOV81_DATA.nodes.length : 0, portals: window.GOV81_DATA ? window.GOV81_DATA.portals.length : 0, bridge: !!(window.Gov81NativeBridge && window.Gov81NativeBridge.platform === 'windows-x64'), title: document.title })";
                // ExecuteScriptAsync returns the JSON encoding of the script result; as the script
                // itself returns a JSON string, the payload is a quoted string with escaped
                // quotes, such as "{\"ok\":true,\"nodes\":81,...}".
                string payload = await webView.CoreWebView2.ExecuteScriptAsync(script);

                if (!string.IsNullOrWhiteSpace(selfTestShot))
                {
                    string dir = Path.GetDirectoryName(selfTestShot);
                    // Path.GetDirectoryName is empty for a bare file name, which means the current
                    // directory and needs no creation.
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    using (FileStream fs = new FileStream(selfTestShot, FileMode.Create, FileAccess.Write))
                    {
                        await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                    }
                }
                Console.WriteLine("SELFTEST_NAV=" + navSuccess + " RESULT=" + payload);
                // The escaped pattern matches the double-encoded payload and is accepted only with
                // a successful navigation; the plain pattern matches an unescaped payload whatever
                // the navigation result.
                if ((navSuccess && payload != null && payload.Contains("\\\"nodes\\\":81")) || (payload != null && payload.Contains("\"nodes\":81")))
                    ExitCode = 0;
                else
                    ExitCode = 3;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SELFTEST_EX=" + ex.Message);
                ExitCode = 4;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Handles bridge messages. TryGetWebMessageAsString throws when the page posts a
        /// non-string value, and the catch drops that message silently; unknown commands and
        /// missing urls are ignored too.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string msg = e.TryGetWebMessageAsString();
                if (string.IsNullOrWhiteSpace(msg)) return;
                string cmd = ExtractJsonString(msg, "cmd");
                string url = ExtractJsonString(msg, "url");
                string title = ExtractJsonString(msg, "title");
                if (cmd == "openLivePortal" && !string.IsNullOrWhiteSpace(url))
                    OpenLiveUrl(url, title);
                else if (cmd == "openExternalBrowser" && !string.IsNullOrWhiteSpace(url))
                    SafeStartExternal(url);
                else if (cmd == "returnToDeck")
                    NavigateToDeck();
            }
            catch { }
        }

        /// <summary>
        /// Finds the first "key":"value" pair by plain text search and returns the value,
        /// unescaping only \", \\ and \/; any other escape is kept as written. A missing key gives
        /// "", and an unterminated value runs to the end of the input. With
        /// {"cmd":"x","url":"a\/b"} and key url it returns a/b. The needle expects no spaces around
        /// the colon, which matches JSON.stringify output.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            string needle = "\"" + key + "\":\"";
            int start = json.IndexOf(needle, StringComparison.Ordinal);
            if (start < 0) return "";
            int vs = start + needle.Length;
            StringBuilder sb = new StringBuilder();
            for (int i = vs; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '\\' && i + 1 < json.Length)
                {
                    char n = json[i + 1];
                    if (n == '"' || n == '\\' || n == '/') { sb.Append(n); i++; continue; }
                }
                if (c == '"') break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Resets the pill to the deck label immediately instead of waiting for
        /// NavigationCompleted.
        /// </summary>
        private void NavigateToDeck()
        {
            if (webView.CoreWebView2 != null)
            {
                webView.CoreWebView2.Navigate(DeckOriginUrl);
                locationPill.Text = "🔒 gov81.sovereign.local · 81/81 Nodes Synchronized (432 Hz)";
                locationPill.ForeColor = Color.FromArgb(167, 243, 208);
            }
        }

        private void OpenLiveUrl(string url, string label)
        {
            if (webView.CoreWebView2 == null || string.IsNullOrWhiteSpace(url)) return;
            // The label form shows as "Label — url"; with no label only the url is shown.
            locationPill.Text = "🌐 " + (string.IsNullOrWhiteSpace(label) ? url : label + " — " + url);
            locationPill.ForeColor = Color.FromArgb(253, 230, 138);
            webView.CoreWebView2.Navigate(url);
        }

        /// <summary>
        /// Runs after each navigation, so a label set by OpenLiveUrl is replaced by the raw source
        /// address once the page loads.
        /// </summary>
        private void UpdateLocationPill()
        {
            if (webView.CoreWebView2 == null) return;
            string src = webView.CoreWebView2.Source ?? "";
            if (src.StartsWith("https://gov81.sovereign.local", StringComparison.OrdinalIgnoreCase))
            {
                locationPill.Text = "🔒 gov81.sovereign.local · 81/81 Nodes Synchronized (432 Hz)";
                locationPill.ForeColor = Color.FromArgb(167, 243, 208);
            }
            else
            {
                locationPill.Text = "🌐 " + src;
                locationPill.ForeColor = Color.FromArgb(165, 243, 252);
            }
        }

        private void OpenCurrentInDefaultBrowser()
        {
            // Deck pages exist only inside this view's host mapping, so for them, or when nothing
            // is loaded, the public /gov page is opened instead.
            string target = webView.CoreWebView2 != null ? webView.CoreWebView2.Source : "";
            if (string.IsNullOrWhiteSpace(target) || target.StartsWith("https://gov81.sovereign.local", StringComparison.OrdinalIgnoreCase))
                target = "https://garbelia.example/gov";
            SafeStartExternal(target);
        }

        /// <summary>
        /// Passes only http and https addresses to the shell, which opens them in the default
        /// browser; other schemes and launch failures are ignored.
        /// </summary>
        private static void SafeStartExternal(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private void ToggleFullScreen()
        {
            if (!isFullScreen)
            {
                prevWindowState = WindowState;
                prevBorderStyle = FormBorderStyle;
                // Returning to Normal before removing the border and maximizing again makes the
                // maximized window recalculate its size without a frame.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
                isFullScreen = true;
                fullScreenBtn.Text = "❐ Exit";
            }
            else
            {
                // Restores the border before the state so a maximized window is resized with its
                // frame back.
                FormBorderStyle = prevBorderStyle;
                WindowState = prevWindowState;
                isFullScreen = false;
                fullScreenBtn.Text = "⛶ F11";
            }
        }

        /// <summary>
        /// KeyPreview lets the form see these keys before its child controls. F11 toggles full
        /// screen, Alt+Home returns to the deck, F5 or Ctrl+R reloads.
        /// </summary>
        private void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11) { ToggleFullScreen(); e.Handled = true; return; }
            if (e.Alt && e.KeyCode == Keys.Home) { NavigateToDeck(); e.Handled = true; return; }
            if (e.KeyCode == Keys.F5 || (e.Control && e.KeyCode == Keys.R))
            {
                if (webView.CoreWebView2 != null) webView.CoreWebView2.Reload();
                e.Handled = true;
            }
        }

        private void HandleDeepLinkUri(string rawUri)
        {
            if (string.IsNullOrWhiteSpace(rawUri) || webView.CoreWebView2 == null) return;
            // Surrounding whitespace and quotes are removed, as a quoted command-line argument
            // would carry them.
            string uri = rawUri.Trim().Trim('\"');

            if (uri.StartsWith("landalio://", StringComparison.OrdinalIgnoreCase))
            {
                string path = uri.Substring("landalio://".Length).Trim('/');
                if (path.StartsWith("node/", StringComparison.OrdinalIgnoreCase))
                {
                    string nodeId = path.Substring(5).ToUpperInvariant();
                    NavigateToDeck();
                    // Apostrophes are stripped so the id cannot end the single-quoted script
                    // string; the 250 ms delay gives the deck time to define openNodeDrawer.
                    webView.CoreWebView2.ExecuteScriptAsync("setTimeout(function(){ if(window.openNodeDrawer) openNodeDrawer('" + nodeId.Replace("'", "") + "'); }, 250);");
                }
                else
                {
                    NavigateToDeck();
                }
            }
            else if (uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                OpenLiveUrl(uri, null);
            }
        }

        /// <summary>
        /// Background thread serving one pipe client at a time: it waits for a connection, reads to
        /// end of stream and hands the text to the UI thread. Any exception, such as the pipe name
        /// being in use, is followed by a 300 ms pause and a retry.
        /// </summary>
        private void StartIpcServer()
        {
            Thread ipcThread = new Thread(delegate() {
                while (!shuttingDown)
                {
                    try
                    {
                        using (NamedPipeServerStream server = new NamedPipeServerStream(PipeName, PipeDirection.In))
                        {
                            // Blocks until a client connects, so shuttingDown is only seen after
                            // the next connection or error; being a background thread, it does not
                            // keep the process alive.
                            server.WaitForConnection();
                            if (shuttingDown) break;
                            using (StreamReader reader = new StreamReader(server, Encoding.UTF8))
                            {
                                string incoming = reader.ReadToEnd();
                                // The form may already be closed, and BeginInvoke needs a live
                                // handle.
                                if (!IsDisposed && IsHandleCreated)
                                {
                                    // Marshals to the UI thread, restores a minimized window and
                                    // brings it to the front before applying the link.
                                    BeginInvoke(new MethodInvoker(delegate() {
                                        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                                        Activate();
                                        HandleDeepLinkUri(incoming);
                                    }));
                                }
                            }
                        }
                    }
                    catch { Thread.Sleep(300); }
                }
            });
            ipcThread.IsBackground = true;
            ipcThread.Start();
        }
    }
}
