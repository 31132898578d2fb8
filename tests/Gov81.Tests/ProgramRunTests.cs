using System;
using System.IO;
using Xunit;

namespace GarbeLia.Gov81.Tests
{
    /// <summary>Jobs 2 and 13: the built Gov81.exe run under Mono as its users run it.</summary>
    public class ProgramRunTests
    {
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Gov81.exe");

        [Fact]
        public void SelfTestChecksTheDeckAndSavesAPicture()
        {
            string output, shot = Path.Combine(AppWindow.NewFolder(), "shots", "shot.png");
            Assert.Equal(0, AppWindow.Run(Exe, AppWindow.NewFolder(), out output, "--self-test", shot));
            Assert.Contains("SELFTEST_NAV=True RESULT=", output);
            Assert.Contains("\\\"nodes\\\":81", output);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new ArraySegment<byte>(File.ReadAllBytes(shot), 0, 4));
        }

        [Fact]
        public void ExeCopiedAloneStillStarts()
        {
            string alone = Path.Combine(AppWindow.NewFolder(), "Gov81.exe"), output;
            File.Copy(Exe, alone);
            Assert.Equal(0, AppWindow.Run(alone, AppWindow.NewFolder(), out output, "--self-test"));
        }

        [Fact]
        public void SelfTestReportsAFailedCheckAndAnErrorInTheCheck()
        {
            // A data file as long as the embedded one is kept, so this one with 80 nodes is read.
            string dataHome = AppWindow.NewFolder(), output;
            string runtime = Directory.CreateDirectory(Path.Combine(dataHome, "GarbeLia", "Gov81", "runtime-v5.0.0")).FullName;
            long length = typeof(Bootstrap).Assembly.GetManifestResourceStream("gov81-data.js").Length;
            File.WriteAllText(Path.Combine(runtime, "gov81-data.js"), "window.GOV81_DATA = { nodes: new Array(80), portals: [] };".PadRight((int)length));
            Assert.Equal(3, AppWindow.Run(Exe, dataHome, out output, "--self-test"));
            Assert.Contains("\\\"nodes\\\":80", output);

            // A folder where the picture should go makes saving it fail.
            Assert.Equal(4, AppWindow.Run(Exe, AppWindow.NewFolder(), out output, "--self-test", AppWindow.NewFolder()));
            Assert.Contains("SELFTEST_EX=", output);
        }
    }
}
