/*
 * Checks the rules the jobs rest on by calling private Bootstrap and Gov81MainForm methods through
 * reflection: resource extraction, reading a field out of a bridge message, and which deep links
 * and external addresses are acted on. The tests that need the window share the AppWindow fixture,
 * whose page and history the other tests leave behind, so each one first moves the view somewhere
 * known, with ToDeck or a portal button, before reading Source or the pill.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace GarbeLia.Gov81.Tests
{
    /// <summary>The rules that the jobs rest on, through the program's own methods.</summary>
    [Collection("window")]
    public class RuleTests
    {
        private readonly AppWindow app;

        public RuleTests(AppWindow app)
        {
            this.app = app;
        }

        [Fact]
        public void ExtractionKeepsSameLengthFilesButAlwaysRewritesHtml()
        {
            // ExtractResourceToFile is static, so it is invoked with a null target.
            MethodInfo extract = typeof(Bootstrap).GetMethod("ExtractResourceToFile", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (string name in new[] { "gov81-data.js", "index.html" })
            {
                MemoryStream embedded = new MemoryStream();
                typeof(Bootstrap).Assembly.GetManifestResourceStream(name).CopyTo(embedded);
                // A file of 'x' bytes exactly as long as the embedded resource is the case that
                // tells the two names apart: it is kept for gov81-data.js but replaced for
                // index.html.
                byte[] sameLength = Enumerable.Repeat((byte)'x', (int)embedded.Length).ToArray();
                string path = Path.Combine(AppWindow.NewFolder(), name);
                File.WriteAllBytes(path, sameLength);
                extract.Invoke(null, new object[] { name, path });
                Assert.Equal(name == "index.html" ? embedded.ToArray() : sameLength, File.ReadAllBytes(path));
                // A one-byte file differs in length from either resource, so it is replaced for
                // both names.
                File.WriteAllBytes(path, new byte[1]);
                extract.Invoke(null, new object[] { name, path });
                Assert.Equal(embedded.ToArray(), File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void MessagesAreReadWithEscapesAndAnEmptyUrlDoesNothing()
        {
            MethodInfo read = typeof(Gov81MainForm).GetMethod("ExtractJsonString", BindingFlags.NonPublic | BindingFlags.Static);
            // The escapes \", \/ and \\ in the url value decode to a"b/c\d.
            Assert.Equal("a\"b/c\\d", read.Invoke(null, new object[] { "{\"cmd\":\"x\",\"url\":\"a\\\"b\\/c\\\\d\"}", "url" }));
            // A key missing from the message reads as an empty string.
            Assert.Equal("", read.Invoke(null, new object[] { "{\"cmd\":\"x\"}", "url" }));

            app.ToDeck();
            string pill = app.Pill;
            // With an empty url, the address and the pill must be exactly what they were on the
            // deck.
            app.Script("chrome.webview.postMessage(JSON.stringify({ cmd: 'openLivePortal', url: '', title: 'Empty' }))");
            Assert.Equal(AppWindow.Deck, app.Source);
            Assert.Equal(pill, app.Pill);
        }

        [Fact]
        public void DeepLinksOpenTheDeckOrAnHttpsPageAndIgnoreTheRest()
        {
            // Leaving the deck first is what lets the settings link be seen to bring the view back
            // to it.
            app.Click("govLiveBtn");
            app.Call("HandleDeepLinkUri", "landalio://settings");
            Assert.Equal(AppWindow.Deck, app.Source);
            // Surrounding spaces and quotes are trimmed before the https address is opened.
            app.Call("HandleDeepLinkUri", " \"https://libes.garbelia.example/store\" ");
            Assert.Equal("https://libes.garbelia.example/store", app.Source);
            // Neither the mailto link nor the plain http link may navigate, so the store page
            // opened just before stays in view.
            app.Call("HandleDeepLinkUri", "mailto:office@garbelia.example");
            app.Call("HandleDeepLinkUri", "http://garbelia.example/gov");
            Assert.Equal("https://libes.garbelia.example/store", app.Source);
        }

        [Fact]
        public void OnlyHttpAddressesAreStartedExternally()
        {
            // Both addresses get an executable, but only one start is awaited; the pause that
            // Started takes after the first would still let a late ftp start show up in the
            // result.
            string[] started = app.Started(delegate {
                app.Call("SafeStartExternal", "ftp://garbelia.example/gov");
                app.Call("SafeStartExternal", "http://garbelia.example/gov");
            }, 1, "ftp://garbelia.example/gov", "http://garbelia.example/gov");
            Assert.Equal(new[] { "http://garbelia.example/gov" }, started);
        }
    }
}
