/*
 * Calls the startup commands directly through Aiuto.Chiama, which returns their result without a
 * job. One test checks a Run entry: it must be listed with its file, and deleting it must leave a
 * text backup. The other checks browser extensions read from manifests.
 */
using System;
using System.IO;
using System.Linq;
using DalveVik;
using Microsoft.Win32;
using Xunit;

namespace DalveVik.Tests
{
    public class AvvioTests
    {
        const string RUN = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void UnaVoceRunSiElencaColSuoFileESiEliminaConCopia()
        {
            string exe = Aiuto.CreaFile(Path.Combine(Aiuto.Cartella("avvio"), "Prova App", "prova.exe"), 10);
            // The value is a quoted path followed by an argument; the listing is expected to
            // report just the path as file.
            using (var k = Registry.CurrentUser.CreateSubKey(RUN)) k.SetValue("ProvaAvvio", "\"" + exe + "\" -min");
            // Run entries are identified as run|hive|value name.
            var voce = Aiuto.L(Aiuto.Chiama("avvio/lista")).Single(v => (string)v["id"] == "run|HKCU|ProvaAvvio");
            Assert.Equal(exe, voce["file"]);
            Assert.Equal(true, voce["attivo"]);
            Assert.Equal(true, Aiuto.O("avvio/elimina", new { id = "run|HKCU|ProvaAvvio" })["ok"]);
            using (var k = Registry.CurrentUser.OpenSubKey(RUN)) Assert.Null(k.GetValue("ProvaAvvio"));
            // The deleted value is expected in the backup as "name = original command".
            Assert.Contains("ProvaAvvio = \"" + exe, File.ReadAllText(Path.Combine(App.DirDocumenti, "Backup registro", "avvio-eliminati.txt")));
        }

        [Fact]
        public void LeEstensioniSiLeggonoDaiManifestConINomiTradotti()
        {
            string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string ver = Path.Combine(la, "Google", "Chrome", "User Data", "Default", "Extensions", "abcdef", "1.2_0");
            Directory.CreateDirectory(Path.Combine(ver, "_locales", "it"));
            // The name refers to message appName, while messages.json spells the key APPNAME. The
            // test expects a case-insensitive lookup in the it locale folder, even though
            // default_locale is en.
            File.WriteAllText(Path.Combine(ver, "manifest.json"), "{\"name\":\"__MSG_appName__\",\"default_locale\":\"en\",\"version\":\"1.2\"}");
            File.WriteAllText(Path.Combine(ver, "_locales", "it", "messages.json"), "{\"APPNAME\":{\"message\":\"Estensione di prova\"}}");
            string ff = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles", "p.default");
            Directory.CreateDirectory(ff);
            // Single on this browser works only if the app-builtin add-on is excluded, so built-in
            // entries must not be listed.
            File.WriteAllText(Path.Combine(ff, "extensions.json"), "{\"addons\":[" +
                "{\"id\":\"a@b\",\"type\":\"extension\",\"location\":\"app-profile\",\"version\":\"3\",\"defaultLocale\":{\"name\":\"Blocca\"}}," +
                "{\"id\":\"s@m\",\"type\":\"extension\",\"location\":\"app-builtin\",\"version\":\"1\",\"defaultLocale\":{\"name\":\"Interna\"}}]}");
            var est = Aiuto.L(Aiuto.Chiama("avvio/estensioni"));
            var chrome = est.Single(e => (string)e["id"] == "abcdef");
            Assert.Equal("Estensione di prova", chrome["nome"]);
            Assert.Equal("1.2", chrome["versione"]);
            Assert.Equal("Google Chrome", chrome["browser"]);
            Assert.Equal("Blocca", est.Single(e => (string)e["browser"] == "Mozilla Firefox")["nome"]);
        }
    }
}
