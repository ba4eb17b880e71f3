/*
 * Helpers that call Api.Chiama as the server does, round-tripping both body and result through
 * App.Json so tests see dictionaries and object arrays. Parallel execution is turned off for the
 * whole assembly, so tests that share the Registry, HOME and Documents folders never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DalveVik;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalveVik.Tests
{
    // Chiama i comandi come fa il server: il corpo passa da JSON e la risposta torna JSON.
    public static class Aiuto
    {
        public static object Chiama(string comando, object corpo = null)
        {
            // Serializing and then deserializing turns anonymous objects into the JSON dictionary
            // a Req gets from the page.
            var d = corpo == null ? null : App.Json.Deserialize<Dictionary<string, object>>(App.Json.Serialize(corpo));
            return App.Json.DeserializeObject(App.Json.Serialize(Api.Chiama(comando, new Req(d))));
        }

        public static Dictionary<string, object> O(string comando, object corpo = null) { return (Dictionary<string, object>)Chiama(comando, corpo); }

        public static List<Dictionary<string, object>> L(object lista) { return ((object[])lista).Cast<Dictionary<string, object>>().ToList(); }

        // Avvia un comando lungo e aspetta che il lavoro finisca.
        public static Dictionary<string, object> Lavoro(string comando, object corpo = null)
        {
            string id = (string)Chiama(comando, corpo);
            // Polls up to 1200 times at 100 ms intervals, about two minutes, before throwing.
            for (int i = 0; i < 1200; i++)
            {
                var j = O("job", new { id });
                // Any state other than "run" ends the wait, errors included.
                if ((string)j["stato"] != "run") return j;
                Thread.Sleep(100);
            }
            throw new TimeoutException(comando);
        }

        public static Dictionary<string, object> Ok(string comando, object corpo = null)
        {
            var j = Lavoro(comando, corpo);
            // The failure message carries the job's state, msg and testo.
            Assert.True((string)j["stato"] == "ok", comando + ": " + j["stato"] + " " + j["msg"] + "\n" + j["testo"]);
            return j;
        }

        public static string Cartella(string nome)
        {
            string d = Path.Combine(Path.GetTempPath(), "prove", nome);
            // Any previous contents are deleted so leftovers from earlier runs cannot affect the
            // result.
            if (Directory.Exists(d)) Directory.Delete(d, true);
            return Directory.CreateDirectory(d).FullName;
        }

        public static string CreaFile(string path, int dimensione, DateTime? quando = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var b = new byte[dimensione];
            // The Random is seeded with the size, so files of the same size always get the same
            // bytes.
            new Random(dimensione).NextBytes(b);
            File.WriteAllBytes(path, b);
            if (quando != null) File.SetLastWriteTime(path, quando.Value);
            return path;
        }

        // Il testo di un file che un sostituto avviato senza attesa scrive poco dopo.
        public static string Leggi(string file)
        {
            // Waits up to 50 × 100 ms, about 5 seconds. After that, ReadAllText throws if the file
            // is still missing.
            for (int i = 0; i < 50 && !File.Exists(file); i++) Thread.Sleep(100);
            return File.ReadAllText(file);
        }

        public static string Home { get { return Environment.GetEnvironmentVariable("HOME"); } }
    }
}
