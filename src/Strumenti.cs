using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.ServiceProcess;
using Microsoft.VisualBasic.FileIO;

namespace DalveVik
{
    public static class Strumenti
    {
        /// <summary>
        /// Maps an extension, dot included, to a category name, ignoring case, so it can be looked
        /// up directly with FileInfo.Extension. If an extension is listed twice, the later add call
        /// overwrites it.
        /// </summary>
        static readonly Dictionary<string, string> Cat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static Strumenti()
        {
            // Each space-separated extension gets a leading dot so the keys match the form
            // FileInfo.Extension returns.
            Action<string, string> add = (c, ext) => { foreach (var e in ext.Split(' ')) Cat["." + e] = c; };
            add("Immagini", "jpg jpeg png gif bmp tif tiff webp heic heif raw cr2 nef arw dng psd ai svg ico avif");
            add("Video", "mp4 mkv avi mov wmv flv webm m4v mpg mpeg 3gp ts vob");
            add("Musica", "mp3 wav flac aac ogg wma m4a opus aiff mid");
            add("Documenti", "pdf doc docx xls xlsx ppt pptx odt ods odp txt rtf csv md epub indd cdr eps");
            add("Archivi", "zip rar 7z tar gz bz2 xz iso img cab");
            add("Programmi", "exe msi dll sys msix appx bat cmd ps1 jar");
            add("Email", "pst ost eml msg");
        }

        public static object Unita()
        {
            // Only drives that are ready and are fixed or removable are listed, because reading
            // label, size or format on a drive that is not ready would throw.
            return DriveInfo.GetDrives().Where(d => d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)).Select(d => new
            {
                percorso = d.Name,
                nome = d.VolumeLabel,
                totale = d.TotalSize,
                libero = d.TotalFreeSpace,
                formato = d.DriveFormat,
                rimovibile = d.DriveType == DriveType.Removable
            }).ToList();
        }

