/*
 * Tests the phone tools through adb. Prepara lays out a phone tree under Aiuto.Home/telefono, with
 * files in sdcard and packages in app. It installs the tools first if Telefono.Adb finds none. The
 * tests then read device info, list and control apps, clear app caches, find large files, delete
 * on the device and copy to the PC. Marker files such as batteria and non-autorizzato are written
 * into that tree to change what the device reports.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalveVik;
using Xunit;

namespace DalveVik.Tests
{
    public class TelefonoTests
    {
        static readonly string tel = Path.Combine(Aiuto.Home, "telefono");
        /// <summary>
        /// Serial the device is expected to report.
        /// </summary>
        const string SERIAL = "SOSTITUTO0001";

        // Il telefono del sostituto di adb, con adb messo dal sostituto di winget come farebbe l'utente.
        static void Prepara()
        {
            // Installs only when no adb is found, so repeated Prepara calls do not reinstall.
            if (Telefono.Adb() == null) Aiuto.Ok("telefono/installa-strumenti");
            // Deleting the tree first gives each test the same starting files, whatever an earlier
            // test removed.
            if (Directory.Exists(tel)) Directory.Delete(tel, true);
            Aiuto.CreaFile(Path.Combine(tel, "sdcard", "DCIM", "vacanze al mare.mp4"), 3 * 1048576);
            Aiuto.CreaFile(Path.Combine(tel, "sdcard", "DCIM", "piccola.jpg"), 1000);
            Aiuto.CreaFile(Path.Combine(tel, "sdcard", "Download", "manuale.pdf"), 2 * 1048576);
            Aiuto.CreaFile(Path.Combine(tel, "sdcard", "Android", "data", "com.esempio.app", "cache", "c.bin"), 500000);
            Directory.CreateDirectory(Path.Combine(tel, "app", "com.esempio.app"));
            Directory.CreateDirectory(Path.Combine(tel, "app", "com.esempio.giochi"));
            Directory.CreateDirectory(Path.Combine(tel, "app", "com.android.sistema"));
            // The app list is expected to leave com.android.sistema out.
            File.WriteAllText(Path.Combine(tel, "app", "com.android.sistema", "sistema"), "");
        }

        [Fact]
        public void AdbSiInstallaEIlTelefonoSiVedeConLeSueInfo()
        {
            Prepara();
            var stato = Aiuto.O("telefono/stato");
            Assert.Equal(true, stato["adb"]);
            var t = Aiuto.L(stato["telefoni"]).Single();
            Assert.Equal(SERIAL, t["serial"]);
            Assert.Equal("Pixel 7", t["modello"]);
            // Writing 64 here sets the level that info must report as the integer 64.
            File.WriteAllText(Path.Combine(tel, "batteria"), "64");
            var info = (Dictionary<string, object>)Aiuto.Ok("telefono/info", new { serial = SERIAL })["ris"];
            Assert.Equal("Google", info["marca"]);
            Assert.Equal("14", info["android"]);
            Assert.Equal(64, info["batteria"]);
            Assert.True(System.Convert.ToInt64(info["totale"]) > System.Convert.ToInt64(info["libero"]));

            // This marker makes the device show as unauthorized, after which the info job ends in
            // err.
            File.WriteAllText(Path.Combine(tel, "non-autorizzato"), "");
            Assert.Equal("unauthorized", Aiuto.L(Aiuto.O("telefono/stato")["telefoni"]).Single()["stato"]);
            Assert.Equal("err", Aiuto.Lavoro("telefono/info", new { serial = SERIAL })["stato"]);
        }

        [Fact]
        public void LeAppSiElencanoESiComandanoELaCacheSiSvuota()
        {
            Prepara();
            var app = Aiuto.L(Aiuto.Ok("telefono/app", new { serial = SERIAL })["ris"]);
            Assert.Equal(new[] { "com.esempio.app", "com.esempio.giochi" }, app.Select(a => (string)a["pkg"]));
            // disattiva must mark the package disattivata in the next listing.
            Assert.Equal(true, Aiuto.O("telefono/app-azione", new { serial = SERIAL, pkg = "com.esempio.giochi", azione = "disattiva" })["ok"]);
            Assert.Equal(true, Aiuto.L(Aiuto.Ok("telefono/app", new { serial = SERIAL })["ris"]).Single(a => (string)a["pkg"] == "com.esempio.giochi")["disattivata"]);
            // An unknown package and a name carrying shell characters are both refused with ok
            // false.
            Assert.Equal(false, Aiuto.O("telefono/app-azione", new { serial = SERIAL, pkg = "com.nessuna", azione = "attiva" })["ok"]);
            Assert.Equal(false, Aiuto.O("telefono/app-azione", new { serial = SERIAL, pkg = "a; rm -rf /sdcard", azione = "ferma" })["ok"]);
            Assert.Equal(true, Aiuto.O("telefono/app-azione", new { serial = SERIAL, pkg = "com.esempio.giochi", azione = "disinstalla" })["ok"]);
            // Uninstalling removes the package folder.
            Assert.False(Directory.Exists(Path.Combine(tel, "app", "com.esempio.giochi")));

            Aiuto.Ok("telefono/svuota-cache", new { serial = SERIAL });
            // Only the files in the cache folder are removed.
            Assert.Empty(Directory.GetFiles(Path.Combine(tel, "sdcard", "Android", "data", "com.esempio.app", "cache")));
        }

        [Fact]
        public void IFileGrandiSiTrovanoSiCancellanoESiCopianoSulPc()
        {
            Prepara();
            var cartelle = Aiuto.L(Aiuto.Ok("telefono/cartelle", new { serial = SERIAL })["ris"]);
            // DCIM holds the most bytes and is listed first; three sdcard folders hold files.
            Assert.Equal("/sdcard/DCIM", cartelle.First()["cartella"]);
            Assert.Equal(3, cartelle.Count);

            // minmb 1 leaves out the 1000-byte image and the 500000-byte cache file; the rest come
            // largest first.
            var grandi = Aiuto.L(Aiuto.Ok("telefono/file-grandi", new { serial = SERIAL, minmb = 1 })["ris"]);
            Assert.Equal(new[] { "/sdcard/DCIM/vacanze al mare.mp4", "/sdcard/Download/manuale.pdf" }, grandi.Select(f => (string)f["percorso"]));
            Assert.Equal(3 * 1048576, grandi[0]["taglia"]);

            // The second path is expected to fail and land in errori, while the first is still
            // deleted.
            var c = Aiuto.O("telefono/cancella", new { serial = SERIAL, paths = new[] { "/sdcard/Download/manuale.pdf", "/etc/hostname" } });
            Assert.Equal(1, c["cancellati"]);
            Assert.Single((object[])c["errori"]);
            Assert.False(File.Exists(Path.Combine(tel, "sdcard", "Download", "manuale.pdf")));

            // cancella true deletes each source after its copy; the missing file goes to errori
            // and is neither copied nor deleted.
            var copia = (Dictionary<string, object>)Aiuto.Ok("telefono/copia", new { serial = SERIAL, paths = new[] { "/sdcard/DCIM/vacanze al mare.mp4", "/sdcard/DCIM/nessuno.jpg" }, cancella = true })["ris"];
            Assert.Equal(1, copia["copiati"]);
            Assert.Equal(1, copia["cancellati"]);
            Assert.Single((object[])copia["errori"]);
            // The copy keeps its full 3 MiB size and lands in a folder under the documents
            // directory.
            Assert.Equal(3 * 1048576, new FileInfo(Path.Combine((string)copia["cartella"], "vacanze al mare.mp4")).Length);
            Assert.StartsWith(App.DirDocumenti, (string)copia["cartella"]);
            Assert.False(File.Exists(Path.Combine(tel, "sdcard", "DCIM", "vacanze al mare.mp4")));
        }
    }
}
