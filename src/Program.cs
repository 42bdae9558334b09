using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalteRen
{
    // The start: the uninstaller copy, the single-pack wizard (--pack) or the universal setup.
    static class Program
    {
        public static readonly string ExeDir = Path.GetDirectoryName(typeof(Program).Assembly.Location);

        [STAThread]
        static int Main(string[] argv)
        {
            var args = new Args(argv);
            // No WPF type is named here, only in the methods called, so that where WPF is missing
            // the failure is caught below and said like any other.
            try
            {
                // Complete copies this program into the install as "Uninstall LANDALIO Tools.exe".
                if (Path.GetFileName(typeof(Program).Assembly.Location).StartsWith("Uninstall", StringComparison.OrdinalIgnoreCase)) return Remover.Run(args);
                return args.Has("pack") ? Wizard(args) : UniversalSetup.Run(args);
            }
            catch (Exception e)
            {
                if (args.Has("quiet")) Report(args, "FAIL: " + e.Message); else Alert(e.Message);
                return 1;
            }
        }

        static int Wizard(Args args)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }; var w = new SetupWindow();
            if (args.Has("snapshot")) { int page; int.TryParse(args.Get("page"), out page); w.Pose(page); Snapshot(w.Window, args.Get("snapshot")); return 0; }
            return app.Run(w.Window);
        }

        static void Alert(string message) { MessageBox.Show(message, "LANDALIO Tools Setup", MessageBoxButton.OK, MessageBoxImage.Error); }

        internal static Stream Resource(string name) { return typeof(Program).Assembly.GetManifestResourceStream(name); }

        public static object LoadXaml(string name) { using (var s = Resource(name)) return XamlReader.Load(s); }

        public static ImageSource Picture(string name) { using (var s = Resource(name)) return BitmapFrame.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad); }

        // Quiet runs may have no console (this is a windowed program), so --log keeps the lines too.
        public static void Report(Args args, string line)
        {
            Console.WriteLine(line);
            if (args.Get("log") != null) File.AppendAllText(args.Get("log"), line + Environment.NewLine);
        }

        // Lays the window's content out at the window's size and saves it as PNG; nothing is shown.
        public static void Snapshot(Window window, string file)
        {
            var root = (FrameworkElement)window.Content; var size = new Size(window.Width, window.Height);
            root.Measure(size); root.Arrange(new Rect(size)); root.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32); bitmap.Render(root);
            var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(bitmap));
            using (var s = File.Create(file)) png.Save(s);
        }
    }

    // The command line: --name value pairs and bare --flags.
    internal sealed class Args
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Args(string[] argv)
        {
            for (int i = 0; i < argv.Length; i++)
                if (argv[i].StartsWith("--"))
                    values[argv[i].Substring(2)] = i + 1 < argv.Length && !argv[i + 1].StartsWith("--") ? argv[++i] : "";
        }

        public bool Has(string name) { return values.ContainsKey(name); }
        public string Get(string name) { string v; return values.TryGetValue(name, out v) ? v : null; }
    }
}
