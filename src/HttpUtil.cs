using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalveVik
{
    public class Req
    {
        public Dictionary<string, object> D;
        public Req(Dictionary<string, object> d) { D = d ?? new Dictionary<string, object>(); }
        /// <summary>
        /// Missing or null keys give the default; other values are converted with Convert.ToString.
        /// </summary>
        public string S(string k, string def = "") { object v; return D.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : def; }
        /// <summary>
        /// Values that cannot be converted to a long fall back to the default instead of throwing.
        /// </summary>
        public long N(string k, long def = 0) { object v; if (D.TryGetValue(k, out v) && v != null) { try { return Convert.ToInt64(v); } catch { } } return def; }
        /// <summary>
        /// Only a real boolean true counts; strings such as "true" give false.
        /// </summary>
        public bool B(string k) { object v; return D.TryGetValue(k, out v) && v is bool && (bool)v; }
        public List<string> L(string k)
        {
            object v; var r = new List<string>();
            // Strings are excluded because they are themselves enumerable and would split into
            // characters; null items are skipped.
            if (D.TryGetValue(k, out v) && v is System.Collections.IEnumerable && !(v is string))
                foreach (object o in (System.Collections.IEnumerable)v) if (o != null) r.Add(Convert.ToString(o));
            return r;
        }
    }

    public class Lavoro
    {
        public string Id = Guid.NewGuid().ToString("N").Substring(0, 10);
        public string Stato = "run"; // run, ok, err, annullato
        public double Prog;
        public string Msg = "";
        public StringBuilder Testo = new StringBuilder();
        public object Risultato;
        public volatile bool Annulla;
        public void Riga(string s)
        {
            // Caps the log text: past 200000 characters the oldest 50000 are dropped, so memory
            // stays bounded for long jobs.
            lock (Testo) { Testo.AppendLine(s); if (Testo.Length > 200000) Testo.Remove(0, 50000); }
        }
    }

    public static class Lavori
    {
        static readonly Dictionary<string, Lavoro> tutti = new Dictionary<string, Lavoro>();
        public static Lavoro Avvia(Action<Lavoro> fn)
        {
            var l = new Lavoro();
            // Jobs are never removed from the table, so a job can be looked up by id after it
            // finishes.
            lock (tutti) tutti[l.Id] = l;
            var t = new Thread(delegate ()
            {
                // A job that set its own state keeps it; otherwise it ends as cancelled or ok and
                // progress is forced to 1.
                try { fn(l); if (l.Stato == "run") l.Stato = l.Annulla ? "annullato" : "ok"; l.Prog = 1; }
                catch (Exception e) { l.Stato = "err"; l.Msg = e.Message; App.Log("Lavoro: " + e); }
            });
            t.IsBackground = true;
            // STA so jobs can use COM objects and dialogs that need a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return l;
        }
        public static Lavoro Trova(string id) { lock (tutti) { Lavoro l; tutti.TryGetValue(id, out l); return l; } }
    }

    public static class Imp
    {
        static readonly object lk = new object();
        static Dictionary<string, object> d;
        static string Percorso { get { return Path.Combine(App.DirDati, "impostazioni.json"); } }
        public static Dictionary<string, object> Tutte()
        {
            lock (lk)
            {
                if (d == null)
                {
                    // A corrupt settings file is treated as empty instead of stopping the program;
                    // one that cannot be read just now (locked) gives an empty table that is not
                    // kept, so it is read again next time and a save does not overwrite it.
                    try { d = File.Exists(Percorso) ? App.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Percorso)) : null; }
                    catch (IOException) { return new Dictionary<string, object>(); }
                    catch { d = null; }
                    if (d == null) d = new Dictionary<string, object>();
                }
                return d;
            }
        }
        public static object Leggi(string k) { object v; Tutte().TryGetValue(k, out v); return v; }
        public static List<string> Lista(string k) { return new Req(Tutte()).L(k); }
        public static void Scrivi(string k, object v)
        {
            lock (lk)
            {
                var n = new Dictionary<string, object>(Tutte());
                n[k] = v;
                // Nothing is saved while the file cannot be read. A new table replaces the old
                // one, so a reader outside the lock never sees it change; write errors are
                // ignored, so the value stays only in memory until the next successful save.
                if (d == null) return;
                d = n;
                try { File.WriteAllText(Percorso, App.Json.Serialize(d)); } catch { }
            }
        }
    }

    public static class Cmd
    {
        public static Encoding Oem
        {
            // Console tools write in the OEM code page; it falls back to the system default if
            // that page is unavailable.
            get { try { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); } catch { return Encoding.Default; } }
        }
        public static string Esegui(string exe, string args, int timeoutMs = 120000, Lavoro l = null, Encoding enc = null)
        {
            // Output and error are both redirected and read asynchronously, so neither pipe can
            // fill and stall the process.
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = enc ?? Encoding.UTF8, StandardErrorEncoding = enc ?? Encoding.UTF8 };
            var sb = new StringBuilder();
            var chiusi = new CountdownEvent(2);
            using (var p = new Process { StartInfo = psi })
            {
                DataReceivedEventHandler h = delegate (object s, DataReceivedEventArgs e)
                {
                    if (e.Data == null) { chiusi.Signal(); return; }
                    lock (sb) sb.AppendLine(e.Data);
                    if (l != null) l.Riga(e.Data);
                };
                p.OutputDataReceived += h; p.ErrorDataReceived += h;
                p.Start();
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                DateTime fine = DateTime.Now.AddMilliseconds(timeoutMs);
                // Polls every 300 ms so a timeout or cancel request is noticed quickly; on either
                // the process is killed and output collected so far is returned.
                while (!p.WaitForExit(300))
                {
                    if (DateTime.Now > fine || (l != null && l.Annulla)) { try { p.Kill(); } catch { } break; }
                }
                // WaitForExit with a timeout does not wait for the asynchronous readers: up to 2 s
                // more for both pipes to end, so their last lines are in before the text is read.
                try { p.WaitForExit(2000); chiusi.Wait(2000); } catch { }
            }
            lock (sb) return sb.ToString();
        }
    }
}
