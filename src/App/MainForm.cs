/*
 * Hosts the page at a given URL in a WebView2 control that fills a maximized window. Load builds
 * the WebView2 environment and control; if any step throws, the window shrinks to a small notice
 * and opens the URL in the default browser. Navigations and new windows stay in the app only when
 * they match the start URL's scheme, port and host (or one alternative host): matching new windows
 * open in child popups sharing the same environment, and others go to the external browser. F11,
 * the page's full-screen elements and one web message toggle a borderless full-screen mode that is
 * saved to settings. A crashed browser process relaunches the executable, a crashed renderer
 * offers a reload, and closing first asks the page through script.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace App
{
    sealed class MainForm : Form
    {
        /// <summary>
        /// When _browser is true, no WebView2 is ever created and the form stays empty.
        /// </summary>
        readonly string _url; readonly bool _browser; readonly SessionHub _hub; readonly AppSettings _settings;
        /// <summary>
        /// _allowClose lets HandleFormClosing pass a close straight through, and _gpuCrashes only
        /// feeds the crash log.
        /// </summary>
        WebView2? _web; CoreWebView2Environment? _env; bool _allowClose; int _gpuCrashes;
        /// <summary>
        /// Restore target for leaving full screen; it defaults to Maximized.
        /// </summary>
        FormWindowState _beforeFullscreen = FormWindowState.Maximized;
        public MainForm(string url, bool browser, SessionHub hub, AppSettings settings)
        {
            _url = url; _browser = browser; _hub = hub; _settings = settings;
            Text = Resources.Messages.dO();
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Color.FromArgb(0xEE, 0xF1, 0xF5);
            // Example: with a 1920x1040 work area the window is min(1680,1880)=1680 by
            // min(1000,1000)=1000, placed 120 right of and 20 below the work area's corner, which
            // is the size a later restore from maximized returns to.
            var workArea = Screen.FromPoint(Cursor.Position)?.WorkingArea ?? new Rectangle(0, 0, 1600, 900);
            StartPosition = FormStartPosition.Manual;
            Size = new Size(Math.Min(1680, workArea.Width - 40), Math.Min(1000, workArea.Height - 40));
            Location = new Point(workArea.Left + (workArea.Width - Width) / 2, workArea.Top + (workArea.Height - Height) / 2);
            MinimumSize = new Size(1024, 640);
            WindowState = FormWindowState.Maximized;
            Load += HandleLoad;
            FormClosing += HandleFormClosing;
        }
        /// <summary>
        /// Full screen is inferred only from the missing border, so any borderless state counts as
        /// full screen.
        /// </summary>
        bool IsFullscreen => FormBorderStyle == FormBorderStyle.None;
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true consumes F11 so the page never sees it; before the control exists the
            // key falls through.
            if (keyData == Keys.F11 && _web != null) { SetFullscreen(!IsFullscreen); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        void SetFullscreen(bool on)
        {
            // Bailing out on no change keeps _beforeFullscreen from being overwritten with
            // Maximized on a repeated request.
            if (on == IsFullscreen) return;
            if (_settings != null) { _settings.Fullscreen = on; _settings.Save(); }
            if (on)
            {
                // Dropping to Normal before removing the border means the final maximize happens
                // on a borderless window, so it is sized as one.
                _beforeFullscreen = WindowState;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Normal;
                // A minimized window is never restored as minimized; it comes back maximized.
                WindowState = _beforeFullscreen == FormWindowState.Minimized ? FormWindowState.Maximized : _beforeFullscreen;
            }
        }
        void OnProcessFailed(object? _, CoreWebView2ProcessFailedEventArgs e)
        {
            // GPU process exits are only counted and logged; recovery below covers just the
            // browser and render processes.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.GpuProcessExited) _gpuCrashes++;
            Logger.Append(Resources.Messages.eS(), Resources.Messages.es() + e.ProcessFailedKind + Resources.Messages.eT() + e.Reason + Resources.Messages.et() + e.ExitCode
                + Resources.Messages.cG() + e.ProcessDescription + (_gpuCrashes > 0 ? Resources.Messages.eU() + _gpuCrashes : Resources.Messages.aF()));
            // Crashes during a deliberate close or after disposal are logged but not acted on.
            if (IsDisposed || _allowClose) return;
            switch (e.ProcessFailedKind)
            {
                // BeginInvoke queues the dialog on the UI thread, so it runs after this event
                // handler has returned.
                case CoreWebView2ProcessFailedKind.BrowserProcessExited: BeginInvoke(new Action(RestartAfterCrash)); break;
                case CoreWebView2ProcessFailedKind.RenderProcessExited: BeginInvoke(new Action(OfferReload)); break;
            }
        }
        /// <summary>
        /// Rebuilds the command line from Program.StartArgs, starts a new copy of the executable
        /// and closes this window; if the start fails, an error box is shown and this window stays
        /// open.
        /// </summary>
        public void Relaunch()
        {
            var args = new List<string>();
            var startArgs = Program.StartArgs;
            for (int i = 0; i < startArgs.Length; i++)
            {
                // Skips the matching argument and the one after it, so [a, M, 5, b] with M
                // matching becomes [a, b] before the file check.
                if (startArgs[i].Equals(Resources.Messages.eN(), StringComparison.OrdinalIgnoreCase)) { i++; continue; }
                // Arguments naming an existing file are dropped unless they start with the given
                // prefix.
                if (startArgs[i].StartsWith(Resources.Messages.eu()) || !File.Exists(startArgs[i])) args.Add(startArgs[i]);
            }
            args.Add(Resources.Messages.eV());
            // The current process ID is appended after the added argument, so the new instance
            // receives it.
            args.Add(Environment.ProcessId.ToString());
            Logger.Append(Resources.Messages.ev(), Resources.Messages.eW() + string.Join(Resources.Messages.X(), args));
            try
            {
                // ArgumentList quotes each argument separately, so values containing spaces
                // survive intact.
                var psi = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath ?? Application.ExecutablePath) { UseShellExecute = false };
                foreach (string x in args) psi.ArgumentList.Add(x);
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception e) { MessageBox.Show(this, Localizer.Pick(Resources.Messages.ew(), Resources.Messages.eX()) + e.Message, Resources.Messages.dO(), MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            CloseWindow();
        }
        public async Task ClearBrowsingDataAsync()
        {
            // Does nothing until the control is initialized; only cache storage and the disk cache
            // are cleared.
            if (_web?.CoreWebView2 == null) return;
            await _web.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.CacheStorage
                | CoreWebView2BrowsingDataKinds.DiskCache);
        }
        /// <summary>
        /// Replaces the page with a 460x190 notice and opens the URL in the external browser
        /// immediately; the button repeats that.
        /// </summary>
        void ShowFallback()
        {
            Size = new Size(460, 190);
            MinimumSize = Size;
            WindowState = FormWindowState.Normal;
            CenterToScreen();
            Text = Resources.Messages.ex();
            var label = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(0x18, 0x21, 0x2B),
                Font = new Font(Resources.Messages.eY(), 10f),
                Padding = new Padding(16),
                Text = Localizer.Pick(Resources.Messages.ey(), Resources.Messages.eZ())
            };
            var openButton = new Button
            {
                Text = Localizer.Pick(Resources.Messages.ez(), Resources.Messages.FA()),
                Dock = DockStyle.Bottom,
                Height = 36,
                ForeColor = Color.FromArgb(0x18, 0x21, 0x2B),
                FlatStyle = FlatStyle.Flat
            };
            openButton.Click += OnOpenInBrowserClick;
            // The label is added before the button so the bottom-docked button takes its strip
            // first and the label fills what remains.
            Controls.Add(label);
            Controls.Add(openButton);
            OpenInBrowser();
        }
        bool IsOwnUri(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var target)
                || !Uri.TryCreate(_url, UriKind.Absolute, out var self)) return false;
            return target.Scheme == self.Scheme && target.Port == self.Port
                && (target.Host == self.Host || target.Host == Resources.Messages.Fa());
        }
        /// <summary>
        /// The popup is shown before its control initializes, and it reuses _env, so it shares the
        /// main view's user data folder. Own-origin new windows inside it recurse into further
        /// popups, and any setup failure just closes the popup.
        /// </summary>
        async void OpenPopup(string uri)
        {
            // Example: a 1680x1000 main window gives a 1200x900 popup, and a 1024x640 one gives
            // 944x560.
            var popup = new Form { Text = Resources.Messages.dO(), Icon = Icon, Size = new Size(Math.Min(1200, Width - 80), Math.Min(900, Height - 80)),
                StartPosition = FormStartPosition.CenterParent, BackColor = BackColor };
            var web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
            popup.Controls.Add(web);
            popup.Show(this);
            try
            {
                await web.EnsureCoreWebView2Async(_env);
                var settings = web.CoreWebView2.Settings;
                settings.AreDevToolsEnabled = false;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;
                settings.IsStatusBarEnabled = false;
                web.CoreWebView2.DocumentTitleChanged += (_, _) => popup.Text = web.CoreWebView2.DocumentTitle;
                web.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; if (IsOwnUri(e.Uri)) OpenPopup(e.Uri); else OpenExternal(e.Uri); };
                web.CoreWebView2.NavigationStarting += (_, e) => { if (!IsOwnUri(e.Uri)) { e.Cancel = true; OpenExternal(e.Uri); } };
                web.CoreWebView2.Navigate(uri);
            }
            catch { popup.Close(); }
        }
        static void OpenExternal(string uri)
        {
            // Only absolute http or https URIs reach the shell; everything else is dropped
            // silently.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)
                || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        }
        void OpenInBrowser()
        {
            // The shell opens the configured URL as is; any failure is swallowed.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_url) { UseShellExecute = true }); }
            catch { }
        }
        /// <summary>
        /// The flag must be set before Close so HandleFormClosing does not cancel this close.
        /// </summary>
        public void CloseWindow() { _allowClose = true; Close(); }
        async void HandleFormClosing(object? _, FormClosingEventArgs e)
        {
            if (_allowClose || _web?.CoreWebView2 == null) return;
            // The close is cancelled before the first await, because the event has finished by the
            // time the script returns; a real close later comes through CloseWindow.
            e.Cancel = true;
            string scriptResult;
            // A script error is mapped to a fixed value that is then compared like a normal
            // result.
            try { scriptResult = await _web.CoreWebView2.ExecuteScriptAsync(Resources.Messages.uT()); }
            catch { scriptResult = Resources.Messages.DX(); }
            // Any result other than the expected value closes the window without asking.
            if (scriptResult != Resources.Messages.DH())
            {
                CloseWindow();
                return;
            }
            var answer = MessageBox.Show(this, Localizer.Pick(Resources.Messages.ut(), Resources.Messages.uU()), Resources.Messages.dO(),
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return;
            if (answer == DialogResult.No) { CloseWindow(); return; }
            // Yes runs a second script and leaves the window open unless that script throws.
            try { await _web.CoreWebView2.ExecuteScriptAsync(Resources.Messages.uu()); } catch { CloseWindow(); }
        }
        async void HandleLoad(object? _, EventArgs __) => await InitializeWebViewAsync();
        async Task InitializeWebViewAsync()
        {
            // In browser mode no environment or control is created.
            if (_browser) return;
            try
            {
                // The flag lets media autoplay without a user gesture.
                var opts = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
                // A null browser folder means the installed WebView2 runtime is used, with user
                // data kept under the app's base directory.
                _env = await CoreWebView2Environment.CreateAsync(null,
                    System.IO.Path.Combine(AppContext.BaseDirectory, Resources.Messages.uW()), opts);
                var web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
                // _web is set before initialization completes, so other members test
                // _web?.CoreWebView2 to tell whether it is ready.
                _web = web;
                Controls.Add(web);
                await web.EnsureCoreWebView2Async(_env);
                var settings = web.CoreWebView2.Settings;
                settings.AreDevToolsEnabled = false;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;
                settings.IsStatusBarEnabled = false;
                web.CoreWebView2.DocumentTitleChanged += OnTitleChanged;
                web.CoreWebView2.ContainsFullScreenElementChanged += OnFullScreenElementChanged;
                web.CoreWebView2.ProcessFailed += OnProcessFailed;
                web.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                web.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                web.CoreWebView2.NavigationStarting += OnNavigationStarting;
                web.CoreWebView2.Navigate(_url);
                // The zoom comes from settings, clamped by AppSettings.ClampZoom, and is applied
                // after navigation starts.
                ApplyZoom(AppSettings.ClampZoom(_settings.UiZoom));
            }
            catch
            {
                // Any failure during setup, including a missing runtime, ends in the fallback
                // notice.
                ShowFallback();
            }
        }
        void ApplyZoom(double value)
        {
            if (IsDisposed) return;
            // The zoom is set later on the UI thread through BeginInvoke and assumes _web was
            // assigned.
            BeginInvoke(new Action(() => _web!.ZoomFactor = value));
        }
        void OnTitleChanged(object? _, object? __) => Text = _web!.CoreWebView2.DocumentTitle;
        /// <summary>
        /// The window follows the page: entering element full screen goes borderless, and leaving
        /// it restores the frame.
        /// </summary>
        void OnFullScreenElementChanged(object? _, object? __) => SetFullscreen(_web!.CoreWebView2.ContainsFullScreenElement);
        void OnWebMessageReceived(object? _, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string? message = null;
            // This throws for non-string messages, which leaves message null and ignored.
            try { message = e.TryGetWebMessageAsString(); } catch { }
            // Only a string message equal to this value toggles full screen; every other message
            // is ignored.
            if (message == Resources.Messages.FB()) SetFullscreen(!IsFullscreen);
        }
        void OnNewWindowRequested(object? _, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled stops WebView2 from opening its own window.
            e.Handled = true;
            if (IsOwnUri(e.Uri)) OpenPopup(e.Uri);
            else OpenExternal(e.Uri);
        }
        void OnNavigationStarting(object? _, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!IsOwnUri(e.Uri)) { e.Cancel = true; OpenExternal(e.Uri); }
        }
        void OfferReload()
        {
            if (MessageBox.Show(this, Localizer.Pick(Resources.Messages.Fb(), Resources.Messages.FC()), Resources.Messages.dO(),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // If reload throws, the whole app is relaunched instead.
                try { _web!.CoreWebView2.Reload(); }
                catch { Relaunch(); }
            }
        }
        void RestartAfterCrash()
        {
            // The warning is modal; the relaunch follows once it is dismissed.
            MessageBox.Show(this, Localizer.Pick(Resources.Messages.Fc(), Resources.Messages.FD()), Resources.Messages.dO(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Relaunch();
        }
        void OnOpenInBrowserClick(object? sender, EventArgs e) => OpenInBrowser();
    }
}
