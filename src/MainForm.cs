/*
 * Hosts a tabbed browser window where each tab is a WebView2 control, and all tabs share one
 * CoreWebView2Environment that is created when the form loads. OnLoad builds that environment and
 * the first tab, clears any earlier session, then navigates to the start address. Later tabs come
 * from Ctrl+T or from pages that open target=_blank links. _tabs and _current are the shared
 * state: SelectTab keeps only the current view visible, CloseTab refuses to remove the last tab,
 * and each change repaints the strip. Closing asks for confirmation, then hides the form, logs the
 * session out on the server and deletes cookies before the real close.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SmartCentral.Desktop
{
    /// <summary>
    /// Fenêtre Chrome-like : barre d'onglets WinForms peinte + zones WebView2,
    /// raccourcis standard (Ctrl+T/W/Tab, Ctrl+PgPréc/PgSuiv), plafond d'onglets.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// CreateTabAsync checks this cap. At the cap, user requests get a message, and page-opened
        /// windows are marked handled so nothing opens.
        /// </summary>
        private const int MaxTabs = 15;
        private const string AppTitle = "SMART CENTRAL";

        private readonly Uri _startUri;
        /// <summary>
        /// User data folder shared by every tab. Its parent folder, SmartCentral under local
        /// application data, also holds navigation.log.
        /// </summary>
        private readonly string _dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SmartCentral", "WebView2");
        /// <summary>
        /// Tab order for SelectRelative cycling and for choosing a neighbour in CloseTab.
        /// </summary>
        private readonly List<BrowserTab> _tabs = new List<BrowserTab>();
        private readonly TabStrip _strip;
        private readonly Panel _content = new Panel();
        /// <summary>
        /// Created once in OnLoad and passed to every EnsureCoreWebView2Async. All tabs therefore
        /// share one profile and cookie store, which is why LogoutAsync can work through any tab's
        /// core.
        /// </summary>
        private CoreWebView2Environment _env;
        /// <summary>
        /// Null until the first SelectTab, and only SelectTab assigns it.
        /// </summary>
        private BrowserTab _current;

        private FormWindowState _stateBeforeFullscreen;
        private bool _fullscreen;

        public MainForm(Uri startUri, Screen screen)
        {
            _startUri = startUri;
            Text = AppTitle;
            Size = new Size(1400, 900);
            StartPosition = FormStartPosition.CenterScreen;
            // Fenêtre maximisée (pas d'auto-plein-écran des pages externes) :
            // la barre des tâches reste visible, comme dans un navigateur normal.
            // Sur l'écran choisi, centrée dans sa zone de travail
            if (screen != null)
            {
                // Example: a 1280x720 working area clamps the size to 1280x720 and places the
                // window at the area's top-left corner; a larger area centers a 1400x900 window.
                var wa = screen.WorkingArea;
                StartPosition = FormStartPosition.Manual;
                Size = new Size(Math.Min(1400, wa.Width), Math.Min(900, wa.Height));
                Location = new Point(
                    wa.Left + (wa.Width - Width) / 2,
                    wa.Top + (wa.Height - Height) / 2);
            }
            // Maximizing is applied after the manual bounds, so those bounds become the restored
            // size when the window is un-maximized.
            WindowState = FormWindowState.Maximized;
            KeyPreview = true;
            // If extraction fails, the empty catch keeps the default form icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _strip = new TabStrip(this) { Dock = DockStyle.Top };
            _content.Dock = DockStyle.Fill;
            // The fill panel is added first, so the top-docked strip takes its band and the panel
            // fills only what remains.
            Controls.Add(_content);
            Controls.Add(_strip);

            Load += OnLoad;
        }

        internal IList<BrowserTab> Tabs { get { return _tabs; } }
        internal BrowserTab Current { get { return _current; } }

        /// <summary>
        /// Only a missing runtime is caught here. first cannot be null, because the tab list is
        /// empty when it is created.
        /// </summary>
        private async void OnLoad(object sender, EventArgs e)
        {
            BrowserTab first;
            try
            {
                _env = await CoreWebView2Environment.CreateAsync(null, _dataDir);
                first = await CreateTabAsync();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                MessageBox.Show(this,
                    "Le runtime Microsoft Edge WebView2 n'est pas installé.\n" +
                    "Téléchargez-le sur https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                    AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            // Cookies are cleared before the first navigation, so the start page never reuses a
            // session left over from an earlier run.
            await LogoutAsync();            // session fraîche le temps de l'usage
            first.View.Source = _startUri;
        }

        private async Task<BrowserTab> CreateTabAsync()
        {
            if (_tabs.Count >= MaxTabs)
            {
                MessageBox.Show(this, "Maximum " + MaxTabs + " onglets. Fermez-en un pour en ouvrir un autre.",
                    AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            // The tab is listed and selected before its core exists. Shortcuts and AnyCore must
            // therefore tolerate a null CoreWebView2 until initialization finishes.
            var tab = new BrowserTab();
            tab.View = new WebView2 { Dock = DockStyle.Fill, Visible = false };
            _content.Controls.Add(tab.View);
            _tabs.Add(tab);
            SelectTab(tab);
            var _ = tab.View.Handle; // crée la fenêtre du contrôle
            await tab.View.EnsureCoreWebView2Async(_env);
            // Wiring waits for initialization because CoreWebView2 is null until
            // EnsureCoreWebView2Async completes.
            WireTab(tab);
            return tab;
        }

        internal async void NewTab()
        {
            var tab = await CreateTabAsync();
            // A null result means the cap was reached and the message has already been shown.
            if (tab != null)
                tab.View.Source = _startUri;
        }

        internal void SelectTab(BrowserTab tab)
        {
            // Ignores tabs already removed, such as a tab closed before a queued selection runs.
            if (tab == null || !_tabs.Contains(tab)) return;
            if (_current != null && !ReferenceEquals(_current, tab))
                _current.View.Visible = false;
            _current = tab;
            tab.View.Visible = true;
            // Focus clavier vers le contrôle WebView2 (sinon les flèches/Entrée
            // passent par le comportement natif du strip, pas par la page)
            tab.View.Focus();
            // Le focus peut être repris *après* notre Focus immédiat :
            // on re-force au prochain tour de boucle pour que les flèches
            // reviennent à la page
            if (IsHandleCreated)
                BeginInvoke(new Action(() => { if (ReferenceEquals(_current, tab) && !tab.View.IsDisposed) tab.View.Focus(); }));
            // Each selection refreshes the window title and the strip together, so both track
            // _current.
            UpdateWindowTitle();
            _strip.Invalidate();
        }

        internal void CloseTab(BrowserTab tab)
        {
            int idx = _tabs.IndexOf(tab);
            // Example: with tabs [A,B,C] and C current, closing C leaves [A,B], and Math.Min(2,1)
            // selects B. Closing A while it is current selects the new index 0, which is B.
            if (idx < 0 || _tabs.Count <= 1) return; // jamais 0 onglet
            _tabs.RemoveAt(idx);
            if (ReferenceEquals(tab, _current))
                SelectTab(_tabs[Math.Min(idx, _tabs.Count - 1)]);
            // The view is detached and disposed only after another tab is selected, so a visible
            // view remains when this one goes away.
            _content.Controls.Remove(tab.View);
            tab.View.Dispose();
            _strip.Invalidate();
        }

        private void SelectRelative(int delta)
        {
            if (_tabs.Count < 2 || _current == null) return;
            // Adding Count keeps the index non-negative. Example: with 5 tabs, current index 0 and
            // delta -1, (0-1+5)%5 = 4, which wraps to the last tab.
            int i = (_tabs.IndexOf(_current) + delta + _tabs.Count) % _tabs.Count;
            SelectTab(_tabs[i]);
        }

        private void UpdateWindowTitle()
        {
            // Shows the page title only when it differs from the "Nouvel onglet" placeholder;
            // otherwise the app name is shown.
            Text = (_current == null || _current.Title == "Nouvel onglet") ? AppTitle : _current.Title;
        }

        private void WireTab(BrowserTab tab)
        {
            var core = tab.View.CoreWebView2;
            // Hides the URL status bubble that WebView2 draws over the page.
            core.Settings.IsStatusBarEnabled = false;

            // Shortcuts while focus is inside the WebView2 (otherwise the form
            // never sees them). Handled=true stops CoreWebView2 from reacting too.
            tab.View.KeyDown += (s, e) => { if (HandleShortcut(e.KeyData)) e.Handled = true; };
            core.DocumentTitleChanged += (s, e) =>
            {
                // Pages with no title fall back to the app name, so a tab never shows an empty
                // title.
                tab.Title = string.IsNullOrEmpty(core.DocumentTitle) ? AppTitle : core.DocumentTitle;
                if (ReferenceEquals(tab, _current)) UpdateWindowTitle();
                _strip.Invalidate();
            };
            // Loading spans NavigationStarting to NavigationCompleted. The strip repaints on both
            // events to reflect it.
            core.NavigationStarting += (s, e) => { tab.Loading = true; _strip.Invalidate(); };
            core.NavigationCompleted += (s, e) =>
            {
                tab.Loading = false;
                _strip.Invalidate();
                OnNavigationCompleted(tab, e);
            };
            core.NewWindowRequested += (s, e) => OnNewWindowRequested(e);
            // A page asking to close its window closes its tab, unless it is the last tab, which
            // CloseTab keeps.
            core.WindowCloseRequested += (s, e) => CloseTab(tab);
            core.ContainsFullScreenElementChanged += (s, e) =>
            {
                // Only the current tab controls fullscreen. A background tab entering fullscreen
                // changes nothing.
                if (ReferenceEquals(tab, _current))
                    SetFullscreen(core.ContainsFullScreenElement);
            };
        }

        private async void OnNewWindowRequested(CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Liens externes → navigateur système, l'app reste ouverte
            Uri u;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) &&
                (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) &&
                !string.Equals(u.Host, _startUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                e.Handled = true;
                try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
                // Mono 6.8 (Linux) ne passe pas l'adresse à xdg-open : on l'appelle nous-mêmes.
                catch (Win32Exception) { Process.Start("xdg-open", u.AbsoluteUri); }
                return;
            }
            // Requests carrying size or position are not handled, so WebView2 opens its own window
            // for them.
            if (e.WindowFeatures.HasSize || e.WindowFeatures.HasPosition)
                return; // pop-up réel de la page → fenêtre nouvelle gérée par WebView2
            // target=_blank → onglet dédié
            var deferral = e.GetDeferral();
            try
            {
                var tab = await CreateTabAsync();
                // Assigning the new tab's core makes the requested page load in that tab, with its
                // opener relationship kept.
                if (tab != null) e.NewWindow = tab.View.CoreWebView2;
                else e.Handled = true; // plafond atteint
            }
            finally { deferral.Complete(); }
        }

        private void OnNavigationCompleted(BrowserTab tab, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Successful navigations are neither logged nor replaced.
            if (e.IsSuccess) return;
            var core = tab.View.CoreWebView2;
            try
            {
                // Appends one line per failed navigation, with timestamp, address, WebView2 error
                // status and HTTP code. Any I/O failure is swallowed, so logging never blocks the
                // error page.
                string log = Path.Combine(Path.GetDirectoryName(_dataDir), "navigation.log");
                File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " +
                    core.Source + " err=" + e.WebErrorStatus + " http=" + e.HttpStatusCode +
                    Environment.NewLine);
            }
            catch { }
            // Pages d'erreur pour un serveur injoignable / DNS
            switch (e.WebErrorStatus)
            {
                // Only these connection-level statuses get the replacement page. Other failures
                // leave the tab as WebView2 left it.
                case CoreWebView2WebErrorStatus.ServerUnreachable:
                case CoreWebView2WebErrorStatus.Timeout:
                case CoreWebView2WebErrorStatus.ConnectionAborted:
                case CoreWebView2WebErrorStatus.ConnectionReset:
                case CoreWebView2WebErrorStatus.Disconnected:
                case CoreWebView2WebErrorStatus.CannotConnect:
                case CoreWebView2WebErrorStatus.HostNameNotResolved:
                    tab.RetryUri = core.Source; // l'URL raté → F5 y revient
                    // The page names the start address, not the failed one. HtmlEncode keeps that
                    // address from being read as markup.
                    string page =
                        "<html><head><title>Serveur injoignable</title></head>" +
                        "<body style=\"font-family:Segoe UI,sans-serif;padding:40px;color:#333\">" +
                        "<h2>Impossible de joindre " + WebUtility.HtmlEncode(_startUri.AbsoluteUri) + "</h2>" +
                        "<p>Vérifiez que WAMP (Apache) est démarré, puis appuyez sur <b>F5</b>.</p>" +
                        "<p style=\"color:#888\">Erreur : " + e.WebErrorStatus + "</p></body></html>";
                    core.NavigateToString(page);
                    break;
            }
        }

        // Confirmation style Chrome + effacement session avant fermeture
        protected override async void OnFormClosing(FormClosingEventArgs e)
        {
            // First pass: confirmation is skipped for system shutdown and Task Manager closes.
            // Declining the dialog cancels the close.
            if (!_closing && e.CloseReason != CloseReason.WindowsShutDown
                && e.CloseReason != CloseReason.TaskManagerClosing
                && !ConfirmQuit())
            {
                e.Cancel = true;
                return;
            }
            // Second pass, after the logout, or when no tab has a core: the base closes normally.
            if (_closing || AnyCore() == null) { base.OnFormClosing(e); return; }

            // The close is cancelled so the logout can be awaited. The later Close call re-enters
            // this method with _closing set, skipping both the dialog and the logout.
            e.Cancel = true; // logout async puis Close réel
            _closing = true;
            Hide();
            await LogoutAsync();
            Close();
        }

        private bool ConfirmQuit()
        {
            // Bannière centrée, style Chrome. La fenêtre peut être minimisée
            // ou masquée : on garde un repère (l'écran de la fenêtre), un
            // voile propriétaire et la boîte modale propriétaire de la
            // FENÊTRE quand le voile n'est pas affiché (sinon le ShowDialog
            // renvoie tout de suite sans rien afficher).
            Rectangle area = WindowState == FormWindowState.Minimized
                ? Screen.FromControl(this).WorkingArea
                : RectangleToScreen(ClientRectangle);
            // The area is the client rectangle on screen, or the working area of the window's
            // screen when minimized, so the dialog still gets a place to center on.
            using (Form backdrop = new Form())
            using (QuitDialog dlg = new QuitDialog())
            {
                backdrop.FormBorderStyle = FormBorderStyle.None;
                backdrop.ShowInTaskbar = false;
                backdrop.StartPosition = FormStartPosition.Manual;
                backdrop.BackColor = Color.Black;
                backdrop.Opacity = 0.45;
                backdrop.Bounds = area;
                // The dimming backdrop is shown only over a visible, non-minimized window.
                if (Visible && WindowState != FormWindowState.Minimized)
                    backdrop.Show(this);
                dlg.Location = new Point(
                    area.Left + (area.Width - dlg.Width) / 2,
                    area.Top + (area.Height - dlg.Height) / 2);
                // Only a Yes result counts as quitting. Any other result, including closing the
                // dialog, keeps the window open.
                bool quit = dlg.ShowDialog(backdrop.Visible ? backdrop : this) == DialogResult.Yes;
                backdrop.Close();
                return quit;
            }
        }

        /// <summary>
        /// Returns the first initialized core found. Since all tabs share one environment, any of
        /// them reaches the same cookie store.
        /// </summary>
        private CoreWebView2 AnyCore()
        {
            foreach (var t in _tabs)
                if (t.View.CoreWebView2 != null) return t.View.CoreWebView2;
            return null;
        }

        private async Task LogoutAsync()
        {
            var core = AnyCore();
            if (core == null) return;
            try
            {
                // Only cookies that apply to the start URI are forwarded with the logout request.
                var cookies = await core.CookieManager.GetCookiesAsync(_startUri.AbsoluteUri);
                if (cookies.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (var c in cookies)
                    {
                        if (sb.Length > 0) sb.Append("; ");
                        // Builds a Cookie header. Example: cookies a=1 and b=2 give "a=1; b=2".
                        sb.Append(c.Name).Append('=').Append(c.Value);
                    }
                    // Session invalidée côté serveur AVANT la fermeture
                    // (fenêtre bornée à 5 s, tout échec retombe dans le
                    // finally → suppression locale)
                    var req = (HttpWebRequest)WebRequest.Create(new Uri(_startUri, "logout"));
                    req.Method = "GET";
                    // With redirects off, a redirect reply from the server counts as completion
                    // and is not followed.
                    req.AllowAutoRedirect = false;
                    req.Timeout = 5000;
                    req.Headers[HttpRequestHeader.Cookie] = sb.ToString();
                    var reqTask = req.GetResponseAsync();
                    // HttpWebRequest.Timeout governs synchronous calls, so this race against a
                    // 5-second delay bounds the asynchronous wait. If the delay wins, Abort
                    // cancels the request.
                    if (await Task.WhenAny(reqTask, Task.Delay(5000)) == reqTask)
                    {
                        // The response is disposed right away and its content is not read.
                        using (await reqTask) { }
                    }
                    else
                    {
                        req.Abort();
                    }
                }
            }
            catch { }
            finally
            {
                // Runs whether the request succeeded, failed or timed out. It removes every cookie
                // in the shared profile, not only those of the start host.
                core.CookieManager.DeleteAllCookies();
            }
        }

        // --- keyboard shortcuts (main window shortcuts also fire while a
        //     WebView2 child has focus, where the form never sees them) ---

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true stops the base handling, so a shortcut is not processed twice.
            return HandleShortcut(keyData) || base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Called both from ProcessCmdKey and from each view's KeyDown. It returns false while the
        /// current tab's core is not ready, so keys fall through to default handling.
        /// </summary>
        private bool HandleShortcut(Keys keyData)
        {
            var tab = _current;
            var core = tab == null ? null : tab.View.CoreWebView2;
            if (core == null) return false;
            switch (keyData)
            {
                case Keys.Control | Keys.T:
                    NewTab();
                    return true;
                case Keys.Control | Keys.W:
                case Keys.Control | Keys.F4:
                    // The key is consumed even when CloseTab declines to remove the last tab.
                    CloseTab(tab);
                    return true;
                case Keys.Control | Keys.Tab:
                    SelectRelative(1);
                    return true;
                case Keys.Control | Keys.Shift | Keys.Tab:
                    SelectRelative(-1);
                    return true;
                case Keys.Control | Keys.PageDown:
                    SelectRelative(1);
                    return true;
                case Keys.Control | Keys.PageUp:
                    SelectRelative(-1);
                    return true;
                case Keys.F5:
                    // Page d'erreur affichée → rejouer l'URL d'origine (sinon
                    // Reload ne ferait que recharger la page d'erreur)
                    if (tab.RetryUri != null && (core.Source.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                        || core.Source == "about:blank"))
                        core.Navigate(tab.RetryUri);
                    else
                        core.Reload();
                    return true;
                case Keys.F11:
                    // F11 toggles the same state that page fullscreen requests use.
                    SetFullscreen(!_fullscreen);
                    return true;
                case Keys.F12:
                    // Diagnostic : console JS ouverte sur l'onglet actif
                    core.OpenDevToolsWindow();
                    return true;
                case Keys.Alt | Keys.Home:
                    // Setting Source performs a full navigation to the start address, not a
                    // history step.
                    tab.View.Source = _startUri; // navigation complète vers Accueil
                    return true;
            }
            return false;
        }

        private void SetFullscreen(bool on)
        {
            // Repeated requests for the current state are ignored, so _stateBeforeFullscreen is
            // not overwritten with Maximized.
            if (on == _fullscreen) return;
            _fullscreen = on;
            _strip.Visible = !on;
            if (on)
            {
                // Saved only when entering fullscreen, so leaving restores the state the user had.
                _stateBeforeFullscreen = WindowState;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                // Going through Normal before Maximized re-applies maximization after the border
                // is removed, so the window's bounds are recomputed without the frame.
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = _stateBeforeFullscreen;
            }
        }

        /// <summary>
        /// Set once the confirmed close begins and never reset, so the re-entrant Close skips the
        /// dialog and the logout.
        /// </summary>
        private bool _closing;
    }
}
