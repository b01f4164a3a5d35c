using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace SmartCentral.Desktop.Tests
{
    public class MainFormTests : Harness
    {
        private static bool OnStartPage(MainForm form)
        {
            // Also requires the current tab to have finished loading, so the next step does not
            // act on a page still in flight.
            return form.Text.StartsWith("SmartCentral - session") && !form.Current.Loading;
        }

        [Fact]
        public void NewTab_OpensTheStartPage_AndASixteenthIsRefused()
        {
            MainForm form = Open(Site);
            Press(form, Keys.Control | Keys.T);
            Until(() => form.Tabs.Count == 2 && OnStartPage(form));
            ClickStrip(form, (Rectangle)Call(Strip(form), "get_PlusBounds"));
            Until(() => form.Tabs.Count == 3 && OnStartPage(form));
            while (form.Tabs.Count < 15) Press(form, Keys.Control | Keys.T);

            string message = null;
            // Started before the sixteenth Ctrl+T so it can read the caption of the window that
            // press shows and close it; the tab count must then stay at 15.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
                if (box == null) return;
                timer.Dispose();
                message = box.Text;
                box.Close();
            };
            timer.Start();
            Press(form, Keys.Control | Keys.T);
            Until(() => message != null);
            Assert.Equal("SMART CENTRAL", message);
            Assert.Equal(15, form.Tabs.Count);
        }

        [Fact]
        public void Tabs_SwitchAndClose_ByKeysAndClicks_ButNeverTheLast()
        {
            MainForm form = Open(Site);
            // The "Autre page" link has target _blank, so it opens /autre in a second tab that
            // becomes current.
            ClickLink(form.Current, "Autre page");
            Until(() => form.Tabs.Count == 2 && form.Text == "SmartCentral - autre page");
            BrowserTab first = form.Tabs[0], second = form.Tabs[1];
            // With tabs [first, second] and second current, Ctrl+Tab wraps to first,
            // Ctrl+Shift+Tab comes back to second, and Ctrl+PageDown and Ctrl+PageUp repeat that;
            // each switch also puts the tab's title on the window.
            foreach (var step in new[] {
                Tuple.Create(Keys.Control | Keys.Tab, first), Tuple.Create(Keys.Control | Keys.Shift | Keys.Tab, second),
                Tuple.Create(Keys.Control | Keys.PageDown, first), Tuple.Create(Keys.Control | Keys.PageUp, second) })
            {
                Press(form, step.Item1);
                Assert.Same(step.Item2, form.Current);
                Assert.Equal(step.Item2.Title, form.Text);
            }
            // After the last step second is current, so a click in the middle of tab 0 selects
            // first.
            ClickStrip(form, (Rectangle)Call(Strip(form), "TabBounds", 0));
            Assert.Same(first, form.Current);

            Press(form, Keys.Control | Keys.T);
            Until(() => form.Tabs.Count == 3 && OnStartPage(form));
            // Clicks the close cross of tab 0, which is first, leaving second at the front;
            // CloseBounds is static, hence the Type target.
            ClickStrip(form, (Rectangle)Call(typeof(TabStrip), "CloseBounds", Call(Strip(form), "TabBounds", 0)));
            Assert.Equal(new[] { second }, form.Tabs.Take(1));
            // Ctrl+W closes the current tab, the one just opened, leaving second alone with its
            // title back on the window.
            Press(form, Keys.Control | Keys.W);
            Assert.Equal(new[] { second }, form.Tabs);
            Assert.Equal("SmartCentral - autre page", form.Text);
            Press(form, Keys.Control | Keys.T);
            // Ctrl+F4 closes the new tab as Ctrl+W does, and the Ctrl+W that follows must leave
            // the last tab open.
            Press(form, Keys.Control | Keys.F4);
            Press(form, Keys.Control | Keys.W);
            Assert.Equal(new[] { second }, form.Tabs);
        }

        [Fact]
        public void Links_BlankOpensATab_AnotherHostGoesToTheSystemBrowser()
        {
            MainForm form = Open(Site);
            ClickLink(form.Current, "Autre page");
            Until(() => form.Tabs.Count == 2 && form.Text == "SmartCentral - autre page");
            Assert.Equal(new Uri(Site, "autre"), form.Current.View.Source);

            string opened = Path.Combine(Dir, "navigateur.txt");
            // "Site externe" points at another host with target _blank: instead of a tab, its
            // address reaches the BROWSER script set up by Harness, which writes it to
            // navigateur.txt.
            ClickLink(form.Tabs[0], "Site externe");
            Until(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0);
            Assert.Equal("http://example.com/", File.ReadAllText(opened).Trim());
            Assert.Equal(2, form.Tabs.Count);
        }

        [Fact]
        public void WindowClose_ClosesItsTab()
        {
            MainForm form = Open(Site);
            Press(form, Keys.Control | Keys.T);
            Until(() => form.Tabs.Count == 2 && OnStartPage(form));
            BrowserTab tab = form.Current;
            ClickLink(tab, "Fermer");
            // Asserted without waiting: the window.close() link closes its tab during the click.
            Assert.DoesNotContain(tab, form.Tabs);
            Assert.Single(form.Tabs);
        }

        [Fact]
        public void UnreachableServer_ShowsTheErrorPage_AndF5GoesBackToItsAddress()
        {
            var start = new Uri("http://127.0.0.1:" + FreePort() + "/");
            var form = new MainForm(start, null);
            form.Show();
            Until(() => form.Text == "Serveur injoignable");
            // navigation.log lies under the per-test data folder; the failed load is logged as the
            // address followed by err=CannotConnect.
            string log = File.ReadAllText(Path.Combine(Dir, "SmartCentral", "navigation.log"));
            Assert.Contains(start.AbsoluteUri + " err=CannotConnect", log);

            // With the site now up on that port, F5 must load the original address rather than the
            // error page.
            StartSite(start.Port);
            Press(form, Keys.F5);
            Until(() => OnStartPage(form));
            Assert.Equal(start, form.Current.View.Source);

            int navigations = 0;
            // Counts the navigations the second F5 starts; the wait expects exactly one, to the
            // same address.
            form.Current.View.CoreWebView2.NavigationStarting += (s, e) => navigations++;
            Press(form, Keys.F5);
            Until(() => navigations == 1 && OnStartPage(form));
            Assert.Equal(start, form.Current.View.Source);
        }

        [Fact]
        public void Fullscreen_HidesTheStrip_F11Toggles_AndAltHomeGoesBackToTheStartPage()
        {
            MainForm form = Open(Site);
            // The fullscreen link sets ContainsFullScreenElement during the click, so the strip is
            // expected hidden right away.
            ClickLink(form.Current, "Plein écran");
            Assert.False(Strip(form).Visible);
            Press(form, Keys.F11);
            Assert.True(Strip(form).Visible);
            Press(form, Keys.F11);
            Assert.False(Strip(form).Visible);

            ClickLink(form.Current, "Autre page");
            Until(() => form.Text == "SmartCentral - autre page");
            // Alt+Home sends the current tab, here the /autre tab, back to the start address.
            Press(form, Keys.Alt | Keys.Home);
            Until(() => OnStartPage(form));
            Assert.Equal(Site, form.Current.View.Source);
        }

        [Fact]
        public void Quit_AsksFirst_ThenLogsOutAndDeletesTheCookies()
        {
            MainForm form = Open(Site);
            // The session id is the last word of the start page title; the site prints "logout
            // <id>" when /logout is requested.
            string session = "logout " + form.Text.Split(' ').Last();
            // Answering Annuler must keep the window and its tab and must not log the session out.
            Answer("Annuler");
            form.Close();
            Assert.True(form.Visible);
            Assert.Single(form.Tabs);
            Assert.DoesNotContain(session, SiteOutput.ToString());

            Answer("Quitter");
            form.Close();
            Until(() => form.IsDisposed);
            Assert.Contains(session, SiteOutput.ToString());
            // A fresh WebView2 on the same data folder reloads cookies.bin, and finding no cookie
            // for the site shows they were deleted and saved on quit.
            var view = new WebView2();
            view.EnsureCoreWebView2Async(CoreWebView2Environment.CreateAsync(null, Path.Combine(Dir, "SmartCentral", "WebView2")).Result);
            Assert.Empty(view.CoreWebView2.CookieManager.GetCookiesAsync(Site.AbsoluteUri).Result);
        }
    }
}
