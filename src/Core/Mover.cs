using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace Wherefrom.Core
{
    /// <summary>
    /// Moves checked files aside and puts them back. Nothing is deleted or overwritten, and every
    /// batch that moved something is kept in history.json so it can be undone.
    /// </summary>
    public static class Mover
    {
        /// <summary>The program's data folder; made when the log is first written.</summary>
        public static string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Wherefrom");

        static string LogPath { get { return Path.Combine(Home, "history.json"); } }

        public static List<Move> Plan(string folder, IEnumerable<FileItem> files, MoveKind kind, out List<FileItem> skipped)
        {
            var list = files.ToList();
            skipped = new List<FileItem>();
            var plan = new List<Move>();
            // Clearing copies together with their original keeps the original.
            var keepers = new HashSet<string>(list.Where(f => f.KeeperPath != null).Select(f => f.KeeperPath), StringComparer.OrdinalIgnoreCase);
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in list)
            {
                string dir;
                if (kind == MoveKind.BySite)
                {
                    if (!f.Origin.Known) { f.SkipWhy = "No website on record, so there's no “From …” folder to file it in."; skipped.Add(f); continue; }
                    dir = Path.Combine(folder, "From " + f.Origin.Site);
                }
                else
                {
                    if (keepers.Contains(f.Path)) { f.SkipWhy = "The original of copies being cleared, so it stays."; skipped.Add(f); continue; }
                    dir = Path.Combine(folder, Scanner.ClearedFolder);
                }
                var fi = new FileInfo(f.Path);
                plan.Add(new Move { From = f.Path, To = FreeName(dir, f.Name, taken), Size = fi.Length, WrittenUtc = fi.LastWriteTimeUtc.Ticks });
            }
            return plan;
        }

        // A name taken on disk or by an earlier move of the same plan gets " (2)", " (3)"…
        static string FreeName(string dir, string name, HashSet<string> taken)
        {
            var to = Path.Combine(dir, name);
            for (var n = 2; File.Exists(to) || Directory.Exists(to) || !taken.Add(to); n++)
                to = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
            return to;
        }

        public static Batch Execute(string folder, string title, List<Move> plan)
        {
            List<Batch> log;
            try { log = ReadLog(); }
            catch (Exception x)
            {
                // Moving now would leave files that Undo can't find, so the damaged log is kept
                // aside and nothing moves.
                var kept = Path.Combine(Home, "history.unreadable-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fff") + ".json");
                File.Copy(LogPath, kept, true);
                WriteLog(new List<Batch>());
                throw new LogException("Wherefrom's undo history couldn't be read (" + x.Message + "), so nothing was moved. "
                    + "It was kept as “" + kept + "” and a fresh history started; try again.");
            }

            var b = new Batch { Id = Guid.NewGuid().ToString("N"), When = DateTime.Now, Title = title, Folder = folder };
            foreach (var m in plan)
            {
                var name = Path.GetFileName(m.From);
                try
                {
                    var fi = new FileInfo(m.From);
                    if (fi.Exists && (fi.Length != m.Size || fi.LastWriteTimeUtc.Ticks != m.WrittenUtc))
                        { b.Failed.Add(name + ": changed since it was checked"); continue; }
                    if (File.Exists(m.To) || Directory.Exists(m.To))
                        { b.Failed.Add(name + ": “" + Path.GetFileName(m.To) + "” is already taken in “" + Path.GetFileName(Path.GetDirectoryName(m.To)) + "”"); continue; }
                    var dir = Path.GetDirectoryName(m.To);
                    if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); b.MadeFolders.Add(dir); }
                    File.Move(m.From, m.To);
                    b.Moves.Add(m);
                }
                catch (Exception x) { b.Failed.Add(name + ": " + x.Message); }
            }

            // History is for what can be undone: a batch that moved nothing leaves no entry.
            if (b.Moves.Count == 0) return b;
            log.Add(b);
            try { WriteLog(log); }
            catch (Exception x)
            {
                b.LogProblem = "The files were moved, but Wherefrom couldn't save its history (" + x.Message + "), so Undo won't know of them. "
                    + "They are in " + string.Join(", ", b.Moves.Select(m => Path.GetDirectoryName(m.To)).Distinct()) + ".";
            }
            return b;
        }

        public static Batch Undo(Batch b)
        {
            var r = new Batch();
            var left = new List<Move>();
            foreach (var m in b.Moves)
            {
                var name = Path.GetFileName(m.From);
                var where = Path.GetFileName(Path.GetDirectoryName(m.To));
                try
                {
                    // Never overwrite: a file that took the old name wins, and this one waits.
                    if (File.Exists(m.From) || Directory.Exists(m.From))
                        r.Failed.Add(name + ": another file has that name now, so it stays in “" + where + "”");
                    else if (!File.Exists(m.To))
                        r.Failed.Add(name + ": no longer in “" + where + "”");
                    else { File.Move(m.To, m.From); r.Moves.Add(m); continue; }
                }
                catch (Exception x) { r.Failed.Add(name + ": " + x.Message); }
                left.Add(m);
            }
            foreach (var d in b.MadeFolders)
                try { if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }

            // The batch keeps only what couldn't go back, so a second Undo can finish it.
            try
            {
                var log = ReadLog();
                var entry = log.FirstOrDefault(x => x.Id == b.Id);
                if (entry != null) { entry.Moves = left; entry.Undone = left.Count == 0; WriteLog(log); }
            }
            catch (Exception x)
            {
                r.LogProblem = "Wherefrom couldn't update its history (" + x.Message + "), so History may still list files that went back.";
            }
            return r;
        }

        /// <summary>Oldest first; empty when there is no log or it can't be read.</summary>
        public static List<Batch> History()
        {
            try { return ReadLog(); }
            catch { return new List<Batch>(); }
        }

        static List<Batch> ReadLog()
        {
            if (!File.Exists(LogPath)) return new List<Batch>();
            using (var s = File.OpenRead(LogPath))
                return (List<Batch>)new DataContractJsonSerializer(typeof(List<Batch>)).ReadObject(s) ?? new List<Batch>();
        }

        static void WriteLog(List<Batch> log)
        {
            Directory.CreateDirectory(Home);
            using (var s = File.Create(LogPath))
                new DataContractJsonSerializer(typeof(List<Batch>)).WriteObject(s, log);
        }
    }
}
