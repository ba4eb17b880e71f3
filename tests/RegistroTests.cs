/*
 * Tests registry scanning and repair. Percorsi.Estrai pulls the program path out of a command
 * line. The scan flags App Paths and MuiCache values under HKCU whose file is absent, and leaves
 * those whose file exists. Repair deletes the flagged entries, reports an error for each unknown
 * id, and writes a .reg backup holding the removed data.
 */
using System.IO;
using System.Linq;
using DalveVik;
using Microsoft.Win32;
using Xunit;

namespace DalveVik.Tests
{
    public class RegistroTests
    {
        const string APP = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
        const string MUI = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";

        [Fact]
        public void IlComandoDaIlFileDelProgramma()
        {
            string dir = Aiuto.Cartella("percorsi");
            // Lets the third case check that %NAME% variables are expanded before the path is
            // taken.
            System.Environment.SetEnvironmentVariable("CARTELLA_PROVA", dir);
            // Quoted paths keep their spaces, an unquoted path with spaces ends after the .exe in
            // any case, a bare command comes back as is, and null gives an empty string.
            Assert.Equal(@"C:\Programmi\Un App\a.exe", Percorsi.Estrai("\"C:\\Programmi\\Un App\\a.exe\" --avvio"));
            Assert.Equal(@"C:\Program Files\X Y\b.EXE", Percorsi.Estrai(@"C:\Program Files\X Y\b.EXE /min"));
            Assert.Equal(dir + "/c.exe", Percorsi.Estrai("%CARTELLA_PROVA%/c.exe -x"));
            Assert.Equal("rundll32", Percorsi.Estrai("rundll32 shell32.dll,Control_RunDLL"));
            Assert.Equal("", Percorsi.Estrai(null));
        }

        [Fact]
        public void LeVociCheNonTrovanoIlFileSiTolgonoConCopiaReg()
        {
            string dir = Aiuto.Cartella("registro");
            // Only this file exists, so entries pointing at it must survive the scan.
            string c = Aiuto.CreaFile(Path.Combine(dir, "c'è.exe"), 10);
            using (var k = Registry.CurrentUser.CreateSubKey(APP + @"\sparito.exe")) { k.SetValue("", Path.Combine(dir, "sparito.exe")); k.SetValue("Path", dir); }
            using (var k = Registry.CurrentUser.CreateSubKey(APP + @"\presente.exe")) k.SetValue("", c);
            using (var k = Registry.CurrentUser.CreateSubKey(MUI)) { k.SetValue(Path.Combine(dir, "vecchio.exe") + ".FriendlyAppName", "Vecchio"); k.SetValue(c + ".FriendlyAppName", "C"); }
            // Filtering on the test folder ignores whatever else the scan finds in the hive; ids
            // have the form kind|HKCU|name.
            var trovate = Aiuto.L(Aiuto.Chiama("registro/scansiona")).Where(v => ((string)v["punta"]).StartsWith(dir)).ToList();
            Assert.Equal(new[] { "apppath|HKCU|sparito.exe", "muicache|HKCU|" + Path.Combine(dir, "vecchio.exe") + ".FriendlyAppName" },
                         trovate.Select(v => (string)v["id"]).OrderBy(x => x));
            // Adds an id that matches nothing, which must land in errori without stopping the two
            // real repairs.
            var r = Aiuto.O("registro/ripara", new { ids = trovate.Select(v => v["id"]).Concat(new[] { "apppath|HKCU|nessuna" }) });
            Assert.Equal(2, r["riparati"]);
            Assert.Single((object[])r["errori"]);
            // The filter keeps just the two test subkeys, so only presente.exe may remain.
            using (var k = Registry.CurrentUser.OpenSubKey(APP)) Assert.Equal(new[] { "presente.exe" }, k.GetSubKeyNames().Where(n => n.EndsWith("ente.exe") || n == "sparito.exe"));
            using (var k = Registry.CurrentUser.OpenSubKey(MUI)) Assert.NotNull(k.GetValue(c + ".FriendlyAppName"));
            string reg = File.ReadAllText((string)r["backup"]);
            Assert.StartsWith("Windows Registry Editor Version 5.00", reg);
            // In the backup the default value is written as @=, with backslashes doubled and lines
            // ending in CRLF.
            Assert.Contains("[HKEY_CURRENT_USER\\" + APP + "\\sparito.exe]\r\n@=\"" + Path.Combine(dir, "sparito.exe").Replace("\\", "\\\\") + "\"", reg);
            Assert.Contains("\"Vecchio\"", reg);
        }
    }
}
