// Stand-in for the LANDALIO licence tool, whose licence server cannot be had here. It refuses every
// activation, and reports every pack asked about as unlicensed; the setup only runs it and reads
// what it prints.
using System;
using System.Linq;

namespace LANDALIOLicense
{
    static class Program
    {
        static int Main(string[] args)
        {
            // activate KEY: the server stand-in always refuses.
            if (args.Length == 2 && args[0] == "activate") { Console.Error.WriteLine("Activation refused: no licence server."); return 1; }
            // packs CODE... --major N: the coverage of each code named, as JSON.
            int major = Array.IndexOf(args, "--major");
            if (args.Length > 0 && args[0] == "packs" && major > 0 && major == args.Length - 2)
            {
                Console.WriteLine("{\"packs\":{" + string.Join(",", args.Skip(1).Take(major - 1).Select(code => "\"" + code + "\":{\"state\":\"unlicensed\"}")) + "}}");
                return 0;
            }
            Console.Error.WriteLine("usage: LANDALIOLicense activate KEY | packs CODE... --major N");
            return 2;
        }
    }
}
