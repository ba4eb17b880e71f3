/*
 * Manages one Windows scheduled task, under a fixed name, that runs this executable with /auto.
 * Imposta creates, replaces or deletes the task through schtasks and then calls Stato. Stato reads
 * the task back as XML, so the result it reports comes from what Windows actually stored, not from
 * the text schtasks printed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace DalveVik
{
    /// <summary>
    /// La pulizia automatica (DalveVik.exe /auto) come attività pianificata di
    /// Windows, creata, letta e tolta con schtasks.
    /// </summary>
    public static class Pianifica
    {
        private const string NOME = "DalveVik pulizia automatica";

        private static readonly Dictionary<string, string> frequenze = new Dictionary<string, string>
        {
            { "giornaliera", "DAILY" }, { "settimanale", "WEEKLY" }, { "mensile", "MONTHLY" }
        };

        public static object Stato()
        {
            string frequenza = null, ora = null;
            // L'XML dell'attività non dipende dalla lingua di Windows, il testo sì.
            string xml = Cmd.Esegui("schtasks.exe", "/query /tn \"" + NOME + "\" /xml", 30000, null, Cmd.Oem);
            // When the output holds no "<Task" element, frequenza stays null and the task is
            // reported as not active. Any text before the element is cut off so the XML can be
            // parsed.
            int inizio = xml.IndexOf("<Task");
            if (inizio >= 0)
            {
                try
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(xml.Substring(inizio));
                    XmlNodeList sb = doc.GetElementsByTagName("StartBoundary");
                    // StartBoundary has the form yyyy-MM-ddTHH:mm:ss, so the five characters from
                    // index 11 are the HH:mm start time.
                    if (sb.Count > 0 && sb[0].InnerText.Length >= 16) ora = sb[0].InnerText.Substring(11, 5);
                    // A task that has none of the three schedule elements still counts as active,
                    // with an empty frequency.
                    frequenza = doc.GetElementsByTagName("ScheduleByDay").Count > 0 ? "giornaliera"
                              : doc.GetElementsByTagName("ScheduleByWeek").Count > 0 ? "settimanale"
                              : doc.GetElementsByTagName("ScheduleByMonth").Count > 0 ? "mensile" : "";
                }
                catch (Exception e) { App.Log("Pianifica: " + e.Message); }
            }
            return new { attiva = frequenza != null, frequenza, ora, ultimaAuto = Imp.Leggi("ultimaAuto") };
        }

        /// <summary>
        /// Crea o sostituisce l'attività; con frequenza vuota o "no" la toglie.
        /// </summary>
        public static object Imposta(string frequenza, string ora)
        {
            string output;
            if (string.IsNullOrEmpty(frequenza) || frequenza == "no")
            {
                output = Cmd.Esegui("schtasks.exe", "/delete /tn \"" + NOME + "\" /f", 30000, null, Cmd.Oem);
                App.Log("Pianifica: pulizia automatica tolta");
                dynamic s0 = Stato();
                return new { ok = !s0.attiva, messaggio = s0.attiva ? output.Trim() : null };
            }
            string sc;
            if (!frequenze.TryGetValue(frequenza, out sc)) return new { ok = false, messaggio = "Frequenza non valida" };
            // Only a two-digit 24-hour time is accepted: "07:30" and "23:59" pass, while "7:30"
            // and "24:00" are refused.
            if (!Regex.IsMatch(ora ?? "", @"^([01]\d|2[0-3]):[0-5]\d$")) return new { ok = false, messaggio = "Ora non valida" };
            // The executable path is wrapped in backslash-escaped quotes inside the quoted /tr
            // value. This keeps a path with spaces as one program in the stored command.
            string tr = "\\\"" + Application.ExecutablePath + "\\\" /auto";
            output = Cmd.Esegui("schtasks.exe", "/create /tn \"" + NOME + "\" /tr \"" + tr + "\" /sc " + sc + " /st " + ora + " /f", 30000, null, Cmd.Oem);
            dynamic s = Stato();
            App.Log("Pianifica: " + frequenza + " alle " + ora);
            // Success is judged by re-reading the task, and schtasks' own output is returned only
            // when the task did not appear.
            return new { ok = (bool)s.attiva, messaggio = s.attiva ? null : output.Trim() };
        }
    }
}
