using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarbeLia.Gov81;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace GarbeLia.Gov81.Tests
{
    /// <summary>
    /// The program started as a user starts it, with a deep link, through Bootstrap.Main on its own
    /// STA thread, in a temporary local application-data folder; the tests share its window.
    /// </summary>
    public sealed class AppWindow : IDisposable
    {
        public const string Deck = "https://gov81.sovereign.local/index.html";
        public const string DrawerId = "document.getElementById('drawer-id').textContent";
        public static readonly string DataHome = NewFolder();
        public readonly Form Form;
        /// <summary>The drawer that the start link "landalio://node/n12" opened.</summary>
        public readonly string StartDrawer;

        public AppWindow()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            Thread ui = new Thread(delegate() { Bootstrap.Main(new[] { "landalio://node/n12" }); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            WaitUntil(delegate { return Application.OpenForms.Count > 0 && Application.OpenForms[0].IsHandleCreated; });
            Form = Application.OpenForms[0];
            WaitUntil(delegate { return Core != null && Script(DrawerId) != "\"\""; });
            StartDrawer = Script(DrawerId);
        }

        public CoreWebView2 Core { get { return Field<Microsoft.Web.WebView2.WinForms.WebView2>("webView").CoreWebView2; } }
        public string Source { get { return On(delegate { return Core.Source; }); } }
        public string Pill { get { return Field<Label>("locationPill").Text; } }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gov81-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public T On<T>(Func<T> read)
        {
            return (T)Form.Invoke(read);
        }

        public T Field<T>(string name)
        {
            return (T)typeof(Gov81MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        /// <summary>Calls one of the form's own methods on the window's thread.</summary>
        public object Call(string method, params object[] args)
        {
            MethodInfo info = typeof(Gov81MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            return On(delegate { return info.Invoke(Form, args); });
        }

        public void Click(string button)
        {
            On(delegate { Field<Button>(button).PerformClick(); return 0; });
        }

        /// <summary>Raises the form's KeyDown as the keyboard does.</summary>
        public void Key(Keys keys)
        {
            MethodInfo onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            On(delegate { return onKeyDown.Invoke(Form, new object[] { new KeyEventArgs(keys) }); });
        }

        /// <summary>Runs a script in the page that the latest navigation loads and returns its JSON result.</summary>
        public string Script(string javaScript)
        {
            return On(delegate { return Core.ExecuteScriptAsync(javaScript); }).Result;
        }

        public void ToDeck()
        {
            Call("NavigateToDeck");
            WaitUntil(delegate { return Pill.StartsWith("🔒") && Script("document.title") != "null"; });
        }

        public void WaitUntil(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Mono starts an address handed to shell-execute as a path from the working folder, so
        /// executables at those paths stand in for the default browser. Returns, sorted, the
        /// addresses started while act ran, once there are at least as many as expected.
        /// </summary>
        public string[] Started(Action act, int expected, params string[] urls)
        {
            string folder = NewFolder(), log = Path.Combine(folder, "started.log");
            foreach (string url in urls)
            {
                string path = Path.Combine(folder, url.Replace("//", "/"));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "#!/bin/sh\necho \"$0\" >> '" + log + "'\n");
            }
            Process.Start("chmod", "-R +x '" + folder + "'").WaitForExit();
            string previous = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                act();
                WaitUntil(delegate { return File.Exists(log) && File.ReadAllLines(log).Length >= expected; });
                Thread.Sleep(300);
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }
            return File.ReadAllLines(log).Select(delegate(string line) { return line.Substring(folder.Length + 1); }).OrderBy(delegate(string url) { return url; }).ToArray();
        }

        /// <summary>Runs the built Gov81.exe as its users do, under Mono, with its own data folder.</summary>
        public static int Run(string exe, string dataHome, out string output, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            using (Process process = Process.Start(info))
            {
                Task<string> errors = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            On(delegate { Form.Close(); return 0; });
        }
    }

    [CollectionDefinition("window")]
    public class WindowCollection : ICollectionFixture<AppWindow>
    {
    }
}
