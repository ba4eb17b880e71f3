/*
 * Reads a summary of the PC, mostly from the 64-bit HKLM view of the Registry with Environment as
 * fallback, and runs powercfg to write a battery report. Leggi is the shared reader: a missing
 * key, a missing value or any exception all become null, and Convert.ToString turns null into "",
 * so callers test for empty strings. Info calls NomeOs and Strumenti.Unita. ReportBatteria writes
 * into App.DirDocumenti.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace DalveVik
{
    /// <summary>
    /// Il riassunto del PC e il rapporto sulla batteria.
    /// </summary>
    public static class Sistema
    {
        /// <summary>
        /// Asking for the 64-bit view keeps a 32-bit process from having its reads redirected to
        /// the WOW6432Node copies of these keys.
        /// </summary>
        private static object Leggi(string chiave, string valore)
        {
            try
            {
                using (RegistryKey baseK = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = baseK.OpenSubKey(chiave))
                    return k == null ? null : k.GetValue(valore);
            }
            catch { return null; }
        }

        /// <summary>
        /// "Windows 11 Pro 23H2 (build 22631)". Windows 11 scrive ancora "Windows 10"
        /// in ProductName: lo dice la build, da 22000 in su.
        /// </summary>
        public static string NomeOs()
        {
            const string CV = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            string nome = Convert.ToString(Leggi(CV, "ProductName"));
            if (nome == "") return Environment.OSVersion.VersionString;
            string ver = Convert.ToString(Leggi(CV, "DisplayVersion"));
            string build = Convert.ToString(Leggi(CV, "CurrentBuild"));
            int n;
            // A non-numeric or missing build leaves the name unchanged. Empty parts are dropped,
            // so with no DisplayVersion and build 19045 the result is "Windows 10 Pro (build
            // 19045)".
            if (int.TryParse(build, out n) && n >= 22000) nome = nome.Replace("Windows 10", "Windows 11");
            return nome + (ver != "" ? " " + ver : "") + (build != "" ? " (build " + build + ")" : "");
        }

        public static object Info()
        {
            // Trim removes padding around the stored name. If the key is missing, the value comes
            // back as "" and the environment variable is used instead.
            string cpu = Convert.ToString(Leggi(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")).Trim();
            if (cpu == "") cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";
            ulong totale = 0, libera = 0;
            try
            {
                // Both values are in bytes. If this fails they stay 0 and only a log line is
                // written.
                var ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
                totale = ci.TotalPhysicalMemory; libera = ci.AvailablePhysicalMemory;
            }
            catch (Exception e) { App.Log("Memoria: " + e.Message); }
            // Il contatore ad alta risoluzione parte con il sistema.
            TimeSpan acceso = TimeSpan.FromSeconds(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
            // The uptime is truncated, not rounded: 100000 seconds gives TotalDays 1.157, cast to
            // 1, then 3 hours and 46 minutes, and the 40 seconds are dropped.
            return new
            {
                os = NomeOs(),
                pc = Environment.MachineName,
                utente = Environment.UserName,
                processore = cpu,
                core = Environment.ProcessorCount,
                bit64 = Environment.Is64BitOperatingSystem,
                memoriaTotale = totale,
                memoriaLibera = libera,
                unita = Strumenti.Unita(),
                acceso = (int)acceso.TotalDays + " giorni, " + acceso.Hours + " ore, " + acceso.Minutes + " minuti"
            };
        }

        public static object ReportBatteria()
        {
            // The folder is created if it is missing. The old report is deleted so that
            // File.Exists below can only see a file written by this run.
            string file = Path.Combine(Directory.CreateDirectory(App.DirDocumenti).FullName, "rapporto-batteria.html");
            try { File.Delete(file); } catch { }
            // The timeout is 60 seconds, and Cmd.Oem is the encoding used to read the tool's
            // console output.
            string output = Cmd.Esegui("powercfg.exe", "/batteryreport /output \"" + file + "\"", 60000, null, Cmd.Oem);
            if (File.Exists(file)) return new { ok = true, file };
            // Success is judged by whether the file exists, not by the output. On failure the
            // tool's trimmed text is returned, or a fixed message when it printed nothing.
            return new { ok = false, messaggio = output.Trim() != "" ? output.Trim() : "Nessun rapporto: il PC non ha una batteria" };
        }
    }
}
