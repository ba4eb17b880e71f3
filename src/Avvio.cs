/*
 * Gathers the programs Windows starts automatically from four sources: the Run registry values,
 * the startup folders, the scheduled tasks outside the \Microsoft folders, and the services that
 * are not disabled and do not come from Windows or Microsoft. Each source becomes an Elem record.
 * Its Id joins the source and the key with '|', for example "run|HKCU|name",
 * "cartella|utente|file", "attivita|\path" or "servizio|name". Attiva and Elimina split that same
 * Id to find the item again, so the format built in ListaGrezza and the parsing in those two
 * methods must change together. Run and folder entries are switched on and off through the
 * StartupApproved binary values, tasks through the Task Scheduler COM object, and services through
 * sc.exe with a ServiceController check afterwards. Estensioni separately lists browser extensions
 * by reading each profile's files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace DalveVik
{
    /// <summary>
    /// Tutto ciò che parte da solo all'accensione.
    ///
    /// Quattro strade distinte:
    ///   - il Registro:  ...\Run e ...\Run a 32 bit
    ///   - la cartella Esecuzione automatica, dell'utente e comune
    ///   - le attività pianificate
    ///   - i servizi
    /// Disattivare non cancella: Windows annota da parte (StartupApproved),
    /// così al ritorno si trova il programma intatto e al suo posto.
    /// </summary>
    public static class Avvio
    {
        /// <summary>
        /// The Run subkey. It is opened under both HKCU and HKLM, and for HKLM in both the 64-bit
        /// and the 32-bit registry view.
        /// </summary>
        private const string RUN = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Ends with a backslash so that appending "Run", "Run32" or "StartupFolder" gives the full
        /// approval subkey.
        /// </summary>
        private const string APPR = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        /// <summary>
        /// The per-user startup folder. Both reading and Attiva pair it with HKCU for its approval
        /// value.
        /// </summary>
        private static string CartellaUtente
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Startup); }
        }
        /// <summary>
        /// The all-users startup folder. Both reading and Attiva pair it with HKLM for its approval
        /// value.
        /// </summary>
        private static string CartellaComune
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup); }
        }

        // ---------- attivo sì/no, una stranezza del Registro ----------

        /// <summary>
        /// Byte iniziale pari (2) = attivo, dispari (3) = disattivato, e in quel
        /// caso dal quarto byte segue la data. Nessuna voce = attivo.
        /// </summary>
        private static bool LeggiApprovato(RegistryKey baseKey, string sub, string nome)
        {
            // Any failure, such as access being denied, reads as active, the same as a missing
            // value.
            try
            {
                // Opened read-only. The result is null when the approval subkey does not exist
                // yet.
                using (RegistryKey k = baseKey.OpenSubKey(APPR + sub))
                {
                    byte[] v = k == null ? null : k.GetValue(nome) as byte[];
                    // Only bit 0 is tested. A first byte of 2 gives 0, so the item is active; 3
                    // gives 1, so it is disabled. A missing value, an empty array, or a value that
                    // is not binary (so the 'as' cast gives null) counts as active.
                    return v == null || v.Length == 0 || (v[0] & 1) == 0;
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Creates the approval subkey if it is missing and overwrites the value with a 12-byte
        /// record. Exceptions are not caught here, so they reach Attiva, which turns them into a
        /// message. Disabling writes byte 0 = 3 and a timestamp in bytes 4–11; enabling writes 2
        /// followed by eleven zero bytes.
        /// </summary>
        private static void ScriviApprovato(RegistryKey baseKey, string sub, string nome, bool attivo)
        {
            using (RegistryKey k = baseKey.CreateSubKey(APPR + sub))
            {
                // Layout: byte 0 is the flag, bytes 1–3 stay zero, and bytes 4–11 hold the 8-byte
                // timestamp.
                byte[] v = new byte[12];
                v[0] = (byte)(attivo ? 2 : 3);
                if (!attivo)
                {
                    // dal quarto byte la data, nel formato di Windows
                    byte[] ft = BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc());
                    // GetBytes of a long gives exactly 8 bytes in the machine's byte order, which
                    // fills positions 4 to 11 of the 12-byte array.
                    ft.CopyTo(v, 4);
                }
                k.SetValue(nome, v, RegistryValueKind.Binary);
            }
        }

        // ---------- editore del file a cui si punta ----------

        /// <summary>
        /// L'editore dichiarato nel file (CompanyName); vuoto se il file non
        /// c'è o non si legge.
        /// </summary>
        public static string Editore(string exe)
        {
            // A null or missing path, or a file whose version info cannot be read, returns "".
            // Callers treat "" as an unknown publisher; scheduled tasks then fall back to the task
            // author.
            try
            {
                if (exe != null && File.Exists(exe))
                    return (FileVersionInfo.GetVersionInfo(exe).CompanyName ?? "").Trim();
            }
            catch { }
            return "";
        }

        // ---------- collegamenti ----------

        /// <summary>
        /// Risale al destinatario di un collegamento, argomenti compresi; se non
        /// ci riesce resta il collegamento stesso.
        /// </summary>
        private static string Destinazione(string lnk)
        {
            try
            {
                // WScript.Shell is created by late binding. CreateShortcut here only opens the
                // existing .lnk to read its properties.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                dynamic sc = ((dynamic)Activator.CreateInstance(t)).CreateShortcut(lnk);
                string target = sc.TargetPath;
                // Arguments are added after a single space only when they are present. The target
                // path is not put in quotes.
                string args = string.IsNullOrEmpty((string)sc.Arguments) ? "" : " " + sc.Arguments;
                // When the shortcut has no target path, the .lnk path itself is used as the
                // command.
                return string.IsNullOrEmpty(target) ? lnk : target + args;
            }
            catch { return lnk; }
        }

        // ---------- lettura ----------

        /// <summary>
        /// La lista nel suo grezzo: Registro e cartelle di avvio sempre,
        /// attività pianificate e servizi solo con conAttivita.
        /// </summary>
        public static List<Elem> ListaGrezza(bool conAttivita = false)
        {
            // Each source below has its own try, so a failure in one source still keeps the
            // entries already collected from the others.
            List<Elem> e = new List<Elem>();

            // ---------- registro ----------
            var rami = new[] {
                new { id = "HKCU",   hive = RegistryHive.CurrentUser,  vista = RegistryView.Registry64,
                      appr = "Run",   pos = "Registro utente" },
                new { id = "HKLM64", hive = RegistryHive.LocalMachine, vista = RegistryView.Registry64,
                      appr = "Run",   pos = "Registro computer" },
                new { id = "HKLM32", hive = RegistryHive.LocalMachine, vista = RegistryView.Registry32,
                      appr = "Run32", pos = "Registro computer (32 bit)" },
            };
            // On 64-bit Windows the Registry32 view of HKLM reads the redirected 32-bit Run key.
            // That key's approval value lives under the separate name "Run32".
            foreach (var r in rami)
            {
                try
                {
                    using (RegistryKey baseK = RegistryKey.OpenBaseKey(r.hive, r.vista))
                    using (RegistryKey runK = baseK.OpenSubKey(RUN))
                    {
                        // continue leaves both using blocks, so the keys are disposed even when
                        // there is no Run key.
                        if (runK == null) continue;
                        foreach (string nome in runK.GetValueNames())
                        {
                            // An empty name is the key's default value, which is not a startup
                            // entry.
                            if (string.IsNullOrEmpty(nome)) continue;
                            // Convert.ToString gives "" for null. GetValue returns expandable
                            // strings with their environment variables already expanded.
                            string comando = Convert.ToString(runK.GetValue(nome));
                            string file = Percorsi.Estrai(comando);
                            // The approval state is always read from the 64-bit view. The 32-bit
                            // branch is told apart by its "Run32" value name, not by the view.
                            using (RegistryKey stato = RegistryKey.OpenBaseKey(r.hive, RegistryView.Registry64))
                            {
                                // The Id looks like "run|HKLM32|MyApp". Admin is set for both
                                // machine branches, because changing them writes under HKLM.
                                e.Add(new Elem
                                {
                                    Id = "run|" + r.id + "|" + nome,
                                    Tipo = "run", Nome = nome, Comando = comando,
                                    Posizione = r.pos,
                                    File = file,
                                    Editore = Editore(file),
                                    Attivo = LeggiApprovato(stato, r.appr, nome),
                                    Admin = r.id != "HKCU"
                                });
                            }
                        }
                    }
                }
                catch { }
            }

            // ---------- cartelle di avvio ----------
            var cartelle = new[] {
                new { id = "utente", dir = CartellaUtente, hive = RegistryHive.CurrentUser },
                new { id = "comune", dir = CartellaComune, hive = RegistryHive.LocalMachine },
            };
            // Same pattern as the registry: folder files, with approval state kept under the
            // "StartupFolder" value name.
            foreach (var c in cartelle)
            {
                try
                {
                    // A startup folder that does not exist is skipped without adding any entries.
                    if (!Directory.Exists(c.dir)) continue;
                    foreach (string f in Directory.GetFiles(c.dir))
                    {
                        string nome = Path.GetFileName(f);
                        // desktop.ini holds the folder's shell settings and is not a startup item.
                        if (nome.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                        // Un collegamento dà il programma a cui punta; il resto dice da sé
                        // dove punta. La riga di comando completa, argomenti compresi, viene
                        // dalla destinazione.
                        string comando = nome.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? Destinazione(f) : f;
                        // The command is cut after its first ".exe" to drop arguments, and what
                        // remains is quoted for Percorsi.Estrai. For example, "C:\Tools\app.exe
                        // -min" gives fineExe = 12 and the string "\"C:\Tools\app.exe\"". A
                        // command with no ".exe" is quoted whole.
                        int fineExe = comando.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                        string file = Percorsi.Estrai("\"" + (fineExe > 0 ? comando.Substring(0, fineExe + 4) : comando) + "\"");
                        // The approval value is keyed by the file name with its extension, while
                        // Nome shows the name without it. The hive matches the folder: HKCU for
                        // the user folder, HKLM for the common one.
                        using (RegistryKey stato = RegistryKey.OpenBaseKey(c.hive, RegistryView.Registry64))
                            e.Add(new Elem
                        {
                            Id = "cartella|" + c.id + "|" + nome,
                            Tipo = "cartella", Nome = Path.GetFileNameWithoutExtension(nome),
                            Comando = comando,
                            Posizione = "Cartella Esecuzione automatica",
                            File = file,
                            Editore = Editore(file),
                            Attivo = LeggiApprovato(stato, "StartupFolder", nome),
                            Admin = c.id == "comune"
                        });
                    }
                }
                catch { }
            }

            // Without conAttivita only the registry and the folders are read, which skips the COM
            // and WMI queries.
            if (!conAttivita) return e;

            // ---------- attività pianificate ----------
            try
            {
                // Connect with no arguments connects to the local Task Scheduler as the current
                // user.
                dynamic ts = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
                ts.Connect();
                // An explicit stack walks the folder tree depth-first without recursion.
                var stack = new Stack<dynamic>();
                stack.Push(ts.GetFolder(@"\"));
                while (stack.Count > 0)
                {
                    dynamic cartella = stack.Pop();
                    string dove = (string)cartella.Path;
                    // Subfolders are pushed only after this check, so a skipped \Microsoft… folder
                    // hides its whole subtree. The prefix match also catches any root folder whose
                    // name merely begins with "Microsoft".
                    if (dove.StartsWith(@"\Microsoft", StringComparison.OrdinalIgnoreCase)) continue;

                    // GetFolders takes a flags argument that must be 0.
                    foreach (dynamic sub in cartella.GetFolders(0)) stack.Push(sub);

                    // Flag 1 (TASK_ENUM_HIDDEN) includes hidden tasks in the list.
                    foreach (dynamic attivita in cartella.GetTasks(1))
                    {
                        // The per-task try lets one unreadable task be skipped without ending the
                        // walk.
                        try
                        {
                            // la riga effettiva è in Definition.Actions, non nei riassuntivi
                            string comando = "";
                            try
                            {
                                dynamic def = attivita.Definition;
                                foreach (dynamic az in def.Actions)
                                {
                                    try
                                    {
                                        // Path and Arguments exist only on exec actions. On other
                                        // action types the access fails and is caught, which
                                        // leaves comando empty.
                                        string p = (string)az.Path;
                                        // Null arguments leave a trailing space, which is removed
                                        // by the Trim when Comando is set.
                                        comando = p + " " + (string)az.Arguments;
                                    }
                                    catch { }
                                    // The loop stops after the first action whether or not it
                                    // could be read.
                                    break;      // basta la prima azione
                                }
                            }
                            catch { }
                            string autore = "";
                            try { autore = (string)attivita.Definition.RegistrationInfo.Author ?? ""; } catch { }

                            string file = Percorsi.Estrai(comando);
                            string editore = Editore(file);
                            e.Add(new Elem
                            {
                                Id = "attivita|" + ((string)attivita.Path),
                                Tipo = "attivita", Nome = (string)attivita.Name,
                                Comando = comando.Trim(),
                                Posizione = dove,
                                File = file,
                                Editore = editore != "" ? editore : autore,
                                Attivo = (bool)attivita.Enabled,
                                Admin = true
                            });
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex) { App.Log("Attività: " + ex.Message); }

            // ---------- servizi ----------
            try
            {
                // The WMI query lists every service with its binary path, start mode and current
                // state.
                using (var s = new ManagementObjectSearcher(
                    "SELECT Name, DisplayName, PathName, StartMode, State FROM Win32_Service"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        string path = Convert.ToString(o["PathName"]);
                        // Services whose binary path lies under a \Windows\ folder are skipped. A
                        // null PathName becomes "" and passes this check.
                        if (path.IndexOf(@"\Windows\", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        string exe = Percorsi.Estrai(path);
                        string editore = Editore(exe);
                        // Publishers whose name contains "Microsoft" are skipped as well.
                        if (editore.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        string mode = Convert.ToString(o["StartMode"]);
                        // Disabled services are left out. Attiva only switches between auto and
                        // demand, so services it turns off still show up here as manual.
                        if (mode == "Disabled") continue;
                        // Only "Auto" counts as active. Every other mode, including Manual, Boot
                        // and System, is shown as "manuale".
                        e.Add(new Elem
                        {
                            Id = "servizio|" + o["Name"],
                            Tipo = "servizio", Nome = Convert.ToString(o["DisplayName"]),
                            Comando = path,
                            Posizione = (Convert.ToString(o["State"]) == "Running" ? "In esecuzione" : "Fermo")
                                        + " · avvio " + (mode == "Auto" ? "automatico" : "manuale"),
                            File = exe,
                            Editore = editore,
                            Attivo = mode == "Auto",
                            Admin = true
                        });
                    }
                }
            }
            catch (Exception ex) { App.Log("Servizi: " + ex.Message); }

            return e;
        }

        /// <summary>
        /// La lista per l'interfaccia, attività pianificate e servizi compresi.
        /// </summary>
        public static object Lista()
        {
            // Copies each Elem one to one into an anonymous object with lowercase property names
            // for the interface.
            return ListaGrezza(true)
                .Select(e => new
                {
                    id = e.Id, tipo = e.Tipo, nome = e.Nome, comando = e.Comando,
                    posizione = e.Posizione, editore = e.Editore,
                    attivo = e.Attivo, admin = e.Admin, file = e.File
                })
                .ToList();
        }

        // ---------- agire ----------

        /// <summary>
        /// Accende o spegne senza cancellare.
        /// </summary>
        public static object Attiva(string id, bool attivo)
        {
            // With a limit of 3, a name that itself contains '|' stays whole. For example,
            // "run|HKCU|a|b" gives p[2] = "a|b". Task Ids are parsed below with Substring, not
            // with p.
            var p = id.Split(new[] { '|' }, 3);
            try
            {
                // An Id with an unknown prefix matches no case. It is still logged and returns ok
                // = true.
                switch (p[0])
                {
                    case "run":
                        // Any branch other than HKCU, so both HKLM64 and HKLM32, maps to
                        // LocalMachine.
                        RegistryHive hive = p[1] == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
                        // The 64-bit view is used, as when reading. HKLM32 is distinguished only
                        // by the "Run32" value name.
                        using (RegistryKey baseK = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                            ScriviApprovato(baseK, p[1] == "HKLM32" ? "Run32" : "Run", p[2], attivo);
                        break;
                    case "cartella":
                        RegistryHive h2 = p[1] == "utente" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
                        using (RegistryKey baseK = RegistryKey.OpenBaseKey(h2, RegistryView.Registry64))
                            ScriviApprovato(baseK, "StartupFolder", p[2], attivo);
                        break;
                    case "attivita":
                        dynamic ts = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
                        ts.Connect();
                        // Example: "\Vendor\Update" gives salto = 7, folder "\Vendor" and task
                        // "Update". "\Task" gives salto = 0, so the root folder "\" is used. With
                        // no backslash, salto = -1, so the root is used and the whole string is
                        // the task name.
                        string sub = id.Substring("attivita|".Length);
                        int salto = sub.LastIndexOf('\\');
                        dynamic cartella = ts.GetFolder(salto <= 0 ? @"\" : sub.Substring(0, salto));
                        dynamic at = cartella.GetTask(sub.Substring(salto + 1));
                        // Setting Enabled on the registered task applies the change directly.
                        // Failures are handled by the catch blocks below.
                        at.Enabled = attivo;
                        break;
                    case "servizio":
                        // The name is put between double quotes on the sc.exe command line, so
                        // quotes and line breaks in it are rejected first.
                        if (p[1].IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
                            return new { ok = false, messaggio = "Nome di servizio non valido" };
                        // "demand" is manual start. Turning a service off never disables it, which
                        // keeps it in ListaGrezza's list.
                        string modo = attivo ? "auto" : "demand";   // disattivare = manuale, mai disabilitato
                        // il nome del servizio sta tra apici
                        Cmd.Esegui("sc.exe", "config \"" + p[1] + "\" start= " + modo, 30000, null, Cmd.Oem);
                        using (var sc = new ServiceController(p[1]))
                        {
                            // Example: enabling a service that is still Manual afterwards gives
                            // fatto = false ≠ true. The error message then depends on whether the
                            // program is running elevated.
                            bool fatto = sc.StartType == ServiceStartMode.Automatic;
                            if (fatto != attivo)
                                return new { ok = false, messaggio =
                                    App.IsAdmin() ? "Windows non ha permesso la modifica di questo servizio"
                                                  : "Serve avviare il programma come amministratore" };
                        }
                        break;
                }
                // Reached only when no case returned early with an error.
                App.Log("Avvio: " + id + " -> " + (attivo ? "attivo" : "disattivato"));
                return new { ok = true };
            }
            catch (UnauthorizedAccessException)
            {
                // Raised, for example, when writing under HKLM without elevation.
                return new { ok = false, messaggio = "Serve avviare il programma come amministratore" };
            }
            catch (Exception ex)
            {
                return new { ok = false, messaggio = ex.Message };
            }
        }

        /// <summary>
        /// Toglie per davvero le voci del Registro (annotandole prima in un file
        /// di testo) e i file della cartella di avvio. Attività e servizi si
        /// possono solo disattivare.
        /// </summary>
        public static object Elimina(string id)
        {
            // Same Id split as Attiva.
            var p = id.Split(new[] { '|' }, 3);
            try
            {
                if (p[0] == "run")
                {
                    RegistryHive hive = p[1] == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
                    // Unlike Attiva, deletion needs the 32-bit view for HKLM32, because the value
                    // itself lives in the redirected Run key.
                    RegistryView vista = p[1] == "HKLM32" ? RegistryView.Registry32 : RegistryView.Registry64;
                    using (RegistryKey baseK = RegistryKey.OpenBaseKey(hive, vista))
                    using (RegistryKey runK = baseK.OpenSubKey(RUN, true))
                    {
                        // copia della voce prima di cancellarla
                        Directory.CreateDirectory(Path.Combine(App.DirDocumenti, "Backup registro"));
                        // A line with the time, branch, name and current value is appended before
                        // deleting, so the command can be restored by hand. The folder is created
                        // first.
                        File.AppendAllText(Path.Combine(App.DirDocumenti, "Backup registro", "avvio-eliminati.txt"),
                            DateTime.Now + "  " + p[1] + @"\Run  " + p[2] + " = " + runK.GetValue(p[2]) + Environment.NewLine);
                        // With throwOnMissingValue set to false, a value that has already
                        // disappeared does not raise an error.
                        runK.DeleteValue(p[2], false);
                    }
                }
                else if (p[0] == "cartella")
                {
                    // p[2] is the file name with its extension, exactly as stored in the Id.
                    string dir = p[1] == "utente" ? CartellaUtente : CartellaComune;
                    // The file's approval value under StartupFolder is not touched.
                    Strumenti.Cestina(new List<string> { Path.Combine(dir, p[2]) });
                }
                else
                {
                    // Reached for tasks, services and any other prefix.
                    return new { ok = false, messaggio = "Per attività e servizi usa Disattiva" };
                }
                return new { ok = true };
            }
            catch (Exception ex)
            {
                return new { ok = false, messaggio = ex.Message };
            }
        }

        // ---------- estensioni ----------

        /// <summary>
        /// Le estensioni dei browser.
        ///
        /// Chromium tiene una cartella per ogni estensione, una sottocartella per
        /// ogni versione con sopra un manifest.json: l'ultima versione è la presa
        /// di riferimento. I nomi internazionalizzati ("__MSG_nome__") hanno la
        /// loro traduzione in _locales, e resta la chiave quando non si trova.
        /// </summary>
        public static object Estensioni()
        {
            var lista = new List<object>();
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // pagina da aprire per spegnerne e mostrarne una
            var chrome = new[] {
                new[] { "Google Chrome", Path.Combine(local, @"Google\Chrome\User Data"),                       "chrome://extensions" },
                new[] { "Microsoft Edge", Path.Combine(local, @"Microsoft\Edge\User Data"),                     "edge://extensions" },
                new[] { "Brave",         Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data"),         "brave://extensions" },
                new[] { "Opera",          Path.Combine(roaming, @"Opera Software\Opera Stable"),                 "opera://extensions" },
            };
            // Each row holds the browser label, its user-data folder, and the extensions page to
            // show the user.
            foreach (var b in chrome)
            {
                if (!Directory.Exists(b[1])) continue;
                var profili = new List<string>();
                // In the single-profile layout, Extensions sits directly in the data folder.
                // Otherwise, each subfolder that contains Extensions counts as a profile.
                if (Directory.Exists(Path.Combine(b[1], "Extensions"))) profili.Add(b[1]);       // profilo unico
                try { profili.AddRange(Directory.GetDirectories(b[1]).Where(d => Directory.Exists(Path.Combine(d, "Extensions")))); }
                catch { }
                foreach (string prof in profili)
                {
                    foreach (string extDir in Directory.GetDirectories(Path.Combine(prof, "Extensions")))
                    {
                        try
                        {
                            // Version folders ("1.10.0_0") are sorted descending by version number,
                            // and the first one is taken.
                            string versione = Directory.GetDirectories(extDir)
                                .OrderByDescending(x => { Version v; return Version.TryParse(Path.GetFileName(x).Split('_')[0], out v) ? v : new Version(); }).FirstOrDefault();
                            // Folder names whose part before '_' does not parse as a Version sort
                            // as 0.0, behind any real version. For example, "1.10.0_0" comes
                            // before "1.9.2_0" because the comparison is numeric, not text.
                            if (versione == null) continue;
                            // A missing or unreadable manifest throws. The catch below then skips
                            // just that extension.
                            var man = App.Json.Deserialize<Dictionary<string, object>>(
                                File.ReadAllText(Path.Combine(versione, "manifest.json")));
                            string nome = Convert.ToString(man.ContainsKey("name") ? man["name"] : "");
                            if (nome.StartsWith("__MSG_")) nome = Messaggio(versione, man, nome);
                            string desc = Convert.ToString(man.ContainsKey("description") ? man["description"] : "");
                            if (desc.StartsWith("__MSG_")) desc = Messaggio(versione, man, desc);
                            string id = Path.GetFileName(extDir);
                            // A "temp" folder and any extension left without a name are skipped.
                            if (id == "temp" || string.IsNullOrWhiteSpace(nome)) continue;
                            lista.Add(new { browser = b[0], profilo = Path.GetFileName(prof),
                                            id = id, nome = nome, descrizione = desc,
                                            versione = Path.GetFileName(versione).Split('_')[0],
                                            pagina = b[2] });
                        }
                        catch { }
                    }
                }
            }

            // Firefox tiene tutto in extensions.json all'interno di ogni profilo
            string ffProfili = Path.Combine(roaming, @"Mozilla\Firefox\Profiles");
            if (Directory.Exists(ffProfili))
            {
                foreach (string prof in Directory.GetDirectories(ffProfili))
                {
                    string json = Path.Combine(prof, "extensions.json");
                    if (!File.Exists(json)) continue;
                    try
                    {
                        var root = App.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(json));
                        // The try covers a whole profile, so a malformed entry ends the listing
                        // for the rest of that profile only.
                        foreach (Dictionary<string, object> add in (ArrayList)root["addons"])
                        {
                            // Only add-ons of type "extension" are kept.
                            if (Convert.ToString(add["type"]) != "extension") continue;
                            if (Convert.ToString(add["location"]) == "app-builtin") continue;           // parte di Firefox
                            if (Convert.ToString(add["location"]) == "app-system-defaults") continue;   // componenti di sistema
                            // Without defaultLocale, the add-on's id is used as its name.
                            var loc = add["defaultLocale"] as Dictionary<string, object>;
                            lista.Add(new { browser = "Mozilla Firefox", profilo = Path.GetFileName(prof),
                                            id = Convert.ToString(add["id"]),
                                            nome = loc != null ? Convert.ToString(loc["name"]) : Convert.ToString(add["id"]),
                                            descrizione = loc != null && loc.ContainsKey("description") ? Convert.ToString(loc["description"]) : "",
                                            versione = Convert.ToString(add["version"]),
                                            pagina = "about:addons" });
                        }
                    }
                    catch { }
                }
            }
            return lista;
        }

        /// <summary>
        /// Risolve un "__MSG_nome__": prima in italiano, poi nella lingua
        /// predefinita dell'estensione, poi in inglese. Le chiavi si confrontano
        /// senza badare a maiuscole e minuscole.
        /// </summary>
        private static string Messaggio(string dir, Dictionary<string, object> man, string chiave)
        {
            // For example, "__MSG_appName__" → Substring(6) gives "appName__" → TrimEnd gives
            // "appName". TrimEnd removes every trailing underscore.
            string chiavePulita = chiave.Substring(6).TrimEnd('_');
            // Falls back to "en" when the manifest has no default_locale.
            string fondo = man.ContainsKey("default_locale") ? Convert.ToString(man["default_locale"]) : "en";
            // Languages are tried in this order; the first file that contains the key wins. A
            // repeated language is simply checked twice.
            foreach (string lingua in new[] { "it", fondo, "en", "en_US" })
            {
                string file = Path.Combine(dir, "_locales", lingua, "messages.json");
                if (!File.Exists(file)) continue;
                try
                {
                    var msg = App.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
                    // The keys are scanned one by one, and the first case-insensitive match
                    // returns its "message" field.
                    foreach (var kv in msg)
                        if (string.Equals(kv.Key, chiavePulita, StringComparison.OrdinalIgnoreCase))
                            return Convert.ToString(((Dictionary<string, object>)kv.Value)["message"]);
                }
                catch { }
            }
            // When no locale file has the key, the cleaned key itself is returned.
            return chiavePulita;
        }

        /// <summary>
        /// One startup item. Admin is set for everything outside the current user's Run key and
        /// startup folder, since changing those items touches machine-wide settings.
        /// </summary>
        public class Elem
        {
            /// <summary>
            /// Encodes the source and the key separated by '|'; Attiva and Elimina parse it back to
            /// find the item.
            /// </summary>
            public string Id;
            public string Tipo;
            public string Nome;
            public string Comando;
            public string Posizione;
            public string Editore;
            public string File;
            /// <summary>
            /// For Run and folder entries this comes from StartupApproved, for tasks from Enabled,
            /// and for services it is true only when the start mode is Auto.
            /// </summary>
            public bool Attivo;
            public bool Admin;
        }
    }
}
