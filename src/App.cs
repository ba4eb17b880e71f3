/*
 * Starts the program in one of two ways: with /auto it runs one automatic cleaning pass and exits,
 * and otherwise it opens a single window that shows the local web interface. Main creates the data
 * folders, takes a named mutex so only one window runs, refreshes the shortcuts, creates a random
 * Token, starts Server and then points a WebView2 control at the loopback address on Porta. If
 * WebView2 cannot start, the same address opens in Edge app mode or the default handler instead.
 * Ui holds the shell helpers: theme detection, title bar styling, opening items and a folder
 * picker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DalveVik
{
    public static class App
    {
        public const string Versione = "1.0.1";

        public static string Nome = "DalveVik PC & Smart";
        // Dati (registro, impostazioni): seguono il profilo utente.
        public static string DirDati = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalveVik");
        // Cartella di lavoro locale: cache di WebView2.
        public static string DirLocale = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalveVik");
        public static string DirDocumenti = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DalveVik");
        public static string Token;
        public static int Porta;
        public static Form Finestra;

        /// <summary>
        /// One serializer is shared by the program. The length limit is raised to int.MaxValue so
        /// large payloads do not fail on size, and nesting may go 200 levels deep.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 };

        public static bool IsAdmin()
        {
            // Any failure while reading the current identity counts as not administrator.
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        public static void Log(string s)
        {
            // The folder is created on every call, so logging still works if the folder was
            // deleted. All errors are swallowed, so a log call never throws into its caller.
            try { Directory.CreateDirectory(DirDati); File.AppendAllText(Path.Combine(DirDati, "registro.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine); } catch { }
        }

        // Collegamenti nel menu Start e sul Desktop, così l'app si trova come un qualunque
        // programma installato. Si aggiorna da sola se lo spostano.
        private static void Collegamenti()
        {
            try
            {
                string exe = Application.ExecutablePath;
                // The path saved in settings under "collegamenti" is compared with the current
                // executable path. If they are equal, nothing is rewritten. If the executable has
                // moved, the paths differ and both shortcuts are recreated.
                if (Convert.ToString(Imp.Leggi("collegamenti")) == exe) return;
                dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                foreach (string dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
                {
                    dynamic sc = sh.CreateShortcut(Path.Combine(dir, "DalveVik.lnk"));
                    sc.TargetPath = exe;
                    sc.WorkingDirectory = Path.GetDirectoryName(exe);
                    sc.Description = "Pulisci e velocizza PC e telefono";
                    sc.IconLocation = exe + ",0";
                    sc.Save();
                }
                // This runs only after both shortcuts are saved. If either one fails, the old
                // value stays, so the work is retried at the next start.
                Imp.Scrivi("collegamenti", exe);
            }
            catch (Exception e) { Log("Collegamenti: " + e.Message); }
        }

        [STAThread]
        static void Main(string[] args)
        {
            Directory.CreateDirectory(DirDati);
            Directory.CreateDirectory(DirLocale);
            // With /auto, the flag is matched without regard to case. The run skips the mutex, the
            // shortcuts, the server and the window, so it can happen while a window is open.
            if (args.Any(a => a.Equals("/auto", StringComparison.OrdinalIgnoreCase)))
            {
                try { Pulizia.Automatica(); } catch (Exception e) { Log("Pulizia automatica: errore " + e.Message); }
                return;
            }
            bool nuovo;
            // The mutex is taken as owned on creation. nuovo is false when another process already
            // created it.
            var mutex = new Mutex(true, "DalveVik_PC_Smart_1", out nuovo);
            if (!nuovo) { MessageBox.Show("DalveVik è già aperto.", Nome, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            Collegamenti();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The Token is 32 hex characters, newly made at each launch, and it is set before
            // Server.Avvia runs.
            Token = Guid.NewGuid().ToString("N");
            Server.Avvia();

            var f = new Form();
            Finestra = f;
            f.Text = Nome;
            f.Width = 1320;
            f.Height = 860;
            f.MinimumSize = new System.Drawing.Size(980, 640);
            f.StartPosition = FormStartPosition.CenterScreen;
            // The same colour becomes the WebView2 default background. This keeps the area shown
            // before the page loads in the current theme.
            f.BackColor = Ui.ScuroAttivo() ? System.Drawing.Color.FromArgb(32, 32, 32) : System.Drawing.Color.FromArgb(243, 243, 243);
            try { f.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The title bar attribute needs a window handle, so it is applied once the handle
            // exists.
            f.HandleCreated += delegate { Ui.BarraScura(f.Handle); };
            string url = "http://127.0.0.1:" + Porta + "/";
            var wv = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = f.BackColor };
            f.Controls.Add(wv);

            f.Shown += async delegate
            {
                try
                {
                    // WebView2 keeps its user data under DirLocale. A null browser folder means
                    // the installed runtime is used.
                    var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(DirLocale, "WebView2"));
                    await wv.EnsureCoreWebView2Async(env);
                    wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    wv.CoreWebView2.Settings.IsZoomControlEnabled = true;
                    // Requests for a new window are cancelled inside the control and passed to the
                    // shell instead.
                    wv.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; Ui.Apri(e.Uri); };
                    wv.CoreWebView2.Navigate(url);
                }
                catch (Exception e)
                {
                    Log("WebView2 non disponibile: " + e.Message);
                    f.Controls.Remove(wv);
                    var sottotitolo = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Font = new System.Drawing.Font("Segoe UI", 11f), Text = "DalveVik è aperto in una finestra di Microsoft Edge.\r\nChiudi questa finestra per uscire dal programma." };
                    f.Controls.Add(sottotitolo);
                    // Fallback: la stessa interfaccia in una finestra Edge senza barre.
                    f.Width = 560; f.Height = 220;
                    // If msedge.exe cannot be started, the address goes to the default handler.
                    try { Process.Start("msedge.exe", "--app=" + url); }
                    catch { Ui.Apri(url); }
                }
            };
            Application.Run(f);
            Server.Ferma();
            // This keeps the mutex reachable until the window has closed. Otherwise it could be
            // collected and freed early, which would let a second window open.
            GC.KeepAlive(mutex);
        }
    }

    public static class Ui
    {
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

        public static bool ScuroAttivo()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    // A missing key or value counts as light. A value of 0 returns true, so the
                    // theme is dark; a value of 1 returns false.
                    object v = k == null ? null : k.GetValue("AppsUseLightTheme");
                    return v != null && Convert.ToInt32(v) == 0;
                }
            }
            catch { return false; }
        }

        public static void BarraScura(IntPtr h)
        {
            if (!ScuroAttivo()) return;
            int on = 1;
            // Errors are ignored and the return code is not checked, so the bar simply stays as it
            // is.
            try { DwmSetWindowAttribute(h, 20, ref on, 4); } catch { }
        }

        public static void Apri(string cosa)
        {
            // Shell execution lets links and documents open with their associated program.
            try { Process.Start(new ProcessStartInfo(cosa) { UseShellExecute = true }); }
            catch (Exception e) { App.Log("Apri " + cosa + ": " + e.Message); }
        }

        public static void MostraNelFile(string path)
        {
            try
            {
                // A file opens Explorer with that file selected, and a folder opens directly. A
                // path that is neither does nothing.
                if (File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else if (Directory.Exists(path)) Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch { }
        }

        public static string ScegliCartella(string titolo)
        {
            string r = null;
            Action d = delegate
            {
                using (var dlg = new FolderBrowserDialog { Description = titolo, ShowNewFolderButton = false })
                    if (dlg.ShowDialog(App.Finestra) == DialogResult.OK) r = dlg.SelectedPath;
            };
            // The dialog has to run on the window's thread. From a worker thread, Invoke blocks
            // until the dialog closes, so r is set before the return. The result is null when the
            // user cancels.
            if (App.Finestra != null && App.Finestra.InvokeRequired) App.Finestra.Invoke(d); else d();
            return r;
        }
    }
}
