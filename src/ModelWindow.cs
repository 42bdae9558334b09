using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalteRen
{
    // The frame of the model windows, laid out in model.xaml: a page host, a status line, Back and
    // Next, and a progress bar for the work that runs behind a page.
    internal class ModelWindow
    {
        public readonly Window Window;
        public readonly Button Next, Back;
        public readonly TextBlock Status;
        public readonly Catalog Catalog;
        public readonly Args Args;
        public readonly Updater.Job Job = new Updater.Job();
        public readonly Dictionary<string, CheckBox> Checks = new Dictionary<string, CheckBox>();
        public bool Working, Finished;
        public int Result = 2;   // the quiet mode's exit codes; closing before the work is done counts as cancelled
        readonly ContentControl host;
        readonly ProgressBar bar;

        public ModelWindow(string target, Catalog catalog, Args args, bool setup)
        {
            Window = (Window)Program.LoadXaml("model.xaml");
            Window.Icon = Program.Picture("icon.png");
            Catalog = catalog; Args = args;
            host = (ContentControl)Window.FindName("Host");
            bar = (ProgressBar)Window.FindName("Bar");
            Status = (TextBlock)Window.FindName("Status");
            Next = (Button)Window.FindName("NextButton");
            Back = (Button)Window.FindName("BackButton");
        }

        public StackPanel Page(string title, string text)
        {
            StackPanel p = new StackPanel();
            p.Children.Add(Text(title, "Title"));
            if (text.Length > 0) p.Children.Add(Text(text, "Body"));
            host.Content = p; Status.Text = "";
            return p;
        }

        public TextBlock Text(string text, string style) { return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Style = (Style)Window.FindResource(style) }; }

        public Button Button(string text, Action click)
        {
            Button b = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 8, 0, 0) };
            b.Click += delegate { click(); };
            return b;
        }

        // A box a unit, with its download size; the units already installed start ticked.
        public void ModelChoices(Panel panel, ICollection<string> installed)
        {
            Checks.Clear();
            foreach (Catalog.Unit unit in Catalog.ByKey.Values)
            {
                CheckBox box = new CheckBox { Content = unit.Title + " - " + Updater.Size(unit.Files.Sum(f => f.Size)), IsChecked = installed != null && installed.Contains(unit.Key), Foreground = (Brush)Window.FindResource("Text"), Margin = new Thickness(0, 6, 0, 6) };
                panel.Children.Add(box); Checks[unit.Key] = box;
            }
        }

        // Runs work off the UI thread with Next as its Cancel (the caller raises Job.Cancel), and
        // shows Job every 200 ms; after a cancel or failure the page can be left or tried again.
        public void RunWork(Action work, Action done)
        {
            object label = Next.Content; Visibility back = Back.Visibility;
            Working = true; Job.Cancel = false; Next.Content = "Cancel"; Back.Visibility = Visibility.Collapsed; bar.Visibility = Visibility.Visible;
            Exception failed = null;
            Thread thread = new Thread(delegate() { try { work(); } catch (Exception e) { failed = e; } }) { IsBackground = true };
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += delegate
            {
                long got = Job.Done, total = Job.Total;
                bar.Value = total > 0 ? Math.Min(1000, 1000.0 * got / total) : 0;
                Status.Text = Job.Current + "  " + Updater.Size(got) + " of " + Updater.Size(total);
                if (thread.IsAlive) return;
                timer.Stop(); Working = false; bar.Visibility = Visibility.Collapsed;
                if (failed == null) { Finished = true; Result = 0; Status.Text = ""; done(); return; }
                Next.Content = label; Back.Visibility = back;
                if (failed is OperationCanceledException) { Status.Text = "Cancelled."; Result = 2; }
                else { Status.Text = failed.Message; Result = 1; }
            };
            thread.Start(); timer.Start();
        }
    }
}
