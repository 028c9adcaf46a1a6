/*
 * Tests the screensaver two ways: in process, by building MainForm and calling Program directly
 * and reading private fields through reflection, and out of process, by launching the built
 * program under mono and sending keys and mouse moves with xdotool. The in-process tests check
 * which page each form shows and whether its swap timer runs. The process tests check which
 * command-line modes end on input. Start detects launch by a rise in the count of visible
 * top-level windows, so other windows opening meanwhile can mislead it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// The tests share one X display and one mouse.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoogleTrendsScreensaver.Tests
{
    public class ScreensaverTests
    {
        const string Trends = "https://trends.google.com/tv/?rows=5&cols=5&geo=US";
        const string Earth = "https://trends.google.com/tv/earth?rows=5&cols=5";
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// GetField returns null when MainForm has no such field, and GetValue then throws. Static
        /// is included in the flags, so a static field resolves too.
        /// </summary>
        static object Field(Form form, string name) => typeof(MainForm).GetField(name, Private).GetValue(form);
        /// <summary>
        /// Source stays null until the form navigates, so this throws on a form that never
        /// navigated.
        /// </summary>
        static string Shown(Form form) => ((WebView2)Field(form, "webView")).Source.ToString();
        static bool Swaps(Form form) => ((System.Windows.Forms.Timer)Field(form, "swapTimer")).Enabled;

        [Fact]
        public void SwapModeAlternatesTheTwoPages()
        {
            // The fifth argument is what the test ties to swapping: true should enable swapTimer
            // and false leave it off, and both start on the first URL.
            using (var swapping = new MainForm(false, IntPtr.Zero, Trends, Earth, true))
            using (var still = new MainForm(false, IntPtr.Zero, Trends, Earth, false))
            {
                var tick = typeof(MainForm).GetMethod("SwapTimer_Tick", Private);
                Assert.Equal(Trends, Shown(swapping));
                // The handler is called directly instead of waiting for the timer, so no message
                // loop is needed. Each call should flip to the other page.
                tick.Invoke(swapping, new object[] { null, EventArgs.Empty });
                Assert.Equal(Earth, Shown(swapping));
                tick.Invoke(swapping, new object[] { null, EventArgs.Empty });
                Assert.Equal(Trends, Shown(swapping));
                Assert.True(Swaps(swapping));
                Assert.False(Swaps(still));
            }
        }

        [Fact]
        public void MonitorsGetEarthThenTrendsThenSwapping()
        {
            var program = typeof(MainForm).Assembly.GetType("GoogleTrendsScreensaver.Program");
            // The method is static, hence the null target. Its forms are read back from
            // Application.OpenForms, and the expected tuples follow that order, one per monitor.
            program.GetMethod("StartForAllMonitors", Private).Invoke(null, null);
            var forms = Application.OpenForms.Cast<Form>().ToArray();
            try
            {
                Assert.Equal(new[]
                {
                    (new Rectangle(0, 0, 1600, 900), Earth, false),
                    (new Rectangle(0, 0, 1280, 720), Trends, false),
                    (new Rectangle(0, 0, 800, 600), Trends, true),
                }, forms.Select(f => (f.Bounds, Shown(f), Swaps(f))));
            }
            finally
            {
                // Closing in finally keeps these forms out of OpenForms for later tests even when
                // the assertion fails.
                foreach (var form in forms) form.Close();
            }
        }

        static string Xdotool(string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// xdotool prints one window id per line, so the count of non-empty lines is the number of
        /// matching windows.
        /// </summary>
        static int VisibleWindows() => Xdotool("search --onlyvisible --maxdepth 1 --name .*").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;

        // Starts the built .exe (not xunit's shadow copy) as a user does and waits for its first window.
        // Xvfb puts the pointer back in the middle of the screen whenever xdotool exits.
        static Process Start(string args)
        {
            int before = VisibleWindows();
            var p = Process.Start(new ProcessStartInfo("mono", $"\"{new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath}\" {args}") { UseShellExecute = false });
            // Polls up to 150 times at 100 ms, about 15 seconds; the half second after gives the
            // new window time before input arrives.
            for (int i = 0; i < 150 && VisibleWindows() <= before; i++) Thread.Sleep(100);
            Assert.True(VisibleWindows() > before, "no window came up");
            Thread.Sleep(500);
            return p;
        }

        [Fact]
        public void AboutBoxClosesOnOk()
        {
            using (var p = Start("/c"))
            {
                // Return should press the default button of the box that /c opens.
                Xdotool("key Return");
                Assert.True(p.WaitForExit(5000));
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void PreviewIgnoresEscAndMouse()
        {
            using (var p = Start("/p 1234"))
            {
                Xdotool("mousemove 10 10 key Escape mousemove_relative 50 50");
                // Preview under parent handle 1234 must still be running after 2 seconds, so it is
                // killed and waited on.
                Assert.False(p.WaitForExit(2000));
                p.Kill();
                p.WaitForExit();
            }
        }

        [Theory]
        [InlineData("key Escape")]
        [InlineData("mousemove_relative 50 50")]
        public void FullScreenEndsOnEscOrMouseMove(string input)
        {
            // Either input alone must end the /s run with exit code 0 within 5 seconds.
            using (var p = Start("/s"))
            {
                Xdotool(input);
                Assert.True(p.WaitForExit(5000));
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
