using System.Collections.Generic;
using System.Linq;

namespace DalveVik
{
    /// <summary>
    /// Il controllo con un clic: mette insieme ciò che le altre parti già
    /// trovano (file inutili, Registro, avvio automatico, spazio sui dischi) e
    /// sistema ciò che ha un rimedio senza domande (pulizia e Registro).
    /// </summary>
    public static class Salute
    {
        // Le voci mandate dalla pagina, altrimenti quelle scelte come in Pulizia.Voci.
        private static List<string> Voci(Req r)
        {
            if (r.D.ContainsKey("ids")) return r.L("ids");
            return ((IEnumerable<object>)Pulizia.Voci()).Cast<dynamic>().Where(v => (bool)v.sel).Select(v => (string)v.id).ToList();
        }

        public static object Scansiona(Req r)
        {
            dynamic pulizia = Pulizia.Analizza(Voci(r));
            var registro = Registro.Scansiona();
            var avvio = Avvio.ListaGrezza().Where(e => e.Attivo).Select(e => e.Nome + " (" + e.Posizione + ")").ToList();
            // Un disco con meno di un decimo libero rallenta Windows.
            var dischi = ((IEnumerable<object>)Strumenti.Unita()).Cast<dynamic>()
                .Where(u => (long)u.libero < (long)u.totale / 10).Select(u => (string)u.percorso).ToList();
            return new
            {
                aree = new List<object>
                {
                    new { id = "pulizia", nome = "File inutili", trovati = (long)pulizia.elementi, @byte = (long)pulizia.liberato, sistemabile = (long)pulizia.elementi > 0, dettaglio = (object)pulizia.voci },
                    new { id = "registro", nome = "Voci del Registro non valide", trovati = (long)registro.Count, @byte = 0L, sistemabile = registro.Count > 0, dettaglio = (object)registro },
                    new { id = "avvio", nome = "Programmi all'avvio", trovati = (long)avvio.Count, @byte = 0L, sistemabile = false, dettaglio = (object)avvio },
                    new { id = "disco", nome = "Dischi quasi pieni", trovati = (long)dischi.Count, @byte = 0L, sistemabile = false, dettaglio = (object)dischi },
                }
            };
        }

        public static object SistemaTutto(Req r)
        {
            dynamic pulizia = Pulizia.Esegui(Voci(r));
            dynamic registro = Registro.Ripara(Registro.Scansiona().Select(x => (string)((dynamic)x).id).ToList());
            return new
            {
                liberato = (long)pulizia.liberato, elementi = (long)pulizia.elementi, voci = (object)pulizia.voci,
                riparati = (int)registro.riparati, errori = (object)registro.errori, backup = (string)registro.backup
            };
        }
    }
}
