// Stand-in for the licence server: starts it on 127.0.0.1 and runs until Ctrl+C.
//
//   dotnet run --project stubs/LicenseServer -- --port 8471
//
// The game reaches its licence server at a fixed https address; the engine stand-in sends it here
// when UNITY_HOST_REDIRECT holds "<that host>=http://127.0.0.1:8471".
using System;
using System.Globalization;

namespace StandIns
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 8471;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);

            var server = new LicenseServer();
            server.Start(port);
            Console.WriteLine("Licence stand-in listening on " + server.Address + "/ (every key: not valid)");

            LocalListener.RunUntilCtrlC(server.Stop);
            return 0;
        }
    }
}
