/*
 * Lists installed programs from the Uninstall keys of three registry views and acts on one entry
 * at a time by its id, which is the view label and the subkey name joined with '|'. Lista filters
 * out components and updates, and marks entries whose known install folder has gone. Disinstalla
 * launches the entry's own uninstaller. RimuoviVoce deletes an entry only when its folder is known
 * and missing, after exporting it to a .reg file through Registro.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace DalveVik
{
    /// <summary>
    /// I programmi installati, dalle chiavi Uninstall: del computer a 64 e a 32
    /// bit e dell'utente. Le voci rimaste senza programma si possono togliere,
    /// dopo averle copiate in un file .reg in "Backup registro".
    /// </summary>
    public static class Programmi
    {
        private const string UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// These keys are also the first part of each id. The 32-bit machine entries are reached
        /// through RegistryView.Registry32.
        /// </summary>
        private static readonly Dictionary<string, Tuple<RegistryHive, RegistryView>> rami = new Dictionary<string, Tuple<RegistryHive, RegistryView>>
        {
            { "HKLM64", Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry64) },
            { "HKLM32", Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry32) },
            { "HKCU", Tuple.Create(RegistryHive.CurrentUser, RegistryView.Registry64) },
        };

        /// <summary>
        /// Returns null when the Uninstall key is absent. An unknown view label throws from the
        /// dictionary lookup.
        /// </summary>
        private static RegistryKey Apri(string ramo, bool scrivi = false)
        {
            var r = rami[ramo];
            using (RegistryKey baseK = RegistryKey.OpenBaseKey(r.Item1, r.Item2))
                return baseK.OpenSubKey(UNINSTALL, scrivi);
        }

        /// <summary>
        /// La cartella del programma: InstallLocation, altrimenti quella della
        /// sua icona; null se la voce non lo dice.
        /// </summary>
        private static string Cartella(RegistryKey k)
        {
            // Convert.ToString turns a missing value into an empty string, so no null test is
            // needed here.
            string dir = Convert.ToString(k.GetValue("InstallLocation")).Trim().Trim('"');
            if (dir != "") return dir;
            // DisplayIcon may end with an icon index, as in "C:\P\app.exe,0", so only the part
            // before the first comma is used. A path that isn't rooted gives null.
            string icona = Percorsi.Estrai(Convert.ToString(k.GetValue("DisplayIcon")).Split(',')[0]);
            try { return icona != "" && Path.IsPathRooted(icona) ? Path.GetDirectoryName(icona) : null; }
            catch { return null; }
        }

        public static object Lista()
        {
            var lista = new List<object>();
            foreach (string ramo in rami.Keys)
            {
                try
                {
                    using (RegistryKey u = Apri(ramo))
                    {
                        if (u == null) continue;
                        foreach (string sub in u.GetSubKeyNames())
                        {
                            using (RegistryKey k = u.OpenSubKey(sub))
                            {
                                string nome = k == null ? "" : Convert.ToString(k.GetValue("DisplayName"));
                                if (string.IsNullOrWhiteSpace(nome)) continue;
                                // Componenti di sistema e aggiornamenti non sono programmi da scegliere.
                                if (Convert.ToInt32(k.GetValue("SystemComponent") ?? 0) == 1) continue;
                                // Entries that name a parent key are left out.
                                if (k.GetValue("ParentKeyName") != null) continue;
                                string tipo = Convert.ToString(k.GetValue("ReleaseType"));
                                if (tipo.IndexOf("Update", StringComparison.OrdinalIgnoreCase) >= 0 || tipo == "Hotfix") continue;
                                string data = Convert.ToString(k.GetValue("InstallDate"));
                                // An eight-character yyyyMMdd value becomes yyyy-MM-dd. Any other
                                // form passes through unchanged.
                                if (data.Length == 8) data = data.Substring(0, 4) + "-" + data.Substring(4, 2) + "-" + data.Substring(6, 2);
                                string dir = Cartella(k);
                                // EstimatedSize is in kilobytes, so 2048 becomes 2097152 bytes.
                                // esiste is false only when a folder is known and missing, which
                                // is the only case RimuoviVoce accepts.
                                lista.Add(new
                                {
                                    id = ramo + "|" + sub,
                                    nome = nome.Trim(),
                                    editore = Convert.ToString(k.GetValue("Publisher")),
                                    versione = Convert.ToString(k.GetValue("DisplayVersion")),
                                    taglia = Convert.ToInt64(k.GetValue("EstimatedSize") ?? 0) * 1024,
                                    data,
                                    cartella = dir,
                                    esiste = dir == null || Directory.Exists(dir),
                                    disinstallabile = k.GetValue("UninstallString") != null
                                });
                            }
                        }
                    }
                }
                catch (Exception ex) { App.Log("Programmi " + ramo + ": " + ex.Message); }
            }
            return lista;
        }

        public static object Disinstalla(string id)
        {
            // The id is split into at most two parts, so a subkey name that contains '|' stays
            // whole.
            var p = id.Split(new[] { '|' }, 2);
            try
            {
                string cmd;
                using (RegistryKey u = Apri(p[0]))
                using (RegistryKey k = u == null ? null : u.OpenSubKey(p[1]))
                    cmd = k == null ? "" : Environment.ExpandEnvironmentVariables(Convert.ToString(k.GetValue("UninstallString"))).Trim();
                if (cmd == "") return new { ok = false, messaggio = "Il programma non ha un disinstallatore" };
                // Il programma e i suoi argomenti: "C:\P\unins000.exe" /x oppure MsiExec.exe /X{...}
                string exe = Percorsi.Estrai(cmd);
                // When the command is quoted, the arguments start after the closing quote;
                // otherwise they start after the extracted program. For "MsiExec.exe /X{...}" the
                // program is 11 characters long and the arguments are "/X{...}". A missing closing
                // quote gives 0, and so no arguments.
                int fine = cmd.StartsWith("\"") ? cmd.IndexOf('"', 1) + 1 : exe.Length;
                string args = fine <= 0 || fine >= cmd.Length ? "" : cmd.Substring(fine).Trim();
                // The program is started through the shell, and the method returns as soon as it
                // is launched, not when uninstalling ends.
                Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
                App.Log("Programmi: disinstallazione avviata " + id);
                return new { ok = true };
            }
            catch (Exception ex)
            {
                return new { ok = false, messaggio = ex.Message };
            }
        }

        public static object RimuoviVoce(string id)
        {
            var p = id.Split(new[] { '|' }, 2);
            try
            {
                using (RegistryKey u = Apri(p[0], true))
                {
                    using (RegistryKey k = u == null ? null : u.OpenSubKey(p[1]))
                    {
                        if (k == null) return new { ok = false, messaggio = "Voce non trovata" };
                        string dir = Cartella(k);
                        // A null folder means the entry can't be shown to be orphaned, so it is
                        // refused just like an installed program.
                        if (dir == null || Directory.Exists(dir))
                            return new { ok = false, messaggio = "Il programma è ancora installato: usa Disinstalla" };
                        var r = rami[p[0]];
                        // The 32-bit view lives under WOW6432Node in the native registry, so the
                        // exported key name is rewritten to that path. Double-clicking the .reg
                        // file then restores the key where it was.
                        Registro.Salva(Registro.FileBackup("programmi"), Registro.Esporta(k, Registro.NomeRamo(r.Item1) + @"\" + (p[0] == "HKLM32" ? UNINSTALL.Replace(@"SOFTWARE\", @"SOFTWARE\WOW6432Node\") : UNINSTALL) + @"\" + p[1]));
                    }
                    // The entry key has already been disposed when its tree is deleted through the
                    // parent, which Apri opened writable.
                    u.DeleteSubKeyTree(p[1]);
                }
                App.Log("Programmi: voce rimossa " + id);
                return new { ok = true };
            }
            catch (UnauthorizedAccessException)
            {
                // Deleting under HKLM without administrator rights ends up here.
                return new { ok = false, messaggio = "Serve avviare il programma come amministratore" };
            }
            catch (Exception ex)
            {
                return new { ok = false, messaggio = ex.Message };
            }
        }
    }
}
