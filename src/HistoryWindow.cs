using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Wherefrom.Core;

namespace Wherefrom
{
    /// <summary>
    /// Every batch that moved something, newest first. Undo here goes through the main window, so
    /// its status line and list follow.
    /// </summary>
    public class HistoryWindow : Window
    {
        private readonly MainWindow main;
        private readonly StackPanel list = new StackPanel();

        public HistoryWindow(MainWindow main)
        {
            this.main = main;
            Title = "History";
            Width = 620; Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var close = new Button { Content = "Close", IsCancel = true, Padding = new Thickness(14, 4, 14, 4),
                                     HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            close.Click += (s, e) => Close();
            DockPanel.SetDock(close, Dock.Bottom);
            var dock = new DockPanel { Margin = new Thickness(16) };
            dock.Children.Add(close);
            dock.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = dock;
            Fill();
        }

        private void Fill()
        {
            list.Children.Clear();
            var history = Mover.History();
            if (history.Count == 0) { list.Children.Add(Ui.Text("Nothing has been moved yet.")); return; }

            foreach (var b in Enumerable.Reverse(history))
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
                if (!b.Undone && b.Moves.Count > 0)
                {
                    var undo = new Button { Content = "Undo", Padding = new Thickness(12, 3, 12, 3), VerticalAlignment = VerticalAlignment.Top };
                    undo.Click += (s, e) => { main.UndoBatch(b); Fill(); };
                    DockPanel.SetDock(undo, Dock.Right);
                    row.Children.Add(undo);
                }
                var text = new StackPanel();
                text.Children.Add(Ui.Text(b.Title, bold: true));
                text.Children.Add(Ui.Text(b.When.ToString("MMMM d, yyyy, h:mm tt") + " · "
                    + (b.Undone ? "undone" : Format.Count(b.Moves.Count, "file") + " to put back"), brush: "Muted"));
                text.Children.Add(Ui.Text(b.Folder, brush: "Muted"));
                row.Children.Add(text);
                list.Children.Add(row);
            }
        }
    }
}
