/*
 * Runs a loopback HTTP server that serves one embedded page with a token written into it, and
 * passes token-bearing POST calls under /api/ to a dispatcher that maps command names to the
 * program's tool classes. Avvia binds a port and stores it in App.Porta. A background thread then
 * accepts requests and hands each to Gestisci on the thread pool. Gestisci checks the Host header
 * against that port, serves the page, or reads the JSON body into a Req and calls Api.Chiama.
 * Long-running commands start a Lavoro through Lavori.Avvia and return only its id, which the page
 * then polls with the "job" command.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DalveVik
{
    // Server HTTP loopback
    public static class Server
    {
        /// <summary>
        /// The listener that started successfully. It stays null until Avvia binds a port, and the
        /// accept loop ends once it stops listening.
        /// </summary>
        private static HttpListener http;
        /// <summary>
        /// The embedded index.html text, read on the first page request and cached. The token is
        /// inserted into a fresh copy for each response, so this cached text never contains it.
        /// </summary>
        private static string pagina;

        /// <summary>
        /// Must run before any request is served, because Gestisci compares the Host header with
        /// the App.Porta value set here.
        /// </summary>
        public static void Avvia()
        {
            // Tries ports 47811 through 47829, 19 in all. A Start that throws, for example because
            // the port is already taken, moves on to the next number.
            for (int prova = 47811; prova < 47830; prova++)
            {
                try
                {
                    HttpListener l = new HttpListener();
                    l.Prefixes.Add("http://127.0.0.1:" + prova + "/");
                    l.Start();
                    http = l;
                    App.Porta = prova;
                    break;
                }
                catch { }
            }
            // If all 19 ports fail, startup fails here instead of running without a server.
            if (http == null) throw new Exception("Nessuna porta libera");
            // GetContext blocks, so the accept loop runs on its own background thread, which does
            // not keep the process alive. Errors in the loop are swallowed, and the loop checks
            // IsListening again.
            new Thread(delegate()
            {
                while (http != null && http.IsListening)
                {
                    try
                    {
                        HttpListenerContext ctx = http.GetContext();
                        // ctx is declared inside the loop, so each queued delegate captures its
                        // own context. Handing work to the pool keeps a slow API call from holding
                        // up new connections.
                        ThreadPool.QueueUserWorkItem(delegate { Gestisci(ctx); });
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stopping makes IsListening false and ends the accept loop. Exceptions are swallowed, so
        /// a call made before Avvia has set http does nothing.
        /// </summary>
        public static void Ferma()
        {
            try { http.Stop(); }
            catch { }
        }

        /// <summary>
        /// Sends the whole body with the given status and content type. Closing the output stream
        /// completes the response, and failures, such as a client that has gone away, are ignored.
        /// </summary>
        private static void Invia(HttpListenerContext c, int code, string tipo, byte[] b)
        {
            try
            {
                c.Response.StatusCode = code;
                c.Response.ContentType = tipo;
                // niente cache e niente MIME sniffing
                c.Response.Headers["Cache-Control"] = "no-store";
                c.Response.Headers["X-Content-Type-Options"] = "nosniff";
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.OutputStream.Close();
            }
            catch { }
        }

        private static void Gestisci(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath;
            if (c.Request.UserHostName != "127.0.0.1:" + App.Porta)
            {
                Invia(c, 403, "text/plain", Encoding.UTF8.GetBytes("no"));
                return;
            }
            // Both "/" and "/index.html" return the same page, and neither needs the token.
            if (path == "/" || path == "/index.html")
            {
                if (pagina == null)
                {
                    using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("index.html"))
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(s, Encoding.UTF8))
                        pagina = sr.ReadToEnd();
                }
                // il token entra nella pagina solo a questo punto
                string h = pagina.Replace("<!--MIBEVO-BOOT-->",
                    "<script>window.MIBEVO_LOCALE={t:'" + App.Token + "',v:'" + App.Versione + "'};</script>");
                // MIBEVO_LOCALE, holding the token and version, replaces the placeholder comment
                // in the page. If the marker is missing, the page is sent without them.
                Invia(c, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(h));
                return;
            }
            // A path outside /api/, a method other than POST, or an X-T header that differs from
            // App.Token all get the same plain 404.
            if (!path.StartsWith("/api/") || c.Request.HttpMethod != "POST"
                || c.Request.Headers["X-T"] != App.Token)
            {
                Invia(c, 404, "text/plain", Encoding.UTF8.GetBytes("404"));
                return;
            }
            object ris;
            try
            {
                string body;
                using (StreamReader sr = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                    body = sr.ReadToEnd();
                // An empty or whitespace-only body is not deserialized; the Req is built from
                // null.
                Req r = new Req(string.IsNullOrWhiteSpace(body)
                    ? null : App.Json.Deserialize<Dictionary<string, object>>(body));
                // Substring(5) removes "/api/", so "/api/pulizia/esegui" becomes the command
                // "pulizia/esegui".
                ris = Api.Chiama(path.Substring(5), r);
            }
            catch (Exception e)
            {
                // Errors from reading the body or running the command are logged and returned as
                // {err: message} with status 200, so the page must check for err rather than the
                // HTTP status.
                App.Log("API " + path + ": " + e);
                ris = new { err = e.Message };
            }
            Invia(c, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(App.Json.Serialize(ris)));
        }
    }

    // API
    public class Voce
    {
        /// <summary>
        /// Plain data holder. Processi and Bersagli start empty rather than null, so code that
        /// loops over them needs no null check. AnalisiSpeciale and PuliziaSpeciale stay null
        /// unless they are set.
        /// </summary>
        public string Id, Gruppo, Nome, Desc;
        public bool Predef, Admin, ChiusoServe;
        public string[] Processi = new string[0];
        public List<Bersaglio> Bersagli = new List<Bersaglio>();
        public Func<long[]> AnalisiSpeciale;
        public Func<long[]> PuliziaSpeciale;
    }

    public class Bersaglio
    {
        public string Dir, Filtro = "*";
        public double OreMin;
        public bool Sotto = true, SoloFile;
        /// <summary>
        /// The defaults are filter "*", subfolders included and OreMin 0. SoloFile is not a
        /// constructor argument, so it stays false unless it is set with an initializer.
        /// </summary>
        public Bersaglio(string dir, string filtro = "*", bool sotto = true, double oreMin = 0)
        {
            Dir = dir; Filtro = filtro; Sotto = sotto; OreMin = oreMin;
        }
    }

    public static class Api
    {
        /// <summary>
        /// nome is the request path with "/api/" removed. The returned object is serialized to JSON
        /// by Gestisci, and an unknown name gives an err object instead of throwing. Job commands
        /// return only the new job's id string.
        /// </summary>
        public static object Chiama(string nome, Req r)
        {
            switch (nome)
            {
                case "info":
                    return new
                    {
                        admin = App.IsAdmin(),
                        ver = App.Versione,
                        pc = Environment.MachineName,
                        utente = Environment.UserName,
                        os = Sistema.NomeOs(),
                        dati = App.DirDati,
                        backup = Directory.CreateDirectory(Path.Combine(App.DirDocumenti, "Backup registro")).FullName
                    };

                case "job":
                    Lavoro l = Lavori.Trova(r.S("id"));
                    if (l == null) return new { err = "Lavoro non trovato" };
                    string t;
                    // The text is copied while holding a lock on the builder itself, then trimmed
                    // to its last 20000 characters. A 25000-character log is returned from
                    // character 5000 onward.
                    lock (l.Testo) t = l.Testo.ToString();
                    if (t.Length > 20000) t = t.Substring(t.Length - 20000);
                    // Risultato is withheld while Stato is "run" and is sent once the job has left
                    // that state.
                    return new { stato = l.Stato, prog = l.Prog, msg = l.Msg,
                        ris = l.Stato == "run" ? null : l.Risultato, testo = t };

                case "job/annulla":
                    Lavoro l2 = Lavori.Trova(r.S("id"));
                    // Only sets a flag on the job. An unknown id still answers ok.
                    if (l2 != null) l2.Annulla = true;
                    return new { ok = true };

                case "apri": Ui.Apri(r.S("cosa")); return new { ok = true };
                case "mostra": Ui.MostraNelFile(r.S("path")); return new { ok = true };
                case "cartella": return new { path = Ui.ScegliCartella(r.S("titolo", "Scegli una cartella")) };

                case "riavvia-admin":
                    try
                    {
                        // The "runas" verb with shell execute relaunches the same executable with
                        // an elevation request. If the launch throws, for example because the
                        // prompt is declined, ok is false and this instance stays open.
                        Process.Start(new ProcessStartInfo(Application.ExecutablePath)
                        {
                            UseShellExecute = true, Verb = "runas"
                        });
                        // Chiama runs on a pool thread, so closing the window is posted to the UI
                        // thread with BeginInvoke.
                        App.Finestra.BeginInvoke((Action)(() => App.Finestra.Close()));
                        return new { ok = true };
                    }
                    catch { return new { ok = false }; }

                case "impostazioni": return Imp.Tutte();
                case "impostazioni/salva":
                    // When "valore" is missing from the body, null is saved for the key.
                    Imp.Scrivi(r.S("chiave"), r.D.ContainsKey("valore") ? r.D["valore"] : null);
                    return new { ok = true };

                case "salute": return Salute.Scansiona(r);
                case "salute/sistema": return Salute.SistemaTutto(r);

                case "pulizia/voci": return Pulizia.Voci();
                case "pulizia/analizza": return Pulizia.Analizza(r.L("ids"));
                case "pulizia/esegui": return Pulizia.Esegui(r.L("ids"));

                case "pulizia/browser-aperti": return Pulizia.BrowserAperti();
                case "pulizia/chiudi-browser": return Pulizia.ChiudiBrowser();

                case "registro/scansiona": return Registro.Scansiona();
                case "registro/ripara": return Registro.Ripara(r.L("ids"));

                case "avvio/lista": return Avvio.Lista();
                case "avvio/attiva": return Avvio.Attiva(r.S("id"), r.B("attivo"));
                case "avvio/elimina": return Avvio.Elimina(r.S("id"));
                case "avvio/estensioni": return Avvio.Estensioni();

                case "programmi/lista": return Programmi.Lista();
                case "programmi/disinstalla": return Programmi.Disinstalla(r.S("id"));
                case "programmi/rimuovi-voce": return Programmi.RimuoviVoce(r.S("id"));

                // Values read from the request before Lavori.Avvia are fixed when the job starts.
                // Delegates that call r inside, such as ripristino/crea and the telefono ones,
                // read the request only once the job runs.
                case "aggiornamenti/lista": return Lavori.Avvia(delegate(Lavoro l0) { Aggiornamenti.Lista(l0); }).Id;
                case "aggiornamenti/installa":
                    List<string> ids = r.L("ids");
                    return Lavori.Avvia(delegate(Lavoro l0) { Aggiornamenti.Installa(l0, ids); }).Id;

                case "driver/lista": return Lavori.Avvia(delegate(Lavoro l0) { l0.Risultato = Driver.Lista(); }).Id;
                case "driver/scansiona-hw":
                    // pnputil scansiona i device che Windows non ha riconosciuto e installa
                    // i driver quando uno ne manca
                    return new { output = Cmd.Esegui("pnputil.exe", "/scan-devices", 60000, null, Cmd.Oem) };

                case "prestazioni/processi": return Prestazioni.Processi();
                case "prestazioni/riposo": return Prestazioni.Riposo(r.S("nome"), r.S("exe"));
                case "prestazioni/sveglia": return Prestazioni.Sveglia(r.S("nome"));
                case "prestazioni/chiudi": return Prestazioni.Chiudi(r.S("nome"));
                case "prestazioni/libera-ram": return Prestazioni.LiberaRam();
                case "prestazioni/energia": return Prestazioni.Energia(r.S("piano"));

                case "disco/unita": return Strumenti.Unita();
                case "disco/analizza":
                    string p0 = r.S("path");
                    return Lavori.Avvia(delegate(Lavoro l0) { Strumenti.AnalizzaDisco(l0, p0); }).Id;
                case "duplicati/cerca":
                    // 100 is passed as the fallback for minkb, which limits which files the
                    // duplicate search considers.
                    string p1 = r.S("path"); long min = r.N("minkb", 100);
                    return Lavori.Avvia(delegate(Lavoro l0) { Strumenti.Duplicati(l0, p1, min); }).Id;
                case "file/cestina": return Strumenti.Cestina(r.L("paths"));
                case "cestino/lista": return Strumenti.CestinoLista();
                case "cestino/ripristina": return Strumenti.CestinoRipristina(r.L("ids"));
                case "cancella-sicuro/spazio":
                    string u0 = r.S("unita");
                    return Lavori.Avvia(delegate(Lavoro l0) { Strumenti.CancellaSpazioLibero(l0, u0); }).Id;
                case "ripristino/lista": return Strumenti.PuntiRipristino();
                case "ripristino/crea": return Lavori.Avvia(delegate(Lavoro l0) { l0.Risultato = Strumenti.CreaPunto(r.S("descrizione", "DalveVik")); }).Id;
                // Starts the Windows System Restore program; no job is created.
                case "ripristino/apri": Ui.Apri("rstrui.exe"); return new { ok = true };
                case "ottimizza/esegui":
                    string u1 = r.S("unita"); bool solo = r.B("analisi");
                    return Lavori.Avvia(delegate(Lavoro l0) { Strumenti.Ottimizza(l0, u1, solo); }).Id;

                case "sistema/info": return Lavori.Avvia(delegate(Lavoro l0) { l0.Risultato = Sistema.Info(); }).Id;
                case "sistema/batteria": return Lavori.Avvia(delegate(Lavoro l0) { l0.Risultato = Sistema.ReportBatteria(); }).Id;

                case "pianifica/stato": return Pianifica.Stato();
                case "pianifica/imposta": return Pianifica.Imposta(r.S("frequenza"), r.S("ora", "10:00"));

                case "telefono/stato": return Telefono.Stato();
                case "telefono/installa-strumenti": return Lavori.Avvia(delegate(Lavoro l0) { Telefono.Installa(l0); }).Id;
                case "telefono/info": return Lavori.Avvia(delegate(Lavoro l0) { l0.Risultato = Telefono.Info(r.S("serial")); }).Id;
                case "telefono/svuota-cache": return Lavori.Avvia(delegate(Lavoro l0) { l0.Risultato = Telefono.SvuotaCache(r.S("serial")); }).Id;
                case "telefono/app": return Lavori.Avvia(delegate(Lavoro l0) { l0.Risultato = Telefono.ElencoApp(r.S("serial")); }).Id;
                case "telefono/app-azione": return Telefono.AppAzione(r.S("serial"), r.S("pkg"), r.S("azione"));
                case "telefono/cartelle": return Lavori.Avvia(delegate(Lavoro l0) { l0.Risultato = Telefono.Cartelle(r.S("serial")); }).Id;
                case "telefono/file-grandi": return Lavori.Avvia(delegate(Lavoro l0) { l0.Risultato = Telefono.FileGrandi(r.S("serial"), r.N("minmb", 50)); }).Id;
                case "telefono/cancella": return Telefono.Cancella(r.S("serial"), r.L("paths"));
                case "telefono/copia":
                    string s0 = r.S("serial"); List<string> ps = r.L("paths"); bool canc = r.B("cancella");
                    return Lavori.Avvia(delegate(Lavoro l0) { Telefono.CopiaSulPc(l0, s0, ps, canc); }).Id;

                // Any unlisted command returns an error object naming it, which still goes out
                // with status 200.
                default: return new { err = "Comando sconosciuto: " + nome };
            }
        }
    }
}
