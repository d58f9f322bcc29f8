/*
 * Scans a chosen folder on a background task, then groups the resulting files into a left-hand
 * list and shows the chosen group's files with a detail pane for the selected file. The left-hand
 * list has Everything, the piles worth clearing, email, one entry per website, and files with no
 * website. Checked files are tracked on the items of the current scan and carried over to the next
 * scan by path. Moving checked files runs through Mover.Plan, a confirmation dialog and
 * Mover.Execute. After that comes a rescan that reselects the same left-hand entry, with the undo
 * button pointing at the newest batch for this folder. The fields result, current, scanning and
 * scanCancel are shared by all of these steps, and scanning blocks moves while a scan runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Wherefrom.Core;

namespace Wherefrom
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The folder on show; it is null until Load runs. Act, RefreshUndo, Rescan and OpenCleared
        /// all read it.
        /// </summary>
        public string Folder;
        /// <summary>
        /// InstalledFile, RecentFile and Now are copied into each scan's own options. Now is also
        /// the reference time for the "ago" texts in the detail pane.
        /// </summary>
        public ScanOptions Options = new ScanOptions();

        /// <summary>
        /// The latest finished scan. It is null before the first scan, after a refused folder, and
        /// right after a folder change; every list, count and check reads from it.
        /// </summary>
        private ScanResult result;
        /// <summary>
        /// The left-hand entry last passed to Show. Its Key is handed to Scan so a rescan reselects
        /// the same entry.
        /// </summary>
        private SideEntry current;
        /// <summary>
        /// The token source of the newest scan. Each Scan cancels the one before, so a superseded
        /// scan's result is thrown away.
        /// </summary>
        private CancellationTokenSource scanCancel;
        /// <summary>
        /// True while a scan is running. UpdateChecked and Act read it to keep Clear and By-site
        /// from acting on a list that is about to be replaced.
        /// </summary>
        private bool scanning;

        public MainWindow()
        {
            // Must run first, because every named control used below is created here.
            InitializeComponent();

            try
            {
                // If the icon resource can't be loaded, the empty catch leaves the window's
                // default icon and an empty logo.
                Icon = BitmapFrame.Create(new Uri("pack://application:,,,/wherefrom.ico"));
                // The icon holds several frames; the widest one is used so the logo gets the
                // largest image available.
                Logo.Source = BitmapFrame.Create(new Uri("pack://application:,,,/wherefrom.ico")).Decoder.Frames
                    .OrderByDescending(f => f.PixelWidth).First();
            }
            catch { }

            // Keyboard
            InputBindings.Add(new KeyBinding(new Cmd(() => Rescan_Click(null, null)), Key.F5, ModifierKeys.None));
            // Ctrl+Z only acts while the Undo button is enabled, that is, while RefreshUndo has
            // found a batch for this folder.
            InputBindings.Add(new KeyBinding(new Cmd(() => { if (UndoBtn.IsEnabled) Undo_Click(null, null); }), Key.Z, ModifierKeys.Control));
            InputBindings.Add(new KeyBinding(new Cmd(() => ChangeFolder_Click(null, null)), Key.O, ModifierKeys.Control));

            // Folder is still null here, so RefreshUndo finds no batch and Undo starts disabled.
            RefreshUndo();
        }

        // ------------------------------------------------------------------ folder behaviour

        public Task Load(string folder)
        {
            // Folder is set even when the check below refuses it, so the window shows which folder
            // was refused.
            Folder = folder;
            FolderText.Text = folder ?? "";
            FolderText.ToolTip = folder;
            // A new folder starts with no status; what was said belongs to the last one.
            Status.Text = "";

            // Returns null when the folder may be scanned, otherwise the reason that is shown to
            // the user.
            var unsafeWhy = SafeFolder.Check(folder);
            if (unsafeWhy != null)
            {
                // Cancels any running scan and empties every list. Nothing from the previous
                // folder stays visible or checkable.
                scanCancel?.Cancel();
                scanning = false;
                result = null;
                SideList.ItemsSource = null;
                Files.ItemsSource = null;
                PileTitle.Text = "";
                PileBlurb.Text = "";
                CheckAllBtn.Visibility = Visibility.Collapsed;
                ShowMessage("Wherefrom can't work here", unsafeWhy, button: true);
                // With result now null, Checked is empty, so this resets the footer to "Nothing
                // checked" and disables Clear and By-site.
                UpdateChecked();
                return Task.CompletedTask;
            }

            // No key is passed to keep, since the left-hand list will be rebuilt for a new folder.
            return Scan(null);
        }

        private async Task Scan(string keepKey)
        {
            // The new source is kept both in the field and in a local. The local lets this call
            // check later whether a newer scan has replaced it.
            scanCancel?.Cancel();
            var cts = scanCancel = new CancellationTokenSource();
            // Checked paths are collected from the old items before the scan replaces them. Case
            // is ignored to match Windows paths, and paths that no longer exist simply match
            // nothing.
            var checkedPaths = new HashSet<string>(
                result?.Files.Where(f => f.IsChecked).Select(f => f.Path) ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            // Trimming the trailing backslash matters: for "C:\Downloads\" GetFileName would
            // return an empty name, but after trimming it returns "Downloads".
            ShowMessage("Looking through " + Path.GetFileName(Folder.TrimEnd('\\')) + "…",
                        "Reading where each file came from.");
            RescanBtn.IsEnabled = false;

            // Each scan gets its own options carrying its own token. Progress is sent to the UI
            // thread and dropped once this scan is cancelled, so an old scan can't overwrite the
            // newer scan's message.
            var opt = new ScanOptions
            {
                InstalledFile = Options.InstalledFile,
                RecentFile = Options.RecentFile,
                Now = Options.Now,
                Cancel = cts.Token,
                Progress = s => Dispatcher.BeginInvoke(new Action(() => { if (!cts.IsCancellationRequested) MessageText.Text = s; })),
            };
            // The folder is copied so the background work keeps the folder it started with, even
            // if Folder changes meanwhile.
            var folder = Folder;
            // Set before UpdateChecked so the move buttons are disabled for the whole scan.
            scanning = true;
            UpdateChecked();

            ScanResult r;
            try
            {
                // Scanner.Scan runs on the thread pool. The await resumes on the UI thread, where
                // the control updates below must happen.
                r = await Task.Run(() => Scanner.Scan(folder, opt));
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                // An error from a scan that was already superseded is ignored, because the newer
                // scan owns the window.
                if (cts.IsCancellationRequested) return;
                scanning = false;
                RescanBtn.IsEnabled = true;
                ShowMessage("Couldn't read this folder", e.Message, button: true);
                return;
            }
            // A newer Scan or Load may have cancelled this one while it ran. Without this check an
            // older result could replace a newer one.
            if (cts.IsCancellationRequested) return;

            scanning = false;
            RescanBtn.IsEnabled = true;
            result = r;

            // Only an empty status takes the notice, so a move result just shown stays.
            if (!r.OpensKnown && Status.Text == "")
                Status.Text = "Windows isn't keeping a list of recently opened files here, so there's no “Old and never opened” pile.";

            // Every scan builds new items, so the restored check and the PropertyChanged handler
            // are attached once per item per scan.
            foreach (var f in result.Files)
            {
                if (checkedPaths.Contains(f.Path)) f.IsChecked = true;
                f.PropertyChanged += (s, e) => { if (e.PropertyName == "IsChecked") UpdateChecked(); };
            }

            // BuildSide must come first, because it sets Files.ItemsSource, which UpdateChecked
            // reads for the check-all label.
            BuildSide(keepKey);
            UpdateChecked();

            // The button to open the cleared folder only appears when that subfolder exists inside
            // this folder.
            var cleared = Path.Combine(Folder, Scanner.ClearedFolder);
            OpenClearedBtn.Visibility = Directory.Exists(cleared) ? Visibility.Visible : Visibility.Collapsed;
        }

        // ------------------------------------------------------------------ the list on the left

        private void BuildSide(string keepKey)
        {
            // Entries are built in display order: Everything, a header, every worth-clearing pile,
            // a second header, email, then the websites, then files with no website. Piles always
            // appear, with "none" when empty; the email and no-website entries appear only when
            // they have files.
            var items = new List<SideEntry>();
            var all = result.Files;

            items.Add(new SideEntry { Kind = SideEntry.K.All, Title = "Everything", CountText = all.Count.ToString() });

            items.Add(new SideEntry { Kind = SideEntry.K.Header, Title = "Worth clearing" });
            foreach (var p in Pile.All)
            {
                if (!p.WorthClearing) continue;
                // The pile's count text combines number and total size, for example "3 · "
                // followed by Format.Size of the three sizes.
                var met = all.Where(f => f.In(p.Id)).ToList();
                items.Add(new SideEntry { Kind = SideEntry.K.Pile, Pile = p.Id, Title = p.Title,
                    CountText = met.Count == 0 ? "none" : met.Count + " · " + Format.Size(met.Sum(f => f.Size)) });
            }

            items.Add(new SideEntry { Kind = SideEntry.K.Header, Title = "Where it came from" });

            var mail = Pile.Get(PileId.Email);
            int emailCount = all.Count(f => f.In(PileId.Email));
            if (emailCount > 0)
                items.Add(new SideEntry { Kind = SideEntry.K.Pile, Pile = PileId.Email, Title = mail.Title,
                    CountText = emailCount.ToString() });

            // Sites are grouped ignoring case, so "Example.com" and "example.com" form one entry.
            // They are sorted by file count, most first, and equal counts are sorted by name; with
            // counts 5, 5 and 2, the two fives come first in name order.
            foreach (var g in all.Where(f => f.Origin.Known)
                                 .GroupBy(f => f.Origin.Site, StringComparer.OrdinalIgnoreCase)
                                 .OrderByDescending(g => g.Count()).ThenBy(g => g.Key))
                items.Add(new SideEntry { Kind = SideEntry.K.Site, Site = g.Key, Title = g.Key, CountText = g.Count().ToString() });

            int none = all.Count(f => !f.Origin.Known);
            if (none > 0)
                items.Add(new SideEntry { Kind = SideEntry.K.NoSite, Title = "No website recorded", CountText = none.ToString() });

            SideList.ItemsSource = items;
            // Reselects the entry whose Key matches keepKey. If that entry is gone, for example a
            // site whose files were all moved, it falls back to the first item, Everything.
            var pick = items.FirstOrDefault(i => i.Key == keepKey) ?? items[0];
            SideList.SelectedItem = pick;
            Show(pick);
        }

        private void SideList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Headers sit in the list as items but are ignored here, so clicking one leaves the
            // previous entry's files on show.
            if (SideList.SelectedItem is SideEntry s && !s.IsHeader) Show(s);
        }

        public void Show(SideEntry s)
        {
            // current is stored before the null check, so a later rescan still knows which entry
            // to return to.
            current = s;
            if (result == null) return;

            var files = result.Files.AsEnumerable();
            // Set only for a pile view. It is passed to NoteFor so each file's shown note can
            // depend on the pile being viewed.
            PileId? only = null;

            switch (s.Kind)
            {
                case SideEntry.K.All:
                    PileTitle.Text = "Everything";
                    PileBlurb.Text = Format.Count(result.Files.Count, "file") + ", " + Format.Size(result.Files.Sum(f => f.Size))
                                     + ", newest first. " + Format.Count(result.Files.Count(f => f.Origin.Known), "has a website on record", "have a website on record") + ".";
                    break;
                case SideEntry.K.Pile:
                    var p = Pile.Get(s.Pile);
                    only = p.Id;
                    files = files.Where(f => f.In(p.Id));
                    PileTitle.Text = p.Title;
                    PileBlurb.Text = p.Blurb;
                    break;
                case SideEntry.K.Site:
                    files = files.Where(f => string.Equals(f.Origin.Site, s.Site, StringComparison.OrdinalIgnoreCase));
                    PileTitle.Text = "From " + s.Site;
                    // Lists up to three distinct hosts and skips nulls. files is still a lazy
                    // query here, so Count and Sum each run the site filter again.
                    var hosts = files.Select(f => f.Origin.Host).Where(h => h != null).Distinct().Take(3).ToList();
                    PileBlurb.Text = Format.Count(files.Count(), "file") + ", " + Format.Size(files.Sum(f => f.Size))
                                     + ". Recorded as " + string.Join(", ", hosts) + ".";
                    break;
                case SideEntry.K.NoSite:
                    files = files.Where(f => !f.Origin.Known);
                    PileTitle.Text = "No website recorded";
                    PileBlurb.Text = "Files copied or saved here by programs, or downloaded by a browser that doesn't record where from. Moving a file to another drive or unblocking it also removes the record.";
                    break;
            }

            // Built as a List once. CheckAll, UpdateChecked and SelectForShot cast ItemsSource
            // back to List<FileItem>.
            var list = files.ToList();
            // Each note is set before the list is bound, so every row shows the note for this
            // view.
            foreach (var f in list) f.ShownNote = f.NoteFor(only);
            Files.ItemsSource = list;
            CheckAllBtn.Visibility = list.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // An empty pile and an empty folder get different wording; otherwise the first row is
            // selected so the detail pane has a file.
            if (list.Count == 0)
                ShowMessage(s.Kind == SideEntry.K.Pile ? "Nothing here" : "No files",
                            s.Kind == SideEntry.K.Pile ? "Nothing in this folder fits. Good." : "This folder has no files directly inside it.");
            else { HideMessage(); Files.SelectedIndex = 0; }

            // SelectedItem is null for an empty list, which makes ShowDetail show the placeholder
            // instead.
            ShowDetail(Files.SelectedItem as FileItem);
        }

        // ------------------------------------------------------------------ messages

        private void ShowMessage(string title, string text, bool button = false)
        {
            MessageTitle.Text = title;
            MessageText.Text = text;
            MessageBtn.Visibility = button ? Visibility.Visible : Visibility.Collapsed;
            Message.Visibility = Visibility.Visible;
            // Only the message with a button clears the detail pane; the plain progress message
            // leaves it as it is.
            if (button) ShowDetail(null);
        }
        private void HideMessage() { Message.Visibility = Visibility.Collapsed; }

        // ------------------------------------------------------------------ detail

        private void Files_SelectionChanged(object sender, SelectionChangedEventArgs e) { ShowDetail(Files.SelectedItem as FileItem); }

        /// <summary>
        /// Example: at width 1000 the fixed columns take 40+130+84+92+26 = 372, leaving 628, so
        /// name gets 326 and note 301. At width 700 (narrow) fixed is 260 and rest 440, giving 228
        /// and 211. At width 500 rest is 240, under 420, so name takes all 240 and the note column
        /// is hidden.
        /// </summary>
        private void Files_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Fixed-width columns shrink on a narrow list; name and note share what is left.
            var c = Cols.Columns;
            bool narrow = Files.ActualWidth < 760;
            double fixedStuff = 40 + (narrow ? 110 : 130) + 84 + (narrow ? 0 : 92) + 26;
            double rest = Math.Max(160, Files.ActualWidth - fixedStuff);
            // Setting column 4 to 0 hides it on a narrow list; its 92 is also left out of
            // fixedStuff above.
            c[0].Width = 40; c[2].Width = narrow ? 110 : 130; c[3].Width = 84; c[4].Width = narrow ? 0 : 92;
            if (rest < 420) { c[1].Width = Math.Floor(rest); c[5].Width = 0; }
            else { c[1].Width = Math.Floor(rest * .52); c[5].Width = Math.Floor(rest * .48); }
        }

        private void ShowDetail(FileItem f)
        {
            // A null file, whether from no selection or a message with a button, swaps the detail
            // pane for its placeholder.
            if (f == null) { Detail.Visibility = Visibility.Collapsed; NoDetail.Visibility = Visibility.Visible; return; }
            Detail.Visibility = Visibility.Visible; NoDetail.Visibility = Visibility.Collapsed;
            var o = f.Origin;

            DName.Text = f.Name;
            // A file with the internet mark but no recorded site shows "The web"; one with neither
            // shows "Unknown".
            DSite.Text = o.Site ?? (o.HasMark ? "The web" : "Unknown");
            // For a known origin, the host appears only when it differs from the site, for example
            // host downloads.example.com under site example.com; otherwise the note is empty and
            // hidden.
            DSiteNote.Text = o.Known
                ? (o.Host != null && !string.Equals(o.Host, o.Site, StringComparison.OrdinalIgnoreCase) ? o.Host : "")
                : (o.HasMark ? "Windows knows it came from the internet, but the browser didn't record the site." : "No download record. It was saved by a program, copied here, or its record was removed.");
            DSiteNote.Visibility = string.IsNullOrEmpty(DSiteNote.Text) ? Visibility.Collapsed : Visibility.Visible;

            Set(DPageLabel, DPage, o.PageUrl);
            Set(DFileLabel, DFile, o.FileUrl);

            // Both dates use the current culture's month names. The "ago" text is measured against
            // Options.Now rather than the clock.
            DAdded.Text = f.Added.ToString("MMMM d, yyyy, h:mm tt") + "\n" + Format.Ago(f.Added, Options.Now);
            DOpened.Text = f.LastOpened.HasValue
                ? f.LastOpened.Value.ToString("MMMM d, yyyy") + " (" + Format.Ago(f.LastOpened.Value, Options.Now) + ")"
                : "No sign you've opened it";
            DSize.Text = Format.Size(f.Size);
            DZone.Text = o.ZoneName;

            // One row per pile the file falls in, each giving the pile's title and the reason
            // recorded for it.
            var why = f.Hits.Select(h => new KeyValuePair<string, string>(Pile.Get(h.Pile).Title, h.Reason)).ToList();
            DWhy.ItemsSource = why;
            DWhyBox.Visibility = why.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The buttons show if either address exists. The label mirrors OpenPage_Click, which
            // prefers the page address over the file address.
            bool canOpen = (o.PageUrl ?? o.FileUrl) != null;
            OpenPageBtn.Visibility = CopyPageBtn.Visibility = canOpen ? Visibility.Visible : Visibility.Collapsed;
            OpenPageBtn.Content = o.PageUrl != null ? "Open the page" : "Open the address";
        }

        /// <summary>
        /// Label and box are hidden together for a null or empty address, and a null address is
        /// written as "" into the box.
        /// </summary>
        private static void Set(TextBlock label, TextBox box, string text)
        {
            var v = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            label.Visibility = box.Visibility = v;
            box.Text = text ?? "";
        }

        // ------------------------------------------------------------------ what to do with it

        private FileItem Selected { get { return Files.SelectedItem as FileItem; } }

        private void ShowInFolder_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens if the file has moved or been deleted since the scan. The path is
            // quoted so names with spaces reach Explorer whole.
            var f = Selected; if (f == null || !File.Exists(f.Path)) return;
            Process.Start("explorer.exe", "/select,\"" + f.Path + "\"");
        }

        private void OpenPage_Click(object sender, RoutedEventArgs e)
        {
            // Only absolute http or https addresses are passed to the shell; any other scheme is
            // ignored, and launch failures are swallowed.
            var url = Selected?.Origin.PageUrl ?? Selected?.Origin.FileUrl;
            if (url != null && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            { try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch { } }
        }

        private void CopyPage_Click(object sender, RoutedEventArgs e)
        {
            var url = Selected?.Origin.PageUrl ?? Selected?.Origin.FileUrl;
            if (url == null) return;
            // Clipboard.SetText can throw when the clipboard is busy. The error is swallowed and
            // the status is left unchanged.
            try { Clipboard.SetText(url); Status.Text = "Address copied."; } catch { }
        }

        private void Files_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space checks every selected row if any of them is unchecked, and unchecks them all
            // only when all were checked. With two of three checked, all three become checked.
            if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None)
            {
                var sel = Files.SelectedItems.Cast<FileItem>().ToList();
                if (sel.Count == 0) return;
                bool all = !sel.All(f => f.IsChecked);
                foreach (var f in sel) f.IsChecked = all;
                e.Handled = true;
                return;
            }
            // Delete takes the same path as the Clear button, so the confirmation dialog still
            // appears.
            if (e.Key == Key.Delete) { Clear_Click(null, null); e.Handled = true; return; }
            if (e.Key == Key.Return) { ShowInFolder_Click(null, null); e.Handled = true; }
        }

        private void CheckAll_Click(object sender, RoutedEventArgs e)
        {
            // Acts only on the rows shown in this view, using the same all-or-none rule as Space.
            var shown = Files.ItemsSource as List<FileItem> ?? new List<FileItem>();
            bool on = !shown.All(f => f.IsChecked);
            foreach (var f in shown) f.IsChecked = on;
        }

        private void Uncheck_Click(object sender, RoutedEventArgs e)
        {
            // Unchecks across the whole scan, including files checked while other entries were
            // shown.
            if (result == null) return;
            foreach (var f in result.Files) f.IsChecked = false;
        }

        /// <summary>
        /// Spans the whole result, not the visible list, so counts and moves include files checked
        /// under other entries.
        /// </summary>
        private List<FileItem> Checked { get { return result?.Files.Where(f => f.IsChecked).ToList() ?? new List<FileItem>(); } }

        private void UpdateChecked()
        {
            var c = Checked; var shown = Files.ItemsSource as List<FileItem> ?? new List<FileItem>();
            CheckAllBtn.Content = shown.Count > 0 && shown.All(f => f.IsChecked) ? "Uncheck all in this list" : "Check all in this list";

            if (c.Count == 0)
            {
                CheckedText.Text = "Nothing checked";
                UncheckBtn.Visibility = Visibility.Collapsed;
                ClearText.Text = "Clear checked…";
            }
            else
            {
                CheckedText.Text = Format.Count(c.Count, "file") + " checked · " + Format.Size(c.Sum(f => f.Size));
                UncheckBtn.Visibility = Visibility.Visible;
                ClearText.Text = "Clear " + Format.Count(c.Count, "file") + "…";
            }
            // Both actions are disabled during a scan. By-site also needs at least one checked
            // file with a known website.
            ClearBtn.IsEnabled = c.Count > 0 && !scanning;
            BySiteBtn.IsEnabled = c.Any(f => f.Origin.Known) && !scanning;
        }

        private void Clear_Click(object sender, RoutedEventArgs e) { Act(MoveKind.Clear); }
        private void BySite_Click(object sender, RoutedEventArgs e) { Act(MoveKind.BySite); }

        /// <summary>
        /// Runs in this order: recheck the folder, plan, confirm, execute, uncheck what moved,
        /// report, refresh Undo, then rescan.
        /// </summary>
        private void Act(MoveKind kind)
        {
            var c = Checked;
            if (c.Count == 0 || Folder == null || scanning) return;

            // The folder is checked again at the moment of acting, not only when it was loaded.
            var blocked = SafeFolder.Check(Folder);
            if (blocked != null) { MessageBox.Show(this, blocked, "Wherefrom"); return; }

            // Besides the moves it returns, Plan hands back skip, which the confirmation dialog
            // receives with the plan.
            var plan = Mover.Plan(Folder, c, kind, out var skip);
            if (plan.Count == 0)
            {
                Status.Text = "None of the checked files has a website on record, so there's nothing to file.";
                return;
            }

            var w = new ConfirmWindow(Folder, kind, plan, skip, c) { Owner = this };
            // Any result other than true, such as Cancel or closing the dialog, returns before
            // anything is moved.
            if (w.ShowDialog() != true) return;

            var title = kind == MoveKind.Clear ? "Cleared " + Format.Count(plan.Count, "file")
                                               : "Filed " + Format.Count(plan.Count, "file") + " by website";
            Batch b;
            // A LogException stops everything here, before any unchecking, status text or rescan.
            try { b = Mover.Execute(Folder, title, plan); }
            catch (LogException x) { MessageBox.Show(this, x.Message, "Wherefrom"); return; }

            // Only files that actually moved are unchecked, matched by their source path. Files
            // that failed stay checked so they can be tried again.
            var moved = new HashSet<string>(b.Moves.Select(m => m.From), StringComparer.OrdinalIgnoreCase);
            foreach (var f in c) if (moved.Contains(f.Path)) f.IsChecked = false;

            var said = kind == MoveKind.Clear
                ? "Moved " + Format.Count(b.Moves.Count, "file") + " into “Cleared by Wherefrom”."
                : "Filed " + Format.Count(b.Moves.Count, "file") + " into folders by website.";
            // At most three failure texts are listed, with "…" after them when there are more;
            // five failures show three and then "…".
            if (b.Failed.Count > 0)
                said += " " + Format.Count(b.Failed.Count, "file") + " couldn't be moved: "
                        + string.Join("; ", b.Failed.Take(3)) + (b.Failed.Count > 3 ? "…" : "");
            // The Ctrl+Z hint only appears when at least one file moved.
            Status.Text = said + (b.Moves.Count > 0 ? " Ctrl+Z puts them back." : "");
            if (b.LogProblem != null) MessageBox.Show(this, said + "\n\n" + b.LogProblem, "Wherefrom");

            // Undo is refreshed before the rescan so it already points at the new batch. The
            // rescan returns to the same left-hand entry.
            RefreshUndo();
            Scan(current?.Key);
        }

        private void RefreshUndo()
        {
            // Takes the last batch in History's order that is not undone, moved something, and
            // belongs to this folder, ignoring case. It is stored in the button's Tag for
            // Undo_Click.
            var last = Mover.History().LastOrDefault(b => !b.Undone && b.Moves.Count > 0
                       && Folder != null && string.Equals(b.Folder, Folder, StringComparison.OrdinalIgnoreCase));
            UndoBtn.IsEnabled = last != null;
            UndoText.Text = last == null ? "Undo" : "Undo: " + last.Title.ToLowerInvariant();
            UndoBtn.Tag = last;
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (UndoBtn.Tag is Batch b) UndoBatch(b);
        }

        public void UndoBatch(Batch b)
        {
            var r = Mover.Undo(b);
            var said = "Put back " + Format.Count(r.Moves.Count, "file") + ".";
            if (r.Failed.Count > 0) said += " " + Format.Count(r.Failed.Count, "file") + " couldn't go back: "
                                            + string.Join("; ", r.Failed.Take(3)) + (r.Failed.Count > 3 ? "…" : "");
            Status.Text = said;
            if (r.LogProblem != null) MessageBox.Show(this, said + "\n\n" + r.LogProblem, "Wherefrom");
            RefreshUndo();
            // A batch from another folder only updates the status and the Undo button; the list is
            // rescanned only when the batch belongs to the folder on show.
            if (string.Equals(b.Folder, Folder, StringComparison.OrdinalIgnoreCase)) Scan(current?.Key);
        }

        private void History_Click(object sender, RoutedEventArgs e)
        {
            new HistoryWindow(this) { Owner = this }.ShowDialog();
            // Refreshed after the dialog closes, so Undo reflects any batch undone from the
            // history list.
            RefreshUndo();
        }

        private void OpenCleared_Click(object sender, RoutedEventArgs e)
        {
            var d = Path.Combine(Folder, Scanner.ClearedFolder);
            if (Directory.Exists(d)) Process.Start("explorer.exe", "\"" + d + "\"");
        }

        private void Rescan_Click(object sender, RoutedEventArgs e)
        {
            // F5 and the Rescan button do nothing with no folder or with a folder the check
            // refuses.
            if (Folder != null && SafeFolder.Check(Folder) == null) Scan(current?.Key);
        }

        private void ChangeFolder_Click(object sender, RoutedEventArgs e)
        {
            string f;
            // The window handle is passed as the picker's owner, and the current folder as its
            // starting point. A null result means the user cancelled.
            try { f = Native.PickFolder(new System.Windows.Interop.WindowInteropHelper(this).Handle, Folder, "Choose a folder for Wherefrom to look through"); }
            catch (Exception x) { MessageBox.Show(this, "Couldn't open the folder picker: " + x.Message, "Wherefrom"); return; }
            if (f == null) return;

            // Old items are unchecked and result and current dropped, so nothing checked in the
            // old folder is carried into the new scan.
            foreach (var x in result?.Files ?? new List<FileItem>()) x.IsChecked = false;
            result = null; current = null;
            Load(f);
            // Runs after Load sets Folder, so Undo is looked up for the new folder while its scan
            // is still running.
            RefreshUndo();
        }

        // ------------------------------------------------------------------ taking a screenshot

        public List<FileItem> CheckedForShot() { return Checked; }

        /// <summary>
        /// Marks files by name across the whole scan, then selects the first non-header entry whose
        /// title starts with sideTitle. Selecting it fills Files through SelectionChanged, so the
        /// file lookup below searches the newly shown list.
        /// </summary>
        public void SelectForShot(string sideTitle, string fileName, IEnumerable<string> check, string folderLabel = null)
        {
            // Only the displayed label changes; Folder itself stays as it was.
            if (folderLabel != null) FolderText.Text = folderLabel;
            if (result == null) return;
            foreach (var n in check ?? Enumerable.Empty<string>())
                foreach (var f in result.Files.Where(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase))) f.IsChecked = true;

            var side = (List<SideEntry>)SideList.ItemsSource;
            var pick = sideTitle == null ? null : side.FirstOrDefault(i => !i.IsHeader && i.Title.StartsWith(sideTitle, StringComparison.OrdinalIgnoreCase));
            if (pick != null) SideList.SelectedItem = pick;
            if (fileName != null)
            {
                var f = ((List<FileItem>)Files.ItemsSource)?.FirstOrDefault(x => x.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase));
                if (f != null) { Files.SelectedItem = f; ShowDetail(f); }
            }
            UpdateChecked();
        }
    }
}
