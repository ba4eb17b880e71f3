/*
 * Two end-to-end tests run the update and driver commands as jobs through Aiuto.Ok. Each one seeds
 * text files under HOME, checks the listing against them, runs the action and lists again to see
 * its effect.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DalveVik.Tests
{
    public class AggiornamentiTests
    {
        [Fact]
        public void GliAggiornamentiSiElencanoESiInstallano()
        {
            string stato = Path.Combine(Aiuto.Home, ".winget", "pacchetti");
            Directory.CreateDirectory(Path.GetDirectoryName(stato));
            // Each line is id|name|installed|available. The third entry has equal versions, so it
            // is expected to be left out of the list.
            File.WriteAllLines(stato, new[] { "Mozilla.Firefox|Mozilla Firefox|120.0|121.0", "Git.Git|Git|2.40|2.41", "VideoLAN.VLC|VLC media player|3.0|3.0" });
            var lista = Aiuto.L(Aiuto.Ok("aggiornamenti/lista")["ris"]);
            Assert.Equal(new[] { "Git.Git", "Mozilla.Firefox" }, lista.Select(x => (string)x["id"]).OrderBy(x => x));
            var ff = lista.Single(x => (string)x["id"] == "Mozilla.Firefox");
            Assert.Equal("Mozilla Firefox", ff["nome"]);
            Assert.Equal("120.0", ff["versione"]);
            Assert.Equal("121.0", ff["disponibile"]);

            // One known id and one unknown id are sent together. Each gets its own ok flag, and a
            // failure does not stop the other install.
            var esiti = Aiuto.L(Aiuto.Ok("aggiornamenti/installa", new { ids = new[] { "Mozilla.Firefox", "Nessuno.Pacchetto" } })["ris"]);
            Assert.Equal(true, esiti.Single(e => (string)e["id"] == "Mozilla.Firefox")["ok"]);
            Assert.Equal(false, esiti.Single(e => (string)e["id"] == "Nessuno.Pacchetto")["ok"]);
            // After the install, installed equals available in the state file, so only Git.Git is
            // still expected in the list.
            Assert.Contains("Mozilla.Firefox|Mozilla Firefox|121.0|121.0", File.ReadAllLines(stato));
            Assert.Equal(new[] { "Git.Git" }, Aiuto.L(Aiuto.Ok("aggiornamenti/lista")["ris"]).Select(x => (string)x["id"]));
        }

        [Fact]
        public void IDriverEIDispositiviConProblemiSiElencanoELaScansioneLiSistema()
        {
            string dir = Path.Combine(Aiuto.Home, ".pnputil");
            Directory.CreateDirectory(dir);
            // Fields are published|original|vendor|class|"date version". The last field is
            // expected to come back split on the space into data and versione.
            File.WriteAllLines(Path.Combine(dir, "driver"), new[] { "oem3.inf|nvlddmkm.inf|NVIDIA|Display|08/01/2026 32.0.15.6094", "oem4.inf|rt640x64.inf|Realtek|Net|05/10/2025 10.68.815.2023" });
            // The last field is a problem code. Only devices with a nonzero code are expected in
            // problemi, in file order.
            File.WriteAllLines(Path.Combine(dir, "dispositivi"), new[] { @"PCI\VEN_10EC|Scheda di rete|Net|28", @"USB\VID_1|Tastiera|Keyboard|0", @"ACPI\X|Sensore|Sensor|28" });
            var r = (Dictionary<string, object>)Aiuto.Ok("driver/lista")["ris"];
            var nv = Aiuto.L(r["driver"]).Single(d => (string)d["pubblicato"] == "oem3.inf");
            Assert.Equal("nvlddmkm.inf", nv["originale"]);
            Assert.Equal("NVIDIA", nv["fornitore"]);
            Assert.Equal("Display", nv["classe"]);
            Assert.Equal("08/01/2026", nv["data"]);
            Assert.Equal("32.0.15.6094", nv["versione"]);
            Assert.Equal(new[] { "Scheda di rete", "Sensore" }, Aiuto.L(r["problemi"]).Select(p => (string)p["nome"]));

            // After the hardware scan, the network card is expected to no longer be reported as a
            // problem.
            Assert.Contains("Scan complete", (string)Aiuto.O("driver/scansiona-hw")["output"]);
            r = (Dictionary<string, object>)Aiuto.Ok("driver/lista")["ris"];
            Assert.Equal(new[] { "Sensore" }, Aiuto.L(r["problemi"]).Select(p => (string)p["nome"]));
        }
    }
}
