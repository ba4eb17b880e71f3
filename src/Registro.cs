/*
 * Finds entries in App Paths, SharedDLLs and MuiCache whose target path no longer exists, and
 * deletes the chosen ones after appending a copy of each to a .reg file. Scansiona walks the fixed
 * list of places and gives each finding an id made of type, root and entry name. Ripara parses
 * those ids back, looks the place up again, and exports each entry before deleting it. The export
 * helpers write regedit's text format, and Programmi uses them for its own backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace DalveVik
{
    /// <summary>
    /// Pulizia del Registro: le voci che puntano a file che non ci sono più.
    ///
    /// Si guardano i posti che nessun'altra parte del programma copre già
    /// (le chiavi Run sono di Avvio, le disinstallazioni di Programmi):
    /// App Paths, SharedDLLs e MUICache. Prima di togliere una voce la si
    /// copia in un file .reg in "Backup registro", che si riapre con un doppio clic.
    /// </summary>
    public static class Registro
    {
        private class Luogo
        {
            /// <summary>
            /// Tipo and Ramo together select a place when an id is read back. Chiave is the path
            /// under the hive.
            /// </summary>
            public string Tipo, Nome, Ramo, Chiave;
            public RegistryHive Hive;
            public bool SottoChiavi;    // la voce è una sottochiave, non un valore
        }

        private const string APPPATHS = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
        /// <summary>
        /// App Paths appears once per hive, and the pair of type and root keeps the two places
        /// apart.
        /// </summary>
        private static readonly Luogo[] luoghi = {
            new Luogo { Tipo = "apppath", Nome = "Percorso di un programma", Ramo = "HKCU", Hive = RegistryHive.CurrentUser, Chiave = APPPATHS, SottoChiavi = true },
            new Luogo { Tipo = "apppath", Nome = "Percorso di un programma", Ramo = "HKLM", Hive = RegistryHive.LocalMachine, Chiave = APPPATHS, SottoChiavi = true },
            new Luogo { Tipo = "shareddll", Nome = "DLL condivisa", Ramo = "HKLM", Hive = RegistryHive.LocalMachine, Chiave = @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs" },
            new Luogo { Tipo = "muicache", Nome = "Nome di un programma aperto", Ramo = "HKCU", Hive = RegistryHive.CurrentUser, Chiave = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache" },
        };

        private static bool Manca(string file)
        {
            // Only a rooted path that is neither a file nor a folder counts as missing. Relative
            // names, and paths with invalid characters, are never reported.
            try { return Path.IsPathRooted(file) && !File.Exists(file) && !Directory.Exists(file); }
            catch { return false; }
        }

        public static List<object> Scansiona()
        {
            var lista = new List<object>();
            foreach (Luogo lu in luoghi)
            {
                try
                {
                    using (RegistryKey baseK = RegistryKey.OpenBaseKey(lu.Hive, RegistryView.Registry64))
                    using (RegistryKey k = baseK.OpenSubKey(lu.Chiave))
                    {
                        if (k == null) continue;
                        IEnumerable<string> nomi = lu.SottoChiavi ? k.GetSubKeyNames() : k.GetValueNames();
                        foreach (string nome in nomi)
                        {
                            string file;
                            if (lu.SottoChiavi)
                                using (RegistryKey s = k.OpenSubKey(nome)) file = Percorsi.Estrai(Convert.ToString(s == null ? null : s.GetValue("")));
                            // MUICache: "C:\...\prog.exe.FriendlyAppName"; SharedDLLs: il percorso intero.
                            else file = lu.Tipo == "muicache" ? Percorsi.Estrai(nome) : Environment.ExpandEnvironmentVariables(nome);
                            if (!Manca(file)) continue;
                            lista.Add(new { id = lu.Tipo + "|" + lu.Ramo + "|" + nome, tipo = lu.Nome,
                                            chiave = lu.Ramo + @"\" + lu.Chiave, voce = nome, punta = file });
                        }
                    }
                }
                catch (Exception ex) { App.Log("Registro " + lu.Chiave + ": " + ex.Message); }
            }
            return lista;
        }

        public static object Ripara(List<string> ids)
        {
            int ok = 0; var err = new List<string>();
            // One backup file serves the whole batch. The file itself is created only when the
            // first entry is written to it.
            string backup = FileBackup("registro");
            foreach (string id in ids)
            {
                // The id is split into at most three parts, so an entry name that itself contains
                // '|' stays whole.
                var p = id.Split(new[] { '|' }, 3);
                try
                {
                    Luogo lu = luoghi.FirstOrDefault(x => p.Length == 3 && x.Tipo == p[0] && x.Ramo == p[1]);
                    if (lu == null) throw new Exception("voce sconosciuta");
                    using (RegistryKey baseK = RegistryKey.OpenBaseKey(lu.Hive, RegistryView.Registry64))
                    using (RegistryKey k = baseK.OpenSubKey(lu.Chiave, true))
                    {
                        string nomeChiave = NomeRamo(lu.Hive) + @"\" + lu.Chiave;
                        if (lu.SottoChiavi)
                        {
                            using (RegistryKey s = k == null ? null : k.OpenSubKey(p[2]))
                            {
                                if (s == null) throw new Exception("voce non più presente");
                                // The subkey is exported with everything below it before
                                // DeleteSubKeyTree removes it.
                                Salva(backup, Esporta(s, nomeChiave + @"\" + p[2]));
                            }
                            k.DeleteSubKeyTree(p[2]);
                        }
                        else
                        {
                            // An entry that has gone since the scan fails on its own and lands in
                            // the error list, while the other ids still go ahead.
                            if (k == null || k.GetValue(p[2]) == null) throw new Exception("voce non più presente");
                            Salva(backup, "[" + nomeChiave + "]\r\n" + Valore(k, p[2]) + "\r\n\r\n");
                            k.DeleteValue(p[2]);
                        }
                    }
                    ok++;
                }
                catch (Exception ex) { err.Add(p[p.Length - 1] + ": " + ex.Message); }
            }
            App.Log("Registro: riparate " + ok + " voci, copia in " + backup);
            return new { riparati = ok, errori = err, backup };
        }

        // ---------- copie .reg ----------

        public static string NomeRamo(RegistryHive h)
        {
            // Only the two hives used here are named, and any other hive yields the machine name.
            return h == RegistryHive.CurrentUser ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
        }

        public static string FileBackup(string cosa)
        {
            string dir = Directory.CreateDirectory(Path.Combine(App.DirDocumenti, "Backup registro")).FullName;
            // The name carries the time to the second, so two calls within the same second share
            // one file, and Salva appends to it.
            return Path.Combine(dir, cosa + "-" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".reg");
        }

        /// <summary>
        /// Aggiunge al file .reg, che nasce con l'intestazione di regedit; si
        /// scrive prima di cancellare, così nulla sparisce senza copia.
        /// </summary>
        public static void Salva(string file, string testo)
        {
            // The regedit header is added only when the file is new. UTF-16 is the encoding of
            // regedit's version 5.00 files.
            if (!File.Exists(file)) testo = "Windows Registry Editor Version 5.00\r\n\r\n" + testo;
            File.AppendAllText(file, testo, Encoding.Unicode);
        }

        public static string Esporta(RegistryKey k, string nome)
        {
            // Writes the key header, its values and a blank line, then each subkey recursively
            // under the extended name. A subkey that opens as null is left out.
            var sb = new StringBuilder("[" + nome + "]\r\n");
            foreach (string v in k.GetValueNames()) sb.Append(Valore(k, v)).Append("\r\n");
            sb.Append("\r\n");
            foreach (string s in k.GetSubKeyNames())
                using (RegistryKey sk = k.OpenSubKey(s)) if (sk != null) sb.Append(Esporta(sk, nome + @"\" + s));
            return sb.ToString();
        }

        private static string Valore(RegistryKey k, string nome)
        {
            string n = nome == "" ? "@" : "\"" + Esc(nome) + "\"";
            // Reading the value unexpanded keeps %variables% in expandable strings as they are
            // stored.
            object v = k.GetValue(nome, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            switch (k.GetValueKind(nome))
            {
                case RegistryValueKind.String: return n + "=\"" + Esc(Convert.ToString(v)) + "\"";
                // DWORD values are written as eight hex digits: 255 gives 000000ff and -1 gives
                // ffffffff.
                case RegistryValueKind.DWord: return n + "=dword:" + Convert.ToInt32(v).ToString("x8");
                case RegistryValueKind.QWord: return n + "=hex(b):" + Hex(BitConverter.GetBytes(Convert.ToInt64(v)));
                // Expandable strings are written as UTF-16 bytes with a terminating null.
                // Multi-strings join their items with nulls and end with two.
                case RegistryValueKind.ExpandString: return n + "=hex(2):" + Hex(Encoding.Unicode.GetBytes(v + "\0"));
                case RegistryValueKind.MultiString: return n + "=hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Join("\0", (string[])v) + "\0\0"));
                // Binary values and any other kinds are written as hex bytes. A value that isn't a
                // byte array becomes an empty list.
                default: return n + "=hex:" + Hex(v as byte[] ?? new byte[0]);
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; the other order would also double the
        /// backslash added before each quote.
        /// </summary>
        private static string Esc(string s) { return s.Replace(@"\", @"\\").Replace("\"", "\\\""); }
        /// <summary>
        /// BitConverter gives "0A-FF", which becomes "0a,ff" as .reg files write it.
        /// </summary>
        private static string Hex(byte[] b) { return BitConverter.ToString(b).Replace('-', ',').ToLowerInvariant(); }
    }
}
