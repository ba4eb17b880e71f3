/*
 * Tests the health check and its one-step remedy. The setup is an old temp file and an App Paths
 * key pointing at a missing exe. The check must report its areas in the fixed order pulizia,
 * registro, avvio, disco. The remedy must free the file's bytes and delete the registry key.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace DalveVik.Tests
{
    public class SaluteTests
    {
        [Fact]
        public void IlControlloTrovaFileERegistroEIlRimedioLiToglie()
        {
            string dir = Aiuto.Cartella("salute");
            string vecchio = Aiuto.CreaFile(Path.Combine(dir, "vecchio.tmp"), 4000, DateTime.Now.AddDays(-2));
            const string APP = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\salute-sparito.exe";
            using (var k = Registry.CurrentUser.CreateSubKey(APP)) k.SetValue("", Path.Combine(dir, "sparito.exe"));
            // Keys the areas by id so each can be checked by name; ToDictionary also throws if an
            // id repeats.
            var aree = Aiuto.L(Aiuto.O("salute", new { ids = new[] { "win_temp" } })["aree"]).ToDictionary(a => (string)a["id"]);
            Assert.True(Convert.ToInt64(aree["pulizia"]["byte"]) >= 4000);
            Assert.Contains(Aiuto.L(aree["registro"]["dettaglio"]), v => (string)v["id"] == "apppath|HKCU|salute-sparito.exe");
            Assert.Equal(new[] { "pulizia", "registro", "avvio", "disco" }, aree.Keys);

            var r = Aiuto.O("salute/sistema", new { ids = new[] { "win_temp" } });
            Assert.True(Convert.ToInt64(r["liberato"]) >= 4000);
            Assert.True(Convert.ToInt32(r["riparati"]) >= 1);
            Assert.False(File.Exists(vecchio));
            // A null from OpenSubKey shows the key itself was removed, not just its value.
            Assert.Null(Registry.CurrentUser.OpenSubKey(APP));
        }
    }
}
