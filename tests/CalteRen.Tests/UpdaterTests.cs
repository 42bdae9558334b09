/*
 * Runs the universal setup's install, the model downloads, the research download, the folder lock
 * and the licence tool. Downloads come from a local HTTP server that the class fixture starts once
 * for these tests. Catalog is shared, so changes made by one test stay for the tests that run
 * after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CalteRen.Tests
{
    // The download server that meta.json's URLs name, serving stubs/files on 127.0.0.1:8765.
    public sealed class Server : IDisposable
    {
        readonly Process python;

        public Server()
        {
            // Walks up from the test output folder until it finds stubs/files.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "files"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            python = Process.Start(new ProcessStartInfo("python3", "-m http.server 8765 --bind 127.0.0.1 --directory \"" + Path.Combine(dir, "stubs", "files") + "\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // Polls the port every 100 ms and gives up after 101 failed connects, about ten
            // seconds.
            for (int i = 0; ; i++)
                try { using (new TcpClient("127.0.0.1", 8765)) return; }
                catch (SocketException) { if (i == 100) throw; Thread.Sleep(100); }
        }

        public void Dispose() { python.Kill(); python.WaitForExit(); }
    }

    public class UpdaterTests : IClassFixture<Server>
    {
        /// <summary>
        /// Quiet mode asks for the matte model. The target given here is not used by these tests.
        /// </summary>
        static readonly Args Quiet = new Args(new[] { "--quiet", "--target", "unused", "--models", "matte" });

        static void Code() { Temp.Beside(new PackFile("TRACK", "Tracking").Block(1, "nuke/init.py", "import landalio\n", "ofx/Track.ofx", "plug-in")); }

        [Fact]
        public void Quiet_install_puts_the_code_and_the_chosen_model_with_what_it_requires()
        {
            Code();
            string target = Path.Combine(Temp.Folder(), "LANDALIO Tools");
            Assert.Equal(0, UniversalSetup.Install(target, Updater.Names(Quiet.Get("models")), false, Quiet, new Updater.Job()));
            Assert.Equal("import landalio\n", File.ReadAllText(Path.Combine(target, "nuke/init.py")));
            Assert.Equal(new[] { "Tracking" }, Installer.PacksIn(Path.Combine(target, "LANDALIO Tools.json")));
            Assert.StartsWith("Stand-in download: the masking model", File.ReadAllText(Path.Combine(target, "models/matte.txt")));
            Assert.StartsWith("Stand-in download: the AI runtime", File.ReadAllText(Path.Combine(target, "runtime/ai-runtime.txt")));
            // A successful install removes its lock file.
            Assert.False(File.Exists(Path.Combine(target, ".landalio-install.lock")));
        }

        [Fact]
        public void Install_fails_early_refuses_a_downgrade_and_stops_on_a_bad_download_or_a_cancel()
        {
            Code();
            string target = Path.Combine(Temp.Folder(), "LANDALIO Tools");
            Assert.Contains("Unknown model: nope", Assert.Throws<ArgumentException>(() => UniversalSetup.Install(target, new[] { "nope" }, false, Quiet, new Updater.Job())).Message);
            // The unknown model is rejected before the target folder is created.
            Assert.False(Directory.Exists(target));

            Directory.CreateDirectory(target);
            // A record with a higher version must make Install refuse the downgrade.
            File.WriteAllText(Path.Combine(target, "LANDALIO Tools.json"), "{\"version\":\"9.0.0\",\"packs\":[]}");
            Assert.Contains("newer release", Assert.Throws<IOException>(() => UniversalSetup.Install(target, new string[0], false, Quiet, new Updater.Job())).Message);

            string fresh = Temp.Folder();
            Catalog catalog = UniversalSetup.Catalog;
            // Changes the expected hash of the shared catalog's matte file so its download fails
            // the check.
            catalog.ByKey["matte"].Files[0].Sha = new string('0', 64);
            Assert.Throws<IOException>(() => Updater.ModelWork(fresh, catalog, new[] { "matte" }, new string[0], new Updater.Job(), Quiet));
            // The required runtime unit downloads first and stays. The models folder is left empty
            // because the failed .part is deleted.
            Assert.True(File.Exists(Path.Combine(fresh, "runtime/ai-runtime.txt")));
            Assert.Empty(Directory.GetFiles(Path.Combine(fresh, "models")));

            // Cancel is already set, so the first buffer read throws.
            Assert.Throws<OperationCanceledException>(() => Updater.ModelWork(Temp.Folder(), catalog, new[] { "depth" }, new string[0], new Updater.Job { Cancel = true }, Quiet));
            Assert.Throws<OperationCanceledException>(() => UniversalSetup.Install(Path.Combine(Temp.Folder(), "x"), new string[0], false, Quiet, new Updater.Job { Cancel = true }));
        }

        [Fact]
        public void Research_model_downloads_into_the_chosen_folder()
        {
            string folder = Temp.Folder();
            var job = new Updater.Job();
            ResearchInstall.Install(J.D(J.D(Embedded.Meta, "research"), "cowtracker"), folder, job);
            Assert.StartsWith("Stand-in download: the research tracking", File.ReadAllText(Path.Combine(folder, "cowtracker.pth")));
            // A finished download leaves Done equal to Total for this one file.
            Assert.Equal(job.Total, job.Done);
        }

        [Fact]
        public void Folder_lock_refuses_a_second_install_and_reports_one_left_behind()
        {
            string target = Temp.Folder();
            Assert.Null(Updater.BeforeInstall(target));
            // The first lock is still held, so a second BeforeInstall on the same folder throws.
            Assert.Throws<IOException>(() => Updater.BeforeInstall(target));
            Updater.Unlock();
            File.WriteAllText(Path.Combine(target, ".landalio-install.lock"), "");
            // A lock file left behind with no open handle is taken over, and a note is returned.
            Assert.NotNull(Updater.BeforeInstall(target));
            Updater.Unlock();
            Assert.False(File.Exists(Path.Combine(target, ".landalio-install.lock")));
        }

        [Fact]
        public void Licence_tool_refuses_activation_and_reports_packs_unlicensed()
        {
            string folder = Temp.Folder();
            Embedded.Bootstrap(folder);
            string tool = Path.Combine(folder, "tools", "LANDALIOLicense.exe");
            // A refused activation exits nonzero, so LicenseOutput gives null.
            Assert.Null(Updater.LicenseOutput(tool, "activate \"ABCD-1234\""));
            // The tool prints one JSON object holding a "state" entry for each pack code named.
            var coverage = Embedded.Decode(Encoding.UTF8.GetBytes(Updater.LicenseOutput(tool, "packs TRACK MATTE --major 1")));
            Assert.Equal("unlicensed", J.S(J.D(J.D(coverage, "packs"), "MATTE"), "state"));
        }
    }
}
