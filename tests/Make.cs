using System;
using System.Collections.Generic;
using System.IO;
using Wherefrom.Core;

namespace Wherefrom.Tests
{
    /// <summary>Folders and files for the tests, each under the temp folder.</summary>
    static class Make
    {
        public static string Folder()
        {
            var d = Path.Combine(Path.GetTempPath(), "wherefrom-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// A file, last written daysOld days before now. A record, when given, goes into
        /// "name:Zone.Identifier" beside it, which is what Native.ReadStream opens off Windows.
        /// </summary>
        public static string File(string folder, string name, string text, string record = null, double daysOld = 0)
        {
            var p = Path.Combine(folder, name);
            System.IO.File.WriteAllText(p, text);
            if (record != null) System.IO.File.WriteAllText(p + ":Zone.Identifier", "[ZoneTransfer]\r\n" + record + "\r\n");
            if (daysOld > 0) System.IO.File.SetLastWriteTime(p, DateTime.Now.AddDays(-daysOld));
            return p;
        }

        /// <summary>The folder's files, scanned with an empty opened-files record and, when given, these installed apps.</summary>
        public static List<FileItem> Scan(string folder, string installedFile = null)
        {
            return Scanner.Scan(folder, new ScanOptions { InstalledFile = installedFile, RecentFile = File(Folder(), "recent.txt", "") }).Files;
        }
    }
}
