/*
 * Reads pnputil's lists of third-party driver packages and of devices that report a problem, and
 * turns both into plain records. Blocchi cuts the console text into blocks of field values. Lista
 * then picks each field by its position in the block or by the shape of its value, never by the
 * label in front of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalveVik
{
    /// <summary>
    /// I driver di terze parti nel Driver Store e i dispositivi con un problema,
    /// da pnputil. Le etichette cambiano con la lingua di Windows, l'ordine dei
    /// campi no: si leggono per posizione e per forma.
    /// </summary>
    public static class Driver
    {
        /// <summary>
        /// Each line with a colon adds the text after its first colon to the current block. A blank
        /// line or a line without a colon closes the block, so the next field line opens a new one.
        /// </summary>
        private static List<List<string>> Blocchi(string testo)
        {
            var blocchi = new List<List<string>>();
            List<string> b = null;
            foreach (string r0 in testo.Split('\n'))
            {
                string r = r0.TrimEnd('\r');
                int due = r.IndexOf(':');
                if (due < 0 || r.Trim() == "") { b = null; continue; }
                if (b == null) blocchi.Add(b = new List<string>());
                b.Add(r.Substring(due + 1).Trim());
            }
            return blocchi;
        }

        public static object Lista()
        {
            var driver = new List<object>();
            var dataVer = new Regex(@"^(\S+)\s+(\d+(\.\d+)+)$");
            foreach (var b in Blocchi(Cmd.Esegui("pnputil.exe", "/enum-drivers", 120000, null, Cmd.Oem)))
            {
                // A driver block needs at least four fields and a first field ending in ".inf".
                // Any other block, such as a header, is skipped.
                if (b.Count < 4 || !b[0].EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) continue;
                Match m = b.Select(x => dataVer.Match(x)).FirstOrDefault(x => x.Success);
                driver.Add(new
                {
                    pubblicato = b[0], originale = b[1], fornitore = b[2], classe = b[3],
                    data = m != null ? m.Groups[1].Value : "", versione = m != null ? m.Groups[2].Value : ""
                });
            }
            var problemi = new List<object>();
            // A problem field is recognised by its shape, a number followed by the same code in
            // hex within parentheses. A block without one, or with fewer than three fields, is
            // dropped.
            var codice = new Regex(@"^\d+ \(0x[0-9A-Fa-f]+\)");
            foreach (var b in Blocchi(Cmd.Esegui("pnputil.exe", "/enum-devices /problem", 120000, null, Cmd.Oem)))
            {
                string problema = b.FirstOrDefault(x => codice.IsMatch(x));
                if (b.Count < 3 || problema == null) continue;
                problemi.Add(new { istanza = b[0], nome = b[1], classe = b[2], problema });
            }
            return new { driver, problemi };
        }
    }
}
