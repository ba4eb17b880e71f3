using System;
using System.IO;

namespace DalveVik
{
    /// <summary>
    /// Dal comando completo al file del programma: tra virgolette, oppure fino al
    /// suo ".exe" anche con spazi nel mezzo, con le variabili d'ambiente espanse.
    /// </summary>
    public static class Percorsi
    {
        public static string Estrai(string comando)
        {
            if (string.IsNullOrWhiteSpace(comando)) return "";
            string c = Environment.ExpandEnvironmentVariables(comando).Trim();
            if (c.StartsWith("\""))
            {
                int chiusa = c.IndexOf('"', 1);
                return chiusa < 0 ? c.Substring(1) : c.Substring(1, chiusa - 1);
            }
            int exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe > 0) return c.Substring(0, exe + 4);
            // Senza ".exe": il comando intero se è un file, altrimenti la prima parola.
            if (File.Exists(c)) return c;
            int spazio = c.IndexOf(' ');
            return spazio < 0 ? c : c.Substring(0, spazio);
        }
    }
}
