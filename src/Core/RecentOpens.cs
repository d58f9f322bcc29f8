/*
 * Finds when each given file was last opened by resolving the shortcut files in the user's Recent
 * folder and matching their targets against the requested full paths. A test file can replace that
 * lookup completely. Alongside the map it reports whether the Recent list looks full enough to
 * trust. The scanner relies on that flag before calling any file never opened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Wherefrom.Core
{
    public static class RecentOpens
    {
        /// <summary>Full path (case-insensitive) to the time it was last opened. Known==false means the recent list can't be relied on.</summary>
        public static Dictionary<string, DateTime> Load(IEnumerable<string> paths, string overrideFile, out bool known)
        {
            known = true;
            var found = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

            // With an override file the Recent folder is never read and the requested paths are
            // ignored. Known stays true. Each line needs exactly one '|' and a parseable date, and
            // a later line for the same path replaces an earlier one.
            if (overrideFile != null)
            {
                foreach (var line in File.ReadAllLines(overrideFile))
                {
                    var bits = line.Split('|');
                    if (bits.Length == 2 && DateTime.TryParse(bits[1], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t))
                        found[Path.GetFullPath(bits[0].Trim())] = t;
                }
                return found;
            }

            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in paths) wanted.Add(Path.GetFullPath(p));
            var byName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in wanted) byName.Add(Path.GetFileName(p));

            // From here on every early return leaves known false, so a missing or unreadable
            // Recent folder means opens are unknown.
            known = false;
            string recent;
            try { recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent); }
            catch { return found; }
            if (string.IsNullOrEmpty(recent) || !Directory.Exists(recent)) return found;

            List<string> shortcuts;
            try { shortcuts = Directory.EnumerateFiles(recent, "*.lnk").ToList(); }
            catch { return found; }
            // Some machines clear the whole list within minutes.
            known = shortcuts.Count >= 15;

            foreach (var lnk in shortcuts)
            {
                var name = Path.GetFileNameWithoutExtension(lnk);
                // This cheap name check runs before resolving the link. A shortcut named “report
                // (2).pdf” is also compared as “report.pdf”.
                if (!byName.Contains(name) && !byName.Contains(StripCounter(name))) continue;
                var target = Native.LinkTarget(lnk);
                // Links whose target can't be resolved are skipped, as are targets that don't turn
                // into a full path.
                if (target == null) continue;
                string full;
                try { full = Path.GetFullPath(target); } catch { continue; }
                if (!wanted.Contains(full)) continue;

                // Last write time of the link. Created is when the
                // link file appeared, which is not the same thing.
                var opened = File.GetLastWriteTime(lnk);
                // Several links can point at the same file, so the latest write time among them is
                // kept.
                if (!found.TryGetValue(full, out var prev) || opened > prev) found[full] = opened;
            }
            return found;
        }

        /// <summary>
        /// Example: “notes (3).txt” gives “notes.txt”. A name with no “)” after its last “ (” comes
        /// back unchanged.
        /// </summary>
        static string StripCounter(string s)
        {
            // Drops a " (n)" counter from a link name.
            var i = s.LastIndexOf(" (", StringComparison.Ordinal);
            var j = i >= 0 ? s.IndexOf(')', i) : -1;
            if (i < 0 || j < 0) return s;
            return s.Substring(0, i) + s.Substring(j + 1);
        }
    }
}
