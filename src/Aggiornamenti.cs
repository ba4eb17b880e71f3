using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace DalveVik
{
    /// <summary>
    /// Aggiornamenti dei programmi con winget: "winget upgrade" dà la tabella
    /// dei programmi per cui c'è una versione nuova.
    /// </summary>
    public static class Aggiornamenti
    {
        public const string ACCETTA = " --accept-source-agreements --disable-interactivity";

        public static string Winget(string args, int timeoutMs, Lavoro l)
        {
            try { return Cmd.Esegui("winget.exe", args, timeoutMs, l, Encoding.UTF8); }
            catch (Win32Exception) { throw new Exception("winget non trovato: installa \"Programma di installazione app\" dal Microsoft Store"); }
        }

        // La tabella di "winget upgrade": una riga [nome, id, versione, disponibile] per programma.
        private static List<string[]> Disponibili(Lavoro l) { return Tabella(Winget("upgrade" + ACCETTA, 300000, l)); }

        public static void Lista(Lavoro l)
        {
            l.Msg = "Cerco gli aggiornamenti…";
            var lista = Disponibili(l);
            l.Msg = lista.Count + " aggiornamenti disponibili";
            l.Risultato = lista.Select(r => new { nome = r[0], id = r[1], versione = r[2], disponibile = r[3] }).ToList();
        }

        public static void Installa(Lavoro l, List<string> ids)
        {
            // L'esito si legge dalla lista: aggiornato chi c'era prima e dopo non c'è più.
            var prima = Disponibili(l).Select(r => r[1]).ToList();
            int fatti = 0;
            foreach (string id0 in ids)
            {
                if (l.Annulla) break;
                string id = id0.Replace("\"", "");
                l.Prog = (double)fatti / Math.Max(1, ids.Count);
                l.Msg = "Aggiorno " + id + " (" + (fatti + 1) + " di " + ids.Count + ")…";
                Winget("upgrade --id \"" + id + "\" -e --silent --accept-package-agreements" + ACCETTA, 1800000, l);
                fatti++;
            }
            l.Msg = "Controllo…";
            var rimasti = Disponibili(l).Select(r => r[1]).ToList();
            var esiti = ids.Select(i => new { id = i, ok = prima.Contains(i.Replace("\"", "")) && !rimasti.Contains(i.Replace("\"", "")) }).ToList();
            l.Msg = esiti.Count(e => e.ok) + " di " + ids.Count + " aggiornati" + (l.Annulla ? " (annullato)" : "");
            App.Log("Aggiornamenti: " + l.Msg);
            l.Risultato = esiti;
        }

        /// <summary>
        /// La tabella di winget: la riga dei titoli sta sopra quella dei trattini e
        /// dà dove comincia ogni colonna (Nome, Id, Versione, Disponibile, ...); le
        /// righe finiscono alla prima vuota.
        /// </summary>
        public static List<string[]> Tabella(string testo)
        {
            // Lo spinner di winget riscrive la riga con "\r": conta quel che resta dopo l'ultimo.
            var righe = testo.Split('\n').Select(r => r.TrimEnd('\r')).Select(r => r.Substring(r.LastIndexOf('\r') + 1)).ToList();
            var lista = new List<string[]>();
            int trattini = righe.FindIndex(r => r.Trim().Length > 10 && r.Trim().All(c => c == '-'));
            if (trattini < 1) return lista;
            string titoli = righe[trattini - 1];
            var inizi = new List<int>();
            for (int i = 0; i < titoli.Length; i++)
                if (titoli[i] != ' ' && (i == 0 || titoli[i - 1] == ' ')) inizi.Add(i);
            if (inizi.Count < 4) return lista;
            foreach (string r in righe.Skip(trattini + 1))
            {
                if (r.Trim() == "" || r.Length <= inizi[3]) break;
                var campi = new string[4];
                for (int c = 0; c < 4; c++)
                {
                    int da = inizi[c], a = c + 1 < inizi.Count ? Math.Min(inizi[c + 1], r.Length) : r.Length;
                    campi[c] = r.Substring(da, a - da).Trim();
                }
                // La riga del riassunto ("2 aggiornamenti disponibili.") non ha un Id.
                if (campi[1] == "" || campi[1].Contains(" ") || campi[3] == "") break;
                lista.Add(campi);
            }
            return lista;
        }
    }
}
