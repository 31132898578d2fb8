/*
 * Drives the window that Bootstrap.Main opened, through the shared AppWindow fixture: buttons,
 * keys, bridge messages, deep links, full screen, and a web view whose data folder cannot be made.
 * Clicks and keys run on the window's thread through Invoke. Loads finish later, so a test either
 * waits with WaitUntil or reads Source, which the stub's Navigate sets before loading. Because the
 * window and its history are shared, each test first moves to a known page.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GarbeLia.Gov81.Tests
{
    /// <summary>Jobs 1 and 3 to 15 of JOBS.md, in the window that Bootstrap.Main opened.</summary>
    [Collection("window")]
    public class WindowJobTests
    {
        private readonly AppWindow app;

        public WindowJobTests(AppWindow app)
        {
            this.app = app;
        }

        [Fact]
        public void StartUnpacksTheAssetsAndTakesTheIcon()
        {
            string local = Path.Combine(AppWindow.DataHome, "GarbeLia", "Gov81");
            // The web view's data folder and the four unpacked assets sit under the temporary data
            // home that AppWindow set as XDG_DATA_HOME.
            Assert.True(Directory.Exists(Path.Combine(local, "WebView2Data")));
            foreach (string name in new[] { "index.html", "gov81-data.js", "icon-192.png", "gov81.ico" })
                Assert.True(File.Exists(Path.Combine(local, "runtime-v5.0.0", name)), name);
            // The pixel at (16, 16) of the window icon must be the colour RGB (5, 9, 20).
            Assert.Equal(Color.FromArgb(5, 9, 20).ToArgb(), app.Form.Icon.ToBitmap().GetPixel(16, 16).ToArgb());
        }

        [Fact]
        public void DeckShowsTheNodesAndPortalsAndOpensADrawer()
        {
            app.ToDeck();
            // Script results are JSON, so the string "81 3" comes back with its quotes: 81 node
            // buttons and 3 portal buttons.
            Assert.Equal("\"81 3\"", app.Script("document.querySelectorAll('#nodes button').length + ' ' + document.querySelectorAll('#portals button').length"));
            // Opening the drawer for N40 fills its id and name and removes hidden, so the joined
            // text ends in false.
            Assert.Equal("\"N40 Node 40 false\"", app.Script("openNodeDrawer('N40'); " + AppWindow.DrawerId + " + ' ' + document.getElementById('drawer-name').textContent + ' ' + document.getElementById('drawer').hasAttribute('hidden')"));
        }

        [Fact]
        public void TopBarNavigatesReloadsAndLaysItselfOut()
        {
            app.ToDeck();
            // Back from the gov site must return to the deck, and forward must return to the gov
            // site.
            app.Click("govLiveBtn");
            app.Click("backBtn");
            Assert.Equal(AppWindow.Deck, app.Source);
            app.Click("fwdBtn");
            Assert.Equal("https://garbelia.example/gov", app.Source);
            // Alt+Home goes to the deck by the keyboard path, the same place the deck button goes.
            app.Key(Keys.Alt | Keys.Home);
            Assert.Equal(AppWindow.Deck, app.Source);
            app.Click("presidentBtn");
            app.Click("deckBtn");
            Assert.Equal(AppWindow.Deck, app.Source);
            // Each way of reloading is tried in turn: the button, F5 and Ctrl+R.
            foreach (Action reload in new Action[] { delegate { app.Click("reloadBtn"); }, delegate { app.Key(Keys.F5); }, delegate { app.Key(Keys.Control | Keys.R); } })
            {
                // The mark lives only in the current document, so a reload that loads a new one
                // makes typeof give "undefined".
                app.Script("window.marked = true");
                reload();
                Assert.Equal("\"undefined\"", app.Script("typeof window.marked"));
            }
            // After resizing to 1000 pixels, the full-screen button's right edge is 10 pixels
            // inside the top bar, and the pill starts 8 pixels after the reload button.
            app.On(delegate { app.Form.Width = 1000; return 0; });
            Assert.Equal(app.Field<Panel>("topBar").ClientSize.Width - 10, app.Field<Button>("fullScreenBtn").Right);
            Assert.Equal(app.Field<Button>("reloadBtn").Right + 8, app.Field<Label>("locationPill").Left);
        }

        [Fact]
        public void PortalButtonsOpenTheirSitesAndNameThemInThePill()
        {
            foreach (string[] portal in new[] {
                new[] { "presidentBtn", "N81 Presidential Apex", "https://president.garbelia.example/" },
                new[] { "govLiveBtn", "GarbeLia /gov", "https://garbelia.example/gov" },
                new[] { "libesBtn", "Libes App Store", "https://libes.garbelia.example/store" } })
            {
                // Read in the call that clicks, before a navigation completes and the pill shows the address alone.
                Assert.Equal("🌐 " + portal[1] + " — " + portal[2], app.On(delegate { app.Field<Button>(portal[0]).PerformClick(); return app.Pill; }));
                // Source can be read at once, because the stub's Navigate records the address
                // before the page loads.
                Assert.Equal(portal[2], app.Source);
            }
        }

        [Fact]
        public void PillFollowsEachNavigation()
        {
            app.ToDeck();
            app.Click("govLiveBtn");
            // A page outside the deck shows its address behind 🌐 once its navigation completes.
            app.WaitUntil(delegate { return app.Pill == "🌐 https://garbelia.example/gov"; });
            app.Click("backBtn");
            // Back on the deck, the pill names the host and the node count behind 🔒.
            app.WaitUntil(delegate { return app.Pill == "🔒 gov81.sovereign.local · 81/81 Nodes Synchronized (432 Hz)"; });
        }

        [Fact]
        public void BrowserButtonOpensTheCurrentPageOrTheGovSiteFromTheDeck()
        {
            // Two starts are awaited: from the deck the browser button opens the gov site, and on
            // the store page it opens the store's own address.
            string[] started = app.Started(delegate {
                app.ToDeck();
                app.Click("browserBtn");
                app.Click("libesBtn");
                app.Click("browserBtn");
            }, 2, "https://garbelia.example/gov", "https://libes.garbelia.example/store");
            Assert.Equal(new[] { "https://garbelia.example/gov", "https://libes.garbelia.example/store" }, started);
        }

        [Fact]
        public void F11AndItsButtonSwitchFullScreenAndBack()
        {
            // F11 is raised through OnKeyDown, as a key press from the keyboard would be.
            app.Key(Keys.F11);
            // Xvfb has no window manager to maximise the window, so only the border is read here.
            Assert.Equal(FormBorderStyle.None, app.Form.FormBorderStyle);
            Assert.Equal("❐ Exit", app.Field<Button>("fullScreenBtn").Text);
            app.Click("fullScreenBtn");
            Assert.Equal(FormBorderStyle.Sizable, app.Form.FormBorderStyle);
            // Leaving full screen must also bring the window back to the normal state.
            Assert.Equal(FormWindowState.Normal, app.Form.WindowState);
            Assert.Equal("⛶ F11", app.Field<Button>("fullScreenBtn").Text);
        }

        [Fact]
        public void BridgeMessagesDoWhatTheyName()
        {
            app.ToDeck();
            // The bridge reports the platform and version as one string, quoted because it is
            // JSON.
            Assert.Equal("\"windows-x64 5.0.0\"", app.Script("Gov81NativeBridge.platform + ' ' + Gov81NativeBridge.version"));
            app.Script("Gov81NativeBridge.openLivePortal('https://garbelia.example/gov', 'Gov')");
            app.WaitUntil(delegate { return app.Source == "https://garbelia.example/gov"; });
            app.Script("Gov81NativeBridge.returnToDeck()");
            app.WaitUntil(delegate { return app.Source == AppWindow.Deck; });
            // launchPeerApp returns true at once, and the store page loads afterwards.
            Assert.Equal("true", app.Script("Gov81NativeBridge.launchPeerApp('libes')"));
            app.WaitUntil(delegate { return app.Source == "https://libes.garbelia.example/store"; });
        }

        [Fact]
        public void NewWindowRequestsOpenInTheMainView()
        {
            app.ToDeck();
            // In the stub, window.open calls __webView2NewWindow and raises NewWindowRequested,
            // which the form must answer by navigating its own view.
            app.Script("window.open('https://president.garbelia.example/')");
            app.WaitUntil(delegate { return app.Source == "https://president.garbelia.example/"; });
        }

        [Fact]
        public void StartLinkOpensTheDeckAndTheNodeDrawer()
        {
            Assert.Equal("\"N12\"", app.StartDrawer);
        }

        [Fact]
        public void SecondStartHandsItsLinkToTheRunningCopy()
        {
            app.Click("govLiveBtn");
            // With a copy already running, a second start with no link returns 0 at once, and the
            // running window goes back to the deck.
            Assert.Equal(0, Bootstrap.Main(new string[0]));
            app.WaitUntil(delegate { return app.Source == AppWindow.Deck; });
            // A node link handed over this way opens that node's drawer, N7, in the running
            // window.
            Assert.Equal(0, Bootstrap.Main(new[] { "landalio://node/n7" }));
            app.WaitUntil(delegate { return app.Script(AppWindow.DrawerId) == "\"N7\""; });
        }

        [Fact]
        public void WebViewThatCannotStartEndsTheSelfTestWith2OrShowsTheError()
        {
            // The web view's data folder cannot be made under a file.
            string file = Path.Combine(AppWindow.NewFolder(), "file"), dataDir = Bootstrap.DataDir;
            // A plain file stands where a folder is needed, so creating WebView2Data under it must
            // fail; the finally block puts back the real DataDir and stderr.
            File.WriteAllText(file, "");
            Bootstrap.DataDir = Path.Combine(file, "WebView2Data");
            TextWriter stderr = Console.Error;
            StringWriter errors = new StringWriter();
            Console.SetError(errors);
            try
            {
                // The form is built on the window's thread; true as the second argument makes it a
                // self-test, which closes itself with exit code 2 and reports SELFTEST_ERROR on
                // stderr.
                Gov81MainForm selfTest = app.On(delegate { return new Gov81MainForm(null, true, null); });
                app.On(delegate { selfTest.Show(); return 0; });
                app.WaitUntil(delegate { return selfTest.IsDisposed; });
                Assert.Equal(2, selfTest.ExitCode);
                Assert.Contains("SELFTEST_ERROR", errors.ToString());

                // The message box comes inside Show, whose modal loop must not hold up this thread.
                Form normal = app.On(delegate { return new Gov81MainForm(null, false, null); });
                app.Form.BeginInvoke(new MethodInvoker(normal.Show));
                Form dialog = null;
                // The error box is found among the open forms by its title.
                app.WaitUntil(delegate { return (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(delegate(Form form) { return form.Text == "DN Gov 81"; })) != null; });
                // Mono's message box keeps its text in this field.
                Assert.StartsWith("Microsoft Edge WebView2 initialization error:", (string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog));
                app.On(delegate { dialog.Close(); normal.Close(); return 0; });
            }
            finally
            {
                Bootstrap.DataDir = dataDir;
                Console.SetError(stderr);
            }
        }

        [Fact]
        public void WindowsOnlyCallsFailQuietlyElsewhere()
        {
            // The call must return without throwing here; Call uses reflection, so any exception
            // from the method would come back through Invoke and fail the test.
            app.Call("ApplyWindows11DarkChrome");
        }
    }
}
