/*
 * Scans the top level of one folder and builds a FileItem for each visible file, then sorts files
 * into piles by adding PileHit entries in stages. The stages run in order: open history,
 * unfinished downloads, installers, webmail attachments, duplicates found by size and then
 * SHA-256, zips whose contents already exist on disk, and finally stale files. Each item's hits
 * end up ordered by pile id, and files are ordered newest added first. Format supplies the size,
 * date and relative-age texts used in reasons and rows. Cancellation goes through the token in
 * ScanOptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace Wherefrom.Core
{
    public enum PileId { Installers, Duplicates, Unzipped, Unfinished, Stale, Email }

    /// <summary>
    /// Pile is a fixed description of one pile. All holds one entry for each of the six PileId
    /// values in enum order, so Get finds every declared id.
    /// </summary>
    public class Pile
    {
        public PileId Id;
        public string Title;
        public string Blurb;
        /// <summary>No worry about deleting these: copies are already made, or they'll be here again.</summary>
        public bool WorthClearing;

        public static readonly Pile[] All =
        {
            new Pile { Id = PileId.Installers, WorthClearing = true,  Title = "Already installed", Blurb = "Setup files for programs that are already installed. You can download them again any time." },
            new Pile { Id = PileId.Duplicates, WorthClearing = true,  Title = "Duplicates",        Blurb = "Exact copies of another file in this folder. The original is not listed here and stays." },
            new Pile { Id = PileId.Unzipped,   WorthClearing = true,  Title = "Already unzipped",  Blurb = "Zip files whose contents are already unpacked right here, file for file." },
            new Pile { Id = PileId.Unfinished, WorthClearing = true,  Title = "Unfinished downloads", Blurb = "Downloads that stopped partway. They can't be opened; download again if you need them." },
            new Pile { Id = PileId.Stale,      WorthClearing = true,  Title = "Old and never opened", Blurb = "Over three months old, with no sign in Windows that you ever opened them." },
            new Pile { Id = PileId.Email,      WorthClearing = false, Title = "Email attachments",  Blurb = "Saved from Gmail, Outlook and other webmail. Worth a look before clearing: these are often receipts and forms." },
        };
        public static Pile Get(PileId id) { return All.First(p => p.Id == id); }
    }

    public class PileHit { public PileId Pile; public string Reason; }

    /// <summary>
    /// FileItem is one scanned file. Hits is sorted by pile id at the end of the scan, so Note is
    /// the reason from the lowest-numbered pile the file landed in.
    /// </summary>
    public class FileItem : INotifyPropertyChanged
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string Ext { get; set; }
        public long Size { get; set; }
        public DateTime Added { get; set; }
        public DateTime Modified { get; set; }
        public Origin Origin { get; set; } = new Origin();
        public DateTime? LastOpened;
        public string Hash;
        public bool Offline;
        public string KeeperPath;
        public List<PileHit> Hits = new List<PileHit>();
        public string SkipWhy;

        private bool _checked;
        /// <summary>
        /// PropertyChanged is raised only when the value actually changes, so setting the same
        /// value again notifies nobody.
        /// </summary>
        public bool IsChecked { get { return _checked; } set { if (_checked != value) { _checked = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsChecked")); } } }
        public event PropertyChangedEventHandler PropertyChanged;

        public bool In(PileId p) { return Hits.Any(h => h.Pile == p); }
        public string ReasonFor(PileId p) { var h = Hits.FirstOrDefault(x => x.Pile == p); return h == null ? null : h.Reason; }

        // Row text.
        public string NameShown { get { return Name; } }
        /// <summary>
        /// The recorded site is shown when there is one. Without a site, HasMark on the origin
        /// decides between the two fallback labels.
        /// </summary>
        public string FromShown { get { var s = Origin.Site; return s != null ? s : (Origin.HasMark ? "Web (site not recorded)" : "Unknown"); } }
        private string _shown;
        /// <summary>
        /// The view may set a different text here. While it is unset, Note is shown instead.
        /// </summary>
        public string ShownNote { get { return _shown != null ? _shown : Note; } set { if (_shown != value) { _shown = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("ShownNote")); } } }
        public string SizeShown { get { return Format.Size(Size); } }
        public string AddedShown { get { return Format.Date(Added); } }
        public string OpenedShown { get { return LastOpened == null ? "No sign of opening" : ("Opened " + Format.Date(LastOpened.Value)); } }
        public string Note { get { return Hits.Count == 0 ? "" : Hits[0].Reason; } }
        /// <summary>
        /// With a pile selected, this shows the reason from that pile. If the file has no hit
        /// there, it falls back to the first reason.
        /// </summary>
        public string NoteFor(PileId? p) { return p == null ? Note : (ReasonFor(p.Value) ?? Note); }
    }

    public static class Format
    {
        /// <summary>
        /// The value is divided by 1024 until it is below 1024 or reaches TB, and larger numbers
        /// get fewer decimals. Example: 1536 bytes gives “1.5 KB”, and 150000 bytes is about 146.48
        /// and so gives “146 KB”. Amounts beyond 1024 TB stay in TB.
        /// </summary>
        public static string Size(long b)
        {
            if (b < 1024) return b.ToString() + " bytes";
            string[] u = { "KB", "MB", "GB", "TB" };
            double n = b; int i = -1;
            do { n /= 1024.0; i++; } while (n >= 1024 && i < u.Length - 1);
            return (n >= 100 ? n.ToString("0") : n >= 10 ? n.ToString("0.#") : n.ToString("0.##")) + " " + u[i];
        }

        public static string Date(DateTime d)
        {
            // The year is left out for dates in the current year.
            return d.ToString(d.Year == DateTime.Now.Year ? "MMM d" : "MMM d, yyyy");
        }

        public static string Count(int n, string one, string many = null)
        {
            // The plural defaults to the singular plus “s”. Example: 3 and “file” give “3 files”,
            // while 1 gives “1 file”.
            return n + " " + (n == 1 ? one : (many ?? one + "s"));
        }

        /// <summary>
        /// Under 45 days it counts whole days, and under 548 days it rounds to months of 30.44
        /// days. Beyond that it rounds to years of 365.25 days. Example: 60 days rounds to 2
        /// months, while 45 days rounds to 1 and reads “a month ago”. A date after now also gives
        /// “today”.
        /// </summary>
        public static string Ago(DateTime d, DateTime now)
        {
            var days = (now - d).TotalDays;
            if (days < 1) return "today";
            if (days < 2) return "yesterday";
            if (days < 45) return ((int)days) + " days ago";
            if (days < 548) { int m = (int)Math.Round(days / 30.44); return m > 1 ? (m + " months ago") : "a month ago"; }
            int y = (int)Math.Round(days / 365.25);
            return y > 1 ? (y + " years ago") : "a year ago";
        }
    }

    public class ScanOptions
    {
        public string InstalledFile;      // tests
        public string RecentFile;         // tests: "path|date" lines
        /// <summary>
        /// Now is fixed when the options object is built, so every age in one scan is measured from
        /// the same moment.
        /// </summary>
        public DateTime Now = DateTime.Now;
        public Action<string> Progress;
        /// <summary>
        /// Left at its default, the token is never cancelled.
        /// </summary>
        public CancellationToken Cancel;
    }

    public class ScanResult
    {
        public string Folder;
        public List<FileItem> Files = new List<FileItem>();
        public int InstalledCount;
        public int Skipped;
        /// <summary>
        /// While this is false, no file is put in the Stale pile.
        /// </summary>
        public bool OpensKnown = true;
    }

    public static class Scanner
    {
        /// <summary>
        /// These extensions mark unfinished downloads. Such files are also kept out of the
        /// duplicate check.
        /// </summary>
        static readonly HashSet<string> Partial = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".crdownload", ".part", ".partial", ".opdownload", ".download" };
        /// <summary>
        /// Matches copy-style endings on a name without its extension, such as “ (2)”, “ - Copy”, “
        /// - Copy (3)” or “ copy 2”. It is used to avoid keeping such a name when duplicates are
        /// found.
        /// </summary>
        static readonly Regex CopySuffix = new Regex(@"(\s*\(\d+\)|\s*-\s*Copy(\s*\(\d+\))?|\s+copy(\s+\d+)?)$", RegexOptions.IgnoreCase);

        public const string ClearedFolder = "Cleared by Wherefrom";
        public const int StaleDays = 90;

        /// <summary>
        /// A null options object is replaced with defaults. The stale check must run last, because
        /// it reads OpensKnown, LastOpened and the Unfinished hit. A cancellation throws out of
        /// Scan, so no result is returned.
        /// </summary>
        public static ScanResult Scan(string folder, ScanOptions opt)
        {
            opt = opt ?? new ScanOptions();
            var r = new ScanResult { Folder = folder };
            opt.Progress?.Invoke("Reading the folder…");

            // Only files directly in the folder are listed, not those in subfolders. Files whose
            // attributes can't be read, and hidden or system files, are counted in Skipped and
            // left out.
            foreach (var fi in new DirectoryInfo(folder).EnumerateFiles())
            {
                opt.Cancel.ThrowIfCancellationRequested();
                FileAttributes a;
                try { a = fi.Attributes; } catch { r.Skipped++; continue; }
                if ((a & (FileAttributes.Hidden | FileAttributes.System)) != 0) { r.Skipped++; continue; }
                // Added takes the earlier of the creation and last-write times, so a file created
                // after its last write still dates from the earlier time.
                var f = new FileItem
                {
                    Path = fi.FullName, Name = fi.Name, Ext = fi.Extension.ToLowerInvariant(),
                    Size = fi.Length, Added = fi.CreationTime < fi.LastWriteTime ? fi.CreationTime : fi.LastWriteTime,
                    Modified = fi.LastWriteTime,
                };
                f.Origin = Origin.Read(fi.FullName);
                f.Offline = (a & (FileAttributes)0x00441000) != 0; // OFFLINE | RECALL_ON_OPEN | RECALL_ON_DATA_ACCESS
                r.Files.Add(f);
            }

            opt.Progress?.Invoke("Checking what you've opened…");
            var opens = RecentOpens.Load(r.Files.Select(f => f.Path), opt.RecentFile, out var known);
            r.OpensKnown = known;
            foreach (var f in r.Files)
                if (opens.TryGetValue(f.Path, out var t)) f.LastOpened = t;

            opt.Progress?.Invoke("Checking installed apps…");
            // InstalledCount is simply the number of entries Installed.Load returned.
            var installed = Installed.Load(opt.InstalledFile);
            r.InstalledCount = installed.Count;

            foreach (var f in r.Files)
            {
                opt.Cancel.ThrowIfCancellationRequested();
                // A partial download counts as unfinished only after it has gone unchanged for an
                // hour, so one still arriving is left alone.
                if (Partial.Contains(f.Ext) && (opt.Now - f.Modified).TotalHours >= 1)
                    f.Hits.Add(new PileHit { Pile = PileId.Unfinished, Reason = "Stopped partway, " + Format.Ago(f.Modified, opt.Now) });

                if (Installed.LooksLikeInstaller(f.Name))
                {
                    var m = Installed.Match(f.Path, installed, !f.Offline);
                    if (m != null && m.Compare != 1) // 1: yours is newer, keeps
                    {
                        // A Compare of 2 counts only when the match Score is at least 3. Compare
                        // values 0 and -1 count at any score.
                        if (m.Compare != 2 || m.Score >= 3)
                        {
                            var row = m.App.Name + (string.IsNullOrEmpty(m.App.Version) ? "" : " " + m.App.Version);
                            var why = m.Compare == 0 ? "Same version installed: " + row
                                    : m.Compare == -1 ? "Newer version installed: " + row
                                    : "Installed: " + row;
                            f.Hits.Add(new PileHit { Pile = PileId.Installers, Reason = why });
                        }
                    }
                }

                if (Sites.IsWebmail(f.Origin.Site))
                    f.Hits.Add(new PileHit { Pile = PileId.Email, Reason = "Attachment saved from " + f.Origin.Site });
            }

            opt.Progress?.Invoke("Looking for duplicates…");
            FindDuplicates(r.Files, opt);

            opt.Progress?.Invoke("Looking inside zip files…");
            // Only zips that are not offline are opened.
            foreach (var f in r.Files.Where(f => f.Ext == ".zip" && !f.Offline))
            {
                opt.Cancel.ThrowIfCancellationRequested();
                var where = UnzippedInto(f.Path, folder);
                if (where != null) f.Hits.Add(new PileHit { Pile = PileId.Unzipped, Reason = where });
            }

            foreach (var f in r.Files)
            {
                // Age is measured from the later of Added and Modified, so a file edited recently
                // is not stale even if it was added long ago. Unfinished downloads are left to
                // their own pile.
                var latest = f.Added > f.Modified ? f.Added : f.Modified;
                if (r.OpensKnown && f.LastOpened == null && (opt.Now - latest).TotalDays > StaleDays
                    && !f.In(PileId.Unfinished))
                {
                    f.Hits.Add(new PileHit { Pile = PileId.Stale, Reason = "Added " + Format.Ago(f.Added, opt.Now) + ", never opened" });
                }
            }

            // After this sort, the first hit, and so Note, comes from the lowest-numbered pile.
            foreach (var f in r.Files)
                f.Hits = f.Hits.OrderBy(h => h.Pile).ToList();
            r.Files = r.Files.OrderByDescending(f => f.Added).ToList();
            return r;
        }

        // Same size first, then hash the size-equal groups.
        static void FindDuplicates(List<FileItem> files, ScanOptions opt)
        {
            // Empty, offline and partial files are left out. Only sizes shared by two or more
            // files get hashed at all.
            foreach (var bySize in files.Where(f => f.Size > 0 && !f.Offline && !Partial.Contains(f.Ext)).GroupBy(f => f.Size).Where(g => g.Count() > 1))
            {
                foreach (var f in bySize)
                {
                    opt.Cancel.ThrowIfCancellationRequested();
                    try
                    {
                        // Files are opened with read, write and delete sharing, so one in use
                        // elsewhere can still be hashed. Any failure leaves Hash null, which keeps
                        // that file out of every group.
                        using (var sha = SHA256.Create())
                        using (var s = new FileStream(f.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
                            f.Hash = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
                    }
                    catch { f.Hash = null; }
                }
                foreach (var group in bySize.Where(f => f.Hash != null).GroupBy(f => f.Hash).Where(g => g.Count() > 1))
                {
                    // The keeper is chosen by name without a copy suffix first, then earliest
                    // added, then shortest name. Example: “photo.jpg” and “photo (1).jpg” with the
                    // same content keep “photo.jpg” and put the other one in Duplicates.
                    var keep = group.OrderBy(f => CopySuffix.IsMatch(Path.GetFileNameWithoutExtension(f.Name)) ? 1 : 0)
                                    .ThenBy(f => f.Added)
                                    .ThenBy(f => f.Name.Length)
                                    .First();
                    // Only the files other than the keeper get a hit and KeeperPath, so the copy
                    // that stays never shows in this pile.
                    foreach (var f in group.Where(x => x != keep))
                    {
                        f.KeeperPath = keep.Path;
                        f.Hits.Add(new PileHit { Pile = PileId.Duplicates, Reason = "Same as “" + keep.Name + "”" });
                    }
                }
            }
        }

        /// <summary>
        /// Returns a reason text when every file entry of the zip exists, with the same
        /// uncompressed length, in one candidate place. Otherwise it returns null, and any error
        /// while reading the zip also gives null.
        /// </summary>
        static string UnzippedInto(string zip, string folder)
        {
            try
            {
                using (var z = ZipFile.OpenRead(zip))
                {
                    // Entries with an empty Name are directory entries and are skipped. Taking
                    // 5001 is enough to tell that the limit of 5000 was passed without listing the
                    // rest.
                    var entries = z.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).Take(5001).ToList();
                    if (entries.Count == 0 || entries.Count > 5000) return null; // empty, or too much to check cheaply
                    var name = Path.GetFileNameWithoutExtension(zip);
                    // Candidate places are tried in order: a folder named after the zip, its “
                    // (1)” and “ (2)” variants, and then the scanned folder itself.
                    var spots = new List<Tuple<string, string>>();
                    foreach (var sub in new[] { name, name + " (1)", name + " (2)" })
                    {
                        var d = Path.Combine(folder, sub);
                        if (Directory.Exists(d)) spots.Add(Tuple.Create(d, "into the “" + sub + "” folder"));
                    }
                    spots.Add(Tuple.Create(folder, "right here"));

                    int total = entries.Count;
                    foreach (var spot in spots)
                    {
                        // Each entry is checked twice: once by its full path, and once with its
                        // first folder removed, for when that top folder was not recreated.
                        // Example: in spot “pics”, entry pics/a.jpg is looked up as
                        // pics\pics\a.jpg for matched and as pics\a.jpg for noTop.
                        int matched = 0, noTop = 0;
                        foreach (var e in entries)
                        {
                            var rel = e.FullName.Replace('/', '\\');
                            if (Same(spot.Item1, rel, e.Length)) matched++;
                            var cut = rel.IndexOf('\\');
                            if (cut > 0 && Same(spot.Item1, rel.Substring(cut + 1), e.Length)) noTop++;
                        }
                        // A spot qualifies only if one of the two counts covers every entry. The
                        // first spot that qualifies supplies the text.
                        if (Math.Max(matched, noTop) >= total && Math.Max(matched, noTop) > 0)
                            return "Unzipped " + spot.Item2 + " (" + Format.Count(Math.Max(matched, noTop), "file") + ")";
                    }
                }
            }
            catch { }
            return null;
        }

        static bool Same(string dir, string rel, long length)
        {
            // Empty paths and any containing “..” are rejected, so an entry can't reach outside
            // the spot. Only existence and length are compared, not contents.
            if (rel.Length == 0 || rel.Contains("..")) return false;
            try
            {
                var fi = new FileInfo(Path.Combine(dir, rel));
                return fi.Exists && fi.Length == length;
            }
            catch { return false; }
        }
    }
}
