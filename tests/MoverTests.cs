using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Wherefrom.Core;
using Xunit;

namespace Wherefrom.Tests
{
    // One class, so that the tests that point Mover.Home somewhere never run side by side.
    public class MoverTests
    {
        public MoverTests() { Mover.Home = Make.Folder(); }

        [Fact]
        public void ClearThenUndoPutsEveryFileBack()
        {
            var d = Make.Folder();
            Make.File(d, "a.pdf", "same");
            Make.File(d, "a (1).pdf", "same");
            Make.File(d, "b.zip.crdownload", "half", daysOld: 2);
            Make.File(d, "keep.txt", "stays");
            var set = Make.Scan(d).Where(f => f.In(PileId.Duplicates) || f.In(PileId.Unfinished)).ToList();

            var plan = Mover.Plan(d, set, MoveKind.Clear, out var skipped);
            Assert.Equal(2, plan.Count);
            Assert.Empty(skipped);
            Assert.All(plan, m => Assert.Equal(Path.Combine(d, "Cleared by Wherefrom"), Path.GetDirectoryName(m.To)));
            var b = Mover.Execute(d, "test clear", plan);
            Assert.Empty(b.Failed);
            Assert.All(plan, m => Assert.True(!File.Exists(m.From) && File.Exists(m.To)));
            Assert.Contains(Mover.History(), h => h.Id == b.Id && h.Moves.Count == 2 && !h.Undone);

            var u = Mover.Undo(Mover.History().Single(h => h.Id == b.Id));
            Assert.Equal(2, u.Moves.Count);
            Assert.Empty(u.Failed);
            Assert.All(plan, m => Assert.Equal(m.From == Path.Combine(d, "a (1).pdf") ? "same" : "half", File.ReadAllText(m.From)));
            Assert.False(Directory.Exists(Path.Combine(d, "Cleared by Wherefrom")));
            Assert.True(Mover.History().Single(h => h.Id == b.Id).Undone);
        }

        [Fact]
        public void FilingByWebsiteSkipsFilesWithNoWebsiteAndUndoRemovesItsFolders()
        {
            var d = Make.Folder();
            Make.File(d, "invoice.pdf", "1", "ZoneId=3\r\nReferrerUrl=https://mail.google.com/mail/u/0/");
            Make.File(d, "tool.zip", "22", "ZoneId=3\r\nHostUrl=https://github.com/x/tool.zip");
            Make.File(d, "notes.txt", "333");
            var set = Make.Scan(d).Where(f => !f.Name.EndsWith(":Zone.Identifier")).ToList();

            var plan = Mover.Plan(d, set, MoveKind.BySite, out var skipped);
            Assert.Equal("notes.txt", Assert.Single(skipped).Name);
            Assert.NotNull(skipped[0].SkipWhy);
            Assert.Equal(new[] { "From GitHub", "From Gmail" }, plan.Select(m => Path.GetFileName(Path.GetDirectoryName(m.To))).OrderBy(x => x));
            var b = Mover.Execute(d, "test file", plan);
            Assert.Equal(2, b.Moves.Count);
            Assert.Equal(2, b.MadeFolders.Count);

            Mover.Undo(b);
            Assert.All(plan, m => Assert.True(File.Exists(m.From)));
            Assert.False(Directory.Exists(Path.Combine(d, "From Gmail")));
            Assert.False(Directory.Exists(Path.Combine(d, "From GitHub")));
        }

        [Fact]
        public void AFileChangedSinceItWasPlannedStaysAndLeavesNoHistory()
        {
            var d = Make.Folder();
            var p = Make.File(d, "a.txt", "before");
            var plan = Mover.Plan(d, Make.Scan(d), MoveKind.Clear, out _);
            File.WriteAllText(p, "after, and longer");

            var b = Mover.Execute(d, "test changed", plan);
            Assert.Empty(b.Moves);
            Assert.Equal("a.txt: changed since it was checked", Assert.Single(b.Failed));
            Assert.True(File.Exists(p));
            Assert.Empty(Mover.History());
        }

        [Fact]
        public void UndoNeverOverwritesAndASecondUndoFinishes()
        {
            var d = Make.Folder();
            var first = Make.File(d, "a.txt", "one");
            Make.File(d, "b.txt", "two");
            var b = Mover.Execute(d, "test clear", Mover.Plan(d, Make.Scan(d), MoveKind.Clear, out _));
            File.WriteAllText(first, "a different file that now has this name");

            var u = Mover.Undo(b);
            Assert.Single(u.Moves);
            Assert.StartsWith("a.txt: ", Assert.Single(u.Failed));
            Assert.Equal("a different file that now has this name", File.ReadAllText(first));
            var left = Mover.History().Single(h => h.Id == b.Id);
            Assert.False(left.Undone);
            Assert.Equal(first, Assert.Single(left.Moves).From);
            Assert.True(Directory.Exists(Path.Combine(d, "Cleared by Wherefrom")));

            File.Delete(first);
            var u2 = Mover.Undo(left);
            Assert.Empty(u2.Failed);
            Assert.Equal("one", File.ReadAllText(first));
            Assert.True(Mover.History().Single(h => h.Id == b.Id).Undone);
            Assert.False(Directory.Exists(Path.Combine(d, "Cleared by Wherefrom")));
        }

        [Fact]
        public void ClearingCopiesWithTheirOriginalKeepsTheOriginal()
        {
            var d = Make.Folder();
            Make.File(d, "a.pdf", "same");
            Make.File(d, "a (1).pdf", "same");
            Make.File(d, "a - Copy.pdf", "same");

            var plan = Mover.Plan(d, Make.Scan(d), MoveKind.Clear, out var skipped);
            Assert.Equal("a.pdf", Assert.Single(skipped).Name);
            Assert.NotNull(skipped[0].SkipWhy);
            Assert.Equal(2, plan.Count);
        }

        [Fact]
        public void ANameTakenInTheTargetFolderGetsANewOne()
        {
            var d = Make.Folder();
            Make.File(d, "a.txt", "new");
            var taken = Make.File(Directory.CreateDirectory(Path.Combine(d, "Cleared by Wherefrom")).FullName, "a.txt", "cleared before");

            var plan = Mover.Plan(d, Make.Scan(d), MoveKind.Clear, out _);
            Assert.Equal(Path.Combine(d, "Cleared by Wherefrom", "a (2).txt"), Assert.Single(plan).To);
            var b = Mover.Execute(d, "test taken", plan);
            Assert.Single(b.Moves);
            Assert.Empty(b.MadeFolders);
            Assert.Equal("cleared before", File.ReadAllText(taken));
        }

        [Fact]
        public void ADamagedLogStopsTheMoveIsKeptAndAFreshOneStarts()
        {
            var d = Make.Folder();
            var p = Make.File(d, "a.txt", "stays");
            var plan = Mover.Plan(d, Make.Scan(d), MoveKind.Clear, out _);
            File.WriteAllText(Path.Combine(Mover.Home, "history.json"), "{ this is not a log");

            Assert.Throws<LogException>(() => Mover.Execute(d, "test damaged log", plan));
            Assert.True(File.Exists(p));
            Assert.Equal("{ this is not a log", File.ReadAllText(Assert.Single(Directory.GetFiles(Mover.Home, "history.unreadable-*.json"))));
            Assert.Equal("[]", File.ReadAllText(Path.Combine(Mover.Home, "history.json")).Trim());
            Assert.Empty(Mover.History());
        }
    }
}
