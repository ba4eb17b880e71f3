/*
 * Lists running programs grouped by name and lets the caller lower, restore or end them, trim
 * their memory and switch the power plan. Lowering works in two places: the priority of the
 * running processes, and a CpuPriorityClass value under the program's Image File Execution Options
 * key. Processi reports a program as at rest if either place says so, and Sveglia undoes both.
 * Power plans are read from powercfg /list, and a plan is activated only when its GUID appears
 * there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DalveVik
{
    /// <summary>
    /// Programmi in esecuzione, "a riposo" (priorità minima, ora e ai prossimi
    /// avvii tramite Image File Execution Options), memoria e piani di energia.
    /// </summary>
    public static class Prestazioni
    {
        private const string IFEO = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";
        private const int PRIORITA_MINIMA = 1;  // CpuPriorityClass: 1 = Idle

        /// <summary>
        /// Trims the working set of the process behind the handle and returns false when that
        /// fails.
        /// </summary>
        [DllImport("psapi.dll")]
        static extern bool EmptyWorkingSet(IntPtr h);

        /// <summary>
        /// Returns true only when the program's PerfOptions key exists and holds the idle class. A
        /// missing value counts as 0, and any registry error gives false.
        /// </summary>
        private static bool ARiposo(string nome)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(IFEO + nome + ".exe\\PerfOptions"))
                    return k != null && Convert.ToInt32(k.GetValue("CpuPriorityClass") ?? 0) == PRIORITA_MINIMA;
            }
            catch { return false; }
        }

        public static object Processi()
        {
            int io = Process.GetCurrentProcess().Id;
            // Un processo che finisce mentre si legge non ha più nome: resta fuori.
            Func<Process, string> nome = p => { try { return p.ProcessName; } catch { return null; } };
            // Our own process and process IDs 4 and below are left out. The rest are grouped
            // case-insensitively by name, and the groups are sorted by the total memory of their
            // instances.
            return Process.GetProcesses().Where(p => p.Id != io && p.Id > 4 && nome(p) != null).GroupBy(nome, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    string exe = "";
                    bool idle = false;
                    foreach (var p in g)
                    {
                        // The path comes from the first instance whose main module can be read.
                        // Access errors leave it empty and move on to the next instance.
                        try { if (exe == "") exe = p.MainModule.FileName; } catch { }
                        try { idle |= p.PriorityClass == ProcessPriorityClass.Idle; } catch { }
                    }
                    // The working set of an instance that can no longer be read counts as zero.
                    long mem = g.Sum(p => { try { return p.WorkingSet64; } catch { return 0L; } });
                    return new { nome = g.Key, quanti = g.Count(), memoria = mem, exe, riposo = idle || ARiposo(g.Key) };
                })
                .OrderByDescending(x => x.memoria).ToList();
        }

        private static int Priorita(string nome, ProcessPriorityClass c)
        {
            int n = 0;
            // Counts only the processes whose priority was actually changed. Processes that refuse
            // access are skipped without error.
            foreach (var p in Process.GetProcessesByName(nome)) { try { p.PriorityClass = c; n++; } catch { } }
            return n;
        }

        public static object Riposo(string nome, string exe)
        {
            int n = Priorita(nome, ProcessPriorityClass.Idle);
            // The registry key is named after the executable's file name when it is known,
            // otherwise after the process name plus ".exe".
            string file = string.IsNullOrEmpty(exe) ? nome + ".exe" : System.IO.Path.GetFileName(exe);
            try
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(IFEO + file + "\\PerfOptions"))
                    k.SetValue("CpuPriorityClass", PRIORITA_MINIMA, RegistryValueKind.DWord);
            }
            catch (Exception)
            {
                // Writing under HKLM can fail without administrator rights. The change to the
                // running processes still stands, so ok means at least one process was lowered.
                return new { ok = n > 0, processi = n, messaggio = "Messo a riposo solo ora: per i prossimi avvii serve avviare il programma come amministratore" };
            }
            App.Log("Prestazioni: a riposo " + file);
            return new { ok = true, processi = n, messaggio = (string)null };
        }

        public static object Sveglia(string nome)
        {
            int n = Priorita(nome, ProcessPriorityClass.Normal);
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(IFEO + nome + ".exe", true))
                {
                    if (k != null)
                    {
                        // The value is removed first. PerfOptions goes next, but only if it is now
                        // empty, and then the program's own key, only if that is empty too, so any
                        // other settings stored there survive.
                        using (RegistryKey po = k.OpenSubKey("PerfOptions", true))
                            if (po != null) po.DeleteValue("CpuPriorityClass", false);
                        using (RegistryKey po = k.OpenSubKey("PerfOptions"))
                            if (po != null && po.ValueCount == 0 && po.SubKeyCount == 0) k.DeleteSubKey("PerfOptions");
                    }
                }
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(IFEO + nome + ".exe"))
                    if (k != null && k.ValueCount == 0 && k.SubKeyCount == 0) Registry.LocalMachine.DeleteSubKey(IFEO + nome + ".exe");
            }
            catch (Exception)
            {
                return new { ok = false, processi = n, messaggio = "Serve avviare il programma come amministratore" };
            }
            App.Log("Prestazioni: sveglio " + nome);
            return new { ok = true, processi = n, messaggio = (string)null };
        }

        public static object Chiudi(string nome)
        {
            int io = Process.GetCurrentProcess().Id, n = 0;
            var err = new List<string>();
            foreach (var p in Process.GetProcessesByName(nome))
            {
                if (p.Id == io) continue;
                try { p.Kill(); n++; } catch (Exception e) { err.Add(e.Message); }
            }
            return new { ok = n > 0, chiusi = n, messaggio = err.Count > 0 ? string.Join("; ", err.Distinct()) : null };
        }

        public static object LiberaRam()
        {
            long liberati = 0;
            int ridotti = 0;
            // A process whose handle can't be opened throws and is skipped, so the count covers
            // only the processes actually trimmed.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    long prima = p.WorkingSet64;
                    if (!EmptyWorkingSet(p.Handle)) continue;
                    // Refresh drops the cached process data; without it, WorkingSet64 would return
                    // the value read before the trim. A working set that grew in the meantime
                    // counts as zero freed.
                    p.Refresh();
                    liberati += Math.Max(0, prima - p.WorkingSet64);
                    ridotti++;
                }
                catch { }
            }
            App.Log("Libera RAM: " + liberati + " byte");
            return new { liberati, processi = ridotti };
        }

        /// <summary>
        /// Con un piano lo attiva; in ogni caso risponde i piani di
        /// "powercfg /list" e quello attivo (segnato con l'asterisco).
        /// </summary>
        public static object Energia(string piano)
        {
            var piani = Piani();
            if (!string.IsNullOrEmpty(piano))
            {
                // The plan must be one of the listed GUIDs before it is put on the powercfg
                // command line.
                if (!piani.Any(x => x.Item1.Equals(piano, StringComparison.OrdinalIgnoreCase)))
                    return new { ok = false, messaggio = "Piano di energia non trovato", piani = Elenco(piani) };
                Cmd.Esegui("powercfg.exe", "/setactive " + piano, 30000, null, Cmd.Oem);
                piani = Piani();
                App.Log("Energia: piano " + piano);
            }
            var attivo = piani.FirstOrDefault(x => x.Item3);
            // When a plan was requested, ok holds only if the freshly read list marks that plan as
            // active.
            return new { ok = string.IsNullOrEmpty(piano) || (attivo != null && attivo.Item1.Equals(piano, StringComparison.OrdinalIgnoreCase)), messaggio = (string)null, piani = Elenco(piani) };
        }

        private static List<Tuple<string, string, bool>> Piani()
        {
            // Matches a GUID, then the plan name in parentheses, then an optional asterisk that
            // marks the active plan.
            var re = new Regex(@"([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\s+\((.*)\)\s*(\*)?");
            return Cmd.Esegui("powercfg.exe", "/list", 30000, null, Cmd.Oem).Split('\n')
                .Select(r => re.Match(r)).Where(m => m.Success)
                .Select(m => Tuple.Create(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Success)).ToList();
        }

        private static object Elenco(List<Tuple<string, string, bool>> piani)
        {
            return piani.Select(x => new { guid = x.Item1, nome = x.Item2, attivo = x.Item3 }).ToList();
        }
    }
}
