/*
 * Tests the file tools. Disk analysis groups bytes by category and lists the largest files.
 * Duplicate search compares content and not only size, and a found copy is then moved to the
 * recycle bin. Restoring from a recycle bin folder must not overwrite an existing file. The rest
 * cover a secure-wipe job that can be cancelled, drive optimisation, restore points, and showing a
 * file in the file manager. Job state is polled by id until it leaves run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DalveVik;
using Xunit;

namespace DalveVik.Tests
{
    public class StrumentiTests
    {
        [Fact]
        public void LAnalisiDelDiscoContaPerCategoriaEPerTaglia()
        {
            string dir = Aiuto.Cartella("disco");
            Aiuto.CreaFile(Path.Combine(dir, "foto", "a.jpg"), 2000);
            Aiuto.CreaFile(Path.Combine(dir, "musica", "b.mp3"), 3000);
            // An unknown extension counts as Altro; the total is 2000 + 3000 + 500 = 5500.
            Aiuto.CreaFile(Path.Combine(dir, "c.xyz"), 500);
            Assert.NotEmpty((object[])Aiuto.Chiama("disco/unita"));
            var r = (System.Collections.Generic.Dictionary<string, object>)Aiuto.Ok("disco/analizza", new { path = dir })["ris"];
            Assert.Equal(5500, Convert.ToInt64(r["totale"]));
            var cat = Aiuto.L(r["categorie"]).ToDictionary(c => (string)c["nome"], c => Convert.ToInt64(c["taglia"]));
            Assert.Equal(3000, cat["Musica"]);
            Assert.Equal(2000, cat["Immagini"]);
            Assert.Equal(500, cat["Altro"]);
            // grandi is ordered by size, so the 3000-byte mp3 comes first.
            Assert.EndsWith("b.mp3", (string)Aiuto.L(r["grandi"]).First()["percorso"]);
        }

        [Fact]
        public void IDuplicatiSonoFileUgualiNonSoloDellaStessaTagliaEFinisconoNelCestino()
        {
            string dir = Aiuto.Cartella("duplicati");
            // x1 and its copy form the one expected duplicate group.
            string x1 = Aiuto.CreaFile(Path.Combine(dir, "x1.bin"), 200 * 1024);
            string x2 = Path.Combine(dir, "sotto", "x2.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(x2));
            File.Copy(x1, x2);
            // y matches x1 in size only; since it must stay out of the group, grouping has to
            // compare contents.
            var y = new byte[200 * 1024];
            File.WriteAllBytes(Path.Combine(dir, "y.bin"), y);
            // p1 and p2 are identical but only 1 KB, under minkb 100, so they are not reported.
            Aiuto.CreaFile(Path.Combine(dir, "p1.bin"), 1024);
            File.Copy(Path.Combine(dir, "p1.bin"), Path.Combine(dir, "p2.bin"));
            var r = (System.Collections.Generic.Dictionary<string, object>)Aiuto.Ok("duplicati/cerca", new { path = dir, minkb = 100 })["ris"];
            var gruppo = Aiuto.L(r["gruppi"]).Single();
            // Ordering by path length puts x1 before the deeper x2.
            Assert.Equal(new[] { x1, x2 }, Aiuto.L(gruppo["file"]).Select(f => (string)f["percorso"]).OrderBy(p => p.Length));
            var c = Aiuto.O("file/cestina", new { paths = new[] { x2 } });
            Assert.Equal(1, Convert.ToInt32(c["cancellati"]));
            Assert.False(File.Exists(x2));
        }

        [Fact]
        public void DalCestinoSiRipristinaAlPostoDiPrimaSenzaSovrascrivere()
        {
            string dir = Aiuto.Cartella("cestino");
            string cestino = Directory.CreateDirectory(Path.Combine(dir, "$Recycle.Bin", "S-1-5-21-1")).FullName;
            string origine = Path.Combine(dir, "Documenti", "lettera.txt");
            Aiuto.CreaFile(origine, 10);
            File.WriteAllText(Path.Combine(cestino, "$RABC123.txt"), "contenuto");
            var i = new MemoryStream();
            var w = new BinaryWriter(i);
            // Index record: two 64-bit values, the time as a file time, the character count of the
            // path including its terminator, then the path in UTF-16 ending in a null.
            w.Write(2L); w.Write(9L); w.Write(DateTime.Now.ToFileTime()); w.Write(origine.Length + 1);
            w.Write(Encoding.Unicode.GetBytes(origine + "\0"));
            File.WriteAllBytes(Path.Combine(cestino, "$IABC123.txt"), i.ToArray());
            var r = Aiuto.O("cestino/ripristina", new { ids = new[] { Path.Combine(cestino, "$IABC123.txt") } });
            Assert.Equal(1, Convert.ToInt32(r["ripristinati"]));
            // lettera.txt still exists at the original place, so the restored file gets the suffix
            // (ripristinato 1) instead of replacing it.
            Assert.Equal("contenuto", File.ReadAllText(Path.Combine(dir, "Documenti", "lettera (ripristinato 1).txt")));
            // A successful restore consumes the index file.
            Assert.False(File.Exists(Path.Combine(cestino, "$IABC123.txt")));
        }

        [Fact]
        public void LaCancellazioneSicuraSiAnnullaELasciaIlDiscoPulito()
        {
            var unita = (string)Aiuto.L(Aiuto.Chiama("disco/unita")).First()["percorso"];
            // Starts the wipe as a background job, returns its id, and the test cancels it at
            // once.
            string id = (string)Aiuto.Chiama("cancella-sicuro/spazio", new { unita });
            Assert.Equal(true, Aiuto.O("job/annulla", new { id })["ok"]);
            System.Collections.Generic.Dictionary<string, object> j;
            // Polls every 100 ms until the job is no longer run.
            do { System.Threading.Thread.Sleep(100); j = Aiuto.O("job", new { id }); } while ((string)j["stato"] == "run");
            Assert.Equal("annullato", j["stato"]);
            // Cancelling must also remove the work folder the wipe creates at the drive root.
            Assert.False(Directory.Exists(Path.Combine(unita, "MIBEVO_cancellazione_sicura")));
            // Unknown job ids answer with an err message.
            Assert.Equal("Lavoro non trovato", Aiuto.O("job", new { id = "nessuno" })["err"]);
        }

        [Fact]
        public void LOttimizzazioneDeframmentaLUnita()
        {
            string stato = Path.Combine(Aiuto.Home, ".defrag", "_");
            Directory.CreateDirectory(Path.GetDirectoryName(stato));
            // Optimisation must report 0% and rewrite this file from fram=23 to fram=0.
            File.WriteAllText(stato, "fram=23\n");
            var j = Aiuto.Ok("ottimizza/esegui", new { unita = "/" });
            Assert.Contains("Frammentazione: 0%", (string)j["testo"]);
            Assert.Contains("fram=0", File.ReadAllText(stato));
        }

        [Fact]
        public void IPuntiDiRipristinoSenzaProtezioneSistemaLoDiconoELaProceduraSiApre()
        {
            // Without system protection the list call returns an errore field.
            Assert.NotNull(Aiuto.O("ripristino/lista")["errore"]);
            Aiuto.Chiama("ripristino/apri");
            Assert.Contains("Ripristino configurazione di sistema aperto", Aiuto.Leggi(Path.Combine(Aiuto.Home, ".rstrui", "aperture")));
        }

        [Fact]
        public void MostraApreIlFileInEsplora()
        {
            string f = Aiuto.CreaFile(Path.Combine(Aiuto.Cartella("mostra"), "a.txt"), 5);
            Aiuto.Chiama("mostra", new { path = f });
            // Showing a file is logged as seleziona followed by its path.
            Assert.Contains("seleziona " + f, Aiuto.Leggi(Path.Combine(Aiuto.Home, ".explorer", "aperti")));
        }
    }
}
