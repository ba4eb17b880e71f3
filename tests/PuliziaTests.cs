/*
 * Tests of the cleaning endpoints. An analysis reports reclaimable bytes without deleting
 * anything. A run then removes aged temp files but spares new ones and anything under the saved
 * exclusion list. The saved selection overrides each entry's default until it is cleared. A
 * running process named like a browser is reported and then closed, and the DNS entry empties a
 * cache file under Aiuto.Home. Tests that change settings put them back, so later tests see the
 * defaults.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DalveVik;
using Xunit;

namespace DalveVik.Tests
{
    public class PuliziaTests
    {
        [Fact]
        public void AnalisiEPuliziaTolgonoIFileVecchiTranneGliEsclusi()
        {
            string dir = Aiuto.Cartella("pulizia");
            // Backdated three days and nested one folder down, so the run must delete it by age
            // and also remove the emptied folder; the next file keeps the current time and must
            // survive.
            string vecchio = Aiuto.CreaFile(Path.Combine(dir, "sotto", "vecchio.tmp"), 1000, DateTime.Now.AddDays(-3));
            string nuovo = Aiuto.CreaFile(Path.Combine(dir, "nuovo.tmp"), 1000);
            string escluso = Aiuto.CreaFile(Path.Combine(dir, "tieni", "escluso.tmp"), 1000, DateTime.Now.AddDays(-3));
            // Excluding the whole tieni folder is what keeps escluso.tmp, even though it is as old
            // as vecchio.tmp.
            Aiuto.Chiama("impostazioni/salva", new { chiave = "escludi", valore = new[] { Path.Combine(dir, "tieni") } });
            try
            {
                var a = Aiuto.O("pulizia/analizza", new { ids = new[] { "win_temp" } });
                // A lower bound, leaving room for anything else the analysis counts in the same
                // area.
                Assert.True(Convert.ToInt64(a["liberato"]) >= 1000);
                // Analysis must not delete anything: the old file is still there afterwards.
                Assert.True(File.Exists(vecchio));
                var e = Aiuto.O("pulizia/esegui", new { ids = new[] { "win_temp" } });
                Assert.Equal("win_temp", Aiuto.L(e["voci"]).Single()["id"]);
                Assert.False(File.Exists(vecchio));
                Assert.False(Directory.Exists(Path.Combine(dir, "sotto")));
                Assert.True(File.Exists(nuovo));
                Assert.True(File.Exists(escluso));
            }
            finally { Aiuto.Chiama("impostazioni/salva", new { chiave = "escludi", valore = new string[0] }); }
        }

        [Fact]
        public void LaSelezioneSalvataDecideLeVociSceltePoiValeIlPredefinito()
        {
            Aiuto.Chiama("impostazioni/salva", new { chiave = "selezione", valore = new[] { "win_icone" } });
            Assert.Equal(new object[] { "win_icone" }, (object[])Aiuto.O("impostazioni")["selezione"]);
            var voci = Aiuto.L(Aiuto.Chiama("pulizia/voci"));
            Assert.True((bool)voci.Single(v => (string)v["id"] == "win_icone")["sel"]);
            Assert.False((bool)voci.Single(v => (string)v["id"] == "win_temp")["sel"]);
            // Saving selezione with no valore clears it, after which every entry's sel must equal
            // its predef.
            Aiuto.Chiama("impostazioni/salva", new { chiave = "selezione" });
            voci = Aiuto.L(Aiuto.Chiama("pulizia/voci"));
            Assert.All(voci, v => Assert.Equal(v["predef"], v["sel"]));
        }

        [Fact]
        public void IlBrowserApertoSiVedeESiChiude()
        {
            string chrome = Path.Combine(Aiuto.Cartella("browser"), "chrome");
            // Copying sleep under the name chrome gives a process that lives for 60 seconds unless
            // the close endpoint ends it first.
            File.Copy("/bin/sleep", chrome);
            using (var p = Process.Start(new ProcessStartInfo(chrome, "60") { UseShellExecute = false }))
            {
                Assert.Contains("Google Chrome", (object[])Aiuto.Chiama("pulizia/browser-aperti"));
                Aiuto.Chiama("pulizia/chiudi-browser");
                // Waits up to 5 seconds for exit; false here means the close call did not reach
                // the process.
                Assert.True(p.WaitForExit(5000));
                Assert.DoesNotContain("Google Chrome", (object[])Aiuto.Chiama("pulizia/browser-aperti"));
            }
        }

        [Fact]
        public void LaCacheDnsSiSvuotaConIpconfig()
        {
            // The DNS entry is expected to clear this file; one line written means elementi must
            // report 1.
            string cache = Path.Combine(Aiuto.Home, ".ipconfig", "cache-dns");
            Directory.CreateDirectory(Path.GetDirectoryName(cache));
            File.WriteAllText(cache, "esempio.it\n");
            var e = Aiuto.O("pulizia/esegui", new { ids = new[] { "priv_dns" } });
            Assert.Equal(1, Convert.ToInt64(e["elementi"]));
            Assert.Equal("", File.ReadAllText(cache));
        }
    }
}
