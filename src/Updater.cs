/*
 * Holds the steps shared by the universal setup and the model downloads: reading the installed
 * version, checking disk space, holding a lock file in the install folder, expanding model choices
 * to their requirements, downloading checked files and running the licence tool. Catalog builds
 * packs and units from a decoded release record, J reads that record's dictionaries, and Embedded
 * reads the assembly's resources. Download work writes its progress into a Job that a window timer
 * polls. BeforeInstall must come before Unlock, because the lock's stream is kept in one static
 * field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CalteRen
{
    // What the universal setup shares with the model downloads: versions, space, the folder's lock,
    // the models and the licence tool.
    static class Updater
    {
        // The progress of one piece of work, written by its thread and read by the window.
        public sealed class Job
        {
            /// <summary>
            /// Current and Cancel are volatile so the worker and the UI thread see each other's
            /// writes. Cancel is set from outside and polled by Download after each buffer.
            /// </summary>
            public volatile string Current = "";
            public long Done, Total;
            public volatile bool Cancel;
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops empty pieces; null gives an empty array.
        /// Example: "matte, depth,," gives ["matte", "depth"].
        /// </summary>
        public static string[] Names(string list) { return (list ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToArray(); }

        /// <summary>
        /// True only when both strings parse as System.Version and a is greater, so an unreadable
        /// side never counts as newer. Parts compare as numbers: "1.10.0" is newer than "1.9.0".
        /// </summary>
        public static bool Newer(string a, string b) { Version x, y; return Version.TryParse(a, out x) && Version.TryParse(b, out y) && x > y; }

        /// <summary>
        /// Reads the "version" string from the install record in target. A missing file throws from
        /// ReadAllBytes, and a missing key gives null.
        /// </summary>
        public static string Installed(string target) { return J.S(Embedded.Decode(File.ReadAllBytes(Path.Combine(target, "LANDALIO Tools.json"))), "version"); }

        public static void CheckSpace(string folder, long bytes)
        {
            // The drive comes from the full path's root, so a relative folder or one not yet
            // created still resolves to the drive that would hold it.
            long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).AvailableFreeSpace;
            if (free < bytes) throw new IOException("Not enough disk space for " + folder + ": " + Size(free) + " free, " + Size(bytes) + " needed.");
        }

        public static string Size(long bytes)
        {
            // Uses decimal units with one decimal place. Example: 1,500,000 gives "1.5 MB", and
            // 999 gives "1.0 KB" because 0.999 rounds up.
            return bytes >= 1e9 ? (bytes / 1e9).ToString("0.0") + " GB" : bytes >= 1e6 ? (bytes / 1e6).ToString("0.0") + " MB" : (bytes / 1e3).ToString("0.0") + " KB";
        }

        // The lock is a file in the folder, open without sharing while an install runs; one left
        // behind (the install never unlocked) is taken over.
        static FileStream held;

        public static string BeforeInstall(string target)
        {
            // Existence is checked before the open, because OpenOrCreate would otherwise create
            // the file. A file that exists but can still be opened was left behind by a run that
            // never unlocked. FileShare.None makes a second open fail, in this process or another,
            // and that IOException is rethrown naming the folder. Returns a note for the caller to
            // show, or null on a clean start.
            string file = Path.Combine(target, ".landalio-install.lock");
            bool left = File.Exists(file);
            try { held = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException e) { throw new IOException("Another setup is installing into " + target + ": let it finish first (" + e.Message + ")."); }
            return left ? "an earlier install there did not finish, and this one replaces it" : null;
        }

        public static void Unlock()
        {
            // Returns at once when nothing is held. The stream is closed before the delete because
            // its unshared handle would block the delete.
            if (held == null) return;
            held.Dispose(); File.Delete(held.Name); held = null;
        }

        // The units asked for and every unit they require, the required ones first.
        public static List<string> ModelClosure(Catalog catalog, IEnumerable<string> names)
        {
            // Unknown names are rejected before anything is touched, and the message lists the
            // known keys as well.
            string[] unknown = names.Where(n => !catalog.ByKey.ContainsKey(n)).ToArray();
            if (unknown.Length > 0) throw new ArgumentException("Unknown model: " + string.Join(", ", unknown) + ". Known: " + string.Join(", ", catalog.ByKey.Keys) + ".");
            List<string> all = new List<string>();
            Action<string> add = null;
            // Depth-first: a unit's requirements are added before the unit, and a key already in
            // the list is skipped. Example: if A requires B and B requires C, asking for A and C
            // gives [C, B, A].
            add = n => { if (all.Contains(n)) return; foreach (string r in catalog.ByKey[n].Requires) add(r); all.Add(n); };
            foreach (string n in names) add(n);
            return all;
        }

        public static void ModelWork(string target, Catalog catalog, string[] add, string[] remove, Job job, Args args)
        {
            List<Catalog.Unit> units = ModelClosure(catalog, add).Select(k => catalog.ByKey[k]).ToList();
            // Removals come first and are not expanded by requirements. File.Delete does nothing
            // for a path that is not there.
            foreach (string key in remove)
                foreach (Catalog.ModelFile f in catalog.ByKey[key].Files) File.Delete(Path.Combine(target, f.Path));
            // Total counts every file in the closure, since each one is downloaded again even if
            // it is already present.
            job.Done = 0; job.Total = units.Sum(u => u.Files.Sum(f => f.Size));
            foreach (Catalog.Unit unit in units)
            {
                // Units go in closure order, so required files land first. The first failure
                // throws and stops the rest, and files already finished stay in place.
                foreach (Catalog.ModelFile f in unit.Files) ResearchInstall.Download(f.Url, Path.Combine(target, f.Path), f.Size, f.Sha, job);
                // Reported only once all of this unit's files are in place.
                Program.Report(args, "MODEL INSTALLED: " + unit.Key);
            }
        }

        public static string LicenseOutput(string exe, string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, WindowStyle = ProcessWindowStyle.Hidden }))
            {
                // Output is read to the end before WaitForExit, so the tool can write freely to
                // the pipe. Standard error is not redirected.
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                // Returns null on a nonzero exit or empty output, which covers a refused
                // activation.
                return p.ExitCode == 0 && output.Length > 0 ? output : null;
            }
        }
    }

    // The release's catalog: its packs, and the model units that can be downloaded for them.
    internal sealed class Catalog
    {
        public sealed class Entry { public string Code, Title; }
        public sealed class ModelFile { public string Path, Url, Sha; public long Size; }
        public sealed class Unit
        {
            public string Key, Title;
            /// <summary>
            /// Requires holds unit keys, which ModelClosure looks up in ByKey.
            /// </summary>
            public List<int> Packs;           // indexes into Catalog.Packs
            public List<string> Requires;
            public List<ModelFile> Files;
        }

        public string Version;
        public int Major;
        public readonly List<Entry> Packs = new List<Entry>();
        public readonly Dictionary<string, Unit> ByKey = new Dictionary<string, Unit>();

        public static Catalog FromLatest(Dictionary<string, object> latest)
        {
            // major, each file's size and every array read here must be present: a missing array
            // reads as null and fails the foreach, and a missing major fails the indexer.
            Catalog c = new Catalog { Version = J.S(latest, "version"), Major = (int)J.L(latest["major"]) };
            foreach (Dictionary<string, object> p in J.A(latest, "packs")) c.Packs.Add(new Entry { Code = J.S(p, "code"), Title = J.S(p, "title") });
            // Units are keyed by their key, so a repeated key replaces the earlier unit.
            foreach (Dictionary<string, object> u in J.A(latest, "units"))
                c.ByKey[J.S(u, "key")] = new Unit
                {
                    Key = J.S(u, "key"), Title = J.S(u, "title"),
                    Packs = J.A(u, "packs").Select(i => (int)J.L(i)).ToList(),
                    Requires = J.A(u, "requires").Cast<string>().ToList(),
                    Files = J.A(u, "files").Cast<Dictionary<string, object>>().Select(f => new ModelFile { Path = J.S(f, "path"), Url = J.S(f, "url"), Size = J.L(f["size"]), Sha = J.S(f, "sha") }).ToList(),
                };
            return c;
        }
    }

    // Null-safe reads out of decoded JSON (objects are dictionaries, arrays object[]).
    static class J
    {
        /// <summary>
        /// A null dictionary or a missing key gives null. The typed readers also give null when the
        /// value has another type, because they use as.
        /// </summary>
        static object Get(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) ? v : null; }
        public static string S(Dictionary<string, object> d, string key) { return Get(d, key) as string; }
        public static Dictionary<string, object> D(Dictionary<string, object> d, string key) { return Get(d, key) as Dictionary<string, object>; }
        public static object[] A(Dictionary<string, object> d, string key) { return Get(d, key) as object[]; }
        /// <summary>
        /// Uses Convert because the serializer yields int, long or decimal depending on the number.
        /// A null object gives 0, and a decimal with a fraction is rounded.
        /// </summary>
        public static long L(object number) { return Convert.ToInt64(number); }
    }

    // What the program carries inside itself: meta.json and the tools/ it writes out.
    static class Embedded
    {
        /// <summary>
        /// Decoded once, when the class is first used. A failure here surfaces as
        /// TypeInitializationException on that first use.
        /// </summary>
        public static readonly Dictionary<string, object> Meta = Decode(Read("meta.json"));

        static byte[] Read(string name)
        {
            using (Stream s = Program.Resource(name))
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8. A top-level JSON value that is not an object fails the cast.
        /// </summary>
        public static Dictionary<string, object> Decode(byte[] bytes) { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(bytes)); }

        /// <summary>
        /// Writes every resource whose name starts with "tools/" under folder, keeping the name as
        /// its relative path, and overwrites existing files. Example: tools/LANDALIOLicense.exe
        /// lands in folder\tools.
        /// </summary>
        public static void Bootstrap(string folder)
        {
            foreach (string name in typeof(Program).Assembly.GetManifestResourceNames().Where(n => n.StartsWith("tools/")))
            {
                string file = Path.Combine(folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, Read(name));
            }
        }
    }

    // The research models, downloaded from their authors after consent; meta.json lists them.
    static class ResearchInstall
    {
        public static void Install(Dictionary<string, object> model, string folder, Updater.Job job)
        {
            object[] weights = J.A(model, "weights");   // [url, size, sha256]
            string url = (string)weights[0];
            // Done and Total are reset to this one file, so the progress bar shows this download
            // alone.
            job.Done = 0; job.Total = J.L(weights[1]);
            // The file name is the last segment of the URL's path, placed directly in folder.
            Download(url, Path.Combine(folder, Path.GetFileName(new Uri(url).LocalPath)), J.L(weights[1]), (string)weights[2], job);
        }

        // Downloads beside the file and moves it into place only once its size and SHA-256 are
        // right, so a file that is there is always whole.
        internal static void Download(string url, string file, long size, string sha, Updater.Job job)
        {
            job.Current = Path.GetFileName(file);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The data is written to a .part file beside the target, so the target name only ever
            // holds a checked file.
            string part = file + ".part";
            try
            {
                using (SHA256 hash = SHA256.Create())
                {
                    long got = 0;
                    using (WebResponse response = WebRequest.Create(url).GetResponse())
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = File.Create(part))
                    {
                        byte[] buffer = new byte[81920];
                        for (int n; (n = input.Read(buffer, 0, buffer.Length)) > 0; )
                        {
                            // Checked after each read that returns data, so a cancel stops within
                            // one 80 KB buffer. The OperationCanceledException is what RunWork
                            // shows as "Cancelled.".
                            if (job.Cancel) throw new OperationCanceledException();
                            output.Write(buffer, 0, n); hash.TransformBlock(buffer, 0, n, null, 0);
                            // job.Done keeps adding across files, so ModelWork's single Total
                            // spans every unit.
                            got += n; job.Done += n;
                        }
                        // Finishing with an empty block makes hash.Hash readable.
                        hash.TransformFinalBlock(buffer, 0, 0);
                    }
                    // Compares the byte count and the lowercase hex digest. The expected sha must
                    // be lowercase hex to match.
                    if (got != size || BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant() != sha)
                        throw new IOException(Path.GetFileName(file) + " did not download whole (" + got + " of " + size + " bytes, or a different content): try again.");
                }
                // File.Move does not overwrite, so any old file is deleted first. The finally
                // removes the .part on every failure; after a successful move the .part no longer
                // exists, so the delete does nothing.
                File.Delete(file); File.Move(part, file);
            }
            finally { File.Delete(part); }
        }
    }
}
