// Stand-in for the update feed: starts it on 127.0.0.1 and runs until Ctrl+C.
//
//   dotnet run --project stubs/UpdateServer -- --port 8472 --version 9.9.9 --file setup.exe --changelog "What changed."
//
// Then start the game with the update address pointing at the printed version file.
using System;
using System.Globalization;

namespace StandIns
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 8472;
            string version = null, file = null, changelog = "";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--version") version = args[i + 1];
                else if (args[i] == "--file") file = args[i + 1];
                else if (args[i] == "--changelog") changelog = args[i + 1];
            }
            if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(file))
            {
                Console.Error.WriteLine("usage: --port N --version V --file PATH [--changelog TEXT]");
                return 2;
            }

            var server = new UpdateServer(version, file, changelog);
            server.Start(port);
            Console.WriteLine("Update stand-in listening on http://127.0.0.1:" + port + "/");
            Console.WriteLine("Version file: " + server.ManifestUrl);

            LocalListener.RunUntilCtrlC(server.Stop);
            return 0;
        }
    }
}
