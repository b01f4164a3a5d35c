using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SmartCentral.Desktop
{
    internal static class Program
    {
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [STAThread]
        private static void Main(string[] args)
        {
            // Une seule instance du guichet à la fois.
            bool oneInstance;
            Mutex instance = new Mutex(true, @"Local\SmartCentral.WebView2", out oneInstance);
            if (!oneInstance)
            {
                if (ActivateExistingWindow()) return;
                // Fenêtre encore introuvable (démarrage en cours) : on attend que l'autre se termine.
                try { if (!instance.WaitOne(10000)) return; }
                catch (AbandonedMutexException) { }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // A command-line argument overrides App.config. A malformed value makes new Uri throw.
            string url = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["Url"];
            if (string.IsNullOrWhiteSpace(url)) url = "http://localhost";

            LaunchCompanionApp();
            Application.Run(new MainForm(new Uri(url), FindScreen(ReadScreenNumber())));
            CloseCompanionApp();

            // Keeps the mutex reachable until the window closes, so the single-instance lock is
            // not collected and released early.
            GC.KeepAlive(instance);
        }

        // --- Gestion de SmartCentral Lanceur --------------------------------

        // Chemin de lanceur.exe (lu dans LancerExe de App.config, ou à défaut dans
        // SMARTCENTRAL_PROCESSV4_EXE du .env), dont on lance et l'on ferme le programme en même temps que le guichet.
        private static string CompanionPath()
        {
            string path = ConfigurationManager.AppSettings["LancerExe"];
            if (string.IsNullOrWhiteSpace(path)) path = ReadEnvValue("SMARTCENTRAL_PROCESSV4_EXE");
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Strips surrounding quotes and expands variables such as %ProgramFiles%.
            return Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
        }

        // Lance lanceur.exe, s'il existe et n'est pas déjà en cours.
        private static void LaunchCompanionApp()
        {
            string exe = CompanionPath();
            if (exe == null) return;
            try
            {
                if (!File.Exists(exe)) { LogLaunch("introuvable : " + exe); return; }

                // Déjà lancé : on ne relance pas.
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Length > 0)
                { LogLaunch("déjà lancé, pas relancé : " + exe); return; }

                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                LogLaunch("lancé : " + exe);
            }
            catch (Exception ex) { LogLaunch("échec (" + ex.Message + ") : " + exe); }
        }

        // Ferme lanceur.exe lorsque le guichet se termine. On ne ferme que le programme
        // de ce chemin, pas une autre instance de même nom lancée ailleurs.
        private static void CloseCompanionApp()
        {
            string exe = CompanionPath();
            if (exe == null) return;
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
            {
                try
                {
                    string file;
                    // MainModule can throw, for example when access is denied. The process is then
                    // closed without the path check.
                    try { file = p.MainModule.FileName; } catch { file = null; }
                    if (file != null && !string.Equals(Path.GetFullPath(file), Path.GetFullPath(exe),
                        StringComparison.OrdinalIgnoreCase)) continue;

                    // Fermeture propre d'abord, puis arrêt forcé si elle ne répond pas.
                    if (p.CloseMainWindow() && p.WaitForExit(5000)) LogLaunch("fermé : " + exe);
                    else { p.Kill(); p.WaitForExit(3000); LogLaunch("fermé (forcé) : " + exe); }
                }
                catch (Exception ex) { LogLaunch("échec fermeture (" + ex.Message + ") : " + exe); }
                finally { p.Dispose(); }
            }
        }

        private static void LogLaunch(string message)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartCentral");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "lancement.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch { }
        }

        // Ecran 1 = principal, 2 = deuxième écran ; 0 ou absent = écran par défaut.
        private static int ReadScreenNumber()
        {
            string value = ConfigurationManager.AppSettings["Ecran"];
            if (string.IsNullOrWhiteSpace(value)) value = ReadEnvValue("SMARTCENTRAL_ECRAN");
            int n;
            // A value that is not numeric counts as 0, which means the default screen.
            return int.TryParse((value ?? "").Trim(), out n) ? n : 0;
        }

        // Emplacements possibles du .env : celui désigné par EnvFile (App.config) puis,
        // en remontant depuis le programme, jusqu'à six niveaux, là où le
        // programme se trouve à côté du site, puis le chemin de repli codé en dur.
        private static IEnumerable<string> EnvCandidates()
        {
            string explicitFile = ConfigurationManager.AppSettings["EnvFile"];
            if (!string.IsNullOrWhiteSpace(explicitFile)) yield return explicitFile.Trim();

            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // This checks the program folder plus up to five parents.
            for (int i = 0; dir != null && i < 6; i++, dir = dir.Parent)
                yield return Path.Combine(dir.FullName, ".env");

            yield return @"C:\wamp64\www\smartcentraldeveloppement\.env";
        }

        private static string ReadEnvValue(string key)
        {
            foreach (string path in EnvCandidates())
            {
                if (!File.Exists(path)) continue;
                try
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string t = line.Trim();
                        if (t.Length == 0 || t[0] == '#') continue;
                        int eq = t.IndexOf('=');
                        // Lines starting with '=' are skipped. Keys are compared case-sensitively.
                        if (eq <= 0 || t.Substring(0, eq).Trim() != key) continue;
                        string value = t.Substring(eq + 1).Trim();
                        // An inline comment needs a space before it. In "a#b" the # is kept.
                        int hash = value.IndexOf(" #", StringComparison.Ordinal);
                        if (hash >= 0) value = value.Substring(0, hash).Trim();
                        // Removes every surrounding double or single quote. For example, "x"
                        // becomes x.
                        return value.Trim('"', '\'');
                    }
                }
                catch { }
                // Only the first .env file that exists is read. If the key is missing there, later
                // candidates are never tried.
                return null;
            }
            return null;
        }

        private static Screen FindScreen(int n)
        {
            if (n <= 0) return null;
            // Repérage par DISPLAYn, en repli l'ordre de la liste.
            foreach (Screen s in Screen.AllScreens)
                if (s.DeviceName.TrimStart('\\', '.').Equals("DISPLAY" + n, StringComparison.OrdinalIgnoreCase)) return s;
            Screen[] all = Screen.AllScreens;
            // Falls back to the 1-based list position. A number past the screen count gives null.
            return n <= all.Length ? all[n - 1] : null;
        }

        // Une seconde instance signifie souvent « réactive la fenêtre ».
        private static bool ActivateExistingWindow()
        {
            Process me = Process.GetCurrentProcess();
            foreach (Process p in Process.GetProcessesByName(me.ProcessName))
            {
                if (p.Id == me.Id) continue;
                IntPtr handle = p.MainWindowHandle;
                // A window that is missing or hidden is still starting. If none is visible, the
                // caller waits on the mutex.
                if (handle == IntPtr.Zero || !IsWindowVisible(handle)) continue;

                // Restores a minimized window before bringing it to the front.
                if (IsIconic(handle)) ShowWindow(handle, SW_RESTORE);
                SetForegroundWindow(handle);
                return true;
            }
            return false;
        }
    }
}
