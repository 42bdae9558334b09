/*
 * Drives the pack wizard's steps against a pack written beside the program. The first test copies
 * the pack, completes the install, checks the record and the uninstaller, then adds a second pack
 * to the same record. The second test checks when a folder is refused as too long.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CalteRen.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void Wizard_install_copies_the_pack_records_it_and_leaves_the_uninstaller()
        {
            string target = Path.Combine(Temp.Folder(), "LANDALIO Tools");
            Temp.Beside(new PackFile("TRACK", "Tracking").Block(1, "nuke/init.py", "import landalio\n", "ofx/Track.ofx", "plug-in"));
            Assert.Equal("Tracking", Installer.Title());
            Assert.Equal(new[] { "nuke", "ofx" }, Installer.Folders());
            Directory.CreateDirectory(target);
            var copy = new Unpack(Installer.Package, target);
            copy.Run();
            Installer.Complete(target, false);
            Assert.Equal("import landalio\n", File.ReadAllText(Path.Combine(target, "nuke/init.py")));
            Assert.True(File.Exists(Path.Combine(target, "Uninstall LANDALIO Tools.exe")));
            Assert.Equal(new[] { "Tracking" }, Installer.PacksIn(Path.Combine(target, "LANDALIO Tools.json")));
            Assert.Equal("1.0.0", Updater.Installed(target));

            // A second pack goes beside the first; completing the same pack again lists it once.
            Temp.Beside(new PackFile("MATTE", "Masking").Block(0, "nuke/matte.py", "import matte\n"));
            new Unpack(Installer.Package, target).Run();
            Installer.Complete(target, false);
            // Completing the same pack twice must still list Masking only once.
            Installer.Complete(target, false);
            Assert.Equal(new[] { "Tracking", "Masking" }, Installer.PacksIn(Path.Combine(target, "LANDALIO Tools.json")));
        }

        [Fact]
        public void TooLong_refuses_a_folder_that_pushes_the_longest_path_past_Windows_limit()
        {
            // The longest path is 200 characters ("ofx/" plus 196). Under C:\LANDALIO Tools it
            // fits, but adding a 60-character folder pushes it past the limit.
            Temp.Beside(new PackFile("TRACK", "Tracking").Block(0, "ofx/" + new string('x', 196), "deep"));
            Assert.Null(Installer.TooLong(@"C:\LANDALIO Tools"));
            Assert.Contains("too long", Installer.TooLong(@"C:\" + new string('f', 60) + @"\LANDALIO Tools"));
        }
    }
}
