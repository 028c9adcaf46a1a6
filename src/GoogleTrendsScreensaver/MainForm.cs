/*
 * Hosts a borderless, top-most WebView2 browser that shows one URL or, with swapping on,
 * alternates between two. Unless it runs as a preview, it closes the whole application on Escape,
 * a click or mouse movement. The constructor stores the settings, styles the window, optionally
 * embeds it in a preview window, wires input handlers and timers, then starts InitializeAsync
 * without awaiting it. InitializeAsync creates the browser core, navigates, starts the timers,
 * attaches the same input handlers to the browser control and installs a thread-wide Escape
 * filter. FormClosed stops and disposes the timers and the browser and removes the filter.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.InteropServices;

namespace GoogleTrendsScreensaver
{
    public class MainForm : Form
    {
        /// <summary>
        /// Imported from user32 so the form can become a child window of the preview host.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        private readonly WebView2 webView;
        private readonly System.Windows.Forms.Timer swapTimer;
        private readonly System.Windows.Forms.Timer mouseExitTimer;
        private readonly string url1;
        private readonly string url2;
        /// <summary>
        /// Counts swap ticks and is never reset; even values select url1 and odd values select
        /// url2.
        /// </summary>
        private int currentIndex = 0;
        private readonly bool previewMode;
        private readonly bool swapEnabled;
        /// <summary>
        /// Point.Empty, which is (0,0), means no position has been recorded yet, so a cursor
        /// sitting exactly at (0,0) also counts as unrecorded.
        /// </summary>
        private Point _mouseLocation = Point.Empty;
        /// <summary>
        /// Captured once after the browser is ready; the 200 ms timer measures total drift from
        /// this point.
        /// </summary>
        private Point mouseLocationOnStart;
        /// <summary>
        /// Assigned only after initialization succeeds, so it stays null on failure; that is why
        /// FormClosed checks it.
        /// </summary>
        private KeyMessageFilter keyMessageFilter;
        private System.ComponentModel.IContainer components;

        public MainForm(bool isPreview, IntPtr previewHandle, string url, string alternateUrl = null, bool swapMode = false)
        {
            previewMode = isPreview;
            // Swapping needs both the request and a non-empty alternate URL; swapMode true with a
            // null alternate gives false, so the swap timer never starts and url1 is always shown.
            swapEnabled = swapMode && !string.IsNullOrEmpty(alternateUrl);
            url1 = url;
            url2 = alternateUrl;

            // Sets an 800x450 client size; the caller sets Bounds after construction to cover a
            // whole screen.
            InitializeComponent();

            // Fullscreen, no border, top-most
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            TopMost = true;
            BackColor = Color.Black;

            if (previewMode)
            {
                // Preview mode - embed in parent
                if (previewHandle != IntPtr.Zero)
                {
                    try
                    {
                        // Reading Handle creates the native window. Size then comes from the
                        // host's client rectangle: Left 0, Right 152, Top 0, Bottom 112 gives a
                        // 152x112 form.
                        SetParent(this.Handle, previewHandle);
                        NativeMethods.RECT rect = new NativeMethods.RECT();
                        NativeMethods.GetClientRect(previewHandle, ref rect);
                        Width = rect.Right - rect.Left;
                        Height = rect.Bottom - rect.Top;
                    }
                    catch (Exception)
                    {
                        // Fallback if parenting fails - just show normally
                        Cursor.Show();
                        // Reached when SetParent or GetClientRect throws; the form stays a normal
                        // visible window with the cursor shown.
                        TopMost = false;
                    }
                }
                else
                {
                    // No preview handle - show normally
                    Cursor.Show();
                    TopMost = false;
                    StartPosition = FormStartPosition.Manual;
                }
            }
            else
            {
                // Full screensaver mode
                Cursor.Hide();
            }

            // The browser control fills the form, so these form-level handlers are attached to it
            // as well in InitializeAsync.
            KeyPreview = true;
            this.KeyDown += MainForm_KeyDown;
            this.MouseMove += MainForm_MouseMove;
            this.MouseClick += MainForm_MouseClick;

            // Initialize WebView2
            webView = new WebView2
            {
                Dock = DockStyle.Fill
            };
            Controls.Add(webView);

            // Timer for swapping between the two URLs
            swapTimer = new System.Windows.Forms.Timer();
            swapTimer.Interval = 30000; // 30 seconds
            swapTimer.Tick += SwapTimer_Tick;

            // Mouse exit monitoring
            mouseExitTimer = new System.Windows.Forms.Timer() { Interval = 200 };
            mouseExitTimer.Tick += MouseExitTimer_Tick;

            FormClosed += MainForm_FormClosed;

            // Not awaited, so the constructor returns while the browser core is still being
            // created; any failure is handled inside InitializeAsync.
            InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Attempt to use the bundled WebView2 runtime if present.
                CoreWebView2Environment env = null;
                // Looks for a WebView2Runtime folder beside the executable. If creating an
                // environment from it fails, env stays null and the default environment is used.
                string runtimeDir = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "WebView2Runtime");
                if (System.IO.Directory.Exists(runtimeDir))
                {
                    try
                    {
                        env = await CoreWebView2Environment.CreateAsync(runtimeDir);
                    }
                    catch
                    {
                        env = null;
                    }
                }

                if (env != null)
                {
                    await webView.EnsureCoreWebView2Async(env);
                }
                else
                {
                    await webView.EnsureCoreWebView2Async();
                }

                // Runs after the core exists, so NavigateToCurrent takes the CoreWebView2.Navigate
                // path.
                NavigateToCurrent();

                if (swapEnabled)
                {
                    swapTimer.Start();
                }

                // Initialize mouse tracking
                mouseLocationOnStart = Cursor.Position;
                // Both reference points start at the current cursor, so movement is measured from
                // where the cursor was once the browser became ready.
                _mouseLocation = Cursor.Position;

                // Attach the event handlers to webView
                webView.KeyDown += MainForm_KeyDown;
                webView.MouseMove += MainForm_MouseMove;
                webView.MouseClick += MainForm_MouseClick;

                // Ensure WebView2 can receive key events
                webView.Focus();

                // Install a message filter to catch posted ESC WM_KEYDOWNs
                keyMessageFilter = new KeyMessageFilter(this);
                // The filter sees every message dispatched on this UI thread before any control
                // does, so Escape is caught whichever window on the thread has focus.
                Application.AddMessageFilter(keyMessageFilter);

                if (!previewMode)
                {
                    // Start mouse exit monitoring
                    mouseExitTimer.Start();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("WebView2 initialization failed: " + ex.Message);
                // Exits the whole application, which also closes forms on other monitors.
                Application.Exit();
            }
        }

        private void NavigateToCurrent()
        {
            // With swapping on and currentIndex 3, 3 % 2 is 1, so url2 is chosen; with swapping
            // off url1 is always used. An empty URL skips navigation.
            string nextUrl = (currentIndex % 2 == 0 || !swapEnabled) ? url1 : url2;
            if (string.IsNullOrEmpty(nextUrl))
                return;
            if (webView.CoreWebView2 != null)
            {
                webView.CoreWebView2.Navigate(nextUrl);
            }
            else
            {
                // Used if the core is not yet created; WebView2 navigates to Source once it
                // initializes.
                webView.Source = new Uri(nextUrl);
            }
        }

        private void SwapTimer_Tick(object sender, EventArgs e)
        {
            currentIndex++;
            NavigateToCurrent();
        }

        /// <summary>
        /// Each cleanup step has its own try block, so one failure does not skip the others.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Attempt to stop timers and dispose WebView on form closed to let the process exit cleanly
            try
            {
                if (swapTimer != null)
                {
                    swapTimer.Stop();
                    swapTimer.Dispose();
                }
            }
            catch { }

            try
            {
                webView?.Dispose();
            }
            catch { }

            try
            {
                if (mouseExitTimer != null)
                {
                    mouseExitTimer.Stop();
                    mouseExitTimer.Dispose();
                }
            }
            catch { }

            // Remove message filter
            try {
                if (keyMessageFilter != null)
                {
                    Application.RemoveMessageFilter(keyMessageFilter);
                }
            } catch { }
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                ExitIfNotPreview();
            }
        }

        private void MainForm_MouseMove(object sender, MouseEventArgs e)
        {
            if (previewMode) return;

            // Uses the screen cursor position rather than e.Location, so events raised by the form
            // and by the browser control are compared in the same coordinates.
            Point currentPos = Cursor.Position;
            
            // Track initial position
            if (_mouseLocation != Point.Empty)
            {
                // Exit if mouse moved significantly
                if (Math.Abs(currentPos.X - _mouseLocation.X) > 5 || 
                    Math.Abs(currentPos.Y - _mouseLocation.Y) > 5)
                {
                    // Preview mode has already returned above, so exiting directly is equivalent
                    // to calling ExitIfNotPreview.
                    Application.Exit();
                }
            }
            
            // Updated on every event, so this check only catches a jump of more than 5 pixels
            // between consecutive events; slow drift in small steps is left to
            // MouseExitTimer_Tick.
            _mouseLocation = currentPos;
        }

        private void MainForm_MouseClick(object sender, MouseEventArgs e)
        {
            ExitIfNotPreview();
        }

        private void MouseExitTimer_Tick(object sender, EventArgs e)
        {
            // Catches cumulative drift: a total of 6 pixels on either axis from the start point
            // exits, even if every individual step was small.
            if (previewMode) return;

            Point currentPos = Cursor.Position;
            
            // Check if mouse has moved away from its starting position
            if (Math.Abs(currentPos.X - mouseLocationOnStart.X) > 5 || 
                Math.Abs(currentPos.Y - mouseLocationOnStart.Y) > 5)
            {
                ExitIfNotPreview();
            }
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // MainForm
            // 
            ClientSize = new Size(800, 450);
            Name = "MainForm";
            ResumeLayout(false);
        }

        // Also used by the message filter
        private void ExitIfNotPreview()
        {
            // In preview mode input never closes the form; it stays open for the preview host.
            if (!previewMode)
            {
                Application.Exit();
            }
        }

        // Message filter to intercept WM_KEYDOWN for ESC directly
        private class KeyMessageFilter : IMessageFilter
        {
            private const int WM_KEYDOWN = 0x0100;
            private readonly MainForm parent;

            public KeyMessageFilter(MainForm parent)
            {
                this.parent = parent;
            }

            /// <summary>
            /// Returns true for every Escape key-down, even in preview mode, so no control ever
            /// receives it; all other messages pass through.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == WM_KEYDOWN)
                {
                    // For WM_KEYDOWN, WParam carries the virtual-key code.
                    int vkCode = (int)m.WParam;
                    if (vkCode == (int)Keys.Escape)
                    {
                        parent.ExitIfNotPreview();
                        return true;
                    }
                }
                return false;
            }
        }

        private static class NativeMethods
        {
            [DllImport("user32.dll")]
            public static extern bool GetClientRect(IntPtr hWnd, ref RECT lpRect);

            /// <summary>
            /// The fields follow the Win32 RECT order (left, top, right, bottom), and struct fields
            /// are laid out sequentially by default, so GetClientRect can fill it directly.
            /// </summary>
            public struct RECT
            {
                public int Left;
                public int Top;
                public int Right;
                public int Bottom;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
