/*
 * Runs the whole scanner over temporary folders and checks which piles files land in and what
 * their where-from records say. The first test builds one file for each pile, along with installed
 * and recently opened lists. It passes them and Now in ScanOptions, then checks each file's pile
 * membership and reason text. The second test writes records of different shapes to four files and
 * checks the Origin read from each.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Wherefrom.Core;
using Xunit;

namespace Wherefrom.Tests
{
    public class ScanTests
    {
        [Fact]
        public void ScanSortsAFolderIntoItsPiles()
        {
            var d = Make.Folder();
            // This file matches the installed 3.4.2 exactly, so it goes into Installers as the
            // same version.
            Make.File(d, "Audacity-win-3.4.2-x64.exe", "installer");
            // The same bytes are saved under two names: the plain name is kept, and the (1) copy
            // becomes the duplicate pointing back to it.
            Make.File(d, "report.pdf", "the same bytes");
            Make.File(d, "report (1).pdf", "the same bytes");
            // The zip's two entries have the same names and contents as the photos folder made
            // below, which is what marks the zip as already unzipped, with 2 files.
            using (var z = ZipFile.Open(Path.Combine(d, "photos.zip"), ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(z.CreateEntry("a.jpg").Open())) w.Write("aaaa");
                using (var w = new StreamWriter(z.CreateEntry("b.jpg").Open())) w.Write("bb");
            }
            Directory.CreateDirectory(Path.Combine(d, "photos"));
            Make.File(Path.Combine(d, "photos"), "a.jpg", "aaaa");
            Make.File(Path.Combine(d, "photos"), "b.jpg", "bb");
            // A partial download that is three days old goes to Unfinished, not to Stale.
            Make.File(d, "movie.mkv.crdownload", "half", daysOld: 3);
            // Both text files are 200 days old, but only opened.txt has a line in the recent list,
            // dated 150 days back, and that keeps it out of Stale.
            Make.File(d, "old.txt", "never opened", daysOld: 200);
            var opened = Make.File(d, "opened.txt", "opened once", daysOld: 200);
            // The record's referrer is a Gmail address, which puts the file in the Email pile.
            Make.File(d, "invoice.pdf", "from mail", "ZoneId=3\r\nReferrerUrl=https://mail.google.com/mail/u/0/");
            var installed = Make.File(Make.Folder(), "installed.txt", "Audacity|3.4.2\n");
            // The recent list holds one line per file as full path|yyyy-MM-dd.
            var recent = Make.File(Make.Folder(), "recent.txt", opened + "|" + DateTime.Now.AddDays(-150).ToString("yyyy-MM-dd") + "\n");

            // Now is passed explicitly, so the ages set by daysOld are measured from the same
            // moment the lists were written against.
            var scan = Scanner.Scan(d, new ScanOptions { InstalledFile = installed, RecentFile = recent, Now = DateTime.Now });
            FileItem F(string name) => scan.Files.Single(f => f.Name == name);

            Assert.Equal("Same version installed: Audacity 3.4.2", F("Audacity-win-3.4.2-x64.exe").ReasonFor(PileId.Installers));
            Assert.Equal("Same as “report.pdf”", F("report (1).pdf").ReasonFor(PileId.Duplicates));
            Assert.Equal(F("report.pdf").Path, F("report (1).pdf").KeeperPath);
            Assert.False(F("report.pdf").In(PileId.Duplicates));
            Assert.Equal("Unzipped into the “photos” folder (2 files)", F("photos.zip").ReasonFor(PileId.Unzipped));
            Assert.Equal("Stopped partway, 3 days ago", F("movie.mkv.crdownload").ReasonFor(PileId.Unfinished));
            Assert.False(F("movie.mkv.crdownload").In(PileId.Stale));
            Assert.True(F("old.txt").In(PileId.Stale));
            Assert.False(F("opened.txt").In(PileId.Stale));
            Assert.Equal("Gmail", F("invoice.pdf").Origin.Site);
            Assert.Equal("Attachment saved from Gmail", F("invoice.pdf").ReasonFor(PileId.Email));
            // The installed list has one line, so the count is 1.
            Assert.Equal(1, scan.InstalledCount);
        }

        [Fact]
        public void ScanReadsEachWhereFromRecord()
        {
            var d = Make.Folder();
            // The record gives both a referrer and a host address, to test which one supplies the
            // host.
            Make.File(d, "page.pdf", "1", "ZoneId=3\r\nReferrerUrl=https://www.dropbox.com/s/x\r\nHostUrl=https://dl.example.net/page.pdf");
            // The keys are in lower case, and the referrer has no host name, so the host falls
            // back to the file address.
            Make.File(d, "pasted.png", "22", "zoneid=2\r\nreferrerurl=about:internet\r\nhosturl=https://github.com/a/b.png");
            // The record holds a zone alone, with no address.
            Make.File(d, "marked.bin", "333", "ZoneId=4");
            Make.File(d, "plain.txt", "4444");

            var files = Make.Scan(d);
            Origin O(string name) => files.Single(f => f.Name == name).Origin;

            // The page's host wins over the file's.
            Assert.Equal("www.dropbox.com", O("page.pdf").Host);
            Assert.Equal("Dropbox", O("page.pdf").Site);
            Assert.Equal("https://www.dropbox.com/s/x", O("page.pdf").PageUrl);
            Assert.Equal("https://dl.example.net/page.pdf", O("page.pdf").FileUrl);
            Assert.Equal("Internet", O("page.pdf").ZoneName);
            // A page that names no host leaves the file's; keys are read without regard to case.
            Assert.Equal("github.com", O("pasted.png").Host);
            Assert.Equal("GitHub", O("pasted.png").Site);
            Assert.Equal("Trusted sites", O("pasted.png").ZoneName);
            // A record without an address: marked as from outside, but no site.
            Assert.True(O("marked.bin").HasMark);
            Assert.False(O("marked.bin").Known);
            Assert.Equal("Restricted sites", O("marked.bin").ZoneName);
            Assert.Equal("Web (site not recorded)", files.Single(f => f.Name == "marked.bin").FromShown);
            // No record at all.
            Assert.False(O("plain.txt").HasMark);
            Assert.False(O("plain.txt").Known);
            // A zone of -1 stands for no record, which is shown as None recorded.
            Assert.Equal(-1, O("plain.txt").Zone);
            Assert.Equal("None recorded", O("plain.txt").ZoneName);
        }
    }
}
