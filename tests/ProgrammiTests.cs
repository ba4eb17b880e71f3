/*
 * Writes Uninstall entries under HKCU, then checks the program list, uninstalling, and removing
 * entries whose install folder is gone. Voce writes the usual values; ProvaSistema sets
 * SystemComponent and is expected to stay out of the list.
 */
using System;
using System.IO;
using System.Linq;
using DalveVik;
using Microsoft.Win32;
using Xunit;

namespace DalveVik.Tests
{
    public class ProgrammiTests
    {
        const string UN = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        static void Voce(string sub, string nome, string cartella, string disinstalla = null, int sistema = 0)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(UN + sub))
            {
                k.SetValue("DisplayName", nome); k.SetValue("Publisher", "Prove Srl"); k.SetValue("DisplayVersion", "2.1");
                // EstimatedSize is in KB: 2048 must come back as taglia 2048 × 1024 = 2097152
                // bytes.
                k.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord); k.SetValue("InstallDate", "20260102");
                k.SetValue("InstallLocation", cartella); k.SetValue("SystemComponent", sistema, RegistryValueKind.DWord);
                if (disinstalla != null) k.SetValue("UninstallString", disinstalla);
            }
        }

        [Fact]
        public void IProgrammiSiElencanoSiDisinstallanoEDiQuelliSparitiSiToglieLaVoce()
        {
            string dir = Aiuto.Cartella("programmi");
            string segno = Path.Combine(dir, "disinstallato");
            string unins = Path.Combine(dir, "unins000.exe");
            // The uninstaller is a shell script that writes its arguments to segno, made
            // executable with chmod, so this test needs a Unix shell.
            File.WriteAllText(unins, "#!/bin/sh\necho \"$@\" > '" + segno + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + unins + "\"").WaitForExit();
            Voce("ProvaPresente", "Programma presente", dir, "\"" + unins + "\" /S");
            Voce("ProvaSparito", "Programma sparito", Path.Combine(dir, "non-ce"));
            Voce("ProvaSistema", "Componente", dir, null, 1);
            var lista = Aiuto.L(Aiuto.Chiama("programmi/lista")).Where(p => ((string)p["id"]).StartsWith("HKCU|Prova", StringComparison.OrdinalIgnoreCase)).ToList();
            // Il registro di Mono scrive i nomi delle chiavi in minuscolo: gli id si prendono dalla lista.
            Func<string, string> id = nome => (string)lista.Single(p => (string)p["nome"] == nome)["id"];
            // The component entry is missing from the expected names, and the missing folder is
            // reported by esiste rather than by hiding the entry.
            Assert.Equal(new[] { "Programma presente", "Programma sparito" }, lista.Select(p => (string)p["nome"]).OrderBy(n => n));
            var presente = lista.Single(p => (string)p["id"] == id("Programma presente"));
            Assert.Equal(2048L * 1024, Convert.ToInt64(presente["taglia"]));
            Assert.Equal("2026-01-02", presente["data"]);
            Assert.Equal(true, presente["esiste"]);
            Assert.Equal(false, lista.Single(p => (string)p["id"] == id("Programma sparito"))["esiste"]);

            Assert.Equal(true, Aiuto.O("programmi/disinstalla", new { id = id("Programma presente") })["ok"]);
            // The arguments after the quoted path in UninstallString are expected to reach the
            // uninstaller unchanged. Leggi waits because the script writes its file a moment
            // later.
            Assert.Equal("/S", Aiuto.Leggi(segno).Trim());

            // Removing the entry is refused while the program's folder exists, and allowed for the
            // one whose folder is missing. That key must be gone, and a .reg backup holding its
            // DisplayName must exist.
            Assert.Equal(false, Aiuto.O("programmi/rimuovi-voce", new { id = id("Programma presente") })["ok"]);
            Assert.Equal(true, Aiuto.O("programmi/rimuovi-voce", new { id = id("Programma sparito") })["ok"]);
            Assert.Null(Registry.CurrentUser.OpenSubKey(UN + "ProvaSparito"));
            Assert.Contains(Directory.GetFiles(Path.Combine(App.DirDocumenti, "Backup registro"), "programmi-*.reg"),
                            f => File.ReadAllText(f).Contains("\"DisplayName\"=\"Programma sparito\""));
            // Cleanup deletes only these two keys, because the command has already removed
            // ProvaSparito.
            foreach (string s in new[] { "ProvaPresente", "ProvaSistema" }) Registry.CurrentUser.DeleteSubKeyTree(UN + s);
        }
    }
}
