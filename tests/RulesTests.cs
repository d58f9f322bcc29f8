/*
 * Checks the rule helpers on their own: matching download names against a Name|Version list of
 * installed apps, comparing versions, naming sites from host names, wording sizes and ages, and
 * refusing unsuitable folders. Each test builds its inputs through the Make helpers in fresh
 * temporary folders, so no test depends on another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Wherefrom.Core;
using Xunit;

namespace Wherefrom.Tests
{
    public class RulesTests
    {
        [Fact]
        public void InstallersAreRecognisedOnlyForTheRightApp()
        {
            // The installed list holds one app per line as Name|Version, and two of the names
            // share the word Chrome, so matching has to choose between them.
            var apps = Installed.Load(Make.File(Make.Folder(), "installed.txt",
                "Chrome Remote Desktop Host|120.0\nGoogle Chrome|120.0\nAudacity|3.4.2\n"));

            // A vendor word alone names no app.
            Assert.Null(Installed.Match("Google_Installer.exe", apps, false));
            // A name carrying an extra product word loses to the plain one.
            Assert.Equal("Google Chrome", Installed.Match("ChromeSetup.exe", apps, false).App.Name);
            // Only installer file types count: a portable build and a zip are refused, while an
            // msi is accepted.
            Assert.False(Installed.LooksLikeInstaller("Audacity-Portable-3.4.2.exe"));
            Assert.False(Installed.LooksLikeInstaller("Audacity-3.4.2.zip"));
            Assert.True(Installed.LooksLikeInstaller("Audacity-3.4.2.msi"));
            // Versions are compared part by part as numbers, so 2.10 is greater than 2.9 because
            // 10 > 9, and a leading v is ignored.
            Assert.Equal(1, Installed.CompareVersions("2.10", "2.9"));
            Assert.Equal(-1, Installed.CompareVersions("3.4.1", "v3.4.2"));
            // A part missing from the shorter version does not count against it, so 1.2 equals
            // 1.2.7, while a non-numeric part such as x gives 2 rather than -1, 0 or 1.
            Assert.Equal(0, Installed.CompareVersions("1.2", "1.2.7"));
            Assert.Equal(2, Installed.CompareVersions("1.x", "1.2"));

            // A file newer than what is installed stays out of the pile; an older one goes in.
            var d = Make.Folder();
            Make.File(d, "Audacity-win-3.5.0-x64.exe", "newer");
            Make.File(d, "Audacity-win-3.4.1-x64.exe", "older");
            // The installed 3.4.2 sits between the two files, so 3.5.0 is newer and stays out of
            // Installers, while 3.4.1 is older, goes in, and its reason names the installed
            // version.
            var files = Make.Scan(d, Make.File(Make.Folder(), "installed.txt", "Audacity|3.4.2"));
            Assert.False(files.Single(f => f.Name.Contains("3.5.0")).In(PileId.Installers));
            Assert.Equal("Newer version installed: Audacity 3.4.2", files.Single(f => f.Name.Contains("3.4.1")).ReasonFor(PileId.Installers));
        }

        [Fact]
        public void SitesAreNamedAndOnlyWebmailIsEmail()
        {
            // A known host maps to a service name rather than to its domain.
            Assert.Equal("Google Drive", Sites.Name("drive.google.com"));
            // Other hosts drop their sub-domains down to the registrable name, keeping a two-part
            // suffix such as co.uk, while an IP address is kept whole and null gives null.
            Assert.Equal("example.com", Sites.Name("a.downloads.example.com"));
            Assert.Equal("example.co.uk", Sites.Name("shop.example.co.uk"));
            Assert.Equal("192.168.1.20", Sites.Name("192.168.1.20"));
            Assert.Null(Sites.Name(null));
            // Only webmail services count as email, so a service that is not webmail gives false,
            // and so does null.
            Assert.True(Sites.IsWebmail("Gmail"));
            Assert.False(Sites.IsWebmail("iCloud"));
            Assert.False(Sites.IsWebmail(null));
        }

        [Fact]
        public void SizesAndAgesReadAsAPersonWouldSayThem()
        {
            // Units step by 1024: 1023 stays in bytes, 1536 / 1024 = 1.5 KB, and 15872 KB / 1024 =
            // 15.5 MB. Whole values drop the decimal, and TB is the top unit, so 2048 TB is not
            // rolled over.
            Assert.Equal("1023 bytes", Format.Size(1023));
            Assert.Equal("1.5 KB", Format.Size(1536));
            Assert.Equal("15.5 MB", Format.Size(15872L * 1024));
            Assert.Equal("200 GB", Format.Size(200L << 30));
            Assert.Equal("2048 TB", Format.Size(2048L << 40));

            var now = new DateTime(2026, 12, 15, 12, 0, 0);
            // A time in the future reads as today, and 1.5 days back reads as yesterday.
            Assert.Equal("today", Format.Ago(now.AddDays(3), now));
            Assert.Equal("yesterday", Format.Ago(now.AddDays(-1.5), now));
            // Months start at 45 days: 44.9 days still counts whole days, while 45 becomes a
            // month.
            Assert.Equal("44 days ago", Format.Ago(now.AddDays(-44.9), now));
            Assert.Equal("a month ago", Format.Ago(now.AddDays(-45), now));
            Assert.Equal("3 months ago", Format.Ago(now.AddDays(-100), now));
            Assert.Equal("2 years ago", Format.Ago(now.AddDays(-600), now));
            // A count of 1 keeps the singular, and 2 takes a plural s.
            Assert.Equal("2 files", Format.Count(2, "file"));
            Assert.Equal("1 file", Format.Count(1, "file"));
        }

        [Fact]
        public void SafeFolderRefusesWhatItCanNeverWorkIn()
        {
            // Blank input, a network share, a missing folder and a drive root are each refused
            // with their own message. The missing folder is made by adding a suffix to a new
            // temporary folder's path.
            Assert.Equal("No folder chosen.", SafeFolder.Check(" "));
            Assert.StartsWith("Choose a folder on this PC's own drives", SafeFolder.Check(@"\\server\share\Downloads"));
            Assert.Equal("That folder doesn't exist any more.", SafeFolder.Check(Make.Folder() + "-gone"));
            Assert.StartsWith("Wherefrom won't work on a whole drive.", SafeFolder.Check(System.IO.Path.GetPathRoot(System.IO.Path.GetTempPath())));
        }
    }
}
