// Stand-in for the market server: starts it on 127.0.0.1 and runs until Ctrl+C.
//
//   dotnet run --project stubs/MarketServer -- --port 8470
//
// Then point the game at it with market.json in its data folder:
//   {"endpoint":"http://127.0.0.1:8470/market"}
using System;
using System.Globalization;

namespace StandIns
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 8470;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);

            var server = new MarketServer();
            server.Start(port);
            Console.WriteLine("Market stand-in listening on " + server.Address);
            Console.WriteLine("market.json: {\"endpoint\":\"" + server.Address + "\"}");

            LocalListener.RunUntilCtrlC(server.Stop);
            return 0;
        }
    }
}
