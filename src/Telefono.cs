/*
 * Controls an Android phone by running adb and parsing the text it prints back. Esegui finds adb
 * and adds "-s serial" so that one device is targeted. Shell wraps a command for the phone's
 * shell, and Q single-quotes paths inside that command. The helpers Spazio (df) and Rimuovi (rm
 * with a success marker) are shared by the info, cache, delete and copy operations. CopiaSulPc
 * runs as a Lavoro: it reports Prog and Msg and checks Annulla between files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DalveVik
{
    /// <summary>
    /// Il telefono Android, attraverso adb (Android Debug Bridge) con il debug
    /// USB attivo. adb si cerca nel PATH, dove lo mette winget e nell'SDK Android.
    /// </summary>
    public static class Telefono
    {
        /// <summary>
        /// Maps each action name sent by the caller to a pm or am command prefix. Every prefix ends
        /// with a space so the package name can be appended directly. Names not in this table are
        /// rejected by AppAzione.
        /// </summary>
        private static readonly Dictionary<string, string> azioni = new Dictionary<string, string>
        {
            { "disattiva", "pm disable-user --user 0 " },
            { "attiva", "pm enable " },
            { "disinstalla", "pm uninstall --user 0 " },
            { "ferma", "am force-stop " },
            { "cancella-dati", "pm clear " },
        };

        public static string Adb()
        {
            string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // PATH entries are searched first, in their own order, and the winget links folder and
            // the SDK platform-tools folder are added after them. Empty entries are dropped.
            var dove = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(d => d != "").ToList();
            dove.Add(Path.Combine(la, "Microsoft", "WinGet", "Links"));
            dove.Add(Path.Combine(la, "Android", "Sdk", "platform-tools"));
            foreach (string d in dove)
            {
                // Quotes are trimmed because PATH entries may be quoted. An entry that
                // Path.Combine rejects throws and is skipped by the catch.
                try { string f = Path.Combine(d.Trim('"'), "adb.exe"); if (File.Exists(f)) return f; }
                catch { }
            }
            return null;
        }

        private static string Esegui(string serial, string args, int timeoutMs = 60000, Lavoro l = null)
        {
            string adb = Adb();
            // Throws rather than returning null, so the message reaches the caller. Stato checks
            // Adb() itself first and so reports a missing adb without an error.
            if (adb == null) throw new Exception("adb non trovato: installa gli strumenti Android");
            // Double quotes are removed from the serial so it cannot break out of its own quoting.
            // Output is read as UTF-8.
            return Cmd.Esegui(adb, (serial != null ? "-s \"" + serial.Replace("\"", "") + "\" " : "") + args, timeoutMs, l, Encoding.UTF8);
        }

        // Il comando arriva intero alla shell del telefono: i percorsi vanno tra apici.
        private static string Shell(string serial, string comando)
        {
            // Inner double quotes are backslash-escaped so that the whole command reaches adb as
            // one quoted argument.
            return Esegui(serial, "shell \"" + comando.Replace("\"", "\\\"") + "\"");
        }
        /// <summary>
        /// Uses the POSIX single-quote idiom: each ' becomes '\'' (close the quote, add an escaped
        /// quote, reopen). For example, it's becomes 'it'\''s'.
        /// </summary>
        private static string Q(string s) { return "'" + s.Replace("'", "'\\''") + "'"; }

        private static bool Rimuovi(string serial, string p, out string risposta)
        {
            // Because of &&, the marker is printed only when rm succeeds. Otherwise risposta holds
            // rm's error text, which callers report.
            risposta = Shell(serial, "rm " + Q(p) + " && echo FATTO");
            return risposta.Contains("FATTO");
        }

        public static object Stato()
        {
            var telefoni = new List<object>();
            if (Adb() == null) return new { adb = false, telefoni };
            // Lines starting with "*" (daemon notices), the "List of devices" header and blank
            // lines are skipped.
            foreach (string r0 in Esegui(null, "devices -l").Split('\n'))
            {
                string r = r0.Trim();
                if (r == "" || r.StartsWith("*") || r.StartsWith("List of")) continue;
                string[] c = Regex.Split(r, @"\s+");
                if (c.Length < 2) continue;
                string modello = c.Where(x => x.StartsWith("model:")).Select(x => x.Substring(6).Replace('_', ' ')).FirstOrDefault() ?? "";
                // The row "ABC123 device usb:1-1 model:Phone_X" gives serial ABC123, stato
                // "device", modello "Phone X" and autorizzato true. A phone in the "unauthorized"
                // state is listed with autorizzato false.
                telefoni.Add(new { serial = c[0], stato = c[1], modello, autorizzato = c[1] == "device" });
            }
            return new { adb = true, telefoni };
        }

        public static void Installa(Lavoro l)
        {
            l.Msg = "Installo gli strumenti Android (platform-tools)…";
            // The timeout is 15 minutes. Success is decided afterwards by searching for adb.exe
            // again, not by winget's output.
            Aggiornamenti.Winget("install --id Google.PlatformTools -e --silent --accept-package-agreements" + Aggiornamenti.ACCETTA, 900000, l);
            string adb = Adb();
            if (adb == null) throw new Exception("Installazione non riuscita: adb non trovato");
            App.Log("Telefono: adb installato in " + adb);
            l.Msg = "Strumenti Android installati";
            l.Risultato = new { ok = true, adb };
        }

        // [totale, usato, libero] in byte della memoria del telefono.
        private static long[] Spazio(string serial)
        {
            // The last non-empty line is used, which skips the header. Its columns are filesystem,
            // total, used and free, in 1K blocks. For example, "/dev/fuse 100 40 60 40% /storage"
            // gives [102400, 40960, 61440].
            string riga = Shell(serial, "df -k /sdcard/").Split('\n').Select(x => x.Trim()).LastOrDefault(x => x != "") ?? "";
            string[] c = Regex.Split(riga, @"\s+");
            long t, u, f;
            // An unreachable phone prints error text instead of numbers, so anything other than
            // four columns with numbers in columns 1–3 throws.
            if (c.Length < 4 || !long.TryParse(c[1], out t) || !long.TryParse(c[2], out u) || !long.TryParse(c[3], out f))
                throw new Exception("Telefono non raggiungibile: " + riga);
            return new[] { t * 1024, u * 1024, f * 1024 };
        }

        public static object Info(string serial)
        {
            var prop = new Dictionary<string, string>();
            string testo = Shell(serial, "getprop");
            // Lines look like "[key]: [value]", and the value may be empty. No matches means the
            // shell did not answer, so the text it did print is thrown.
            foreach (Match m in Regex.Matches(testo, @"\[([^\]]+)\]: \[([^\]]*)\]")) prop[m.Groups[1].Value] = m.Groups[2].Value;
            if (prop.Count == 0) throw new Exception("Telefono non raggiungibile: " + testo.Trim());
            Func<string, string> p = k => prop.ContainsKey(k) ? prop[k] : "";
            // batteria is -1 when dumpsys prints no level line.
            Match liv = Regex.Match(Shell(serial, "dumpsys battery"), @"level: (\d+)");
            long[] df = Spazio(serial);
            return new
            {
                marca = p("ro.product.manufacturer"), modello = p("ro.product.model"), android = p("ro.build.version.release"),
                batteria = liv.Success ? int.Parse(liv.Groups[1].Value) : -1,
                totale = df[0], usato = df[1], libero = df[2]
            };
        }

        public static object SvuotaCache(string serial)
        {
            // Index 2 is the free bytes. The amount freed is measured as the change in free space,
            // not reported by pm.
            long prima = Spazio(serial)[2];
            // Chiede più spazio libero di quanto il telefono ne abbia: Android svuota tutte le cache.
            Shell(serial, "pm trim-caches 999999999999");
            long dopo = Spazio(serial)[2];
            App.Log("Telefono: cache svuotate, " + (dopo - prima) + " byte");
            // The log keeps the raw difference, but a drop in free space between the two readings
            // is returned as 0 freed.
            return new { liberati = Math.Max(0, dopo - prima), libero = dopo };
        }

        private static List<string> Pacchetti(string testo)
        {
            // Keeps only lines with the 8-character "package:" prefix and strips that prefix.
            return testo.Split('\n').Select(x => x.Trim()).Where(x => x.StartsWith("package:")).Select(x => x.Substring(8)).ToList();
        }

        public static object ElencoApp(string serial)
        {
            var disattivate = new HashSet<string>(Pacchetti(Shell(serial, "pm list packages -d")));
            // -3 lists only third-party packages, so system apps never appear. Each one is flagged
            // if it also appears in the -d (disabled) list.
            return Pacchetti(Shell(serial, "pm list packages -3")).OrderBy(x => x)
                .Select(x => new { pkg = x, disattivata = disattivate.Contains(x) }).ToList();
        }

        public static object AppAzione(string serial, string pkg, string azione)
        {
            string cmd;
            if (!azioni.TryGetValue(azione ?? "", out cmd)) return new { ok = false, messaggio = "Azione sconosciuta" };
            // The package name is limited to letters, digits, underscore and dot, because it is
            // appended unquoted to the shell command.
            if (!Regex.IsMatch(pkg ?? "", @"^[A-Za-z0-9_.]+$")) return new { ok = false, messaggio = "Nome di app non valido" };
            string r = Shell(serial, cmd + pkg).Trim();
            // Success is judged from the text alone: any of these words, in any case, marks a
            // failure, and empty output counts as success.
            bool ok = !Regex.IsMatch(r, "Error|Failure|Exception|Unknown package|not found", RegexOptions.IgnoreCase);
            App.Log("Telefono: " + azione + " " + pkg + (ok ? "" : " -> " + r));
            return new { ok, messaggio = ok ? null : r };
        }

        public static object Cartelle(string serial)
        {
            var lista = new List<object>();
            foreach (string r in Shell(serial, "du -k -d 1 /sdcard/").Split('\n'))
            {
                // du prints "kilobytes<TAB>path". Splitting into at most two parts keeps paths
                // with spaces whole. The grand-total line for /sdcard itself is skipped, with or
                // without its trailing slash.
                string[] c = r.Trim().Split(new[] { '\t', ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                long kb;
                if (c.Length < 2 || !long.TryParse(c[0], out kb) || c[1].TrimEnd('/') == "/sdcard") continue;
                lista.Add(new { cartella = c[1].Trim(), taglia = kb * 1024 });
            }
            return lista.OrderByDescending(x => ((dynamic)x).taglia).ToList();
        }

        public static object FileGrandi(string serial, long minmb)
        {
            var lista = new List<object>();
            // find's +Nc means strictly more than N bytes, so subtracting 1 includes files of
            // exactly minmb MiB. Values below 1 are raised to 1; for example, minmb 5 gives
            // +5242879c. stat prints size|mtime|path for each file.
            string r = Shell(serial, "find /sdcard/ -type f -size +" + (Math.Max(1, minmb) * 1048576 - 1) + "c -exec stat -c '%s|%Y|%n' {} +");
            foreach (string riga in r.Split('\n'))
            {
                // Splitting into at most three parts keeps any '|' inside the path. The mtime is
                // in Unix seconds and is shown in local time.
                string[] c = riga.TrimEnd('\r').Split(new[] { '|' }, 3);
                long taglia, quando;
                if (c.Length < 3 || !long.TryParse(c[0], out taglia) || !long.TryParse(c[1], out quando)) continue;
                lista.Add(new { percorso = c[2], taglia, data = DateTimeOffset.FromUnixTimeSeconds(quando).LocalDateTime.ToString("yyyy-MM-dd HH:mm") });
            }
            return lista.OrderByDescending(x => ((dynamic)x).taglia).ToList();
        }

        public static object Cancella(string serial, List<string> paths)
        {
            int ok = 0; var err = new List<string>();
            // Each path is tried on its own, so one failure does not stop the rest; its error text
            // is collected in errori.
            foreach (string p in paths)
            {
                string r;
                if (Rimuovi(serial, p, out r)) ok++; else err.Add(p + ": " + r.Trim());
            }
            App.Log("Telefono: cancellati " + ok + " file");
            return new { cancellati = ok, errori = err };
        }

        /// <summary>
        /// Copia i file in Documenti\DalveVik\Telefono\data; con cancella toglie dal
        /// telefono ogni file arrivato intero (stessa dimensione sui due lati).
        /// </summary>
        public static void CopiaSulPc(Lavoro l, string serial, List<string> paths, bool cancella)
        {
            // Each run gets a new folder named after the current time, down to the second.
            string dir = Directory.CreateDirectory(Path.Combine(App.DirDocumenti, "Telefono", DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss"))).FullName;
            int copiati = 0, cancellati = 0;
            var err = new List<string>();
            // Annulla is checked before each file, so a file already being pulled is finished
            // before the loop stops.
            for (int i = 0; i < paths.Count && !l.Annulla; i++)
            {
                string p = paths[i], nome = Path.GetFileName(p);
                // Progress is the fraction done before file i: with 4 files it goes 0, 0.25, 0.5,
                // 0.75.
                l.Prog = (double)i / paths.Count;
                l.Msg = "Copio " + nome + " (" + (i + 1) + " di " + paths.Count + ")…";
                // If two files are both named foto.jpg, the second one is saved as "foto (1).jpg".
                string dest = Path.Combine(dir, nome);
                // Due file con lo stesso nome da cartelle diverse non si sovrascrivono.
                for (int n = 1; File.Exists(dest); n++) dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(nome) + " (" + n + ")" + Path.GetExtension(nome));
                // Each pull may take up to an hour.
                Esegui(serial, "pull \"" + p.Replace("\"", "") + "\" \"" + dest + "\"", 3600000, l);
                long remoto;
                // The copy counts only if the phone's stat size equals the local length. A partial
                // file is deleted and the original stays on the phone.
                if (!long.TryParse(Shell(serial, "stat -c %s " + Q(p)).Trim(), out remoto) || !File.Exists(dest) || new FileInfo(dest).Length != remoto)
                {
                    err.Add(nome + ": copia non completa");
                    try { File.Delete(dest); } catch { }
                    continue;
                }
                copiati++;
                string r;
                // A file is removed from the phone only after the copy has been checked. A failed
                // removal is not added to errori.
                if (cancella && Rimuovi(serial, p, out r)) cancellati++;
            }
            App.Log("Telefono: copiati " + copiati + " file in " + dir + ", cancellati " + cancellati);
            l.Msg = copiati + " file copiati" + (cancella ? ", " + cancellati + " tolti dal telefono" : "");
            l.Risultato = new { copiati, cancellati, cartella = dir, errori = err };
        }
    }
}
