/*
 * Prepares local folders, unpacks the bundled loader DLL and page files, then hands the optional
 * link argument to the main window. Bundled managed libraries are loaded from embedded resources
 * when the runtime cannot find them on disk. Outside self-test mode, a named mutex allows only one
 * running copy. A later copy sends its link over a named pipe and exits. AppLauncher runs the
 * window only after the folders, files and resolver are in place.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Web.WebView2.Core;

namespace GarbeLia.Gov81
{
    internal static class Bootstrap
    {
        /// <summary>
        /// ForwardToExistingInstance connects to this name as a client, so the message arrives only
        /// if the running copy serves a pipe under the same name.
        /// </summary>
        private const string PipeName = "GarbeLia.Gov81.Desktop.IPC.v5";
        public static string RuntimeDir;
        public static string DataDir;
        /// <summary>
        /// Kept in a static field so the owned mutex stays reachable for the whole run; otherwise
        /// collection could close its handle and let a second copy start.
        /// </summary>
        private static Mutex SingleInstanceMutex;

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        public static int Main(string[] args)
        {
            // The call is best effort; any failure, such as a missing export, is ignored and
            // startup continues.
            try { SetProcessDPIAware(); } catch { }

            string local = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarbeLia",
                "Gov81");

            RuntimeDir = Path.Combine(local, "runtime-v5.0.0");
            DataDir = Path.Combine(local, "WebView2Data");
            // The folders must exist before extraction, because FileStream does not create missing
            // directories.
            Directory.CreateDirectory(RuntimeDir);
            Directory.CreateDirectory(DataDir);
            ExtractNativeAndWebAssets();

            // Registered before AppLauncher.RunApp is first called, so the WebView2 types that
            // method uses can be resolved from embedded resources.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveEmbeddedAssembly;

            bool selfTest = false;
            string selfTestShot = null;
            string uri = null;
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (string.Equals(args[i], "--self-test", StringComparison.OrdinalIgnoreCase))
                    {
                        selfTest = true;
                        if (i + 1 < args.Length) selfTestShot = args[++i];
                    }
                    else if (!string.IsNullOrWhiteSpace(args[i])) uri = args[i];
                }
            }

            // Self-test runs skip the mutex, so they can run next to a normal copy.
            if (!selfTest)
            {
                bool createdNew;
                Mutex singleInstance = new Mutex(true, "Local\\GarbeLia_Gov81_SingleInstance_v5", out createdNew);
                if (!createdNew)
                {
                    ForwardToExistingInstance(uri ?? "landalio://deck");
                    return 0;
                }

                SingleInstanceMutex = singleInstance;
            }
            return AppLauncher.RunApp(uri, selfTest, selfTestShot);
        }

        private static void ForwardToExistingInstance(string payload)
        {
            try
            {
                using (System.IO.Pipes.NamedPipeClientStream client =
                    new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.Out))
                {
                    // Waits up to 800 ms; a timeout or any other failure is swallowed, and this
                    // copy still returns 0 without delivering the link.
                    client.Connect(800);
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(payload);
                    client.Write(bytes, 0, bytes.Length);
                    client.Flush();
                }
            }
            catch { }
        }

        private static void ExtractNativeAndWebAssets()
        {
            ExtractResourceToFile("WebView2Loader.dll", Path.Combine(RuntimeDir, "WebView2Loader.dll"));
            ExtractResourceToFile("index.html", Path.Combine(RuntimeDir, "index.html"));
            ExtractResourceToFile("gov81-data.js", Path.Combine(RuntimeDir, "gov81-data.js"));
            ExtractResourceToFile("icon-192.png", Path.Combine(RuntimeDir, "icon-192.png"));
            ExtractResourceToFile("gov81.ico", Path.Combine(RuntimeDir, "gov81.ico"));
        }

        private static void ExtractResourceToFile(string resourceName, string targetPath)
        {
            using (Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // Names with no embedded resource are skipped silently.
                if (null == res) return;
                try
                {
                    if (File.Exists(targetPath))
                    {
                        FileInfo fi = new FileInfo(targetPath);
                        // Existing files of equal length are kept, for example a 4096-byte file
                        // for a 4096-byte resource; .html files are always rewritten.
                        if (fi.Length == res.Length && !resourceName.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                            return;
                    }
                    // FileMode.Create truncates any older, differently sized file; write errors
                    // are swallowed, leaving whatever is on disk.
                    using (FileStream fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        res.CopyTo(fs);
                    }
                }
                catch { }
            }
        }

        private static Assembly OnResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            AssemblyName name = new AssemblyName(args.Name);
            string resourceName = name.Name + ".dll";
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (null == stream) return null;
                // Reads in a loop because Stream.Read may return fewer bytes than asked; a short
                // stream leaves trailing zero bytes.
                byte[] bytes = new byte[stream.Length];
                int read, offset = 0;
                while (offset < bytes.Length)
                {
                    read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                return Assembly.Load(bytes);
            }
        }
    }

    internal static class AppLauncher
    {
        public static int RunApp(string initialUri, bool selfTest, string selfTestShot)
        {
            // Points WebView2 at the extracted WebView2Loader.dll before any control is created.
            CoreWebView2Environment.SetLoaderDllFolderPath(Bootstrap.RuntimeDir);
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            Gov81MainForm form = new Gov81MainForm(initialUri, selfTest, selfTestShot);
            System.Windows.Forms.Application.Run(form);
            // The exit code is whatever the form set by the time Application.Run returned.
            return form.ExitCode;
        }
    }
}
