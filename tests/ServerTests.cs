/*
 * Tests the local HTTP server from outside through HttpWebRequest. The page embeds the session
 * token. API calls need POST, an /api/ path and an X-T header equal to App.Token. A foreign Host
 * is refused, and an unknown command answers with an err field. The last test starts the program
 * with /auto and no DISPLAY, then checks that it cleans the saved selection, records ultimaAuto
 * and exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using DalveVik;
using Xunit;

namespace DalveVik.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Runs once before any test in the class: it sets a random token and starts the server, so
        /// every request below reaches the same instance.
        /// </summary>
        static ServerTests()
        {
            App.Token = Guid.NewGuid().ToString("N");
            Server.Avvia();
        }

        static HttpWebResponse Richiesta(string metodo, string path, string token, string host = null)
        {
            var q = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + App.Porta + path);
            q.Method = metodo;
            if (token != null) q.Headers["X-T"] = token;
            if (host != null) q.Host = host;
            // POST sends an empty JSON object as a two-byte body, with the length set before the
            // stream is opened.
            if (metodo == "POST") { q.ContentLength = 2; using (var s = q.GetRequestStream()) s.Write(Encoding.UTF8.GetBytes("{}"), 0, 2); }
            // Error statuses throw WebException; returning its Response lets tests read codes like
            // 404 or 400 instead of failing.
            try { return (HttpWebResponse)q.GetResponse(); }
            catch (WebException e) { return (HttpWebResponse)e.Response; }
        }

        static string Testo(HttpWebResponse r) { using (var sr = new StreamReader(r.GetResponseStream())) return sr.ReadToEnd(); }

        [Fact]
        public void LaPaginaPortaIlTokenEIlComandoRisponde()
        {
            Assert.Contains("window.MIBEVO_LOCALE={t:'" + App.Token + "'", Testo(Richiesta("GET", "/", null)));
            var info = App.Json.Deserialize<Dictionary<string, object>>(Testo(Richiesta("POST", "/api/info", App.Token)));
            Assert.Equal("1.0.1", info["ver"]);
            Assert.False(string.IsNullOrEmpty((string)info["os"]));
            Assert.True(Directory.Exists((string)info["backup"]));
        }

        [Fact]
        public void TokenMetodoEHostSbagliatiSonoRifiutati()
        {
            // A wrong token, GET instead of POST, and a path outside /api/ all get the same 404.
            Assert.Equal(404, (int)Richiesta("POST", "/api/info", "sbagliato").StatusCode);
            Assert.Equal(404, (int)Richiesta("GET", "/api/info", App.Token).StatusCode);
            Assert.Equal(404, (int)Richiesta("POST", "/info", App.Token).StatusCode);
            // Un Host estraneo lo ferma già HttpListener (400), altrimenti Gestisci (403).
            Assert.Contains((int)Richiesta("GET", "/", null, "localhost:" + App.Porta).StatusCode, new[] { 400, 403 });
            // An unknown command still answers with a body, carrying an err key.
            Assert.Contains("\"err\"", Testo(Richiesta("POST", "/api/nessuno", App.Token)));
        }

        [Fact]
        public void AutoPulisceLaSelezioneSalvataEEsceSenzaFinestra()
        {
            string dir = Aiuto.Cartella("auto");
            string vecchio = Aiuto.CreaFile(Path.Combine(dir, "vecchio.tmp"), 100, DateTime.Now.AddDays(-3));
            string nuovo = Aiuto.CreaFile(Path.Combine(dir, "nuovo.tmp"), 100);
            Directory.CreateDirectory(App.DirDati);
            // The selection is written straight to the settings before the child starts, so /auto
            // reads win_temp from it.
            Imp.Scrivi("selezione", new[] { "win_temp" });
            var env = new ProcessStartInfo("mono", "\"" + typeof(App).Assembly.Location + "\" /auto") { UseShellExecute = false };
            // Without DISPLAY no window can open; the process must finish on its own within two
            // minutes.
            env.EnvironmentVariables.Remove("DISPLAY");
            using (var p = Process.Start(env)) Assert.True(p.WaitForExit(120000));
            Assert.False(File.Exists(vecchio));
            Assert.True(File.Exists(nuovo));
            var imp = App.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(App.DirDati, "impostazioni.json")));
            Assert.True(imp.ContainsKey("ultimaAuto"));
        }
    }
}
