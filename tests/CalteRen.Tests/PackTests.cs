/*
 * Writes packs with PackFile, opens them with Pack.Open and unpacks them with Unpack. The tests
 * cover every block kind, the refusal of bad or cut files, a damaged blob, and a cancel made
 * before Run.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CalteRen.Tests
{
    public class PackTests
    {
        /// <summary>
        /// Has three blocks: a deflated block with 50 repeated lines, a stored block, and a
        /// deflated block whose third file repeats the first one's text. That repeat makes
        /// docs/a-copy.txt a second path of an existing blob.
        /// </summary>
        static PackFile Sample()
        {
            return new PackFile("TRACK", "Tracking")
                .Block(1, "nuke/menu.py", string.Concat(Enumerable.Repeat("nuke.menu('Nodes').addMenu('LANDALIO')\n", 50)))
                .Block(0, "ofx/Track.ofx", "stored plug-in bytes")
                .Block(1, "nuke/a.txt", "first small file", "nuke/b.txt", "second small file", "docs/a-copy.txt", "first small file");
        }

        [Fact]
        public void Unpack_writes_every_file_of_every_kind_of_block()
        {
            string dir = Temp.Folder(), target = Path.Combine(dir, "out");
            Pack pack = Pack.Open(Sample().Write(Path.Combine(dir, "t.anrpack")));
            Assert.Equal(new[] { "Tracking", "TRACK", "1.0.0", "nuke, ofx" }, new[] { pack.Title, pack.Code, pack.Version, pack.Folders });
            var unpack = new Unpack(pack, target);
            unpack.Run();
            Assert.Equal("done", unpack.State);
            Assert.StartsWith("nuke.menu('Nodes')", File.ReadAllText(Path.Combine(target, "nuke/menu.py")));
            Assert.Equal("stored plug-in bytes", File.ReadAllText(Path.Combine(target, "ofx/Track.ofx")));
            Assert.Equal("first small file", File.ReadAllText(Path.Combine(target, "nuke/a.txt")));
            Assert.Equal("second small file", File.ReadAllText(Path.Combine(target, "nuke/b.txt")));
            Assert.Equal("first small file", File.ReadAllText(Path.Combine(target, "docs/a-copy.txt")));
            // Done must reach Total; Needs then reports that nothing is left to write.
            Assert.Equal(unpack.Total, unpack.Done);
            Assert.Equal(0, Unpack.Needs(pack, target));
        }

        [Fact]
        public void Open_and_Find_refuse_what_is_not_one_whole_pack()
        {
            string dir = Temp.Folder();
            File.WriteAllText(Path.Combine(dir, "not.anrpack"), "This is a text file, not a package at all.");
            Assert.Contains("is not an LANDALIO Tools package", Assert.Throws<InvalidDataException>(() => Pack.Open(Path.Combine(dir, "not.anrpack"))).Message);

            byte[] whole = File.ReadAllBytes(Sample().Write(Path.Combine(dir, "whole.anrpack")));
            // Cutting 300 bytes off the end leaves a valid header whose sizes run past the file's
            // end.
            File.WriteAllBytes(Path.Combine(dir, "cut.anrpack"), whole.Take(whole.Length - 300).ToArray());
            Assert.Contains("incomplete", Assert.Throws<InvalidDataException>(() => Pack.Open(Path.Combine(dir, "cut.anrpack"))).Message);

            // Clearing Files keeps the blocks and blobs but writes a manifest with no file lines.
            PackFile unlisted = Sample(); unlisted.Files.Clear(); unlisted.Write(Path.Combine(dir, "empty.anrpack"));
            Assert.Contains("lists no files", Assert.Throws<InvalidDataException>(() => Pack.Open(Path.Combine(dir, "empty.anrpack"))).Message);

            // The first folder holds several packs, so Find cannot choose one. A fresh folder
            // holds none, so Find throws FileNotFoundException.
            Assert.Throws<InvalidOperationException>(() => Pack.Find(dir));
            Assert.Throws<FileNotFoundException>(() => Pack.Find(Temp.Folder()));
        }

        [Fact]
        public void Unpack_fails_on_a_damaged_file_and_stops_when_cancelled()
        {
            string dir = Temp.Folder();
            string file = Sample().Write(Path.Combine(dir, "t.anrpack"));
            Pack pack = Pack.Open(file);
            // Blob 1 is the stored Track.ofx, the second distinct content in Sample. Replacing its
            // expected hash makes the check fail.
            pack.Blobs[1].Sha = new string('0', 64);
            var damaged = new Unpack(pack, Path.Combine(dir, "damaged"));
            damaged.Run();
            Assert.Equal("failed", damaged.State);
            Assert.Contains("ofx/Track.ofx is damaged", damaged.Error);

            // Cancel is set before Run, so the state is "cancelled" and no file is written.
            var cancelled = new Unpack(Pack.Open(file), Path.Combine(dir, "cancelled")) { Cancel = true };
            cancelled.Run();
            Assert.Equal("cancelled", cancelled.State);
            Assert.False(File.Exists(Path.Combine(dir, "cancelled", "nuke/menu.py")));
        }
    }
}
