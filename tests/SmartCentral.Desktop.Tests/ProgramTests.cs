/*
 * Tests that drive the desktop Program type by reflection and check what it does with settings
 * from a .env file written next to the test binaries. Each test writes that file, calls Program,
 * then checks the site's output, the running "lanceur" processes, the launch log or the window
 * position. Dispose kills every leftover "lanceur" process and deletes the .env, so each test
 * starts without them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SmartCentral.Desktop.Tests
{
    public class ProgramTests : Harness
    {
        /// <summary>
        /// Found by name in MainForm's assembly; if that name changes, GetType returns null and
        /// every Call on it fails.
        /// </summary>
        private static readonly Type Program = typeof(MainForm).Assembly.GetType("SmartCentral.Desktop.Program");
        // Le .env que Program trouve à côté du programme (ici, le dossier des tests).
        private readonly string _envFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".env");

        private string LaunchLog
        {
            // Read afresh on each access, so an assertion sees every line logged up to that
            // moment.
            get { return File.ReadAllText(Path.Combine(Dir, "SmartCentral", "lancement.log")); }
        }

        // lanceur.exe de test : une copie de Xvfb, programme natif qui tourne jusqu'à ce qu'on le ferme.
        private string Companion(string name)
        {
            string exe = Path.Combine(Dir, name, "lanceur.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy("/usr/bin/Xvfb", exe);
            return exe;
        }

        public override void Dispose()
        {
            // Matches by process name, so it also kills copies started at other paths, such as the
            // one in the second test.
            foreach (Process p in Process.GetProcessesByName("lanceur")) p.Kill();
            File.Delete(_envFile);
            base.Dispose();
        }

        [Fact]
        public void Start_LogsOutTheLastSession_OpensTheStartPage_AndRunsTheCompanionMeanwhile()
        {
            MainForm last = Open(Site); // fermé sans déconnexion : sa session reste dans les cookies
            string lastSession = last.Text.Split(' ').Last();
            last.Dispose();
            string exe = Companion("lanceur");
            // The spaces around "=", the quotes and the trailing comment make this test also prove
            // that Program strips them when reading the path.
            File.WriteAllText(_envFile, "# lanceur\nSMARTCENTRAL_PROCESSV4_EXE = \"" + exe + "\" # commentaire\n");

            string title = null, tabTitle = null;
            bool companionRan = false;
            // Main blocks in its message loop, so this timer runs on that loop: it waits for a
            // form titled with a session, records its state, sets the quit answer, and closes it
            // so Main can return.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                MainForm form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                if (form == null || !form.Text.StartsWith("SmartCentral - session")) return;
                timer.Dispose();
                title = form.Text;
                tabTitle = form.Current.Title;
                // Exactly one process means the companion was started once and was still running
                // while the window was open.
                companionRan = Process.GetProcessesByName("lanceur").Length == 1;
                Answer("Quitter");
                form.Close();
            };
            timer.Start();
            Call(Program, "Main", (object)new[] { Site.AbsoluteUri });

            // Both logouts must appear: the session left in the cookies at startup, then the new
            // one on quitting.
            Assert.Contains("logout " + lastSession, SiteOutput.ToString());
            Assert.Equal(title, tabTitle);
            Assert.Contains("logout " + title.Split(' ').Last(), SiteOutput.ToString());
            Assert.True(companionRan);
            // Main has returned by now, so no remaining process means Program closed the companion
            // on exit.
            Assert.Empty(Process.GetProcessesByName("lanceur"));
            Assert.Contains("lancé : " + exe, LaunchLog);
            Assert.Contains("fermé", LaunchLog);
        }

        [Fact]
        public void Companion_MissingOrAlreadyRunning_IsNotLaunched_AndAnotherPathIsNotClosed()
        {
            string missing = Path.Combine(Dir, "absent", "lanceur.exe");
            File.WriteAllText(_envFile, "SMARTCENTRAL_PROCESSV4_EXE=" + missing + "\n");
            Call(Program, "LaunchCompanionApp");
            Assert.Contains("introuvable : " + missing, LaunchLog);

            // This copy has the same process name at another path: launching counts it as already
            // running, but closing must leave it alone.
            Process other = Process.Start(Companion("ailleurs"));
            string exe = Companion("ici");
            File.WriteAllText(_envFile, "SMARTCENTRAL_PROCESSV4_EXE=" + exe + "\n");
            Call(Program, "LaunchCompanionApp");
            Assert.Contains("déjà lancé, pas relancé : " + exe, LaunchLog);
            Call(Program, "CloseCompanionApp");
            Assert.False(other.HasExited);
        }

        [Fact]
        public void Screen_OneCentresTheWindowOnItsWorkingArea_ZeroKeepsTheDefault()
        {
            File.WriteAllText(_envFile, "SMARTCENTRAL_ECRAN=1\n");
            var screen = (Screen)Call(Program, "FindScreen", Call(Program, "ReadScreenNumber"));
            var form = new MainForm(Site, screen);
            Assert.Equal(FormStartPosition.Manual, form.StartPosition);
            // The window is centred with integer division: a working area at Left 0 and 1920 wide
            // with a 1200-wide form gives Left 360.
            Assert.Equal(screen.WorkingArea.Left + (screen.WorkingArea.Width - form.Width) / 2, form.Left);
            Assert.Equal(screen.WorkingArea.Top + (screen.WorkingArea.Height - form.Height) / 2, form.Top);

            File.WriteAllText(_envFile, "SMARTCENTRAL_ECRAN=0\n");
            // With screen number 0, FindScreen returns null, so MainForm keeps its default
            // position.
            Assert.Null(Call(Program, "FindScreen", Call(Program, "ReadScreenNumber")));
        }
    }
}
