using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GoogleTrendsScreensaver
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
#if NET
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length > 0)
            {
                string arg = args[0].ToLower();
                if (arg.StartsWith("/c") || arg.StartsWith("-c"))
                {
                    MessageBox.Show("GoogleTrendsScreensaver\n© 2025 Sample Research Group (http://research.example)", "GoogleTrendsScreensaver", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                else if (arg.StartsWith("/p") || arg.StartsWith("-p"))
                {
                    if (args.Length > 1)
                    {
                        if (int.TryParse(args[1], out int previewHandleValue))
                        {
                            Application.Run(new MainForm(true, new IntPtr(previewHandleValue), "https://trends.google.com/tv/?rows=5&cols=5&geo=US", "https://trends.google.com/tv/earth?rows=5&cols=5", false));
                            return;
                        }
                    }
                }
                else if (arg.StartsWith("/s") || arg.StartsWith("-s"))
                {
                    // Full screensaver mode - handle multiple monitors
                    Application.Run(StartForAllMonitors());
                    return;
                }
            }
            
            // Default to full-screensaver mode if no args or unrecognized args
            Application.Run(StartForAllMonitors());
        }

        private static ScreensaverContext StartForAllMonitors()
        {            
            var screens = Screen.AllScreens;
            var context = new ScreensaverContext();

            if (screens.Length == 1)
            {
                // Single monitor: Swap between the two URLs
                var mainForm = new MainForm(false, IntPtr.Zero, 
                    "https://trends.google.com/tv/?rows=5&cols=5&geo=US",
                    "https://trends.google.com/tv/earth?rows=5&cols=5", true);
                mainForm.Bounds = screens[0].Bounds;
                context.AddForm(mainForm);
            }
            else if (screens.Length == 2)
            {
                // Two monitors: One for each URL
                var sorted = screens.OrderByDescending(s => s.Bounds.Width * s.Bounds.Height).ToArray();
                var primary = sorted[0];
                var secondary = sorted[1];

                // First monitor gets Earth view
                var form1 = new MainForm(false, IntPtr.Zero, "https://trends.google.com/tv/earth?rows=5&cols=5");
                form1.Bounds = primary.Bounds;
                context.AddForm(form1);

                // Second monitor gets Trends view
                var form2 = new MainForm(false, IntPtr.Zero, 
                    "https://trends.google.com/tv/?rows=5&cols=5&geo=US");
                form2.Bounds = secondary.Bounds;
                context.AddForm(form2);
            }
            else
            {
                // More than 2 monitors
                var sorted = screens.OrderByDescending(s => s.Bounds.Width * s.Bounds.Height).ToArray();
                var primary = sorted[0];
                var secondary = sorted[1];
                
                // First monitor gets Earth view
                var form1 = new MainForm(false, IntPtr.Zero, 
                    "https://trends.google.com/tv/earth?rows=5&cols=5");
                form1.Bounds = primary.Bounds;
                context.AddForm(form1);

                // Second monitor gets Trends view
                var form2 = new MainForm(false, IntPtr.Zero, 
                    "https://trends.google.com/tv/?rows=5&cols=5&geo=US");
                form2.Bounds = secondary.Bounds;
                context.AddForm(form2);

                // All remaining monitors get swapping content
                for (int i = 2; i < sorted.Length; i++)
                {
                    var form = new MainForm(false, IntPtr.Zero, 
                        "https://trends.google.com/tv/?rows=5&cols=5&geo=US",
                        "https://trends.google.com/tv/earth?rows=5&cols=5", true);
                    form.Bounds = sorted[i].Bounds;
                    context.AddForm(form);
                }
            }

            return context;
        }
        
        private class ScreensaverContext : ApplicationContext
        {
            private int openForms = 0;

            public void AddForm(Form f)
            {
                openForms++;
                f.FormClosed += (s, e) => 
                {
                    openForms--;
                    if (openForms <= 0) ExitThread();
                };
                f.Show();
            }
        }
    }
}
