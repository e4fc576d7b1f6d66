using System;

namespace CytaLin {
    internal static class Program {
        // Scans, prints the scan, uploads it and prints the answer; the first
        // argument, when given, replaces Config.ApiUrl.
        public static int Main(string[] args) {
            string api = args.Length > 0 ? args[0] : Config.ApiUrl;
            var specs = Scanner.Collect();
            Console.WriteLine(Json.Write(specs, true));
            try {
                Console.WriteLine(Json.Write(Scanner.Upload(api, specs), true));
            } catch (InvalidOperationException e) {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
