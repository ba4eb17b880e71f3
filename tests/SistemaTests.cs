/*
 * Tests the system endpoints. They cover the PC summary and the OS name built from registry values
 * under HKLM. They also cover a battery report written to the documents folder, and idling, waking
 * and closing a process by name together with its Image File Execution Options key. The rest cover
 * choosing a power plan and scheduling the automatic cleaning. Several tests prepare or read files
 * under Aiuto.Home that the endpoints use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DalveVik;
using Microsoft.Win32;
using Xunit;

namespace DalveVik.Tests
{
    public class SistemaTests
    {
        [Fact]
        public void IlRiassuntoDelPcHaSistemaMemoriaEDischi()
        {
            var r = (Dictionary<string, object>)Aiuto.Ok("sistema/info")["ris"];
            Assert.Equal(Environment.OSVersion.VersionString, r["os"]);
            // Free memory must be positive and no larger than the total.
            Assert.True(Convert.ToInt64(r["memoriaTotale"]) >= Convert.ToInt64(r["memoriaLibera"]));
            Assert.True(Convert.ToInt64(r["memoriaLibera"]) > 0);
            Assert.NotEmpty((object[])r["unita"]);
        }

        [Fact]
        public void Windows11SiRiconosceDallaBuild()
        {
            const string CV = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            using (var k = Registry.LocalMachine.CreateSubKey(CV))
            {
                // ProductName says Windows 10, yet with build 22631 the name must read Windows 11;
                // the result joins product, DisplayVersion and build.
                k.SetValue("ProductName", "Windows 10 Pro"); k.SetValue("DisplayVersion", "23H2"); k.SetValue("CurrentBuild", "22631");
                try
                {
                    Assert.Equal("Windows 11 Pro 23H2 (build 22631)", Aiuto.O("info")["os"]);
                    k.SetValue("CurrentBuild", "19045");
                    // Called directly rather than through info, after lowering the build to 19045,
                    // which keeps Windows 10.
                    Assert.Equal("Windows 10 Pro 23H2 (build 19045)", Sistema.NomeOs());
                }
                finally { foreach (string v in new[] { "ProductName", "DisplayVersion", "CurrentBuild" }) k.DeleteValue(v); }
            }
        }

        [Fact]
        public void IlRapportoBatteriaSiScriveNeiDocumenti()
        {
            string bat = Path.Combine(Aiuto.Home, ".powercfg", "batterie", "BAT0");
            Directory.CreateDirectory(bat);
            // A capacity of 87 must appear as 87% in the written report.
            File.WriteAllText(Path.Combine(bat, "capacity"), "87\n");
            File.WriteAllText(Path.Combine(bat, "manufacturer"), "Prova\n");
            try
            {
                var r = (Dictionary<string, object>)Aiuto.Ok("sistema/batteria")["ris"];
                Assert.Equal(true, r["ok"]);
                Assert.StartsWith(App.DirDocumenti, (string)r["file"]);
                Assert.Contains("87%", File.ReadAllText((string)r["file"]));
            }
            finally { Directory.Delete(Path.GetDirectoryName(bat), true); }
        }

        [Fact]
        public void UnProgrammaSiMetteARiposoSiSvegliaESiChiude()
        {
            string exe = Path.Combine(Aiuto.Cartella("riposo"), "provariposo.exe");
            // A copy of sleep under a unique name, so the process list can be searched for exactly
            // one entry.
            File.Copy("/bin/sleep", exe);
            const string IFEO = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\provariposo.exe";
            using (var p = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false }))
            {
                // Re-reads the process list on each call, so riposo reflects the latest state.
                Func<Dictionary<string, object>> voce = () => Aiuto.L(Aiuto.Chiama("prestazioni/processi")).Single(x => (string)x["nome"] == "provariposo");
                Assert.Equal(false, voce()["riposo"]);
                // Resting both lowers the running process to Idle and writes CpuPriorityClass 1
                // under the exe's PerfOptions key.
                Assert.Equal(true, Aiuto.O("prestazioni/riposo", new { nome = "provariposo", exe = (string)voce()["exe"] })["ok"]);
                p.Refresh();
                Assert.Equal(ProcessPriorityClass.Idle, p.PriorityClass);
                using (var k = Registry.LocalMachine.OpenSubKey(IFEO + @"\PerfOptions")) Assert.Equal(1, k.GetValue("CpuPriorityClass"));
                Assert.Equal(true, voce()["riposo"]);

                // Waking restores Normal priority and removes the whole IFEO key, not just
                // PerfOptions.
                Assert.Equal(true, Aiuto.O("prestazioni/sveglia", new { nome = "provariposo" })["ok"]);
                p.Refresh();
                Assert.Equal(ProcessPriorityClass.Normal, p.PriorityClass);
                Assert.Null(Registry.LocalMachine.OpenSubKey(IFEO));

                // chiusi counts processes ended by name; exactly one runs with this name.
                Assert.Equal(1, Aiuto.O("prestazioni/chiudi", new { nome = "provariposo" })["chiusi"]);
                Assert.True(p.WaitForExit(5000));
            }
            // Only checks that freeing RAM reports a non-negative count.
            Assert.True(Convert.ToInt64(Aiuto.O("prestazioni/libera-ram")["liberati"]) >= 0);
        }

        [Fact]
        public void IlPianoDiEnergiaSiSceglieTraQuelliDiPowercfg()
        {
            var piani = Aiuto.L(Aiuto.O("prestazioni/energia")["piani"]);
            // Three plans are expected; the test switches to the first inactive one and checks it
            // becomes the only active plan.
            Assert.Equal(3, piani.Count);
            string altro = (string)piani.First(p => !(bool)p["attivo"])["guid"];
            var r = Aiuto.O("prestazioni/energia", new { piano = altro });
            Assert.Equal(true, r["ok"]);
            Assert.Equal(altro, Aiuto.L(r["piani"]).Single(p => (bool)p["attivo"])["guid"]);
            Assert.Equal(false, Aiuto.O("prestazioni/energia", new { piano = "00000000-0000-0000-0000-000000000000" })["ok"]);
        }

        [Fact]
        public void LaPuliziaAutomaticaSiPianificaSiLeggeESiToglie()
        {
            // Weekly at 07:30 must create a task file under .schtasks whose arguments are /auto.
            Assert.Equal(true, Aiuto.O("pianifica/imposta", new { frequenza = "settimanale", ora = "07:30" })["ok"]);
            var s = Aiuto.O("pianifica/stato");
            Assert.Equal(true, s["attiva"]);
            Assert.Equal("settimanale", s["frequenza"]);
            Assert.Equal("07:30", s["ora"]);
            Assert.Contains("<Arguments>/auto</Arguments>", File.ReadAllText(Path.Combine(Aiuto.Home, ".schtasks", "DalveVik pulizia automatica.xml")));
            // An invalid hour is refused and leaves the existing schedule as it was.
            Assert.Equal(false, Aiuto.O("pianifica/imposta", new { frequenza = "giornaliera", ora = "25:00" })["ok"]);
            Assert.Equal("settimanale", Aiuto.O("pianifica/stato")["frequenza"]);
            // frequenza no removes the schedule, so stato then reports it inactive.
            Assert.Equal(true, Aiuto.O("pianifica/imposta", new { frequenza = "no" })["ok"]);
            Assert.Equal(false, Aiuto.O("pianifica/stato")["attiva"]);
        }
    }
}
