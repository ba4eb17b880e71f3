/*
 * Builds a catalogue of cleanup entries and runs the selected ones, either as a dry analysis that
 * only measures or as a real deletion. The entries cover Windows folders, browser profile data and
 * application caches, plus a few special actions: emptying the Recycle Bin, flushing DNS and
 * clearing the clipboard. Elenco builds the list once and keeps it in a static field, and Voci,
 * Lavora and Automatica all read from that list. For file-based entries, Lavora walks each target
 * through FileDi, which yields matching files that pass the age limit and are not excluded, then
 * deletes them and prunes empty subfolders. Entries with their own delegates skip the file walk,
 * and after a real run the totals are added to stored settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DalveVik {
  /*
   * PULIZIA
   *
   * Tutto quel che una manutenzione fa e che si legge (o si dovrebbe leggere) sul
   * sito MIBEVO: file temporanei, cache, cookie, cronologia del browser, cache di
   * Windows, dei driver di scheda video e delle applicazioni più usate.
   *
   * Regole di sicurezza (raccomandazioni del MIBEVO):
   *   - "Non si eliminano le password e i dati di compilazione salvati: servono a
   *      non doverli reinserire": non tocchiamo mai Login Data.
   *   - Le cancellazioni importanti e sensibili si fanno RARAMENTE, non a ogni
   *     accensione: per questo sono voci che l'utente spunta a mano e che la
   *     pulitura Automatica salta di default.
   */

  public static class Pulizia {
    /// <summary>
    /// Filled by the first Elenco call and returned as-is afterwards, so browsers, profiles or
    /// folders that appear later are not picked up while the process keeps running.
    /// </summary>
    static List<Voce> cache;

    // Shell32 è nativo e non ha wrapper in .NET standard: svuota Cestino e chiede quanto occupa.
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int SHEmptyRecycleBin(IntPtr h, string root, uint flags);
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int SHQueryRecycleBin(string root, ref SHQUERYRBINFO info);
    /// <summary>
    /// cbSize must be set to the struct's marshalled size before the query, which the Recycle Bin
    /// analysis delegate does.
    /// </summary>
    struct SHQUERYRBINFO { public int cbSize; public long i64Size, i64NumItems; }

    static string Env(string s) { return Environment.ExpandEnvironmentVariables(s); }
    /// <summary>
    /// LA is the per-user local application data folder and RA the roaming one; the Opera rows turn
    /// one into the other to find their cache.
    /// </summary>
    static string LA { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
    static string RA { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }   // Roaming
    static string WIN { get { return Environment.GetFolderPath(Environment.SpecialFolder.Windows); } }

    /* ---------- Elenco voci ---------- */

    public static List<Voce> Elenco() {
      if (cache != null) return cache;
      var v = new List<Voce>();
      // Creates an entry, appends it to v in call order and returns it so the caller can set flags
      // and targets; the order of add calls is the order Voci and Lavora report.
      Func<string,string,string,string,bool,Voce> add = (id,gr,nome,desc,def) => {
        var x = new Voce { Id=id, Gruppo=gr, Nome=nome, Desc=desc, Predef=def };
        v.Add(x); return x;
      };

      /* ---- Windows ---- */
      var t = add("win_temp","Windows","File temporanei (utente)","File lasciati dai programmi nella cartella Temp da più di 24 ore", true);
      t.Bersagli.Add(new Bersaglio(Path.GetTempPath(), "*", true, 24));
      t = add("win_temp_sys","Windows","File temporanei di Windows","Cartella Windows\\Temp (serve amministratore)", true);
      // With Admin set, Lavora skips the entry with a warning whenever the program is not
      // elevated, in both analysis and cleaning.
      t.Admin = true; t.Bersagli.Add(new Bersaglio(Path.Combine(WIN,"Temp"), "*", true, 24));
      t = add("win_cestino","Windows","Cestino","Svuota il Cestino di tutte le unità", true);
      // The delegates below capture the variable t, which is reassigned right after; this separate
      // copy keeps PuliziaSpeciale pointing at the Recycle Bin entry.
      var cestino = t;
      t.AnalisiSpeciale = delegate {
        // The size field is set first, and the null root asks for totals across drives, matching
        // the entry's description.
        var i = new SHQUERYRBINFO(); i.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SHQUERYRBINFO));
        SHQueryRecycleBin(null, ref i);
        // Returns bytes then item count, the two-element shape Lavora reads as r[0] and r[1].
        return new long[] { i.i64Size, i.i64NumItems };
      };
      t.PuliziaSpeciale = delegate {
        // Measured before emptying, so the freed figure reports what the bin held; measured
        // afterwards it would be zero.
        long[] s = cestino.AnalisiSpeciale();
        // 0x1+0x2+0x4: niente conferme, niente barre, niente suoni
        SHEmptyRecycleBin(IntPtr.Zero, null, 7);
        return s;
      };
      t = add("win_miniature","Windows","Cache miniature","Anteprime delle immagini: Windows le ricrea quando servono", false);
      t.Bersagli.Add(new Bersaglio(Path.Combine(LA,"Microsoft\\Windows\\Explorer"), "thumbcache_*.db", false, 0));
      t = add("win_icone","Windows","Cache icone","Si ricrea al prossimo avvio", false);
      t.Bersagli.Add(new Bersaglio(Path.Combine(LA,"Microsoft\\Windows\\Explorer"), "iconcache_*.db", false, 0));
      t = add("win_errori","Windows","Segnalazioni errori di Windows","Rapporti di errore già inviati o in coda", true);
      t.Bersagli.Add(new Bersaglio(Env("%ProgramData%\\Microsoft\\Windows\\WER\\ReportArchive"), "*", true, 0));
      t.Bersagli.Add(new Bersaglio(Env("%ProgramData%\\Microsoft\\Windows\\WER\\ReportQueue"), "*", true, 0));
      t.Bersagli.Add(new Bersaglio(Path.Combine(LA,"Microsoft\\Windows\\WER"), "*", true, 0));
      t = add("win_dump","Windows","File di dump della memoria","Copie della memoria salvate dopo un blocco (schermata blu o programma chiuso)", true);
      t.Bersagli.Add(new Bersaglio(Path.Combine(WIN,"Minidump"), "*", true, 0));
      t.Bersagli.Add(new Bersaglio(WIN, "MEMORY.DMP", false, 0));
      t.Bersagli.Add(new Bersaglio(Path.Combine(LA,"CrashDumps"), "*", true, 0));
      t = add("win_update","Windows","Download di Windows Update","Pacchetti di aggiornamento già installati (serve amministratore)", false);
      t.Admin = true; t.Bersagli.Add(new Bersaglio(Path.Combine(WIN,"SoftwareDistribution\\Download"), "*", true, 72));
      t = add("win_do","Windows","Cache Ottimizzazione recapito","Copie degli aggiornamenti condivise con altri PC (serve amministratore)", false);
      t.Admin = true; t.Bersagli.Add(new Bersaglio(Path.Combine(WIN,"ServiceProfiles\\NetworkService\\AppData\\Local\\Microsoft\\Windows\\DeliveryOptimization\\Cache"), "*", true, 0));
      t = add("win_log","Windows","File di registro (log) di Windows","Log di installazione e manutenzione più vecchi di 7 giorni", false);
      t.Admin = true;
      t.Bersagli.Add(new Bersaglio(Path.Combine(WIN,"Logs\\CBS"), "*.log", false, 168));
      t.Bersagli.Add(new Bersaglio(Path.Combine(WIN,"Logs\\CBS"), "*.cab", false, 168));
      t.Bersagli.Add(new Bersaglio(Path.Combine(WIN,"Logs\\DISM"), "*.log", false, 168));
      t.Bersagli.Add(new Bersaglio(Path.Combine(WIN,"Panther"), "*.log", false, 168));
      t = add("win_prefetch","Windows","Prefetch","Indici di avvio dei programmi: i primi avvii dopo la pulizia saranno un po' più lenti", false);
      t.Admin = true; t.Bersagli.Add(new Bersaglio(Path.Combine(WIN,"Prefetch"), "*.pf", false, 0));
      t = add("win_dx","Windows","Cache shader DirectX / NVIDIA / AMD","Shader dei giochi: si ricreano quando servono", true);
      t.Bersagli.Add(new Bersaglio(Path.Combine(LA,"D3DSCache"), "*", true, 0));
      t.Bersagli.Add(new Bersaglio(Path.Combine(LA,"NVIDIA\\DXCache"), "*", true, 0));
      t.Bersagli.Add(new Bersaglio(Path.Combine(LA,"NVIDIA\\GLCache"), "*", true, 0));
      t.Bersagli.Add(new Bersaglio(Path.Combine(LA,"AMD\\DxCache"), "*", true, 0));
      t.Bersagli.Add(new Bersaglio(Path.Combine(LA,"AMD\\DxcCache"), "*", true, 0));
      // Privacy Windows
      t = add("priv_recenti","Privacy","Documenti recenti","Elenco dei file aperti di recente in Esplora file e nelle Jump List", false);
      t.Bersagli.Add(new Bersaglio(Path.Combine(RA,"Microsoft\\Windows\\Recent"), "*.lnk", false, 0));
      t.Bersagli.Add(new Bersaglio(Path.Combine(RA,"Microsoft\\Windows\\Recent\\AutomaticDestinations"), "*", false, 0));
      t.Bersagli.Add(new Bersaglio(Path.Combine(RA,"Microsoft\\Windows\\Recent\\CustomDestinations"), "*", false, 0));
      t = add("priv_dns","Privacy","Cache DNS","Svuota l'elenco dei siti risolti (utile se una pagina non si apre)", true);
      // A DNS flush has no measurable size, so it reports 0 bytes and counts as one element in the
      // totals.
      t.AnalisiSpeciale = delegate { return new long[] { 0, 1 }; };
      // The command's result is ignored, so the entry always reports one element.
      t.PuliziaSpeciale = delegate { Cmd.Esegui("ipconfig.exe", "/flushdns", 20000, null, Cmd.Oem); return new long[] { 0, 1 }; };
      t = add("priv_appunti","Privacy","Appunti","Cancella il testo o l'immagine copiati", false);
      t.AnalisiSpeciale = delegate { return new long[] { 0, 1 }; };
      t.PuliziaSpeciale = delegate {
        // Clipboard è di Windows Forms: va chiamato da un thread STA.
        Action a = delegate { try { System.Windows.Forms.Clipboard.Clear(); } catch { } };
        // If the main window exists, the clear runs on its UI thread; otherwise a new STA thread
        // runs it, and Join makes the call finish before one element is reported.
        if (App.Finestra != null && App.Finestra.IsHandleCreated) App.Finestra.Invoke(a);
        else { var th = new System.Threading.Thread(delegate() { a(); }); th.SetApartmentState(System.Threading.ApartmentState.STA); th.Start(); th.Join(); }
        return new long[] { 0, 1 };
      };

      /* ---- Browser Chromium ---- */
      string[][] brs = { // id, nome programma, dato dell'utente, processo
        new[] { "chrome","Google Chrome", Path.Combine(LA,"Google\\Chrome\\User Data"), "chrome" },
        new[] { "edge",  "Microsoft Edge", Path.Combine(LA,"Microsoft\\Edge\\User Data"), "msedge" },
        new[] { "brave", "Brave", Path.Combine(LA,"BraveSoftware\\Brave-Browser\\User Data"), "brave" },
        new[] { "vivaldi","Vivaldi", Path.Combine(LA,"Vivaldi\\User Data"), "vivaldi" },
        new[] { "opera", "Opera", Path.Combine(RA,"Opera Software\\Opera Stable"), "opera" },
        new[] { "operagx","Opera GX", Path.Combine(RA,"Opera Software\\Opera GX Stable"), "opera" }
      };
      foreach (var b in brs) {
        // A browser whose user data folder is missing adds no entries at all.
        if (!Directory.Exists(b[2])) continue;
        var profili = ProfiliChromium(b[2]);
        // Opera: cache in AppData\Local
        string cacheDir = b[0].StartsWith("opera") ? b[2].Replace(RA, LA) : null;
        // The same process-name array is shared by all four entries of this browser, and both
        // Opera rows check the same "opera" process.
        var ps = new[] { b[3] };
        // The cache entry is not marked as needing the browser closed, so cleaning goes ahead
        // while it runs and locked files are counted as blocked.
        var av = add(b[0]+"_cache", b[1], "Cache Internet", "Pagine e immagini salvate per aprire i siti più in fretta", true);
        av.Processi = ps;
        // Each profile folder, plus the extra Opera local folder when it exists, gets the same
        // list of cache subfolders as recursive targets.
        foreach (var pr in System.Linq.Enumerable.Concat(profili, cacheDir != null && Directory.Exists(cacheDir) ? new[]{cacheDir} : new string[0])) {
          // dentro al profilo ci sono delle sottocartelle di cache
          foreach (string sub in new[]{"Cache","Code Cache","GPUCache","Service Worker\\CacheStorage","Service Worker\\ScriptCache","DawnCache","DawnGraphiteCache","DawnWebGPUCache"})
            av.Bersagli.Add(new Bersaglio(Path.Combine(pr, sub), "*", true, 0));
        }
        // These shader caches sit at the user data root, so they are added once per browser rather
        // than once per profile.
        foreach (string sub in new[]{"GrShaderCache","ShaderCache","GraphiteDawnCache"})
          av.Bersagli.Add(new Bersaglio(Path.Combine(b[2], sub), "*", true, 0));

        // ChiusoServe makes Lavora refuse real cleaning while the browser runs, and makes
        // Automatica drop the entry.
        var cr = add(b[0]+"_cronologia", b[1], "Cronologia", "Siti visitati, ricerche e scorciatoie (i preferiti restano)", false);
        cr.Processi = ps; cr.ChiusoServe = true;
        foreach (var pr in profili) {
          // Each name is an exact file filter on the profile folder itself, non-recursive, so only
          // those files are removed.
          foreach (string f in new[]{"History","History-journal","Visited Links","Top Sites","Top Sites-journal","Shortcuts","Shortcuts-journal","Network Action Predictor","Network Action Predictor-journal"})
            cr.Bersagli.Add(new Bersaglio(pr, f, false, 0));
        }
        // cookie: attenzione, ti disconnette dai siti
        var ck = add(b[0]+"_cookie", b[1], "Cookie", "Attenzione: ti disconnette dai siti (Facebook, Gmail, ecc.)", false);
        ck.Processi = ps; ck.ChiusoServe = true;
        foreach (var pr in profili) {
          // Both the Network subfolder and the profile root are targeted; where the folder or file
          // is absent, FileDi simply yields nothing.
          ck.Bersagli.Add(new Bersaglio(Path.Combine(pr,"Network"), "Cookies", false, 0));
          ck.Bersagli.Add(new Bersaglio(Path.Combine(pr,"Network"), "Cookies-journal", false, 0));
          ck.Bersagli.Add(new Bersaglio(pr, "Cookies", false, 0)); // Chrome vecchi
        }
        // ultima sessione (schede aperte al prossimo riavvio)
        var se = add(b[0]+"_sessione", b[1], "Ultima sessione (schede aperte)", "Le schede che il browser riapre al prossimo avvio", false);
        se.Processi = ps; se.ChiusoServe = true;
        foreach (var pr in profili) {
          // The whole Sessions folder is emptied recursively, and its empty subfolders are pruned
          // after a real run.
          se.Bersagli.Add(new Bersaglio(Path.Combine(pr,"Sessions"), "*", true, 0));
        }
      }

      /* ---- Firefox ---- */
      string ffRoam = Path.Combine(RA,"Mozilla\\Firefox\\Profiles"), ffLoc = Path.Combine(LA,"Mozilla\\Firefox\\Profiles");
      // Cache comes from the local profiles, while cookies and sessions come from the roaming
      // ones, so either folder existing creates all three entries.
      if (Directory.Exists(ffRoam) || Directory.Exists(ffLoc)) {
        var av = add("firefox_cache","Mozilla Firefox","Cache Internet","Pagine e immagini salvate per aprire i siti più in fretta", true);
        av.Processi = new[]{"firefox"};
        foreach (var pr in SottoCartelle(ffLoc)) {
          av.Bersagli.Add(new Bersaglio(Path.Combine(pr,"cache2"), "*", true, 0));
          av.Bersagli.Add(new Bersaglio(Path.Combine(pr,"startupCache"), "*", true, 0));
          av.Bersagli.Add(new Bersaglio(Path.Combine(pr,"thumbnails"), "*", true, 0));
        }
        var ck = add("firefox_cookie","Mozilla Firefox","Cookie","Attenzione: ti disconnette dai siti", false);
        ck.Processi = new[]{"firefox"}; ck.ChiusoServe = true;
        foreach (var pr in SottoCartelle(ffRoam)) {
          ck.Bersagli.Add(new Bersaglio(pr, "cookies.sqlite", false, 0));
          ck.Bersagli.Add(new Bersaglio(pr, "cookies.sqlite-wal", false, 0));
        }
        var se = add("firefox_sessione","Mozilla Firefox","Ultima sessione (schede aperte)","Le schede che Firefox riapre al prossimo avvio", false);
        se.Processi = new[]{"firefox"}; se.ChiusoServe = true;
        foreach (var pr in SottoCartelle(ffRoam)) {
          se.Bersagli.Add(new Bersaglio(Path.Combine(pr,"sessionstore-backups"), "*", true, 0));
          se.Bersagli.Add(new Bersaglio(pr, "sessionstore.jsonlz4", false, 0));
        }
      }

      /* ---- Applicazioni ---- */
      Action<string,string,string[],string[]> appCache = (id,nome,dirs,proc) => {
        // Keeps only the folders that exist; if none do, no entry is created for the application.
        var esistenti = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(dirs, Directory.Exists));
        if (esistenti.Count == 0) return;
        var av = add(id, "Applicazioni", nome, "File temporanei e cache del programma", true);
        av.Processi = proc;
        // Every existing folder is a recursive all-files target, so a real run also prunes its
        // empty subfolders.
        foreach (string d in esistenti) av.Bersagli.Add(new Bersaglio(d, "*", true, 0));
      };
      // Discord basta la cache: chiudendolo non "salva" sessione (è online)
      appCache("app_discord","Discord",
        new[]{ Path.Combine(RA,"discord\\Cache"), Path.Combine(RA,"discord\\Code Cache"), Path.Combine(RA,"discord\\GPUCache") },
        new[]{"Discord"});
      appCache("app_spotify","Spotify",
        new[]{ Path.Combine(LA,"Spotify\\Data"), Path.Combine(LA,"Spotify\\Browser\\Cache") },
        new[]{"Spotify"});
      appCache("app_teams","Microsoft Teams (classico)",
        new[]{ Path.Combine(RA,"Microsoft\\Teams\\Cache"), Path.Combine(RA,"Microsoft\\Teams\\Code Cache"), Path.Combine(RA,"Microsoft\\Teams\\GPUCache"), Path.Combine(RA,"Microsoft\\Teams\\tmp") },
        new[]{"Teams"});
      appCache("app_vscode","Visual Studio Code",
        new[]{ Path.Combine(RA,"Code\\Cache"), Path.Combine(RA,"Code\\CachedData"), Path.Combine(RA,"Code\\Code Cache"), Path.Combine(RA,"Code\\GPUCache") },
        new[]{"Code"});
      appCache("app_whatsapp","WhatsApp Desktop (cache)",
        new[]{ Path.Combine(RA,"WhatsApp\\Cache"), Path.Combine(RA,"WhatsApp\\Code Cache"), Path.Combine(RA,"WhatsApp\\GPUCache") },
        new[]{"WhatsApp"});
      appCache("app_steam","Steam (cache pagine)",
        new[]{ Path.Combine(LA,"Steam\\htmlcache") },
        new[]{"steam","steamwebhelper"});
      // An empty process array means Lavora never shows the program-open warning for this entry.
      appCache("app_adobe","Adobe (cache supporti)",
        new[]{ Path.Combine(RA,"Adobe\\Common\\Media Cache Files"), Path.Combine(RA,"Adobe\\Common\\Media Cache") },
        new string[0]);
      appCache("app_java","Java (cache)",
        new[]{ Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData\\LocalLow\\Sun\\Java\\Deployment\\cache") },
        new string[0]);
      appCache("app_zoom","Zoom (log)",
        new[]{ Path.Combine(RA,"Zoom\\logs") },
        new[]{"Zoom"});
      appCache("app_telegram","Telegram (cache)",
        new[]{ Path.Combine(RA,"Telegram Desktop\\tdata\\user_data\\cache"), Path.Combine(RA,"Telegram Desktop\\tdata\\user_data\\media_cache") },
        new[]{"Telegram"});

      cache = v;
      return v;
    }

    /// <summary>
    /// A missing or unreadable folder gives an empty array, so callers just loop zero times.
    /// </summary>
    static IEnumerable<string> SottoCartelle(string d) {
      try { return Directory.Exists(d) ? Directory.GetDirectories(d) : new string[0]; }
      catch { return new string[0]; }
    }
    // Un profilo Chromium ha un file "Preferences" al suo interno
    static List<string> ProfiliChromium(string userData) {
      var l = new List<string>();
      // A user data folder that itself holds Preferences counts as a profile, alongside any
      // matching subfolders.
      if (File.Exists(Path.Combine(userData, "Preferences"))) l.Add(userData); // vecchi build senza sottocartelle
      foreach (string d in SottoCartelle(userData)) {
        string n = Path.GetFileName(d);
        // Only Default, names starting with "Profile " and Guest Profile are accepted, and only
        // when they hold Preferences; e.g. "Profile 3" passes, "Crashpad" does not.
        if (n == "Default" || n.StartsWith("Profile ") || n == "Guest Profile") {
          if (File.Exists(Path.Combine(d, "Preferences"))) l.Add(d);
        }
      }
      return l;
    }

    static bool InEsecuzione(string[] proc) {
      // True if any listed name has at least one running process; an empty array gives false.
      return System.Linq.Enumerable.Any(proc, p => Process.GetProcessesByName(p).Length > 0);
    }
    static bool Escluso(string path) {
      // Each non-blank setting is a case-insensitive path prefix with trailing backslashes
      // trimmed; e.g. "C:\Keep\" excludes "C:\Keep\a.txt".
      foreach (string e in Imp.Lista("escludi"))
        if (!string.IsNullOrWhiteSpace(e) && path.StartsWith(e.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }

    static IEnumerable<FileInfo> FileDi(Bersaglio b) {
      // Lazy iterator: nothing runs until enumerated, and a missing root yields no files.
      if (!Directory.Exists(b.Dir)) yield break;
      // OreMin is subtracted from now, so with OreMin = 24 at 10:00 today the limit is 10:00
      // yesterday. A file written after that time is skipped, and OreMin = 0 disables the age
      // check below.
      DateTime lim = DateTime.Now.AddHours(-b.OreMin);
      // An explicit stack walks the tree depth-first without recursion.
      var stack = new Stack<string>(); stack.Push(b.Dir);
      while (stack.Count > 0) {
        string d = stack.Pop();
        FileInfo[] fs = null;
        // A folder that cannot be read leaves fs null and is skipped without stopping the walk.
        try { fs = new DirectoryInfo(d).GetFiles(b.Filtro); } catch { }
        if (fs != null) foreach (var f in fs) {
          if (b.OreMin > 0 && f.LastWriteTime > lim) continue;
          // Exclusion is checked per file against the full path.
          if (Escluso(f.FullName)) continue;
          yield return f;
        }
        if (b.Sotto) {
          // Reparse points such as junctions are not followed, so the walk stays inside the target
          // tree and cannot loop back on itself.
          try { foreach (var sd in new DirectoryInfo(d).GetDirectories()) if ((sd.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(sd.FullName); }
          catch { }
        }
      }
    }

    // Dopo aver svuotato una cartella, cancella le sottocartelle rimaste vuote (solo sotto la radice).
    static void RimuoviVuote(string root, string dir) {
      // Works post-order: children are handled first, so a folder holding only empty folders
      // becomes empty and is removed in the same pass. Any exception skips the rest of that
      // folder, including its own deletion.
      try {
        foreach (string sd in Directory.GetDirectories(dir))
          if ((new DirectoryInfo(sd).Attributes & FileAttributes.ReparsePoint) == 0) RimuoviVuote(root, sd);
        // Trailing backslashes are trimmed so "X\" and "X" compare equal, and the root itself is
        // never deleted.
        string d = dir.TrimEnd('\\');
        if (!String.Equals(d, root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) && !System.Linq.Enumerable.Any(Directory.EnumerateFileSystemEntries(dir)))
          Directory.Delete(dir);
      } catch { }
    }

    /* ---------- Interfaccia ---------- */

    public static object Voci() {
      // With no saved selection, sel stays null and each entry falls back to its default; a saved
      // list, even an empty one, selects only the ids it contains.
      var sel = Imp.Leggi("selezione") != null ? Imp.Lista("selezione") : null;
      // Anonymous rows for the interface; delServizio exposes whether the program must be closed
      // first.
      return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(Elenco(), v => new {
        id = v.Id, gruppo = v.Gruppo, nome = v.Nome, desc = v.Desc, admin = v.Admin,
        sel = sel == null ? v.Predef : sel.Contains(v.Id), predef = v.Predef, delServizio = v.ChiusoServe
      }));
    }

    // Analisi: calcola quanto si libera senza cancellare nulla.
    public static object Analizza(List<string> ids) { return Lavora(ids, false); }
    // Pulizia vera.
    public static object Esegui(List<string> ids) { return Lavora(ids, true); }

    static object Lavora(List<string> ids, bool pulisci) {
      // Elevation is checked once per run and applies to every entry.
      bool admin = App.IsAdmin();
      var voci = new List<object>();
      long tot = 0, totEl = 0;
      foreach (var v in Elenco()) {
        // Ids not in the catalogue are ignored, duplicates have no effect, and results follow
        // catalogue order, not the order of ids.
        if (!ids.Contains(v.Id)) continue;
        string avviso = null;
        long liberato = 0, el = 0, bloccati = 0;

        // Checks run in this order: missing elevation, then a running program (real cleaning
        // only), then special delegates, then the file walk.
        if (v.Admin && !admin) { avviso = "Serve avviare il programma come amministratore"; }
        else if (pulisci && v.ChiusoServe && InEsecuzione(v.Processi)) { avviso = "Chiudi il browser per pulire questa voce"; }
        else if (v.AnalisiSpeciale != null) {
          // Every entry with an analysis delegate in Elenco also has a cleaning one, so checking
          // just AnalisiSpeciale is enough to pick the branch.
          long[] r = pulisci ? v.PuliziaSpeciale() : v.AnalisiSpeciale();
          liberato = r[0]; el = r[1];
        } else {
          foreach (var b in v.Bersagli) {
            // The full file list is collected before any deletion starts.
            foreach (FileInfo f in System.Linq.Enumerable.ToList(FileDi(b))) {
              // If the length cannot be read, the file counts as 0 bytes but is still counted as
              // an element.
              long len = 0; try { len = f.Length; } catch { }
              if (pulisci) {
                // The read-only flag is cleared first, and bytes and count are added only after
                // Delete succeeds; any failure counts the file as blocked.
                try { if ((f.Attributes & FileAttributes.ReadOnly) != 0) f.Attributes = FileAttributes.Normal; f.Delete(); liberato += len; el++; }
                catch { bloccati++; } // in uso da un programma aperto
              } else { liberato += len; el++; }
            }
            // Empty-folder pruning only applies to recursive targets and never removes the target
            // folder itself.
            if (pulisci && b.Sotto && Directory.Exists(b.Dir)) RimuoviVuote(b.Dir, b.Dir);
          }
          // For example, 3 undeletable files give "3 file in uso da un programma aperto: verranno
          // puliti la prossima volta".
          if (pulisci && bloccati > 0) avviso = bloccati + " file in uso da un programma aperto: verranno puliti la prossima volta";
          // Analysis only warns when a listed program is running, with the stronger message for
          // entries that need it closed.
          if (!pulisci && v.Processi.Length > 0 && InEsecuzione(v.Processi)) avviso = v.ChiusoServe ? "Il programma è aperto: chiudilo prima di pulire" : "Il programma è aperto: alcuni file potrebbero essere in uso";
        }
        // Special entries add to the totals too, so a DNS flush adds one element and zero bytes.
        tot += liberato; totEl += el;
        voci.Add(new { id = v.Id, gruppo = v.Gruppo, nome = v.Nome, @byte = liberato, elementi = el, avviso = avviso });
      }
      if (pulisci) {
        // contatore del totale liberato da sempre
        long prec = 0; try { prec = Convert.ToInt64(Imp.Leggi("totaleLiberato") ?? 0L); } catch { }
        Imp.Scrivi("totaleLiberato", prec + tot);
        Imp.Scrivi("ultimaPulizia", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        App.Log("Pulizia: liberati " + tot + " byte, " + totEl + " elementi");
      }
      // restituiamo i totali anche al chiamante
      return new { voci = voci, liberato = tot, elementi = totEl };
    }

    // Browser attualmente in esecuzione (sono quelli che ostacolano la pulizia)
    public static object BrowserAperti() {
      // Maps process names to display labels; the result is the list of labels whose processes
      // pass the check below.
      var nomi = new Dictionary<string,string> { {"chrome","Google Chrome"},{"msedge","Microsoft Edge"},{"firefox","Mozilla Firefox"},{"brave","Brave"},{"opera","Opera"},{"vivaldi","Vivaldi"} };
      return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
        System.Linq.Enumerable.Where(nomi, k => System.Linq.Enumerable.Any(Process.GetProcessesByName(k.Key), p => { try { return p.MainWindowHandle != IntPtr.Zero || true; } catch { return false; } })),
        k => k.Value));
    }

    /// <summary>
    /// Asks every matching process to close its main window, waits 2.5 seconds, kills whatever is
    /// still found, then pauses briefly; it returns ok = true in every case.
    /// </summary>
    public static object ChiudiBrowser() {
      string[] procs = { "chrome","firefox","brave","opera","vivaldi","msedge" };
      foreach (string n in procs) foreach (var p in Process.GetProcessesByName(n)) { try { p.CloseMainWindow(); } catch { } }
      System.Threading.Thread.Sleep(2500);
      foreach (string n in procs) foreach (var p in Process.GetProcessesByName(n)) { try { p.Kill(); } catch { } }
      System.Threading.Thread.Sleep(800);
      return new { ok = true };
    }

    // Pulitura Automatica: esegue le voci scelte, saltando quelle che richiedono il programma chiuso se è aperto.
    public static void Automatica() {
      // Same fallback as Voci: with no saved selection, the default entries are used.
      var sel = Imp.Leggi("selezione") != null ? Imp.Lista("selezione")
                : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Elenco(), v => v.Predef), v => v.Id));
      // Selected entries that need a closed program are dropped while it runs, so they are skipped
      // silently rather than returned with a warning.
      var ids = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
        System.Linq.Enumerable.Where(Elenco(), v => sel.Contains(v.Id) && !(v.ChiusoServe && InEsecuzione(v.Processi))),
        v => v.Id));
      // The returned summary is discarded; the cumulative total and last-run time are saved inside
      // Lavora.
      Lavora(ids, true);
      Imp.Scrivi("ultimaAuto", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
    }
  }
}
