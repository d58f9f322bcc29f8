using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Wherefrom.Core;

namespace Wherefrom;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // "…\Downloads\" on a command line arrives with the quote swallowing it — a default backslash undoes that.
        var args = e.Args.Select(x => x.EndsWith("\"") ? x.TrimEnd('"') + "\\" : x).ToList();
        // Any of these three switches means an automated run: unhandled errors then go to a temp
        // file and end the process instead of showing a message box.
        var testing = args.Any(x => x == "--report" || x == "--shot" || x == "--movetest");

        DispatcherUnhandledException += (s, x) =>
        {
            // How the app behaves when something in it breaks. Any other answer leaves the process running,
            // and the tests and anyone reading them have nothing to read.
            x.Handled = true;
            if (testing)
            {
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "wherefrom-test-error.txt"), x.Exception.ToString()); } catch { }
                // Exit codes: 0 passed, 1 an error caught by the run itself, 2 an error nothing
                // else caught, 3 the switch had no output path.
                Shutdown(2);
            }
            else
                MessageBox.Show("Something went wrong: " + x.Exception.Message +
                    "\n\nIf it happened while moving files, open History to see what moved; every batch there can be undone.", "Wherefrom");
        };

        ScanOptions Opt()
        {
            var o = new ScanOptions { InstalledFile = Arg("--installed"), RecentFile = Arg("--recent") };
            var now = Arg("--now");
            // A day given as --now becomes noon of that day, not its first instant.
            if (now != null) o.Now = DateTime.ParseExact(now, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).AddHours(12);
            return o;
        }
        // Reads the value after the first occurrence of a switch. For "--report A B", Arg gives A
        // and Arg2 gives B; either is null if the switch is absent or too few values follow it.
        string? Arg(string name) => args.IndexOf(name) is var i && i >= 0 && i + 1 < args.Count ? args[i + 1] : null;
        string? Arg2(string name) => args.IndexOf(name) is var i && i >= 0 && i + 2 < args.Count ? args[i + 2] : null;
        var opt = Opt();

        // Handled before any window is created, so a report never opens or loads the UI.
        if (Arg("--report") is { } folder)
        {
            // What the scan and the safety check decide, and nothing else. Asks no one and moves nothing.
            var code = 0;
            var outPath = Arg2("--report");
            // With no output path there is nowhere to write an error file, so only the exit code
            // reports it.
            if (outPath == null) { Shutdown(3); return; }
            try { Report(folder, outPath, opt); }
            catch (Exception ex) { File.WriteAllText(outPath + ".error.txt", ex.ToString()); code = 1; }
            Shutdown(code);
            return;
        }

        if (Arg("--movetest") is { } testFolder)
        {
            // Moves, checks and undoes in the given folder, in this process, and writes what passed and what failed.
            var code = 0;
            var outPath = Arg2("--movetest");
            if (outPath == null) { Shutdown(3); return; }
            try { File.WriteAllText(outPath, MoveTest(testFolder, opt), new UTF8Encoding(false)); }
            catch (Exception ex) { File.WriteAllText(outPath + ".error.txt", ex.ToString()); code = 1; }
            Shutdown(code);
            return;
        }

        var win = new MainWindow { Options = opt };
        // Placed off-screen and not activated before it is shown, so nothing appears and no other window loses focus.
        if (args.Contains("--offscreen"))
        {
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = -20000; win.Top = -20000;
            win.ShowActivated = false;
        }

        // For "--shot X Y", X is where the PNG is written and Y is the folder that is loaded.
        if (Arg("--shot") is { } png)
        {
            var shotFolder = Arg2("--shot");
            if (shotFolder == null) { Shutdown(3); return; }
            // The screenshot needs a size to render at: 1280x800 unless --size gives another.
            var size = (Arg("--size") ?? "1280x800").Split('x');
            // "1280x800" splits into "1280" and "800". Anything without an "x" and two numbers
            // throws here.
            win.Width = double.Parse(size[0]); win.Height = double.Parse(size[1]);
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = -20000; win.Top = -20000;
            win.ShowInTaskbar = false;
            win.ShowActivated = false;
            // Shown for real, so it is laid out before the screenshot is taken.
            MainWindow = win; win.Show();
            // --select and every --check choose what is selected and checked, the way a person would by clicking.
            var checks = new List<string>();
            // Stops one short of the end, so a trailing --check with no value is ignored. Repeated
            // --check values all count.
            for (var i = 0; i < args.Count - 1; i++) if (args[i] == "--check") checks.Add(args[i + 1]);
            Shot(win, shotFolder, Arg("--side"), Arg("--select"), checks, png, Arg("--dialog"), Arg("--label"));
            // No Shutdown here. Shot ends the process itself once the image is written or has
            // failed.
            return;
        }

        MainWindow = win; win.Show();
        // Only a bare argument naming an existing folder counts. Otherwise the user's Downloads
        // folder is opened.
        var target = args.FirstOrDefault(x => !x.StartsWith("--") && Directory.Exists(x)) ?? Native.DownloadsFolder();
        win.Load(target);
    }

    // Only read from the screen once everything has been rendered and laid out.
    private async void Shot(MainWindow win, string folder, string? side, string? select, List<string> checks, string outPng, string? dialog, string? label)
    {
        // Reports what happened rather than leaving the test to read a screenshot of the page and guess.
        var code = 0;
        // Every failure is caught so that Shutdown is always reached; async void would otherwise
        // leave the error to the dispatcher handler.
        try
        {
            await win.Load(folder);
            win.SelectForShot(side, select, checks, label);
            // Waits for idle, pauses, then waits for idle again, so layout and rendering set off
            // by the selection have finished before anything is read.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            await Task.Delay(300);
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);

            if (dialog != null)
            {
                // Shows the confirmation exactly as a person would: plans it from what is checked, opens it and
                // waits for it to be drawn. Nothing is moved, because being asked is the point of the dialog.
                var items = win.CheckedForShot();
                // The same skipped list the real move would produce, so the dialog shows the same
                // "can't be filed" lines.
                var plan = Mover.Plan(folder, items, dialog == "bysite" ? MoveKind.BySite : MoveKind.Clear, out var skipped);
                var dlg = new ConfirmWindow(folder, dialog == "bysite" ? MoveKind.BySite : MoveKind.Clear, plan, skipped, items)
                    { WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowActivated = false };
                dlg.Show();
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                await Task.Delay(300);
                Save(dlg, outPng);
                dlg.Close();
            }
            else Save(win, outPng);
        }
        catch (Exception ex) { File.WriteAllText(outPng + ".error.txt", ex.ToString()); code = 1; }
        Shutdown(code);
    }

    // Renders the window's own content at its margin, at twice the screen resolution.
    private static void Save(FrameworkElement v, string path)
    {
        // Assumes a Window whose Content is a FrameworkElement; anything else throws here and Shot
        // writes the error file.
        var content = (FrameworkElement)((Window)v).Content;
        // Rounded up plus one so fractional sizes aren't clipped: 1279.4 wide becomes 1281.
        var byW = (int)Math.Ceiling(content.ActualWidth) + 1;
        var byH = (int)Math.Ceiling(content.ActualHeight) + 1;
        var mg = content.Margin;
        // The margin is added around the content so the image keeps the window's padding.
        // Fractional margins are truncated.
        var width = byW + (int)(mg.Left + mg.Right);
        var height = byH + (int)(mg.Top + mg.Bottom);
        // 192 DPI is twice WPF's 96, so each unit becomes 2×2 pixels: 1281 wide renders as 2562.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(width * 2, height * 2, 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The window's background first, white if it has none, then the content on top of it.
            dc.DrawRectangle(((Window)v).Background ?? System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, width, height));
            // Drawn at natural size from the top-left, offset by the margin, so the brush never
            // scales the content.
            dc.DrawRectangle(new System.Windows.Media.VisualBrush(content) { Stretch = System.Windows.Media.Stretch.None,
                AlignmentX = System.Windows.Media.AlignmentX.Left, AlignmentY = System.Windows.Media.AlignmentY.Top },
                null, new System.Windows.Rect(mg.Left, mg.Top, byW, byH));
        }
        bmp.Render(visual);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var stream = File.Create(path);
        enc.Save(stream);
    }

    static void Report(string folder, string outJson, ScanOptions opt)
    {
        var refused = SafeFolder.Check(folder);
        var sb = new StringBuilder();
        // Hand-built JSON; every string value goes through J. When the folder is refused, only
        // folder and refused are written.
        sb.Append("{\"folder\":").Append(J(folder)).Append(",\"refused\":").Append(J(refused));
        if (refused == null)
        {
            var scan = Scanner.Scan(folder, opt);
            sb.Append(",\"installedCount\":").Append(scan.InstalledCount);
            sb.Append(",\"skipped\":").Append(scan.Skipped);
            sb.Append(",\"files\":[");
            sb.Append(string.Join(",", scan.Files.Select(f => "{\"name\":" + J(f.Name) + ",\"size\":" + f.Size +
                ",\"site\":" + J(f.Origin.Site) + ",\"host\":" + J(f.Origin.Host) +
                ",\"zone\":" + f.Origin.Zone + ",\"page\":" + J(f.Origin.PageUrl) + ",\"url\":" + J(f.Origin.FileUrl) +
                ",\"opened\":" + J(f.LastOpened?.ToString("yyyy-MM-dd")) + ",\"added\":" + J(f.Added.ToString("yyyy-MM-dd")) +
                ",\"piles\":{" + string.Join(",", f.Hits.Select(h => J(h.Pile.ToString()) + ":" + J(h.Reason))) + "}}")));
            sb.Append("]");
        }
        sb.Append("}");
        // Written without a byte-order mark so the file starts with "{".
        File.WriteAllText(outJson, sb.ToString(), new UTF8Encoding(false));
    }

    static string MoveTest(string folder, ScanOptions opt)
    {
        var log = new StringBuilder();
        var fails = 0;
        void Check(bool ok, string what) { log.AppendLine((ok ? "ok    " : "FAIL  ") + what); if (!ok) fails++; }

        var refused = SafeFolder.Check(folder);
        // A refused folder ends the test at once, since every later step moves files in it.
        if (refused != null) return "FAIL  folder refused: " + refused + "\nFAILED 1\n";
        Check(true, "folder allowed");

        var before = Snapshot(folder);
        var scan = Scanner.Scan(folder, opt);
        // The test folder must hold at least one file in these piles, one file with no known
        // origin and a set of copies. First() and clears[0] throw otherwise.
        var set = scan.Files.Where(f => f.In(PileId.Duplicates) || f.In(PileId.Unfinished) || f.In(PileId.Installers)).ToList();

        var clears = Mover.Plan(folder, set, MoveKind.Clear, out _);
        Check(clears.Count == set.Count && clears.All(m => Path.GetDirectoryName(m.To)!.EndsWith("Cleared by Wherefrom")),
            "clear plan: " + clears.Count + " files, all into Cleared by Wherefrom");
        var b1 = Mover.Execute(folder, "test clear", clears);
        Check(b1.Failed.Count == 0 && b1.Moves.Count == clears.Count, "cleared " + b1.Moves.Count + ", failed " + b1.Failed.Count);
        Check(clears.All(m => !File.Exists(m.From) && File.Exists(m.To)), "every cleared file is now in the cleared folder");
        // Proves a move carries both the bytes and the Zone.Identifier stream that records where
        // the file came from.
        Check(clears.All(m => Hash(m.To) == before[m.From].Hash && Native.ReadStream(m.To, "Zone.Identifier", 65536) == before[m.From].Zone),
            "cleared files: same bytes, same where-from record");
        Check(Snapshot(folder).Count == before.Count - clears.Count, "nothing else changed in the folder");

        // A file with no website behind it cannot be filed by site — skipped and reported, never filed under a blank name.
        var scan2 = Scanner.Scan(folder, opt);
        var email = scan2.Files.Where(f => f.In(PileId.Email)).ToList();
        var unknown = scan2.Files.First(f => !f.Origin.Known);
        var files = Mover.Plan(folder, email.Concat(new[] { unknown }), MoveKind.BySite, out var skipped);
        Check(skipped.Count == 1 && skipped[0].Path == unknown.Path, "file with no website is skipped when filing by site");
        Check(files.All(m => Path.GetFileName(Path.GetDirectoryName(m.To)!).StartsWith("From ")), "filing plan: into “From …” folders: " +
            string.Join(", ", files.Select(m => Path.GetFileName(Path.GetDirectoryName(m.To))).Distinct()));
        var b2 = Mover.Execute(folder, "test file", files);
        Check(b2.Failed.Count == 0 && files.All(m => File.Exists(m.To) && Native.ReadStream(m.To, "Zone.Identifier", 65536) == before[m.From].Zone), "filed " + b2.Moves.Count + " with records intact");

        // Undo refuses rather than overwrites: make one of the cleared names taken and try.
        var first = clears[0].From;
        // Puts a different file at a cleared file's old path so that undoing the clear hits a name
        // already in use.
        File.WriteAllText(first, "a different file that now has this name");
        var history = Mover.History();
        Check(history.Count(h => !h.Undone) >= 2, "both batches in history (" + history.Count + ")");
        // The filing batch is undone first because it moved files already out of the folder; the
        // clear is undone after it.
        var u2 = Mover.Undo(history.First(h => h.Id == b2.Id));
        Check(u2.Failed.Count == 0 && files.All(m => File.Exists(m.From) && !File.Exists(m.To)), "undo filing: all " + u2.Moves.Count + " back");
        Check(files.Select(m => Path.GetDirectoryName(m.To)!).Distinct().All(d => !Directory.Exists(d)), "undo removed the now-empty “From …” folders it made");

        var u1 = Mover.Undo(Mover.History().First(h => h.Id == b1.Id));
        Check(u1.Failed.Count == 1 && File.ReadAllText(first) == "a different file that now has this name", "undo clear: the new file with the old name is NOT overwritten (1 reported)");
        Check(u1.Moves.Count == clears.Count - 1, "undo clear: the other " + (clears.Count - 1) + " back");
        var stopped = Mover.History().First(h => h.Id == b1.Id);
        Check(!stopped.Undone && stopped.Moves.Count == 1, "the one that couldn't go back stays in history for later");
        // Moves the blocker aside so the second undo can finish, then into Mover.Home so the
        // folder matches its snapshot.
        File.Move(first, first + ".tmp-other");
        var u1b = Mover.Undo(stopped);
        Check(u1b.Failed.Count == 0 && Mover.History().First(h => h.Id == b1.Id).Undone, "second undo finishes it");
        File.Move(first + ".tmp-other", Path.Combine(Mover.Home, "collision-stand-in-" + DateTime.Now.Ticks + ".txt"));

        Check(!Directory.Exists(Path.Combine(folder, "Cleared by Wherefrom")), "cleared folder removed once empty");
        var after = Snapshot(folder);
        Check(after.Count == before.Count && before.All(kv => after.TryGetValue(kv.Key, out var f2) && f2.Hash == kv.Value.Hash && f2.Zone == kv.Value.Zone),
            "after undo the folder is exactly as before: " + after.Count + " files, same bytes, same records");

        // A batch where nothing could move leaves no entry to undo — history is for what is reversible.
        var one = Scanner.Scan(folder, opt).Files.First(f => !f.In(PileId.Duplicates));
        var plan2 = Mover.Plan(folder, new[] { one }, MoveKind.Clear, out _);
        var t = File.GetLastWriteTimeUtc(one.Path);
        // A newer write time makes the file look changed since it was planned; the old time is
        // restored right after.
        File.SetLastWriteTimeUtc(one.Path, t.AddMinutes(1));
        var bChanged = Mover.Execute(folder, "test changed", plan2);
        File.SetLastWriteTimeUtc(one.Path, t);
        Check(bChanged.Moves.Count == 0 && bChanged.Failed.Count == 1 && File.Exists(one.Path),
            "a file changed since it was checked stays put: " + bChanged.Failed.FirstOrDefault());
        Check(!Mover.History().Any(h => h.Id == bChanged.Id), "a batch where nothing moved leaves no undo entry");

        // Clearing a set of copies together with their original keeps the original back.
        var scanDupes = Scanner.Scan(folder, opt);
        var dupSet = scanDupes.Files.Where(f => f.In(PileId.Duplicates)).ToList();
        var original = scanDupes.Files.First(f => f.Path == dupSet[0].KeeperPath);
        Mover.Plan(folder, dupSet.Concat(new[] { original }), MoveKind.Clear, out var kept);
        Check(kept.Count == 1 && kept[0].Path == original.Path,
            "clearing copies and their original together keeps the original: " + original.Name);

        // And when the undo log itself cannot be read: nothing moves, the damaged log is kept and a fresh one started.
        var historyFile = Path.Combine(Mover.Home, "history.json");
        // Corrupts the undo log; plan2's file is still in place because that move failed, so it
        // shows whether Execute moves anything.
        File.WriteAllText(historyFile, "{ this is not a log");
        var refusedUndo = false;
        try { Mover.Execute(folder, "test damaged log", plan2); }
        catch (LogException) { refusedUndo = true; }
        Check(refusedUndo && File.Exists(one.Path) && Directory.GetFiles(Mover.Home, "history.unreadable-*.json").Length > 0,
            "damaged undo log: nothing moved, a copy of the log kept");
        Check(Mover.History().Count == 0 && File.ReadAllText(historyFile).Trim() == "[]", "and a fresh log started");

        log.AppendLine(fails == 0 ? "ALL PASSED" : "FAILED " + fails);
        return log.ToString();
    }

    /// <summary>
    /// Top-level, non-hidden files only, keyed case-insensitively like Windows paths. The pair is
    /// compared before and after to prove nothing changed.
    /// </summary>
    static Dictionary<string, (string Hash, string Zone)> Snapshot(string folder) =>
        Directory.EnumerateFiles(folder).Where(p => (File.GetAttributes(p) & FileAttributes.Hidden) == 0)
            .ToDictionary(p => p, p => (Hash(p), Native.ReadStream(p, "Zone.Identifier", 65536)), StringComparer.OrdinalIgnoreCase);

    static string Hash(string p)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(p);
        // Hex with dashes; used only to compare two files.
        return BitConverter.ToString(sha.ComputeHash(fs));
    }

    static string J(string? s)
    {
        if (s == null) return "null";
        var b = new StringBuilder("\"");
        foreach (var c in s)
        {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 32) b.Append("\\u" + ((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }
}
