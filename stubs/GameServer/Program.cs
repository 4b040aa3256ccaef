// Stand-in for the game's TCP server (not the real server): the command line.
// dotnet run --project stubs/GameServer -- [--port N] [--tls NAME]
using System;
using System.Threading;

namespace GameServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string tls = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--tls") tls = args[i + 1];
                else { Console.Error.WriteLine("usage: GameServer [--port N] [--tls NAME]"); return 1; }
            }
            if (args.Length % 2 != 0) { Console.Error.WriteLine("usage: GameServer [--port N] [--tls NAME]"); return 1; }
            using (var server = new GameTcpServer(tls, port))
            {
                server.Log = m => Console.WriteLine(m);
                Console.WriteLine("GameServer listening on 127.0.0.1:" + server.Port
                    + (tls != null ? " tls name=" + tls + " pin=" + server.PinSha256 : " plain"));
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}
