using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Installer.Package and the download server are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalteRen.Tests
{
    // Writes .anrpack files as the packer lays them out: the 32-byte header, the deflated manifest,
    // then the blocks. A content seen before becomes another path of the same blob.
    sealed class PackFile
    {
        readonly List<string> blocks = new List<string>(), blobs = new List<string>();
        public readonly List<string> Files = new List<string>();
        readonly Dictionary<string, int> seen = new Dictionary<string, int>();
        readonly MemoryStream data = new MemoryStream();
        readonly string head;
        long installed;
        int longest;

        public PackFile(string code, string title) { head = "version\t1.0.0\ntitle\t" + title + "\ncode\t" + code + "\nfolders\tnuke, ofx\n"; }

        // One block of files (path, text, path, text...) glued together; method 0 stored, 1 deflated.
        public PackFile Block(int method, params string[] pathsAndTexts)
        {
            var raw = new MemoryStream(); int first = blobs.Count;
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                string path = pathsAndTexts[i], text = pathsAndTexts[i + 1]; byte[] bytes = Encoding.UTF8.GetBytes(text);
                installed += bytes.Length; longest = Math.Max(longest, path.Length);
                if (!seen.ContainsKey(text)) { seen[text] = blobs.Count; blobs.Add(Sha(bytes) + "\t" + bytes.Length + "\t" + blocks.Count + "\t" + raw.Length); raw.Write(bytes, 0, bytes.Length); }
                Files.Add(seen[text] + "\t" + path);
            }
            if (blobs.Count == first + 1) blobs[first] = blobs[first].Substring(0, blobs[first].LastIndexOf('\t')) + "\t*";
            byte[] packed = method == 1 ? Deflate(raw.ToArray()) : raw.ToArray();
            blocks.Add(method + "\t" + data.Length + "\t" + packed.Length + "\t" + raw.Length);
            data.Write(packed, 0, packed.Length);
            return this;
        }

        // Block offsets count from the start of the pack, so they move with the manifest's size.
        string Manifest(long dataStart)
        {
            return head + "installed\t" + installed + "\nlongest\t" + longest + "\n"
                + string.Concat(blocks.Select(b => b.Split('\t')).Select(f => "block\t" + f[0] + "\t" + (dataStart + long.Parse(f[1])) + "\t" + f[2] + "\t" + f[3] + "\n"))
                + string.Concat(blobs.Select(b => "blob\t" + b + "\n")) + string.Concat(Files.Select(f => "file\t" + f + "\n"));
        }

        // The data starts past the manifest, padded where the offsets' digits shrank it.
        public string Write(string file)
        {
            byte[] manifest, packed;
            long start = 32;
            while (true) { manifest = Encoding.UTF8.GetBytes(Manifest(start)); packed = Deflate(manifest); if (32 + packed.Length <= start) break; start = 32 + packed.Length; }
            using (var s = File.Create(file))
            {
                s.Write(Encoding.ASCII.GetBytes("ANRPACK1"), 0, 8);
                foreach (long v in new long[] { start - 32, data.Length, manifest.Length }) s.Write(BitConverter.GetBytes(v), 0, 8);
                s.Write(packed, 0, packed.Length); s.Write(new byte[start - 32 - packed.Length], 0, (int)(start - 32 - packed.Length)); data.WriteTo(s);
            }
            return file;
        }

        public static string Sha(byte[] bytes) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

        static byte[] Deflate(byte[] raw)
        {
            var m = new MemoryStream();
            using (var d = new DeflateStream(m, CompressionMode.Compress)) d.Write(raw, 0, raw.Length);
            return m.ToArray();
        }
    }

    static class Temp
    {
        public static string Folder() { string f = Path.Combine(Path.GetTempPath(), "calteren-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(f); return f; }

        // Puts the pack beside the program, where both setups look for it, and lets the next use open it.
        public static void Beside(PackFile pack) { pack.Write(Path.Combine(Program.ExeDir, "test.anrpack")); Installer.Opened = null; }
    }
}
