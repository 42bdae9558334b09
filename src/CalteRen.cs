using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalteRen
{
    // The installer window: a wizard of five pages, laid out in setup.xaml.
    internal sealed class SetupWindow
    {
        readonly FrameworkElement[] pages = new FrameworkElement[5];
        public readonly Window Window;
        readonly Button next, back;
        readonly TextBlock status;
        readonly TextBlock copyLine, copyFile, spaceText, otherText;
        readonly TextBlock doneText;
        readonly TextBox folderBox;
        readonly ToggleButton acceptChip, nukeChip;
        readonly ProgressBar bar;
        readonly string nukeWarning = Installer.NukeWarning();
        /// <summary>
        /// Written once by the background check and read on the UI thread; volatile makes the UI
        /// thread see the finished string.
        /// </summary>
        volatile string gpuWarning;  // found on a checking thread, shown on the first page that can
        readonly string pythonWarning = Installer.PythonWarning();
        int current;
        Unpack copy;
        DispatcherTimer timer;
        string target;
        string recoveredNote;

        T Find<T>(string name) where T : class
        {
            return Window.FindName(name) as T;
        }

        public SetupWindow()
        {
            Window = (Window)Program.LoadXaml("setup.xaml");
            for (int i = 0; i < 5; i++) pages[i] = Find<FrameworkElement>("Page" + i);
            next = Find<Button>("NextButton");
            back = Find<Button>("BackButton");
            status = Find<TextBlock>("Status");
            copyLine = Find<TextBlock>("CopyLine");
            copyFile = Find<TextBlock>("CopyFile");
            spaceText = Find<TextBlock>("SpaceText");
            otherText = Find<TextBlock>("OtherText");
            doneText = Find<TextBlock>("DoneText");
            folderBox = Find<TextBox>("FolderBox");
            acceptChip = Find<ToggleButton>("AcceptChip");
            nukeChip = Find<ToggleButton>("NukeChip");
            bar = Find<ProgressBar>("Bar");

            Find<Image>("Mark").Source = Program.Picture("mark.png");
            Find<Image>("Logo").Source = Program.Picture("logo.png");
            Window.Icon = Program.Picture("icon.png");
            Find<TextBlock>("VersionText").Text = Installer.Version();
            string title = Installer.Title();
            Window.Title = title + " Setup";
            Find<TextBlock>("WelcomeTitle").Text = "Welcome to " + title;
            Find<TextBlock>("DoneTitle").Text = title + " is installed";
            if (Installer.Package.Title.Length > 0)
                Find<TextBlock>("WelcomeBody").Text = "One pack of LANDALIO Tools, Nuke plugins. It installs into the LANDALIO Tools folder and appears in Nuke under Nodes > LANDALIO. Other LANDALIO packs install into the same folder, side by side, and share one LANDALIO menu.";
            string eulaFile = Path.Combine(Program.ExeDir, "EULA.txt");
            Find<TextBox>("EulaBox").Text = File.Exists(eulaFile) ? File.ReadAllText(eulaFile) : "EULA.txt is missing beside the installer.";
            folderBox.Text = Installer.Existing() ?? @"C:\LANDALIO Tools";

            WrapPanel folders = Find<WrapPanel>("Folders");
            foreach (string name in Installer.Folders())
            {
                Border tag = new Border { Style = (Style)Window.FindResource("Tag") };
                tag.Child = new TextBlock { Text = name, Foreground = (Brush)Window.FindResource("Text") };
                folders.Children.Add(tag);
            }

            Find<TextBlock>("Needs").Text = string.Format(
                "Windows 10 or 11; Nuke, NukeX, Nuke Studio or Nuke Indie {0} to {1} (not Nuke Non-commercial, which allows no plug-ins); for the AI and simulation tools, an NVIDIA RTX 20, 30, 40 or 50 series card (or RTX professional) with driver {2} or newer; and {3:N0} GB of disk space.",
                12, 16, 580, Math.Ceiling(Installer.Package.Installed / 1e9));

            // The chip only drives the button while the licence page is showing; on other pages
            // Show decides the button state.
            acceptChip.Checked += delegate { if (current == 1) next.IsEnabled = true; };
            acceptChip.Unchecked += delegate { if (current == 1) next.IsEnabled = false; };
            folderBox.TextChanged += delegate { if (current == 2) CheckFolder(); };
            Find<Button>("BrowseButton").Click += delegate { Browse(); };
            // Going back is only offered between the first three pages; once copying has started
            // there is no way back.
            back.Click += delegate { if (current == 1 || current == 2) Show(current - 1); };
            next.Click += delegate { Next(); };
            Find<Button>("MinButton").Click += delegate { Window.WindowState = WindowState.Minimized; };
            Find<Button>("CloseButton").Click += delegate { Close(); };
            Find<FrameworkElement>("TitleBar").MouseLeftButtonDown += delegate { Window.DragMove(); };
            Window.Closing += delegate(object s, CancelEventArgs e)
            {
                // Closing mid-copy only asks the copy to stop and keeps the window open; Tick then
                // moves to the folder page and a second close ends the program.
                if (copy != null && copy.State == "working") { copy.Cancel = true; e.Cancel = true; }
            };

            // The GPU check may be slow, so it runs off the UI thread; as a background thread it
            // never keeps the process alive after the window closes.
            new Thread(delegate()
            {
                gpuWarning = Installer.GpuWarning();
                if (gpuWarning != null)
                    Window.Dispatcher.BeginInvoke((Action)(delegate { if (current == 2) CheckFolder(); }));
            }) { IsBackground = true }.Start();

            Show(0);
        }

        // Shows one page with a button already pressed: for a screenshot of a
        // page further along than anyone would click through to get to.
        public void Pose(int page)
        {
            Show(page);
            if (page == 1) { acceptChip.IsChecked = true; next.IsEnabled = true; }
            if (page == 3)
            {
                // The bar counts to 1000, so 420 is 42%; with 5 GB installed the line reads 2.1 of
                // 5.0 GB.
                bar.Value = 420;
                double b = Installer.Package.Installed;
                copyLine.Text = string.Format("{0:N1} of {1:N1} GB  (42%)", b * 0.42 / 1e9, b / 1e9);
                copyFile.Text = @"ofx\LANDALIOAiMatte.ofx.bundle\Contents\Win64\python\Lib\site-packages\torch\lib\torch_cuda.dll";
            }
            if (page == 4) doneText.Text = @"Installed in C:\LANDALIO Tools. Start Nuke (close it first if it is open): the tools are under Nodes > LANDALIO.";
        }

        void Show(int n)
        {
            current = n;
            for (int i = 0; i < pages.Length; i++) pages[i].Visibility = i == n ? Visibility.Visible : Visibility.Collapsed;
            back.Visibility = (n == 1 || n == 2) ? Visibility.Visible : Visibility.Collapsed;
            // Every page starts with the button enabled; only the licence page turns it off until
            // the chip is ticked.
            next.IsEnabled = true;
            status.Text = "";
            switch (n)
            {
                case 0: next.Content = "Next"; break;
                case 1: next.Content = "Next"; next.IsEnabled = acceptChip.IsChecked == true; break;
                case 2: next.Content = "Install"; CheckFolder(); break;
                case 3: next.Content = "Cancel"; break;
                case 4: next.Content = "Finish"; break;
            }
        }

        static double FreeBytes(string folder)
        {
            // -1 on any failure, such as an unknown drive, so the space check below always fails
            // instead of passing.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).AvailableFreeSpace; }
            catch { return -1; }
        }

        bool CheckFolder()
        {
            string folder = folderBox.Text.Trim();
            // A character that no Windows path holds, or a colon past the drive, would make the
            // path calls below throw while the user types.
            if (folder.Length == 0 || folder.IndexOfAny(Path.GetInvalidFileNameChars().Except(@"\/:").ToArray()) >= 0 || folder.LastIndexOf(':') > 1 || !Path.IsPathRooted(folder))
            {
                spaceText.Text = "Type or browse to a full folder path.";
                spaceText.Foreground = (Brush)Window.FindResource("Bad");
                otherText.Visibility = Visibility.Collapsed;
                return false;
            }
            double free = FreeBytes(folder);
            double needed = Unpack.Needs(Installer.Package, folder);
            // A 2% margin over the need: 10 GB needed requires at least 10.2 GB free.
            bool ok = free >= needed * 1.02;
            spaceText.Text = string.Format("{0:N1} GB free there, {1:N1} GB needed.", free / 1e9, needed / 1e9);
            string tooLong = Installer.TooLong(folder);
            // A path that is too long overrides the space message and blocks the install even with
            // enough room.
            if (tooLong != null) { ok = false; spaceText.Text = tooLong; }
            spaceText.Foreground = (Brush)Window.FindResource(ok ? "Good" : "Bad");
            List<string> problems = new List<string>();
            if (nukeWarning != null) problems.Add(nukeWarning);
            // Read the volatile field once so the test and the use see the same value.
            string gpu = gpuWarning;
            if (gpu != null) problems.Add(gpu);
            if (pythonWarning != null) problems.Add(pythonWarning);
            List<string> other = Installer.OtherLandalio(folder);
            if (other.Count > 0)
                problems.Add("Another copy of LANDALIO plugins is already given to Nuke here:\n  " + string.Join("\n  ", other.ToArray()) + "\nTwo copies of the same plugin confuse Nuke. Untick the option above, or remove the other copy first.");
            otherText.Text = string.Join("\n\n", problems.ToArray());
            otherText.Visibility = problems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            return ok;
        }

        void Browse()
        {
            using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Install LANDALIO Tools in";
                dlg.SelectedPath = folderBox.Text;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    folderBox.Text = Path.Combine(dlg.SelectedPath, "LANDALIO Tools");
            }
        }

        void Next()
        {
            switch (current)
            {
                case 0: Show(1); break;
                case 1: Show(2); break;
                case 2:
                    // CheckFolder runs again here because space and paths can change while the
                    // page is open.
                    if (CheckFolder()) StartCopy();
                    else status.Text = "Choose a folder with enough room first.";
                    break;
                case 3:
                    // The Next button reads Cancel on the copying page; the copy thread sees the
                    // flag and Tick reports the outcome.
                    if (copy != null) copy.Cancel = true;
                    status.Text = "Stopping...";
                    break;
                case 4: Window.Close(); break;
            }
        }

        void Close()
        {
            // While copying, the close button cancels instead of closing, as Closing would refuse
            // anyway.
            if (copy != null && copy.State == "working") copy.Cancel = true;
            else Window.Close();
        }

        void StartCopy()
        {
            target = folderBox.Text.Trim();
            try
            {
                // Writing and deleting a small file shows before copying starts whether this
                // account may write there, giving a clear message rather than a failure part way
                // through.
                Directory.CreateDirectory(target);
                string probe = Path.Combine(target, ".landalio-write-test");
                File.WriteAllText(probe, "x");
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                status.Text = "Windows does not let this account write there (" + ex.Message + "). Choose another folder.";
                return;
            }
            string recovered;
            // BeforeInstall runs before the copying page appears, so any error leaves you on the
            // folder page with its message.
            try { recovered = Updater.BeforeInstall(target); }
            catch (Exception ex) { status.Text = ex.Message; return; }
            recoveredNote = recovered != null ? "Before installing: " + recovered + "." : null;

            Show(3);
            copyLine.Text = "Reading the package...";
            copy = new Unpack(Installer.Package, target);
            new Thread(copy.Run) { IsBackground = true }.Start();
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += delegate { Tick(); };
            timer.Start();
        }

        void Tick()
        {
            // Done is a 64-bit count updated by the copy thread; Interlocked.Read gives a whole
            // value even in a 32-bit process.
            double got = Interlocked.Read(ref copy.Done);
            double total = copy.Total;
            // A zero total counts as finished, which avoids dividing by zero.
            double ratio = copy.Total > 0 ? got / total : 1;
            // The ratio can pass 1, so the bar is clamped at its 1000 maximum.
            bar.Value = Math.Min(1000, 1000 * ratio);
            copyLine.Text = string.Format("{0:N1} of {1:N1} GB  ({2:P0})", got / 1e9, total / 1e9, ratio);
            copyFile.Text = copy.Current;
            if (copy.State == "working") return;
            timer.Stop();
            if (copy.State == "done")
            {
                try
                {
                    bool setNuke = nukeChip.IsChecked == true;
                    // Unlock runs whether or not Complete throws; the cancelled and failed
                    // branches unlock too, so every end of a copy unlocks once.
                    try { Installer.Complete(target, setNuke); }
                    finally { Updater.Unlock(); }
                    doneText.Text = setNuke
                        ? "Installed in " + target + ". Start Nuke (close it first if it is open): the tools are under Nodes > LANDALIO."
                        : "Installed in " + target + ". Nuke was not told about it: add " + target + @"\nuke to NUKE_PATH and " + target + @"\ofx to OFX_PLUGIN_PATH.";
                    if (nukeWarning != null) doneText.Text += "\n\n" + nukeWarning;
                    string gpu = gpuWarning;
                    if (gpu != null) doneText.Text += "\n\n" + gpu;
                    if (pythonWarning != null) doneText.Text += "\n\n" + pythonWarning;
                    if (recoveredNote != null) doneText.Text += "\n\n" + recoveredNote;
                    Show(4);
                }
                catch (Exception ex) { Show(2); status.Text = "The files are installed, but Nuke could not be set up: " + ex.Message; }
            }
            else if (copy.State == "cancelled")
            {
                Updater.Unlock();
                Show(2);
                status.Text = "Cancelled. What was installed is still in " + target + ": installing again replaces it.";
            }
            else
            {
                Updater.Unlock();
                Show(2);
                status.Text = "Installing failed: " + copy.Error;
            }
            // A finished copy is kept so the page stays as it is; after a cancel or failure it is
            // dropped, so Closing no longer treats a copy as running and Install can start a new
            // one.
            copy = copy.State == "done" ? copy : null;
        }
    }

    // Takes LANDALIO Tools off: this folder and what Nuke was told about it.
    internal static class Remover
    {
        static void RemoveFromPath(string name, string value)
        {
            string whole = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
            if (string.IsNullOrEmpty(whole)) return;
            // Entries are compared without trailing backslashes and ignoring case, so C:\X\nuke
            // and c:\x\nuke\ both match; empty entries are dropped as well.
            List<string> keep = whole.Split(';').Where(p => p.Length > 0 && !string.Equals(p.TrimEnd('\\'), value.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)).ToList();
            // When nothing is left the variable is deleted rather than set to an empty string.
            Environment.SetEnvironmentVariable(name, keep.Count > 0 ? string.Join(";", keep) : null, EnvironmentVariableTarget.User);
        }

        static void Uninstall(string target)
        {
            RemoveFromPath("NUKE_PATH", Path.Combine(target, "nuke"));
            RemoveFromPath("OFX_PLUGIN_PATH", Path.Combine(target, "ofx"));
            // The uninstaller runs from inside the folder it deletes, so cmd waits about two
            // seconds (three pings) for this process to exit before rmdir; the \\?\ prefix allows
            // long paths, and starting in the temp folder keeps cmd from holding the target open.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"\\\\?\\" + target.TrimEnd('\\') + "\"") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetTempPath() });
        }

        public static int Run(Args args)
        {
            // The uninstaller removes the folder it sits in, and refuses unless LANDALIO
            // Tools.json is beside it.
            string target = Program.ExeDir;
            if (!File.Exists(Path.Combine(target, "LANDALIO Tools.json")))
                throw new InvalidOperationException("This is not an LANDALIO Tools folder (no LANDALIO Tools.json here): " + target);
            if (args.Has("quiet"))
            {
                Uninstall(target);
                Program.Report(args, "OK: removed " + target);
                return 0;
            }
            Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            Window window = (Window)Program.LoadXaml("uninstall.xaml");
            window.Icon = Program.Picture("icon.png");
            List<string> packs = Installer.PacksIn(Path.Combine(target, "LANDALIO Tools.json"));
            ((TextBlock)window.FindName("Body")).Text = "This deletes " + target + (packs.Count > 1 ? " (" + string.Join(", ", packs.ToArray()) + ")" : "") + " and takes it out of Nuke. Close Nuke first.\n\nYour licence and trial are kept, so installing again later carries on where you were.";
            ((Button)window.FindName("KeepButton")).Click += delegate { window.Close(); };
            ((Button)window.FindName("RemoveButton")).Click += delegate { Uninstall(target); window.Close(); };
            window.MouseLeftButtonDown += delegate { window.DragMove(); };
            // A snapshot renders the window and returns without running the application.
            if (args.Has("snapshot")) { Program.Snapshot(window, args.Get("snapshot")); return 0; }
            app.Run(window);
            return 0;
        }
    }
}
