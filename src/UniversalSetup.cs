/*
 * Installs the tools either silently from command-line arguments or through an eight-page WPF
 * wizard. Both paths end in UniversalSetup.Install, which validates the target and unpacks the
 * embedded code package on a worker thread while mirroring its progress into a shared Updater.Job.
 * It then downloads any chosen model packs. The wizard gathers the folder, the Nuke setup flag, an
 * optional licence key and model and research choices across its pages, loading licence coverage
 * before the model page so that licensed packs are pre-ticked. A temporary bootstrap folder holds
 * the licence tool and is deleted when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace CalteRen
{
    static class UniversalSetup
    {
        /// <summary>
        /// Decodes the embedded catalog afresh on every read, so Install reads it once into a local
        /// and keeps using that instance.
        /// </summary>
        public static Catalog Catalog { get { return Catalog.FromLatest(Embedded.Decode(Convert.FromBase64String(J.S(Embedded.Meta, "catalog")))); } }
        /// <summary>
        /// Returns 0 on success and reports other outcomes as exceptions, with cancellation as
        /// OperationCanceledException. Models are installed only after the code, so a model failure
        /// still leaves a working code install.
        /// </summary>
        public static int Install(string target, string[] models, bool nuke, Args args, Updater.Job job)
        {
            // Relative paths are rejected: "Tools" fails while "D:\Tools" passes.
            if (string.IsNullOrEmpty(target) || !Path.IsPathRooted(target)) throw new ArgumentException("A full --target folder is required.");
            var catalog = Catalog; Updater.ModelClosure(catalog, models);
            // Refuses to downgrade, but only checks when a LANDALIO Tools.json marker already
            // exists in the target.
            if (File.Exists(Path.Combine(target, "LANDALIO Tools.json")) && Updater.Newer(Updater.Installed(target), catalog.Version))
                throw new IOException("A newer release is already installed. Use that release's installer.");
            var pack = Installer.Package;
            var tooLong = Installer.TooLong(target); if (tooLong != null) throw new IOException(tooLong);
            // Requires twice the unpacked size to be free, so a package needing 2 GB requires 4
            // GB.
            Updater.CheckSpace(target, Unpack.Needs(pack, target) * 2);
            // BeforeInstall sits outside the try. The Unlock in the finally runs whether unpacking
            // succeeds, fails or is cancelled.
            Directory.CreateDirectory(target); Updater.BeforeInstall(target);
            try
            {
                var unpack = new Unpack(pack, target); job.Current = "Installing code"; var thread = new Thread(unpack.Run) { IsBackground = true }; thread.Start();
                // Polls every 100 ms. Each pass forwards the job's cancel flag to the unpacker and
                // copies its progress back into the job, which the caller displays.
                while (!thread.Join(100)) { unpack.Cancel = job.Cancel; job.Current = "Installing code: " + unpack.Current; job.Done = unpack.Done; job.Total = unpack.Total; }
                if (unpack.State == "cancelled") throw new OperationCanceledException();
                // Any state other than done or cancelled counts as failure and carries the
                // unpacker's error text.
                if (unpack.State != "done") throw new IOException(unpack.Error);
                Installer.Complete(target, nuke); Program.Report(args, "CODE INSTALLED: " + pack.FileCount + " files");
            }
            finally { Updater.Unlock(); }
            // A cancel requested after unpacking finished still stops the install before the model
            // downloads.
            if (job.Cancel) throw new OperationCanceledException();
            if (models.Length == 0) return 0;
            try { Updater.ModelWork(target, catalog, models, new string[0], job, args); return 0; }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { Program.Report(args, "PARTIAL: Code installed; optional models failed: " + e.Message); throw new IOException("LANDALIO Tools code is installed. Optional models could not finish: " + e.Message); }
        }
        /// <summary>
        /// Quiet mode returns 0 on success, 2 when cancelled, 3 on failure if the marker file
        /// exists in the target, and 1 on any other failure. Interactive mode returns the window's
        /// Result.
        /// </summary>
        public static int Run(Args args)
        {
            // Installer.Package is read and discarded first, so any exception from it escapes Run
            // before either mode starts. Nuke setup is on unless --no-nuke-setup is given.
            _ = Installer.Package; if (args.Has("quiet")) { try { return Install(args.Get("target"), Updater.Names(args.Get("models")), !args.Has("no-nuke-setup"), args, new Updater.Job()); } catch (OperationCanceledException) { return 2; } catch (Exception e) { Program.Report(args, "FAIL: " + e.Message); return File.Exists(Path.Combine(args.Get("target") ?? "", "LANDALIO Tools.json")) ? 3 : 1; } }
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }; var window = new UniversalWindow(args);
            // Snapshot mode renders the requested page to an image and returns without running the
            // message loop. A missing or unparsable --page gives page 0.
            if (args.Has("snapshot")) { int p; int.TryParse(args.Get("page"), out p); window.Show(p); Program.Snapshot(window.Window, args.Get("snapshot")); return 0; }
            app.Run(window.Window); return window.Result;
        }
    }
    sealed class UniversalWindow : ModelWindow
    {
        /// <summary>
        /// page is the current wizard page, from 0 to 7. folder is the install target. coverage
        /// holds the decoded licence reply and stays null until a licence query succeeds.
        /// </summary>
        int page; string folder; Dictionary<string, object> coverage;
        /// <summary>
        /// Set while the consent callback ticks a research box itself, so the Checked handler does
        /// not reopen the dialog.
        /// </summary>
        bool acceptingResearch;
        TextBlock warningText;
        bool setupNuke = true;
        string[] selected = new string[0];
        /// <summary>
        /// The GUID makes this folder unique to each window, so separate setups never share an
        /// extracted licence tool.
        /// </summary>
        readonly string bootstrap = Path.Combine(Path.GetTempPath(), "landalio-activate-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Maps each research model id to whether its licence was accepted. It survives page
        /// changes, so the boxes are restored when page 5 is rebuilt.
        /// </summary>
        readonly Dictionary<string, bool> research = new Dictionary<string, bool>();
        string researchFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        /// <summary>
        /// Holds placeholder text until the background check finishes. Page 2 reads it when built,
        /// and the check updates the label directly if the page already exists.
        /// </summary>
        string systemWarnings = "Checking Nuke and GPU requirements...";
        public UniversalWindow(Args args) : base(null, UniversalSetup.Catalog, args, true)
        {
            // The folder comes from --target, then from an existing install, then from the fixed
            // default path.
            folder = args.Get("target") ?? Installer.Existing() ?? @"C:\LANDALIO Tools"; Window.Title = "LANDALIO Tools Setup";
            Next.Click += delegate { Advance(); }; Back.Click += delegate { Show(Math.Max(0, page - 1)); };
            Window.Closed += delegate { try { if (Directory.Exists(bootstrap)) Directory.Delete(bootstrap, true); } catch { } };
            Show(0);
            new Thread(delegate()
            {
                // Runs the Nuke, GPU and Python checks off the UI thread, drops empty results and
                // joins the rest with blank lines.
                var warnings = new[] { Installer.NukeWarning(), Installer.GpuWarning(), Installer.PythonWarning() }.Where(s => !string.IsNullOrEmpty(s));
                systemWarnings = string.Join("\n\n", warnings);
                try { Window.Dispatcher.BeginInvoke(new Action(delegate { if (warningText != null) warningText.Text = systemWarnings; })); } catch { }
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Rebuilds the page from scratch on each call, so controls take their initial values from
        /// fields such as folder, setupNuke, selected and research. Back is shown only on pages 1
        /// to 5.
        /// </summary>
        public void Show(int n)
        {
            page = n; Next.IsEnabled = true; Back.Visibility = n > 0 && n < 6 ? Visibility.Visible : Visibility.Collapsed;
            Next.Content = n == 7 ? "Finish" : n == 5 ? "Install" : "Next"; StackPanel p;
            switch (n)
            {
                case 0: p = Page("Welcome to LANDALIO Tools", "All the tools. Download AI models when you need them."); p.Children.Add(new Image { Source = Program.Picture("logo.png"), Height = 66, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,15,0,24) }); p.Children.Add(Text("Tracking  /  Masking  /  Depth  /  Compositing  /  Simulations", "Body")); p.Children.Add(Text("A 7-day trial starts when you first use an LANDALIO node. A licence controls which tools remain available.", "Body")); p.Children.Add(Text("Windows 10 or 11; Nuke 12 to 16. AI tools need a compatible NVIDIA GPU and driver 580 or newer.", "Body")); break;
                // Next stays disabled until the agreement box is ticked, and unticking disables it
                // again.
                case 1: p = Page("Licence agreement", ""); var eula = new TextBox { Text = J.S(Embedded.Meta, "eula"), Style = (Style)Window.FindResource("Reader"), Height = 310, IsReadOnly = true }; var accept = new CheckBox { Content = "I accept the licence agreement", Foreground = (System.Windows.Media.Brush)Window.FindResource("Text"), Margin = new Thickness(0, 14, 0, 0) }; p.Children.Add(eula); p.Children.Add(accept); Next.IsEnabled = false; accept.Checked += delegate { Next.IsEnabled = true; }; accept.Unchecked += delegate { Next.IsEnabled = false; }; break;
                case 2: p = Page("Where to install", "Choose a writable folder. Models and engines can be added later."); var path = new TextBox { Text = folder, Style = (Style)Window.FindResource("Input") }; p.Children.Add(path); path.TextChanged += delegate { folder = path.Text.Trim(); };
                    var nuke = new CheckBox { Content = "Show LANDALIO Tools in Nuke for this Windows user", IsChecked = setupNuke, Foreground = (System.Windows.Media.Brush)Window.FindResource("Text"), Margin = new Thickness(0, 20, 0, 20) }; p.Children.Add(nuke);
                    nuke.Checked += delegate { setupNuke = true; }; nuke.Unchecked += delegate { setupNuke = false; };
                    p.Children.Add(Text("Code requires approximately " + Updater.Size(Installer.Package.Bytes) + ". Additional model space is shown on the next pages.", "Body")); warningText = Text(systemWarnings, "Body"); warningText.Foreground = (System.Windows.Media.Brush)Window.FindResource("Bad"); p.Children.Add(warningText); p.Children.Add(Button("NVIDIA driver downloads", delegate { Process.Start(new ProcessStartInfo("https://www.nvidia.com/drivers") { UseShellExecute = true }); })); break;
                // An empty key is ignored. Activation runs on a worker thread that extracts the
                // licence tool, passes the quoted key and reloads coverage, so page 4 reflects the
                // new licence. The tool's output or the error text is then shown and the button
                // re-enabled on the UI thread.
                case 3: p = Page("Your licence (optional)", "Paste the key from your purchase email, or continue with the 7-day trial. Installation does not start the trial."); var key = new TextBox { Style = (Style)Window.FindResource("Input") }; p.Children.Add(key); var result = Text("", "Body"); var activate = Button("Activate", delegate { }); activate.Click += delegate { var value = key.Text.Trim(); if (value.Length == 0) return; activate.IsEnabled = false; new Thread(delegate()
                            {
                                string answer;
                                try { Embedded.Bootstrap(bootstrap); answer = Updater.LicenseOutput(Path.Combine(bootstrap, "tools", "LANDALIOLicense.exe"), "activate " + Quote(value)) ?? "Activation failed. Check your key and connection."; LoadCoverage(); }
                                catch (Exception e) { answer = e.Message; }
                                Window.Dispatcher.BeginInvoke(new Action(delegate { activate.IsEnabled = true; result.Text = answer; }));
                            }) { IsBackground = true }.Start(); }; p.Children.Add(activate); p.Children.Add(result); Next.Content = "Continue"; break;
                case 4: p = Page("Model packs", "Optional. Leave these unticked to download on first use. Your licence decides which tools work."); ModelChoices(p, null); foreach (var entry in Checks)
                    {
                        var unit = Catalog.ByKey[entry.Key];
                        // A unit is pre-ticked if it was chosen earlier or if any of its packs
                        // reports the state "licensed" in coverage.
                        entry.Value.IsChecked = selected.Contains(entry.Key) || unit.Packs.Any(i => J.S(J.D(J.D(coverage, "packs"), Catalog.Packs[i].Code), "state") == "licensed");
                    } break;
                case 5: p = Page("Research models (optional)", "For non-commercial research only. Downloaded from the authors. Each model requires its own licence acceptance."); var target = new TextBox { Text = researchFolder, Style = (Style)Window.FindResource("Input") }; p.Children.Add(target); target.TextChanged += delegate { researchFolder = target.Text.Trim(); };
                    foreach (var entry in J.D(Embedded.Meta, "research"))
                    {
                        // The size in the label comes from the second element of the model's
                        // weights array.
                        var model = (Dictionary<string, object>)entry.Value; var id = entry.Key; var cb = new CheckBox { Content = (id == "cowtracker" ? "Research tracking models" : "Research scene models") + " - " + Updater.Size(J.L(J.A(model, "weights")[1])), Foreground = (System.Windows.Media.Brush)Window.FindResource("Text"), Margin = new Thickness(0, 10, 0, 10) }; cb.IsChecked = research.ContainsKey(id) && research[id]; p.Children.Add(cb);
                        // Ticking is undone at once and the consent dialog opened. Only acceptance
                        // records the choice and re-ticks the box with acceptingResearch set, so
                        // this handler returns early. Any untick, including that undo, records
                        // false.
                        cb.Checked += delegate { if (acceptingResearch) return; cb.IsChecked = false; ResearchConsent(model, delegate { research[id] = true; acceptingResearch = true; cb.IsChecked = true; acceptingResearch = false; }); }; cb.Unchecked += delegate { research[id] = false; };
                    } break;
                case 6: p = Page("Installing", "Installing code, then your selected models and engines."); p.Children.Add(new ProgressBar { Value = 420, Maximum = 1000 }); Next.Content = "Cancel"; break;
                default: p = Page("LANDALIO Tools is installed", "Installed in " + folder + ".\nModels you did not select are offered when an AI node needs them.\nUse LANDALIO Update to add, repair, or remove model packs."); Next.Content = "Finish"; break;
            }
        }
        /// <summary>
        /// Escapes backslashes first and then quotes, then wraps the result in double quotes: a"b\c
        /// becomes "a\"b\\c".
        /// </summary>
        static string Quote(string s) { return "\"" + s.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\""; }
        /// <summary>
        /// Asks the licence tool for the state of every catalog pack code under this major version
        /// and decodes the text reply. A null reply keeps the previous coverage, and exceptions
        /// reach the caller.
        /// </summary>
        void LoadCoverage()
        {
            Embedded.Bootstrap(bootstrap);
            var text = Updater.LicenseOutput(Path.Combine(bootstrap, "tools", "LANDALIOLicense.exe"), "packs " + string.Join(" ", Catalog.Packs.Select(p => p.Code)) + " --major " + Catalog.Major);
            if (text != null) coverage = Embedded.Decode(Encoding.UTF8.GetBytes(text));
        }
        void Advance()
        {
            // While work is running, Next acts as Cancel and only flags the job. The worker then
            // stops on its own.
            if (Finished) { Window.Close(); return; } if (Working) { Job.Cancel = true; return; } if (page == 7) { Window.Close(); return; }
            // Before leaving page 2, checks that the folder has twice the package size free and an
            // acceptable path length. Any error is shown in Status and the page stays.
            if (page == 2) { try { Updater.CheckSpace(folder, Installer.Package.Bytes * 2); var tooLong = Installer.TooLong(folder); if (tooLong != null) throw new IOException(tooLong); } catch (Exception e) { Status.Text = e.Message; return; } }
            // Coverage loads on a worker thread with failures ignored, so page 4 still opens
            // without licence data. Next is disabled meanwhile to block a second advance.
            if (page == 3) { Next.IsEnabled = false; new Thread(delegate() { try { LoadCoverage(); } catch { } Window.Dispatcher.BeginInvoke(new Action(delegate { Show(4); })); }) { IsBackground = true }.Start(); return; }
            // The selection is captured here because page 4's check boxes are discarded as soon as
            // another page is built.
            if (page == 4) { selected = Checks.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToArray(); }
            if (page != 5) { Show(page + 1); return; }
            // Leaving page 5 starts the install. The finish page is shown when the work completes.
            RunWork(delegate()
            {
                UniversalSetup.Install(folder, selected, setupNuke, Args, Job);
                // The AI runtime is added once if any research model was accepted, before the
                // research models are installed into the separate research folder.
                if (research.Any(e => e.Value)) Updater.ModelWork(folder, Catalog, new[] { "ai-runtime" }, new string[0], Job, Args);
                foreach (var id in research.Where(e => e.Value).Select(e => e.Key)) ResearchInstall.Install((Dictionary<string, object>)J.D(Embedded.Meta, "research")[id], researchFolder, Job);
            }, delegate { Show(7); });
        }
        /// <summary>
        /// Opens a non-modal dialog with one button per licence entry, labelled with its first two
        /// fields and opening the third as a link. Accepting closes the dialog and runs the
        /// callback. Cancel or closing the dialog leaves the box unticked.
        /// </summary>
        void ResearchConsent(Dictionary<string, object> model, Action accepted)
        {
            var dialog = new Window { Title = "Research licence", Owner = Window, Width = 680, Height = 540, Background = (System.Windows.Media.Brush)Window.FindResource("Card"), Foreground = (System.Windows.Media.Brush)Window.FindResource("Text"), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new StackPanel { Margin = new Thickness(24) }; dialog.Content = panel; panel.Children.Add(Text("Non-commercial research only", "Title")); panel.Children.Add(Text("Read all code and weights terms before accepting. The authors and their licence names are shown here for attribution.", "Body"));
            foreach (object line in J.A(model, "licences"))
            {
                object[] parts = (object[])line; var url = (string)parts[2]; panel.Children.Add(Button(parts[0] + ": " + parts[1], delegate { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }));
            }
            panel.Children.Add(Button("I have read and accept these research terms", delegate { dialog.Close(); accepted(); })); panel.Children.Add(Button("Cancel", delegate { dialog.Close(); })); dialog.Show();
        }
    }
    enum RowKind
    {
        Update = 0,
        Required = 1,
        New = 2,
        More = 3,
        Offer = 4,
        Orphan = 5,
    }
}