        /// <summary>
        /// Walks the tree under root once and accumulates four results: bytes and file count per
        /// category, a bounded list of the largest files, and the bytes under each first- and
        /// second-level subfolder. Files directly in root count toward the totals but toward no
        /// folder.
        /// </summary>
        public static void AnalizzaDisco(Lavoro l, string root)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) throw new Exception("Cartella non trovata");
            long usato = 1;
            // usato is the used space of the whole volume and only serves as the progress
            // denominator. If DriveInfo fails it stays 1, and progress then caps at 0.99
            // immediately.
            try { var di = new DriveInfo(Path.GetPathRoot(root)); usato = Math.Max(1, di.TotalSize - di.TotalFreeSpace); } catch { }
            var cat = new Dictionary<string, long[]>();
            var top = new List<Top>();
            long topMin = 0, totale = 0, contati = 0;
            var cartelle = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var pila = new Stack<string>();
            pila.Push(root);
            string radPref = root.TrimEnd('\\') + "\\";
            while (pila.Count > 0 && !l.Annulla)
            {
                string dir = pila.Pop();
                string rel = dir.Length > radPref.Length ? dir.Substring(radPref.Length) : "";
                string[] pezzi = rel.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                // For root C:\ and dir C:\Dati\Foto\Viaggi, pezzi is [Dati, Foto, Viaggi]. That
                // gives d1 = C:\Dati and d2 = C:\Dati\Foto, so each file counts toward both
                // ancestors.
                string d2 = pezzi.Length >= 2 ? radPref + pezzi[0] + "\\" + pezzi[1] : (pezzi.Length == 1 ? radPref + pezzi[0] : null);
                string d1 = pezzi.Length >= 1 ? radPref + pezzi[0] : null;
                FileInfo[] files = null;
                try { files = new DirectoryInfo(dir).GetFiles(); } catch { }
                if (files != null) foreach (var f in files)
                {
                    // A file whose length cannot be read is skipped entirely, so it counts in
                    // neither the totals nor the categories.
                    long len; try { len = f.Length; } catch { continue; }
                    totale += len; contati++;
                    string c; if (!Cat.TryGetValue(f.Extension, out c)) c = "Altro";
                    long[] e; if (!cat.TryGetValue(c, out e)) cat[c] = e = new long[2];
                    e[0] += len; e[1]++;
                    if (d1 != null) { long v; cartelle.TryGetValue(d1, out v); cartelle[d1] = v + len; }
                    // With only one path segment, d2 equals d1, and this check stops the same
                    // bytes being added twice to that folder.
                    if (d2 != null && d2 != d1) { long v; cartelle.TryGetValue(d2, out v); cartelle[d2] = v + len; }
                    // A file is kept while fewer than 150 are held or when it beats topMin. When
                    // the list passes 300, it is cut back to the 150 largest and topMin becomes
                    // the smallest of those. Later files must then exceed that size. This keeps
                    // memory bounded without a full sort per file.
                    if (len > topMin || top.Count < 150)
                    {
                        top.Add(new Top { Path = f.FullName, Size = len });
                        if (top.Count > 300) { top = top.OrderByDescending(t => t.Size).Take(150).ToList(); topMin = top.Last().Size; }
                    }
                }
                try { foreach (var sub in new DirectoryInfo(dir).GetDirectories()) if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) pila.Push(sub.FullName); } catch { }
                // Progress is bytes seen over used volume space, capped at 0.99. For example, 30
                // GB seen on a volume with 120 GB used shows 0.25.
                if (contati % 500 == 0) { l.Msg = contati.ToString("N0") + " file analizzati · " + dir; l.Prog = Math.Min(0.99, (double)totale / usato); }
            }
            l.Risultato = new
            {
                totale,
                file = contati,
                categorie = cat.OrderByDescending(k => k.Value[0]).Select(k => new { nome = k.Key, taglia = k.Value[0], quanti = k.Value[1] }).ToList(),
                grandi = top.OrderByDescending(t => t.Size).Take(100).Select(t => new { percorso = t.Path, taglia = t.Size }).ToList(),
                cartelle = cartelle.OrderByDescending(k => k.Value).Take(60).Select(k => new { percorso = k.Key, taglia = k.Value }).ToList()
            };
        }

        /// <summary>
        /// Groups files by exact length first and hashes only lengths shared by two or more files.
        /// Identical files are then the paths within one length bucket that share an MD5 digest.
        /// </summary>
        public static void Duplicati(Lavoro l, string root, long minKb)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) throw new Exception("Cartella non trovata");
            var buckets = new Dictionary<long, List<string>>();
            var pila = new Stack<string>();
            pila.Push(root);
            long trovati = 0;
            // minKb of zero or less still yields a 1024-byte floor, so empty and tiny files never
            // enter the buckets.
            long minB = Math.Max(1, minKb) * 1024;
            // GetFolderPath gives "" when it has no Windows folder, and every path starts with "".
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            while (pila.Count > 0 && !l.Annulla)
            {
                string dir = pila.Pop();
                // Recycle Bin folders and the Windows folder are pruned together with everything
                // beneath them, because their subfolders are never pushed.
                if (dir.IndexOf("\\$Recycle.Bin", StringComparison.OrdinalIgnoreCase) >= 0 || (win != "" && dir.StartsWith(win, StringComparison.OrdinalIgnoreCase))) continue;
                try
                {
                    foreach (var f in new DirectoryInfo(dir).GetFiles())
                    {
                        if (f.Length < minB) continue;
                        List<string> l2; if (!buckets.TryGetValue(f.Length, out l2)) buckets[f.Length] = l2 = new List<string>();
                        l2.Add(f.FullName);
                        trovati++;
                    }
                    foreach (var sub in new DirectoryInfo(dir).GetDirectories())
                        if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) pila.Push(sub.FullName);
                }
                catch { }
                // Scanning holds progress at 0.10; the hashing phase below fills the remaining
                // 0.90.
                if (trovati % 300 == 0) { l.Msg = "Cerco… " + trovati.ToString("N0") + " file · " + dir; l.Prog = 0.10; }
            }
            var candidati = buckets.Where(k => k.Value.Count > 1).ToList();
            var gruppi = new List<object>();
            int fatti = 0;
            // One MD5 instance is reused for every file; each ComputeHash call hashes a whole
            // stream on its own.
            using (var md5 = MD5.Create())
            foreach (var b in candidati)
            {
                if (l.Annulla) break;
                fatti++;
                // With 20 candidate buckets, finishing the fifth sets 0.10 + 0.90 × 5 / 20 =
                // 0.325. Math.Max avoids division by zero when no bucket has two files.
                l.Prog = 0.10 + 0.90 * fatti / Math.Max(1, candidati.Count);
                l.Msg = "Confronto il contenuto dei file… " + fatti + " / " + candidati.Count;
                var per = new Dictionary<string, List<string>>();
                foreach (var p in b.Value)
                {
                    // FileShare.ReadWrite lets files that another process has open for writing
                    // still be hashed. Any file that fails to open or read is silently left out of
                    // its group.
                    try { using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536)) { var h = BitConverter.ToString(md5.ComputeHash(fs)); List<string> l2; if (!per.TryGetValue(h, out l2)) per[h] = l2 = new List<string>(); l2.Add(p); } } catch { }
                }
                // One size bucket can produce several groups when it holds two or more distinct
                // contents.
                foreach (var uguali in per.Values.Where(x => x.Count > 1))
                    gruppi.Add(new
                    {
                        taglia = b.Key,
                        file = uguali.Select(p => new { percorso = p, data = SafeData(p) }).ToList()
                    });
            }
            l.Risultato = new { gruppi };
        }
        /// <summary>
        /// Returns an empty string when the timestamp cannot be read, so one bad file does not drop
        /// its whole group.
        /// </summary>
        static string SafeData(string p) { try { return File.GetLastWriteTime(p).ToString("yyyy-MM-dd HH:mm"); } catch { return ""; } }

        /// <summary>
        /// Sends each path to the Recycle Bin through the Visual Basic FileSystem API. The outcome
        /// is summed as a success count plus one "name: message" line per failure.
        /// </summary>
        public static object Cestina(List<string> paths)
        {
            int ok = 0; var err = new List<string>();
            foreach (var p in paths)
            {
                try
                {
                    if (File.Exists(p)) FileSystem.DeleteFile(p, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    else if (Directory.Exists(p)) FileSystem.DeleteDirectory(p, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    ok++;
                }
                catch (Exception e) { err.Add(Path.GetFileName(p) + ": " + e.Message); }
            }
            return new { cancellati = ok, errori = err };
        }

        static string[] LeggiI(string f)
        {
            var dati = File.ReadAllBytes(f);
            long versione = BitConverter.ToInt64(dati, 0);
            long size = BitConverter.ToInt64(dati, 8);
            DateTime quando = DateTime.FromFileTime(BitConverter.ToInt64(dati, 16));
            string percorso;
            if (versione >= 2)
            {
                int chars = BitConverter.ToInt32(dati, 24);
                percorso = Encoding.Unicode.GetString(dati, 28, Math.Min(chars * 2, dati.Length - 28)).TrimEnd('\0');
            }
            else percorso = Encoding.Unicode.GetString(dati, 24, Math.Min(520, dati.Length - 24)).Split('\0')[0];
            return new[] { percorso, size.ToString(), quando.ToString("yyyy-MM-dd HH:mm") };
        }
        public static object CestinoLista()
        {
            // Only the current user's SID folder is read on each drive, so other users' deleted
            // items are not listed.
            string sid = WindowsIdentity.GetCurrent().User.Value;
            var risultato = new List<object>();
            foreach (var drv in DriveInfo.GetDrives().Where(d => d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)))
            {
                string radice = Path.Combine(drv.Name, "$Recycle.Bin", sid);
                if (!Directory.Exists(radice)) continue;
                string[] fileI;
                try { fileI = Directory.GetFiles(radice, "$I*"); } catch { continue; }
                foreach (var f in fileI)
                {
                    try
                    {
                        var info = LeggiI(f);
                        string dati = Path.Combine(radice, "$R" + Path.GetFileName(f).Substring(2));
                        if (!File.Exists(dati) && !Directory.Exists(dati)) continue;
                        risultato.Add(new
                        {
                            info = f,
                            nome = Path.GetFileName(info[0]),
                            cartella = Path.GetDirectoryName(info[0]),
                            taglia = long.Parse(info[1]),
                            cancellato = info[2],
                            cartella2 = Directory.Exists(dati)
                        });
                    }
                    catch { }
                }
            }
            return risultato;
        }
        public static object CestinoRipristina(List<string> ids)
        {
            int ok = 0; var err = new List<string>();
            foreach (var info in ids)
            {
                try
                {
                    string nome = Path.GetFileName(info);
                    if (!nome.StartsWith("$I") || info.IndexOf("$Recycle.Bin", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var dati = LeggiI(info);
                    string sorgente = Path.Combine(Path.GetDirectoryName(info), "$R" + nome.Substring(2));
                    string dest = dati[0];
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    int n = 1;
                    // If the original path is taken, a counter is appended before the extension.
                    // For example, report.pdf becomes "report (ripristinato 1).pdf", then 2, and
                    // so on, until the name is free.
                    while (File.Exists(dest) || Directory.Exists(dest))
                        dest = Path.Combine(Path.GetDirectoryName(dati[0]), Path.GetFileNameWithoutExtension(dati[0]) + " (ripristinato " + n++ + ")" + Path.GetExtension(dati[0]));
                    if (Directory.Exists(sorgente)) Directory.Move(sorgente, dest);
                    else File.Move(sorgente, dest);
                    File.Delete(info);
                    ok++;
                }
                catch (Exception e) { err.Add(e.Message); }
            }
            return new { ripristinati = ok, errori = err };
        }

        /// <summary>
        /// Fills the drive's free space with temporary files of up to 1 GiB each, written with
        /// WriteThrough so data reaches the disk. It then deletes them, whether it finished, was
        /// cancelled or hit an I/O error.
        /// </summary>
        public static void CancellaSpazioLibero(Lavoro l, string unita)
        {
            var drv = new DriveInfo(unita);
            if (!drv.IsReady) throw new Exception("Unità non pronta");
            string dir = Path.Combine(drv.RootDirectory.FullName, "MIBEVO_cancellazione_sicura");
            Directory.CreateDirectory(dir);
            long iniziale = drv.AvailableFreeSpace;
            // Writing stops once free space would drop below this 64 MiB margin plus one 4 MiB
            // buffer, 68 MiB in all.
            long margine = 64 * 1024 * 1024;
            var buf = new byte[4 * 1024 * 1024];
            int n = 0;
            bool pieno = false;
            try
            {
                while (!l.Annulla && !pieno)
                {
                    string f = Path.Combine(dir, "riempimento" + (n++) + ".tmp");
                    using (var fs = new FileStream(f, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.WriteThrough))
                    {
                        long scritto = 0;
                        while (scritto < 1024L * 1024 * 1024 && !l.Annulla)
                        {
                            // A new DriveInfo is created for each chunk so AvailableFreeSpace
                            // reflects the writes just made.
                            drv = new DriveInfo(unita);
                            long libero = drv.AvailableFreeSpace;
                            if (libero <= margine + buf.Length) { pieno = true; break; }
                            fs.Write(buf, 0, buf.Length);
                            scritto += buf.Length;
                            // Progress is the share of the starting free space used up. For
                            // example, with 100 GB free at start and 25 GB free now, it reports
                            // 0.75 and shows "75%".
                            l.Prog = Math.Min(0.99, 1.0 - (double)libero / Math.Max(1, iniziale));
                            l.Msg = "Sovrascrivo lo spazio libero… " + (int)(l.Prog * 100) + "%";
                        }
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                l.Msg = "Elimino i file temporanei…";
                // The recursive delete in finally frees the space again even after an error or
                // cancellation.
                try { Directory.Delete(dir, true); } catch { }
            }
            App.Log("Cancellazione sicura spazio libero " + unita + (l.Annulla ? " (annullata)" : ""));
            l.Risultato = new { liberoIniziale = iniziale };
        }

        public static object PuntiRipristino()
        {
            var risultato = new List<object>();
            try
            {
                // Reads restore points from the SystemRestore class in the WMI root\default
                // namespace.
                using (var s = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\default"), new ObjectQuery("SELECT * FROM SystemRestore")))
                    foreach (ManagementObject mo in s.Get())
                    {
                        // An unreadable CreationTime leaves DateTime.MinValue, so the point is
                        // still listed with that placeholder date.
                        DateTime dt = DateTime.MinValue; try { dt = ManagementDateTimeConverter.ToDateTime(Convert.ToString(mo["CreationTime"])); } catch { }
                        risultato.Add(new
                        {
                            n = Convert.ToInt64(mo["SequenceNumber"]),
                            nome = Convert.ToString(mo["Description"]),
                            creato = dt.ToString("yyyy-MM-dd HH:mm")
                        });
                    }
            }
            catch (Exception e) { return new { punti = risultato, errore = App.IsAdmin() ? "Protezione sistema non disponibile: " + e.Message : "Serve avviare il programma come amministratore" }; }
            // The list is returned in the reverse of the order WMI enumerated it.
            return new { punti = risultato.AsEnumerable().Reverse().ToList(), errore = (string)null };
        }

        public static object CreaPunto(string desc)
        {
            if (!App.IsAdmin()) return new { fatto = false, errore = "Serve avviare il programma come amministratore" };
            // The point count is taken before and after the call. Success needs both a zero return
            // and a larger count, since a zero return alone is not taken as proof a point was
            // added.
            int prima = ((dynamic)PuntiRipristino()).punti.Count;
            try
            {
                var cls = new ManagementClass(new ManagementScope(@"\\.\root\default"), new ManagementPath("SystemRestore"), null);
                try
                {
                    object r = cls.InvokeMethod("CreateRestorePoint", new object[] { desc, 12, 100 });
                    int dopo = ((dynamic)PuntiRipristino()).punti.Count;
                    if (Convert.ToInt32(r) == 0 && dopo > prima) return new { fatto = true, errore = "Punto di ripristino creato" };
                    return new { fatto = false, errore = "Windows non ha creato il punto: crea al massimo un punto ogni 24 ore, oppure la Protezione sistema è spenta sul disco C:." };
                }
                finally { cls?.Dispose(); }
            }
            catch (Exception e) { return new { fatto = false, errore = e.Message }; }
        }

        public static void Ottimizza(Lavoro l, string unita, bool soloAnalisi)
        {
            if (!App.IsAdmin()) throw new Exception("Serve avviare il programma come amministratore");
            string drive = unita.TrimEnd('\\');
            l.Msg = soloAnalisi ? "Analizzo " + drive + "…" : "Ottimizzo " + drive + " (può richiedere diversi minuti)…";
            // The drive is passed quoted, with any quote characters stripped. For example, "C:\"
            // becomes "C:" and the arguments read "C:" /O /U /V, or /A when soloAnalisi asks only
            // for analysis.
            Cmd.Esegui("defrag.exe", "\"" + drive.Replace("\"", "") + "\"" + (soloAnalisi ? " /A" : " /O") + " /U /V", 10800000, l, Cmd.Oem);
            l.Risultato = new { fatto = true };
        }

        /// <summary>
        /// Holds one candidate for the largest-files list while AnalizzaDisco runs.
        /// </summary>
        class Top { public string Path; public long Size; }
    }
}
