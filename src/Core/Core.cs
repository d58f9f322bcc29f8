using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Wherefrom.Core
{
    /// <summary>
    /// Words and Compact are derived from Name in Make and must change together with it.
    /// </summary>
    public class InstalledApp
    {
        public string Name;
        public string Version;
        public string Publisher;
        internal List<string> Words;
        internal string Compact;
        public override string ToString() { return Name + (string.IsNullOrEmpty(Version) ? "" : " " + Version); }
    }

    // A set aside file: which app's installer it most plausibly is, and how old.
    public class InstallerMatch
    {
        public InstalledApp App;
        public string FileVersion;   // the version carried by the file itself, if any
        public int Compare;          // -1 file is older, 0 same, 1 file is newer, 2 unknown
        public int Score;            // how sure the match is
    }

    public static class Installed
    {
        public static List<InstalledApp> Load(string overrideFile = null)
        {
            var apps = new List<InstalledApp>();
            if (overrideFile != null)
            {
                foreach (var line in File.ReadAllLines(overrideFile))  // used by the tests
                {
                    // Each line is name|version; extra fields are ignored and no publisher is set.
                    var p = line.Split('|');
                    if (p[0].Trim().Length > 0) apps.Add(Make(p[0].Trim(), p.Length > 1 ? p[1].Trim() : null, null));
                }
                return apps;
            }
            // The same name and version seen in more than one hive or view is listed once,
            // ignoring case.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    // A hive or view that can't be opened is skipped, as is any single entry below
                    // it that fails.
                    try
                    {
                        using (var root = RegistryKey.OpenBaseKey(hive, view))
                        using (var uninst = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            if (uninst == null) continue;
                            foreach (var name in uninst.GetSubKeyNames())
                            {
                                try
                                {
                                    using (var k = uninst.OpenSubKey(name))
                                    {
                                        var disp = k?.GetValue("DisplayName") as string;
                                        // Entries with no DisplayName are not listed.
                                        if (string.IsNullOrWhiteSpace(disp)) continue;
                                        var ver = k.GetValue("DisplayVersion") as string;
                                        if (!seen.Add(disp + "|" + ver)) continue;
                                        apps.Add(Make(disp.Trim(), ver, k.GetValue("Publisher") as string));
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
            return apps;
        }

        private static InstalledApp Make(string name, string ver, string pub)
        {
            return new InstalledApp { Name = name, Version = ver, Publisher = pub, Words = Words(name), Compact = CompactOf(name) };
        }

        /// <summary>
        /// Splits at lower-to-upper and acronym-to-word boundaries, lowercases, and treats every
        /// non-letter as a separator, digits included: "ABCMediaPlayer_3.0" gives abc, media,
        /// player. With dropNoise, one-letter words and Noise words go too.
        /// </summary>
        internal static List<string> Words(string s, bool dropNoise = false)
        {
            if (string.IsNullOrEmpty(s)) return new List<string>();
            var w = Regex.Split(
                Regex.Replace(Regex.Replace(s, @"([a-z])([A-Z])", "$1 $2"), @"([A-Z]+)([A-Z][a-z])", "$1 $2").ToLowerInvariant(),
                "[^a-z]+").Where(x => x.Length >= 1).ToList();
            if (dropNoise) w = w.Where(x => x.Length >= 2 && !Noise.Contains(x)).ToList();
            return w;
        }

        /// <summary>
        /// Letters only, lowercased: "Foo Bar++ 8" becomes "foobar". This lets joined filename
        /// words meet names written with spaces or symbols.
        /// </summary>
        private static string CompactOf(string s) { return new string((s ?? "").ToLowerInvariant().Where(char.IsLetter).ToArray()); }

        private static readonly HashSet<string> InstallerExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".exe", ".msi", ".msix", ".msixbundle", ".appx", ".appxbundle" };

        public static bool LooksLikeInstaller(string fileName)
        {
            var ext = Path.GetExtension(fileName);
            if (!InstallerExt.Contains(ext)) return false;
            // Any name containing "portable", in any letter case, is never an installer, whatever
            // its extension.
            if (fileName.ToLowerInvariant().Contains("portable")) return false;
            return true;
        }

        // Tokens too generic to be the app's own name.
        private static readonly HashSet<string> Noise = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "setup","installer","install","installation","x","win","windows","latest","full","offline","online","web","release",
          "stable","user","system","en","us","enu","exe","msi","signed","final","bootstrapper","download","downloader","amd",
          "arm","bit","beta","rc","build","v","version","ver","lts","msix","standalone","stub","inst","machine","per","for","the","and","free","edition","update" };

        /// <summary>
        /// Two to four dot-separated numbers; a lone number such as the 64 in x64 never counts as a
        /// version.
        /// </summary>
        private static readonly Regex VersionRx = new Regex(@"(\d+(?:\.\d+){1,3})");

        // Vendors, and words too ordinary to be an app's identity on their own.
        private static readonly HashSet<string> Vendors = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "microsoft","google","adobe","apple","mozilla","intel","nvidia","amd","logitech","dell","hp","lenovo","asus","acer","samsung",
          "corsair","razer","steelseries","epson","canon","brother","oracle","autodesk","app","apps","my","new","get","file","files",
          "document","video","audio","media","image","photo","driver","drivers","tool","tools","pc","desktop","client","player","studio","pro",
          "online","cloud" };

        // Words a product name often carries as part of itself. Only ever used to
        // SUBTRACT a point, never to add one, so there is no way for them to make
        // Wherefrom claim a match it should not: ChromeRemoteDesktopHostSetup still
        // won't be "Remote Desktop", because "host" earns nothing either way.
        private static readonly HashSet<string> Parts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "addin","plugin","extension","helper","host","runtime","updater","update","remote","meeting",
          "redistributable","sdk","driver","drivers","service","agent","connector","toolkit","language","pack" };

        // Is there a richer reading of this one file, and which app is it for?
        // Returns null unless the file plainly is an installer we recognise.
        public static InstallerMatch Match(string path, List<InstalledApp> apps, bool readFile = true)
        {
            var stem = Path.GetFileNameWithoutExtension(path);
            var keys = Words(stem, true); // the words that are the app's own name
            string product = null, fileVer = null;
            // Only .exe files are opened for version resources; other installer types rely on
            // their name alone.
            if (readFile && Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var vi = FileVersionInfo.GetVersionInfo(path);
                    product = vi.ProductName;                       // "Google Chrome"
                    // ProductVersion is tried first, FileVersion only when it yields no version.
                    fileVer = Clean(vi.ProductVersion) ?? Clean(vi.FileVersion);
                }
                catch { }
            }
            var fm = VersionRx.Match(stem);
            // A version in the file name wins over one read from the file's resources, because
            // this assignment comes last.
            if (fm.Success) fileVer = fm.Groups[1].Value;

            // Starting at 0 means an app is chosen only with a positive score.
            InstalledApp best = null; int bestScore = 0;
            var pw = Words(product, true);
            foreach (var a in apps)
            {
                int s = Score(keys, a);
                // The file's own product name earns one extra point, so it outranks a filename
                // match of equal strength and can reach 4.
                if (pw.Count > 0) s = Math.Max(s, Score(pw, a) + 1);
                // Zero means no match at all. The penalty below can push a score to 1 or lower,
                // which the threshold of 2 then rejects, while a product-name score of 4 survives
                // it as 2.
                if (s == 0) continue;
                // A name carrying an extra product word means a different product, not the one on offer. Chrome, not Chrome Remote Desktop.
                if (a.Words.Any(w => Parts.Contains(w) && !keys.Contains(w) && !pw.Contains(w))
                    || (a.Compact.Contains("addin") && !string.Join("", keys).Contains("addin"))) s -= 2;
                // On a tie the app with fewer name words wins, so a plain name beats one carrying
                // extra words.
                if (s > bestScore || (s == bestScore && best != null && a.Words.Count < best.Words.Count))
                    { bestScore = s; best = a; }
            }
            // Below 2 the match is too weak to report; no candidate at all also gives null.
            if (best == null || bestScore < 2) return null;

            return new InstallerMatch
            {
                App = best,
                FileVersion = fileVer,
                Compare = CompareVersions(fileVer, best.Version),
                // High if the file's own product name agreed, or the name was a real multi-word match. Otherwise only "likely".
                Score = (bestScore >= 3 || (keys.Count > 0 && keys[0].Length >= 5)) ? 3 : bestScore,
            };
        }

        private static string Clean(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            var m = VersionRx.Match(v.Replace(", ", ".").Replace(',', '.'));
            return m.Success ? m.Groups[1].Value : null;
        }

        // 3 = the file is plainly this app. 2 = its first word is this app's brand, which is enough on its own. 2 also for the rest too.
        private static int Score(List<string> keys, InstalledApp a)
        {
            if (keys.Count == 0) return 0;
            var k0 = keys[0];
            if (k0.Length < 3 && keys.Count < 2) return 0; // "PS.exe" and "PC_*.exe" must not become Adobe Photoshop and Windows

            // A word too ordinary to mean anything on its own needs a second word to back it up: "VMware-Workstation" is VMware, because the second word names it too.
            if (Vendors.Contains(k0) || k0.Length < 3)
            {
                // A vendor or short first word scores only with the next file word directly after
                // it in the app's name, or with both words together starting the compact name.
                if (keys.Count < 2) return 0;
                int i = a.Words.IndexOf(k0);
                if (i >= 0 && i + 1 < a.Words.Count && a.Words[i + 1] == keys[1]) return 3;
                if (a.Compact.StartsWith(k0 + keys[1])) return 3;
                return 0;
            }

            if (a.Words.Count > 0 && a.Words[0] == k0) return 3;                 // "Audacity-win-2.4.1" -> Audacity
            if (a.Words.Contains(k0)) return 2;                                   // "microsoft_edge_installer" -> Microsoft Edge
            if (k0.Length >= 4 && a.Compact.StartsWith(k0)) return 2;             // "NotepadPlusPlus" -> "Notepad++"
            if (keys.Count >= 2 && a.Compact.StartsWith(k0 + keys[1])) return 2; // "Cursor-x64-setup" -> Cursor
            return 0;
        }

        // -1 file older, 0 same, 1 file newer, 2 can't tell.
        public static int CompareVersions(string a, string b)
        {
            // Only the registry side is cleaned here; the file side arrives already cleaned from
            // Match.
            var pa = Parse(a); var pb = Parse(Clean(b));
            if (pa == null || pb == null) return 2;
            int n = Math.Min(pa.Length, pb.Length);
            // Only the parts both versions have are compared, and numerically: "2.10" is newer
            // than "2.9", and "1.2" counts as the same as "1.2.7".
            for (int i = 0; i < n; i++) if (pa[i] != pb[i]) return pa[i] < pb[i] ? -1 : 1;
            return 0;
        }
        private static long[] Parse(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            var p = v.Split('.');
            var r = new long[p.Length];
            // Any part that is not a whole number, or is too large for a long, makes the version
            // unreadable and the result 2.
            for (int i = 0; i < p.Length; i++) if (!long.TryParse(p[i], out r[i])) return null;
            return r;
        }
    }

    // The places Wherefrom is willing to tidy, and those it is not.
    //
    // A shortcut planted somewhere else stops being a request in the wrong folder
    // and becomes the thing that moves every installer a user has from then on.
    // So this is not "don't let the user point at C:\\Windows". It is "the target
    // is only accepted by its real identity, never by what the shortcut says its
    // name is", followed by where that identity sits in the tree, which an empty
    // file or a renamed shortcut cannot move.
    public static class SafeFolder
    {
        public static string Check(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return "No folder chosen.";
            // Caught before the path is resolved, so network shares and \\?\ or \\.\ device paths
            // are both refused.
            if (folder.StartsWith(@"\\")) return "Choose a folder on this PC's own drives, not a network or device path.";

            string full;
            // Trimming the trailing backslash turns "C:\" into "C:", matching the trimmed root
            // tested below.
            try { full = Path.GetFullPath(folder).TrimEnd('\\'); }
            catch { return "That isn't a folder path Windows understands."; }

            if (!Directory.Exists(full)) return "That folder doesn't exist any more.";

            // Used by the tests, which point at a folder under the repository rather
            // than one inside the user's own library. Only ever honoured when that
            // exact folder, the installed copy of THIS build's samples, is the one
            // named, so it cannot be used to widen what people can choose.
            var testFolder = Environment.GetEnvironmentVariable("WHEREFROM_TEST_FOLDER");
            // Returning here skips every later check, on the path and on its real location alike.
            if (!string.IsNullOrEmpty(testFolder) && Is(full, testFolder.TrimEnd('\\'))
                && full.EndsWith(@"\tests\sample\Downloads", StringComparison.OrdinalIgnoreCase)) return null;

            // First, what the path itself says. Cheap, and enough for almost all of
            // the list below on its own.
            var fromPath = CheckPath(full);
            if (fromPath != null) return fromPath;

            // Then where it really is. A junction or a symlink can carry a name that
            // looks harmless while pointing somewhere the path rules above are about.
            var real = Native.FinalPath(full);
            // When the real location can't be found, the folder is refused rather than judged by
            // its name.
            if (real == null) return "Windows wouldn't say where that folder really is, so Wherefrom won't work in it.";
            if (real.StartsWith(@"\\")) return "That folder is really on a network drive. Choose a folder on this PC.";
            real = real.TrimEnd('\\');
            // A folder whose real location differs from its name is judged on that location alone;
            // the name already passed above. Paths differing only in letter case count as the same
            // folder.
            if (!Is(real, full)) return CheckPath(real);
            return null;
        }

        private static string CheckPath(string full)
        {
            var root = Path.GetPathRoot(full)?.TrimEnd('\\');
            // A whole drive, or a path with no root, is refused; everything below assumes at least
            // one folder under the root.
            if (string.IsNullOrEmpty(root) || Is(full, root)) return "Wherefrom won't work on a whole drive. Choose a folder like Downloads.";

            var parts = full.Substring(root.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            var first = parts[0];

            // Wrong for either reason: it would be moving somebody else's papers rather than the user's.
            if (first.Equals("Windows", StringComparison.OrdinalIgnoreCase)
                || first.StartsWith("Windows.", StringComparison.OrdinalIgnoreCase)
                || first.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase)
                || first.Equals("ProgramData", StringComparison.OrdinalIgnoreCase)
                || first.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
                || first.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
                || first.Equals("Recovery", StringComparison.OrdinalIgnoreCase)
                || first.Equals("$WinREAgent", StringComparison.OrdinalIgnoreCase))
                return "That's a system or program folder. Wherefrom only works in your own folders, like Downloads or Desktop.";
            // These names are refused at any depth, not only under this user's profile.
            if (parts.Any(p => p.Equals("AppData", StringComparison.OrdinalIgnoreCase)
                || p.Equals("Application Data", StringComparison.OrdinalIgnoreCase)
                || p.Equals("Local Settings", StringComparison.OrdinalIgnoreCase)))
                return "That's a system or program folder. Wherefrom only works in your own folders, like Downloads or Desktop.";

            // Somebody else's library outright. Saying that this is theirs is itself what keeps it safe.
            Func<Environment.SpecialFolder, string> Env = m => { try { return Environment.GetFolderPath(m); } catch { return null; } };
            // Known folders by where they actually are, not by their usual names. The parent of
            // the roaming folder is AppData itself, which covers Local and LocalLow too.
            // ProgramW6432 gives the 64-bit Program Files even when this process runs as 32-bit.
            foreach (var c in new[] { Env(Environment.SpecialFolder.Windows), Env(Environment.SpecialFolder.ProgramFiles),
                                 Env(Environment.SpecialFolder.ProgramFilesX86), Env(Environment.SpecialFolder.CommonApplicationData),
                                 Env(Environment.SpecialFolder.System), Path.GetDirectoryName(Env(Environment.SpecialFolder.ApplicationData) ?? ""),
                                 Environment.GetEnvironmentVariable("ProgramW6432") })
            {
                // A folder Windows can't report is skipped rather than refused.
                if (string.IsNullOrEmpty(c)) continue;
                var cf = c.TrimEnd('\\');
                if (Is(full, cf) || Under(full, cf))
                    return "That's a system or program folder. Wherefrom only works in your own folders, like Downloads or Desktop.";
            }

            // The fence. It is a test on where the folder sits, which nothing the user can rename, empty or retarget has any say in. Use their own folder,
            // or a folder inside it.
            var profile = Env(Environment.SpecialFolder.UserProfile)?.TrimEnd('\\');
            // Only the profile folder itself is refused; folders inside it pass.
            if (profile != null && Is(full, profile))
                return "That's the top of your user folder. Choose one folder inside it, like Downloads.";

            // The users folder is taken as the profile's parent, for example C:\Users.
            var usersDir = profile != null ? Path.GetDirectoryName(profile) : null;
            if (usersDir != null && Is(full, usersDir)) return "That's the folder holding everyone's user folders. Choose one of your own folders.";
            if (usersDir != null && Under(full, usersDir)
                && (profile == null || !Under(full, profile)))
            {
                // Under the users folder but not under THIS user. \Users\Public is true of every profile, some
                // unprivileged code can write into it, and it holds other people's files, so it is not "yours".
                var who = full.Substring(usersDir.Length + 1).Split(new[] { '\\' })[0];
                // who is the first folder name below the users folder.
                if (!who.Equals("Public", StringComparison.OrdinalIgnoreCase))
                    return "That's in someone else's user folder. Choose one of your own folders.";
                // Public is someone's library for everyone below it; the folder itself is not.
                if (Is(full, Path.Combine(usersDir, who)))
                    return "That's the top of the shared Public folder. Choose one folder inside it.";
            }

            // .git is not a library at all, it is a repository's own data: tidying a .git folder (a shortcut to one is the
            // classic way a repository hands over its config and credential helper) buries the repository and
            // writes the user's Downloads into it.
            if (parts.Any(p => p.Equals(".git", StringComparison.OrdinalIgnoreCase)))
                return "That's inside a code repository's own data. Choose an ordinary folder.";

            return null;
        }

        private static bool Is(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// The added backslash keeps a sibling with the same prefix out: C:\Windows2 is not under
        /// C:\Windows. Both sides must come without a trailing backslash.
        /// </summary>
        private static bool Under(string a, string b) { return a.StartsWith(b + "\\", StringComparison.OrdinalIgnoreCase); }
    }

    [System.Runtime.Serialization.DataContract]
    public class Move
    {
        [System.Runtime.Serialization.DataMember] public string From;
        [System.Runtime.Serialization.DataMember] public string To;
        [System.Runtime.Serialization.DataMember] public long WrittenUtc;
        /// <summary>
        /// -1 is the value when no size was recorded.
        /// </summary>
        [System.Runtime.Serialization.DataMember] public long Size = -1;
    }

    [System.Runtime.Serialization.DataContract]
    public class Batch
    {
        [System.Runtime.Serialization.DataMember] public string Id;
        [System.Runtime.Serialization.DataMember] public DateTime When;
        [System.Runtime.Serialization.DataMember] public string Title;
        [System.Runtime.Serialization.DataMember] public string Folder;
        [System.Runtime.Serialization.DataMember] public List<Move> Moves = new List<Move>();
        [System.Runtime.Serialization.DataMember] public List<string> MadeFolders = new List<string>();
        [System.Runtime.Serialization.DataMember] public bool Undone;
        /// <summary>
        /// Failed and LogProblem carry no DataMember, so they are never part of the serialized
        /// batch.
        /// </summary>
        public List<string> Failed = new List<string>();
        public string LogProblem;
    }

    public class LogException : Exception { public LogException(string m) : base(m) { } }
}
