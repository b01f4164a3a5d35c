using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartCentral.Desktop.Tests
{
    // Chaque test a son propre dossier de données (LocalApplicationData) ; le stand-in du
    // site tourne dans ce processus, sur un port libre de 127.0.0.1.
    public abstract class Harness : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        internal static readonly StringWriter SiteOutput = new StringWriter();
        /// <summary>
        /// Declared after SiteOutput so that field is already set when StartSite redirects the
        /// console to it.
        /// </summary>
        internal static readonly Uri Site = StartSite(FreePort());
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "smartcentral-" + Guid.NewGuid().ToString("N"));

        protected Harness()
        {
            Directory.CreateDirectory(Dir);
            // Ni les réglages ni le navigateur de la machine : le « navigateur système » note l'adresse.
            foreach (string name in new[] { "XDG_DATA_HOME", "XDG_DATA_DIRS", "XDG_CONFIG_HOME", "XDG_CONFIG_DIRS" })
                Environment.SetEnvironmentVariable(name, Dir);
            // The script writes its first argument to navigateur.txt beside itself; the link test
            // reads that file to see which address went to the system browser.
            File.WriteAllText(Path.Combine(Dir, "navigateur.sh"), "echo \"$1\" > \"$(dirname \"$0\")/navigateur.txt\"\n");
            Environment.SetEnvironmentVariable("BROWSER", "sh " + Path.Combine(Dir, "navigateur.sh"));
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public virtual void Dispose()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            Directory.Delete(Dir, true);
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static Uri StartSite(int port)
        {
            Console.SetOut(SiteOutput);
            // Main loops forever, so it runs on a background thread that does not keep the test
            // process alive; Until then retries a TCP connect until the listener accepts.
            new Thread(() => SmartCentral.Site.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            Until(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
            return new Uri("http://127.0.0.1:" + port + "/");
        }

        internal static void Until(Func<bool> condition)
        {
            // Waits up to 20 seconds and fails the test through Assert when time runs out;
            // DoEvents lets timers and queued continuations run between checks.
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "délai dépassé");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // La fenêtre telle que Program la crée, ouverte sur la page d'accueil du site.
        internal static MainForm Open(Uri start)
        {
            var form = new MainForm(start, null);
            form.Show();
            // The title starts this way once the site's start page has loaded.
            Until(() => form.Text.StartsWith("SmartCentral - session"));
            return form;
        }

        internal static object Call(object target, string method, params object[] args)
        {
            // A Type target means a static method, invoked with a null instance; the flags find
            // only non-public members, so public methods are not reachable this way.
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(method, Private).Invoke(target is Type ? null : target, args);
        }

        internal static void Press(MainForm form, Keys keys)
        {
            // Shortcuts go straight to the form's ProcessCmdKey with an empty Message, so no real
            // key event is needed.
            Call(form, "ProcessCmdKey", new Message(), keys);
        }

        internal static void ClickLink(BrowserTab tab, string text)
        {
            LinkLabel page = tab.View.Controls.OfType<LinkLabel>().Single();
            // Finds the link whose text span in the label equals the given text; Single throws if
            // none or several match.
            LinkLabel.Link link = page.Links.Cast<LinkLabel.Link>().Single(l => page.Text.Substring(l.Start, l.Length) == text);
            Call(page, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link));
        }

        // Clic au centre d'une zone de la barre d'onglets (TabBounds, CloseBounds, PlusBounds).
        internal static void ClickStrip(MainForm form, Rectangle area)
        {
            Point p = new Point(area.Left + area.Width / 2, area.Top + area.Height / 2);
            Call(Strip(form), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        }

        internal static TabStrip Strip(MainForm form)
        {
            return form.Controls.OfType<TabStrip>().Single();
        }

        // Répond à la bannière de confirmation dès qu'elle s'affiche.
        internal static void Answer(string button)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // Only a visible banner counts; the timer is disposed on the first one so it
                // answers once, and PerformClick applies that button's DialogResult.
                QuitDialog dialog = Application.OpenForms.OfType<QuitDialog>().FirstOrDefault(d => d.Visible);
                if (dialog == null) return;
                timer.Dispose();
                dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            };
            timer.Start();
        }
    }
}
